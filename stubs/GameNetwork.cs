// Stand-in for the game's online part (not available here): the Steam manager with its lobby and
// connections, the start request (a 105-byte layout of this stand-in's own), the socket that
// receives messages, and the lockstep host that turns the players' input packets into one input
// quad per tick for players 1-4.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

public struct StartRequestPacket
{
    public uint seqNum, seed;
    public ushort frameBufferSize;
    public byte isDemoMask, nrOfAbilites, currentLevel, nrOfPlayers;
    public ulong p1_id;
    public byte p1_color, p1_team, p1_ability1, p1_ability2, p1_ability3;
    public ulong p2_id;
    public byte p2_color, p2_team, p2_ability1, p2_ability2, p2_ability3;
    public ulong p3_id;
    public byte p3_color, p3_team, p3_ability1, p3_ability2, p3_ability3;
    public ulong p4_id;
    public byte p4_color, p4_team, p4_ability1, p4_ability2, p4_ability3;

    // The field of slot 1-4 by its name without the prefix: sp[2, "ability1"] is p2_ability1.
    public object this[int slot, string field]
    {
        get => typeof(StartRequestPacket).GetField($"p{slot}_{field}").GetValue(this);
        set
        {
            object boxed = this;
            typeof(StartRequestPacket).GetField($"p{slot}_{field}").SetValue(boxed, value);
            this = (StartRequestPacket)boxed;
        }
    }
}

public static class NetworkTools
{
    // The fields in the order they are declared; the rest of the 105 bytes stays zero.
    private static readonly FieldInfo[] layout = typeof(StartRequestPacket).GetFields().OrderBy(f => f.MetadataToken).ToArray();

    public static void EncodeStartRequest(ref byte[] bytes, StartRequestPacket packet)
    {
        using var w = new BinaryWriter(new MemoryStream(bytes));
        foreach (var f in layout)
            switch (f.GetValue(packet))
            {
                case ulong v: w.Write(v); break;
                case uint v: w.Write(v); break;
                case ushort v: w.Write(v); break;
                case byte v: w.Write(v); break;
            }
    }

    public static StartRequestPacket ReadStartRequest(byte[] bytes, ref byte[] uintHelper, ref byte[] ulongHelper, ref byte[] ushortHelper)
    {
        using var r = new BinaryReader(new MemoryStream(bytes));
        object packet = new StartRequestPacket();
        foreach (var f in layout)
            f.SetValue(packet, Type.GetTypeCode(f.FieldType) switch
            {
                TypeCode.UInt64 => r.ReadUInt64(),
                TypeCode.UInt32 => r.ReadUInt32(),
                TypeCode.UInt16 => r.ReadUInt16(),
                _ => (object)r.ReadByte()
            });
        return (StartRequestPacket)packet;
    }
}

// A peer in the lobby, with what it picked there; what is sent to it is kept for reading back.
public class SteamConnection
{
    public SteamId id;
    public int lobby_color;
    public byte lobby_team, lobby_ability1, lobby_ability2, lobby_ability3;
    public bool Connected = true, Connecting;
    public readonly List<byte[]> sentMessages = new List<byte[]>();

    public void SendMessage(byte[] data) => sentMessages.Add((byte[])data.Clone());
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public static StartRequestPacket startParameters;
    public static Host networkClientHandle;
    public List<SteamConnection> connectedPlayers = new List<SteamConnection>();
    public Lobby currentLobby;
    public NamedSpriteList abilityIcons;
    public Host networkClient;
    public int startFrameBuffer = 8;
    public bool checkForDesyncs = true;
    private byte[] startRequestBuffer = new byte[105];

    private void Awake()
    {
        instance = this;
        networkClient = GetComponent<Host>();
        DontDestroyOnLoad(gameObject);
    }

    // Steam's callbacks would run here each frame.
    public void Update() { }

    public void LeaveLobby()
    {
        connectedPlayers.Clear();
        currentLobby = SteamMatchmaking.CreateLobbyAsync(4).Result.Value;
    }

    // The lobby owner starts the match (from character select) or the next level (from ability
    // select) for the host and its first three connections.
    public void HostNextLevel()
    {
        var sp = startParameters;
        sp.seqNum++;
        sp[1, "id"] = SteamClient.SteamId.Value;
        var self = PlayerHandler.Get().PlayerList().Find(p => p.IsLocalPlayer);
        for (int a = 0; self != null && a < Math.Min(3, self.Abilities.Count); a++)
            sp[1, "ability" + (a + 1)] = (byte)abilityIcons.IndexOf(self.Abilities[a].name);
        int others = Math.Min(3, connectedPlayers.Count);
        for (int i = 0; i < others; i++)
        {
            var c = connectedPlayers[i];
            sp[i + 2, "id"] = c.id.Value;
            sp[i + 2, "color"] = (byte)c.lobby_color;
            sp[i + 2, "team"] = c.lobby_team;
            sp[i + 2, "ability1"] = c.lobby_ability1;
            sp[i + 2, "ability2"] = c.lobby_ability2;
            sp[i + 2, "ability3"] = c.lobby_ability3;
        }
        sp.nrOfPlayers = (byte)(others + 1);
        startParameters = sp;
        NetworkTools.EncodeStartRequest(ref startRequestBuffer, sp);
        foreach (var c in connectedPlayers) c.SendMessage(startRequestBuffer);
        StartMatch();
    }

