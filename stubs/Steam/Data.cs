// Stand-in for Heathen's Steamworks data types (users, lobbies, leaderboards, achievements, stats), backed by SteamState.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Steamworks;

namespace Heathen.SteamworksIntegration
{
    public struct UserData : IEquatable<UserData>
    {
        private readonly ulong id;
        public UserData(ulong id) { this.id = id; }
        public ulong SteamId => id;
        public bool IsValid => id != 0;
        public string Name => SteamState.NameOf(id);
        public string Nickname => SteamState.NameOf(id);
        public static implicit operator UserData(ulong id) => new UserData(id);
        public static bool operator ==(UserData a, UserData b) => a.id == b.id;
        public static bool operator !=(UserData a, UserData b) => a.id != b.id;
        public bool Equals(UserData other) => id == other.id;
        public override bool Equals(object obj) => obj is UserData u && u.id == id;
        public override int GetHashCode() => id.GetHashCode();
        public override string ToString() => Name;
    }

    public struct LobbyData : IEquatable<LobbyData>
    {
        private readonly ulong id;
        public LobbyData(ulong id) { this.id = id; }
        internal ulong Id => id;
        private SteamLobby L => SteamState.Lobby(id);
        public bool IsValid => L != null;
        public string HexId => id.ToString("X");
        public int MaxMembers => L?.max ?? 0;
        public bool IsOwner => L != null && L.owner == SteamState.LocalId;
        public LobbyMemberData Owner => new LobbyMemberData(this, L?.owner ?? 0);
        public LobbyMemberData Me => new LobbyMemberData(this, SteamState.LocalId);
        public LobbyMemberData[] Members { get { var self = this; return L?.members.Select(m => new LobbyMemberData(self, m)).ToArray() ?? Array.Empty<LobbyMemberData>(); } }
        /// <summary>Lobby metadata "name"; only the owner may set lobby data.</summary>
        public string Name
        {
            get => L != null && L.data.TryGetValue("name", out var n) ? n : "";
            set { if (IsOwner) L.data["name"] = value ?? ""; }
        }
        public void SetJoinable(bool joinable) { if (IsOwner) L.joinable = joinable; }
        public void Leave() => SteamState.Leave(id, SteamState.LocalId);
        /// <summary>
        /// The callback runs before Join returns. With Steam the result arrives through a later
        /// callback.
        /// </summary>
        public void Join(Action<LobbyEnter, bool> callback)
        {
            var response = SteamState.Join(id, SteamState.LocalId);
            callback?.Invoke(new LobbyEnter { Lobby = this, Response = response }, false);
        }
        public static implicit operator LobbyData(CSteamID id) => new LobbyData(id.m_SteamID);
        public static implicit operator LobbyData(string hexId) => new LobbyData(string.IsNullOrEmpty(hexId) ? 0 : Convert.ToUInt64(hexId, 16));
        public static bool operator ==(LobbyData a, LobbyData b) => a.id == b.id;
        public static bool operator !=(LobbyData a, LobbyData b) => a.id != b.id;
        public bool Equals(LobbyData other) => id == other.id;
        public override bool Equals(object obj) => obj is LobbyData l && l.id == id;
        public override int GetHashCode() => id.GetHashCode();
    }

    public sealed class LobbyMemberData
    {
        public LobbyData lobby;
        public UserData user;
        public LobbyMemberData(LobbyData lobby, UserData user) { this.lobby = lobby; this.user = user; }
        public bool IsOwner => lobby.IsValid && lobby.Owner.user == user;
        /// <summary>Member metadata; Steam lets a user set only their own.</summary>
        public string this[string key]
        {
            get { var l = SteamState.Lobby(lobby.Id); return l != null && l.memberData.TryGetValue(user.SteamId, out var d) && d.TryGetValue(key, out var v) ? v : ""; }
            set { if (user.SteamId == SteamState.LocalId) SteamState.SetMemberData(lobby.Id, user.SteamId, key, value); }
        }
    }

    public struct UserLobbyLeaveData { public UserData user; }
    public struct LobbyEnter { public LobbyData Lobby; public EChatRoomEnterResponse Response; }
    public struct GameData { }
    public struct InputActionData { }
    public struct InputActionSetData { }

