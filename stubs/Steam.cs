// Stand-in for Steam through Facepunch.Steamworks (not available here): the signed-in user, which
// the host's part sets, and lobbies kept in one in-process registry, so every copy of a lobby
// shares its owner, capacity and data.
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public static implicit operator ulong(SteamId id) => id.Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public override string ToString() => Value.ToString();
    }

    public static class SteamClient
    {
        public static SteamId SteamId { get; set; }
    }

    public static class SteamMatchmaking
    {
        private static ulong lastLobbyId = 109775240000000000UL;

        // A new lobby owned by the signed-in user.
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers)
        {
            var lobby = new Lobby(++lastLobbyId);
            Lobby.registry[lobby.Id] = (SteamClient.SteamId, maxMembers, new Dictionary<string, string>());
            return Task.FromResult<Lobby?>(lobby);
        }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        internal static readonly Dictionary<ulong, (SteamId Owner, int MaxMembers, Dictionary<string, string> Data)> registry =
            new Dictionary<ulong, (SteamId, int, Dictionary<string, string>)>();

        public Lobby(SteamId id) => Id = id;

        public SteamId Id { get; }
        public int MaxMembers => registry.TryGetValue(Id, out var l) ? l.MaxMembers : 0;

        public bool IsOwnedBy(SteamId k) => registry.TryGetValue(Id, out var l) && l.Owner.Value == k.Value;

        public string GetData(string key) => registry.TryGetValue(Id, out var l) && l.Data.TryGetValue(key, out var v) ? v : "";

        // Only the owner may write lobby data, as on Steam.
        public bool SetData(string key, string value)
        {
            if (!IsOwnedBy(SteamClient.SteamId)) return false;
            registry[Id].Data[key] = value;
            return true;
        }
    }

    public struct NetIdentity
    {
        public SteamId SteamId { get; set; }
    }
}
