/*
 * Loads the plugin's settings into static fields and applies its patches when BepInEx calls Awake.
 * The toggle key is parsed from a text setting, while the animation, wheel and debug values stay
 * as live config entries. After that, all Harmony patches in the assembly are applied, and the
 * BetterEmotes integration is initialized with the same Harmony instance.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace AbsolutePeakEmote
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("BetterEmotes", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "RentaBex.AbsolutePeakEmote";
        public const string Name = "AbsolutePeakEmote";
        public const string Version = "1.0.0";

        /// <summary>
        /// These static fields stay null until Awake has run, so code that reads them must not run
        /// earlier.
        /// </summary>
        internal static ManualLogSource Log = null!;
        internal static ConfigEntry<float> BlendInSeconds = null!;
        internal static ConfigEntry<float> BlendOutSeconds = null!;
        internal static ConfigEntry<float> ForearmTwist = null!;
        internal static ConfigEntry<float> UpperArmLift = null!;
        internal static ConfigEntry<float> ElbowForward = null!;
        internal static ConfigEntry<float> ForearmOutward = null!;
        internal static ConfigEntry<bool> DebugLogging = null!;
        internal static ConfigEntry<float> WheelIconScale = null!;
        /// <summary>
        /// EmoteKey stays K unless the setting names another valid key, and KeyEnabled becomes
        /// false only for the setting None.
        /// </summary>
        internal static Key EmoteKey = Key.K;
        internal static bool KeyEnabled = true;

        private void Awake()
        {
            // Log is assigned first so that the key parsing below can already log warnings.
            Log = Logger;

            var keyCfg = Config.Bind("Controls", "EmoteKey", "K",
                "Zusätzliche Taste zum Starten/Beenden (Name aus UnityEngine.InputSystem.Key, z.B. K, J, F5). 'None' = nur über das BetterEmotes-Rad.");
            // The match ignores case, so none or NONE also disable the key. Any other value goes
            // through TryParse: f5 gives Key.F5, while an unknown name such as Foo logs a warning
            // and keeps K.
            if (string.Equals(keyCfg.Value, "None", StringComparison.OrdinalIgnoreCase))
            {
                KeyEnabled = false;
            }
            else if (Enum.TryParse(keyCfg.Value, true, out Key key) && key != Key.None)
            {
                EmoteKey = key;
            }
            else
            {
                Log.LogWarning($"Ungültige Taste '{keyCfg.Value}', verwende K.");
            }

            BlendInSeconds = Config.Bind("Animation", "BlendInSeconds", 0.45f, "Dauer der Einblendung in Sekunden.");
            BlendOutSeconds = Config.Bind("Animation", "BlendOutSeconds", 0.35f, "Dauer der Ausblendung in Sekunden.");
            UpperArmLift = Config.Bind("Animation", "UpperArmLift", 5f, "Winkel der Oberarme über der Waagerechten in Grad (0 = exakt waagerecht, Ellbogen auf Schulterhöhe).");
            ElbowForward = Config.Bind("Animation", "ElbowForward", 8f, "Wie weit die Ellbogen nach vorne zeigen, in Grad (0 = genau seitlich).");
            ForearmOutward = Config.Bind("Animation", "ForearmOutward", 3f, "Neigung der Unterarme nach außen in Grad (0 = exakt senkrecht).");
            ForearmTwist = Config.Bind("Animation", "ForearmTwist", 0f, "Feinkorrektur der Handflächen-Ausrichtung in Grad (Handflächen zeigen automatisch nach vorne; 180 = Handrücken nach vorne).");
            WheelIconScale = Config.Bind("Wheel", "IconScale", 1f, "Größe des Icons im BetterEmotes-Rad (Faktor).");
            DebugLogging = Config.Bind("Debug", "DebugLogging", false, "Zusätzliche Log-Ausgaben.");

            // PatchAll applies every Harmony patch class declared in this assembly. The same
            // instance, identified by the plugin Guid, is then passed to BetterEmotesCompat.Init.
            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            BetterEmotesCompat.Init(harmony);

            Log.LogInfo($"{Name} {Version} geladen. Taste: {(KeyEnabled ? EmoteKey.ToString() : "aus")}");
        }
    }
}
