// Stand-in for Steamworks.NET (CSteamID, SteamUser, SteamUserStats, enums) and Heathen's App/SteamTools entry points, over SteamState.
using System;
using System.Collections.Generic;
using Heathen.SteamworksIntegration;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public static readonly CSteamID Nil = default;
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(SteamState.LocalId);
    }

    public static class SteamUserStats
    {
        /// <summary>Stats are not kept (src sets none); achievements are cleared when asked.</summary>
        public static bool ResetAllStats(bool bAchievementsToo)
        {
            if (bAchievementsToo) { SteamState.Achieved.Clear(); SteamState.StoredAchievements.Clear(); }
            return true;
        }
        /// <summary>
        /// Here StoreStats only copies the achieved set into the stored set, whereas Steamworks
        /// sends the locally changed stats and achievements to the Steam servers.
        /// </summary>
        public static bool StoreStats() { SteamState.StoredAchievements.UnionWith(SteamState.Achieved); return true; }
    }

    public enum EPersonaChange { k_EPersonaChangeName = 1 }
    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4, k_EChatRoomEnterResponseError = 5,
    }
}

namespace Heathen.SteamworksIntegration.API
{
    public static class App
    {
        public static bool Initialized => SteamState.Initialized;
        public static class Client
        {
            /// <summary>Marks Steam initialised and raises SteamTools.Events.OnSteamInitialised at once.</summary>
            public static void Initialise(uint appId, InputActionData[] actions)
            {
                // appId and actions go unused here, unlike Heathen's call, which starts the Steam
                // API for that app.
                if (SteamState.Initialized) return;
                SteamState.Initialized = true;
                SteamState.initialised?.Invoke();
            }
        }
    }
}

namespace SteamTools
{
    public static class Events
    {
        public static event Action OnSteamInitialised { add => SteamState.initialised += value; remove => SteamState.initialised -= value; }
    }

    public static class Interface
    {
        public static bool IsReady => SteamState.Ready;
        public static event Action OnReady { add => SteamState.onReady += value; remove => SteamState.onReady -= value; }
        public static void RaiseOnReady(Dictionary<string, LeaderboardData> leaderboards, Dictionary<string, InputActionSetData> actionSets, Dictionary<string, InputActionData> actions)
        {
            SteamState.Ready = true;
            SteamState.onReady?.Invoke();
        }
    }
}
