/*
 * Sharing the emote: the plugin's network manager beside extra peers in the same process, over
 * UDP on the loopback address. The host applies its clients' reports about their own players and
 * relays them; a client applies what the host relays about the others.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests;

public class NetworkTests
{
    /// <summary>
    /// The plugin and both kinds of peer exchange messages under this name, with the object id as a
    /// ulong followed by the active flag.
    /// </summary>
    private const string MessageName = "RentaBex.AbsolutePeakEmote.Sync";

    /// <summary>Another copy of the game, seen only through its network manager.</summary>
    private sealed class Peer : IDisposable
    {
        public readonly NetworkManager Net = new GameObject("Peer", typeof(NetworkManager)).GetComponent<NetworkManager>();
        /// <summary>
        /// Every message this peer gets, with the sending client id; tests assert on its count and
        /// contents.
        /// </summary>
        public readonly List<(ulong sender, ulong objectId, bool active)> Received = new List<(ulong, ulong, bool)>();

        public Peer()
        {
            Net.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, (sender, reader) =>
            {
                reader.ReadValueSafe(out ulong objectId);
                reader.ReadValueSafe(out bool active);
                Received.Add((sender, objectId, active));
            });
        }

        public void Send(ulong clientId, ulong objectId, bool active)
        {
            // Sixteen bytes hold the eight-byte id and the one-byte flag.
            using var writer = new FastBufferWriter(16, Allocator.Temp);
            writer.WriteValueSafe(in objectId);
            writer.WriteValueSafe(in active);
            Net.CustomMessagingManager.SendNamedMessage(MessageName, clientId, writer, NetworkDelivery.Reliable);
        }

        public void Dispose() => Net.Shutdown();
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the system pick a free UDP port; the socket closes when the
        // method returns, so the host can take that port.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
    }

    private static Peer Join(World world, int port)
    {
        var peer = new Peer();
        peer.Net.StartClient(port);
        // Frames of the world run until the client reports the connection; RunUntil fails the test
        // if it never does.
        world.RunUntil(() => peer.Net.IsConnectedClient);
        return peer;
    }

    [Fact]
    public void HostsOwnChangeReachesEveryClient()
    {
        using var world = new World();
        int port = FreePort();
        world.Start(network: "host", port: port);
        using var first = Join(world, port);
        using var second = Join(world, port);

        world.Run("K");
        world.RunUntil(() => first.Received.Count > 0 && second.Received.Count > 0);
        // Sender 0 is the host's client id and object 1 is player 0; Single shows each client got
        // exactly one message.
        Assert.Equal((0UL, 1UL, true), Assert.Single(first.Received));
        Assert.Equal((0UL, 1UL, true), Assert.Single(second.Received));
    }

    [Fact]
    public void HostAppliesAClientsReportAboutItsOwnPlayerAndRelaysItToTheOthers()
    {
        using var world = new World();
        int port = FreePort();
        var game = world.Start(network: "host", port: port);
        using var sender = Join(world, port);
        using var other = Join(world, port);

        // Client 1 owns player 1 (object 2); player 2 (object 3) belongs to client 2.
        sender.Send(NetworkManager.ServerClientId, 3, true);
        // The report about another client's player goes first; Single on the other client and no
        // state on player 2 show it is neither relayed nor applied.
        sender.Send(NetworkManager.ServerClientId, 2, true);
        world.RunUntil(() => other.Received.Count > 0);
        Assert.Equal((0UL, 2UL, true), Assert.Single(other.Received));
        // The host does not echo a report back to its sender.
        Assert.Empty(sender.Received);
        Assert.Contains("#1 Ben active=True", world.Show(1));
        Assert.Null(game.Players[2].GetComponent<AbsolutePeakEmote.PeakEmoteState>());
    }

    [Fact]
    public void ClientReportsItsPlayerAndAppliesRelayedStatesOfTheOthersOnly()
    {
        using var world = new World();
        int port = FreePort();
        using var host = new Peer();
        host.Net.StartHost(port);
        var game = world.Start(network: "join", port: port);
        // Joining as client 1, this world controls player 1.
        Assert.Same(game.Players[1], game.Local);

        world.Run("K");
        world.RunUntil(() => host.Received.Count > 0);
        // The report carries sender 1 and object 2, this client's own player.
        Assert.Equal((1UL, 2UL, true), Assert.Single(host.Received));

        // Relayed: about this client's own player, about an object it has not spawned, about player 0.
        host.Send(1, 2, false);
        host.Send(1, 99, true);
        host.Send(1, 1, true);
        // Waiting on player 0's state covers the relay about object 1; player 1 still active shows
        // the relayed false about its own player was not applied, and object 99 leaves the rest
        // working.
        world.RunUntil(() => game.Players[0].GetComponent<AbsolutePeakEmote.PeakEmoteState>() != null);
        Assert.Contains("#0 Anna active=True", world.Show(0));
        Assert.Contains("#1 Ben active=True", world.Show(1));
    }
}
