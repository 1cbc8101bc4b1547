/*
 * Tests that drive the owner's start of a match and a member's handling of it, with more
 * connections than the four start-request slots hold. HostStarts builds the owner's start request.
 * Decode reads its 105-byte plain part, and Bwf.DecodeExtras reads the extras record after it.
 * Message feeds bytes back in as if they came from a given sender. Clients reads the network
 * client's private client list by reflection, so it only works after a client is initialised and
 * stored in SteamManager.networkClientHandle.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using Steamworks;
using UnityEngine.SceneManagement;
using Xunit;

namespace BoplWithFriends.Tests;

public class NetworkTests : PluginTest
{
    private static List<Player> Roster => PlayerHandler.Get().PlayerList();

    // The lobby owner with the given number of connections (colours and teams 1, 2, ...) starts the
    // match from character select.
    private static byte[] HostStarts(int connections)
    {
        Sm.currentLobby = NewLobby(4);
        for (int i = 0; i < connections; i++) Sm.connectedPlayers.Add(Conn(1000UL + (ulong)i, (byte)(i + 1)));
        Sm.HostNextLevel();
        // Each connection must have received exactly one message, and all copies must match, so
        // the returned request is the one every member got.
        var sent = Sm.connectedPlayers.Select(c => Assert.Single(c.sentMessages)).ToList();
        Assert.All(sent, b => Assert.Equal(sent[0], b));
        return sent[0];
    }

    private static StartRequestPacket Decode(byte[] bytes)
    {
        // ReadStartRequest takes scratch buffers by reference for its 4-, 8- and 2-byte reads.
        byte[] u4 = new byte[4], u8 = new byte[8], u2 = new byte[2];
        return NetworkTools.ReadStartRequest(bytes, ref u4, ref u8, ref u2);
    }

    private static List<Client> Clients => (List<Client>)Bwf.Get(SteamManager.networkClientHandle, typeof(Host), "clients");

    [Fact]
    public void Job11_HostSendsEveryConnectionTheRequestWithItsExtrasAndStartsTheRound()
    {
        var bytes = HostStarts(6);

        // Six connections plus the owner make seven players, but the plain request holds four. The
        // other three go in an extras record of 2 bytes plus 14 per player: 105 + 2 + 42 = 149.
        Assert.Equal(105 + 2 + 3 * 14, bytes.Length);
        var sp = Decode(bytes);
        Assert.Equal((7, 3, Program.User, 1000UL, 1001UL, 1002UL), (sp.nrOfPlayers, sp.nrOfAbilites, sp.p1_id, sp.p2_id, sp.p3_id, sp.p4_id));
        // The fourth plain slot is the third connection, seed 3: colour and team 3, ability1 is 1
        // + 3 % 5 = 4, and ability3 is 1 + 5 % 5 = 1.
        Assert.Equal((3, 3, 4, 1), (sp.p4_color, sp.p4_team, sp.p4_ability1, sp.p4_ability3));
        var extras = Bwf.DecodeExtras(bytes[105..]);
        Assert.Equal(new[] { 5, 6, 7 }, extras.Select(e => e.Slot));
        // Slot 5 is the fourth connection, with id 1003 and seed 4. So id 998 + slot and seed slot
        // - 1 give the expected values for every extra.
        Assert.All(extras, e => Assert.Equal((998UL + (ulong)e.Slot, e.Slot - 1, e.Slot - 1, 1 + (e.Slot - 1) % 5, 1 + (e.Slot + 1) % 5),
            (e.SteamId, e.Color, e.Team, e.Ab1, e.Ab3)));
        Assert.Equal(7, Roster.Count);
        Assert.Equal("AbilitySelect", SceneManager.GetActiveScene().name);

        Roster[0].Abilities = Sm.abilityIcons.sprites.Skip(2).Take(3).Select(s => s.associatedGameObject).ToList();
        Sm.HostNextLevel();
        Assert.Equal("Level0", SceneManager.GetActiveScene().name);
        // Three ability indices per player, in roster order. The owner's 2, 3, 4 were set above;
        // each connection with seed s then follows from 1 + s % 5, e.g. seed 6 for slot 7 gives 2,
        // 3, 4.
        Assert.Equal(new[] { 2, 3, 4, 2, 3, 4, 3, 4, 5, 4, 5, 1, 5, 1, 2, 1, 2, 3, 2, 3, 4 }, Roster.SelectMany(p => p.Abilities.Select(a => Sm.abilityIcons.IndexOf(a.name))));
        Assert.All(Roster.Skip(4), p => Assert.Equal((998UL + (ulong)p.Id, p.Id - 1, p.Id - 1), (p.steamId, p.Color, p.Team)));
    }

    [Fact]
    public void Job12_MemberTakesTheRequestWithItsExtrasOnlyFromTheOwner()
    {
        var bytes = HostStarts(6);
        GameSessionHandler.LeaveGame(false, false);
        Bwf.ResetMatchState();
        // The local member becomes the connection at index 4, which holds slot 6.
        SteamClient.SteamId = 1004UL;

        // A sender other than the lobby owner is ignored, leaving no extras and no roster.
        Message(1003UL, bytes);
        Assert.Empty(Bwf.Extras);
        Assert.Empty(Roster);
        Message(Program.User, bytes);
        Assert.Equal(new[] { 5, 6, 7 }, Bwf.Extras.Keys.OrderBy(k => k));
        Assert.Equal(1005UL, Bwf.Extras[7].SteamId);
        Assert.Equal(6, Assert.Single(Roster, p => p.IsLocalPlayer).Id);
        // Only the plain 105 bytes are kept as the encoded request, without the extras record.
        Assert.Equal(bytes[..105], Sm.networkClient.EncodedStartRequest);

        // The owner is put into the local member's own connection entry; a second delivery of the
        // same request then ends in Level0 with the same seven players and local slot.
        Sm.connectedPlayers[4] = Conn(Program.User);
        Message(Program.User, bytes);
        Assert.Equal("Level0", SceneManager.GetActiveScene().name);
        Assert.Equal(7, Roster.Count);
        Assert.Equal(6, Assert.Single(Roster, p => p.IsLocalPlayer).Id);
    }

    [Fact]
    public void Job13_PacketOfNoClientIsDropped()
    {
        Sm.networkClient.Init(new List<Client> { new Client(2, Conn(1000UL)) }, 1, 0, 8, false);
        // Per the test's name, the first packet names no client in the list. The second, for
        // player 2, must still be processed after the first is dropped.
        Sm.networkClient.ReadPacket(new byte[] { 9, 0, 0, 0 }, 4);
        Sm.networkClient.ReadPacket(new byte[] { 2, 0, 0, 0, 0, 0 }, 6);
        // Clients reads through networkClientHandle, so it has to point at this client before the
        // check.
        SteamManager.networkClientHandle = Sm.networkClient;
        Sm.networkClient.ProcessNetworkPackets();
        Assert.True(Clients[0].HasReceivedSyncAck);
    }

    [Fact]
    public void Job14_ClientsForEverySlotWithinThePlayerCountAndTheOwnSlot()
    {
        HostStarts(6);
        Sm.InitNetworkClient();
        // The owner gets a client for each connected slot, 2 to 7, and keeps 1 as its own.
        Assert.Equal(new[] { 2, 3, 4, 5, 6, 7 }, Clients.Select(c => c.PlayerId));
        Assert.Equal(1, Bwf.Get(Sm.networkClient, typeof(Host), "localPlayerId"));

        SteamClient.SteamId = 1004UL;
        Sm.connectedPlayers[4] = Conn(Program.User);
        // Cutting the player count to 6 leaves the seventh connection outside it, while local slot
        // 6 stays inside.
        var sp = SteamManager.startParameters;
        sp.nrOfPlayers = 6;
        SteamManager.startParameters = sp;
        Assert.Contains("extension slot 6", Logged(Sm.InitNetworkClient));
        // Clients follow connection order: slots 2 to 5, then the owner's slot 1 that replaced the
        // local entry. Slot 7 is left out.
        Assert.Equal(new[] { 2, 3, 4, 5, 1 }, Clients.Select(c => c.PlayerId));
    }

    [Fact]
    public void ExtrasRecordRules_RoundTripInSlotOrderAndRefusals()
    {
        var extras = new List<Bwf.ExtraPlayer>
        {
            new Bwf.ExtraPlayer { Slot = 9, SteamId = ulong.MaxValue - 7, Color = 3, Team = 2, Ab1 = 4, Ab2 = 5, Ab3 = 6 },
            new Bwf.ExtraPlayer { Slot = 5, SteamId = 1 }
        };
        // The extras are given out of slot order to show that decoding sorts them.
        var bytes = Bwf.EncodeExtrasPacket(extras);
        var back = Bwf.DecodeExtras(bytes);
        Assert.Equal(new[] { 5, 9 }, back.Select(e => e.Slot));
        Assert.Equal((ulong.MaxValue - 7, 3, 2, 4, 5, 6), (back[1].SteamId, back[1].Color, back[1].Team, back[1].Ab1, back[1].Ab2, back[1].Ab3));
        // An empty list encodes to null rather than to an empty record.
        Assert.Null(Bwf.EncodeExtrasPacket(new List<Bwf.ExtraPlayer>()));
        // A record one byte short, or with its first byte changed, decodes to nothing.
        Assert.Empty(Bwf.DecodeExtras(bytes[..^1]));
        bytes[0] = 0;
        Assert.Empty(Bwf.DecodeExtras(bytes));
    }

    [Fact]
    public void StartRequestRules_PlainWithThreeConnectionsSizeWindowAndPlainResets()
    {
        // With three connections all four players fit the plain request, so no extras record is
        // added.
        Assert.Equal(105, HostStarts(3).Length);
        GameSessionHandler.LeaveGame(false, false);
        // A zeroed request carrying the marker just past the plain part. At 276 bytes it is
        // refused, so no roster is built.
        var request = new byte[276];
        request[105] = Bwf.Marker;
        SteamManager.startParameters = default;
        Message(Program.User, request);
        Assert.Empty(Roster);

        Bwf.Extras[5] = new Bwf.ExtraPlayer { Slot = 5 };
        Bwf.FakeTestMode = true;
        GameSession.inMenus = true;
        // At 106 bytes, the plain part plus a lone marker, it is accepted: extras and fake test
        // mode are cleared, and the game moves to ability select.
        Message(Program.User, request[..106]);
        Assert.Empty(Bwf.Extras);
        Assert.False(Bwf.FakeTestMode);
        Assert.Equal("AbilitySelect", SceneManager.GetActiveScene().name);

        Bwf.Extras[5] = new Bwf.ExtraPlayer { Slot = 5 };
        Bwf.FakeTestMode = true;
        GameSession.inMenus = true;
        // A plain 105-byte request, here from a connection that is not the owner, still clears
        // extras and fake test mode.
        Message(1000UL, request[..105]);
        Assert.Empty(Bwf.Extras);
        Assert.False(Bwf.FakeTestMode);
    }
}
