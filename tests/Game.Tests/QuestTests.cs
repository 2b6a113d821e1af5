/*
 * Drives the quest system through its static event bus and the lobby quest screen, then checks
 * completions, stored progress, rewards and what the screen shows. PlayRun raises one fixed
 * sequence of match events, and several tests reuse it. Each test starts a scene first so the
 * quest services and repository exist, then raises events and reads the results back through
 * QuestProgressRepository, QuestService and the reward services. Progress comes in two kinds:
 * persistent counts that outlive session end and restarts, and run counts that RaiseSessionEnded
 * or ResetAllSession clear.
 */
using System.IO;
using System.Linq;
using GameHost;
using Heathen.SteamworksIntegration.StandIn;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class QuestTests : MetaTest
    {
        /// <summary>
        /// Looks a quest up by id in the current asset database; most progress calls below take the
        /// definition rather than the id.
        /// </summary>
        private static QuestDefinition Quest(string id) => GameAssets.Current.QuestDatabase.GetById(id);

        private static bool Completed(string id) => QuestProgressRepository.IsCompleted(Quest(id));

        /// <summary>A run of the match on the quest bus: kills with the Ashbringer's crossbow, a level-up, the timed Lich, the map clear.</summary>
        private static void PlayRun()
        {
            // Three crossbow kills of ghouls as ember in one batch, so the kill, ghoul, crossbow
            // and hero-kill counts all move together.
            for (int i = 0; i < 3; i++) QuestEventBus.RaiseMobKilled("Ghoul", false, "ember", WeaponType.Crossbow);
            QuestEventBus.RaiseHeroLevelReached("ember", 5);
            // The clock reaches 50 s before the Lich dies. Its kill, with spawn time 10, is then
            // 40 s after the spawn and counts for q_lich_timed.
            QuestEventBus.RaiseSessionTimeElapsed(50f);
            QuestEventBus.RaiseMobKilled("Lich", true, "ember", null, 10f);
            QuestEventBus.RaiseBellRung(); QuestEventBus.RaiseFoxUsed(); QuestEventBus.RaiseLairCleared(); QuestEventBus.RaiseBagCollected();
            // The session clock then moves on to 125 s, and the survive quest is asserted complete
            // with it.
            QuestEventBus.RaiseSessionTimeElapsed(125f);
            QuestEventBus.RaiseMapCleared("Mornfall");
        }

        [Fact]
        public void MatchEventsCompleteTheMatchingQuestsAndRunProgressResetsAtSessionEnd()
        {
            Start(Scenes.Mornfall);
            var completed = new System.Collections.Generic.List<string>();
            // Collects ids in completion order; the assert sorts them, so the order of events
            // inside PlayRun doesn't matter.
            QuestService.I.OnQuestCompleted += q => completed.Add(q.questId);
            PlayRun();

            // Thirteen ids, sorted to match the OrderBy; a quest reported twice would show up
            // twice and break the match.
            Assert.Equal(new[] { "q_bells", "q_complete_quests", "q_crossbow_kills", "q_foxes", "q_ghouls", "q_hero_kills", "q_hero_level",
                "q_kill_mobs", "q_lairs", "q_lich", "q_lich_timed", "q_map_clear", "q_survive" }, completed.OrderBy(id => id));
            // q_kill_mobs_more counts all four kills, the three ghouls and the Lich, while q_bags
            // counts the single bag.
            Assert.Equal((4, 1), (QuestProgressRepository.GetProgress(Quest("q_kill_mobs_more")), QuestProgressRepository.GetProgress(Quest("q_bags"))));
            // Session end clears run progress only: the bag count drops to 0, while the kill count
            // and the completion flags stay.
            QuestEventBus.RaiseSessionEnded();
            Assert.Equal((4, 0), (QuestProgressRepository.GetProgress(Quest("q_kill_mobs_more")), QuestProgressRepository.GetProgress(Quest("q_bags"))));
            Assert.True(Completed("q_crossbow_kills") && Completed("q_survive"));
        }

        /// <summary>
        /// The clock is raised to killedAt before the kill, and spawnedAt goes with the kill. 70 −
        /// 10 = 60 s passes and 71 − 10 = 61 s fails, so the limit is 60 s inclusive. A negative
        /// spawn time isn't counted, and a timed kill of any other boss isn't counted either.
        /// </summary>
        [Theory]
        [InlineData("Lich", 10f, 70f, true)]
        [InlineData("Lich", 10f, 71f, false)]
        [InlineData("Lich", -1f, 20f, false)]
        [InlineData("Ghoul", 10f, 20f, false)]
        public void TimedBossQuestCountsOnlyItsBossKilledWithinTheLimitOfItsSpawn(string boss, float spawnedAt, float killedAt, bool done)
        {
            Start(Scenes.Mornfall);
            // Sets the session time that the following kill is measured against.
            QuestEventBus.RaiseSessionTimeElapsed(killedAt);
            QuestEventBus.RaiseMobKilled(boss, true, "ember", null, spawnedAt);
            Assert.Equal(done, Completed("q_lich_timed"));
        }

        [Fact]
        public void ProgressStoreKeepsPersistentAndRunProgressEncryptedAcrossRestarts()
        {
            Start(Scenes.Mornfall);
            // Adds 25 to a quest whose stored progress is later read back as 10, so the stored
            // value doesn't go above that.
            QuestProgressRepository.AddProgress(Quest("q_kill_mobs_more"), 25);
            QuestProgressRepository.SetProgress(Quest("q_bags"), 1);
            QuestProgressRepository.SetProgress(Quest("q_survive"), 200);
            QuestProgressRepository.MarkCompleted(Quest("q_survive"));
            QuestProgressRepository.MarkRewarded(Quest("q_survive"));
            // The save file must not contain the quest id as readable text.
            Assert.DoesNotContain("q_bags", File.ReadAllText(SavePath("quests.dat")));

            // A second Start stands for a restart; the values asserted next, run progress
            // included, must survive it.
            Start(Scenes.Lobby);
            Assert.Equal((10, 1, 200), (QuestProgressRepository.GetProgress(Quest("q_kill_mobs_more")),
                QuestProgressRepository.GetProgress(Quest("q_bags")), QuestProgressRepository.GetProgress(Quest("q_survive"))));
            // The adapter answers the same completed and rewarded flags, looked up by id.
            Assert.True(QuestProgressReaderAdapter.Instance.IsCompleted("q_survive") && QuestProgressReaderAdapter.Instance.IsRewarded("q_survive"));
            // ResetAllSession zeroes run progress such as q_bags but keeps persistent progress
            // such as q_survive at 200.
            QuestProgressRepository.ResetAllSession();
            Assert.Equal((0, 200), (QuestProgressRepository.GetProgress(Quest("q_bags")), QuestProgressRepository.GetProgress(Quest("q_survive"))));
            // DevResetAll wipes progress and flags alike; the next start confirms that nothing
            // comes back.
            QuestProgressRepository.DevResetAll();

            Start(Scenes.Lobby);
            Assert.False(QuestProgressRepository.IsCompletedById("q_survive") || QuestProgressRepository.IsRewardedById("q_survive"));
            Assert.Equal(0, QuestProgressRepository.GetProgress(Quest("q_kill_mobs_more")));
        }

        [Fact]
        public void ClaimButtonsGrantEachRewardOnce()
        {
            Start(Scenes.Mornfall);
            PlayRun();
            QuestEventBus.RaiseSessionEnded();
            Start(Scenes.Lobby);
            // Claims happen in the lobby, after the run's progress was earned in Mornfall and the
            // session ended.
            Click("OpenQuests");

            // Two passes over every category tab: the second pass presses each Claim again, and
            // the totals below must not change, which shows each reward is granted once.
            for (int pass = 0; pass < 2; pass++)
                foreach (QuestCategory category in System.Enum.GetValues(typeof(QuestCategory)))
                {
                    Click("QuestTab" + category);
                    // The order of entries doesn't matter here, because every entry's Claim is
                    // pressed.
                    foreach (UIQuestEntry entry in Object.FindObjectsByType<UIQuestEntry>(FindObjectsSortMode.None))
                        entry.transform.Find("Claim").GetComponent<Button>().onClick.Invoke();
                }

            Assert.Equal(5, ShardService.I.GetUniversalShards());
            Assert.True(LocalUnlockRepository.I.IsAccessible("artifact_amulet"));
            Assert.Equal(2, LocalShardRepository.I.GetContentShardCount("ember_ash"));
            Assert.Equal((2, 70), (ChestXPService.I.Level, ChestXPService.I.XpCurrentInLevel)); // the run's 50 + 30 XP, the quests' 30 + 60 + 100
            Assert.Equal(80 + 110, MetaCurrencyService.I.GetBalance()); // the run's coins and the quests' 
            Assert.True(QuestProgressRepository.IsRewarded(Quest("q_kill_mobs")));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void QuestScreenListsOpenQuestsSortedWithDetailsAndCounters()
        {
            Start(Scenes.Lobby);
            Click("OpenQuests");
            Click("QuestTabGeneral");
            // Before any play only three General quests are listed; q_kill_mobs_more joins them
            // only after the three ghoul kills below.
            Assert.Equal(new[] { "q_kill_mobs", "q_complete_quests", "q_ghouls" }, Listed());
            Start(Scenes.Mornfall);
            for (int i = 0; i < 3; i++) QuestEventBus.RaiseMobKilled("Ghoul", false, "ember", null);
            Start(Scenes.Lobby);
            Click("OpenQuests");
            Click("QuestTabGeneral");
            Engine.Step();

            Assert.Equal(new[] { "q_kill_mobs", "q_complete_quests", "q_ghouls", "q_kill_mobs_more" }, Listed());
            // The details pane shows q_kill_mobs at 3/3, and the General counter reads 0/4 because
            // nothing has been claimed yet.
            Assert.Equal(("Kill 3 monsters", "3/3", "0/4"), (Text("QuestName"), Text("QuestProgress"), Text("QuestsGeneral")));
            Assert.Equal("universal_shards", Named<Transform>("QuestRewards").GetComponentInChildren<UIQuestRewardEntry>().transform.Find("Icon").GetComponent<Image>().sprite.name);

            // Switching tabs away and back rebuilds the list: the claimed q_kill_mobs then sorts
            // last, and both counters gain one claimed quest.
            Click("ClaimQuest");
            Click("QuestTabHeroes");
            Click("QuestTabGeneral");
            Assert.Equal(new[] { "q_complete_quests", "q_ghouls", "q_kill_mobs_more", "q_kill_mobs" }, Listed());
            Assert.Equal(("1/4", "1/15"), (Text("QuestsGeneral"), Text("QuestsAll")));

            Click("QuestTabHeroes");
            Assert.Equal("Defeat 3 foes as Ashbringer", Text("QuestName"));
            // Connecting a gamepad makes the screen focus its first entry, q_hero_kills.
            InputSystem.AddDevice<Gamepad>();
            Engine.Step();
            Assert.Equal("q_hero_kills", EventSystem.current.currentSelectedGameObject.GetComponent<UIQuestEntry>().Quest.questId);
            // Selects q_hero_level by hand. Two frames of the right stick held down must then
            // scroll the list, and the details pane follows the selection.
            EventSystem.current.SetSelectedGameObject(Object.FindObjectsByType<UIQuestEntry>(FindObjectsSortMode.None).First(e => e.Quest.questId == "q_hero_level").gameObject);
            Gamepad.current.rightStick.Set(new Vector2(0f, -1f));
            Engine.RunFrames(2);
            Assert.Equal("Raise Ashbringer to level 5", Text("QuestName"));
            Assert.True(Named<ScrollRect>("QuestList").verticalNormalizedPosition < 1f);
            Assert.Empty(Engine.Exceptions);

            // FindObjectsByType with FindObjectsSortMode.None has no set order, so entries are
            // sorted by sibling index to read the list as it is shown.
            static string[] Listed() => Object.FindObjectsByType<UIQuestEntry>(FindObjectsSortMode.None)
                .OrderBy(e => e.transform.GetSiblingIndex()).Select(e => e.Quest.questId).ToArray();
        }

        [Fact]
        public void PlayRaisesTheWeaponBoostArtifactChestAndShrineEvents()
        {
            // Handlers on the static bus events record each event as a string, so the assert
            // checks which events fire and in what order.
            var raised = new System.Collections.Generic.List<string>();
            System.Action<WeaponLevelArgs> weapon = a => raised.Add($"weapon {a.WeaponType} {a.NewLevel}");
            System.Action<BoostLevelArgs> boost = a => raised.Add($"boost {a.BoostSystemId} {a.NewLevel}");
            System.Action<ArtifactCollectedArgs> artifact = a => raised.Add("artifact");
            System.Action<ChestOpenedArgs> chest = a => raised.Add($"chest {a.MapId}");
            System.Action shrine = () => raised.Add("shrine");
            QuestEventBus.OnWeaponLevelReached += weapon; QuestEventBus.OnBoostLevelReached += boost; QuestEventBus.OnArtifactCollected += artifact;
            QuestEventBus.OnChestOpened += chest; QuestEventBus.OnShrineActivated += shrine;
            // The finally unsubscribes even if play throws, since static events would otherwise
            // carry these handlers into later tests.
            try
            {
                Unit hero = MatchFixture.StartMatch()[0];
                // Invulnerable, so the 420 frames below can't end the match early.
                hero.Damageable.IsInvulnerable = true;
                TeamUnitBuffPresetService.I.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, "WeaponStats_Sword", TeamUnitBuffPreset.Rarity.Common, ""); // the second level of the starting sword
                GoldChestsManager.I.SpawnChestAt(new Vector3(-10f, 0f, 10f), BuffChest.ChestType.Free);
                Engine.Step();
                // Picks the chest spawned above by its z position; Single throws unless exactly
                // one chest matches.
                Object.FindObjectsByType<BuffChest>(FindObjectsSortMode.None).Single(c => c.transform.position.z == 10f)
                    .GetComponent<PlayerInteractable>().Interact(hero.PlayerInteract);
                Engine.RunFrames(300); // the chest opens and its spinner gives an item
                // Moving the hero onto the shrine position and running 120 frames lets the shrine
                // activate.
                hero.GetComponent<FreeLookKinematicController>().Teleport(new Vector3(26f, 0f, 20f)); // the buff shrine
                Engine.RunFrames(120);
            }
            finally
            {
                QuestEventBus.OnWeaponLevelReached -= weapon; QuestEventBus.OnBoostLevelReached -= boost; QuestEventBus.OnArtifactCollected -= artifact;
                QuestEventBus.OnChestOpened -= chest; QuestEventBus.OnShrineActivated -= shrine;
            }

            // The expected order: sword level 2 and the boost level from the preset, then the
            // chest opening, the artifact it gives, and the shrine.
            Assert.Equal(new[] { "weapon Sword 2", "boost WeaponStats_Sword 1", "chest Mornfall", "artifact", "shrine" }, raised);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void CompletedQuestUnlocksAndStoresItsSteamAchievement()
        {
            Start(Scenes.Mornfall);
            for (int i = 0; i < 3; i++) QuestEventBus.RaiseMobKilled("Ghoul", false, "ember", null);
            // The three kills complete a quest, and that completion both stores the achievement on
            // Steam and marks it in AchievementService.
            Assert.True(SteamStandIn.IsAchievementStored("ACH_FIRST_BLOOD"));
            Assert.True(AchievementService.I.IsAchieved("ACH_FIRST_BLOOD"));
        }
    }
}
