/*
 * Shared base for the plug-in tests. A static constructor boots the game once, with console output
 * captured. Each test's constructor resets the lobby, connections, network client and match state,
 * so tests don't see each other's leftovers. Helpers build lobbies and connections with
 * predictable fields, inject raw messages through SteamSocket.OnMessage, cut the captured log
 * around an action, and find UI objects by name.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Example;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Xunit;

// Harmony patches are process-wide: every test shares the one loaded plug-in, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoplWithFriends.Tests;

// The game as the example starts it, with everything printed kept in Log.
public abstract class PluginTest
{
    /// <summary>
    /// Console output lands here from the static constructor onward and is not cleared between
    /// tests, so tests read slices of it through Logged.
    /// </summary>
    protected static readonly StringWriter Log = new StringWriter();
    protected static readonly string BootLog;
    protected static SteamManager Sm => SteamManager.instance;

    static PluginTest()
    {
        Console.SetOut(Log);
        // Deleting the config file makes the boot read default settings.
        if (File.Exists(Program.ConfigPath)) File.Delete(Program.ConfigPath);
        Program.StartGame();
        // Taken before the main menu loads, so it holds only the boot output.
        BootLog = Log.ToString();
        Program.LoadMainMenu();
    }

    // Each test starts in the main menu, alone, with MaxPlayers 8 and no lobby or match.
    protected PluginTest()
    {
        SteamClient.SteamId = Program.User;
        Bwf.MaxPlayersConfig.Value = 8;
        Sm.connectedPlayers.Clear();
        Sm.currentLobby = default;
        SteamManager.networkClientHandle = null;
        Bwf.ResetMatchState();
        GameSessionHandler.LeaveGame(false, false);
    }

    protected static string Logged(Action action)
    {
        // Tests run one at a time, so any text added after this length comes from the action.
        var start = Log.GetStringBuilder().Length;
        action();
        return Log.ToString().Substring(start);
    }

    /// <summary>
    /// Splitting on part gives one more piece than there are occurrences: "a-b-c" split on "-"
    /// gives 3 pieces, so 2.
    /// </summary>
    protected static int Count(string text, string part) => text.Split(part).Length - 1;

    /// <summary>
    /// Null while the toast canvas is inactive; otherwise the label's current text.
    /// </summary>
    protected static string Toast => Find<GameObject>("BWF_ToastCanvas").activeSelf ? Find<UnityEngine.UI.Text>("BWF_Label_toast").text : null;

    /// <summary>
    /// Blocks on the async lobby creation and unwraps its result.
    /// </summary>
    protected static Lobby NewLobby(int size) => SteamMatchmaking.CreateLobbyAsync(size).Result.Value;

    /// <summary>
    /// One seed sets colour and team, and three abilities that cycle through 1 to 5: seed 3 gives
    /// 4, 5 and 1.
    /// </summary>
    protected static SteamConnection Conn(ulong id, byte seed = 0) => new SteamConnection
    {
        id = id, lobby_color = seed, lobby_team = seed,
        lobby_ability1 = (byte)(1 + seed % 5), lobby_ability2 = (byte)(1 + (seed + 1) % 5), lobby_ability3 = (byte)(1 + (seed + 2) % 5)
    };

    protected static void Message(ulong from, byte[] bytes)
    {
        // OnMessage takes unmanaged memory, so the bytes are copied out and then freed in finally,
        // even if handling throws.
        var data = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, data, bytes.Length);
        try { new SteamSocket().OnMessage(new NetIdentity { SteamId = from }, data, bytes.Length); }
        finally { Marshal.FreeHGlobal(data); }
    }

    protected static T Find<T>(string name) where T : UnityEngine.Object
        => Resources.FindObjectsOfTypeAll(typeof(T)).Cast<T>().LastOrDefault(o => o.name == name);
}
