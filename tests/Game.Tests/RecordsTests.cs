/*
 * Checks per-match statistics, leaderboard upload and display, demo-mode boss counting, the
 * terrain capture and the cheat and debug panels, each test starting from SceneTest's fresh
 * engine. Hit credits damage to the hero under the source name Sword, SpawnMob puts a networked
 * mob into play, and KillAMobThenLose plays a one-player match through to game over so the
 * end-of-run code runs. Counts are read from PlayerStatisticsManager and compared with what the
 * panels and leaderboard entries show. The KillsChanged handler and Application.dataPath are
 * restored in finally blocks.
 */
using System.Linq;
using GameHost;
using Heathen.SteamworksIntegration;
using Heathen.SteamworksIntegration.StandIn;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
    public class RecordsTests : SceneTest
    {
        // A hit from the hero's weapon.
        internal sealed class Hit : IDamageSource
        {
            public Unit SourceUnit { get; set; }
            public string SourceName => "Sword";
            public PlayerTeam Team => SourceUnit.Team;
            public void PlayAttackSound() { }
            public void PlayHitSound(Vector3? position = null) { }
        }

        /// <summary>
        /// Spawns the prefab's NetworkObject so the mob is live on the host before anything damages
        /// it.
        /// </summary>
        internal static Unit SpawnMob()
        {
            GameObject go = Object.Instantiate(GameAssets.Current.Mob);
            go.GetComponent<NetworkObject>().Spawn();
            return go.GetComponent<Unit>();
        }

        /// <summary>
        /// Searches inactive objects too and returns the first one with the name; First throws if
        /// none has it.
        /// </summary>
        static T Find<T>(string name) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(c => c.name == name);

        /// <summary>
        /// found is set only if both callbacks run before the return, and stays null when the board
        /// holds no entry for the user, as the Feet Traveled check expects.
        /// </summary>
        static LeaderboardEntry LocalEntry(string board)
        {
            LeaderboardEntry found = null;
            LeaderboardData.Get(board, (b, _) => b.GetUserEntry(8, (e, _) => found = e));
            return found;
        }

        // Single player: the hero kills a mob with its sword, then dies and the match ends.
        static Unit KillAMobThenLose()
        {
            Unit hero = MatchFixture.StartMatch(clients: 1)[0];
            // 1e6 is far beyond a mob's health, so one Hit from the hero kills it and counts one
            // kill with Sword damage.
            SpawnMob().Damageable.TakeDamage(1e6f, new Hit { SourceUnit = hero });
            // Lethal direct damage to the only hero ends the match; the step lets game over run.
            hero.Damageable.TakeDirectDamage(1e6f, null, true);
            Engine.Step();
            return hero;
        }

        [Fact]
        public void KillsAndDamageAreCountedAndTheScoreIsUploadedAtGameOver()
        {
            // Keeps the last kill count that KillsChanged reported; the finally removes the
            // handler even if the match throws.
            int reported = 0;
            System.Action<PlayerTeam, int, int> onKills = (team, kills, _) => reported = kills;
            PlayerStatisticsManager.KillsChanged += onKills;
            try { KillAMobThenLose(); }
            finally { PlayerStatisticsManager.KillsChanged -= onKills; }

            PlayerStatisticsManager stats = PlayerStatisticsManager.I;
            Assert.Equal((1, 1), (stats.GetKills(PlayerTeam.Player1), reported));
            Assert.True(stats.GetDamageBySource(PlayerTeam.Player1, "Sword") > 0f);
            Assert.True(GameFlowManager.I.GameOverExecuted);
            // Game over uploads the single kill as the score to Solo and Friends, and uploads
            // nothing to Feet Traveled.
            Assert.Equal(1, LocalEntry("Solo").Score);
            Assert.Equal(1, LocalEntry("Friends").Score);
            Assert.Null(LocalEntry("Feet Traveled"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheEndOfRunPanelShowsHeroKillsAndDamagePerSource()
        {
            KillAMobThenLose();

            // The end-of-run panel names the hero, shows its kill count and has one row per damage
            // source, here Sword with its DPS shown.
            Transform panel = Object.FindAnyObjectByType<GameStatsPanel>().transform;
            Assert.Equal("Knight", panel.Find("HeroName").GetComponent<TMP_Text>().text);
            Assert.Equal("1", panel.Find("Kills").GetComponent<TMP_Text>().text);
            Transform row = panel.Find("Rows").GetChild(0);
            Assert.Equal("Sword", row.Find("Name").GetComponent<TMP_Text>().text);
            Assert.True(row.Find("Dps").gameObject.activeSelf);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void CountsBeforeTheMatchAreResetAtItsStartAndAClientsReportedKillsAndDamageCount()
        {
            // Two clients. Stats added after the map loads but before the clients register must be
            // cleared when the match starts.
            NetworkManager nm = MatchFixture.Host(clients: 2);
            MatchFixture.LoadMornfall();
            PlayerStatisticsManager stats = PlayerStatisticsManager.I;
            stats.AddKill(PlayerTeam.Player1, 3);
            stats.AddDamage(PlayerTeam.Player1, "Sword", 50f);
            Assert.Equal(3, stats.GetKills(PlayerTeam.Player1));
            // ReportClientsReady and RunUntilRegistered start the match, which zeroes both the
            // kills and the damage added above.
            MatchFixture.ReportClientsReady();
            MatchFixture.RunUntilRegistered();
            Assert.Equal((0, 0f), (stats.GetKills(PlayerTeam.Player1), stats.GetDamageBySource(PlayerTeam.Player1, "Sword")));

            // Takes the first connected id that isn't the server's as the sender of the RPCs.
            ulong client = nm.ConnectedClientsIds.First(id => id != NetworkManager.ServerClientId);
            // The RPCs arrive as if that client sent them. The source name travels as a
            // FixedString128Bytes, and both counts land on Player2.
            nm.ReceiveServerRpc(client, stats, "AddKillServerRpc", PlayerTeam.Player2, 2);
            nm.ReceiveServerRpc(client, stats, "AddDamageServerRpc", PlayerTeam.Player2, new Unity.Collections.FixedString128Bytes("Bow"), 12f);
            Assert.Equal((2, 12f), (stats.GetKills(PlayerTeam.Player2), stats.GetDamageBySource(PlayerTeam.Player2, "Bow")));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void PresetLevelsAreCountedPerKindAndTheEndOfRunPanelShowsThemWithLevelAndTime()
        {
            Unit hero = MatchFixture.StartMatch(clients: 1)[0];
            // Each preset is applied twice, giving two passive levels for Buff_Armor and two item
            // levels for Item_Rare; the sword stays at its starting level 1.
            foreach (string preset in new[] { "Buff_Armor", "Buff_Armor", "Item_Rare", "Item_Rare" })
                TeamUnitBuffPresetService.I.ApplyPresetForTeamServerRpc(hero.Team, preset, TeamUnitBuffPreset.Rarity.Common, "");
            // 500 frames at the 0.02 s step also used in the settings scroll check make 10 s of
            // play, shown as 00:10.
            Engine.RunFrames(500);
            hero.Damageable.TakeDirectDamage(1e6f, null, true);
            Engine.Step();

            PlayerStatisticsManager stats = PlayerStatisticsManager.I;
            Assert.Equal((2, 2, 1), (stats.GetPassiveLevel(hero.Team, "Buff_Armor"), stats.GetItemLevel(hero.Team, "Item_Rare"), stats.GetWeaponLevel(hero.Team, WeaponType.Sword)));
            Transform panel = Object.FindAnyObjectByType<GameStatsPanel>().transform;
            Assert.Equal(("1", "00:10"), (panel.Find("Level").GetComponent<TMP_Text>().text, panel.Find("Time").GetComponent<TMP_Text>().text));
            // The passive and weapon slots show their level counts, and the first item row shows
            // Item_Rare's quantity as x2.
            Assert.Equal("2", panel.Find("buffPassive1/Count").GetComponent<TMP_Text>().text);
            Assert.Equal("1", panel.Find("buffWeapon1/Count").GetComponent<TMP_Text>().text);
            Assert.Equal("x2", panel.Find("Items").GetChild(0).Find("Quantity").GetComponent<TMP_Text>().text);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheLobbyLeaderboardShowsTheTopTenAndTheLocalRank()
        {
            // Seeds scores: two on Solo, with the local user at 40 below a 90, and one on Feet
            // Traveled.
            SteamStandIn.UploadScore("Solo", SteamStandIn.User(7, "Ann"), 90);
            SteamStandIn.UploadScore("Solo", SteamStandIn.LocalUser, 40);
            SteamStandIn.UploadScore("Feet Traveled", SteamStandIn.User(8, "Bob"), 12);

            Load(Scenes.Lobby);
            // 60 frames give the lobby boards time to fetch and fill in.
            Engine.RunFrames(60);

            // Solo lists both scores, and the local row shows rank 2 with 40, behind the 90.
            Assert.Equal(2, Find<Transform>("Solo").Find("Entries").childCount);
            Assert.Equal(1, Find<Transform>("Duo").Find("Entries").childCount);
            Transform local = Find<Transform>("LocalUserScore");
            Assert.Equal(("2", "40"), (local.Find("Rank").GetComponent<TMP_Text>().text, local.Find("Score").GetComponent<TMP_Text>().text));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void InDemoModeBossKillsAreCountedAndKeptAndFullVersionObjectsHidden()
        {
            // Demo mode comes from the asset config and the saved count from PlayerPrefs; both are
            // set before the lobby loads so they are read at start.
            GameAssets.Current.DemoConfig.isDemoMode = true;
            PlayerPrefs.SetInt("Demo_BossKillCount", 1);
            Load(Scenes.Lobby);
            Assert.True(ConfigManager.I.IsInDemoMode);
            Assert.False(Find<Transform>("FullVersionOnly").gameObject.activeSelf);
            Assert.True(Find<Transform>("DemoOnly").gameObject.activeSelf);
            int count = 0, goal = 0;
            // Keeps the last (count, goal) pair the tracker reports.
            DemoBossKillTracker.I.OnCountChanged += (c, g) => (count, goal) = (c, g);

            // Only the boss kill counts: the saved 1 becomes 2 of a goal of 3, and the non-boss
            // kill changes nothing.
            QuestEventBus.RaiseMobKilled("Boss_Troll", true, "knight", null, 90f);
            QuestEventBus.RaiseMobKilled("Mob_Wolf", false, "knight", null);

            Assert.Equal((2, 3), (count, goal));
            Assert.Equal(2, PlayerPrefs.GetInt("Demo_BossKillCount"));
            // ResetCount writes 0 back to PlayerPrefs as well.
            DemoBossKillTracker.I.ResetCount();
            Assert.Equal(0, PlayerPrefs.GetInt("Demo_BossKillCount"));
        }
    
        [Fact]
        public void ACaptureSavesTheTerrainCamerasRenderAsAPng()
        {
            MatchFixture.StartMatch(clients: 1);
            // dataPath points into this test's temp folder so the Screenshots folder is created
            // there; the finally restores it.
            string data = Application.dataPath;
            Application.dataPath = System.IO.Path.Combine(Application.persistentDataPath, "Data");
            try
            {
                Object.FindAnyObjectByType<TerrainSnapshotCamera>().Capture();
                Engine.RunFrames(2);
                // Single requires exactly one capture file after the two frames.
                string png = System.IO.Directory.GetFiles(System.IO.Path.Combine(Application.dataPath, "Screenshots")).Single();
                Assert.StartsWith("terrain_snapshot_", System.IO.Path.GetFileName(png));
                // These four bytes open the PNG file signature.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, System.IO.File.ReadAllBytes(png).Take(4));
            }
            finally { Application.dataPath = data; }
        }

        [Fact]
        public void TheCheatsPanelHeldOpenWithBackquoteKillsTheMobsGivesGoldExperienceAndDropsItems()
        {
            Unit hero = MatchFixture.StartMatch(clients: 1)[0];
            // Baselines are taken before the cheats so the asserts can check the differences.
            float gold = PlayerCoinCounter.I.GetCoins(hero.Team);
            Unit mob = Object.Instantiate(GameHost.GameAssets.Current.Mob, hero.transform.position + new Vector3(0f, 0f, 30f), Quaternion.identity).GetComponent<Unit>();
            mob.NetworkObject.Spawn();
            GameObject spawner = hero.GetComponentInChildren<PlayerSurvivalSpawner>(true).gameObject;
            bool spawning = spawner.activeSelf;

            // Backquote stays held for the rest of the test, which keeps the cheats panel open
            // while its buttons are clicked by label.
            Keyboard.current.Press(Key.Backquote);
            int towers = hero.TowerBuilderModule.CurrentTowerReserve;
            foreach (string button in new[] { "Leg x30", "Feather x99", "10 Reroll/Skip/Ban", "Toggle spawn", "Coin", "Mob", "10 towers" }) GUILayout.Click(button);
            // Kill all must kill the mob placed 30 ahead, yet a live unit from the Mob button is
            // still asserted below.
            GUILayout.Click("Kill all");
            GUILayout.Click("1000 Gold");
            GUILayout.Click("1000 Exp");
            GUILayout.Click("BuilderUpgrade");
            Engine.Step();

            Assert.Equal(gold + 1000f, PlayerCoinCounter.I.GetCoins(hero.Team));
            Assert.Equal(towers + 10, hero.TowerBuilderModule.CurrentTowerReserve);
            Assert.Equal(17, PlayerGameDataManager.I.GetPlayerLevel(hero.Team)); // 7+14+…+112 = 952 of 1000
            Assert.Equal((30, 99), (PlayerStatisticsManager.I.GetItemLevel(hero.Team, "LegOfMonster"), PlayerStatisticsManager.I.GetItemLevel(hero.Team, "Phoenix feather")));
            // Toggle spawn flips the survival spawner's active state, whatever it started as.
            Assert.NotEqual(spawning, spawner.activeSelf);
            Assert.Contains(Object.FindObjectsByType<Coin>(FindObjectsSortMode.None), c => Vector3.Distance(c.transform.position, hero.transform.position) < 15f);
            Assert.Contains(UnitManager.I.ActiveUnits, u => u != mob && !u.isPlayerCharacter && !u.IsDead);
            // The GUI blocker stays active while the panel is held open.
            Assert.True(Object.FindAnyObjectByType<CheatsManager>().GuiBlockerGo.activeSelf);
            Assert.True(mob.IsDead);
            Assert.Contains(Object.FindObjectsByType<CollectableItemBuilderUpgrade>(FindObjectsSortMode.None), c => Vector3.Distance(c.transform.position, hero.transform.position) < 11f);
            Engine.RunFrames(40); // the level-up choice opens: the bonus rerolls show its reroll button
            Assert.True(UIManager.I.randBuffSelectionPanel.transform.Find("Reroll").gameObject.activeSelf);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ADebugPresetButtonAppliesItsPresetToTheLocalTeamAtCommon()
        {
            MatchFixture.StartMatch(clients: 1);
            GameObject panel = Find<Transform>("DebugModifierPanel").gameObject;
            // The panel is found even though it is inactive, then activated so its buttons can be
            // pressed.
            panel.SetActive(true);

            // Pressing the Buff_Armor button must add Buff_Armor at Common as the team's latest
            // selected buff.
            panel.GetComponentsInChildren<UIDebugModifierButton>().First(b => b.GetComponentInChildren<TMP_Text>().text == "Buff_Armor")
                .GetComponent<UnityEngine.UI.Button>().onClick.Invoke();

            TeamUnitBuffPresetService.SelectedBuffSnapshotEntry applied = TeamUnitBuffPresetService.I.GetTeamSelectedBuffsSnapshot(PlayerTeam.Player1).Last();
            Assert.Equal(("Buff_Armor", TeamUnitBuffPreset.Rarity.Common), (applied.preset.SystemId, applied.rarity));
            Assert.Empty(Engine.Exceptions);
        }
    }
}
