// Stand-in for Unity Gaming Services Lobby: lobbies kept in the process; calls complete at once and return copies, like the service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Lobbies.Models;
using UnityEngine.StandIn;

namespace Unity.Services.Lobbies.Models
{
    public class DataObject
    {
        public enum VisibilityOptions { Public, Member, Private }
        public DataObject(VisibilityOptions visibility, string value = default) { Visibility = visibility; Value = value; }
        public VisibilityOptions Visibility { get; }
        public string Value { get; }
    }

    public class PlayerDataObject
    {
        public enum VisibilityOptions { Public, Member, Private }
        public PlayerDataObject(VisibilityOptions visibility, string value = default) { Visibility = visibility; Value = value; }
        public VisibilityOptions Visibility { get; }
        public string Value { get; }
    }

    public class Player
    {
        public Player(string id = default, Dictionary<string, PlayerDataObject> data = default) { Id = id; Data = data; }
        public string Id { get; set; }
        public Dictionary<string, PlayerDataObject> Data { get; set; }
        internal Player Copy() => new Player(Id, Data == null ? null : new Dictionary<string, PlayerDataObject>(Data));
    }

    public class Lobby
    {
        public string Id { get; internal set; }
        public string LobbyCode { get; internal set; }
        public string Name { get; internal set; }
        public string HostId { get; internal set; }
        public int MaxPlayers { get; internal set; }
        public int AvailableSlots => MaxPlayers - Players.Count;
        public bool IsPrivate { get; internal set; }
        public bool IsLocked { get; internal set; }
        public List<Player> Players { get; internal set; } = new List<Player>();
        public Dictionary<string, DataObject> Data { get; internal set; } = new Dictionary<string, DataObject>();
        internal Lobby Copy()
        {
            var c = (Lobby)MemberwiseClone();
            c.Players = Players.Select(p => p.Copy()).ToList();
            c.Data = new Dictionary<string, DataObject>(Data);
            return c;
        }
    }

    public class QueryResponse
    {
        public List<Lobby> Results { get; internal set; }
    }
}

namespace Unity.Services.Lobbies
{
    public enum LobbyExceptionReason { Unknown, LobbyNotFound }
    public class LobbyServiceException : Exception
    {
        public LobbyServiceException(LobbyExceptionReason reason, string message) : base(message) { Reason = reason; }
        public LobbyExceptionReason Reason { get; }
    }

    public class CreateLobbyOptions { public bool? IsPrivate { get; set; } public bool? IsLocked { get; set; } public Player Player { get; set; } public Dictionary<string, DataObject> Data { get; set; } }
    public class QueryLobbiesOptions { public int Count { get; set; } = 10; }
    public class JoinLobbyByIdOptions { public Player Player { get; set; } }
    public class JoinLobbyByCodeOptions { public Player Player { get; set; } }
    public class UpdateLobbyOptions { public string Name { get; set; } public int? MaxPlayers { get; set; } public bool? IsPrivate { get; set; } public bool? IsLocked { get; set; } public string HostId { get; set; } public Dictionary<string, DataObject> Data { get; set; } }
    public class UpdatePlayerOptions { public Dictionary<string, PlayerDataObject> Data { get; set; } }

    public sealed class LobbyService
    {
        public static LobbyService Instance { get; } = new LobbyService();
        private static readonly List<Lobby> lobbies = new List<Lobby>();
        private static int count;
        /// <summary>
        /// All lobbies live in this static list for the life of the process and are dropped, with
        /// the creation counter, when Engine.Resetting fires. The service keeps them on its servers
        /// instead.
        /// </summary>
        static LobbyService() { Engine.Resetting += () => { lobbies.Clear(); count = 0; }; }

        /// <summary>
        /// The reason is picked by comparing the message text. Only "Lobby not found." gives
        /// LobbyNotFound, and every other failure reports Unknown, whereas the service's
        /// LobbyExceptionReason has many specific reasons.
        /// </summary>
        private static Task<T> Fail<T>(string message) => Task.FromException<T>(new LobbyServiceException(message == "Lobby not found." ? LobbyExceptionReason.LobbyNotFound : LobbyExceptionReason.Unknown, message));
        private static string Me => AuthenticationService.Instance.PlayerId;
        private static Lobby Find(string id) => lobbies.Find(l => l.Id == id);
        private static Task<Lobby> Done(Lobby l) => Task.FromResult(l.Copy());

        private static void Merge<T>(Dictionary<string, T> into, Dictionary<string, T> from) where T : class
        {
            if (from == null) return;
            foreach (var kv in from) if (kv.Value == null) into.Remove(kv.Key); else into[kv.Key] = kv.Value;
        }

        private static Player Joiner(Player p) => new Player(Me, p?.Data == null ? new Dictionary<string, PlayerDataObject>() : new Dictionary<string, PlayerDataObject>(p.Data));

