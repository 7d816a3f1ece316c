/*
 * Stand-in of the emote-wheel plugin (GUID "BetterEmotes"), which the mod loader loads before ours:
 * its emotes, its wheel (three pages of eight blocks around the centre, and an info text), and the
 * key handlers that open and close the wheel. Closing it on one of its own emotes starts that
 * standard emote on the local player.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BetterEmote.AssetScripts;
using BetterEmote.Patches;
using BetterEmote.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace BetterEmote
{
    [BepInPlugin("BetterEmotes", "BetterEmotes", "1.0.0")]
    public class WheelPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            EmoteKeybindPatch.EmoteWheelIsOpened = false;
            EmoteKeybindPatch.SelectionWheel = null;
        }
    }
}

namespace BetterEmote.Utils
{
    public enum Emote
    {
        Dance = 1, Point, Wave, Clap, Salute, Shrug, Bow, Cheer, Laugh, ThumbsUp,
        Facepalm, Sit, Kneel, Flex, Stretch, Yawn, Beckon, Stomp, Spin, Bounce
    }
}

namespace BetterEmote.AssetScripts
{
    /// <summary>Slot k of page p (k from 0) is emote 8p + k + 1, at 22.5° + 45° · k around the centre.</summary>
    public class EmoteWheel : MonoBehaviour
    {
        public int selectedEmoteID;
        public GameObject[] pages;
        public Text emoteInformation;

        private void Awake()
        {
            pages = new GameObject[3];
            for (int p = 0; p < pages.Length; p++)
            {
                pages[p] = Child(transform, "Page" + (p + 1), new Vector2(600f, 600f));
                for (int k = 0; k < 8; k++)
                {
                    float angle = (22.5f + 45f * k) * Mathf.Deg2Rad;
                    Child(pages[p].transform, "Block" + (k + 1), new Vector2(90f, 90f)).transform.localPosition =
                        new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 200f;
                }
            }
            emoteInformation = Child(transform, "EmoteInfo", new Vector2(200f, 80f)).AddComponent<Text>();
            emoteInformation.font = new Font { name = "Arial" };
            emoteInformation.fontSize = 24;
        }

        private static GameObject Child(Transform parent, string name, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            ((RectTransform)go.transform).sizeDelta = size;
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>Shows the selected emote's name. Patched by plugins, so it must not be inlined.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void displayEmoteInfo()
            => emoteInformation.text = Enum.IsDefined(typeof(Emote), selectedEmoteID) ? ((Emote)selectedEmoteID).ToString() : "";
    }
}

namespace BetterEmote.Patches
{
    public static class EmoteKeybindPatch
    {
        public static bool EmoteWheelIsOpened;
        public static EmoteWheel SelectionWheel;

        /// <summary>Opens the wheel, which is created the first time, in the middle of the screen.</summary>
        public static void onEmoteKeyWheelStarted()
        {
            if (SelectionWheel == null)
            {
                SelectionWheel = new GameObject("EmoteWheel", typeof(RectTransform), typeof(EmoteWheel)).GetComponent<EmoteWheel>();
                SelectionWheel.transform.position = new Vector3(960f, 540f, 0f);
                ((RectTransform)SelectionWheel.transform).sizeDelta = new Vector2(600f, 600f);
            }
            SelectionWheel.gameObject.SetActive(true);
            EmoteWheelIsOpened = true;
        }

        /// <summary>Closes the wheel and starts the selected emote. Patched by plugins, so it must not be inlined.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void onEmoteKeyWheelCanceled()
        {
            EmoteWheelIsOpened = false;
            if (SelectionWheel == null) return;
            SelectionWheel.gameObject.SetActive(false);
            var player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null || !Enum.IsDefined(typeof(Emote), SelectionWheel.selectedEmoteID)) return;
            player.performingEmote = true;
            player.timeSinceStartingEmote = 0f;
        }
    }
}
