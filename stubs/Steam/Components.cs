// Stand-in for Heathen's Steam scene components (lobby data/events/create/join/search, user data, leaderboard data and display).
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.Events;

namespace Heathen.SteamworksIntegration
{
    public class SteamLobbyData : MonoBehaviour
    {
        public LobbyData Data { get; set; }
    }

    /// <summary>Events for the lobby held by the SteamLobbyData on the same object (fired synchronously).</summary>
    public class SteamLobbyDataEvents : MonoBehaviour
    {
        public UnityEvent<LobbyData> onCreate = new UnityEvent<LobbyData>(), onEnter = new UnityEvent<LobbyData>();
        public UnityEvent onLeave = new UnityEvent();                                          // the local user left
        public UnityEvent<UserData> onUserJoin = new UnityEvent<UserData>();                   // another member joined
        public UnityEvent<UserLobbyLeaveData> onUserLeft = new UnityEvent<UserLobbyLeaveData>(); // another member left
        public UnityEvent<UserData, LobbyData, GameData> onInvite = new UnityEvent<UserData, LobbyData, GameData>();

        private LobbyData Current { get { var d = GetComponent<SteamLobbyData>(); return d != null ? d.Data : default; } }
        private void OnEnable() { SteamState.MemberJoined += Joined; SteamState.MemberLeft += Left; SteamState.Invited += Invited; }
        private void OnDisable() { SteamState.MemberJoined -= Joined; SteamState.MemberLeft -= Left; SteamState.Invited -= Invited; }
        private void Joined(ulong lobby, ulong user) { if (Current.Id == lobby && user != SteamState.LocalId) onUserJoin.Invoke(user); }
        private void Left(ulong lobby, ulong user)
        {
            if (Current.Id != lobby) return;
            if (user == SteamState.LocalId) onLeave.Invoke(); else onUserLeft.Invoke(new UserLobbyLeaveData { user = user });
        }
        private void Invited(ulong from, ulong lobby) => onInvite.Invoke(from, new LobbyData(lobby), default);
    }

    public class SteamLobbyCreate : MonoBehaviour
    {
        public int maxMembers = 4;

        /// <summary>Creates a lobby owned by the local user, puts it in SteamLobbyData and fires onCreate then onEnter.</summary>
        public void Create()
        {
            var lobby = SteamState.CreateLobby(SteamState.LocalId, maxMembers);
            var data = GetComponent<SteamLobbyData>();
            if (data != null) data.Data = lobby;
            var events = GetComponent<SteamLobbyDataEvents>();
            if (events != null) { events.onCreate.Invoke(lobby); events.onEnter.Invoke(lobby); }
        }
    }

    public class SteamLobbyJoin : MonoBehaviour
    {
        /// <summary>Joins; on success puts the lobby in SteamLobbyData and fires onEnter.</summary>
        public void Join(LobbyData lobby)
        {
            lobby.Join((enter, ioError) =>
            {
                if (ioError || enter.Response != EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) return;
                var data = GetComponent<SteamLobbyData>();
                if (data != null) data.Data = lobby;
                var events = GetComponent<SteamLobbyDataEvents>();
                if (events != null) events.onEnter.Invoke(lobby);
            });
        }

        /// <summary>Has <paramref name="joiner"/> join the lobby held by this object's SteamLobbyData.</summary>
        public void RequestJoin(SteamLobbyJoin joiner)
        {
            var data = GetComponent<SteamLobbyData>();
            if (joiner != null && data != null) joiner.Join(data.Data);
        }
    }

    public class SteamLobbySearch : MonoBehaviour
    {
        public UnityEvent<LobbyData[]> onResults = new UnityEvent<LobbyData[]>();

        /// <summary>Lists the joinable lobbies with a free slot, oldest first.</summary>
        public void Search() => onResults.Invoke(SteamState.Lobbies.Values
            .Where(l => l.joinable && l.members.Count < l.max).OrderBy(l => l.id).Select(l => new LobbyData(l.id)).ToArray());
    }

    public class SteamUserData : MonoBehaviour
    {
        private UserData data;
        public UnityEvent<UserData, EPersonaChange> onChanged = new UnityEvent<UserData, EPersonaChange>();
        public UserData Data
        {
            get => data;
            // Any change to Data is reported with the name flag alone, where Steam's persona
            // callback carries flags for what actually changed.
            set { if (data == value) return; data = value; onChanged.Invoke(value, EPersonaChange.k_EPersonaChangeName); }
        }
    }

    public class SteamLeaderboardData : MonoBehaviour
    {
        public string apiName;
        public LeaderboardData Data { get; set; }

        private void Awake() => Resolve();
        private void Update() => Resolve();
        private void Resolve()
        {
            if (!Data.IsValid && SteamState.Initialized && !string.IsNullOrEmpty(apiName))
                LeaderboardData.Get(apiName, (board, ioError) => { if (!ioError) Data = board; });
        }
    }
}

namespace Heathen.SteamworksIntegration.UI
{
    public interface ILeaderboardEntryDisplay
    {
        LeaderboardEntry Entry { get; set; }
    }

    /// <summary>A row of a leaderboard display holding its entry.</summary>
    public class LeaderboardEntryUIRecord : MonoBehaviour, ILeaderboardEntryDisplay
    {
        public LeaderboardEntry Entry { get; set; }
    }

    /// <summary>Shows entries of the SteamLeaderboardData on the same object: one active copy of template per entry under collection.</summary>
    public class SteamLeaderboardDisplay : MonoBehaviour
    {
        public GameObject template;
        public Transform collection;

        public void GetTopEntries(int count)
        {
            var board = GetComponent<SteamLeaderboardData>();
            if (board == null || template == null || collection == null) return;
            board.Data.GetTopEntries(count, 64, (entries, ioError) =>
            {
                if (ioError || entries == null) return;
                for (int i = collection.childCount - 1; i >= 0; i--) Destroy(collection.GetChild(i).gameObject);
                foreach (var entry in entries)
                {
                    var go = Instantiate(template, collection);
                    go.SetActive(true);
                    var display = go.GetComponent<ILeaderboardEntryDisplay>();
                    if (display != null) display.Entry = entry;
                }
            });
        }
    }
}
