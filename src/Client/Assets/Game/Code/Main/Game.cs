/*
 * Static Steamworks setup through the Heathen integration. It holds a game server configuration
 * that can be replaced from INI or JSON text, initialises the Steam client for AppId, and exposes
 * typed handles for stats, achievements and leaderboards. Initialise subscribes HandleInitialised
 * to the Steam initialised event before starting the client. HandleInitialised then requests all
 * three leaderboards and raises Interface's ready event once every request has answered. The
 * nested classes keep their handles in static fields that other code reads directly.
 */
using Heathen.SteamworksIntegration;
using Heathen.SteamworksIntegration.API;
using UnityEngine;

namespace SteamTools
{
    public static class Game
    {
        /// <summary>
        /// This code will be generated if `Steam Game Server Configuration` is enabled in settings
        /// </summary>
        public static SteamGameServerConfiguration ServerConfiguration = new SteamGameServerConfiguration()
        {
            autoInitialise = false,
            autoLogon = false,
            ip = default,
            gamePort = default,
            queryPort = default,
            spectatorPort = default,
            serverVersion = "",
            usingGameServerAuthApi = false,
            enableHeartbeats = false,
            supportSpectators = false,
            spectatorServerName = "",
            anonymousServerLogin = false,
            gameServerToken = "",
            isPasswordProtected = false,
            serverName = "",
            gameDescription = "",
            gameDirectory = "",
            isDedicated = false,
            maxPlayerCount = 0,
            botPlayerCount = 0,
            mapName = "",
            gameData = "",
            rulePairs = null,
        };

        /// <summary>
        /// This code is for loading `Steam Game Server Configuration from INI`
        /// </summary>
        public static void ServerConfigFromIni(string iniData) => ServerConfiguration = SteamGameServerConfiguration.ParseIniString(iniData);

        /// <summary>
        /// This code is for loading `Steam Game Server Configuration from Json`
        /// </summary>
        public static void ServerConfigFromJson(string jsonData) => ServerConfiguration = JsonUtility.FromJson<SteamGameServerConfiguration>(jsonData);
        
        #region This code is for Initializing Steamworks API

        /// <summary>
        /// Passed to App.Client.Initialise in Initialise; the same value is logged just before the
        /// call.
        /// </summary>
        public const uint AppId = 480;

        public static void Initialise()
        {
            Debug.Log($"Initialising for app {AppId}");

            // Subscribed before App.Client.Initialise so the handler is already attached when
            // initialisation reports back. Each call to Initialise adds another subscription, so
            // two calls would run HandleInitialised twice.
            Events.OnSteamInitialised += HandleInitialised;

            // The list is empty, so the client is initialised with no input actions.
            var inputActions = new System.Collections.Generic.List<InputActionData>();
            App.Client.Initialise(AppId, inputActions.ToArray());
        }

        static void HandleInitialised()
        {
            // Counts answered leaderboard requests. Each callback increments returnedBoards, and
            // whichever callback brings it to 3 raises the ready event. Failed requests count too,
            // so ready still fires with that board's field left unchanged.
            int boardCount = 3;
            int returnedBoards = 0;
            LeaderboardData.Get("Feet Traveled", (result, ioError) =>
            {
                // On an I/O error the field is not assigned and keeps its earlier value.
                if (!ioError)
                    Leaderboards.Feet_Traveled = result;

                if (++returnedBoards >= boardCount)
                {
                    // Ready is raised with the leaderboard map and empty action-set and
                    // input-action maps.
                    var boards = Leaderboards.GetMap();
                    var actions = new System.Collections.Generic.Dictionary<string, InputActionSetData>();
                    var inputActions = new System.Collections.Generic.Dictionary<string, InputActionData>();
                    Interface.RaiseOnReady(boards, actions, inputActions);
                }
            });

            // Same pattern as the first request; the three callbacks differ only in the board name
            // and the field they fill.
            LeaderboardData.Get("Friends", (result, ioError) =>
            {
                if (!ioError)
                    Leaderboards.Friends = result;

                if (++returnedBoards >= boardCount)
                {
                    var boards = Leaderboards.GetMap();
                    var actions = new System.Collections.Generic.Dictionary<string, InputActionSetData>();
                    var inputActions = new System.Collections.Generic.Dictionary<string, InputActionData>();
                    Interface.RaiseOnReady(boards, actions, inputActions);
                }
            });

            LeaderboardData.Get("Solo", (result, ioError) =>
            {
                if (!ioError)
                    Leaderboards.Solo = result;

                if (++returnedBoards >= boardCount)
                {
                    var boards = Leaderboards.GetMap();
                    var actions = new System.Collections.Generic.Dictionary<string, InputActionSetData>();
                    var inputActions = new System.Collections.Generic.Dictionary<string, InputActionData>();
                    Interface.RaiseOnReady(boards, actions, inputActions);
                }
            });
        }