        public Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = default)
        {
            if (Me == null) return Fail<Lobby>("Not signed in.");
            if (maxPlayers < 1) return Fail<Lobby>("maxPlayers must be at least 1.");
            // The id and join code are derived from the counter, so the first lobby after a reset
            // is always Lobby0001 with the same code. The service assigns its own.
            count++;
            var l = new Lobby
            {
                Id = "Lobby" + count.ToString("D4"), LobbyCode = JoinCodes.Make(count, 0x5bd1e995u), Name = lobbyName, HostId = Me, MaxPlayers = maxPlayers,
                IsPrivate = options?.IsPrivate ?? false, IsLocked = options?.IsLocked ?? false,
            };
            l.Players.Add(Joiner(options?.Player));
            Merge(l.Data, options?.Data);
            lobbies.Add(l);
            return Done(l);
        }

        /// <summary>Public, unlocked lobbies with free slots, oldest first.</summary>
        public Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options = default)
        {
            if (Me == null) return Fail<QueryResponse>("Not signed in.");
            return Task.FromResult(new QueryResponse
            {
                Results = lobbies.Where(l => !l.IsPrivate && !l.IsLocked && l.AvailableSlots > 0).Take(options?.Count ?? 10).Select(l => l.Copy()).ToList(),
            });
        }

        public Task<Lobby> GetLobbyAsync(string lobbyId) => Me == null ? Fail<Lobby>("Not signed in.") : Find(lobbyId) is Lobby l ? Done(l) : Fail<Lobby>("Lobby not found.");
        public Task<Lobby> JoinLobbyByIdAsync(string lobbyId, JoinLobbyByIdOptions options = default) => Join(Find(lobbyId), options?.Player);
        public Task<Lobby> JoinLobbyByCodeAsync(string lobbyCode, JoinLobbyByCodeOptions options = default) => Join(lobbies.Find(l => l.LobbyCode == lobbyCode), options?.Player);

        private static Task<Lobby> Join(Lobby l, Player player)
        {
            if (Me == null) return Fail<Lobby>("Not signed in.");
            if (l == null) return Fail<Lobby>("Lobby not found.");
            if (l.Players.Exists(p => p.Id == Me)) return Done(l);
            if (l.IsLocked || l.AvailableSlots <= 0) return Fail<Lobby>(l.IsLocked ? "Lobby is locked." : "Lobby is full.");
            l.Players.Add(Joiner(player));
            return Done(l);
        }

        public Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options)
        {
            var l = Find(lobbyId);
            if (l == null) return Fail<Lobby>("Lobby not found.");
            if (l.HostId != Me) return Fail<Lobby>("Only the host may update the lobby.");
            if (options.Name != null) l.Name = options.Name;
            if (options.MaxPlayers.HasValue) l.MaxPlayers = options.MaxPlayers.Value;
            if (options.IsPrivate.HasValue) l.IsPrivate = options.IsPrivate.Value;
            if (options.IsLocked.HasValue) l.IsLocked = options.IsLocked.Value;
            if (options.HostId != null && l.Players.Exists(p => p.Id == options.HostId)) l.HostId = options.HostId;
            Merge(l.Data, options.Data);
            return Done(l);
        }

        public Task<Lobby> UpdatePlayerAsync(string lobbyId, string playerId, UpdatePlayerOptions options)
        {
            var p = Find(lobbyId)?.Players.Find(x => x.Id == playerId);
            if (p == null) return Fail<Lobby>("Player not in lobby.");
            if (playerId != Me) return Fail<Lobby>("May only update yourself.");
            p.Data ??= new Dictionary<string, PlayerDataObject>();
            Merge(p.Data, options?.Data);
            return Done(Find(lobbyId));
        }

        /// <summary>Removes a player (yourself, or anyone if host); the next player becomes host; an empty lobby is deleted.</summary>
        public Task RemovePlayerAsync(string lobbyId, string playerId)
        {
            var l = Find(lobbyId);
            if (l == null) return Fail<bool>("Lobby not found.");
            if (playerId != Me && l.HostId != Me) return Fail<bool>("Only the host may remove other players.");
            l.Players.RemoveAll(p => p.Id == playerId);
            if (l.Players.Count == 0) lobbies.Remove(l);
            else if (l.HostId == playerId) l.HostId = l.Players[0].Id;
            return Task.CompletedTask;
        }

        public Task DeleteLobbyAsync(string lobbyId)
        {
            var l = Find(lobbyId);
            if (l == null) return Fail<bool>("Lobby not found.");
            if (l.HostId != Me) return Fail<bool>("Only the host may delete the lobby.");
            lobbies.Remove(l);
            return Task.CompletedTask;
        }

        /// <summary>
        /// This only checks that the lobby exists. The stub never marks lobbies inactive or expires
        /// them, unlike the service, where a lobby that stops receiving heartbeats goes inactive.
        /// </summary>
        public Task SendHeartbeatPingAsync(string lobbyId) => Find(lobbyId) == null ? Fail<bool>("Lobby not found.") : Task.CompletedTask;
    }

    internal static class JoinCodes
    {
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>A 6-character code, unique per n (an odd multiplier permutes the low 30 bits).</summary>
        public static string Make(int n, uint salt)
        {
            // Each of the six characters takes the next 5 bits of v, counting up from the lowest,
            // as an index into the 32-letter alphabet.
            uint v = (uint)n * 2654435761u ^ salt;
            var c = new char[6];
            for (int i = 0; i < 6; i++, v >>= 5) c[i] = Alphabet[(int)(v & 31)];
            return new string(c);
        }
    }
}
