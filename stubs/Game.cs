// Stand-in for the game itself (not available here): plain versions of its session, palettes,
// players, menus, character select, avatar strip and sounds, only as far as the plug-in touches
// them. Scenes by build index: 0 main menu, 1 online character select, 2 ability select, 6+ levels.
using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Constants
{
    public static int MAX_PLAYERS = 4;
}

public static class AchievementHandler
{
    public static int[] killsThisFrame = new int[4];
}

public class Settings
{
    private static readonly Settings current = new Settings();
    public int NumberOfAbilities = 3;
    public static Settings Get() => current;
}

public static class GameSession
{
    public static bool inMenus = true;
    private static byte currentLevel;
    public static byte CurrentLevel() => currentLevel;
    public static void SetCurrentLevel(byte level) => currentLevel = level;
}

public static class GameLobby
{
    public static bool isOnlineGame, isPlayingAReplay;
}

public static class GameSessionHandler
{
    private static bool paused;

    // A level load queued while paused happens on unpausing.
    public static bool GameIsPaused
    {
        get => paused;
        set
        {
            paused = value;
            if (!paused) CharacterStatsList.LoadQueuedLevel();
        }
    }

    public static void LeaveGame(bool abandoned, bool sendLeaveMessage)
    {
        SteamManager.networkClientHandle?.DeInit();
        PlayerHandler.Get().PlayerList().Clear();
        GameLobby.isOnlineGame = false;
        GameSession.inMenus = true;
        SceneManager.LoadScene("MainMenu", 0);
    }

    public static void EndGameImmediately() => LeaveGame(false, false);
}

public static class CharacterStatsList
{
    private static bool levelQueued;

    // Loads the level set in GameSession; an online level starts the lockstep network client.
    public static void ForceNextLevelImmediately()
    {
        levelQueued = false;
        GameSession.inMenus = false;
        SceneManager.LoadScene("Level" + GameSession.CurrentLevel(), 6 + GameSession.CurrentLevel());
        if (GameLobby.isOnlineGame) SteamManager.instance.InitNetworkClient();
    }

    public static void ForceNextLevelLoad() => levelQueued = true;

    internal static void LoadQueuedLevel()
    {
        if (levelQueued) ForceNextLevelImmediately();
    }
}

public struct TeamColor
{
    public Color fill, border, saturated;
    public int team;
}

public class TeamColors : ScriptableObject
{
    public TeamColor[] teamColors;
}

public struct PlayerColor
{
    public int colorIndex;
    public Material uiMaterial, playerMaterial;
}

public class PlayerColors : ScriptableObject
{
    public PlayerColor[] playerColors;
}

public class ColorPool : ScriptableObject
{
    public List<Material> colors;
}

public class NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
}

// The ability icons; each entry's game object is the ability that a player gets.
public class NamedSpriteList : ScriptableObject
{
    public List<NamedSprite> sprites = new List<NamedSprite>();
    public int IndexOf(string name) => sprites.FindIndex(s => s.name == name);
}

public class Player
{
    public int Id, Color, Team;
    public ulong steamId;
    public bool IsLocalPlayer;
    public List<GameObject> Abilities = new List<GameObject>();
    public InputPacket CurrentInput;

    public void OverrideInputWithNetworkInput(InputPacket input) => CurrentInput = input;
}

public class PlayerHandler
{
    private static readonly PlayerHandler handler = new PlayerHandler();
    private readonly List<Player> players = new List<Player>();

    public static PlayerHandler Get() => handler;
    public List<Player> PlayerList() => players;
    public Player GetPlayer(int id) => players.Find(p => p.Id == id);
}

public class PlayerInit
{
    public bool usesKeyboardMouse;
    public UnityEngine.InputSystem.InputDevice inputDevice;
    public object keybindOverride;
}

public class MainMenu : MonoBehaviour
{
    public void Start() => GameSession.inMenus = true;
}

public class CharacterSelectHandler_online : MonoBehaviour
{
    private static CharacterSelectHandler_online selfRef;
    private static PlayerInit localPlayerInit;

    private void Awake()
    {
        selfRef = this;
        localPlayerInit = new PlayerInit();
    }

