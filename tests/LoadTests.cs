/*
 * Checks what loading the plugin and changing scenes do: binding the config, applying every
 * Harmony patch class, the player cap, the heartbeat and version republishing run by
 * Program.Frame, palette growth on scene load, the version warning for lobby members, and how a
 * lobby's size sets MaxPlayers. Results are read from captured log text and from the state of Bwf
 * and the lobbies.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using Example;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BoplWithFriends.Tests;

public class LoadTests : PluginTest
{
    [Fact]
    public void Job1_LoadBindsConfigPatchesEveryClassRaisesCapsAndLogs()
    {
        var patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false));
        // The trailing newline stops a class name from matching as the prefix of a longer one.
        Assert.All(patchClasses, t => Assert.Contains($"patched class {t.Name}\n", BootLog));
        Assert.DoesNotContain("FAILED", BootLog);
        Assert.Contains("driver created", BootLog);
        Assert.Contains("com.garnemex.boplwithfriends 0.3.1 loaded (MaxPlayers=8)", BootLog);
        Assert.Equal(8, Constants.MAX_PLAYERS);
        Assert.True(AchievementHandler.killsThisFrame.Length >= 8);

        Bwf.MaxPlayersConfig.Value = 6;
        Assert.Contains("MaxPlayers = 6", File.ReadAllText(Program.ConfigPath));
        // Unpatching everything under the plugin's id and adding a new Plugin imitates a restart;
        // the new load reads 6 back from the config file.
        new Harmony("restart").UnpatchAll("com.garnemex.boplwithfriends"); // the game restarts
        var again = Logged(() => new GameObject("BepInEx_Manager").AddComponent<Plugin>());
        Assert.Contains("loaded (MaxPlayers=6)", again);
    }

    [Fact]
    public void Job2_FramesBeatThreeTimesFollowScenesRunTestModeAndRepublishTheVersion()
    {
        // Frames run for at most 12 seconds until three heartbeats appear; the extra frame
        // afterwards must not add a fourth.
        for (var until = Time.realtimeSinceStartup + 12; Count(Log.ToString(), "heartbeat:") < 3 && Time.realtimeSinceStartup < until; Thread.Sleep(50))
            Program.Frame();
        Program.Frame();
        Assert.Equal(3, Count(Log.ToString(), "heartbeat:"));

        Assert.Contains("scene loaded: Level3 (build index 9)", Logged(() => SceneManager.LoadScene("Level3", 9)));
        TestMode.Toast("soon gone", 0f);
        // A toast with zero duration is gone by the next frame, and that frame logs the new
        // scene's name.
        Assert.Contains("scene loaded: Level3", Logged(Program.Frame));
        Assert.Null(Toast);

        Sm.currentLobby = NewLobby(4);
        Sm.currentLobby.SetData("bwf_version", "0.1");
        // The stale 0.1 must be replaced by the running version within 2.5 seconds of frames.
        for (var until = Time.realtimeSinceStartup + 2.5f; Sm.currentLobby.GetData("bwf_version") == "0.1" && Time.realtimeSinceStartup < until; Thread.Sleep(50))
            Program.Frame();
        Assert.Equal("0.3.1", Sm.currentLobby.GetData("bwf_version"));
    }

    [Fact]
    public void Job3_SceneLoadGrowsPalettesWithHueRotatedCopies()
    {
        var red = new Color(1f, 0.2f, 0.2f);
        var material = new Material { name = "slime" };
        material.color = red;
        var teams = new TeamColors { teamColors = new[] { new TeamColor { fill = red } } };
        var colors = new PlayerColors { playerColors = new[] { new PlayerColor { playerMaterial = material } } };
        var pool = new ColorPool { colors = new List<Material> { material } };
        SceneManager.LoadScene("Level1", 7);

        // One red entry grows to eight. Indices follow the position, copied materials are named
        // _bwf plus their index, and the source material keeps its colour.
        Assert.Equal(8, teams.teamColors.Length);
        Assert.Equal(5, teams.teamColors[5].team);
        Assert.Equal(5, colors.playerColors[5].colorIndex);
        Assert.Equal("slime_bwf5", colors.playerColors[5].playerMaterial.name);
        Assert.Equal("slime_bwf7", pool.colors[7].name);
        Assert.Equal(red, material.color);
        Assert.NotEqual(red, teams.teamColors[1].fill);
        Bwf.MaxPlayersConfig.Value = 16;
        SceneManager.LoadScene("Level1", 7);
        Assert.Equal(16, teams.teamColors.Select(t => t.fill).Distinct().Count());
        foreach (var asset in new Object[] { teams, colors, pool }) Object.Destroy(asset);
    }

    [Fact]
    public void PaletteRules_GreyKeptHueTurnsByStepFullPaletteLeftLoggedOnce()
    {
        var grey = new Color(0.5f, 0.5f, 0.503f);
        var blue = new Color(0.2f, 0.4f, 1f);
        var full = Enumerable.Repeat(new TeamColor { fill = blue }, 8).ToArray();
        var teams = new TeamColors { teamColors = new[] { new TeamColor { fill = grey }, new TeamColor { fill = blue } } };
        var already = new TeamColors { teamColors = full };
        var log = Logged(() => SceneManager.LoadScene("Level1", 7));

        // The expectations fit entry i coming from source i mod 2 turned by i steps. Entry 4 is
        // the grey unchanged (saturation about 0.006), and entry 5 turns blue's hue of 0.625 by 5
        // × 0.618, to about 0.715.
        Assert.Equal(grey, teams.teamColors[4].fill);
        Color.RGBToHSV(blue, out var hue, out _, out _);
        Color.RGBToHSV(teams.teamColors[5].fill, out var turned, out _, out _);
        Assert.Equal((hue + 0.618f * 5) % 1f, turned, 3);
        // A palette that is already full stays the same array and logs nothing about entries.
        Assert.Same(full, already.teamColors);
        Assert.DoesNotContain("entries", log);
        Object.Destroy(teams);
        Object.Destroy(already);
    }

    [Fact]
    public void Job4_MemberWarnedWhenTheOwnerPublishedAnotherVersion()
    {
        var lobby = NewLobby(4);
        lobby.SetData("bwf_version", "0.2.0");
        // With another SteamId this client is a member, so it compares the published 0.2.0 with
        // its own 0.3.1 and warns in the log and in a toast.
        SteamClient.SteamId = 76561198000000099UL;
        Sm.currentLobby = lobby;
        var log = Logged(() => SceneManager.LoadScene("CharacterSelect", 1));
        Assert.Contains("version mismatch: host has 0.2.0, you have 0.3.1", log);
        Assert.StartsWith("BoplWithFriends version mismatch", Toast);
    }

    [Fact]
    public void VersionRules_OwnerPublishesMembersWithNoOrTheSameVersionAreNotWarned()
    {
        var published = NewLobby(4);
        var bare = NewLobby(4);
        Sm.currentLobby = published;
        SceneManager.LoadScene("CharacterSelect", 1);
        // Under the starting SteamId the scene load publishes the version; as a member, neither a
        // matching lobby nor one without the key brings a warning.
        Assert.Equal("0.3.1", published.GetData("bwf_version"));
        SteamClient.SteamId = 76561198000000099UL;
        foreach (var lobby in new[] { published, bare })
        {
            Sm.currentLobby = lobby;
            Assert.DoesNotContain("mismatch", Logged(() => SceneManager.LoadScene("CharacterSelect", 1)));
        }
    }

    [Fact]
    public void MaxPlayersRules_LobbyOnlyRaisesItWithin2To16AndConfiguredIgnoresIt()
    {
        Sm.currentLobby = NewLobby(12);
        // A lobby of 12 raises MaxPlayers without touching the configured 8, a lobby of 3 never
        // lowers it, and 40 is capped at 16.
        Assert.Equal((12, 8), (Bwf.MaxPlayers, Bwf.ConfiguredMaxPlayers));
        Sm.currentLobby = NewLobby(3);
        Assert.Equal(8, Bwf.MaxPlayers);
        Sm.currentLobby = NewLobby(40);
        Assert.Equal((16, 8), (Bwf.MaxPlayers, Bwf.ConfiguredMaxPlayers));
    }
}
