/*
 * Stand-in of the game's player controller: the state flags that decide whether the player may
 * emote, the standard emote, and the methods the plugin patches.
 */
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff;

public class PlayerControllerB : NetworkBehaviour
{
    public string playerUsername = "Player";
    public bool isPlayerControlled, performingEmote, inSpecialInteractAnimation, isPlayerDead, isCrouching,
        isClimbingLadder, isGrabbingObjectAnimation, inTerminalMenu, isTypingChat;
    private bool isJumping, isWalking;
    public float timeSinceStartingEmote;
    public QuickMenuManager quickMenuManager;
    public Transform thisPlayerBody;
    public SkinnedMeshRenderer thisPlayerModel;

    /// <summary>Makes this the local player. Patched by plugins, so it must not be inlined.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectClientToPlayerObject() => GameNetworkManager.Instance.localPlayerController = this;

    public void Update() { }
    public void LateUpdate() { }

    /// <summary>Ends the player's standard emote.</summary>
    public void StopPerformingEmoteServerRpc() => performingEmote = false;
}