    // The roster from startParameters: one player per slot the game has room for, the packet's
    // data for slots 1-4, then on to ability select.
    public static void ForceStartGame(PlayerColors playerColors)
    {
        var sp = SteamManager.startParameters;
        var players = PlayerHandler.Get().PlayerList();
        players.Clear();
        for (int slot = 1; slot <= Math.Min(sp.nrOfPlayers, Constants.MAX_PLAYERS); slot++)
        {
            var p = new Player { Id = slot };
            if (slot <= 4) (p.steamId, p.Color, p.Team) = ((ulong)sp[slot, "id"], (byte)sp[slot, "color"], (byte)sp[slot, "team"]);
            p.IsLocalPlayer = p.steamId == SteamClient.SteamId.Value;
            players.Add(p);
        }
        GameLobby.isOnlineGame = true;
        GameSession.inMenus = false;
        SceneManager.LoadScene("AbilitySelect", 2);
    }
}

public class SteamFrameButton : MonoBehaviour
{
    public Image image;
    public Button button;
}

// The character-select strip: the user's own square and one avatar square per other player.
public class SteamFrame : MonoBehaviour
{
    public List<SteamFrameButton> squares = new List<SteamFrameButton>();
    public Image[] lookingForPlayersCircles;
    public Image SelfSquare;
    private int[] currentSquareColors;
    private int nrOfSquares = -1;

    private void Awake()
    {
        SelfSquare = Part<Image>("SelfSquare", 0, 0);
        for (int i = 0; i < 3; i++)
        {
            var square = Part<SteamFrameButton>("Square" + i, 100 * (i + 1), 0, typeof(Image), typeof(Button));
            square.image = square.GetComponent<Image>();
            square.image.material = new Material { name = "Avatar" };
            square.button = square.GetComponent<Button>();
            var index = i;
            square.button.onClick.AddListener(() => ClickKickPlayer(index));
            squares.Add(square);
        }
        lookingForPlayersCircles = squares.Select((s, i) => Part<Image>("Circle" + i, 100 * (i + 1), -60)).ToArray();
        currentSquareColors = new int[squares.Count];
    }

    private T Part<T>(string name, float x, float y, params Type[] more) where T : Component
    {
        var go = new GameObject(name, more.Append(typeof(T)).Prepend(typeof(RectTransform)).ToArray());
        go.transform.SetParent(transform, false);
        ((RectTransform)go.transform).anchoredPosition = new Vector2(x, y);
        return go.GetComponent<T>();
    }

    // One square per connected player, spinners on the free places of the lobby.
    public void Update()
    {
        var sm = SteamManager.instance;
        if (sm.connectedPlayers.Count == nrOfSquares) return;
        nrOfSquares = sm.connectedPlayers.Count;
        for (int i = 0; i < squares.Count; i++)
        {
            bool taken = i < nrOfSquares;
            squares[i].gameObject.SetActive(taken);
            lookingForPlayersCircles[i].enabled = !taken && i + 1 < sm.currentLobby.MaxMembers;
            if (taken) currentSquareColors[i] = sm.connectedPlayers[i].lobby_color;
        }
    }

    public void ClickKickPlayer(int index)
    {
        var connected = SteamManager.instance.connectedPlayers;
        if (index >= connected.Count) return;
        Debug.Log($"kicked {connected[index].id}");
        connected.RemoveAt(index);
    }
}

public class AudioManager : MonoBehaviour
{
    private readonly List<string> sounds = new[] { "beamCharge", "slimeJump", "slimeLand" }
        .SelectMany(s => Enumerable.Range(1, 4).Select(n => s + n)).ToList();

    public void PlayInterruptable(string name) => PlaySound(name, 1f, 1f);
    public void Play(string name, float volume) => PlaySound(name, volume, 1f);
    public void Play(string name, float volume, float pitch) => PlaySound(name, volume, pitch);

    private void PlaySound(string name, float volume, float pitch)
    {
        if (!sounds.Contains(name)) Debug.Log($"Sound: {name} not found!");
        else Debug.Log($"playing {name} (volume {volume}, pitch {pitch})");
    }
}
