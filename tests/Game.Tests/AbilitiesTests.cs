/*
 * Exercises abilities and passives in running matches. Each test starts a match through
 * MatchFixture, places mobs with Mob, advances the simulation with Engine.Step or RunFrames, and
 * checks health, buffs, cooldowns, stats and coins. Changes to GameAssets.Current, such as the
 * faction's abilities, are made before StartMatch so the match starts with them. Frame counts
 * follow the tests' own reckoning of 50 frames a second, so 800 frames are 16 s, and mobs are
 * checked against a starting health of 100.
 */
using System.Collections.Generic;
using System.Linq;
using GameHost;
using TorreTo;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
    public class AbilitiesTests : SceneTest
    {
        /// <summary>
        /// Spawns the instance's NetworkObject so the mob exists on the network as well as in the
        /// scene.
        /// </summary>
        static Unit Mob(Vector3 position)
        {
            GameObject mob = Object.Instantiate(GameAssets.Current.Mob, position, Quaternion.identity);
            mob.GetComponent<NetworkObject>().Spawn();
            return mob.GetComponent<Unit>();
        }

        /// <summary>
        /// The primary ability is set on the shared faction asset before StartMatch so the heroes
        /// of the started match carry it; one client gives one hero.
        /// </summary>
        static List<Unit> StartWith(AbilityDefinition primary)
        {
            GameAssets.Current.Faction.primaryAbility = primary;
            return MatchFixture.StartMatch(clients: 1);
        }

        [Fact]
        public void EveryTeamGetsItsFactionsAbilityWhichAutocastsADroneAndStartsItsCooldownOnTheHud()
        {
            var initialized = new List<PlayerTeam>();
            var used = new List<PlayerTeam>();
            System.Action<PlayerTeam> onInit = initialized.Add;
            System.Action<PlayerTeam, AbilityDefinition> onUsed = (t, _) => used.Add(t);
            AbilitiesManager.AbilitiesInitialized += onInit;
            AbilitiesManager.AbilityUsed += onUsed;
            // The handlers sit on static events, so the finally block removes them even when an
            // assertion fails; otherwise they would keep collecting teams in later tests.
            try
            {
                var heroes = MatchFixture.StartMatch(clients: 2, drone: true);
                Engine.RunFrames(2);

                AbilityDefinition drone = GameAssets.Current.DroneAbility;
                // Sorted because the two teams may report in either order.
                Assert.Equal(new[] { PlayerTeam.Player1, PlayerTeam.Player2 }, initialized.OrderBy(t => t));
                Assert.Equal(new[] { PlayerTeam.Player1, PlayerTeam.Player2 }, used.OrderBy(t => t));
                Assert.All(heroes, h => Assert.Same(drone, AbilitiesManager.I.GetAbility(h, 0)));
                Assert.Equal(2, Object.FindObjectsByType<SeekingAuraObject>(FindObjectsSortMode.None).Length);
                Assert.False(AbilitiesManager.I.CanCast(heroes[0], 0));
                // Right after the autocast, the cooldown fraction is near 1 while the HUD image
                // fill is near 0, so the two run in opposite directions.
                Assert.InRange(AbilitiesManager.I.GetCooldownFraction(PlayerTeam.Player1, drone), 0.9f, 1f);
                Assert.InRange(GameObject.Find("Cooldown").GetComponent<UnityEngine.UI.Image>().fillAmount, 0f, 0.1f);

                Engine.RunFrames(800); // 16 s > the 15 s cooldown
                Assert.True(AbilitiesManager.I.CanCast(heroes[0], 0));
                Assert.Empty(Engine.Exceptions);
            }
            finally
            {
                AbilitiesManager.AbilitiesInitialized -= onInit;
                AbilitiesManager.AbilityUsed -= onUsed;
            }
        }

        [Fact]
        public void ConeSlashDamagesEnemiesInTheBoxInFrontOnly()
        {
            var hero = StartWith(GameAssets.Current.ConeSlash)[0];
            Unit front = Mob(hero.transform.position + hero.transform.forward * 2f), behind = Mob(hero.transform.position - hero.transform.forward * 2f);

            // No frame runs before the checks, so the 20 damage to the mob 2 m ahead lands within
            // the cast call itself.
            hero.OrderCastAbility(0);

            Assert.Equal(80f, front.Damageable.CurrentHealth);
            Assert.Equal(100f, behind.Damageable.CurrentHealth);
        }

        [Theory]
        [InlineData(true, 2f)]
        [InlineData(false, 10f)]
        public void DashBleedMovesTheHeroBleedsWhoItCrossesAndCoolsDownShortOnAHit(bool enemyOnPath, float cooldown)
        {
            var hero = StartWith(GameAssets.Current.DashBleed)[0];
            Vector3 start = hero.transform.position;
            // A mob 3 m ahead lies on the 6 m dash path; one 3 m behind does not.
            Unit mob = Mob(start + hero.transform.forward * (enemyOnPath ? 3f : -3f));

            hero.OrderCastAbility(0);
            Engine.Step();

            Assert.Equal(6f, Vector3.Distance(start, hero.transform.position), 2);
            Assert.Equal(enemyOnPath, BuffService.I.GetActiveBuffs(mob).Any(b => b.Definition == GameAssets.Current.DashBleed.bleedBuff));
            Assert.Equal(cooldown, GameAssets.Current.DashBleed.GetCooldownToApply());
            // 110 frames are 2.2 s: past the 2 s cooldown a hit sets but well short of the 10 s
            // one, so CanCast matches enemyOnPath.
            Engine.RunFrames(110); // 2.2 s: as applied by AbilitiesManager, only the short cooldown is over
            Assert.Equal(enemyOnPath, AbilitiesManager.I.CanCast(hero, 0));
        }

        [Fact]
        public void ToggleBuffsSwapsTheHerosStanceOnEachCast()
        {
            var hero = StartWith(GameAssets.Current.ToggleBuffs)[0];
            var toggle = GameAssets.Current.ToggleBuffs;
            // Single also fails the test if both stance buffs or neither is active, so each check
            // proves exactly one stance.
            BuffDefinition Stance() => BuffService.I.GetActiveBuffs(hero).Select(b => b.Definition).Single(d => d == toggle.buffA || d == toggle.buffB);

            hero.OrderCastAbility(0);
            Assert.Same(toggle.buffA, Stance());
            Engine.RunFrames(60);
            hero.OrderCastAbility(0);
            Assert.Same(toggle.buffB, Stance());
        }

        [Fact]
        public void ABattleSenseFactionPassiveCountsTheHerosCastsUpToItsStacks()
        {
            GameAssets.Current.Faction.passiveAbility = GameAssets.Current.Passives[nameof(BattleSensePassive)];
            var hero = StartWith(GameAssets.Current.ToggleBuffs)[0];
            // Four casts, 60 frames apart, against a stack count capped at 3.
            for (int i = 0; i < 4; i++)
            {
                hero.OrderCastAbility(0);
                Engine.RunFrames(60);
            }
            Assert.Equal(3, hero.Abilities.PassiveStacks);
        }

        [Fact]
        public void ABattleSenseAttackAfterEnoughCastsDealsItsMultipliedDamageAndSpendsTheStacks()
        {
            MatchFixture.StartMatch(clients: 1);
            Engine.RunFrames(3);
            Unit tower = Object.FindObjectsByType<PlayerBuilding>(FindObjectsSortMode.None).First(b => b.HouseType == HouseType.Tower).Owner;
            // The runtime is made for the tower with no abilities component, and three cast
            // notifications fill its stacks before any mob exists.
            PassiveAbilityRuntime sense = GameAssets.Current.Passives[nameof(BattleSensePassive)].CreateRuntime(tower, null);
            for (int i = 0; i < 3; i++)
                sense.OnActiveAbilityCast(null);
            Unit mob = Mob(tower.transform.position + Vector3.forward * 5f);
            // Steps until the mob first loses health, for at most 100 frames, so the checks read
            // the state right after the tower's first shot.
            for (int i = 0; i < 100 && mob.Damageable.CurrentHealth == 100f; i++)
                Engine.Step();
            Assert.Equal(0, sense.CurrentStacks);
            Assert.Equal(80f, mob.Damageable.CurrentHealth); // the tower's 10 damage, doubled
        }

        [Fact]
        public void TheDroneDamagesEnemiesInsideSlowsThemBuffsAlliesAndLeavesInTime()
        {
            var hero = MatchFixture.StartMatch(clients: 1, drone: true)[0];
            Engine.Step();
            SeekingAuraObject drone = Object.FindAnyObjectByType<SeekingAuraObject>();
            Unit mob = Mob(drone.transform.position);
            // Teleported 1 m beside the drone, the hero stands inside its zone while the mob
            // stands at its centre.
            hero.GetComponent<FreeLookKinematicController>().Teleport(drone.transform.position + Vector3.right);
            Engine.RunFrames(30);

            Assert.InRange(mob.Damageable.CurrentHealth, 1f, 80f);
            Assert.Contains(BuffService.I.GetActiveBuffs(mob), b => b.Definition.displayName == "Drone Enemy Slow");
            Assert.Contains(BuffService.I.GetActiveBuffs(hero), b => b.Definition.displayName == "Drone Ally Aura");

            mob.GetComponent<NetworkObject>().Despawn();
            Vector3 parked = drone.transform.position;
            Mob(parked + Vector3.left * 4f);
            // The near mob is 4 m away and the elite 6 m away; after 100 frames the drone has left
            // its parked point, sits within 2 m of the elite, and has damaged it.
            Unit far = Mob(parked + Vector3.forward * 6f).SetField("isElite", true); // found through the spatial grid: the drone seeks the elite first
            Engine.RunFrames(100);
            Assert.True(Vector3.Distance(parked, drone.transform.position) > 1f);
            Assert.InRange(Vector3.Distance(drone.transform.position, far.transform.position), 0f, 2f);
            Assert.True(far.Damageable.CurrentHealth < 100f);
            // Counted from the drone's spawn this makes 531 frames, about 10.6 s, past its 10 s
            // lifetime; a destroyed drone compares equal to null through Unity's overloaded ==.
            Engine.RunFrames(400); // the zone lasts 10 s
            Assert.True(drone == null || !drone.IsSpawned);
        }

        [Fact]
        public void TheFactionPassiveGrowsArmorWithLevelsAndAnArtifactsPassiveTurnsHitsIntoGold()
        {
            var hero = MatchFixture.StartMatch(clients: 1)[0];
            hero.Stats.AddStatModifier(StatType.Armor, new StatModifier(10f, StatModType.Flat)); // the knight's armor
            Assert.Equal(10f, hero.Stats.Armor);
            PlayerGameDataManager.I.AddLevel(PlayerTeam.Player1, 4); // level 5: +2 % armor per level
            // 10 armor at level 5 with 2 % a level gives 10 × 1.1 = 11.
            Assert.Equal(11f, hero.Stats.Armor, 3);
            UnityEngine.InputSystem.Keyboard.current.Press(UnityEngine.InputSystem.Key.W); // sliding on the move: +50 flat armor
            Engine.RunFrames(30);
            UnityEngine.InputSystem.Keyboard.current.Press(UnityEngine.InputSystem.Key.LeftCtrl);
            Engine.RunFrames(3);
            // Sliding adds 50 flat before the level multiplier: (10 + 50) × 1.1 = 66. Releasing
            // both keys brings it back to 11.
            Assert.Equal(66f, hero.Stats.Armor, 3);
            UnityEngine.InputSystem.Keyboard.current.Release(UnityEngine.InputSystem.Key.LeftCtrl);
            UnityEngine.InputSystem.Keyboard.current.Release(UnityEngine.InputSystem.Key.W);
            Engine.RunFrames(3);
            Assert.Equal(11f, hero.Stats.Armor, 3);

            TeamUnitBuffPresetService.I.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, "Item_GoldenScale", TeamUnitBuffPreset.Rarity.Rare, "");
            float coins = PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1);
            hero.Damageable.TakeDamage(50f, null);
            Assert.InRange(PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1), coins + 1f, coins + 5f); // 10 % of the damage left after armor
        }

        [Fact]
        public void AMushroomArtifactHealsAnIdleHeroThroughItsServerAndItsClientRuntimeAlsoAfterARemoval()
        {
            var hero = MatchFixture.StartMatch(clients: 1)[0];
            var presets = TeamUnitBuffPresetService.I;
            presets.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, "Buff_Armor", TeamUnitBuffPreset.Rarity.Common, "");
            // A preset is applied and removed first, so the mushroom runtimes below start after a
            // removal.
            presets.RemoveBuff(PlayerTeam.Player1, GameAssets.Current.Buffs.presets.First(p => p.SystemId == "Buff_Armor"));
            // The mushroom item preset is built as an asset during the test and added to the item
            // list before it is applied by its system id.
            GameAssets.Current.Items.presets.Add(Engine.CreateAsset<ItemBuffPreset>("Item_Mushroom", p =>
            {
                p.SetField("systemId", "Item_Mushroom").SetField("_prefabNames", new List<string> { GameAssets.Current.Hero.name });
                p.targetPrefabs.Add(GameAssets.Current.Hero);
                p.onHitEffects = new WeaponOnHitEffect[0];
                p.passiveAbilities = new[] { GameAssets.Current.Passives[nameof(AlienMushroomPassive)] };
            }));
            presets.ApplyPresetForTeamServerRpc(PlayerTeam.Player1, "Item_Mushroom", TeamUnitBuffPreset.Rarity.Rare, "");

            Engine.RunFrames(200); // standing still for 4 s: the regeneration has started
            hero.Damageable.TakeDamage(hero.Stats.MaxHealth * 0.6f, null);
            float health = hero.Damageable.CurrentHealth;
            Engine.RunFrames(40);
            // 7.5 per quarter second over 0.8 s is 3 or 4 ticks, 22.5 or 30, depending on where
            // the ticks fall.
            Assert.InRange(hero.Damageable.CurrentHealth - health, 22f, 31f); // two runtimes: 1.5 × 1200 / 240 per quarter second
        }

        [Fact]
        public void AMushroomPassiveOnTwoHeroesHealsEachAtItsFullRateAndGoesOnWhenTheFirstHolderIsDespawned()
        {
            var heroes = MatchFixture.StartMatch(clients: 2);
            foreach (Unit hero in new[] { heroes[1], heroes[0] }) // the guest's hero gets it first
                GameAssets.Current.Passives[nameof(AlienMushroomPassive)].CreateRuntime(hero, hero.Abilities);
            Engine.RunFrames(200); // standing still for 4 s: the regeneration has started
            foreach (Unit hero in heroes)
                hero.Damageable.TakeDamage(hero.Stats.MaxHealth * 0.6f, null);
            float[] healths = heroes.Select(h => h.Damageable.CurrentHealth).ToArray();
            // 100 frames are 2 s, eight quarter-second ticks of 5: 40 for each hero, with 35 to 45
            // allowing one tick either way.
            Engine.RunFrames(100);
            for (int i = 0; i < heroes.Count; i++)
                Assert.InRange(heroes[i].Damageable.CurrentHealth - healths[i], 35f, 45f); // 1200 / 240 per quarter second each

            // The guest's hero got its runtime first; despawning it must leave the host's runtime
            // healing at the same rate.
            heroes[1].GetComponent<NetworkObject>().Despawn();
            heroes[0].Damageable.TakeDamage(heroes[0].Stats.MaxHealth * 0.6f, null);
            float health = heroes[0].Damageable.CurrentHealth;
            Engine.RunFrames(100);
            Assert.InRange(heroes[0].Damageable.CurrentHealth - health, 35f, 45f); // 1200 / 240 per quarter second
        }

        [Fact]
        public void TheSkullPassiveHitsEnemiesInItsRadiusForAFifthOfTheirHealthEachSecond()
        {
            var hero = MatchFixture.StartMatch(clients: 1)[0];
            Unit near = Mob(hero.transform.position + Vector3.forward * 3f), far = Mob(hero.transform.position + Vector3.forward * 15f);
            GameAssets.Current.Passives[nameof(SkullWithCrystalPassive)].CreateRuntime(hero, hero.Abilities);
            // 51 frames go just past 1 s: one pulse takes a fifth of 100 from the mob 3 m away,
            // while the mob at 15 m is outside the radius.
            Engine.RunFrames(51);
            Assert.Equal(80f, near.Damageable.CurrentHealth);
            Assert.Equal(100f, far.Damageable.CurrentHealth);
        }

        [Fact]
        public void ASkullPassiveGoesOnHittingWhenTheHeroThatGotOneFirstIsDespawned()
        {
            var heroes = MatchFixture.StartMatch(clients: 2);
            foreach (Unit hero in new[] { heroes[1], heroes[0] }) // the guest's hero gets it first
                GameAssets.Current.Passives[nameof(SkullWithCrystalPassive)].CreateRuntime(hero, hero.Abilities);
            heroes[1].GetComponent<NetworkObject>().Despawn();
            Unit near = Mob(heroes[0].transform.position + Vector3.back * 3f);
            Engine.RunFrames(51);
            Assert.Equal(80f, near.Damageable.CurrentHealth);
        }

        [Fact]
        public void AKillBySkullPassivePaysTheTeamOfTheHeroWhoseSkullHit()
        {
            var heroes = MatchFixture.StartMatch(clients: 2);
            foreach (Unit hero in heroes) // the guest's hero gets it last
                GameAssets.Current.Passives[nameof(SkullWithCrystalPassive)].CreateRuntime(hero, hero.Abilities);
            Vector3 away = (heroes[0].transform.position - heroes[1].transform.position).normalized;
            // away points from the guest's hero through the host's hero, so the mob is 3 m from
            // the host's hero and further from the guest's.
            Unit mob = Mob(heroes[0].transform.position + away * 3f); // in reach of the host's hero only
            // 10 health is left, less than the skull's 20 per pulse, so one pulse kills the mob.
            mob.Damageable.TakeDamage(90f, null);
            float[] coins = { PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1), PlayerCoinCounter.I.GetCoins(PlayerTeam.Player2) };
            Engine.RunFrames(51);
            Assert.False(mob.Damageable.IsAlive);
            Assert.True(PlayerCoinCounter.I.GetCoins(PlayerTeam.Player1) > coins[0]);
            Assert.Equal(coins[1], PlayerCoinCounter.I.GetCoins(PlayerTeam.Player2));
        }

        [Fact]
        public void ArroganceStacksOnKillsAndLosesThemWhenTheHeroIsHit()
        {
            var hero = MatchFixture.StartMatch(clients: 1)[0];
            float speed = hero.Stats.MovementSpeed;
            PassiveAbilityRuntime arrogance = GameAssets.Current.Passives[nameof(ArrogancePassive)].CreateRuntime(hero, hero.Abilities);

            arrogance.OnOwnerKilled(null);
            arrogance.OnOwnerKilled(null);
            Assert.Equal(2, arrogance.CurrentStacks);
            // Two stacks give a 1.2 multiplier on movement speed; any hit, here 1 damage, clears
            // them.
            Assert.Equal(speed * 1.2f, hero.Stats.MovementSpeed, 3);

            hero.Damageable.TakeDamage(1f, null);
            Assert.Equal(0, arrogance.CurrentStacks);
            Assert.Equal(speed, hero.Stats.MovementSpeed, 3);

            // on a unit with an attack module its kills count through the attack hook: a tower's shot that kills
            Engine.RunFrames(3);
            Unit tower = Object.FindObjectsByType<PlayerBuilding>(FindObjectsSortMode.None).First(b => b.HouseType == HouseType.Tower).Owner;
            PassiveAbilityRuntime towers = GameAssets.Current.Passives[nameof(ArrogancePassive)].CreateRuntime(tower, null);
            Unit mob = Mob(tower.transform.position + Vector3.forward * 5f);
            // 5 health is left, so the tower's first 10-damage shot kills the mob within the 50
            // frames.
            mob.Damageable.TakeDamage(95f, null);
            Engine.RunFrames(50);
            Assert.False(mob.Damageable.IsAlive);
            Assert.Equal(1, towers.CurrentStacks);
        }
    }
}
