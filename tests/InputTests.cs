/*
 * Checks the lockstep input of players above the fourth slot, the avatar squares of SteamFrame,
 * and how numbered sound names map onto the sounds of players one to four.
 * OnlineGameWithSlots2And6 sets up a synced host with clients in slots 2 and 6 and three queued
 * ticks. Tick advances the simulation once and reads back the keys of those two players. NewFrame
 * builds a SteamFrame for a given player count and runs its Update once.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BoplWithFriends.Tests;

public class InputTests : PluginTest
{
    private static List<Player> Roster => PlayerHandler.Get().PlayerList();
    private static Queue<InputPacket[]> SideBuffer => (Queue<InputPacket[]>)Bwf.Get(typeof(InputPatches), "ExtraBuf");

    // A host in slot 1 with clients in slots 2 and 6, synced, with three ticks of everyone's input.
    private static Host OnlineGameWithSlots2And6()
    {
        Bwf.Extras[6] = new Bwf.ExtraPlayer { Slot = 6 };
        Roster.AddRange(new[] { 1, 2, 6 }.Select(id => new Player { Id = id }));
        GameLobby.isOnlineGame = true;
        var host = Sm.networkClient;
        host.Init(new List<Client> { new Client(2, Conn(1000UL)), new Client(6, Conn(1004UL)) }, 1, 0, 8, false);
        SteamManager.networkClientHandle = host;
        foreach (byte slot in new byte[] { 2, 6 }) host.ReadPacket(new byte[] { slot, 0, 0, 0, 0, 0 }, 6);
        for (ushort k = 1; k <= 3; k++)
        {
            host.SendInput(new InputPacket { keys = k });
            // Each tick's keys can be told apart: slot 2 sends 21 to 23, slot 6 sends 61 to 63,
            // and only slot 6 asks for a delay buffer of 7.
            host.ReadPacket(new InputPacket { keys = (ushort)(20 + k) }.Encode(2), 4);
            host.ReadPacket(new InputPacket { keys = (ushort)(60 + k), targetDelayBufferSize = 7 }.Encode(6), 4);
        }
        host.ProcessNetworkPackets();
        return host;
    }

    private static (int, int) Tick()
    {
        Updater.TickSimulation();
        // Roster[1] and Roster[2] are the players with ids 2 and 6, in the order the setup added
        // them.
        return (Roster[1].CurrentInput.keys, Roster[2].CurrentInput.keys);
    }

    [Fact]
    public void Job15_EachTickGivesPlayersAboveFourTheirOwnQueuedInput()
    {
        OnlineGameWithSlots2And6();
        var ticks = Enumerable.Range(0, 5).Select(_ => Tick()).ToList();
        // Two empty ticks come before the queued input, then 21/61, 22/62 and 23/63 follow in
        // order; the host player takes the delay buffer size 7 that only slot 6 sent.
        Assert.Equal(new[] { (0, 0), (0, 0), (21, 61), (22, 62), (23, 63) }, ticks);
        Assert.Equal(7, Roster[0].CurrentInput.targetDelayBufferSize);
    }

    [Fact]
    public void LockstepRules_SideBufferPerQuadClearedOnInitDefaultWhenEmptyOfflineAndReplaysLeftAlone()
    {
        var host = OnlineGameWithSlots2And6();
        // The five entries match the five ticks read out above, and a fresh Init empties the
        // buffer.
        Assert.Equal(5, SideBuffer.Count);
        host.Init(new List<Client>(), 1, 0, 8, false);
        Assert.Empty(SideBuffer);

        Roster[2].CurrentInput.keys = 9;
        GameLobby.isPlayingAReplay = true;
        // The hand-set 9 on player 6 survives a replay tick and an offline tick while player 2
        // reads 0; back online, the empty side buffer gives player 6 default input.
        Tick();
        GameLobby.isPlayingAReplay = false;
        GameLobby.isOnlineGame = false;
        Assert.Equal((0, 9), Tick());
        GameLobby.isOnlineGame = true;
        Assert.Equal((0, 0), Tick());
    }

    private static SteamFrame NewFrame(int maxPlayers)
    {
        Bwf.MaxPlayersConfig.Value = maxPlayers;
        var frame = new GameObject("SteamFrame", typeof(RectTransform)).AddComponent<SteamFrame>();
        frame.Update();
        return frame;
    }

    [Fact]
    public void Job16_AvatarSquaresGrowToOnePerOtherPlayer()
    {
        var frame = NewFrame(8);
        // Eight players give seven squares and seven circles, one per other player; square 6 is a
        // hidden clone.
        Assert.Equal(7, frame.squares.Count);
        Assert.Equal(7, frame.lookingForPlayersCircles.Length);
        var clone = frame.squares[6];
        Assert.False(clone.gameObject.activeSelf);
        // This holds because Instantiate points the clone's image field at the clone's own Image,
        // not the original's.
        Assert.Same(clone.GetComponent<Image>(), clone.image);
        Assert.NotSame(frame.squares[2].image.material, clone.image.material);
        Assert.Equal(700f, clone.image.rectTransform.anchoredPosition.x);
    }

    [Fact]
    public void SquareRules_GrowOnceKickOwnIndexPadColoursSqueezePastEight()
    {
        var frame = NewFrame(8);
        frame.Update();
        Assert.Equal(7, frame.squares.Count);
        // The second Update leaves the count at seven, and colour entries past the first three
        // read -1.
        Assert.Equal(new[] { 0, 0, 0, -1, -1, -1, -1 }, (int[])Bwf.Get(frame, typeof(SteamFrame), "currentSquareColors"));
        Assert.Equal(1f, frame.squares[6].transform.localScale.x);
        for (ulong i = 0; i < 7; i++) Sm.connectedPlayers.Add(Conn(1000UL + i));
        // With connected players 1000 to 1006, clicking square 5 removes the one at index 5, id
        // 1005, leaving six.
        frame.squares[5].button.onClick.Invoke();
        Assert.DoesNotContain(Sm.connectedPlayers, c => c.id.Value == 1005UL);
        Assert.Equal(6, Sm.connectedPlayers.Count);

        var wide = NewFrame(16);
        Assert.Equal(15, wide.squares.Count);
        // Past eight players the squares shrink: at sixteen, each of the fifteen squares has scale
        // 0.5.
        Assert.Equal(0.5f, wide.squares[14].transform.localScale.x);
    }

    [Fact]
    public void Job17_PlayersAboveFourUseTheSoundsOfPlayersOneToFour()
    {
        var audio = Sm.GetComponent<AudioManager>();
        var log = Logged(() =>
        {
            audio.Play("slimeJump6", 1f);
            audio.PlayInterruptable("beamCharge9");
            audio.Play("slimeLand8", 1f, 1.2f);
        });
        // The expected names fit (n - 1) mod 4 + 1: 6 gives 2, 9 gives 1 and 8 gives 4.
        Assert.Contains("playing slimeJump2", log);
        Assert.Contains("playing beamCharge1", log);
        Assert.Contains("playing slimeLand4", log);
    }

    [Fact]
    public void SoundRules_NamesUpToFourOtherNamesAndOverlongNumbersUnchanged()
    {
        var audio = Sm.GetComponent<AudioManager>();
        var log = Logged(() =>
        {
            audio.Play("slimeLand3", 1f);
            audio.Play("dash7", 1f);
            audio.Play("slimeJump99999999999", 1f);
        });
        Assert.Contains("playing slimeLand3", log);
        // Numbers up to four are kept, a name with no numbered variant passes through and is
        // reported missing, and a number this long is left as written.
        Assert.Contains("Sound: dash7 not found", log);
        Assert.Contains("Sound: slimeJump99999999999 not found", log);
    }
}
