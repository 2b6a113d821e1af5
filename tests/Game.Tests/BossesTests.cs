/*
 * Play-mode checks of the boss features: spawn and defeat events, the damage zones left by slams,
 * mines and attack patterns, the black hole's pull, the quest chain leading to the torch and the
 * next stage, and the boss health bars. Each test starts a match, spawns units through the Spawn
 * helper imported from EnemiesTests, drives the engine frame by frame and reads the scene back.
 * Static boss events are hooked only around the call under test and unhooked in a finally block.
 * This keeps handlers and their lists from leaking into later tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameHost;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.EnemiesTests;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class BossesTests : SceneTest
    {
        [Fact]
        public void FinalBossSlamsAtTheHeroLocksForTheAnimationAndTheZoneHitsAndLaunchesIt()
        {
            // The spawn event is static, so the handler is held in a local to let the same
            // delegate be removed afterwards.
            Unit hero = MatchFixture.StartMatch()[0];
            var spawnedBosses = new List<Unit>();
            Action<Unit> onSpawned = spawnedBosses.Add;
            BossModule.OnBossSpawned += onSpawned;
            Unit boss;
            try { boss = Spawn(GameAssets.Current.FinalBoss, hero.transform.position + new Vector3(0f, 0f, 15f)); }
            finally { BossModule.OnBossSpawned -= onSpawned; }
            // The event must fire exactly once, for the unit Spawn returned.
            Assert.Equal(new[] { boss }, spawnedBosses);

            // Waits until the slam has placed its zone. The zone must then sit within 0.5 of the
            // hero, since the boss aims the slam at the hero's position.
            RunUntil(() => Object.FindAnyObjectByType<BossDamageZone>() != null, 110);
            Vector3 bossAt = boss.transform.position;
            Assert.True(Vector3.Distance(Object.FindAnyObjectByType<BossDamageZone>().transform.position, hero.transform.position) < 0.5f);
            // The boss position is unchanged after 40 more frames, which shows it stays locked in
            // place while the slam animation plays.
            Engine.RunFrames(40);
            Assert.Equal(bossAt, boss.transform.position);

            // Records the hero's highest point over the next 20 frames. The hit both removes 25
            // health and lifts the hero above 0.3, the launch.
            float highest = 0f;
            for (int i = 0; i < 20; i++) { Engine.Step(); highest = Mathf.Max(highest, hero.transform.position.y); }
            Assert.Empty(Engine.Exceptions);
            Assert.Equal(hero.Damageable.MaxHealth - 25f, hero.Damageable.CurrentHealth, 1);
            Assert.True(highest > 0.3f, "launched");
        }

        [Fact]
        public void MineNearTheLocalHeroExplodesIntoAZoneAndDies()
        {
            // The mine starts 2 units from the hero, close enough to set it off.
            Unit hero = MatchFixture.StartMatch()[0];
            Unit mine = Spawn(GameAssets.Current.Mine, hero.transform.position + new Vector3(2f, 0f, 0f));
            // Within 10 frames the mine must be dead and its zone placed exactly on the spot where
            // it died.
            Engine.RunFrames(10);
            Assert.True(mine.IsDead);
            BossDamageZone zone = Object.FindAnyObjectByType<BossDamageZone>();
            Assert.Equal(mine.transform.position, zone.transform.position);

            // The zone's damage can come a few frames later, so the test waits for the first loss
            // and then checks that it is exactly 20.
            RunUntil(() => hero.Damageable.CurrentHealth < hero.Damageable.MaxHealth, 60);
            Assert.Empty(Engine.Exceptions);
            Assert.Equal(hero.Damageable.MaxHealth - 20f, hero.Damageable.CurrentHealth, 1);
        }
    
        [Fact]
        public void BossPatternsAimAheadOfAMovingHeroAndAroundTheBossItself()
        {
            // The hero is made invulnerable so that 220 frames of boss attacks cannot end the
            // match early. A mini boss waits 20 ahead and the final boss 20 behind.
            Unit hero = MatchFixture.StartMatch()[0];
            hero.Damageable.IsInvulnerable = true;
            Unit mini = Spawn(GameAssets.Current.MiniBoss, hero.transform.position + new Vector3(0f, 0f, 20f));
            Spawn(GameAssets.Current.FinalBoss, hero.transform.position + new Vector3(0f, 0f, -20f));
            var velocity = new Vector3(4f, 0f, 0f);
            var active = new HashSet<BossDamageZone>();
            List<Vector3> fromHero = new List<Vector3>(), fromMini = new List<Vector3>();
            for (int i = 0; i < 220; i++)
            {
                // Moving the hero by the same velocity each frame gives the bosses a steady 4
                // units a second along x to lead.
                hero.Movement.Teleport(hero.transform.position + velocity * Engine.FrameStep);
                Engine.Step();
                // Only zones absent from the previous frame's set are recorded. Each zone is
                // therefore measured once, on the frame it appears, against the hero and against
                // the mini boss.
                var now = new HashSet<BossDamageZone>(Object.FindObjectsByType<BossDamageZone>(FindObjectsSortMode.None));
                foreach (BossDamageZone zone in now.Where(z => !active.Contains(z)))
                {
                    fromHero.Add(zone.transform.position - hero.transform.position);
                    fromMini.Add(zone.transform.position - mini.transform.position);
                }
                active = now;
            }

            Assert.Empty(Engine.Exceptions);
            Assert.Contains(fromHero, d => Vector3.Distance(d, velocity * 2f) < 0.3f);   // the Cutoff: where the hero will be in 2 s
            Assert.Contains(fromMini, d => new Vector3(d.x, 0f, d.z).magnitude < 0.3f);   // the Quake: around the mini boss
        }

        [Fact]
        public void ABlackHoleTicksDamageOnEnemiesInsideAndPullsThemIn()
        {
            // The grunt starts 2.5 from the black hole's centre. The hole is launched from the
            // hero's bow at that centre with no velocity.
            var (hero, weapons) = Arena.Start();
            Vector3 center = hero.transform.position + new Vector3(0f, 0f, 8f);
            Unit grunt = Spawn(GameAssets.Current.Grunt, center - new Vector3(0f, 0f, 2.5f));
            new GameObject("BlackHole").AddComponent<BlackHoleProjectile>()
                .Launch(weapons.GetWeapon(WeaponType.Bow), hero, null, 5f, center, Vector3.zero, 0f, 2f, size: 4f, range: 40f);
            // After 20 frames the grunt is still at full health, so the first damage tick has not
            // yet come.
            Engine.RunFrames(20);
            Assert.Equal(grunt.Damageable.MaxHealth, grunt.Damageable.CurrentHealth);

            // By frame 50 the first tick has landed. The grunt is also within 2 of the centre even
            // though it moves toward the hero.
            Engine.RunFrames(30);
            Assert.Empty(Engine.Exceptions);
            Assert.True(grunt.Damageable.CurrentHealth < grunt.Damageable.MaxHealth, "hit by the first tick");
            Assert.True(Vector3.Distance(grunt.transform.position, center) < 2f, "pulled in, though it chases the hero");
        }

        /// <summary>
        /// Spawns a final boss 30 ahead and deals it 1e6 damage. It then waits until the boss is no
        /// longer spawned, so any defeat handling has run before the caller continues.
        /// </summary>
        static Unit KillSpawnedFinalBoss(Unit hero)
        {
            Unit boss = Spawn(GameAssets.Current.FinalBoss, hero.transform.position + new Vector3(0f, 0f, 30f));
            boss.Damageable.TakeDamage(1e6f, null);
            RunUntil(() => !boss.IsSpawned, 200);
            return boss;
        }

        /// <summary>
        /// Interacts with the torch found in the scene as the given hero, the same as a player
        /// pressing interact on it.
        /// </summary>
        static void LightTheTorch(Unit hero) =>
            Object.FindAnyObjectByType<Svetoch>().GetComponentInChildren<PlayerInteractable>().Interact(hero.PlayerInteract);

        [Fact]
        public void QuestChainFollowsTheLairTheBossTheTorchAndRestartsOnTheNextStage()
        {
            // The quest text starts at the first step. The minimap's icon count is noted so that
            // lair and boss icons can be counted against it.
            Unit hero = StartShieldedMatch();
            TextMeshProUGUI quest = GameObject.Find("QuestText").GetComponent<TextMeshProUGUI>();
            Transform minimap = GameObject.Find("Map").transform;
            int icons = minimap.childCount;
            Assert.Equal("Find the boss lair", quest.text);

            // Reaching the lair moves the quest to SummonBoss at once and adds one minimap icon.
            // The old text stays, with a checkmark, until about 205 frames pass, and only then
            // does the new text show.
            hero.Movement.Teleport(GameObject.Find("BossLair").transform.position);
            Engine.RunFrames(2);
            Assert.Equal(LevelQuestManager.QuestStep.SummonBoss, LevelQuestManager.I.CurrentStep);
            Assert.Equal(icons + 1, minimap.childCount);
            Assert.Equal("Find the boss lair", quest.text);
            Assert.True(GameObject.Find("Checkmark").activeSelf);
            Engine.RunFrames(205);
            Assert.Equal("Summon the boss", quest.text);

            // A mini boss does not count as the summon. Only the final boss moves the quest to
            // DefeatBoss, and the extra minimap icon is then gone.
            Spawn(GameAssets.Current.MiniBoss, hero.transform.position + new Vector3(30f, 0f, 30f));
            Assert.Equal(LevelQuestManager.QuestStep.SummonBoss, LevelQuestManager.I.CurrentStep);
            Unit boss = Spawn(GameAssets.Current.FinalBoss, hero.transform.position + new Vector3(0f, 0f, 30f));
            Assert.Equal(LevelQuestManager.QuestStep.DefeatBoss, LevelQuestManager.I.CurrentStep);
            Assert.Equal(icons, minimap.childCount);
            boss.Damageable.TakeDamage(1e6f, null);
            // Killing the boss leads to ActivateSvetoch, and the text changes after the same
            // delay.
            RunUntil(() => LevelQuestManager.I.CurrentStep == LevelQuestManager.QuestStep.ActivateSvetoch, 200);
            Engine.RunFrames(205);
            Assert.Equal("Light the torch", quest.text);

            // Lighting the torch advances the stage to 1 and restarts the chain at FindBossLair.
            LightTheTorch(hero);
            Assert.Equal(1, GameStageManager.I.CurrentStage);
            Assert.Equal(LevelQuestManager.QuestStep.FindBossLair, LevelQuestManager.I.CurrentStep);
            Assert.Equal("Find the boss lair", quest.text);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void LitTorchMovesTheTeamsToTheNextStage()
        {
            // The second hero is killed and coins are dropped beforehand, so the test can check
            // that the stage change revives heroes and clears coins.
            List<Unit> heroes = MatchFixture.StartMatch(clients: 2);
            CoinDropService.I.SpawnLocalCoins(heroes[0].transform.position + new Vector3(10f, 0f, 0f), 5);
            heroes[1].Damageable.TakeDamage(1e6f, null);
            // Lighting the torch before any boss is defeated leaves the stage at 0.
            LightTheTorch(heroes[0]);
            Assert.Equal(0, GameStageManager.I.CurrentStage);

            var defeated = new List<Unit>();
            Action<Unit> onDefeated = defeated.Add, onFinalDefeated = defeated.Add;
            BossModule.OnBossDefeated += onDefeated;
            BossModule.OnFinalBossDefeated += onFinalDefeated;
            Unit boss;
            try { boss = KillSpawnedFinalBoss(heroes[0]); }
            finally { BossModule.OnBossDefeated -= onDefeated; BossModule.OnFinalBossDefeated -= onFinalDefeated; }
            // Defeating the final boss raises both the general and the final-boss event, each once
            // with the same unit.
            Assert.Equal(new[] { boss, boss }, defeated);
            // The chest placed at (-60, 0, 60) is looked up again after the change. A different
            // network id shows the map's interactables were spawned again rather than kept.
            BuffChest PlacedChest() => Object.FindObjectsByType<BuffChest>(FindObjectsSortMode.None).Single(c => c.transform.position == new Vector3(-60f, 0f, 60f));
            ulong placed = PlacedChest().NetworkObjectId;
            LightTheTorch(heroes[0]);
            heroes[0].Movement.Teleport(new Vector3(500f, 0f, 0f));   // off the new terrain: back to the team's respawn point
            Engine.RunFrames(60);

            // GameObject.Find returns only active objects, so the old terrain is either inactive
            // or destroyed. The new one is active.
            Assert.Equal(1, GameStageManager.I.CurrentStage);
            Assert.False(GameObject.Find("Terrain_Stage1") != null);
            Assert.True(GameObject.Find("Terrain_Stage2").activeInHierarchy);
            Assert.False(heroes[1].IsDead);
            Assert.NotEqual(placed, PlacedChest().NetworkObjectId);   // the map's interactables placed anew
            Vector3 respawn = PlayerGameDataManager.I.GetPlayerRespawnPoint(heroes[0].Team).position;
            Vector3 at = heroes[0].transform.position;
            // The hero, moved away before the frames ran, must end up within 0.5 of the team's
            // respawn point on the ground plane and not below -0.5.
            Assert.True(Vector2.Distance(new Vector2(respawn.x, respawn.z), new Vector2(at.x, at.z)) < 0.5f && at.y > -0.5f);
            Assert.Empty(Object.FindObjectsByType<Coin>(FindObjectsSortMode.None));
            Assert.Equal(0.75f, Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Single(l => l.name == "Sun").intensity, 3);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ABossLeftAliveWhenTheSessionEndsIsNotDefeated()
        {
            Unit hero = MatchFixture.StartMatch()[0];
            // Shutting down the network while a final boss lives must raise neither defeat event,
            // so a despawn at session end does not count as a kill.
            Spawn(GameAssets.Current.FinalBoss, hero.transform.position + new Vector3(0f, 0f, 30f));
            var defeated = new List<Unit>();
            Action<Unit> onDefeated = defeated.Add, onFinalDefeated = defeated.Add;
            BossModule.OnBossDefeated += onDefeated;
            BossModule.OnFinalBossDefeated += onFinalDefeated;
            try { NetworkManager.Singleton.Shutdown(); }
            finally { BossModule.OnBossDefeated -= onDefeated; BossModule.OnFinalBossDefeated -= onFinalDefeated; }

            Assert.Empty(defeated);
        }

        [Fact]
        public void BossBarsFollowTheBossesHealthWithTheirNames()
        {
            Unit hero = StartShieldedMatch();
            // 150 damage leaves the mini boss at 450 of 600 health. The single bar shows its name,
            // "450 / 600" and a fill of 450 / 600 = 0.75.
            Unit mini = Spawn(GameAssets.Current.MiniBoss, hero.transform.position + new Vector3(20f, 0f, 20f));
            mini.Damageable.TakeDamage(150f, null);
            Engine.Step();
            UIBossHPBar single = Object.FindAnyObjectByType<UIBossHPPanel>().transform.Find("BossHPBar").GetComponent<UIBossHPBar>();
            Assert.True(single.gameObject.activeSelf);
            Assert.Equal("The Broodmother", single.transform.Find("Name").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("450 / 600", single.transform.Find("HP").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal(0.75f, single.transform.Find("Fill").GetComponent<Image>().fillAmount, 2);

            // With a second boss alive the single bar hides. The multiple-boss group lists both
            // names in spawn order.
            Unit final = Spawn(GameAssets.Current.FinalBoss, hero.transform.position + new Vector3(-20f, 0f, 20f));
            Engine.Step();
            Assert.False(single.gameObject.activeSelf);
            Assert.Equal(new[] { "The Broodmother", "The Warlord" }, GameObject.Find("MultipleBosses").GetComponentsInChildren<UIBossHPBar>()
                .Select(b => b.transform.Find("Name").GetComponent<TextMeshProUGUI>().text));

            // Killing the final boss brings the single bar back, and the multiple-boss group is no
            // longer active.
            final.Damageable.TakeDamage(1e6f, null);
            RunUntil(() => single.gameObject.activeSelf, 200);
            Assert.False(GameObject.Find("MultipleBosses") != null);
            Assert.Empty(Engine.Exceptions);
        }
    }
}
