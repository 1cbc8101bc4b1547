// The host's part: what the mod loader and the game would do. It makes the game's assets, puts the
// plug-in on a game object as the loader does, loads the main menu, runs frames, presses F7 and
// F8, goes online, stages the solo test match and starts its round, printing the roster.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoplWithFriends;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace Example;

public static class Program
{
    /// <summary>
    /// The Steam id this run plays as. StartGame gives it to SteamClient, ForceStartGame marks the
    /// roster player with this id as local, and HostNextLevel writes it into slot 1.
    /// </summary>
    public const ulong User = 76561198000000001UL;
    /// <summary>
    /// Matches the path BaseUnityPlugin builds from the plug-in's GUID, so the delete reaches the
    /// plug-in's file only while that GUID is com.garnemex.boplwithfriends.
    /// </summary>
    public static readonly string ConfigPath = Path.Combine("BepInEx", "config", "com.garnemex.boplwithfriends.cfg");

    public static void Main()
    {
        // This must run before StartGame adds the plug-in, because ConfigFile.Bind reads the file
        // as it binds. With no file, every Read gives null and each entry takes its default.
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath); // a fresh install
        StartGame();
        LoadMainMenu();
        for (int i = 0; i < 3; i++) Frame();
        Press(Keyboard.current.f7Key);
        Press(Keyboard.current.f8Key);
        GoOnline();
        Console.WriteLine($"lobby {SteamManager.instance.currentLobby.Id} made for {SteamManager.instance.currentLobby.MaxMembers}");
        Press(Keyboard.current.f8Key);
        PrintPlayers("staged");
        var icons = SteamManager.instance.abilityIcons.sprites;
        // Icons 2, 3 and 4 are Grenade, Blink and Arrow, in the order StartGame added them. Find
        // gives null, and this line throws, if no staged player has User's id.
        PlayerHandler.Get().PlayerList().Find(p => p.IsLocalPlayer).Abilities =
            new List<GameObject> { icons[2].associatedGameObject, icons[3].associatedGameObject, icons[4].associatedGameObject };
        // Maps these objects back through IndexOf to the bytes 2, 3 and 4 of slot 1. It then
        // starts the match or the next level, depending on GameSession.inMenus.
        SteamManager.instance.HostNextLevel();
        PrintPlayers($"round started in {SceneManager.GetActiveScene().name}");
    }

    // The game's assets and its lasting objects, then the loader with the plug-in.
    public static void StartGame()
    {
        SteamClient.SteamId = User;
        Color[] colors = { new Color(1f, 0.2f, 0.2f), new Color(0.2f, 0.4f, 1f), new Color(0.2f, 0.9f, 0.3f), new Color(1f, 0.85f, 0.1f) };
        new TeamColors { name = "TeamColors", teamColors = colors.Select((c, i) => new TeamColor { fill = c, border = c, saturated = c, team = i }).ToArray() };
        new PlayerColors { name = "PlayerColors", playerColors = colors.Select((c, i) => new PlayerColor { colorIndex = i, uiMaterial = Paint("ui" + i, c), playerMaterial = Paint("slime" + i, c) }).ToArray() };
        new ColorPool { name = "ColorPool", colors = colors.Select((c, i) => Paint("pool" + i, c)).ToList() };
        var icons = new NamedSpriteList { name = "AbilityIcons" };
        foreach (var ability in new[] { "None", "Dash", "Grenade", "Blink", "Arrow", "Rock" })
        {
            var prefab = new GameObject(ability);
            UnityEngine.Object.DontDestroyOnLoad(prefab);
            // The list order fixes the ability bytes (None 0, Dash 1, Grenade 2, Blink 3, Arrow 4,
            // Rock 5), since IndexOf and ChangePlayerAbilites both work by position.
            icons.sprites.Add(new NamedSprite { name = ability, sprite = ability == "None" ? null : new Sprite(), associatedGameObject = prefab });
        }
        // Host must sit on this same object, because SteamManager.Awake takes it with
        // GetComponent. abilityIcons is set only afterwards, so Awake cannot use it.
        new GameObject("SteamManager", typeof(Host), typeof(SteamManager), typeof(AudioManager)).GetComponent<SteamManager>().abilityIcons = icons;
        // Added last, once SteamManager.instance and the palettes exist. The BaseUnityPlugin
        // constructor needs exactly one BepInPlugin attribute on the class, because Single throws
        // otherwise.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    private static Material Paint(string name, Color color)
    {
        var m = new Material { name = name };
        m.color = color;
        return m;
    }

    public static void LoadMainMenu()
    {
        SceneManager.LoadScene("MainMenu", 0);
        new GameObject("MainMenu").AddComponent<MainMenu>().Start();
    }

    // The lobby, then the online character select.
    public static void GoOnline()
    {
        // Blocks on the task, and Value throws if no lobby comes back. MaxMembers of 4 leaves
        // SteamFrame three spinner places.
        SteamManager.instance.currentLobby = SteamMatchmaking.CreateLobbyAsync(4).Result.Value;
        SceneManager.LoadScene("CharacterSelect", 1);
        var canvas = new GameObject("CharacterSelectCanvas", typeof(Canvas));
        var handler = new GameObject("CharacterSelectHandler");
        handler.transform.SetParent(canvas.transform, false);
        handler.AddComponent<CharacterSelectHandler_online>();
    }

    public static void Frame()
    {
        // Only SteamManager.Update is driven here. The frame count rises after it, so that Update
        // still sees the old number.
        SteamManager.instance.Update();
        Time.frameCount++;
    }

    public static void Press(KeyControl key)
    {
        key.Press();
        Frame();
    }

    private static void PrintPlayers(string when)
    {
        var players = PlayerHandler.Get().PlayerList();
        Console.WriteLine($"{players.Count} players, {when}:");
        foreach (var p in players)
            Console.WriteLine($"  player {p.Id}: steamId {p.steamId}, colour {p.Color}, team {p.Team}{(p.IsLocalPlayer ? " (you)" : "")}, abilities [{string.Join(", ", p.Abilities.Select(a => a.name))}]");
    }
}
