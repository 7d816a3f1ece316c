/*
 * Shares each player's emote on/off flag through one named message that carries the player's
 * network object ID and a bool. A client sends only to the host, and the host applies incoming
 * reports, checks that the sender owns that player and relays them to every other client, so
 * clients never message each other directly. The handler registration is tied to the current
 * messaging manager and is repeated when that instance changes.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace AbsolutePeakEmote;

/// <summary>
/// Synchronisiert den Emote-Zustand über benannte Nachrichten.
/// Clients melden ihren Zustand an den Host, der ihn an alle anderen Clients weiterleitet.
/// </summary>
internal static class EmoteNetwork
{
    private const string MessageName = "RentaBex.AbsolutePeakEmote.Sync";
    /// <summary>
    /// A different messaging manager instance fails the reference check below and gets its own
    /// registration.
    /// </summary>
    private static CustomMessagingManager _registeredOn;

    internal static void EnsureRegistered()
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null) return;
        if (ReferenceEquals(_registeredOn, nm.CustomMessagingManager)) return;
        nm.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, OnMessage);
        _registeredOn = nm.CustomMessagingManager;
        if (Plugin.DebugLogging.Value) Plugin.Log.LogInfo("Netzwerk-Handler registriert.");
    }

    internal static void SendLocalState(PlayerControllerB player, bool active)
    {
        NetworkManager nm = NetworkManager.Singleton;
        // Without a running network session nothing is sent, so the emote stays local.
        if (nm == null || !nm.IsListening) return;
        EnsureRegistered();
        if (nm.IsServer)
        {
            // The host's own change goes to every client except itself.
            Relay(nm, player.NetworkObjectId, active, nm.LocalClientId);
        }
        else
        {
            Send(nm, player.NetworkObjectId, active, NetworkManager.ServerClientId);
        }
    }

    private static void OnMessage(ulong senderClientId, FastBufferReader reader)
    {
        // Read order must match the write order in Relay and Send: object ID first, then the bool.
        reader.ReadValueSafe(out ulong objectId);
        reader.ReadValueSafe(out bool active);
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null) return;
        // Reports about objects not spawned on this machine are dropped.
        if (!nm.SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject netObj)) return;
        PlayerControllerB player = netObj.GetComponent<PlayerControllerB>();
        if (player == null) return;
        if (nm.IsServer)
        {
            // Nur der Besitzer darf den Zustand seines Spielers melden.
            if (netObj.OwnerClientId != senderClientId) return;
            // After relaying, the host also applies the state to its own copy of that player
            // below.
            Relay(nm, objectId, active, senderClientId);
        }
        // Den eigenen Spieler steuert der lokale Zustand.
        if (ReferenceEquals(player, GameNetworkManager.Instance?.localPlayerController)) return;
        // Get adds the component when it is missing, so a remote player can be posed from the
        // first message about them.
        PeakEmoteState.Get(player).Active = active;
    }

    private static void Relay(NetworkManager nm, ulong objectId, bool active, ulong exclude)
    {
        List<ulong> targets = new List<ulong>();
        foreach (ulong id in nm.ConnectedClientsIds)
            if (id != exclude && id != nm.LocalClientId) targets.Add(id);
        // Nothing is sent when the host is alone or only the sender is connected.
        if (targets.Count == 0) return;
        // 16 bytes hold the 8-byte object ID plus the bool.
        using var writer = new FastBufferWriter(16, Allocator.Temp);
        writer.WriteValueSafe(in objectId);
        writer.WriteValueSafe(in active);
        nm.CustomMessagingManager.SendNamedMessage(MessageName, targets, writer, NetworkDelivery.Reliable);
    }

    private static void Send(NetworkManager nm, ulong objectId, bool active, ulong target)
    {
        using var writer = new FastBufferWriter(16, Allocator.Temp);
        writer.WriteValueSafe(in objectId);
        writer.WriteValueSafe(in active);
        nm.CustomMessagingManager.SendNamedMessage(MessageName, target, writer, NetworkDelivery.Reliable);
    }
}
