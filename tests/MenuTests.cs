/*
 * Checks the menu overlay, the player-count controls, the solo test match, the lobby and level
 * rules that test mode changes, and the toast. Each test drives them through Program's scene
 * loads, key presses and frames. Results are read from the roster, the scene name, Bwf's settings,
 * the config file and UI texts found by object name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace BoplWithFriends.Tests;

public class MenuTests : PluginTest
{
    private static List<Player> Roster => PlayerHandler.Get().PlayerList();
    private static string Scene => SceneManager.GetActiveScene().name;

    [Fact]
    public void Job5_OverlayBuiltOnceRefreshedAndRebuiltWithItsScene()
    {
        Program.LoadMainMenu();
        var canvas = Find<GameObject>("BWF_OverlayCanvas");
        Assert.Equal("BWF Players: 8", Find<Text>("BWF_Label_label").text);
        Assert.NotNull(Find<Button>("BWF_CycleButton"));
        Assert.NotNull(Find<Button>("BWF_TestButton"));

        Bwf.MaxPlayersConfig.Value = 4;
        new GameObject("MainMenu").AddComponent<MainMenu>().Start();
        // A second MainMenu started with the count set to 4 refreshes the label on the existing
        // overlay instead of adding a canvas.
        Assert.Single(Resources.FindObjectsOfTypeAll(typeof(Canvas)), c => c.name == "BWF_OverlayCanvas");
        Assert.Equal("BWF Players: 4", Find<Text>("BWF_Label_label").text);
        Program.LoadMainMenu();
        // Loading the main menu again destroys the old overlay with its scene, so the stored
        // reference reads as null and a new overlay is built.
        Assert.True(canvas == null);
        Assert.NotNull(Find<GameObject>("BWF_OverlayCanvas"));
    }

    [Fact]
    public void Job6_F7AndCycleChangeThePlayerCountAndRecreateTheLobby()
    {
        Program.LoadMainMenu();
        Sm.currentLobby = NewLobby(4);
        var old = Sm.currentLobby.Id.Value;
        // F7 steps the count from 8 to 16, saves it, and replaces the open lobby with one of 16
        // members.
        Program.Press(Keyboard.current.f7Key);
        Assert.Equal(16, Bwf.ConfiguredMaxPlayers);
        Assert.Contains("MaxPlayers = 16", File.ReadAllText(Program.ConfigPath));
        Assert.Equal(16, Constants.MAX_PLAYERS);
        Assert.NotEqual(old, Sm.currentLobby.Id.Value);
        Assert.Equal(16, Sm.currentLobby.MaxMembers);
        Assert.Equal("BWF Players: 16", Find<Text>("BWF_Label_label").text);
        Assert.Equal("lobby recreated, capacity 16", Toast);

        // The cycle button wraps from 16 back to 4.
        Find<Button>("BWF_CycleButton").onClick.Invoke();
        Assert.Equal(4, Bwf.ConfiguredMaxPlayers);
        Sm.connectedPlayers.Add(Conn(1000UL));
        // With a friend connected, F7 is refused: the count stays 4 and a toast explains why.
        Program.Press(Keyboard.current.f7Key);
        Assert.Equal(4, Bwf.ConfiguredMaxPlayers);
        Assert.StartsWith("BWF: change the player count before friends join", Toast);
    }

    [Fact]
    public void PlayerCountRules_CycleOrderAndRange()
    {
        // The cycle runs 4, 8, 16 and back to 4; a count off the cycle, such as 6, goes to 8.
        foreach (var (from, to) in new[] { (4, 8), (8, 16), (16, 4), (6, 8) })
        {
            Bwf.MaxPlayersConfig.Value = from;
            TestMode.CycleMaxPlayers();
            Assert.Equal(to, Bwf.ConfiguredMaxPlayers);
        }
        // SetMaxPlayers clamps to the range 2 to 16: 40 becomes 16, and 1 is saved as 2.
        TestMode.SetMaxPlayers(40);
        Assert.Equal(16, Bwf.ConfiguredMaxPlayers);
        TestMode.SetMaxPlayers(1);
        Assert.Contains("MaxPlayers = 2", File.ReadAllText(Program.ConfigPath));
    }

    [Fact]
    public void Job7_LobbyOfFourMadeForTheConfiguredCountOtherSizesKept()
    {
        // A requested size of 4 is replaced by the configured 8, while 3 is kept.
        Assert.Equal(8, NewLobby(4).MaxMembers);
        Assert.Equal(3, NewLobby(3).MaxMembers);
    }

    [Fact]
    public void Job8_F8StagesTheSoloMatchWhoseRoundKeepsEveryPlayer()
    {
        Program.GoOnline();
        Program.Press(Keyboard.current.f8Key);
        Assert.True(Bwf.FakeTestMode);
        Assert.Equal(8, Roster.Count);
        // Each added player p gets steamId 240 + p.Id and colour and team p.Id - 1, so player 5
        // has steamId 245, colour 4 and team 4.
        Assert.All(Roster.Skip(1), p => Assert.Equal((240UL + (ulong)p.Id, p.Id - 1, p.Id - 1), (p.steamId, p.Color, p.Team)));
        var init = (PlayerInit)Bwf.Get(typeof(CharacterSelectHandler_online), "localPlayerInit");
        Assert.Same(Keyboard.current, init.inputDevice);

        var icons = Sm.abilityIcons.sprites;
        // The host picks icons 2, 3 and 4. After the next level loads, those abilities are kept by
        // name and every other player starts with Dash.
        Roster[0].Abilities = new List<GameObject> { icons[2].associatedGameObject, icons[3].associatedGameObject, icons[4].associatedGameObject };
        Sm.HostNextLevel();
        Assert.Equal("Level0", Scene);
        Assert.Equal(8, Roster.Count);
        Assert.Equal(new[] { "Grenade", "Blink", "Arrow" }, Roster[0].Abilities.Select(a => a.name));
        Assert.All(Roster.Skip(1), p => Assert.Equal("Dash", p.Abilities[0].name));

        // Going back to ability select is skipped in this solo match, so the scene stays Level0;
        // the next tick resets the input set by hand on player 8 to default.
        Sm.ForceBacktoAbilitySelect();
        Assert.Equal("Level0", Scene);
        Roster[7].CurrentInput = new InputPacket { keys = 5 };
        Updater.TickSimulation();
        Assert.Equal(default, Roster[7].CurrentInput);
    }

    [Fact]
    public void SoloMatchRules_EachRefusalHasItsToast()
    {
        TestMode.StartFakeGame(8);
        Assert.StartsWith("BWF test: go ONLINE", Toast);
        Program.GoOnline();
        GameSession.inMenus = false;
        TestMode.StartFakeGame(8);
        Assert.Equal("BWF test: start a fake match from the menus", Toast);
        GameSession.inMenus = true;
        var icons = Sm.abilityIcons;
        // The copied icons keep only their names, so they have no associated objects.
        Sm.abilityIcons = new NamedSpriteList { sprites = icons.sprites.Select(s => new NamedSprite { name = s.name }).ToList() };
        TestMode.StartFakeGame(8);
        Sm.abilityIcons = icons;
        Assert.Equal("BWF test: no ability icons found", Toast);
        Sm.connectedPlayers.Add(Conn(1000UL));
        TestMode.StartFakeGame(8);
        Assert.StartsWith("BWF test is solo-only", Toast);
        Assert.Empty(Roster);
    }

    [Fact]
    public void FakeSafeLoadRules_ExtrasKeptDisconnectedDroppedLoneGameLeft()
    {
        Bwf.FakeTestMode = true;
        Bwf.Extras[3] = new Bwf.ExtraPlayer { Slot = 3 };
        Roster.AddRange(new[] { new Player { Id = 1, IsLocalPlayer = true }, new Player { Id = 2, steamId = 1000UL }, new Player { Id = 3 } });
        SteamManager.startParameters = new StartRequestPacket { nrOfPlayers = 3, nrOfAbilites = 1, currentLevel = 4 };
        // Player 2, the one with a steamId, is dropped; the local player and extra slot 3 stay,
        // and level 4 loads as Level4.
        SteamManager.ForceLoadNextLevel();
        Assert.Equal(new[] { 1, 3 }, Roster.Select(p => p.Id));
        Assert.Equal("Level4", Scene);

        SteamManager.startParameters = new StartRequestPacket { nrOfPlayers = 1 };
        // With a single player the load goes to the main menu instead.
        SteamManager.ForceLoadNextLevel();
        Assert.Equal("MainMenu", Scene);
    }

    [Fact]
    public void BackToAbilitySelectRules_SkippedOnlyInTestModeWithNoClients()
    {
        // Only test mode with no clients stays in Level1. Outside test mode the game leaves for
        // MainMenu, and one client in slot 2 sends everyone to AbilitySelect.
        foreach (var (fake, clients, scene) in new[] { (true, 0, "Level1"), (false, 0, "MainMenu"), (true, 1, "AbilitySelect") })
        {
            SceneManager.LoadScene("Level1", 7);
            Bwf.FakeTestMode = fake;
            Sm.networkClient.Init(Enumerable.Range(2, clients).Select(s => new Client(s, Conn(1000UL))).ToList(), 1, 1, 8, false);
            SteamManager.networkClientHandle = Sm.networkClient;
            Sm.ForceBacktoAbilitySelect();
            Assert.Equal(scene, Scene);
        }
    }

    [Fact]
    public void Job9_CharSelectTestButtonShownWhileAloneStartsTheSoloMatch()
    {
        Program.GoOnline();
        Assert.Equal("BWF TEST (8)", Find<Text>("BWF_Label_charselect").text);
        var button = Find<Button>("BWF_TestButton_CharSelect");
        Sm.connectedPlayers.Add(Conn(1000UL));
        // Each frame shows the button only while no one is connected.
        Program.Frame();
        Assert.False(button.gameObject.activeSelf);
        Sm.connectedPlayers.Clear();
        Program.Frame();
        Assert.True(button.gameObject.activeSelf);
        button.onClick.Invoke();
        Assert.True(Bwf.FakeTestMode);
        Assert.Equal(8, Roster.Count);
    }

    [Fact]
    public void Job10_ToastHidesAfterItsTimeAndTheProbeLogsEachChangeOnce()
    {
        TestMode.Toast("hello", 0.2f);
        Program.Frame();
        Assert.Equal("hello", Toast);
        // 250 ms outlasts the 0.2-second toast, so the next frame hides it.
        Thread.Sleep(250);
        Program.Frame();
        Assert.Null(Toast);

        Keyboard.current.enabled = false;
        var log = Logged(() =>
        {
            for (var until = Time.realtimeSinceStartup + 2.1f; Time.realtimeSinceStartup < until; Thread.Sleep(20)) Program.Frame();
        });
        Keyboard.current.enabled = true;
        // About 2.1 seconds of frames with the keyboard disabled log the probe's state once, not
        // once per frame.
        Assert.Equal(1, Count(log, "keyboard probe: current=Keyboard enabled=False"));
        Assert.Equal(1, Count(log, "keyboard probe:"));
    }
}
