// Stand-in for the Steam client's state (local user, lobbies, leaderboards, achievements), kept in the process, plus its stand-in controls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace Heathen.SteamworksIntegration
{
    internal sealed class SteamLobby
    {
        public ulong id, owner; public int max; public bool joinable = true;
        public readonly List<ulong> members = new List<ulong>();
        public readonly Dictionary<string, string> data = new Dictionary<string, string>();
        public readonly Dictionary<ulong, Dictionary<string, string>> memberData = new Dictionary<ulong, Dictionary<string, string>>();
    }

    internal sealed class SteamBoard
    {
        public ulong handle; public string name;
        public readonly List<(ulong user, int score, int[] details)> entries = new List<(ulong, int, int[])>();

        public void Upload(ulong user, int score, int[] details, bool keepBest)
        {
            int old = entries.FindIndex(e => e.user == user);
            if (old >= 0) { if (keepBest && entries[old].score >= score) return; entries.RemoveAt(old); }
            int at = entries.FindIndex(e => e.score < score); // descending; ties keep the earlier upload first
            var entry = (user, score, (int[])(details ?? Array.Empty<int>()).Clone());
            if (at < 0) entries.Add(entry); else entries.Insert(at, entry);
        }

        public LeaderboardEntry Entry(int index, int maxDetails) => new LeaderboardEntry
        {
            User = entries[index].user, Rank = index + 1, Score = entries[index].score,
            Details = entries[index].details.Take(Math.Max(0, maxDetails)).ToArray(),
        };
    }

    internal static class SteamState
    {
        public const ulong DefaultUserId = 76561198000000001UL;
        public static ulong LocalId = DefaultUserId;
        public static bool Initialized, Ready;
        public static Action initialised, onReady;
        public static event Action<ulong, ulong> MemberJoined, MemberLeft; // (lobby, user)
        public static event Action<ulong, ulong> Invited;                  // (from user, lobby)
        public static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
        public static readonly Dictionary<ulong, SteamLobby> Lobbies = new Dictionary<ulong, SteamLobby>();
        public static readonly List<SteamBoard> Boards = new List<SteamBoard>();
        public static readonly HashSet<string> Achieved = new HashSet<string>(), StoredAchievements = new HashSet<string>();
        private static ulong lobbyCount;

        static SteamState() { Engine.Resetting += Reset; Reset(); }

        private static void Reset()
        {
            LocalId = DefaultUserId; Initialized = Ready = false; initialised = onReady = null;
            MemberJoined = MemberLeft = Invited = null; lobbyCount = 0;
            Names.Clear(); Names[DefaultUserId] = "Player";
            Lobbies.Clear(); Boards.Clear(); Achieved.Clear(); StoredAchievements.Clear();
        }

        public static string NameOf(ulong id) => id == 0 ? "" : Names.TryGetValue(id, out var n) ? n : "[unknown]";
        public static SteamLobby Lobby(ulong id) => id != 0 && Lobbies.TryGetValue(id, out var l) ? l : null;

        public static SteamBoard Board(string name)
        {
            var b = Boards.Find(x => x.name == name);
            if (b == null) Boards.Add(b = new SteamBoard { handle = (ulong)Boards.Count + 1, name = name });
            return b;
        }

        /// <summary>
        /// Returns at once. The Steam client creates a lobby asynchronously and reports it later
        /// through a LobbyCreated_t callback.
        /// </summary>
        public static LobbyData CreateLobby(ulong owner, int max)
        {
            var l = new SteamLobby { id = 0x0186000000000000UL + ++lobbyCount, owner = owner, max = Math.Max(1, max) };
            Lobbies[l.id] = l;
            l.members.Add(owner);
            return new LobbyData(l.id);
        }

        /// <summary>
        /// Answers at once. Steam reports a lobby join later through a LobbyEnter_t callback.
        /// </summary>
        public static Steamworks.EChatRoomEnterResponse Join(ulong lobby, ulong user)
        {
            var l = Lobby(lobby);
            if (l == null) return Steamworks.EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            if (l.members.Contains(user)) return Steamworks.EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (!l.joinable) return Steamworks.EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
            if (l.members.Count >= l.max) return Steamworks.EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
            l.members.Add(user);
            MemberJoined?.Invoke(lobby, user);
            return Steamworks.EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
        }

        public static void Leave(ulong lobby, ulong user)
        {
            var l = Lobby(lobby);
            if (l == null || !l.members.Remove(user)) return;
            l.memberData.Remove(user);
            if (l.members.Count == 0) Lobbies.Remove(lobby);
            else if (l.owner == user) l.owner = l.members[0];
            MemberLeft?.Invoke(lobby, user);
        }

        public static void SetMemberData(ulong lobby, ulong user, string key, string value)
        {
            var l = Lobby(lobby);
            if (l == null || !l.members.Contains(user)) return;
            if (!l.memberData.TryGetValue(user, out var d)) l.memberData[user] = d = new Dictionary<string, string>();
            d[key] = value ?? "";
        }

        public static void Invite(ulong from, ulong lobby) => Invited?.Invoke(from, lobby);
    }
}

namespace Heathen.SteamworksIntegration.StandIn
{
    /// <summary>Stand-in controls: the local user, remote users, their lobby actions and scores.</summary>
    public static class SteamStandIn
    {
        public static UserData LocalUser => SteamState.LocalId;
        public static void SetLocalUser(ulong id, string name) { SteamState.LocalId = id; SteamState.Names[id] = name; }
        /// <summary>Names a (remote) user and returns it.</summary>
        public static UserData User(ulong id, string name) { SteamState.Names[id] = name; return id; }
        public static LobbyData CreateLobby(UserData owner, int maxMembers) => SteamState.CreateLobby(owner.SteamId, maxMembers);
        public static bool AddMember(LobbyData lobby, UserData user) => SteamState.Join(lobby.Id, user.SteamId) == Steamworks.EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
        public static void RemoveMember(LobbyData lobby, UserData user) => SteamState.Leave(lobby.Id, user.SteamId);
        public static void SetMemberData(LobbyData lobby, UserData user, string key, string value) => SteamState.SetMemberData(lobby.Id, user.SteamId, key, value);
        public static void Invite(UserData from, LobbyData lobby) => SteamState.Invite(from.SteamId, lobby.Id);
        public static void UploadScore(string board, UserData user, int score, int[] details = null) => SteamState.Board(board).Upload(user.SteamId, score, details, false);
        public static bool IsAchievementStored(string apiName) => SteamState.StoredAchievements.Contains(apiName);
    }
}