        #endregion

        #region This code is used for accessing stat and achievement entries
        /// <summary>
        /// Typed access to all Stats fields.<br/>
        /// <br/>
        /// Stats should be updated with `StatData.SetValue(int)` and `StatData.SetValue(float)`.<br/>
        /// </summary>
        public static class Stats
        {
            /// <summary>
            /// Each field is built from its name string by an implicit conversion defined on
            /// StatData.
            /// </summary>
            public static StatData AverageSpeed = "AverageSpeed";
            public static StatData FeetTraveled = "FeetTraveled";
            public static StatData MaxFeetTraveled = "MaxFeetTraveled";
            public static StatData NumGames = "NumGames";
            public static StatData NumLosses = "NumLosses";
            public static StatData NumWins = "NumWins";
            public static StatData Unused2 = "Unused2";

            /// <summary>
            /// Returns a new dictionary on every call, keyed by the same strings the fields were
            /// built from; map.Add would throw if two keys matched.
            /// </summary>
            public static System.Collections.Generic.Dictionary<string, StatData> GetMap()
            {
                var map = new System.Collections.Generic.Dictionary<string, StatData>();
                map.Add("AverageSpeed", AverageSpeed);
                map.Add("FeetTraveled", FeetTraveled);
                map.Add("MaxFeetTraveled", MaxFeetTraveled);
                map.Add("NumGames", NumGames);
                map.Add("NumLosses", NumLosses);
                map.Add("NumWins", NumWins);
                map.Add("Unused2", Unused2);
                return map;
            }
        }

        /// <summary>
        /// Typed access to all Achievement fields.<br/>
        /// <br/>
        /// Achievements are unlocked with `AchievementData.Unlock`<br/>
        /// </summary>
        public static class Achievements
        {
            /// <summary>
            /// Built from strings in the same way as the stats.
            /// </summary>
            public static AchievementData ACH_TRAVEL_FAR_ACCUM = "ACH_TRAVEL_FAR_ACCUM";
            public static AchievementData ACH_TRAVEL_FAR_SINGLE = "ACH_TRAVEL_FAR_SINGLE";
            public static AchievementData ACH_WIN_100_GAMES = "ACH_WIN_100_GAMES";
            public static AchievementData ACH_WIN_ONE_GAME = "ACH_WIN_ONE_GAME";
            public static AchievementData NEW_ACHIEVEMENT_0_4 = "NEW_ACHIEVEMENT_0_4";

            public static System.Collections.Generic.Dictionary<string, AchievementData> GetMap()
            {
                var map = new System.Collections.Generic.Dictionary<string, AchievementData>();
                map.Add("ACH_TRAVEL_FAR_ACCUM", ACH_TRAVEL_FAR_ACCUM);
                map.Add("ACH_TRAVEL_FAR_SINGLE", ACH_TRAVEL_FAR_SINGLE);
                map.Add("ACH_WIN_100_GAMES", ACH_WIN_100_GAMES);
                map.Add("ACH_WIN_ONE_GAME", ACH_WIN_ONE_GAME);
                map.Add("NEW_ACHIEVEMENT_0_4", NEW_ACHIEVEMENT_0_4);
                return map;
            }
        }

        /// <summary>
        /// Typed access to all Leaderboards fields
        /// </summary>
        public static class Leaderboards
        {
            /// <summary>
            /// These stay unassigned until HandleInitialised's callbacks fill them, and only
            /// requests that succeed assign a field.
            /// </summary>
            public static LeaderboardData Feet_Traveled;
            public static LeaderboardData Friends;
            public static LeaderboardData Solo;

            /// <summary>
            /// The keys are the board names passed to LeaderboardData.Get, including the space in
            /// "Feet Traveled", not the field names.
            /// </summary>
            public static System.Collections.Generic.Dictionary<string, LeaderboardData> GetMap()
            {
                var map = new System.Collections.Generic.Dictionary<string, LeaderboardData>();
                map.Add("Feet Traveled", Feet_Traveled);
                map.Add("Friends", Friends);
                map.Add("Solo", Solo);
                return map;
            }
        }
        #endregion
    }
}
