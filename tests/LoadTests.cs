/*
 * Loading the plugin: the settings file sets the key and the other values, and the patches are
 * applied to the player class.
 */
using System.IO;
using AbsolutePeakEmote;
using GameNetcodeStuff;
using HarmonyLib;
using Xunit;

namespace Tests;

public class LoadTests
{
    [Fact]
    public void LoadReadsTheSettingsFileAndPatchesThePlayer()
    {
        using var world = new World("[Controls]\nEmoteKey = F5\n[Animation]\nBlendInSeconds = 1.5\n");
        world.Start();

        Assert.Contains("AbsolutePeakEmote 1.0.0 geladen. Taste: F5", world.Log);
        Assert.Contains("BetterEmotes nicht installiert – nur Taste verfügbar.", world.Log);
        string settings = File.ReadAllText(World.SettingsPath);
        // The test wrote the file with \n endings and without DebugLogging, so the commented
        // default line shows the loader wrote the missing entry back while keeping 1.5.
        Assert.Contains("BlendInSeconds = 1.5\n", settings);
        Assert.Contains("# Zusätzliche Log-Ausgaben.\nDebugLogging = False\n", settings);
        // Each of the three player methods must carry a postfix owned by the plugin's Harmony id.
        foreach (string method in new[] { "ConnectClientToPlayerObject", "Update", "LateUpdate" })
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), method)).Postfixes,
                p => p.owner == Plugin.Guid);
    }

    [Theory]
    [InlineData(null, "Taste: K", null)]
    [InlineData("None", "Taste: aus", null)]
    [InlineData("Foo", "Taste: K", "Ungültige Taste 'Foo', verwende K.")]
    public void KeySettingFallsBackToKOrSwitchesOff(string key, string loaded, string warning)
    {
        // A null key writes no settings file at all, testing the default when none exists.
        using var world = new World(key == null ? null : "[Controls]\nEmoteKey = " + key + "\n");
        world.Start();

        Assert.Contains("geladen. " + loaded, world.Log);
        // Without an expected warning, the log may hold no warning text of any kind.
        if (warning != null) Assert.Contains("[Warning:AbsolutePeakEmote] " + warning, world.Log);
        else Assert.DoesNotContain("Warning", world.Log);
    }
}
