/*
 * Harmony patches that let an online match carry more than four players. On the host, the
 * HostNextLevel prefix fills the four fixed start-request slots from the local player and the
 * first three connections. It records every later connection as an extra in slots 5 upward, and
 * sends the vanilla request followed by an encoded extras record to each connection. On a client,
 * the OnMessage prefix recognizes that longer packet by its size and marker byte, accepts it only
 * from the lobby owner, rebuilds the start parameters and Bwf.Extras, and starts the match.
 * InitNetworkClient then reads both the fixed slots and Bwf.Extras to give each connection its
 * player id, so Bwf.Extras must be filled before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace BoplWithFriends;

// Multiplayer patches: lobby cap, the accepted start-request size, and the
// StartRequestPacket extension that lets a client learn the extra players'
// ids/teams/colors/abilities.
public static class NetworkingPatches
{
    /// <summary>
    /// Largest packet treated as an extended start request: the vanilla size plus up to 170 bytes
    /// of extras record. Larger packets, like smaller ones, go to the original handler untouched.
    /// </summary>
    private static int ExtendedPacketSizeLimit => Bwf.VanillaPacketSize + 170;

    /// <summary>
    /// Turns connections beyond the third into extra-player entries with consecutive slots from 5,
    /// so connection 3 gets slot 5 and connection 4 gets slot 6. Id, color, team and three
    /// abilities come from the lobby data. The list is empty when three or fewer players are
    /// connected.
    /// </summary>
    private static List<Bwf.ExtraPlayer> ExtrasFromConnectedPlayers()
    {
        var infos = new List<Bwf.ExtraPlayer>();
        var conns = SteamManager.instance.connectedPlayers;
        // the first three connections fill the vanilla slots; the rest are extensions
        for (int i = 3; i < conns.Count; i++)
            infos.Add(new Bwf.ExtraPlayer
            {
                Slot = 5 + infos.Count,
                SteamId = conns[i].id.Value,
                Color = conns[i].lobby_color,
                Team = conns[i].lobby_team,
                Ab1 = conns[i].lobby_ability1,
                Ab2 = conns[i].lobby_ability2,
                Ab3 = conns[i].lobby_ability3
            });
        return infos;
    }

    // Appends the extras record after the 105-byte start request.
    private static byte[] BuildStartPacket(SteamManager sm)
    {
        // Encodes every current extra in Bwf.Extras. A null record means nothing is appended and
        // the packet stays at the vanilla size.
        var record = Bwf.EncodeExtrasPacket(new List<Bwf.ExtraPlayer>(Bwf.Extras.Values));
        var bytes = new byte[Bwf.VanillaPacketSize + (record != null ? record.Length : 0)];
        // The vanilla encoder fills the leading bytes, so the record is copied in afterwards at
        // offset VanillaPacketSize, directly behind them.
        NetworkTools.EncodeStartRequest(ref bytes, SteamManager.startParameters);
        if (record != null) record.CopyTo(bytes, Bwf.VanillaPacketSize);
        // Besides being returned, the combined packet is written into SteamManager's
        // startRequestBuffer field through reflection.
        Bwf.F(typeof(SteamManager), "startRequestBuffer").SetValue(sm, bytes);
        return bytes;
    }

    /// <summary>
    /// Fixed slot index + 2 receives the connection, so connection 0 fills p2 and connection 2
    /// fills p4. Any index above 2 matches no case and is ignored; slot 1 is filled with the host's
    /// own id elsewhere.
    /// </summary>
    private static void SetConnectionSlots(ref StartRequestPacket sp, int index, SteamConnection conn)
    {
        switch (index + 2) {
            case 2:
                sp.p2_id = conn.id.Value;
                sp.p2_team = conn.lobby_team;
                sp.p2_color = (byte)conn.lobby_color;
                sp.p2_ability1 = conn.lobby_ability1;
                sp.p2_ability2 = conn.lobby_ability2;
                sp.p2_ability3 = conn.lobby_ability3;
                break;
            case 3:
                sp.p3_id = conn.id.Value;
                sp.p3_team = conn.lobby_team;
                sp.p3_color = (byte)conn.lobby_color;
                sp.p3_ability1 = conn.lobby_ability1;
                sp.p3_ability2 = conn.lobby_ability2;
                sp.p3_ability3 = conn.lobby_ability3;
                break;
            case 4:
                sp.p4_id = conn.id.Value;
                sp.p4_team = conn.lobby_team;
                sp.p4_color = (byte)conn.lobby_color;
                sp.p4_ability1 = conn.lobby_ability1;
                sp.p4_ability2 = conn.lobby_ability2;
                sp.p4_ability3 = conn.lobby_ability3;
                break;
        }
    }

    /// <summary>
    /// Only a requested capacity of exactly 4 is replaced with the configured maximum; any other
    /// value passes to CreateLobbyAsync unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Steamworks.SteamMatchmaking), nameof(Steamworks.SteamMatchmaking.CreateLobbyAsync))]
    private static class CreateLobbyAsync_RaiseCap_Patch
    {
        /// <summary>
        /// __0 is the first argument, taken by ref so the new value reaches the original call.
        /// </summary>
        private static void Prefix(ref int __0)
        {
            if (__0 == 4) {
                Bwf.Info($"lobby capacity 4 -> {Bwf.ConfiguredMaxPlayers}");
                __0 = Bwf.ConfiguredMaxPlayers;
            }
        }
    }

    // Accept the extended start request from the lobby owner, decode the
    // extras record and start the match; route extra-slot acks to the host.
    [HarmonyPatch(typeof(SteamSocket), "OnMessage")]
    private static class OnMessage_StartRequestExtension_Patch
    {
        /// <summary>
        /// Scratch buffers shared by every call: buf holds the copied packet, at most
        /// ExtendedPacketSizeLimit bytes, and the three helpers are passed by ref to
        /// ReadStartRequest.
        /// </summary>
        private static readonly byte[] buf = new byte[2048];
        private static byte[] ushortHelper = new byte[2];
        private static byte[] uintHelper = new byte[4];
        private static byte[] ulongHelper = new byte[8];
        private static readonly byte[] ackBuf = new byte[6];

        /// <summary>
        /// Returning true lets the original OnMessage handle the packet; false consumes it.
        /// Six-byte packets are possible acks and vanilla-size ones are plain start requests. Only
        /// sizes from vanilla+1 up to ExtendedPacketSizeLimit that carry the marker are decoded
        /// here.
        /// </summary>
        private static bool Prefix(IntPtr data, int size, Steamworks.Data.NetIdentity identity)
        {
            if (size == 6) return RouteExtraSlotAck(data, identity);
            if (size == Bwf.VanillaPacketSize) {
                // Bwf match state is reset before the original handler processes a plain vanilla
                // request.
                Bwf.ResetMatchState();
                return true;
            }
            if (size < Bwf.VanillaPacketSize || size > ExtendedPacketSizeLimit) return true;

            Marshal.Copy(data, buf, 0, size);
            // The extended record must begin with the marker byte at offset 105. Because this
            // check runs only after the size test, size is at least 106 here.
            if (buf[Bwf.VanillaPacketSize] != Bwf.Marker) return true;

            var sm = SteamManager.instance;
            // An extended request from anyone but the lobby owner is swallowed rather than passed
            // to the original handler.
            if (!sm.currentLobby.IsOwnedBy(identity.SteamId)) return false;

            // Reads the fixed part from the front of buf; the extras begin at VanillaPacketSize
            // and are decoded separately below.
            var sp = NetworkTools.ReadStartRequest(buf, ref uintHelper, ref ulongHelper, ref ushortHelper);
            SteamManager.startParameters = sp;
            // Extras from an earlier request are cleared first, so slots missing from this record
            // do not linger. Entries are keyed by slot, so a repeated slot keeps the last one
            // decoded.
            Bwf.ResetExtras();
            Bwf.FakeTestMode = false;

            // The record is everything after the vanilla part, marker byte included. For a
            // 140-byte packet with a 105-byte vanilla part, it is 35 bytes.
            var record = new byte[size - Bwf.VanillaPacketSize];
            Array.Copy(buf, Bwf.VanillaPacketSize, record, 0, record.Length);
            foreach (var extra in Bwf.DecodeExtras(record))
                Bwf.Extras[extra.Slot] = extra;

            Bwf.Info($"received start request: {sp.nrOfPlayers} players ({Bwf.Extras.Count} extra slots: {string.Join(",", Bwf.Extras.Keys)})");
            // Stores the decoded parameters as the client's encoded start request, then starts
            // from character select when in menus, otherwise loads the next level.
            sm.EncodeCurrentStartParameters_forReplay(ref sm.networkClient.EncodedStartRequest, sp, false);
            if (GameSession.inMenus)
                CharacterSelectHandler_online.ForceStartGame(null);
            else
                SteamManager.ForceLoadNextLevel();
            return false;
        }

        /// <summary>
        /// An ack is routed only when its first byte is player id 5 or 6, a host handle exists and
        /// is initialized, and the active scene's build index is at least 6. In every other case
        /// the original OnMessage gets the packet.
        /// </summary>
        private static bool RouteExtraSlotAck(IntPtr data, Steamworks.Data.NetIdentity identity)
        {
            Marshal.Copy(data, ackBuf, 0, 6);
            var playerId = ackBuf[0];
            if (playerId != 5 && playerId != 6) return true;

            var host = SteamManager.networkClientHandle;
            if (host == null || !host.hasBeenInitialized || SceneManager.GetActiveScene().buildIndex < 6)
                return true;

            // Host's clients list is read by reflection. The ack reaches Host.ReadPacket only if a
            // client holding that player id also has the sender's Steam id.
            var clients = (List<Client>)Bwf.Get(host, typeof(Host), "clients");
            var sender = identity.SteamId.Value;
            foreach (var client in clients) {
                if (client.PlayerId == playerId && client.Id.Value == sender) {
                    host.ReadPacket(ackBuf, 6);
                    return false;
                }
            }
            return true;
        }
    }

    // Drop packets whose sender id belongs to no known client.
    [HarmonyPatch(typeof(Host), "ReadPacket")]
    private static class Host_ReadPacket_Guard_Patch
    {
        /// <summary>
        /// The first byte is taken as the sender's player id. Null or empty packets, and hosts with
        /// no clients yet, fall through to the original ReadPacket. Otherwise the packet is read
        /// only when some client's PlayerId, cast to byte, equals that byte.
        /// </summary>
        private static bool Prefix(Host __instance, byte[] bytes, int size)
        {
            if (bytes == null || size < 1) return true;
            var clients = (List<Client>)Bwf.Get(__instance, typeof(Host), "clients");
            if (clients == null || clients.Count == 0) return true;
            for (int i = 0; i < clients.Count; i++)
                if ((byte)clients[i].PlayerId == bytes[0]) return true;
            return false;
        }
    }

    /// <summary>
    /// Takes over the host's level start: it builds the extended start request, sends it to every
    /// connection and starts the match locally.
    /// </summary>
    [HarmonyPatch(typeof(SteamManager), "HostNextLevel")]
    private static class HostNextLevel_Patch
    {
        /// <summary>
        /// Replaces HostNextLevel (returns false): the request carries every player, slots 5+ in
        /// the extras record. The solo test match keeps its staged roster and sends nothing.
        /// </summary>
        private static bool Prefix(SteamManager __instance)
        {
            // Edits go to the local sp and are written back to startParameters before any send or
            // level load.
            var sp = SteamManager.startParameters;
            var self = PlayerHandler.Get().PlayerList().FirstOrDefault(p => p.IsLocalPlayer);
            // The host's own ability choices go into slot 1 as indices in abilityIcons. This is
            // skipped when no local player is found or it has no abilities.
            if (self != null && self.Abilities.Count > 0) SetLocalAbilities(ref sp, 1, self, __instance.abilityIcons);
            // In FakeTestMode the updated parameters are stored and the level loads without
            // building or sending a packet.
            if (Bwf.FakeTestMode) {
                SteamManager.startParameters = sp;
                SteamManager.ForceLoadNextLevel();
                return false;
            }

            var conns = __instance.connectedPlayers;
            sp.p1_id = Steamworks.SteamClient.SteamId.Value;
            sp.nrOfAbilites = (byte)Settings.Get().NumberOfAbilities;
            // The first three connections fill fixed slots 2-4. With 5 connections, connections
            // 0-2 become p2-p4, and connections 3-4 become extras in slots 5 and 6.
            for (int i = 0; i < conns.Count && i < 3; i++) {
                SetConnectionSlots(ref sp, i, conns[i]);
                SetRemoteAbilities(ref sp, i + 2, conns[i]);
            }
            // The count covers the host plus every connection, including those described only by
            // the extras record.
            sp.nrOfPlayers = (byte)(conns.Count + 1);
            SteamManager.startParameters = sp;
            // Extras are rebuilt before BuildStartPacket encodes them, so the packet describes
            // exactly the current connections.
            Bwf.ResetExtras();
            foreach (var extra in ExtrasFromConnectedPlayers())
                Bwf.Extras[extra.Slot] = extra;

            var packet = BuildStartPacket(__instance);
            foreach (var conn in conns)
                conn.SendMessage(packet);
            Bwf.Info($"sent start request: {sp.nrOfPlayers} players, {packet.Length} bytes");
            // Applies the other fixed-slot players' abilities locally from the same parameters
            // just sent to the clients.
            if (self != null) ApplyRemoteAbilitiesOnHost(sp, self);
            if (GameSession.inMenus)
                CharacterSelectHandler_online.ForceStartGame(null);
            else
                SteamManager.ForceLoadNextLevel();
            return false;
        }

        /// <summary>
        /// For each player other than the host with id 1-4, reads that slot's three abilities from
        /// sp and calls SteamManager.ChangePlayerAbilites through reflection. Other ids, and
        /// players whose first ability byte is zero, are left unchanged.
        /// </summary>
        private static void ApplyRemoteAbilitiesOnHost(StartRequestPacket sp, Player hostPlayer)
        {
            MethodInfo changeAbilities = Bwf.M(typeof(SteamManager), "ChangePlayerAbilites");
            var icons = SteamManager.instance.abilityIcons;
            foreach (var player in PlayerHandler.Get().PlayerList()) {
                if (player.Id == hostPlayer.Id) continue;
                byte ab1, ab2, ab3;
                switch (player.Id) {
                    case 1:
                        ab1 = sp.p1_ability1;
                        ab2 = sp.p1_ability2;
                        ab3 = sp.p1_ability3;
                        break;
                    case 2:
                        ab1 = sp.p2_ability1;
                        ab2 = sp.p2_ability2;
                        ab3 = sp.p2_ability3;
                        break;
                    case 3:
                        ab1 = sp.p3_ability1;
                        ab2 = sp.p3_ability2;
                        ab3 = sp.p3_ability3;
                        break;
                    case 4:
                        ab1 = sp.p4_ability1;
                        ab2 = sp.p4_ability2;
                        ab3 = sp.p4_ability3;
                        break;
                    default:
                        continue;
                }
                if (ab1 != 0)
                    changeAbilities.Invoke(null, new object[] { player, ab1, ab2, ab3, (int)sp.nrOfAbilites, icons });
            }
        }

        /// <summary>
        /// Ability names are converted to their positions in icons. The second and third stay 0
        /// unless NumberOfAbilities allows them, so p.Abilities needs at least as many entries as
        /// that setting. Ids outside 1-4 write nothing.
        /// </summary>
        private static void SetLocalAbilities(ref StartRequestPacket sp, int playerId, Player p, NamedSpriteList icons)
        {
            byte ab1 = (byte)icons.IndexOf(p.Abilities[0].name);
            byte ab2 = 0;
            byte ab3 = 0;
            if (Settings.Get().NumberOfAbilities > 1)
                ab2 = (byte)icons.IndexOf(p.Abilities[1].name);
            if (Settings.Get().NumberOfAbilities > 2)
                ab3 = (byte)icons.IndexOf(p.Abilities[2].name);
            switch (playerId) {
                case 1:
                    sp.p1_ability1 = ab1;
                    sp.p1_ability2 = ab2;
                    sp.p1_ability3 = ab3;
                    break;
                case 2:
                    sp.p2_ability1 = ab1;
                    sp.p2_ability2 = ab2;
                    sp.p2_ability3 = ab3;
                    break;
                case 3:
                    sp.p3_ability1 = ab1;
                    sp.p3_ability2 = ab2;
                    sp.p3_ability3 = ab3;
                    break;
                case 4:
                    sp.p4_ability1 = ab1;
                    sp.p4_ability2 = ab2;
                    sp.p4_ability3 = ab3;
                    break;
            }
        }

        /// <summary>
        /// Only fixed slots 2-4 are written; extras carry their abilities solely in the extras
        /// record.
        /// </summary>
        private static void SetRemoteAbilities(ref StartRequestPacket sp, int playerId, SteamConnection conn)
        {
            switch (playerId) {
                case 2:
                    sp.p2_ability1 = conn.lobby_ability1;
                    sp.p2_ability2 = conn.lobby_ability2;
                    sp.p2_ability3 = conn.lobby_ability3;
                    break;
                case 3:
                    sp.p3_ability1 = conn.lobby_ability1;
                    sp.p3_ability2 = conn.lobby_ability2;
                    sp.p3_ability3 = conn.lobby_ability3;
                    break;
                case 4:
                    sp.p4_ability1 = conn.lobby_ability1;
                    sp.p4_ability2 = conn.lobby_ability2;
                    sp.p4_ability3 = conn.lobby_ability3;
                    break;
            }
        }
    }

    // Build the client list including extension slots and find our own slot.
    [HarmonyPatch(typeof(SteamManager), "InitNetworkClient")]
    private static class InitNetworkClient_Patch
    {
        /// <summary>
        /// Finds the local player's slot, gives each connection a Client with its slot as player
        /// id, and initializes the Host with them, skipping the original method.
        /// </summary>
        private static bool Prefix(SteamManager __instance)
        {
            // Falls back to the Host found in the scene when none is assigned.
            if (__instance.networkClient == null)
                __instance.networkClient = UnityEngine.Object.FindObjectOfType<Host>();

            var sp = SteamManager.startParameters;
            var self = Steamworks.SteamClient.SteamId.Value;
            // localId stays 0 when this Steam id is in neither the fixed slots nor the extras.
            int localId = 0;
            if (sp.p1_id == self) localId = 1;
            else if (sp.p2_id == self) localId = 2;
            else if (sp.p3_id == self) localId = 3;
            else if (sp.p4_id == self) localId = 4;
            else {
                // If several extras carry this id, the last one enumerated wins.
                foreach (var extra in Bwf.Extras.Values)
                    if (extra.SteamId == self) localId = extra.Slot;
            }

            var clients = new List<Client>();
            for (int i = 0; i < __instance.connectedPlayers.Count; i++) {
                var conn = __instance.connectedPlayers[i];
                var id = conn.id.Value;
                // A fixed slot counts only when nrOfPlayers reaches it, so ids left in unused
                // p3/p4 fields are ignored. Connections matching no slot get no Client.
                if (id == sp.p1_id && sp.nrOfPlayers >= 1) clients.Add(new Client(1, conn));
                else if (id == sp.p2_id && sp.nrOfPlayers >= 2) clients.Add(new Client(2, conn));
                else if (id == sp.p3_id && sp.nrOfPlayers >= 3) clients.Add(new Client(3, conn));
                else if (id == sp.p4_id && sp.nrOfPlayers >= 4) clients.Add(new Client(4, conn));
                else {
                    // An extra counts only if its slot is within nrOfPlayers. With nrOfPlayers 6,
                    // slots 5 and 6 qualify and slot 7 does not.
                    var extra = Bwf.Extras.Values.FirstOrDefault(x => sp.nrOfPlayers >= x.Slot && x.SteamId == id);
                    if (extra != null) clients.Add(new Client(extra.Slot, conn));
                }
            }

            // networkClientHandle is set after Init; RouteExtraSlotAck requires it to be set and
            // initialized.
            __instance.networkClient.Init(clients, localId, sp.currentLevel, __instance.startFrameBuffer, __instance.checkForDesyncs);
            SteamManager.networkClientHandle = __instance.networkClient;
            if (localId > 4)
                Bwf.Info($"this client sits in extension slot {localId}");
            return false;
        }
    }
}
