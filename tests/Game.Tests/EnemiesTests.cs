/*
 * Tests the enemy side of survival matches: the survival, lair and final-wave spawners, spatial
 * grid queries, mob melee and ranged attacks, knockback, combat strategies, the server's mob
 * position messages, wave notifications and the difficulty curves of the spawn settings. The
 * internal static helpers set up shielded matches, find living units by template, step frames
 * until a condition holds, and spawn through NetworkObjectPool the way the spawners do. A typical
 * test starts a match, hooks a static event inside try/finally so it is always removed, runs
 * frames until something happens, and then checks the positions, health or counts that result.
 * Some tests edit a prefab or settings asset before StartMatch, so that the objects spawned from
 * it carry the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameHost;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class EnemiesTests : SceneTest
    {
        // A started one-player match with the survival waves, whose hero does not die (the waves would otherwise kill it before the checks).
        internal static Unit StartShieldedMatch(int clients = 1)
        {
            // waves: true switches on the survival spawners; every hero, not just the first, is
            // made invulnerable.
            List<Unit> heroes = MatchFixture.StartMatch(clients, waves: true);
            heroes.ForEach(h => h.Damageable.IsInvulnerable = true);
            return heroes[0];
        }

        /// <summary>
        /// Units are matched by the name Unity gives an instantiated copy, which is the template
        /// name plus "(Clone)". Pooled units that are despawned or dead are left out, and sorting
        /// by instance id keeps the list order fixed within one run.
        /// </summary>
        internal static List<Unit> Alive(string template) =>
            Object.FindObjectsByType<Unit>(FindObjectsSortMode.InstanceID).Where(u => u.name == template + "(Clone)" && u.IsSpawned && !u.IsDead).ToList();

        internal static void RunUntil(Func<bool> done, int maxFrames)
        {
            // Stops as soon as done returns true. For example, with maxFrames 250 and a condition
            // first met after 40 frames, only 40 steps run. The final assert calls done once more
            // and reports the frame limit on failure.
            for (int i = 0; i < maxFrames && !done(); i++) Engine.Step();
            Assert.True(done(), "condition not reached in " + maxFrames + " frames");
        }

        // Spawns a unit of a template as the spawners do (NetworkObjectPool), on the next frame.
        internal static Unit Spawn(GameObject template, Vector3 position)
        {
            Unit spawned = null;
            // The callback runs when the pool processes the queued spawn; if that does not happen
            // within the single Step, null is returned.
            NetworkObjectPool.I.ScheduleSpawn(template, position, Quaternion.identity, n => spawned = n.GetComponent<Unit>());
            Engine.Step();
            return spawned;
        }

        [Fact]
        public void SurvivalSpawnerSendsTheFirstGroupAheadOfTheHeroAtTheHero()
        {
            Unit hero = StartShieldedMatch();
            var spawned = new List<Unit>();
            var offsets = new List<Vector3>();   // where each grunt appeared (it chases the hero at once)
            // The offset is taken in the handler, at the moment of spawning, because the grunt
            // starts chasing the hero right away and its later position would not show where it
            // appeared.
            Action<Unit> onSpawned = u => { spawned.Add(u); offsets.Add(u.transform.position - hero.transform.position); };
            PlayerSurvivalSpawner.OnSurvivalEnemySpawned += onSpawned;
            // try/finally removes the static handler even when RunUntil's assert fails.
            try { RunUntil(() => spawned.Count == 2, 250); }
            finally { PlayerSurvivalSpawner.OnSurvivalEnemySpawned -= onSpawned; }

            Assert.Empty(Engine.Exceptions);
            Assert.Equal(2, PlayerSurvivalSpawner.GlobalAliveCount);
            for (int i = 0; i < spawned.Count; i++)
            {
                Unit grunt = spawned[i];
                Vector3 offset = offsets[i];
                Assert.Equal("Grunt(Clone)", grunt.name);
                // Each grunt must appear 12 to 20 units from the hero, with a small margin on both
                // ends.
                Assert.InRange(offset.magnitude, 11.9f, 20.1f);
                // The dot product of the hero's forward vector with the normalized offset must be
                // at least cos 45°, about 0.707, so the grunt appeared within 45° on either side
                // of where the hero faces.
                Assert.True(Vector3.Dot(hero.transform.forward, offset.normalized) >= Mathf.Cos(45f * Mathf.Deg2Rad));
                Assert.Equal(AICombatStrategyController.CombatStrategy.PlayerFocus, grunt.GetComponent<AICombatStrategyController>().Current);
                Assert.Same(hero.Damageable, grunt.GetComponent<AICombatPlayerFocusModule>().CurrentTarget);
            }
        }

        [Fact]
        public void SpatialGridFindsTheNearestEnemyAndGathersEnemiesInRange()
        {
            Unit hero = StartShieldedMatch();
            // At least two of each kind are needed so that the nearest-enemy and in-range checks
            // compare more than one candidate.
            RunUntil(() => Alive("Grunt").Count >= 2 && Alive("Brute").Count >= 2, 300);

            List<Unit> enemies = Alive("Grunt").Concat(Alive("Brute")).ToList();
            float Distance(Unit u) => Vector3.Distance(u.transform.position, hero.transform.position);
            var found = new List<IDamageable>();

            // The grid answers are compared with a brute-force result: the closest unit by plain
            // distance, and a count of the units within 40.
            Assert.Same(enemies.OrderBy(Distance).First().Damageable, SpatialGridQuery.FindNearestEnemy(hero.transform.position, 100f, hero.Team));
            Assert.Equal(enemies.Count(u => Distance(u) <= 40f), SpatialGridQuery.GatherEnemiesNonAlloc(hero.transform.position, 40f, hero.Team, found));
            // Searching from an enemy's position for enemies of the Neutral team must find the
            // hero within 200 units.
            Assert.Same(hero.Damageable, SpatialGridQuery.FindNearestEnemy(enemies[0].transform.position, 200f, PlayerTeam.Neutral));
        }
    
        [Fact]
        public void GruntTouchingTheHeroHitsItOnceAndKnocksItBack()
        {
            // This match is not shielded, because the test needs the hero to take damage.
            Unit hero = MatchFixture.StartMatch()[0];
            Vector3 start = hero.transform.position;
            Spawn(GameAssets.Current.Grunt, start + new Vector3(0f, 0f, 0.6f));
            Engine.RunFrames(10);

            Assert.Empty(Engine.Exceptions);
            // Health must be exactly 5 below the maximum to two decimals after 10 frames of
            // contact, so the touching grunt hits once and does not keep hitting.
            Assert.Equal(hero.Damageable.MaxHealth - 5f, hero.Damageable.CurrentHealth, 2);
            Assert.True(hero.transform.position.z < start.z - 0.01f, "pushed away from the grunt");
        }

        [Fact]
        public void ArcherShootsAnArrowThatHitsTheHeroOnArrival()
        {
            Unit hero = MatchFixture.StartMatch()[0];
            Spawn(GameAssets.Current.Archer, hero.transform.position + new Vector3(0f, 0f, 6f));
            // The arrow has to exist within 30 frames, and the hero must still be at full health,
            // so the damage happens on arrival and not when the arrow is fired.
            RunUntil(() => Object.FindAnyObjectByType<ImpactProjectile>() != null, 30);
            Assert.Equal(hero.Damageable.MaxHealth, hero.Damageable.CurrentHealth);

            Transform arrow = Object.FindAnyObjectByType<ImpactProjectile>().transform;
            var heights = new List<float>();
            // The arrow's height is recorded on every frame until the hit. The arc check requires
            // the highest point to be more than 1 unit above both the first and the last sample.
            RunUntil(() => { heights.Add(arrow.position.y); return hero.Damageable.CurrentHealth < hero.Damageable.MaxHealth; }, 60);
            Assert.Empty(Engine.Exceptions);
            Assert.Equal(hero.Damageable.MaxHealth - 4f, hero.Damageable.CurrentHealth, 2);
            Assert.True(heights.Max() > Mathf.Max(heights.First(), heights.Last()) + 1f, "it flies in an arc");
        }

        [Fact]
        public void AnArchersBurstFiresEachShotOnceAndTheNextBurstAfterTheCooldown()
        {
            // burstCount is set on the prefab before the match starts, so the archer spawned from
            // it fires three shots per burst.
            GameAssets.Current.Archer.GetComponent<SimpleAutoRangedAttackModule>().SetField("burstCount", 3);
            Unit hero = MatchFixture.StartMatch()[0];
            Spawn(GameAssets.Current.Archer, hero.transform.position + new Vector3(0f, 0f, 6f));
            RunUntil(() => hero.Damageable.CurrentHealth < hero.Damageable.MaxHealth, 60);
            Engine.RunFrames(30);

            // 3 shots of 4 damage each, 12 in total, after the first hit plus 30 frames; after 60
            // more frames a second burst brings the total to 24.
            Assert.Equal(hero.Damageable.MaxHealth - 3 * 4f, hero.Damageable.CurrentHealth, 2);
            Engine.RunFrames(60);
            Assert.Equal(hero.Damageable.MaxHealth - 6 * 4f, hero.Damageable.CurrentHealth, 2);
            Assert.Empty(Engine.Exceptions);
        }
    
        [Fact]
        public void AWeaponsKnockbackPushesOnlyMobsMovedByEntityMovement()
        {
            // A knockback of 100 makes any push on a mob large enough to clear the 1-unit margin
            // checked below.
            GameAssets.Current.SwordStats.Knockback = 100f;
            var (hero, weapons) = Arena.Start();
            WeaponDefinitionBase sword = weapons.GetWeapon(WeaponType.Sword);
            Vector3 at = hero.transform.position + new Vector3(0f, 0f, 8f);
            Unit[] mobs = { Spawn(GameAssets.Current.Grunt, at), Spawn(GameAssets.Current.Archer, at + 3f * Vector3.right), Spawn(GameAssets.Current.Brute, at - 3f * Vector3.right) };
            float[] before = mobs.Select(m => Vector3.Distance(m.transform.position, hero.transform.position)).ToArray();
            // One point of damage with the sword as its source is enough to apply the sword's
            // knockback.
            foreach (Unit mob in mobs) mob.Damageable.TakeDamage(1f, sword);
            Engine.RunFrames(10);

            Assert.Empty(Engine.Exceptions);
            float[] after = mobs.Select(m => Vector3.Distance(m.transform.position, hero.transform.position)).ToArray();
            Assert.True(after[0] > before[0] + 1f, "the grunt (EntityMovement) is pushed away");
            // The archer and the brute must not end up farther from the hero than before, so
            // knockback does not move those two mobs.
            Assert.True(after[1] <= before[1] && after[2] <= before[2], "knockback is switched off for the NavMesh agent and the CharacterController");
        }

        [Fact]
        public void ASiegeArcherWalksUpToTheNearestBuildingOfItsEnemiesAndShootsIt()
        {
            // The attack module is disabled on the tower prefab before the match, so the tower
            // spawned from it does not fire back at the archer.
            GameAssets.Current.Tower.GetComponent<LevelScaledBurstRangedAttackModule>().enabled = false;
            Unit hero = MatchFixture.StartMatch()[0];
            // The base's buildings are only read after 3 frames, and exactly one building must
            // belong to the hero's team.
            Engine.RunFrames(3);
            IDamageable tower = PlayerBaseManager.I.GetPlayerBuildings(hero.Team).Single().Owner.Damageable;
            Unit archer = Spawn(GameAssets.Current.Archer, tower.Transform.position + new Vector3(20f, 0f, 0f));
            archer.GetComponent<AICombatStrategyController>().ServerSetStrategy(AICombatStrategyController.CombatStrategy.Siege);

            // Within 400 frames the archer, placed 20 units away, must damage the tower while
            // standing within 10 units of it.
            RunUntil(() => tower.CurrentHealth < tower.MaxHealth, 400);
            Assert.True(Vector3.Distance(archer.transform.position, tower.Transform.position) < 10f);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void MobsOfEachMovementModuleChaseTheHeroAndTheServerStreamsTheirPositions()
        {
            Unit hero = StartShieldedMatch();
            Vector3 at = hero.transform.position + new Vector3(0f, 0f, 10f);
            Unit grunt = Spawn(GameAssets.Current.Grunt, at), archer = Spawn(GameAssets.Current.Archer, at + Vector3.right), brute = Spawn(GameAssets.Current.Brute, at - Vector3.right);
            var streamed = new Dictionary<ulong, Vector3>();
            // Each "MobSync_Corr" message holds an int count followed by that many pairs of a
            // ulong network id and a Vector3 position. Only the latest position per id is kept.
            NetworkManager.Singleton.CustomMessagingManager.RegisterNamedMessageHandler("MobSync_Corr", (sender, reader) =>
            {
                reader.ReadValueSafe(out int count);
                for (int i = 0; i < count; i++) { reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out Vector3 pos); streamed[id] = pos; }
            });
            Engine.RunFrames(100);

            Assert.Empty(Engine.Exceptions);
            Assert.True(Vector3.Distance(grunt.transform.position, hero.transform.position) < 4f);
            // The archer must stop 6 to 8.3 units from the hero instead of closing in, while the
            // grunt and the brute come closer than 4 and 7 units.
            Assert.InRange(Vector3.Distance(archer.transform.position, hero.transform.position), 6f, 8.3f);
            Assert.True(Vector3.Distance(brute.transform.position, hero.transform.position) < 7f);
            Assert.All(new[] { grunt, archer, brute }, m => Assert.Equal(AICombatStrategyController.CombatStrategy.Standard, m.GetComponent<AICombatStrategyController>().Current));
            Assert.True(streamed.ContainsKey(grunt.NetworkObjectId));
            // The streamed position of the grunt must be more than 1 unit from its spawn point, so
            // the messages carry the moved position.
            Assert.True(Vector3.Distance(streamed[grunt.NetworkObjectId], at) > 1f);
        }

        [Fact]
        public void ConstantLairRefillsADeadBruteAndInteractedLairLeavesAChestWhenWiped()
        {
            Unit hero = StartShieldedMatch();
            // The constant lair keeps three brutes. One is killed, the next Step shows two, and a
            // third must come back within 60 frames.
            RunUntil(() => Alive("Brute").Count == 3, 200);
            Alive("Brute")[0].Damageable.TakeDamage(1000f, null);
            Engine.Step();
            Assert.Equal(2, Alive("Brute").Count);
            RunUntil(() => Alive("Brute").Count == 3, 60);

            int cleared = 0;
            Action onCleared = () => cleared++;
            QuestEventBus.OnLairCleared += onCleared;
            try
            {
                PlayerInteractable altar = Object.FindAnyObjectByType<InteractableLairSpawner>().GetComponentInChildren<PlayerInteractable>();
                // The altar is used twice, but only one wave of 4 grunts must appear, and the lair
                // must report being cleared only once.
                altar.Interact(hero.PlayerInteract);
                altar.Interact(hero.PlayerInteract);
                Engine.Step();
                // Only grunts past x 30 are counted, to keep them apart from grunts that other
                // spawners send.
                List<Unit> wave = Alive("Grunt").Where(g => g.transform.position.x > 30f).ToList();
                Assert.Equal(4, wave.Count);
                wave.ForEach(g => g.Damageable.TakeDamage(1000f, null));
                Engine.Step();
            }
            finally { QuestEventBus.OnLairCleared -= onCleared; }

            Assert.Empty(Engine.Exceptions);
            Assert.Equal(1, cleared);
            BuffChest chest = Object.FindObjectsByType<BuffChest>(FindObjectsSortMode.None).Single(c => c.transform.position.x > 30f);
            // The chest left by the wiped lair must be free to open.
            Assert.Equal(0, chest.GetComponent<PlayerInteractable>().cost);
        }
    
        [Fact]
        public void ServerWarnsClientsOfTheLargeWaveAndOfEachBoss()
        {
            Unit hero = StartShieldedMatch();
            var warnings = new List<(SurvivalNotificationService.NotificationType type, float at)>();
            // Each warning is stored with the stage time at which it arrived, so the first warning
            // can be checked against its due time.
            Action<SurvivalNotificationService.NotificationType> onWarning = t => warnings.Add((t, SurvivalSpawnService.I.StageElapsedTime));
            SurvivalNotificationService.OnNotification += onWarning;
            try
            {
                // 550 frames are 11 s at 50 frames per second, which leaves room for the large
                // wave warning expected just before the 10 s mark.
                RunUntil(() => warnings.Count == 1, 550);
                Spawn(GameAssets.Current.MiniBoss, hero.transform.position + new Vector3(30f, 0f, 0f));
                Spawn(GameAssets.Current.FinalBoss, hero.transform.position + new Vector3(-30f, 0f, 0f));
            }
            finally { SurvivalNotificationService.OnNotification -= onWarning; }

            Assert.InRange(warnings[0].at, 9.85f, 10f);
            // Spawning a mini boss and a final boss must add exactly one warning each, in spawn
            // order, after the large wave warning.
            Assert.Equal(new[] { SurvivalNotificationService.NotificationType.LargeWave, SurvivalNotificationService.NotificationType.Miniboss,
                SurvivalNotificationService.NotificationType.FinalBoss }, warnings.Select(w => w.type));
        }

        [Fact]
        public void LastDayEndsWithTheLastWaveWarningThenTheFinalWaveComesAtTheBase()
        {
            StartShieldedMatch();
            // One-second days and nights bring the last day and the final wave within the
            // 600-frame limit.
            DayNightController.I.dayDuration = DayNightController.I.nightDuration = 1f;
            var warnings = new List<SurvivalNotificationService.NotificationType>();
            var finalWave = new List<Unit>();
            Action<SurvivalNotificationService.NotificationType> onWarning = warnings.Add;
            Action<Unit> onFinalWave = finalWave.Add;
            SurvivalNotificationService.OnNotification += onWarning;
            FinalWaveSpawner.OnFinalWaveEnemySpawned += onFinalWave;
            try { RunUntil(() => finalWave.Count > 0, 600); }
            finally { SurvivalNotificationService.OnNotification -= onWarning; FinalWaveSpawner.OnFinalWaveEnemySpawned -= onFinalWave; }

            Assert.Empty(Engine.Exceptions);
            Assert.True(DayNightController.I.IsEndlessNight);
            Assert.Equal(new[] { SurvivalNotificationService.NotificationType.LastWave }, warnings);
            Vector3 basePosition = GameObject.Find("PlayerBase").transform.position;
            // Final wave units must appear in a ring 13 to 18 units from the player base and be
            // only brutes or elite grunts.
            Assert.All(finalWave, u => Assert.InRange(Vector3.Distance(u.transform.position, basePosition), 13f, 18f));
            Assert.All(finalWave, u => Assert.Contains(u.name, new[] { "Brute(Clone)", "EliteGrunt(Clone)" }));
            Vector3 lair = Object.FindAnyObjectByType<LairConstantWaveSpawner>().transform.position;
            Assert.Equal(3 + 4, Alive("Brute").Count(b => Vector3.Distance(b.transform.position, lair) < 10f));   // one more each day up to day 5
        }
    
        [Theory]
        [InlineData(0, 0f, 2, 8)]
        [InlineData(0, 9.99f, 2, 8)]
        [InlineData(0, 10f, 4, 16)]
        [InlineData(5, 0f, 5, 14)]
        [InlineData(5, 39.99f, 10, 28)]
        [InlineData(5, 40f, 5, 14)]
        public void SpawnCountAndMaxAliveFollowTheDifficultyCurvesAndTheBursts(int step, float stageSeconds, int count, int maxAlive)
        {
            SurvivalSpawnSettings settings = GameAssets.Current.SpawnSettings;
            Assert.Equal(count, settings.EvaluateSpawnCount(step, stageSeconds));
            Assert.Equal(maxAlive, settings.EvaluateMaxAlive(step, stageSeconds));
        }

        [Fact]
        public void ABossDueWhileTheGlobalCapIsFullIsNotSkipped()
        {
            // A global cap of 0 blocks every spawn, including a boss that falls due while the cap
            // is full.
            GameAssets.Current.SpawnSettings.useGlobalAliveLimit = true;
            GameAssets.Current.SpawnSettings.globalMaxAliveLimit = 0;
            StartShieldedMatch();
            // The run goes past 21 s of stage time, and no mini boss may appear while the cap is
            // still 0.
            RunUntil(() => SurvivalSpawnService.I.StageElapsedTime > 21f, 1100);
            Assert.Empty(Alive("MiniBoss"));

            // Once the cap is raised, the held-back mini boss must appear within 3 frames, and
            // only one of it.
            SurvivalSpawnService.I.Settings.globalMaxAliveLimit = 200;
            Engine.RunFrames(3);
            Assert.Single(Alive("MiniBoss"));
        }
    }
}
