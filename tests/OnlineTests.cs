/*
 * Tests the online side: the one-extra limit, the heartbeat, and picks sent and received over the
 * Steam socket. Choice builds a 13-byte pick message: the five-byte header, then the player number
 * and the pick as ints at offsets 5 and 9. Receive copies those bytes into unmanaged memory, hands
 * them to SteamSocket.OnMessage as if they came from a Steam id, and frees the memory afterwards.
 * Peers fills SteamManager with connections whose ids start at 1, and SteamHost.Sent records each
 * message sent as a pair of connection id and bytes.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using MultiAbilitySlots;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[Collection("plugin")]
public class OnlineTests
{
    static byte[] Choice(int player, int pick)
    {
        // The header shares its first four bytes with the handshake; a fifth byte of 2 marks a
        // pick message, where the handshake has 1.
        var data = new byte[13];
        new byte[] { 77, 65, 83, 49, 2 }.CopyTo(data, 0);
        BitConverter.GetBytes(player).CopyTo(data, 5);
        BitConverter.GetBytes(pick).CopyTo(data, 9);
        return data;
    }

    static void Receive(SteamSocket socket, ulong from, byte[] data)
    {
        IntPtr p = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, p, data.Length);
        socket.OnMessage(new Connection(), new NetIdentity { SteamId = new SteamId { Value = from } }, p, data.Length, 0, 0, 0);
        Marshal.FreeHGlobal(p);
    }

    static void Peers(int count)
    {
        SteamManager.instance = new SteamManager();
        for (uint i = 1; i <= count; i++)
            SteamManager.instance.connectedPlayers.Add(new SteamConnection { connection = new Connection { Id = i } });
    }

    // An online match of local player 1 and remote player 2 (Steam id 222).
    static GameSessionHandler OnlineMatch(out NamedSpriteList icons, out Player local, out Player remote)
    {
        icons = PluginHost.Fresh(2);
        GameLobby.isOnlineGame = true;
        local = Screens.KeyboardPlayer(1, icons);
        remote = Screens.KeyboardPlayer(2, icons);
        remote.IsLocalPlayer = false;
        remote.steamId = new SteamId { Value = 222 };
        return Screens.Match(icons, local, remote);
    }

    [Fact]
    public void OnlineAndInReplaysEveryPartUsesOneExtra()
    {
        foreach (bool replay in new[] { false, true })
        {
            var icons = PluginHost.Fresh(4);
            // The online pass and the replay pass must both cut four extras down to one.
            GameLobby.isOnlineGame = !replay;
            GameLobby.isPlayingAReplay = replay;
            var box = Screens.CharacterSelect(icons, true, null);
            // With one extra, the box has one more selectable, the menu has 9 label rows (eight
            // vanilla plus one), and the player spawns with four abilities.
            Assert.Equal(7, box.selectables.Count);
            Assert.Equal(9, Screens.KeyBindMenu(box).bindingListLabels.Length);
            var player = Screens.KeyboardPlayer(1, icons);
            Screens.Match(icons, player).SpawnPlayers();
            Assert.Equal(4, player.Abilities.Count);
        }
    }

    [Fact]
    public void TheHeartbeatSendsHelloAndTheKnownPicksToEveryPeer()
    {
        PluginHost.Fresh(2);
        Peers(2);
        Rt.OnlineChoices[7] = 5;
        Engine.Frame(0.6f);
        // Offline the heartbeat sends nothing.
        Assert.Empty(SteamHost.Sent);

        GameLobby.isOnlineGame = true;
        Engine.Frame(0.6f);
        // Each round sends the handshake to every peer, then every known pick to every peer, so
        // two peers give ids 1, 2, 1, 2.
        Assert.Equal(new uint[] { 1, 2, 1, 2 }, SteamHost.Sent.Select(s => s.Key));
        Assert.Equal(new byte[] { 77, 65, 83, 49, 1, 20 }, SteamHost.Sent[0].Value);
        Assert.Equal(Choice(7, 5), SteamHost.Sent[2].Value);
        // No round goes out 0.1 seconds later, but one more does within the next 0.5 seconds,
        // adding four messages.
        Engine.Frame(0.1f);
        Assert.Equal(4, SteamHost.Sent.Count);
        Engine.Frame(0.5f);
        Assert.Equal(8, SteamHost.Sent.Count);
    }

    [Fact]
    public void ALocalPickOnlineIsRecordedAndSentAtOnce()
    {
        var icons = PluginHost.Fresh(2);
        GameLobby.isOnlineGame = true;
        Peers(1);
        var player = Screens.KeyboardPlayer(3, icons);
        // The select box looks up the player through PlayerHandler, so the pick is recorded under
        // player number 3.
        PlayerHandler.instance = new PlayerHandler { players = { player } };
        var box = Screens.CharacterSelect(icons, true, null);
        ((SelectAbility)box.selectables[5]).Select(8);
        Assert.Equal(8, Rt.OnlineChoices[3]);
        Assert.Equal(Choice(3, 8), SteamHost.Sent.Last().Value);
    }

    [Fact]
    public void ReceivedPicksCountOnlyFromTheirOwnPlayersSteamId()
    {
        var session = OnlineMatch(out NamedSpriteList icons, out Player local, out Player remote);
        var socket = new SteamSocket();

        // A pick counts only if it comes from the Steam id of the player it names and has the full
        // 13 bytes; the Steam id 999, the wrong player and the 12-byte message are all dropped.
        Receive(socket, 999, Choice(2, 6));
        Receive(socket, 222, Choice(1, 6));
        Receive(socket, 222, Choice(2, 6).Take(12).ToArray());
        Assert.Empty(Rt.OnlineChoices);
        Receive(socket, 222, Choice(2, 6));
        Assert.Equal(6, Rt.OnlineChoices[2]);
        // Pick messages, even those dropped, are never passed on to the vanilla handler.
        Assert.Empty(socket.VanillaReceived);

        // Messages without the header, and a bare four-byte header, go to the vanilla handler
        // unchanged.
        Receive(socket, 222, new byte[] { 1, 2, 3, 4, 5, 6 });
        Receive(socket, 222, new byte[] { 77, 65, 83, 49 });
        Assert.Equal(2, socket.VanillaReceived.Count);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, socket.VanillaReceived[0]);

        // A repeated handshake is logged only once, and a handshake with a different last byte
        // logs a warning.
        Receive(socket, 222, new byte[] { 77, 65, 83, 49, 1, 20 });
        Receive(socket, 222, new byte[] { 77, 65, 83, 49, 1, 20 });
        Receive(socket, 333, new byte[] { 77, 65, 83, 49, 1, 19 });
        Assert.Single(PluginHost.Log, l => l.Contains("handshake received from online peer 222."));
        Assert.Single(PluginHost.Log, l => l.Contains("Warning") && l.Contains("Online peer 333 runs a different"));

        Rt.AllIcons = icons;
        session.SpawnPlayers();
        // The received pick 6 turns into Revive as the remote player's extra.
        Assert.Equal("Revive", remote.Abilities[3].name);
        // The local player's own pick is recorded at spawn.
        Assert.Equal(1, Rt.OnlineChoices[1]);
    }

    [Fact]
    public void TheFirstExtraTravelsInTheSelectBitOnline()
    {
        OnlineMatch(out NamedSpriteList icons, out Player local, out Player remote);
        var host = new Host();
        // For a local player, holding the first extra binding sets the select bit of the input
        // packet.
        Assert.False(host.CurrentInputAsPacket(1).select);
        Engine.Press(Mouse.current.middleButton);
        Assert.True(host.CurrentInputAsPacket(1).select);
        Engine.Release(Mouse.current.middleButton);

        // For a remote player, the select bit read from the packet answers for ability index 3,
        // never for index 4.
        remote.selectButtonDown = true;
        Assert.True(remote.AbilityButtonIsDown(3));
        Assert.False(remote.AbilityButtonIsDown(4));
        // Online there is no second extra, so R does not fire index 4.
        Engine.Press(Keyboard.current[Key.R]);
        Assert.False(local.AbilityButtonIsDown(4));
        Engine.Release(Keyboard.current[Key.R]);
        // The packet for player 2 carries the remote's select bit as it stands.
        Assert.True(host.CurrentInputAsPacket(2).select);
    }
}
