/*
 * Integration tests that run a networked match from start to end through MatchFixture: a host plus
 * in-process clients, Mornfall loaded by the network scene manager, readiness sent as server RPCs,
 * and frames advanced with Engine. Each test runs a sequence of joins, leaves, damage, input or
 * votes, then checks the state of the singletons (GameFlowManager.I, SessionTimerService.I,
 * PlayerGameDataManager.I, UIManager.I, UIEscapeMenu.I). Most tests end by asserting
 * Engine.Exceptions is empty, so an error raised during any stepped frame fails the test. Static
 * events are read through local counters that the test subscribes itself.
 */
using System.Linq;
using GameHost;
using KinematicCharacterController;
using TorreTo;
using Unity.Cinemachine;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
    public class MatchTests : SceneTest
    {
        /// <summary>
        /// With one client, the host's own ready report on load covers everyone. With three
        /// clients, the start waits for the two remote reports.
        /// </summary>
        [Theory]
        [InlineData(1, true)]
        [InlineData(3, false)]
        public void GameplayStartsOnceEveryClientIsReadyAndAllPlayersRegisterTheirHeroes(int clients, bool single)
        {
            MatchFixture.Host(clients);
            MatchFixture.LoadMornfall();
            Assert.Equal(single, GameFlowManager.I.GameplayStarted);
            // The Probe is spawned after the load. In the single-player case, Started is already 1
            // right after Spawn, so a late spawner still gets OnMatchStarted.
            Probe probe = new GameObject("Probe", typeof(NetworkObject)).AddComponent<Probe>();
            probe.GetComponent<NetworkObject>().Spawn();
            Assert.Equal(single ? 1 : 0, probe.Started);

            MatchFixture.ReportClientsReady();
            Assert.True(GameFlowManager.I.GameplayStarted);
            Assert.Equal(single, GameFlowManager.I.IsSinglePlayer);
            Assert.True(SessionTimerService.I.IsRunning);
            Assert.Equal(1, DayNightController.I.DayNumber);

            // RunUntilRegistered steps up to 200 frames and stops early once AllPlayersRegistered
            // is set.
            MatchFixture.RunUntilRegistered();
            Assert.True(GameFlowManager.I.AllPlayersRegistered);
            GameFlowManager flow = GameFlowManager.I;
            // Both network variables are turned off and then on again. The Probe counts staying at
            // (1, 1) show that each hook fires once per object, whatever the variables do later.
            flow.GameplayStartedNV.Value = flow.AllPlayersRegisteredNV.Value = false;
            flow.GameplayStartedNV.Value = flow.AllPlayersRegisteredNV.Value = true;
            Assert.Equal((1, 1), (probe.Started, probe.Registered));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AClientLeavingBeforeItIsReadyLetsTheReadyOnesStart()
        {
            // Client ids here are 0 (host), 1 and 2.
            NetworkManager nm = MatchFixture.Host(clients: 3);
            MatchFixture.LoadMornfall();
            // Only client 1 reports ready, and client 2 is still pending, so the start keeps
            // waiting.
            nm.ReceiveServerRpc(1, GameFlowManager.I, "NotifyClientReadyServerRpc");
            Assert.False(GameFlowManager.I.GameplayStarted);

            // Client 2 never reported. Once it leaves, every remaining client is ready, and
            // gameplay starts within the next frame.
            nm.DisconnectClient(2);
            Engine.Step();
            Assert.True(GameFlowManager.I.GameplayStarted);
            MatchFixture.RunUntilRegistered();
            Assert.True(GameFlowManager.I.AllPlayersRegistered);
            Assert.Empty(Engine.Exceptions);
        }

        /// <summary>
        /// Counts how often each MatchNetworkObject hook runs, so tests can check each hook fires
        /// exactly once.
        /// </summary>
        class Probe : MatchNetworkObject
        {
            public int Started, Registered;
            protected override void OnMatchStarted() => Started++;
            protected override void OnAllPlayersRegistered() => Registered++;
        }

        [Fact]
        public void EveryClientGetsItsOwnHeroAtItsTeamPointAndLosesItOnDisconnect()
        {
            // A third client connects after the match has started. The five frames give its hero
            // time to spawn before the hero list is read again.
            var heroes = MatchFixture.StartMatch(clients: 2);
            NetworkManager nm = NetworkManager.Singleton;
            nm.ConnectClient();
            Engine.RunFrames(5);
            heroes = MatchFixture.Heroes();

            Assert.Equal(new ulong[] { 0, 1, 2 }, heroes.Select(h => h.OwnerClientId));
            // Teams follow join order. The late client is placed exactly at Player3's respawn
            // point.
            Assert.Equal(new[] { PlayerTeam.Player1, PlayerTeam.Player2, PlayerTeam.Player3 }, heroes.Select(h => h.Team));
            Assert.Equal(PlayerGameDataManager.I.GetPlayerRespawnPoint(PlayerTeam.Player3).position, heroes[2].transform.position);
            Assert.True(heroes.All(h => h.GetComponent<HeroVisualHandler>().HasVisual));

            nm.DisconnectClient(1);
            Engine.Step();
            Assert.Null(PlayerGameDataManager.I.GetTeamHeroUnit(PlayerTeam.Player2));
            // Comparing with == null uses Unity's overloaded equality, which is true for a
            // destroyed object. This shows the leaving client's hero was destroyed, not just
            // unregistered.
            Assert.True(heroes[1] == null);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AClientJoiningAfterAnotherLeftTakesTheFreeTeam()
        {
            MatchFixture.StartMatch(clients: 3);
            NetworkManager nm = NetworkManager.Singleton;
            // Client 1 held Player2. The new client gets id 3, and Heroes() orders by owner id (0,
            // 2, 3), giving Player1, Player3, Player2: the newcomer takes the freed Player2 rather
            // than a fourth team.
            nm.DisconnectClient(1);
            nm.ConnectClient();
            Engine.RunFrames(5);

            Assert.Equal(new[] { PlayerTeam.Player1, PlayerTeam.Player3, PlayerTeam.Player2 }, MatchFixture.Heroes().Select(h => h.Team));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AHeroWithoutAVisualIsRegisteredAfterTenSeconds()
        {
            // Removing the faction's hero visual prefab forces the fallback path, where
            // registration waits for a timeout instead of for the visual.
            GameAssets.Current.Faction.SetField("heroVisualPrefab", null);
            MatchFixture.Host();
            MatchFixture.LoadMornfall();

            // At about 50 frames per second (3050 frames come to roughly 61 s in the clock test),
            // 480 frames is about 9.6 s, still short of ten seconds. The 40 more frames reach
            // about 10.4 s.
            Engine.RunFrames(480);
            Assert.Null(PlayerGameDataManager.I.GetTeamHeroUnit(PlayerTeam.Player1));
            Engine.RunFrames(40);
            Assert.NotNull(PlayerGameDataManager.I.GetTeamHeroUnit(PlayerTeam.Player1));
            Assert.True(GameFlowManager.I.AllPlayersRegistered);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void OnlyTheOwnersHeroGetsControlsAndTheCamera()
        {
            // heroes[0] belongs to client 0, the host, whose view this test process runs. Only
            // that hero should have enabled movement, interaction and squad command, and the
            // camera follow.
            var heroes = MatchFixture.StartMatch(clients: 2);

            Unit mine = heroes[0], theirs = heroes[1];
            Assert.True(mine.GetComponent<KinematicPlayer>().enabled && mine.GetComponent<KinematicCharacterMotor>().enabled);
            Assert.True(mine.PlayerInteract.enabled && mine.GetComponent<PlayerSquadCommander>().enabled);
            Assert.False(theirs.GetComponent<KinematicPlayer>().enabled || theirs.GetComponent<KinematicCharacterMotor>().enabled);
            Assert.False(theirs.PlayerInteract.enabled || theirs.GetComponent<PlayerSquadCommander>().enabled);
            Assert.Same(mine.transform, Object.FindAnyObjectByType<CinemachineCamera>().Follow);
            Assert.Same(mine.ViewModule.GetComponent<Animator>(), mine.GetComponent<OwnerNetworkAnimator>().Animator);
        }

        [Fact]
        public void TheSessionClockCountsSecondsAndMinutesFromTheMatchStart()
        {
            // The counters are local and are fed by static events. The handlers are removed in the
            // finally block, so a failing assertion does not leave them attached.
            int minutes = 0, seconds = 0;
            System.Action<int> onMinute = m => minutes = m;
            System.Action<float> onSecond = s => seconds++;
            SessionTimerService.OnMinuteElapsed += onMinute;
            QuestEventBus.OnSessionTimeElapsed += onSecond;
            try
            {
                MatchFixture.StartMatch();
                SessionTimerService clock = SessionTimerService.I;
                // 3050 frames at 50 per second is about 61 s. This lands after the first whole
                // minute but before the second, so the minute event fires once with the value 1,
                // and the per-second event fires 60 to 62 times.
                Engine.RunFrames(3050);

                Assert.InRange(clock.ElapsedTime, 60f, 62f);
                Assert.Equal(1, minutes);
                Assert.InRange(seconds, 60, 62);

                // A stopped clock must not advance across 100 frames.
                clock.StopTimer();
                float stopped = clock.ElapsedTime;
                Engine.RunFrames(100);
                Assert.Equal(stopped, clock.ElapsedTime);

                // RestartTimer counts from zero again: 50 frames later the clock reads about 1 s,
                // not 61 s plus one.
                clock.RestartTimer();
                Engine.RunFrames(50);
                Assert.InRange(clock.ElapsedTime, 0.9f, 1.1f);
            }
            finally
            {
                SessionTimerService.OnMinuteElapsed -= onMinute;
                QuestEventBus.OnSessionTimeElapsed -= onSecond;
            }
        }
    

        /// <summary>
        /// The four routes to a match end. Only the torch routes are victories.
        /// </summary>
        public enum Ending { KeepDestroyed, AllHeroesDead, TorchInDemo, TorchOnLastStage }

        [Theory]
        [InlineData(Ending.KeepDestroyed, false)]
        [InlineData(Ending.AllHeroesDead, false)]
        [InlineData(Ending.TorchInDemo, true)]
        [InlineData(Ending.TorchOnLastStage, true)]
        public void TheMatchEndsForEveryoneWithVictoryOrDefeat(Ending ending, bool victory)
        {
            var heroes = MatchFixture.StartMatch(clients: 2);
            bool? shown = null, mapCleared = null;
            int ended = 0;
            System.Action<bool> onShown = v => shown = v;
            System.Action onEnded = () => ended++;
            GameFlowManager.OnGameOverScreenShown += onShown;
            QuestEventBus.OnSessionEnded += onEnded;
            // The map-cleared flag stays null unless the event is raised. The assertion below
            // expects true on victory and null on defeat.
            QuestEventBus.OnMapCleared += _ => mapCleared = true;

            if (ending == Ending.KeepDestroyed)
            {
                // An ordinary mob copy flagged as a key building stands in for the keep.
                // Destroying it must end the match in defeat.
                GameObject keep = Object.Instantiate(GameAssets.Current.Mob);
                keep.GetComponent<Unit>().SetField("keyBuilding", true);
                keep.GetComponent<NetworkObject>().Spawn();
                keep.GetComponent<Unit>().Damageable.TakeDirectDamage(1e6f, null, true);
            }
            else if (ending == Ending.AllHeroesDead)
            {
                heroes[0].Damageable.TakeDirectDamage(1e6f, null, true);
                // With one hero still alive, no game-over screen has been shown.
                Assert.Null(shown);
                heroes[1].Damageable.TakeDirectDamage(1e6f, null, true);
            }
            else
            {
                // The torch wins either in demo mode, or when the stage count is cut to 1. The
                // boss-defeated event is raised before Player1 interacts with the torch.
                if (ending == Ending.TorchInDemo) GameAssets.Current.DemoConfig.isDemoMode = true;
                else GameStageManager.I.SetField("stageCount", 1);
                BossModule.OnFinalBossDefeated?.Invoke(null);
                Object.FindAnyObjectByType<Svetoch>().OnInteraction(PlayerTeam.Player1);
            }
            GameFlowManager.OnGameOverScreenShown -= onShown;
            QuestEventBus.OnSessionEnded -= onEnded;

            Assert.Equal(victory, shown);
            Assert.Equal(1, ended);
            Assert.Contains(victory ? "event:/UI/MatchVictory" : "event:/UI/MatchDefeat", FMODUnity.RuntimeManager.PlayedOneShots);
            Assert.Equal(victory ? true : null, mapCleared);
            // On every route: game over is executed once, time is frozen, the session timer stops,
            // and the screen shows the Victory panel only for a win.
            Assert.True(GameFlowManager.I.GameOverExecuted);
            Assert.Equal(0f, Time.timeScale);
            Assert.False(SessionTimerService.I.IsRunning);
            UIGameOverScreen screen = UIManager.I.gameOverScreen;
            Assert.True(screen.gameObject.activeSelf);
            Assert.Equal(victory, screen.transform.Find("MainPanel/Victory").gameObject.activeSelf);
            Assert.Empty(Engine.Exceptions);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(2, false)]
        public void EscapePausesOnlyASinglePlayerMatchAndTheMenuLeadsToTheLobby(int clients, bool pauses)
        {
            MatchFixture.StartMatch(clients);
            UIEscapeMenu menu = UIEscapeMenu.I;

            // In a single-player match, Escape pauses: time scale drops to 0 and the session timer
            // stops. With two clients, both keep running.
            Keyboard.current.Press(Key.Escape);
            Engine.Step();
            Assert.True(menu.IsOpen);
            Assert.Equal(pauses ? 0f : 1f, Time.timeScale);
            Assert.NotEqual(pauses, SessionTimerService.I.IsRunning);

            // The key is released and frames run, so the next Press is a new key-down.
            Keyboard.current.Release(Key.Escape);
            Engine.RunFrames(10);
            menu.transform.Find("MainPanel/Settings").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.True(menu.transform.Find("SettingsPanel").gameObject.activeSelf);

            // With the settings panel open, one Escape closes the whole menu and restores time and
            // the timer.
            Keyboard.current.Press(Key.Escape);
            Engine.Step();
            Assert.False(menu.IsOpen);
            Assert.Equal(1f, Time.timeScale);
            Assert.True(SessionTimerService.I.IsRunning);

            menu.ToMainMenu();
            Engine.RunFrames(3);
            Assert.Equal(Scenes.Lobby, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            // After ToMainMenu the active scene is Lobby, and the network manager is a host again.
            Assert.True(NetworkManager.Singleton.IsHost); // the match session ended; the Lobby's QuickStartLobby hosts anew (solo)
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void WhenAllPlayersVoteForARematchTheMapReloads()
        {
            var heroes = MatchFixture.StartMatch(clients: 2);
            var generator = InteractableObjects.InteractableObjectsGenerator.I;
            // A chest is spawned at a known point, z = -30, so it can be picked out among any
            // other chests. The later check shows the rematch despawns it.
            Transform point = new GameObject("ChestPoint").transform;
            point.position = new Vector3(0f, 0f, -30f);
            generator.SetField("prefabs", new System.Collections.Generic.List<GameObject> { GameAssets.Current.BuffChest })
                .SetField("spawnPoints", new System.Collections.Generic.List<Transform> { point }).RegenerateObjects();
            NetworkObject chest = Object.FindObjectsByType<BuffChest>(FindObjectsSortMode.None).Single(c => c.transform.position.z == -30f).GetComponent<NetworkObject>();
            // Killing every hero brings up the game-over screen, which holds the rematch vote
            // widget.
            heroes.ForEach(h => h.Damageable.TakeDirectDamage(1e6f, null, true));
            Transform widget = UIManager.I.gameOverScreen.transform.Find("MainPanel/RepeatMatchVote");
            GameFlowManager oldFlow = GameFlowManager.I;

            // The host votes through the button, and the widget shows votes out of connected
            // players: 1/2.
            widget.Find("RepeatMatchButton").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.Equal("1/2", widget.Find("Votes").GetComponent<TMPro.TMP_Text>().text);

            // oldFlow is kept because GameFlowManager.I is replaced by the reload. Client 1's vote
            // completes the count, and the widget switches to "Starting…" at once.
            NetworkManager.Singleton.ReceiveServerRpc(1, oldFlow, "VoteRematchServerRpc");
            Assert.Equal("Starting…", widget.Find("Votes").GetComponent<TMPro.TMP_Text>().text);
            Assert.False(chest.IsSpawned);
            Engine.RunFrames(3);
            Assert.Equal(1f, Time.timeScale);
            Assert.NotSame(oldFlow, GameFlowManager.I);

            // The reloaded match goes through the same readiness and registration as a fresh
            // start. Both heroes come back alive, and game over is cleared.
            MatchFixture.ReportClientsReady();
            MatchFixture.RunUntilRegistered();
            Assert.True(GameFlowManager.I.AllPlayersRegistered);
            Assert.False(GameFlowManager.I.GameOverExecuted);
            Assert.Equal(2, MatchFixture.Heroes().Count(h => !h.IsDead));

            // Quit both requests the engine to quit and stops the network session.
            UIEscapeMenu.I.transform.Find("MainPanel/Quit").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.True(Engine.QuitRequested);
            Assert.False(NetworkManager.Singleton.IsListening);
            Assert.Empty(Engine.Exceptions);
        }
    

        [Fact]
        public void APlayerLeavingDuringTheVoteLowersTheVotesNeeded()
        {
            var heroes = MatchFixture.StartMatch(clients: 3);
            heroes.ForEach(h => h.Damageable.TakeDirectDamage(1e6f, null, true));
            int voted = 0, required = 0;
            System.Action<int, int> onVote = (v, r) => { voted = v; required = r; };
            GameFlowManager.OnRematchVoteChanged += onVote;
            GameFlowManager flow = GameFlowManager.I;

            // Client 1 votes twice but counts once, giving 1 of 3.
            NetworkManager.Singleton.ReceiveServerRpc(1, flow, "VoteRematchServerRpc");
            NetworkManager.Singleton.ReceiveServerRpc(1, flow, "VoteRematchServerRpc");
            Assert.Equal((1, 3), (voted, required));
            // Client 2 votes, making 2 of 3, and then leaves. Its vote and its requirement are
            // both removed, giving 1 of 2, so no reload follows and the flow object is unchanged.
            NetworkManager.Singleton.ReceiveServerRpc(2, flow, "VoteRematchServerRpc");
            NetworkManager.Singleton.DisconnectClient(2);
            GameFlowManager.OnRematchVoteChanged -= onVote;
            Assert.Equal((1, 2), (voted, required));
            Engine.Step();
            Assert.Same(flow, GameFlowManager.I);
        }
    }
}