    public sealed class LeaderboardEntry
    {
        public UserData User;
        public int Rank, Score;
        public int[] Details;
    }

    public struct LeaderboardData
    {
        private readonly ulong handle;
        private LeaderboardData(ulong handle) { this.handle = handle; }
        private SteamBoard B { get { ulong h = handle; return h == 0 ? null : SteamState.Boards.Find(b => b.handle == h); } }
        public bool IsValid => B != null;
        /// <summary>Finds (or makes) the board by name once Steam is initialised; ioError before that.</summary>
        public static void Get(string name, Action<LeaderboardData, bool> callback)
        {
            if (!SteamState.Initialized || string.IsNullOrEmpty(name)) { callback?.Invoke(default, true); return; }
            callback?.Invoke(new LeaderboardData(SteamState.Board(name).handle), false);
        }
        /// <summary>
        /// The callbacks of these leaderboard methods run before the methods return, whereas Steam
        /// delivers leaderboard results asynchronously.
        /// </summary>
        public void GetTopEntries(int count, int maxDetailEntries, Action<LeaderboardEntry[], bool> callback)
        {
            var b = B;
            if (b == null) { callback?.Invoke(null, true); return; }
            callback?.Invoke(Enumerable.Range(0, Math.Min(Math.Max(count, 0), b.entries.Count)).Select(i => b.Entry(i, maxDetailEntries)).ToArray(), false);
        }
        public void GetUserEntry(int maxDetailEntries, Action<LeaderboardEntry, bool> callback)
        {
            var b = B;
            if (b == null) { callback?.Invoke(null, true); return; }
            int i = b.entries.FindIndex(e => e.user == SteamState.LocalId);
            callback?.Invoke(i < 0 ? null : b.Entry(i, maxDetailEntries), false);
        }
        /// <summary>Uploads the local user's score unless their stored one is at least as good.</summary>
        public void KeepBestUploadScore(int score, int[] details = null) => B?.Upload(SteamState.LocalId, score, details, true);
    }

    public struct AchievementData
    {
        private readonly string apiName;
        private AchievementData(string apiName) { this.apiName = apiName; }
        public static implicit operator AchievementData(string apiName) => new AchievementData(apiName);
        public bool IsAchieved => apiName != null && SteamState.Achieved.Contains(apiName);
        public void Unlock() { if (apiName != null) SteamState.Achieved.Add(apiName); }
        public void Store() => SteamUserStats.StoreStats();
    }

    public struct StatData
    {
        public string ApiName { get; }
        private StatData(string apiName) { ApiName = apiName; }
        public static implicit operator StatData(string apiName) => new StatData(apiName);
    }

    [Serializable]
    public class SteamGameServerConfiguration
    {
        public bool autoInitialise, autoLogon, usingGameServerAuthApi, enableHeartbeats, supportSpectators, anonymousServerLogin, isPasswordProtected, isDedicated;
        public uint ip;
        public ushort gamePort, queryPort, spectatorPort;
        public int maxPlayerCount, botPlayerCount;
        public string serverVersion, spectatorServerName, gameServerToken, serverName, gameDescription, gameDirectory, mapName, gameData;
        public KeyValuePair<string, string>[] rulePairs;

        /// <summary>Reads "field=value" lines into the matching fields.</summary>
        public static SteamGameServerConfiguration ParseIniString(string ini)
        {
            var c = new SteamGameServerConfiguration();
            foreach (var line in (ini ?? "").Split('\n'))
            {
                int eq = line.IndexOf('=');
                var f = eq > 0 ? typeof(SteamGameServerConfiguration).GetField(line.Substring(0, eq).Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) : null;
                if (f != null && f.FieldType != typeof(KeyValuePair<string, string>[]))
                    f.SetValue(c, Convert.ChangeType(line.Substring(eq + 1).Trim(), f.FieldType, System.Globalization.CultureInfo.InvariantCulture));
            }
            return c;
        }
    }
}

namespace HeathenEngineering.Scripting { internal static class Placeholder { } } // only imported by src
namespace SteamTools.Lobby { internal static class Placeholder { } }           // only imported by src
