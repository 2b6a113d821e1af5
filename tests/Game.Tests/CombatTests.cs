/*
 * Play-mode checks of combat rules: kill rewards and events, chest and builder-upgrade drops,
 * damage reduction and crits, building protection and repair, barriers, stat modifier order and
 * batching, buffs and bleeds, enemy difficulty buffs, and damage popups. Most tests set up a hero
 * and mobs through Arena, apply hits directly or by enabling the bow, run frames and compare
 * health lost or scene objects. Event handlers are stored in locals so that the same delegates can
 * be removed from the static events.
 */
using System.Collections.Generic;
using System.Linq;
using DamageNumbersPro;
using GameHost;
using MoreMountains.Feedbacks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
    public class CombatTests : SceneTest
    {
        /// <summary>
        /// Builds a damage source attributed to a mob and its team. The tests use it to deal
        /// mob-side hits without running mob AI.
        /// </summary>
        private static IDamageSource MobHit(Unit mob) => new DamageSourceProxy("Mob", mob, mob.Team);

        [Theory]
        [InlineData(false, 1f)]
        [InlineData(true, 10f)]
        public void KillingAMobGivesTheTeamGoldByTierAndRaisesTheKillForStatsAndQuests(bool elite, float gold)
        {
            // The 20-health mob 4 ahead dies to the enabled bow within 100 frames. A normal mob
            // pays 1 coin and an elite 10 on top of the default coins.
            var (hero, weapons) = Arena.Start();
            Unit mob = Arena.Mob(new Vector3(0f, 0f, 4f), health: 20f);
            mob.SetField("isElite", elite);
            var kills = new List<(Unit, Unit)>();
            var quests = new List<MobKilledArgs>();
            System.Action<Unit, Unit> onKill = (victim, killer) => kills.Add((victim, killer));
            System.Action<MobKilledArgs> onQuest = quests.Add;
            SimpleDamageable.UnitKilled += onKill;
            QuestEventBus.OnMobKilled += onQuest;

            weapons.EnableWeapon(WeaponType.Bow);
            Engine.RunFrames(100);
            SimpleDamageable.UnitKilled -= onKill;
            QuestEventBus.OnMobKilled -= onQuest;

            Assert.False(mob.Damageable.IsAlive);
            // Exactly one kill event, naming the mob as victim and the hero as killer. The quest
            // event carries the bow as the killing weapon.
            Assert.Equal(new[] { (mob, hero) }, kills);
            Assert.Equal(WeaponType.Bow, quests.Single().KillerWeapon);
            Assert.Equal(PlayerCoinCounter.DefaultCoins + gold, PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1));
            Assert.Empty(Engine.Exceptions);
        }

        [Theory]
        [InlineData(false, 1f)]
        [InlineData(true, 0f)]
        public void AKilledEliteLeavesAChestByChanceAndTheBuildersUpgradeWhileNoneLiesAboutAndABossAlwaysAChest(bool boss, float chestChance)
        {
            GameAssets.Current.HouseStats.entries.Single(e => e.prefabType == HouseType.Tower).uniqueBuffPresetsByLevels.Add(new HouseStatsEntry.PresetsByLevel { Level = 2 }); // the team's tower, level 2 from the start, needs its unique level
            // Three frames let the starting objects appear. For the elite case the existing
            // builder upgrade is then despawned, so the drop is allowed because none lies about.
            var (hero, _) = Arena.Start();
            Engine.RunFrames(3);
            if (!boss) Object.FindObjectsByType<CollectableItemBuilderUpgrade>(FindObjectsSortMode.None).Single().NetworkObject.Despawn();
            // The flat chest chance modifier is 1 for the elite, forcing a chest, and 0 for the
            // boss, which still drops one.
            hero.Stats.AddStatModifier(StatType.ChestChance, new StatModifier(chestChance, StatModType.Flat));
            Vector3 at = new Vector3(15f, 0f, -10f);
            Unit mob = Arena.Mob(at, 20f, boss ? GameAssets.Current.MiniBoss : null);
            mob.SetField("isElite", !boss);

            Random.InitState(5); // the next rolls are 0.66, 0.43, 0.60: the elite's 75% builder-upgrade roll passes
            mob.Damageable.TakeDirectDamage(1000f, new DamageSourceProxy("Hero", hero, hero.Team));
            Engine.Step();

            // Drops are matched within 1 of the death point on the ground plane. There must be
            // exactly one chest, and a builder upgrade only in the elite case.
            bool Near(Component c) => Vector3.Distance(new Vector3(c.transform.position.x, 0f, c.transform.position.z), at) < 1f;
            Assert.Single(Object.FindObjectsByType<BuffChest>(FindObjectsSortMode.None).Where(Near));
            Assert.Equal(boss ? 0 : 1, Object.FindObjectsByType<CollectableItemBuilderUpgrade>(FindObjectsSortMode.None).Count(Near));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AnEliteKilledByASourceOfATeamWithoutAHeroStillDies()
        {
            Arena.Start();
            Unit mob = Arena.Mob(new Vector3(0f, 0f, 4f), health: 20f);
            mob.SetField("isElite", true);
            int deaths = 0;
            mob.Damageable.Died += _ => deaths++;

            // A neutral source with no hero behind it must still kill the elite, with Died raised
            // once.
            mob.Damageable.TakeDirectDamage(1000f, new DamageSourceProxy("Trap", null, PlayerTeam.Neutral));
            Engine.Step();

            Assert.Equal(1, deaths);
            Assert.Empty(Engine.Exceptions);
        }

        [Theory]
        [InlineData(StatType.Armor, 100f, 0f, 6.8f)]
        [InlineData(StatType.DamageReduction, 0.5f, 0f, 5f)]
        [InlineData(StatType.Armor, 0f, 1f, 30f)]
        [InlineData(StatType.Armor, 0f, 2f, 30f)]
        public void AHitIsReducedByArmorAndDamageReductionAndMultipliedByACrit(StatType defence, float value, float critChance, float expected)
        {
            // Each case gives the mob one defence stat and the bow a flat crit chance, then lets
            // the bow hit during 40 frames. The expected losses imply a 10-damage hit: 0.5 damage
            // reduction halves it to 5, 100 armor cuts it to 6.8, and a crit makes it 30. A crit
            // chance of 2 gives the same 30 as 1.
            var (_, weapons) = Arena.Start();
            Unit mob = Arena.Mob(new Vector3(0f, 0f, 4f));
            mob.Stats.AddStatModifier(defence, new StatModifier(value, StatModType.Flat));
            weapons.GetWeaponStatsModule(WeaponType.Bow).AddStatModifier(new WeaponStatModifier(WeaponStatType.CritChance, WeaponStatModifierMode.Flat, critChance));

            weapons.EnableWeapon(WeaponType.Bow);
            Engine.RunFrames(40);

            Assert.Equal(expected, Arena.Lost(mob), 2);
        }

        [Theory]
        [InlineData(1, 0f)]
        [InlineData(2, 100f)]
        public void ABuildingIsHitUnlessAllHeroesOfACoopLiveDiesOnceAndIsRepairedAfter25Seconds(int clients, float healthAfterHits)
        {
            // The banner is a building of Player1 hit three times for 60 by a mob. With one client
            // it falls to 0 and dies once. With two clients, both heroes alive, the hits do not
            // land and it stays at 100.
            Arena.Start(clients);
            GameObject go = Object.Instantiate(GameAssets.Current.Banner, new Vector3(-20f, 0f, 0f), Quaternion.identity);
            go.GetComponent<NetworkObject>().Spawn();
            Unit banner = go.GetComponent<Unit>(), mob = Arena.Mob(new Vector3(0f, 0f, 20f));
            banner.SetTeam(PlayerTeam.Player1);
            int deaths = 0;
            banner.Damageable.Died += _ => deaths++;

            for (int i = 0; i < 3; i++) banner.Damageable.TakeDamage(60f, MobHit(mob));
            Assert.Equal(healthAfterHits, banner.Damageable.CurrentHealth);
            // After 1240 frames health is unchanged. 20 more frames pass the 25-second repair, and
            // the banner is back at 100 in both cases.
            Engine.RunFrames(1240);
            Assert.Equal(healthAfterHits, banner.Damageable.CurrentHealth);
            Engine.RunFrames(20);

            Assert.Equal((clients == 1 ? 1 : 0, 100f), (deaths, banner.Damageable.CurrentHealth));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheKeepIsSparedWhileAnotherBuildingOfThePlayersStands()
        {
            // Three frames let the team's starting tower appear, so GetPlayerBuildings returns
            // exactly that one building.
            Arena.Start();
            Engine.RunFrames(3);
            Unit keep = Object.Instantiate(GameAssets.Current.Keep, new Vector3(-20f, 0f, 0f), Quaternion.identity).GetComponent<Unit>();
            keep.NetworkObject.Spawn();
            keep.SetTeam(PlayerTeam.Player1);
            Unit tower = PlayerBaseManager.I.GetPlayerBuildings(PlayerTeam.Player1).Single().GetComponent<Unit>(), mob = Arena.Mob(new Vector3(0f, 0f, 20f));

            // While the tower stands the keep loses nothing. Once the tower is destroyed, the same
            // hit takes the full 60.
            keep.Damageable.TakeDamage(60f, MobHit(mob));
            Assert.Equal(0f, Arena.Lost(keep));
            tower.Damageable.TakeDirectDamage(10000f, MobHit(mob));
            keep.Damageable.TakeDamage(60f, MobHit(mob));

            Assert.Equal(60f, Arena.Lost(keep));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ABarrierAbsorbsHitsFirstRechargesAfterADelayAndIsEmptyUntilResurrection()
        {
            // Two clients are started, so the hero's death does not end the game and resurrection
            // can be checked.
            var (hero, _) = Arena.Start(clients: 2);
            BarrierModule barrier = hero.GetComponent<BarrierModule>();
            Unit mob = Arena.Mob(new Vector3(0f, 0f, 20f));
            hero.Stats.AddStatModifier(StatType.Barrier, new StatModifier(20f, StatModType.Flat));
            Assert.Equal(20f, barrier.CurrentBarrier);

            // Worked example with a 20 barrier. The first 15 leaves 5 barrier. The second takes
            // those 5 and 10 health, leaving 0 barrier and 10 lost. The third 15 goes straight to
            // health, for 25 lost.
            hero.Damageable.TakeDamage(15f, MobHit(mob));
            hero.Damageable.TakeDamage(15f, MobHit(mob));
            Assert.Equal((0f, 10f), (barrier.CurrentBarrier, Arena.Lost(hero)));
            hero.Damageable.TakeDamage(15f, MobHit(mob));
            Assert.Equal(25f, Arena.Lost(hero));

            // The barrier is still empty 140 frames after the last hit and full again 40 frames
            // later, so recharge waits out a delay.
            Engine.RunFrames(140);
            Assert.Equal(0f, barrier.CurrentBarrier);
            Engine.RunFrames(40);
            Assert.Equal(20f, barrier.CurrentBarrier);

            // Death empties the barrier and resurrection refills it to the full 20.
            hero.Damageable.TakeDirectDamage(1000f, MobHit(mob));
            Assert.Equal(0f, barrier.CurrentBarrier);
            hero.ResurrectPlayerUnitRPC();
            Assert.Equal(20f, barrier.CurrentBarrier);
            Assert.Empty(Engine.Exceptions);
        }

        [Theory]
        [InlineData(false, 363f)]
        [InlineData(true, 132f)]
        public void StatModifiersApplyFlatThenPercentsInOrderAndBatchIntoOneRecalculation(bool mobStats, float expected)
        {
            var (hero, _) = Arena.Start();
            // The same six health modifiers go on either the hero's or a 30-health grunt's stats.
            // Between Begin and End no StatsChanged fires.
            IStatsModule stats = mobStats ? Arena.Mob(new Vector3(0f, 0f, 30f), 30f, GameAssets.Current.Grunt).Stats : hero.Stats;
            int changes = 0;
            stats.StatsChanged += () => changes++;
            var mult = new StatModifier(0.1f, StatModType.PercentMult);

            stats.BeginBatchModifiers();
            foreach (var mod in new[] { new StatModifier(0.5f, StatModType.PercentAdd), mult, new StatModifier(0.2f, StatModType.IndependentMultiplicator),
                         new StatModifier(10f, StatModType.Flat), new StatModifier(0.5f, StatModType.PercentAdd), new StatModifier(0.3f, StatModType.IndependentMultiplicator) })
                stats.AddStatModifier(StatType.Health, mod);
            Assert.Equal(0, changes);
            stats.EndBatchModifiers();
            // Worked example for the grunt. 30 + 10 flat = 40. The two 0.5 PercentAdds add up to
            // ×2, giving 80. The 0.1 PercentMult gives ×1.1, or 88. The two independent
            // multiplicators give ×1.5 together, or 132. The hero's 363 follows the same way from
            // 100. Removing the PercentMult divides by 1.1.
            Assert.Equal(expected, stats.MaxHealth, 3);
            Assert.True(stats.RemoveStatModifier(StatType.Health, mult));
            Assert.Equal(expected / 1.1f, stats.MaxHealth, 3);

            // Adding a modifier to another stat outside a batch must not throw.
            stats.AddStatModifier(StatType.WeaponUpgradeChance, new StatModifier(1f, StatModType.Flat));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void BuffsStackUpToTheirLimitUntilTheyExpireAndBleedsTickDamage()
        {
            var (hero, _) = Arena.Start();
            Unit mob = Arena.Mob(new Vector3(0f, 0f, 30f), 100f);
            BuffDefinition guard = Engine.CreateAsset<BuffDefinition>("Guard", b =>
            {
                b.durationSeconds = 2f; b.stackable = true; b.maxStacks = 2;
                b.modifiers.Add(new StatModifierDefinition { stat = StatType.Armor, type = StatModType.Flat, value = 10f });
            });
            BleedBuffDefinition bleed = Engine.CreateAsset<BleedBuffDefinition>("Bleed", b => { b.durationSeconds = 2f; b.damagePerTick = 0.05f; b.tickIntervalSeconds = 0.5f; b.damageAsPercentMaxHealth = true; });

            // Guard stacks to 2, so the third application is dropped and armor is 2 × 10 = 20.
            // Both stacks run out within 110 frames.
            for (int i = 0; i < 3; i++) BuffService.I.ApplyBuff(hero, guard);
            BuffService.I.ApplyBuff(mob, bleed);
            Assert.Equal(20f, hero.Stats.Armor);
            Assert.Equal(2, BuffService.I.GetActiveBuffs(hero).Count(b => b.Definition == guard));

            Engine.RunFrames(110);
            Assert.Equal(0f, hero.Stats.Armor);
            Assert.Empty(BuffService.I.GetActiveBuffs(mob));
            // The bleed takes 5% of the mob's 100 max health per tick. The expected 15 is three
            // ticks of 5.
            Assert.Equal(15f, Arena.Lost(mob), 3);
        }

        [Fact]
        public void ABuffOnTheHeroAppliesItsCustomModifiersAndPassivesAndPlaysItsVfxForItsDuration()
        {
            var (hero, _) = Arena.Start(clients: 2); // a co-op game: the level-up does not pause it
            TorreTo.SessionTimerService.I.StartTimer(); // the session clock runs, as after the start panel closes
            Unit mob = Arena.Mob(new Vector3(0f, 0f, 30f));
            BuffDefinition blessing = Engine.CreateAsset<BuffDefinition>("Blessing", b =>
            {
                b.durationSeconds = 1f; b.vfxOnApply = HeroViewInternalVFXContainer.HeroVFXType.Shield;
                b.customModifiers.Add(Engine.CreateAsset<HeroLevelModifier>("Level", m => m.Levels = 2));
                b.passiveAbilities.Add(GameAssets.Current.Passives[nameof(DamageToGoldPassive)]);
            });
            int level = PlayerGameDataManager.I.GetPlayerLevel(hero.Team);
            float coins = PlayerCoinCounter.I.GetCoins(hero.Team);
            // The shield VFX player is taken from the hero so its playing state can be checked.
            MMF_Player shield = hero.GetComponentInChildren<HeroViewInternalVFXContainer>().Shield;

            BuffService.I.ApplyBuff(hero, blessing);
            hero.Damageable.TakeDamage(50f, MobHit(mob));
            Engine.Step();

            // The custom modifier raises the level by 2. The passive turns the 50 damage taken
            // into 5 coins. The VFX plays while the one-second buff lasts and stops within 60
            // frames.
            Assert.Equal((level + 2, coins + 5f, true), (PlayerGameDataManager.I.GetPlayerLevel(hero.Team), PlayerCoinCounter.I.GetCoins(hero.Team), shield.IsPlaying));
            Engine.RunFrames(60);
            Assert.False(shield.IsPlaying);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ABleedOfMaxHealthPercentTicksOnABossOnlyByDifficulty()
        {
            Arena.Start();
            Unit boss = Arena.Mob(new Vector3(0f, 0f, 30f), 1000f, GameAssets.Current.MiniBoss);
            // Adding the difference from the current modifier sets the difficulty to 2 whatever it
            // started at.
            EnemyBuffService.I.IncreaseDifficulty(2f - EnemyBuffService.I.DifficultyModifier);
            BuffService.I.ApplyBuff(boss, Engine.CreateAsset<BleedBuffDefinition>("Bleed", b => { b.durationSeconds = 1f; b.damagePerTick = 0.05f; b.tickIntervalSeconds = 0.5f; b.damageAsPercentMaxHealth = true; }));

            Engine.RunFrames(30);

            // The boss loses 20 in total, far less than 5% of its 1000 max health per tick would
            // give, so the percentage is not used against the boss.
            Assert.Equal(20f, Arena.Lost(boss), 3);
        }

        [Fact]
        public void SurvivalEnemiesGetTheEnemyBuffScaledByDifficultyAndStageEachTimeTheySpawn()
        {
            // The loops stop at the first and the second survival spawn. Difficulty and stage go
            // up between them, and the two spawns' health and armor are compared.
            MatchFixture.StartMatch(1, waves: true)[0].Damageable.IsInvulnerable = true;
            var spawned = new List<(float health, float armor)>();
            System.Action<Unit> onSpawn = u => spawned.Add((u.Stats.MaxHealth, u.Stats.Armor));
            PlayerSurvivalSpawner.OnSurvivalEnemySpawned += onSpawn;

            for (int i = 0; i < 300 && spawned.Count == 0; i++) Engine.Step();
            EnemyBuffService.I.IncreaseDifficulty(2f);
            GameStageManager.I.TryAdvanceStage();
            for (int i = 0; i < 1500 && spawned.Count == 1; i++) Engine.Step();
            PlayerSurvivalSpawner.OnSurvivalEnemySpawned -= onSpawn;

            // Health 33 and armor 0 at first, then 36 and 1 after the raise and the stage advance.
            Assert.Equal(new[] { (33f, 0f), (36f, 1f) }, spawned.Take(2));
        }

        [Fact]
        public void InTheEndlessNightNewEnemiesAlsoGetTheEndlessNightBuffThatGrowsEveryFiveSeconds()
        {
            EnemiesTests.StartShieldedMatch();
            // Shortening day and night to 1 each lets the endless night come quickly.
            DayNightController.I.dayDuration = DayNightController.I.nightDuration = 1f;
            var spawned = new List<Unit>();
            System.Action<Unit> onSpawn = spawned.Add;
            EnemiesTests.RunUntil(() => DayNightController.I.IsEndlessNight, 1000);
            // The test waits for the first growth of the endless-night difficulty before
            // listening. Enemies spawned after that carry both the enemy buff and the
            // endless-night buff, two in all.
            EnemiesTests.RunUntil(() => EnemyBuffService.I.EndlessNightAdditionalDifficulty == 1, 300);
            PlayerSurvivalSpawner.OnSurvivalEnemySpawned += onSpawn;
            FinalWaveSpawner.OnFinalWaveEnemySpawned += onSpawn;
            try { EnemiesTests.RunUntil(() => spawned.Count > 0, 300); }
            finally { PlayerSurvivalSpawner.OnSurvivalEnemySpawned -= onSpawn; FinalWaveSpawner.OnFinalWaveEnemySpawned -= onSpawn; }

            Assert.Equal(2, BuffService.I.GetActiveBuffs(spawned[0]).Count);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void InTheEndlessNightOnlyTheFinalWavesEnemiesGetTheFinalWaveBuff()
        {
            EnemiesTests.StartShieldedMatch();
            DayNightController.I.dayDuration = DayNightController.I.nightDuration = 1f;
            EnemiesTests.RunUntil(() => DayNightController.I.IsEndlessNight, 1000);
            EnemiesTests.RunUntil(() => EnemyBuffService.I.EndlessNightAdditionalDifficulty == 1, 300);
            // After the final-wave difficulty is raised, final-wave enemies carry three buffs
            // while survival enemies keep two.
            EnemyBuffService.I.IncreaseFinalWaveDifficulty();
            var survival = new List<Unit>();
            var finalWave = new List<Unit>();
            System.Action<Unit> onSurvival = survival.Add, onFinalWave = finalWave.Add;
            PlayerSurvivalSpawner.OnSurvivalEnemySpawned += onSurvival;
            FinalWaveSpawner.OnFinalWaveEnemySpawned += onFinalWave;
            try { EnemiesTests.RunUntil(() => survival.Count > 0 && finalWave.Count > 0, 600); }
            finally { PlayerSurvivalSpawner.OnSurvivalEnemySpawned -= onSurvival; FinalWaveSpawner.OnFinalWaveEnemySpawned -= onFinalWave; }

            Assert.Equal(2, BuffService.I.GetActiveBuffs(survival[0]).Count);
            Assert.Equal(3, BuffService.I.GetActiveBuffs(finalWave[0]).Count);
        }

        [Fact]
        public void ALevelledBuildingBuffsItsTeamsHeroPerLevelAndAHexerDebuffsOnlyItsEnemies()
        {
            var (hero, _) = Arena.Start();
            GameObject banner = Object.Instantiate(GameAssets.Current.Banner, new Vector3(-20f, 0f, 0f), Quaternion.identity);
            banner.GetComponent<NetworkObject>().Spawn();
            // Once the banner joins Player1 it gives the hero 10 armor, and one level up makes it
            // 20.
            banner.GetComponent<Unit>().SetTeam(PlayerTeam.Player1);
            Engine.RunFrames(15);
            Assert.Equal(10f, hero.Stats.Armor);
            banner.GetComponent<LevelModule>().UpgradeLevel(false);
            Assert.Equal(20f, hero.Stats.Armor);

            // The mob beside the hero is on the hexer's side, so it receives no debuff. The hero
            // drops from 20 to 15 armor.
            Unit ally = Arena.Mob(new Vector3(2f, 0f, 0f));
            Unit hexer = Arena.Mob(new Vector3(0f, 0f, 3f), template: GameAssets.Current.Hexer);
            Engine.RunFrames(60);

            Assert.Equal(15f, hero.Stats.Armor);
            Assert.Empty(BuffService.I.GetActiveBuffs(ally));
        }

        [Fact]
        public void HitsOnTheHostsSideShowDamageCritAndHeroDamagePopups()
        {
            var (hero, weapons) = Arena.Start();
            Unit mob = Arena.Mob(new Vector3(0f, 0f, 4f));
            // A crit chance of 1 makes every bow hit a crit. This shows a 30 damage popup and a
            // crit text popup, and the 7 damage taken by the hero shows its own popup.
            weapons.GetWeaponStatsModule(WeaponType.Bow).AddStatModifier(new WeaponStatModifier(WeaponStatType.CritChance, WeaponStatModifierMode.Flat, 1f));

            weapons.EnableWeapon(WeaponType.Bow);
            Engine.RunFrames(40);
            hero.Damageable.TakeDamage(7f, MobHit(mob));
            Engine.Step();

            var popups = Object.FindObjectsByType<DamageNumber>(FindObjectsSortMode.None).Select(d => (d.name, d.number)).ToList();
            Assert.Contains(("Popup_damageNumber(Clone)", 30f), popups);
            Assert.Contains(("Popup_critText(Clone)", 0f), popups);
            Assert.Contains(("Popup_damageToHeroNumber(Clone)", 7f), popups);
        }
    }
}
