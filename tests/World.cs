/*
 * Starts the example game for a test in a fresh folder and scene, and keeps what the plugin logs.
 * Tests run one after another, since the engine, the loader and Harmony are process-wide.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AbsolutePeakEmote;
using BepInEx.Bootstrap;
using Example;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public sealed class World : IDisposable
{
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    public ExampleGame Game { get; private set; }
    public string Log => _log.ToString();

    /// <summary>
    /// A new folder, so the settings file is the one the test writes, or none, and a new scene with
    /// no plugin loaded.
    /// </summary>
    public World(string settings = null)
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        if (settings != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, settings);
        }
        Console.SetOut(_log);
        Engine.NewScene();
        Chainloader.PluginInfos.Clear();
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        // Statics as a new process has them: Awake only changes the key, and a test may leave the wheel open.
        Plugin.EmoteKey = UnityEngine.InputSystem.Key.K;
        Plugin.KeyEnabled = true;
        BetterEmote.Patches.EmoteKeybindPatch.EmoteWheelIsOpened = false;
    }

    public static string SettingsPath => Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");

    public ExampleGame Start(bool wheel = false, string network = null, int port = 0)
        => Game = new ExampleGame(Console.Out, wheel, network, port);

    /// <summary>Runs each command in its frame, and the frames that a wait holds back.</summary>
    public void Run(params string[] commands)
    {
        foreach (string command in commands)
        {
            Game.Frame(command);
            while (Game.Waiting) Game.Frame(null);
        }
    }

    /// <summary>The line that a new show prints for that player.</summary>
    public string Show(int player = 0)
    {
        int start = Log.Length;
        Run("show");
        return Log.Substring(start).Split('\n').Single(l => l.StartsWith($"#{player} "));
    }

    /// <summary>The numbers of a show line: weight, then upper, fore and fingers of L and of R.</summary>
    public static float[] Numbers(string showLine)
        => Regex.Matches(showLine, @"=(-?[\d.]+)").Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();

    public static Quaternion[] Pose(PlayerControllerB player) => player.thisPlayerModel.bones.Select(b => b.localRotation).ToArray();

    /// <summary>Runs frames, as the example does in real time, until the condition holds.</summary>
    public void RunUntil(Func<bool> condition)
    {
        for (int i = 0; i < 2500 && !condition(); i++)
        {
            Game.Frame(null);
            System.Threading.Thread.Sleep(2);
        }
        Assert.True(condition());
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        NetworkManager.Singleton?.Shutdown();
    }
}
