/*
 * Exercises hero and tower weapons in a match: fire modes, networked predicted hits, which weapons
 * start active and where their views sit, stacking of weapon stat modifiers, each weapon kind's
 * reach, pooling of projectiles and VFX, a tower's alternating muzzles, damage falloff over
 * ricochets and chain jumps, on-hit buff explosions and attack feedbacks. Arena builds a match
 * where nothing shoots until a test enables a weapon, places mobs with a set health and measures
 * damage as health lost. Each test then enables weapons, runs frames and compares lost health or
 * scene objects with expected numbers.
 */
using System.Collections.Generic;
using System.Linq;
using GameHost;
using MoreMountains.Feedbacks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
    /// <summary>A match with the host's hero, its weapons all off, no survival waves and the base's towers not shooting,
    /// and enemies placed around it.</summary>
    internal static class Arena
    {
        public static (Unit hero, WeaponControlModule weapons) Start(int clients = 1)
        {
            GameAssets.Current.Tower.GetComponent<LevelScaledBurstRangedAttackModule>().enabled = false;
            Unit hero = MatchFixture.StartMatch(clients)[0];
            WeaponControlModule weapons = hero.GetComponent<WeaponControlModule>();
            weapons.DisableAllWeapons();
            return (hero, weapons);
        }

        /// <summary>A mob (the plain mob template) at a position, its health raised by a stat modifier.</summary>
        public static Unit Mob(Vector3 position, float health = 1000f, GameObject template = null)
        {
            // Falls back to the plain mob template when none is given, then spawns the copy on the
            // network.
            GameObject go = Object.Instantiate(template ?? GameAssets.Current.Mob, position, Quaternion.identity);
            go.GetComponent<NetworkObject>().Spawn();
            Unit mob = go.GetComponent<Unit>();
            // The flat modifier is the gap between the wanted health and the current maximum, so
            // the maximum ends up exactly at the wanted value: with a maximum of 100 and health
            // 1000 it adds +900.
            mob.Stats.AddStatModifier(StatType.Health, new StatModifier(health - mob.Stats.MaxHealth, StatModType.Flat));
            return mob;
        }

        /// <summary>
        /// Damage taken so far; 0 for a mob nothing has hit.
        /// </summary>
        public static float Lost(Unit unit) => unit.Damageable.MaxHealth - unit.Damageable.CurrentHealth;
    }

    public class WeaponsTests : SceneTest
    {
        /// <summary>
        /// Without distribution every mode puts the whole first volley, 20, on the near mob;
        /// distributing a burst across targets leaves 10 on it. The far mob at 20 units must stay
        /// untouched in every case.
        /// </summary>
        [Theory]
        [InlineData(ProjectileFireMode.Burst, false, 20f)]
        [InlineData(ProjectileFireMode.Simultaneous, false, 20f)]
        [InlineData(ProjectileFireMode.FanSpread, false, 20f)]
        [InlineData(ProjectileFireMode.Burst, true, 10f)]
        public void AnActiveWeaponFiresItsVolleyAtAnEnemyInRangeOncePerCooldownReusingPooledProjectiles(ProjectileFireMode mode, bool multiTarget, float firstVolley)
        {
            var (hero, weapons) = Arena.Start();
            WeaponDefinitionBase bow = weapons.GetWeapon(WeaponType.Bow);
            bow.SetField("fireMode", mode).SetField("distributeProjectilesAcrossTargets", multiTarget);
            // Adds one projectile to the bow's volley.
            weapons.GetWeaponStatsModule(WeaponType.Bow).AddStatModifier(new WeaponStatModifier(WeaponStatType.ProjectileCount, WeaponStatModifierMode.Flat, 1f));
            Unit near = Arena.Mob(new Vector3(0f, 0f, 4f)), far = Arena.Mob(new Vector3(0f, 0f, 20f));

            weapons.EnableWeapon(WeaponType.Bow);
            Engine.RunFrames(45);
            Assert.Equal(firstVolley, Arena.Lost(near));
            // 50 more frames covers one cooldown, so the near mob has taken exactly two volleys.
            Engine.RunFrames(50);

            Assert.Equal(2 * firstVolley, Arena.Lost(near));
            Assert.Equal(0f, Arena.Lost(far));
            // Counts arrows, inactive ones included, as the first volley divided by 10: 20 gives
            // 2, 10 gives 1. Any arrow created for the second volley instead of reused from the
            // pool would raise the count.
            Assert.Equal(firstVolley / 10f, Object.FindObjectsByType<ImpactProjectile>(FindObjectsInactive.Include, FindObjectsSortMode.None).Count(p => p.name == "Arrow(Clone)"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AClientsPredictedHitIsAppliedByTheServerWithTheClientAsSource()
        {
            Arena.Start(clients: 2);
            Unit clientHero = MatchFixture.Heroes()[1];
            WeaponDefinitionBase bow = clientHero.WeaponControl.Weapons.First(w => w.WeaponStats.DisplayName == WeaponType.Bow);
            Unit mob = Arena.Mob(new Vector3(4f, 0f, 4f));

            // Delivers the bow's RPCs as if sent by client 1: a normal hit of 15, then a crit of
            // 1000 with source "Explosion". Together they exceed the mob's default 1000 health.
            NetworkManager.Singleton.ReceiveServerRpc(1, bow, "RequestPredictedDamageServerRpc", mob.Damageable.NetId, new HitResult(15f, HitResultType.Normal));
            NetworkManager.Singleton.ReceiveServerRpc(1, bow, "RequestPredictedDamageWithSourceServerRpc", mob.Damageable.NetId, new HitResult(1000f, HitResultType.Crit), "Explosion");

            Assert.False(mob.Damageable.IsAlive);
            // The kill is credited to Player2, the team of the client's hero.
            Assert.Equal(11f, PlayerCoinCounter.I.GetCoins(PlayerTeam.Player2));
        }

        [Fact]
        public void AtMatchStartOnlyTheStartingWeaponIsOnAndEnabledWeaponsTakeTheViewSlotsInOrder()
        {
            Unit hero = MatchFixture.StartMatch(1)[0];
            WeaponControlModule weapons = hero.GetComponent<WeaponControlModule>();
            WeaponType? starting = GameAssets.Current.Faction.startingWeaponUnlock?.weaponToUnlock;
            // Each weapon must be active exactly when it is the faction's starting weapon; with no
            // starting unlock, starting is null and every weapon must be off.
            Assert.All(weapons.Weapons, w => Assert.Equal(w.WeaponStats.DisplayName == starting, w.IsActive));

            GameAssets.Current.BowUnlock.ApplyWeaponUnlock(hero);
            weapons.EnableWeapon(WeaponType.Aura);
            weapons.DisableWeapon(WeaponType.Dagger);
            Assert.True(weapons.IsWeaponEnabled(WeaponType.Bow) && weapons.IsWeaponEnabled(WeaponType.Aura));
            var active = weapons.Weapons.Where(w => w.IsActive).ToList();
            // A weapon's View child is shown exactly when the weapon is active.
            Assert.All(weapons.Weapons, w => Assert.Equal(w.IsActive, w.transform.Find("View").gameObject.activeSelf));
            // Active weapons in list order take Slot0, Slot1 and so on: each view sits at the slot
            // matching its index among the active ones.
            Assert.All(active, w => Assert.Equal(hero.transform.Find("WeaponSlots/Slot" + active.IndexOf(w)).position, w.transform.Find("View").position));
        }

        [Fact]
        public void WeaponStatModifiersStackFlatThenPercentAndFollowTheOwnersStats()
        {
            var (hero, weapons) = Arena.Start();
            WeaponStatsModule stats = weapons.GetWeaponStatsModule(WeaponType.Bow);
            int changes = 0;
            stats.StatsChanged += () => changes++;
            var percent = new WeaponStatModifier(WeaponStatType.Damage, WeaponStatModifierMode.PercentAdd, 0.5f);

            stats.AddStatModifier(new WeaponStatModifier(WeaponStatType.Damage, WeaponStatModifierMode.Flat, 5f));
            stats.AddStatModifier(percent);
            stats.AddStatModifier(new WeaponStatModifier(WeaponStatType.Damage, WeaponStatModifierMode.PercentAdd, 0.5f));
            stats.AddStatModifier(new WeaponStatModifier(WeaponStatType.Damage, WeaponStatModifierMode.PercentMult, 0.1f));
            // Flat is added before percents, PercentAdd values sum and PercentMult multiplies
            // last: (10 + 5) * (1 + 0.5 + 0.5) * 1.1 = 33, so the bow's base damage is 10.
            Assert.Equal(33f, stats.Damage, 3);
            Assert.True(stats.RemoveStatModifier(WeaponStatType.Damage, percent));
            // With one 0.5 removed: 15 * 1.5 * 1.1 = 24.75.
            Assert.Equal(24.75f, stats.Damage, 3);

            hero.Stats.AddStatModifier(StatType.DamageModifier, new StatModifier(1f, StatModType.Flat));
            hero.Stats.AddStatModifier(StatType.Cooldown, new StatModifier(1f, StatModType.Flat));
            // Raising the owner's DamageModifier by 1 doubles the weapon damage, 24.75 to 49.5.
            Assert.Equal(49.5f, stats.Damage, 3);
            Assert.Equal(0.5f, stats.Cooldown, 3);
            // Seven notifications: four adds, one remove and the two owner stat changes.
            Assert.Equal(7, changes);
        }

        [Theory]
        [InlineData(WeaponType.Sword)]
        [InlineData(WeaponType.Bow)]
        [InlineData(WeaponType.Dagger)]
        [InlineData(WeaponType.Aura)]
        [InlineData(WeaponType.FrostWalk)]
        [InlineData(WeaponType.Kameni)]
        [InlineData(WeaponType.Lightning)]
        [InlineData(WeaponType.Clock)]
        [InlineData(WeaponType.StormAnchor)]
        [InlineData(WeaponType.Tornado)]
        [InlineData(WeaponType.Trident)]
        [InlineData(WeaponType.DoubleSoul)]
        [InlineData(WeaponType.HammerChaos)]
        public void EachWeaponKindHurtsAnEnemyInItsReachAndSparesOneOutOfIt(WeaponType kind)
        {
            var (_, weapons) = Arena.Start();
            // One mob 2 units away, well inside every reach, and one 30 units away, outside all of
            // them.
            Unit near = Arena.Mob(new Vector3(0f, 0f, 2f)), far = Arena.Mob(new Vector3(0f, 0f, 30f));

            weapons.EnableWeapon(kind);
            Engine.RunFrames(150);

            Assert.True(Arena.Lost(near) > 0f);
            Assert.Equal(0f, Arena.Lost(far));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ChainLightningsVfxGoesBackToThePoolAndIsReusedByTheNextStrike()
        {
            var (_, weapons) = Arena.Start();
            Arena.Mob(new Vector3(0f, 0f, 2f));
            var seen = new HashSet<GameObject>();

            weapons.EnableWeapon(WeaponType.Lightning);
            // Collects each distinct lightning VFX object seen over 200 steps; exactly one means
            // every strike reused the same pooled object.
            for (int i = 0; i < 200; i++)
            {
                Engine.Step();
                foreach (var vfx in Object.FindObjectsByType<UnityEngine.VFX.VisualEffect>(FindObjectsSortMode.None))
                    if (vfx.name == "ChainLightningVFX(Clone)") seen.Add(vfx.gameObject);
            }

            Assert.Single(seen);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ATowersUnitWeaponAlternatesItsMuzzlesForShotAndMuzzleVfx()
        {
            Arena.Start();
            GameObject tower = Object.Instantiate(GameAssets.Current.UnitTower, new Vector3(20f, 0f, -3f), Quaternion.identity);
            tower.GetComponent<NetworkObject>().Spawn();
            // Tower at x = 20 on the host's team with the mob 6 units ahead of it at the same x.
            tower.GetComponent<Unit>().SetTeam(PlayerTeam.Player1);
            Unit mob = Arena.Mob(new Vector3(20f, 0f, 3f));
            MMF_Player castVfx = tower.GetComponentInChildren<WeaponVFXModule>().transform.Find("CastVFX").GetComponent<MMF_Player>();
            var flying = new HashSet<ImpactProjectile>();
            var starts = new List<Vector3>();
            var vfx = new List<Vector3>();

            tower.GetComponent<WeaponControlModule>().EnableWeapon(WeaponType.Crossbow);
            for (int i = 0; i < 110; i++)
            {
                Engine.Step();
                foreach (ImpactProjectile bolt in Object.FindObjectsByType<ImpactProjectile>(FindObjectsSortMode.None))
                    if (flying.Add(bolt)) { starts.Add(bolt.transform.position); vfx.Add(castVfx.transform.position); }
                // Bolts that went inactive are forgotten, so a pooled bolt fired again is recorded
                // as a new shot.
                flying.RemoveWhere(b => !b.gameObject.activeInHierarchy);
            }

            // Exactly two shots, leaving from x 19.5 and then 20.5, one on each side of the
            // tower's centre.
            Assert.Equal(new[] { 19.5f, 20.5f }, starts.Select(p => Mathf.Round(p.x * 10f) / 10f));
            // The cast VFX stood at the same x as each shot's start, so it follows the muzzle in
            // use.
            Assert.Equal(starts.Select(p => Mathf.Round(p.x * 10f) / 10f), vfx.Select(p => p.x));
            // The two shots together take 18 health from the mob.
            Assert.Equal(18f, Arena.Lost(mob));
        }

        [Theory]
        [InlineData(WeaponType.Bow, new[] { 10f, 7f })]
        [InlineData(WeaponType.Lightning, new[] { 20f, 14f, 9.8f })]
        public void RicochetsAndChainJumpsLoseThirtyPercentPerJump(WeaponType kind, float[] expected)
        {
            var (_, weapons) = Arena.Start();
            // The bow gets one ricochet; it is also added in the Lightning case, where the bow
            // stays off.
            weapons.GetWeaponStatsModule(WeaponType.Bow).AddStatModifier(new WeaponStatModifier(WeaponStatType.Ricochets, WeaponStatModifierMode.Flat, 1f));
            // Mobs 3 units apart along x, one per expected value, all at z = 3.
            Unit[] mobs = expected.Select((_, i) => Arena.Mob(new Vector3(3f * i, 0f, 3f))).ToArray();

            weapons.EnableWeapon(kind);
            Engine.RunFrames(40);

            // Losses are rounded to two places and sorted from highest down, so the order the mobs
            // were hit in does not matter; each jump keeps 70%: 10 then 7, or 20, 14, then 9.8.
            Assert.Equal(expected, mobs.Select(m => (float)System.Math.Round(Arena.Lost(m), 2)).OrderByDescending(l => l));
        }

        [Fact]
        public void ABuffsOnHitExplosionHurtsOthersAroundTheTargetForAFifthOfTheWeaponDamage()
        {
            var (hero, weapons) = Arena.Start();
            // Test-made buff with durationSeconds set to 0 that adds the explosion to the host's
            // on-hit effects.
            BuffDefinition buff = Engine.CreateAsset<BuffDefinition>("Buff_Explosive", b => { b.durationSeconds = 0f; b.onHitEffects.Add(GameAssets.Current.Explosion); });
            BuffService.I.ApplyBuff(hero, buff);
            Unit target = Arena.Mob(new Vector3(0f, 0f, 3f)), beside = Arena.Mob(new Vector3(3f, 0f, 3f)), away = Arena.Mob(new Vector3(0f, 0f, 9.5f));

            weapons.EnableWeapon(WeaponType.Bow);
            Engine.RunFrames(40);

            // The arrow deals 10 to its target, the explosion deals a fifth, 2, to the mob 3 units
            // beside it, and nothing to the one 6.5 units beyond the target.
            Assert.Equal(new[] { 10f, 2f, 0f }, new[] { target, beside, away }.Select(Arena.Lost));
        }

        [Fact]
        public void AnAttackPlaysTheMuzzleFeedbackTheSwingScaledToTheCooldownAndTheSoulsTether()
        {
            var (hero, weapons) = Arena.Start();
            Arena.Mob(new Vector3(0f, 0f, 2f));
            WeaponDefinitionBase bow = weapons.GetWeapon(WeaponType.Bow);
            MMF_Player cast = bow.transform.Find("CastVFX").GetComponent<MMF_Player>();
            Animation swing = weapons.GetWeapon(WeaponType.Sword).GetComponentInChildren<Animation>();
            // A large Cooldown bonus on the owner; the swing's playback speed is expected to
            // follow it.
            hero.Stats.AddStatModifier(StatType.Cooldown, new StatModifier(3f, StatModType.Flat));

            weapons.EnableWeapon(WeaponType.Bow);
            weapons.EnableWeapon(WeaponType.Sword);
            weapons.EnableWeapon(WeaponType.DoubleSoul);
            Engine.RunFrames(10);

            Assert.True(cast.IsPlaying);
            Assert.Equal(bow.transform.Find("Muzzle").position, cast.transform.position);
            Assert.True(swing.IsPlaying("Slash"));
            Assert.Equal(2f, swing["Slash"].speed);
            // The tether's first point must sit 1.2 units above the hero, compared to two decimal
            // places.
            Assert.Equal(0f, Vector3.Distance(hero.transform.position + Vector3.up * 1.2f, Object.FindAnyObjectByType<DoubleSoulLink>().Point1.position), 2);
        }
    }
}
