/*
 * Harmony postfixes on the player controller drive the emote. Connecting registers the network
 * handler, Update reads the toggle key for the local player only and ends the emote once the
 * player may no longer emote, and LateUpdate poses every player that has an emote state. All local
 * changes go through SetLocal, which sets the flag and reports it over the network in one step.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace AbsolutePeakEmote;

/// <summary>
/// - ConnectClientToPlayerObject: registriert den Netzwerk-Handler
/// - Update (Postfix)           : liest die Taste und beendet den Emote, sobald er nicht mehr erlaubt ist
/// - LateUpdate (Postfix)       : wendet die Arm-Pose an
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class PlayerPatches
{
    /// <summary>
    /// Field refs read these flags by name, so they work even though the fields are not public.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerControllerB, bool> IsJumping =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("isJumping");
    private static readonly AccessTools.FieldRef<PlayerControllerB, bool> IsWalking =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("isWalking");

    [HarmonyPostfix]
    [HarmonyPatch("ConnectClientToPlayerObject")]
    private static void OnConnect()
    {
        EmoteNetwork.EnsureRegistered();
    }

    [HarmonyPostfix]
    [HarmonyPatch("Update")]
    private static void UpdatePostfix(PlayerControllerB __instance)
    {
        var gnm = GameNetworkManager.Instance;
        // Only the local player reacts to input; other players' states come from the network.
        if (gnm == null || !ReferenceEquals(__instance, gnm.localPlayerController)) return;

        PeakEmoteState state = PeakEmoteState.Get(__instance);
        bool canEmote = CanEmote(__instance);

        if (state.Active)
        {
            // Losing control, dying, moving, jumping, crouching and similar actions, or starting a
            // standard emote, end ours at once.
            if (!canEmote || __instance.performingEmote)
            {
                SetLocal(__instance, state, false);
                return;
            }
        }

        if (!Plugin.KeyEnabled) return;
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        if (keyboard == null) return;
        var key = keyboard[Plugin.EmoteKey];
        // Reacts only on the frame the key goes down, so holding it does not toggle repeatedly.
        if (key == null || !key.wasPressedThisFrame) return;
        if (__instance.quickMenuManager != null && __instance.quickMenuManager.isMenuOpen) return;
        // With Alt or Ctrl held the key is ignored.
        if (keyboard.altKey.isPressed || keyboard.ctrlKey.isPressed) return;
        // Bei offenem BetterEmotes-Rad nicht auf die Taste reagieren.
        if (BetterEmotesCompat.IsEmoteWheelOpen()) return;

        if (state.Active)
            SetLocal(__instance, state, false);
        else if (canEmote && !__instance.performingEmote)
            SetLocal(__instance, state, true);
    }

    [HarmonyPostfix]
    [HarmonyPatch("LateUpdate")]
    private static void LateUpdatePostfix(PlayerControllerB __instance)
    {
        PeakEmoteState state = __instance.GetComponent<PeakEmoteState>();
        // Runs for every player, remote ones included, but only those that already have a state
        // component.
        if (state != null) state.ApplyPose();
    }

    private static bool CanEmote(PlayerControllerB p)
    {
        return p.isPlayerControlled && !p.inSpecialInteractAnimation && !p.isPlayerDead && !IsJumping(p)
            && !IsWalking(p) && !p.isCrouching && !p.isClimbingLadder && !p.isGrabbingObjectAnimation
            && !p.inTerminalMenu && !p.isTypingChat;
    }

    /// <summary>
    /// Startet oder beendet den Emote nach Auswahl im BetterEmotes-Rad.
    /// Ein laufender Standard-Emote wird dabei beendet.
    /// </summary>
    internal static void StartFromWheel(PlayerControllerB p)
    {
        if (!p.isPlayerControlled) return;
        PeakEmoteState state = PeakEmoteState.Get(p);
        if (state.Active) { SetLocal(p, state, false); return; }
        if (!CanEmote(p)) return;
        // A running standard emote is stopped first, since UpdatePostfix would otherwise end ours
        // on the next frame.
        if (p.performingEmote)
        {
            p.performingEmote = false;
            p.StopPerformingEmoteServerRpc();
            p.timeSinceStartingEmote = 0f;
        }
        SetLocal(p, state, true);
    }

    private static void SetLocal(PlayerControllerB p, PeakEmoteState state, bool active)
    {
        // The flag changes locally before it is sent, so the local pose never waits for the
        // network.
        state.Active = active;
        EmoteNetwork.SendLocalState(p, active);
    }
}
