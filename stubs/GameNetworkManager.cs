/*
 * Stand-in of the game's managers: the one that knows the local player, and the quick menu whose
 * open state blocks the emote key.
 */
using GameNetcodeStuff;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}
