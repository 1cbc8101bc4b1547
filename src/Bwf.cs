/*
 * Holds state shared by the patches: the extra-player roster keyed by slot, the test-mode flag and
 * the player cap. Extra players travel in a byte codec appended to the start request. Lookups of
 * fields and methods on game types go through cached reflection, and they reach non-public members
 * too. The log wrappers do nothing until Log is assigned. ResetMatchState clears the roster, the
 * test flag and the input side buffer in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BoplWithFriends;

// Core state and shared helpers: the extra-player registry, the start-packet extension codec, reflection
// shortcuts (the host's private internals are reached by name at runtime), and the logger.
public static class Bwf
{
    // Configurable 2-16 players; a lobby's own member limit can raise it.
    public static ConfigEntry<int> MaxPlayersConfig;
    public static ManualLogSource Log;
    public static bool IsHost;
    public static bool FakeTestMode;
    public static int MaxPlayers
    {
        get
        {
            // Falls back to 8 when the config entry is not bound.
            int configured = MaxPlayersConfig?.Value ?? 8;
            try
            {
                SteamManager sm = SteamManager.instance;
                // This applies only inside a lobby, meaning a nonzero lobby id. For example, a
                // config of 6 with a lobby limit of 10 gives 10. Any exception from the Steam
                // reads is swallowed, and the configured value stands.
                if (sm != null && sm.currentLobby.Id.Value != 0UL) configured = Math.Max(configured, sm.currentLobby.MaxMembers);
            }
            catch { }
            // A config of 20 is clamped to 16, and a config of 1 is clamped to 2.
            return Math.Clamp(configured, 2, 16);
        }
    }

    /// <summary>
    /// Same clamp as MaxPlayers, but the lobby's member limit is ignored.
    /// </summary>
    public static int ConfiguredMaxPlayers => Math.Clamp(MaxPlayersConfig?.Value ?? 8, 2, 16);

    /// <summary>
    /// Keyed by player slot, which is compared with Player.Id in the patches; the key and
    /// ExtraPlayer.Slot hold the same value.
    /// </summary>
    public static readonly Dictionary<int, ExtraPlayer> Extras = new Dictionary<int, ExtraPlayer>();

    public static void ResetExtras() => Extras.Clear();

    // Explicit fresh-session boundary: clears the extra-player roster, test mode and queued extra inputs.
    public static void ResetMatchState()
    {
        Extras.Clear();
        FakeTestMode = false;
        InputPatches.ResetExtraInputs();
    }

    public sealed class ExtraPlayer
    {
        /// <summary>
        /// These are stored as ints but encoded as one byte each, so only values 0-255 survive the
        /// packet.
        /// </summary>
        public int Slot, Color, Team, Ab1, Ab2, Ab3;
        public ulong SteamId;
    }

    // ---- start-packet extension ([marker][n][n x 14]) ----
    public const byte Marker = 0xAA;
    public const int VanillaPacketSize = 105;
    public const int BytesPerExtra = 14;

    /// <summary>
    /// Layout: marker, count, then 14 bytes per extra, sorted by slot. Each entry is the slot, an
    /// 8-byte SteamId in BitConverter's machine byte order, colour, team and the three ability
    /// bytes. For example, 2 extras take 2 + 28 = 30 bytes. A null or empty list returns null, not
    /// a bare header.
    /// </summary>
    public static byte[] EncodeExtrasPacket(List<ExtraPlayer> extras)
    {
        int n = extras?.Count ?? 0;
        if (n == 0) return null;
        byte[] b = new byte[2 + n * BytesPerExtra];
        b[0] = Marker;
        b[1] = (byte)n;
        int o = 2;
        foreach (ExtraPlayer e in extras.OrderBy(x => x.Slot))
        {
            b[o++] = (byte)e.Slot;
            Array.Copy(BitConverter.GetBytes(e.SteamId), 0, b, o, 8); o += 8;
            b[o++] = (byte)e.Color;
            b[o++] = (byte)e.Team;
            b[o++] = (byte)e.Ab1;
            b[o++] = (byte)e.Ab2;
            b[o++] = (byte)e.Ab3;
        }
        return b;
    }

    public static List<ExtraPlayer> DecodeExtras(byte[] data)
    {
        List<ExtraPlayer> list = new List<ExtraPlayer>();
        // A null buffer, a buffer under 2 bytes or a wrong marker yields an empty list. Bytes
        // beyond the declared entries are ignored.
        if (data == null || data.Length < 2 || data[0] != Marker) return list;
        int n = data[1];
        // When the count promises more entries than the buffer holds, nothing is decoded, not even
        // the entries that would fit.
        if (data.Length < 2 + n * BytesPerExtra)
        {
            Log?.LogWarning($"corrupt start-request extension: claimed {n} extras, buffer {data.Length} bytes");
            return list;
        }
        int o = 2;
        for (int i = 0; i < n; i++)
        {
            ExtraPlayer e = new ExtraPlayer { Slot = data[o++], SteamId = BitConverter.ToUInt64(data, o) };
            o += 8;
            e.Color = data[o++];
            e.Team = data[o++];
            e.Ab1 = data[o++];
            e.Ab2 = data[o++];
            e.Ab3 = data[o++];
            list.Add(e);
        }
        return list;
    }

    // ---- reflection shortcuts ----
    private static readonly Dictionary<(Type, string), FieldInfo> fieldCache = new Dictionary<(Type, string), FieldInfo>();
    private static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
    private const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

    /// <summary>
    /// Results are cached per (type, name). The search covers static and instance members, public
    /// and non-public. A missing field throws MissingFieldException on first use. The Get/Set
    /// overloads without an object target static fields.
    /// </summary>
    public static FieldInfo F(Type t, string name)
    {
        var key = (t, name);
        if (!fieldCache.TryGetValue(key, out FieldInfo fi))
        {
            fi = t.GetField(name, AnyMember) ?? throw new MissingFieldException(t.Name, name);
            fieldCache[key] = fi;
        }
        return fi;
    }
    public static object Get(object o, Type t, string name) => F(t, name).GetValue(o);
    public static object Get(Type t, string name) => F(t, name).GetValue(null);
    public static void Set(object o, Type t, string name, object v) => F(t, name).SetValue(o, v);
    public static void Set(Type t, string name, object v) => F(t, name).SetValue(null, v);

    /// <summary>
    /// Uses the same cache and search rules as F. Type.GetMethod by name alone throws
    /// AmbiguousMatchException when the name is overloaded.
    /// </summary>
    public static MethodInfo M(Type t, string name)
    {
        var key = (t, name);
        if (!methodCache.TryGetValue(key, out MethodInfo mi))
        {
            mi = t.GetMethod(name, AnyMember) ?? throw new MissingMethodException(t.Name, name);
            methodCache[key] = mi;
        }
        return mi;
    }

    /// <summary>
    /// A slot with no player does nothing, because of the null-conditional call.
    /// </summary>
    public static void ApplyExtraInput(int slot, InputPacket input)
        => PlayerHandler.Get().GetPlayer(slot)?.OverrideInputWithNetworkInput(input);

    public static void ResetExtraInputQueues() => InputPatches.ResetExtraInputs();

    /// <summary>
    /// Messages are dropped while Log is still null, and a null object is logged as the text null.
    /// </summary>
    public static void Info(object o) => Log?.LogInfo(o ?? "null");
    public static void Warn(object o) => Log?.LogWarning(o ?? "null");
    public static void Error(object o) => Log?.LogError(o ?? "null");
}
