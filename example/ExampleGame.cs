/*
 * The host's part: builds the game world (network manager, game manager, four players), loads the
 * emote-wheel plugin and ours as the mod loader does, connects the local player (after the plugin,
 * as in the game) and then runs frames. Each frame takes one command: a key press, a toggle of one
 * of the local player's flags, the quick menu, a pick in the emote wheel, a wait, or a look at the
 * players' arms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AbsolutePeakEmote;
using BepInEx.Bootstrap;
using BetterEmote;
using BetterEmote.Patches;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example;

/// <summary>
/// Die Beispiel-Welt: vier Spieler, das Plugin und ein Befehl pro Frame.
/// </summary>
public sealed class ExampleGame
{
    public const float FrameSeconds = 1f / 60f;
    /// <summary>Bones per side in the model: upper arm, forearm, hand and 5 × 3 finger links.</summary>
    private const int BonesPerSide = 18;
    private readonly TextWriter _out;
    private readonly Quaternion[][] _tPose;
    private int _wait;
    public PlayerControllerB[] Players { get; }
    public PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;
    /// <summary>True while a wait still holds back the next command.</summary>
    public bool Waiting => _wait > 0;

    /// <summary>
    /// With wheel, the emote-wheel plugin is loaded before ours, as its dependency. network "host"
    /// starts a session on the port, "join" joins the host there and plays the player whose index is
    /// its client ID; without either the game is offline.
    /// </summary>
    public ExampleGame(TextWriter output, bool wheel, string network = null, int port = 0)
    {
        _out = output;
        var net = new GameObject("NetworkManager", typeof(NetworkManager)).GetComponent<NetworkManager>();
        net.SetSingleton();
        if (network == "host") net.StartHost(port);
        if (network == "join") net.StartClient(port);
        new GameObject("GameNetworkManager", typeof(GameNetworkManager));
        Players = RoundStart.SpawnPlayers("Anna", "Ben", "Clara", "David");
        foreach (PlayerControllerB p in Players) p.isPlayerControlled = true;
        // The model is still in its T-pose, before the first frame animates it.
        _tPose = Players.Select(p => p.thisPlayerModel.bones.Select(b => b.localRotation).ToArray()).ToArray();
        var loader = new GameObject("BepInEx_Manager");
        if (wheel) loader.AddComponent<WheelPlugin>();
        loader.AddComponent<Plugin>();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (network == "join" && !net.IsConnectedClient)
        {
            if (clock.ElapsedMilliseconds > 5000) throw new TimeoutException($"Kein Host auf Port {port}.");
            Engine.RunFrame(FrameSeconds);
            System.Threading.Thread.Sleep(10);
        }
        Players[net.LocalClientId].ConnectClientToPlayerObject();
    }

    /// <summary>Applies the command, if any, and runs one frame.</summary>
    public void Frame(string command)
    {
        if (_wait > 0) _wait--;
        if (!string.IsNullOrWhiteSpace(command)) Apply(command.Trim());
        Engine.RunFrame(FrameSeconds);
    }

    private void Apply(string command)
    {
        string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        FieldInfo flag = typeof(PlayerControllerB).GetField(command, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (words[0] == "wait" && words.Length == 2 && int.TryParse(words[1], out int frames)) _wait = frames;
        else if (words[0] == "wheel" && words.Length == 2 && int.TryParse(words[1], out int slot)) Wheel(slot);
        else if (command == "show") Show();
        else if (command == "menu") Local.quickMenuManager.isMenuOpen = !Local.quickMenuManager.isMenuOpen;
        else if (flag != null && flag.FieldType == typeof(bool)) flag.SetValue(Local, !(bool)flag.GetValue(Local));
        else if (!PressKeys(command)) _out.WriteLine($"Unbekannter Befehl: {command}");
    }

    /// <summary>Opens the wheel, selects the slot, shows its info and closes the wheel.</summary>
    private void Wheel(int slot)
    {
        if (!Chainloader.PluginInfos.ContainsKey("BetterEmotes"))
        {
            _out.WriteLine("Kein Emote-Rad geladen.");
            return;
        }
        EmoteKeybindPatch.onEmoteKeyWheelStarted();
        EmoteKeybindPatch.SelectionWheel.selectedEmoteID = slot;
        EmoteKeybindPatch.SelectionWheel.displayEmoteInfo();
        _out.WriteLine("Rad-Info: " + EmoteKeybindPatch.SelectionWheel.emoteInformation.text.Replace("\n", " | "));
        EmoteKeybindPatch.onEmoteKeyWheelCanceled();
    }

    /// <summary>A key name, optionally behind Ctrl+ or Alt+, goes down in this frame.</summary>
    private static bool PressKeys(string command)
    {
        var keys = new List<Key>();
        foreach (string name in command.Split('+'))
        {
            string keyName = name.ToLowerInvariant() switch { "ctrl" => "LeftCtrl", "alt" => "LeftAlt", _ => name };
            if (!Enum.TryParse(keyName, true, out Key key) || !Enum.IsDefined(key) || key == Key.None) return false;
            keys.Add(key);
        }
        keys.ForEach(Keyboard.current.Press);
        return true;
    }

    /// <summary>Eine Zeile pro Spieler mit Emote-Zustand: Gewicht und Winkel beider Arme.</summary>
    private void Show()
    {
        for (int i = 0; i < Players.Length; i++)
        {
            PeakEmoteState state = Players[i].GetComponent<PeakEmoteState>();
            if (state == null) continue;
            _out.WriteLine(FormattableString.Invariant(
                $"#{i} {Players[i].playerUsername} active={state.Active} weight={state.Weight:0.00} L {Arm(i, 0)} R {Arm(i, 1)}"));
        }
    }

    /// <summary>
    /// upper: the shoulder-to-elbow segment above the body's horizontal plane; fore: the elbow-to-wrist
    /// segment from the body's up axis; fingers: the largest turn of a finger link from its T-pose.
    /// </summary>
    private string Arm(int player, int side)
    {
        Transform body = Players[player].thisPlayerBody;
        Transform[] bones = Players[player].thisPlayerModel.bones;
        int first = side * BonesPerSide;
        Vector3 upper = body.InverseTransformPoint(bones[first + 1].position) - body.InverseTransformPoint(bones[first].position);
        Vector3 fore = body.InverseTransformPoint(bones[first + 2].position) - body.InverseTransformPoint(bones[first + 1].position);
        float fingers = Enumerable.Range(first + 3, BonesPerSide - 3).Max(b => Angle(bones[b].localRotation, _tPose[player][b]));
        return FormattableString.Invariant(
            $"upper={90f - Vector3.Angle(upper, new Vector3(0f, 1f, 0f)):0.0} fore={Vector3.Angle(fore, new Vector3(0f, 1f, 0f)):0.0} fingers={fingers:0.0}");
    }

    private static float Angle(Quaternion a, Quaternion b)
    {
        float dot = Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w);
        return 2f * (float)Math.Acos(Math.Min(1f, dot)) * Mathf.Rad2Deg;
    }
}