    internal static void StartMatch()
    {
        if (GameSession.inMenus) CharacterSelectHandler_online.ForceStartGame(null);
        else ForceLoadNextLevel();
    }

    // Clients for the other players of slots 1-4.
    public void InitNetworkClient()
    {
        var sp = startParameters;
        var clients = new List<Client>();
        int localId = 0;
        for (int slot = 1; slot <= Math.Min(4, (int)sp.nrOfPlayers); slot++)
        {
            var id = (ulong)sp[slot, "id"];
            var conn = connectedPlayers.Find(c => c.id.Value == id);
            if (id == SteamClient.SteamId.Value) localId = slot;
            else if (conn != null) clients.Add(new Client(slot, conn));
        }
        networkClient.Init(clients, localId, sp.currentLevel, startFrameBuffer, checkForDesyncs);
        networkClientHandle = networkClient;
    }

    public static void ForceLoadNextLevel()
    {
        networkClientHandle?.DeInit();
        var sp = startParameters;
        if (sp.nrOfPlayers <= 1)
        {
            GameSessionHandler.LeaveGame(true, false);
            return;
        }
        var players = PlayerHandler.Get().PlayerList();
        players.RemoveAll(p => !p.IsLocalPlayer && !instance.connectedPlayers.Exists(c => c.id.Value == p.steamId));
        foreach (var p in players.Where(p => p.Id <= 4))
            ChangePlayerAbilites(p, (byte)sp[p.Id, "ability1"], (byte)sp[p.Id, "ability2"], (byte)sp[p.Id, "ability3"], sp.nrOfAbilites, instance.abilityIcons);
        GameSession.SetCurrentLevel(sp.currentLevel);
        if (!GameSessionHandler.GameIsPaused) CharacterStatsList.ForceNextLevelImmediately();
        else CharacterStatsList.ForceNextLevelLoad();
    }

    public void ForceBacktoAbilitySelect()
    {
        if (networkClientHandle != null && networkClientHandle.ClientCount == 0)
        {
            GameSessionHandler.LeaveGame(true, false);
            return;
        }
        networkClientHandle?.DeInit();
        SceneManager.LoadScene("AbilitySelect", 2);
    }

    private static void ChangePlayerAbilites(Player player, byte ability1, byte ability2, byte ability3, int nrOfAbilities, NamedSpriteList abilityIcons)
    {
        player.Abilities = new[] { ability1, ability2, ability3 }.Take(nrOfAbilities)
            .Select(i => abilityIcons.sprites[i].associatedGameObject).ToList();
    }

    public void EncodeCurrentStartParameters_forReplay(ref byte[] encodedStartRequest, StartRequestPacket packet, bool isReplay)
    {
        encodedStartRequest = new byte[105];
        NetworkTools.EncodeStartRequest(ref encodedStartRequest, packet);
    }
}

public class SteamSocket
{
    // A 105-byte message is a start request; every other message is the lockstep host's.
    public void OnMessage(NetIdentity identity, IntPtr data, int size)
    {
        var bytes = new byte[size];
        Marshal.Copy(data, bytes, 0, size);
        if (size != 105)
        {
            SteamManager.networkClientHandle?.ReadPacket(bytes, size);
            return;
        }
        byte[] uintHelper = new byte[4], ulongHelper = new byte[8], ushortHelper = new byte[2];
        var sm = SteamManager.instance;
        SteamManager.startParameters = NetworkTools.ReadStartRequest(bytes, ref uintHelper, ref ulongHelper, ref ushortHelper);
        sm.EncodeCurrentStartParameters_forReplay(ref sm.networkClient.EncodedStartRequest, SteamManager.startParameters, false);
        SteamManager.StartMatch();
    }
}

public struct InputPacket
{
    public byte targetDelayBufferSize;
    public ushort keys;

    public byte[] Encode(byte playerId) => new[] { playerId, targetDelayBufferSize, (byte)keys, (byte)(keys >> 8) };
    public static InputPacket Decode(byte[] b) => new InputPacket { targetDelayBufferSize = b[1], keys = (ushort)(b[2] | b[3] << 8) };
}

public struct InputPacketQuad
{
    public InputPacket p1, p2, p3, p4;

    public InputPacket this[int slot]
    {
        get => slot switch { 1 => p1, 2 => p2, 3 => p3, _ => p4 };
        set
        {
            switch (slot)
            {
                case 1: p1 = value; break;
                case 2: p2 = value; break;
                case 3: p3 = value; break;
                default: p4 = value; break;
            }
        }
    }
}

public struct TimedInputPacket
{
    public InputPacket packet;
    public float time;
}

