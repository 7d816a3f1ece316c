/*
 * Adds the raised-arms emote as one extra slot in another plugin's emote wheel, reaching that
 * plugin's types and private members by reflection only when it is loaded. Init looks up every
 * needed field and method before it installs any hook, so a missing member switches the wheel
 * integration off while the key toggle keeps working. The close handler gets a prefix and postfix
 * pair that share a flag through Harmony's __state: the prefix reads the selected slot while the
 * wheel is still open, and the postfix starts the emote after the original close has run.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AbsolutePeakEmote;

/// <summary>
/// Optionale Integration mit BetterEmotes: ein zusätzliches Feld im Emote-Rad.
/// </summary>
internal static class BetterEmotesCompat
{
    internal const string Guid = "BetterEmotes";
    /// <summary>
    /// Slots per wheel page; used both to check that the extra slot fits into the existing pages
    /// and to work out which page it lands on.
    /// </summary>
    private const int BlocksPerPage = 8;

    /// <summary>
    /// Name des Emotes im Emote-Rad.
    /// </summary>
    internal const string DisplayName = "Absolute Peak";

    internal static bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);
    internal static bool WheelIntegrationActive { get; private set; }

    /// <summary>
    /// Stays -1 until Init has read the other plugin's emote enum.
    /// </summary>
    internal static int WheelSlotId { get; private set; } = -1;

    private static FieldInfo _wheelOpenField;
    private static FieldInfo _selectionWheelField;
    private static FieldInfo _selectedIdField;
    private static FieldInfo _pagesField;
    private static FieldInfo _infoTextField;
    /// <summary>
    /// The wheel instance that last received the icon, so the icon is attached once per wheel
    /// instance rather than on every info refresh.
    /// </summary>
    private static object _iconWheel;

    internal static void Init(Harmony harmony)
    {
        if (!Installed)
        {
            Plugin.Log.LogInfo("BetterEmotes nicht installiert – nur Taste verfügbar.");
            return;
        }
        try
        {
            Type patch = AccessTools.TypeByName("BetterEmote.Patches.EmoteKeybindPatch");
            Type wheel = AccessTools.TypeByName("BetterEmote.AssetScripts.EmoteWheel");
            Type emote = AccessTools.TypeByName("BetterEmote.Utils.Emote");
            if (patch == null || wheel == null || emote == null || !emote.IsEnum)
                throw new Exception("Typen nicht gefunden");
            _wheelOpenField = AccessTools.Field(patch, "EmoteWheelIsOpened");
            _selectionWheelField = AccessTools.Field(patch, "SelectionWheel");
            _selectedIdField = AccessTools.Field(wheel, "selectedEmoteID");
            _pagesField = AccessTools.Field(wheel, "pages");
            _infoTextField = AccessTools.Field(wheel, "emoteInformation");
            MethodInfo close = AccessTools.Method(patch, "onEmoteKeyWheelCanceled");
            MethodInfo display = AccessTools.Method(wheel, "displayEmoteInfo");
            if (_wheelOpenField == null || _selectionWheelField == null || _selectedIdField == null
                || _pagesField == null || _infoTextField == null || close == null || display == null)
                throw new Exception("Member nicht gefunden");
            // Unser Feld folgt direkt auf die Emotes von BetterEmotes.
            WheelSlotId = Enum.GetNames(emote).Length + 1;

            // Patching starts only after every lookup succeeded, so a missing member throws before
            // any hook is installed.
            harmony.Patch(close,
                prefix: new HarmonyMethod(typeof(BetterEmotesCompat), nameof(WheelClosedPrefix)),
                postfix: new HarmonyMethod(typeof(BetterEmotesCompat), nameof(WheelClosedPostfix)));
            harmony.Patch(display,
                postfix: new HarmonyMethod(typeof(BetterEmotesCompat), nameof(DisplayInfoPostfix)));
            WheelIntegrationActive = true;
            // Slot IDs count from 1, so with 20 enum names the slot is 21 and its page is (21 - 1)
            // / 8 + 1 = 3, while slots 1 to 8 make up page 1.
            int page = (WheelSlotId - 1) / BlocksPerPage + 1;
            Plugin.Log.LogInfo($"BetterEmotes erkannt – '{DisplayName}' im Emote-Rad auf Seite {page} (Feld-ID {WheelSlotId}).");
        }
        catch (Exception e)
        {
            // Failed lookups and failed patching both end here, and the flag stays false.
            WheelIntegrationActive = false;
            Plugin.Log.LogWarning(
                $"BetterEmotes-Rad-Integration deaktiviert ({e.Message}). Taste funktioniert weiterhin.");
        }
    }

    /// <summary>
    /// Reads a static field, and returns false when Init never resolved it, so the key handler also
    /// works without the other plugin.
    /// </summary>
    internal static bool IsEmoteWheelOpen()
        => _wheelOpenField != null && (bool)_wheelOpenField.GetValue(null);

    /// <summary>
    /// The slot only counts when the wheel has enough pages: 3 page objects give 24 slots, so slot
    /// 21 exists but slot 25 would not.
    /// </summary>
    private static bool SlotExists(object wheel)
        => _pagesField.GetValue(wheel) is Array pages && WheelSlotId <= pages.Length * BlocksPerPage;

    private static bool IsOurSlotSelected(object wheel)
        => wheel != null && (int)_selectedIdField.GetValue(wheel) == WheelSlotId && SlotExists(wheel);

    /// <summary>
    /// Merkt sich vor dem Schließen des Rads, ob unser Feld ausgewählt war.
    /// </summary>
    private static void WheelClosedPrefix(out bool __state)
    {
        // Starts false so that an exception or a closed wheel never starts the emote.
        __state = false;
        try
        {
            if (!IsEmoteWheelOpen()) return;
            __state = IsOurSlotSelected(_selectionWheelField.GetValue(null));
        }
        catch (Exception e) { Plugin.Log.LogDebug(e); }
    }

    private static void WheelClosedPostfix(bool __state)
    {
        // Runs after the original close handler and only acts when the prefix saw our slot
        // selected.
        if (!__state) return;
        var player = GameNetworkManager.Instance?.localPlayerController;
        // StartFromWheel toggles, so picking the slot while the emote runs stops it.
        if (player != null) PlayerPatches.StartFromWheel(player);
    }

    /// <summary>
    /// Hängt das Symbol an das Rad an und zeigt Name und Taste, wenn unser Feld ausgewählt ist.
    /// </summary>
    private static void DisplayInfoPostfix(object __instance)
    {
        try
        {
            // The icon is attached only to a wheel that is a Component and has a page for our
            // slot.
            if (!ReferenceEquals(_iconWheel, __instance) && __instance is Component c && SlotExists(__instance))
            {
                _iconWheel = __instance;
                WheelIcon.Attach(c, _pagesField.GetValue(__instance) as GameObject[],
                    _infoTextField.GetValue(__instance) as Text, WheelSlotId);
            }
            // Runs after the original info display, so for our slot its text replaces whatever the
            // wheel wrote.
            if (!IsOurSlotSelected(__instance)) return;
            if (_infoTextField.GetValue(__instance) is Text t && t != null)
            {
                // The key hint appears only while the keyboard toggle is enabled; otherwise the
                // second line stays empty.
                t.text = DisplayName + "\n" + (Plugin.KeyEnabled ? "[" + Plugin.EmoteKey + "]" : "");
            }
        }
        catch (Exception e) { Plugin.Log.LogDebug(e); }
    }
}
