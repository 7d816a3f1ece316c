/*
 * Stand-in of the game's player controller: the state flags that decide whether the player may
 * emote, the standard emote, the methods the plugin patches, and the player's model. Update plays
 * an idle animation on the model's arms and fingers every frame, as the game's animator does before
 * LateUpdate.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff;

public class PlayerControllerB : NetworkBehaviour
{
    public string playerUsername = "Player";
    public bool isPlayerControlled, performingEmote, inSpecialInteractAnimation, isPlayerDead, isCrouching,
        isClimbingLadder, isGrabbingObjectAnimation, inTerminalMenu, isTypingChat;
#pragma warning disable CS0169 // read by name, through reflection
    private bool isJumping, isWalking;
#pragma warning restore CS0169
    public float timeSinceStartingEmote;
    public QuickMenuManager quickMenuManager;
    public Transform thisPlayerBody;
    public SkinnedMeshRenderer thisPlayerModel;
    /// <summary>The idle animation: each animated bone with its local rotation.</summary>
    internal readonly List<(Transform bone, Quaternion pose)> IdlePose = new List<(Transform, Quaternion)>();

    /// <summary>Makes this the local player. Patched by plugins, so it must not be inlined.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectClientToPlayerObject() => GameNetworkManager.Instance.localPlayerController = this;

    public void Update()
    {
        foreach (var (bone, pose) in IdlePose) bone.localRotation = pose;
    }

    public void LateUpdate() { }

    /// <summary>Ends the player's standard emote.</summary>
    public void StopPerformingEmoteServerRpc() => performingEmote = false;
}