// One remote player of the lockstep game.
public class Client
{
    public int PlayerId;
    public SteamId Id;
    public SteamConnection steamConnection;
    public Queue<InputPacket> inputHistory = new Queue<InputPacket>();
    public uint InputPacketsReceived;
    public bool HasReceivedSyncAck, HasSentSyncAck;
    private readonly Queue<byte[]> received = new Queue<byte[]>();

    public Client(int playerId, SteamConnection connection)
    {
        PlayerId = playerId;
        steamConnection = connection;
        Id = connection.id;
    }

    internal void Receive(byte[] bytes, int size) => received.Enqueue(bytes.Take(size).ToArray());

    // A 6-byte ack completes the sync handshake (answered once); other packets are input.
    public void ProcessNetworkPackets(float time, TimedInputPacket[] inputHistory, bool adaptiveInputDelayBuffer, byte localPlayerId)
    {
        while (received.TryDequeue(out var bytes))
        {
            if (bytes.Length == 6)
            {
                HasReceivedSyncAck = true;
                if (!HasSentSyncAck) steamConnection.SendMessage(new byte[] { localPlayerId, 0, 0, 0, 0, 0 });
                HasSentSyncAck = true;
                continue;
            }
            var packet = InputPacket.Decode(bytes);
            inputHistory[InputPacketsReceived % inputHistory.Length] = new TimedInputPacket { packet = packet, time = time };
            this.inputHistory.Enqueue(packet);
            InputPacketsReceived++;
        }
    }

    // The stand-in's packets carry no game state to compare.
    public void CheckForDesyncs() { }
}

public class Host : MonoBehaviour
{
    private static int delayBufferSize = 2;
    private List<Client> clients = new List<Client>();
    private TimedInputPacket[] inputHistory = new TimedInputPacket[64];
    private int localPlayerId;
    private Queue<InputPacketQuad> InputBuffer = new Queue<InputPacketQuad>();
    private Queue<InputPacket> sentPacketHistory = new Queue<InputPacket>();
    private int UpdatesPlacedInDelayBuffer;
    private bool allClientsSynced;
    public bool hasBeenInitialized, AdaptiveInputDelayBuffer;
    public uint inputPacketsSent;
    public byte[] EncodedStartRequest = new byte[105];

    internal int ClientCount => clients.Count;

    public void Init(List<Client> clients, int localPlayerId, byte currentLevel, int startFrameBuffer, bool checkForDesyncs)
    {
        this.clients = clients;
        this.localPlayerId = localPlayerId;
        InputBuffer.Clear();
        sentPacketHistory.Clear();
        UpdatesPlacedInDelayBuffer = 0;
        inputPacketsSent = 0;
        allClientsSynced = false;
        hasBeenInitialized = true;
    }

    public void DeInit()
    {
        hasBeenInitialized = false;
        clients = new List<Client>();
    }

    // Trusts its peers: the packet's first byte must be a client's player id.
    public void ReadPacket(byte[] bytes, int size) => clients.Find(c => c.PlayerId == bytes[0]).Receive(bytes, size);

    // The local player's input for the next tick, sent to every client.
    public void SendInput(InputPacket packet)
    {
        sentPacketHistory.Enqueue(packet);
        inputPacketsSent++;
        foreach (var c in clients) c.steamConnection.SendMessage(packet.Encode((byte)localPlayerId));
    }

    public void ProcessNetworkPackets()
    {
        foreach (var c in clients) c.ProcessNetworkPackets(Time.unscaledTime, inputHistory, AdaptiveInputDelayBuffer, (byte)localPlayerId);
        if (!allClientsSynced && clients.TrueForAll(c => c.HasReceivedSyncAck && c.HasSentSyncAck))
        {
            allClientsSynced = true;
            for (int i = 0; i < delayBufferSize; i++) InputBuffer.Enqueue(default);
        }
        if (!allClientsSynced) return;
        var ready = clients.Aggregate(inputPacketsSent, (min, c) => Math.Min(min, c.InputPacketsReceived));
        for (; UpdatesPlacedInDelayBuffer < ready; UpdatesPlacedInDelayBuffer++)
        {
            var quad = new InputPacketQuad();
            foreach (var c in clients) quad[c.PlayerId] = c.inputHistory.Dequeue();
            quad[localPlayerId] = sentPacketHistory.Dequeue();
            InputBuffer.Enqueue(quad);
        }
    }

    internal bool NextQuad(out InputPacketQuad quad) => InputBuffer.TryDequeue(out quad);
}

public static class Updater
{
    // One tick: the next input quad goes to players 1-4 of an online game.
    public static void TickSimulation()
    {
        var host = SteamManager.networkClientHandle;
        if (!GameLobby.isOnlineGame || GameLobby.isPlayingAReplay || host == null || !host.NextQuad(out var quad)) return;
        foreach (var p in PlayerHandler.Get().PlayerList().Where(p => p.Id <= 4)) p.OverrideInputWithNetworkInput(quad[p.Id]);
    }
}
