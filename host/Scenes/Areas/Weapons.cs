/*
 * Builds the weapon templates and data assets: the hero gets a weapon control with four view
 * slots, then each weapon kind is made by Weapon as a child object from a WeaponStats asset built
 * by Stats, with a projectile template from Projectile and extra children or fields wired per
 * kind. The tower prefab gets its own weapon through the same helpers, with two muzzles. The
 * on-hit explosion and the bow unlock preset come last. Hero and Mob are dereferenced here, so
 * both must exist before CreateWeapons runs.
 */
using MoreMountains.Feedbacks;
using TorreTo.Audio;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;

namespace GameHost
{
    // Weapons area: the hero's weapon control with its view slots and one child weapon of each kind, their stats
    // assets and projectile templates; a tower unit with a two-muzzle unit weapon; the on-hit explosion.
    public sealed partial class GameAssets
    {
        /// <summary>The hero's weapons by kind: stats asset (WeaponStats.DisplayName is the weapon's type).</summary>
        public WeaponStats BowStats { get; private set; }
        public WeaponStats SwordStats { get; private set; }
        public WeaponStats DaggerStats { get; private set; }
        public WeaponStats AuraStats { get; private set; }
        public WeaponStats FrostWalkStats { get; private set; }
        public WeaponStats StonesStats { get; private set; }
        public WeaponStats LightningStats { get; private set; }
        public WeaponStats ClockStats { get; private set; }
        public WeaponStats AnchorStats { get; private set; }
        /// <summary>A tower (team set on spawn) carrying a UnitWeaponDefinition with two muzzles.</summary>
        public GameObject UnitTower { get; private set; }
        public OnHitExplosion Explosion { get; private set; }
        /// <summary>A weapon unlock preset for the hero: the bow.</summary>
        public TeamUnitWeaponUnlockPreset BowUnlock { get; private set; }

        partial void CreateWeapons()
        {
            // Weapons find their targets in the unit grid; hits play the target's VFX.
            if (Mob.GetComponent<SpatialEntity>() == null) Mob.AddComponent<SpatialEntity>();
            if (Mob.GetComponent<UnitVFXModule>() == null) Mob.AddComponent<UnitVFXModule>();

            WeaponControlModule control = Hero.AddComponent<WeaponControlModule>();
            Transform slots = Engine.CreatePrefab("WeaponSlots", Hero.transform).transform;
            // The four slots are spread along the hero's local x: i - 1.5 gives -1.5, -0.5, 0.5
            // and 1.5, centred on the hero, 1.5 up and 0.5 behind.
            Transform[] viewSlots = new Transform[4];
            for (int i = 0; i < viewSlots.Length; i++)
            {
                viewSlots[i] = Engine.CreatePrefab("Slot" + i, slots).transform;
                viewSlots[i].localPosition = new Vector3(i - 1.5f, 1.5f, -0.5f);
            }
            control.SetField("weaponViewSlots", viewSlots);

            // Stats names the asset WeaponStats_Bow and sets DisplayName before running the
            // lambda, so every other value comes from the lambda and unset ones keep the asset's
            // defaults.
            BowStats = Stats(WeaponType.Bow, s => { s.Range = 8f; s.Damage = 10f; s.Cooldown = 1f; s.ProjectileSpeed = 1f; s.Duration = 1f; });
            GameObject bow = Weapon<WeaponDefinition>(BowStats);
            bow.GetComponent<WeaponDefinition>().SetField("projectilePrefab", Projectile<ImpactProjectile>("Arrow"));
            // The bow's muzzle sits 1.2 up and 0.5 forward of the weapon object, which is itself a
            // child of the hero.
            GameObject muzzle = Engine.CreatePrefab("Muzzle", bow.transform);
            muzzle.transform.localPosition = new Vector3(0f, 1.2f, 0.5f);
            bow.GetComponent<WeaponDefinition>().SetField("muzzle", muzzle.transform);
            // Among the hero's weapons, only the bow gets cast and charge feedbacks; the tower's
            // weapon is the only other one.
            MuzzleVfx(bow);

            // The faction's starting weapon (the level-up area's unlock preset names the sword): a melee slash with an attack animation.
            SwordStats = Stats(WeaponType.Sword, s => { s.Range = 2.5f; s.Damage = 8f; s.Cooldown = 1f; s.ProjectileSpeed = 1f; s.Duration = 1f; });
            GameObject sword = Weapon<WeaponDefinition>(SwordStats);
            ImpactProjectile slash = Projectile<ImpactProjectile>("Slash");
            // Marks the slash template as melee; it is the same ImpactProjectile type as the bow's
            // arrow.
            slash.meleeProjectile = true;
            // The 0.2 attack animation delay falls inside the 0.5 s length of the Slash clip added
            // below.
            sword.GetComponent<WeaponDefinition>().SetField("projectilePrefab", slash).SetField("attackAnimationDelay", 0.2f);
            Animation swing = Engine.CreatePrefab("Swing", sword.transform).AddComponent<Animation>();
            // The clip is both named and keyed "Slash" on the Swing child's Animation.
            swing.AddClip(new AnimationClip { name = "Slash", length = 0.5f }, "Slash");
            // Added last, after the Swing child and its Animation already exist under the sword.
            sword.AddComponent<WeaponAnimationController>();

            // The dagger uses the directional definition, and EnemyPiercing is 2.
            DaggerStats = Stats(WeaponType.Dagger, s => { s.Range = 8f; s.Damage = 12f; s.Cooldown = 1f; s.ProjectileSpeed = 1f; s.Duration = 1f; s.EnemyPiercing = 2f; });
            Weapon<WeaponDefinitionDirectional>(DaggerStats).GetComponent<WeaponDefinitionDirectional>()
                .SetField("projectilePrefab", Projectile<PiercingProjectile>("Dagger"));

            // Range and Size are both 3, and useSizeAsRange is set; Duration is 0.
            AuraStats = Stats(WeaponType.Aura, s => { s.Range = 3f; s.Size = 3f; s.Damage = 5f; s.Cooldown = 0.5f; s.Duration = 0f; s.useSizeAsRange = true; });
            // The aura zone template has snapToTerrain turned off.
            Weapon<WeaponAuraDefinition>(AuraStats).GetComponent<WeaponAuraDefinition>()
                .SetField("auraProjectilePrefab", Projectile<WeaponAuraProjectile>("AuraZone").SetField("snapToTerrain", false));

            // Frost walk uses a growing aura: radius 4 via useSizeAsRange, lasting 3.
            FrostWalkStats = Stats(WeaponType.FrostWalk, s => { s.Range = 4f; s.Size = 4f; s.Damage = 6f; s.Cooldown = 1f; s.Duration = 3f; s.useSizeAsRange = true; });
            Weapon<GrowingAuraDefinition>(FrostWalkStats).GetComponent<GrowingAuraDefinition>()
                .SetField("growingAuraPrefab", Projectile<GrowingAuraProjectile>("GrowingAura"));

            // The orbit count is set through ProjectileCount, a float field, here 2.
            StonesStats = Stats(WeaponType.Kameni, s => { s.Range = 3f; s.Damage = 7f; s.Cooldown = 1f; s.ProjectileCount = 2f; });
            Weapon<OrbitWeaponDefinition>(StonesStats).GetComponent<OrbitWeaponDefinition>()
                .SetField("orbitPrefab", Projectile<OrbitProjectile>("Stone"));

            LightningStats = Stats(WeaponType.Lightning, s => { s.Range = 8f; s.Damage = 20f; s.Cooldown = 1f; s.Ricochets = 3f; });
            // This one prefab is also handed to the LightningZone template further down, so
            // changing it changes both weapons' effect.
            GameObject lightningVfx = Prefab("ChainLightningVFX");
            lightningVfx.AddComponent<UnityEngine.VFX.VisualEffect>();
            Weapon<ChainLightningDefinition>(LightningStats).GetComponent<ChainLightningDefinition>().SetField("vfxPrefab", lightningVfx);

            ClockStats = Stats(WeaponType.Clock, s => { s.Range = 3f; s.Size = 3f; s.Damage = 4f; s.Cooldown = 1f; s.Duration = 0f; });
            WeaponClockProjectile clock = Projectile<WeaponClockProjectile>("ClockHands");
            // The hands are children of the dial, so anything the projectile does to vfxSizeRoot's
            // transform carries both hands along.
            Transform dial = Engine.CreatePrefab("Dial", clock.transform).transform;
            clock.SetField("vfxSizeRoot", dial)
                .SetField("secondHandTransform", Engine.CreatePrefab("SecondHand", dial).transform)
                .SetField("minuteHandTransform", Engine.CreatePrefab("MinuteHand", dial).transform);
            Weapon<WeaponClockDefinition>(ClockStats).GetComponent<WeaponClockDefinition>().SetField("clockProjectilePrefab", clock);

            // The storm anchor fires a stationary damage zone; its cooldown of 2 is the longest
            // apart from DoubleSoul's 3.
            AnchorStats = Stats(WeaponType.StormAnchor, s => { s.Range = 3f; s.Size = 3f; s.Damage = 8f; s.Cooldown = 2f; s.Duration = 1f; });
            Weapon<StationaryWeaponDefinition>(AnchorStats).GetComponent<StationaryWeaponDefinition>()
                .SetField("stationaryProjectilePrefab", Projectile<WeaponProjectileDamageZone>("AnchorZone"));

            // Weapons that fire the other projectile kinds: a moving zone, a boomerang, a seeking soul tethered to the hero,
            // lightning zones.
            Weapon<WeaponDefinition>(Stats(WeaponType.Tornado, s => { s.Range = 8f; s.Size = 1.5f; s.Damage = 6f; s.Cooldown = 1f; s.ProjectileSpeed = 1f; s.Duration = 2f; }))
                .GetComponent<WeaponDefinition>().SetField("projectilePrefab", Projectile<WeaponProjectileMovingZone>("Tornado"));
            // Like the tornado above, these stats assets are kept in no property; they stay
            // reachable only through the hero's weapon children.
            Weapon<WeaponDefinition>(Stats(WeaponType.Trident, s => { s.Range = 8f; s.Size = 1f; s.Damage = 9f; s.Cooldown = 1f; s.ProjectileSpeed = 1f; s.Duration = 1f; }))
                .GetComponent<WeaponDefinition>().SetField("projectilePrefab", Projectile<WeaponProjectileBoomerang>("Trident"));
            SeekingAuraProjectile soul = Projectile<SeekingAuraProjectile>("Soul");
            GameObject tether = Engine.CreatePrefab("Tether", soul.transform);
            // The link is wired entirely inside the soul template: back to the soul, to a Point1
            // child, and to a VisualEffect and sound player on the tether.
            DoubleSoulLink link = tether.AddComponent<DoubleSoulLink>();
            link.SeekingAuraProjectile = soul;
            link.Point1 = Engine.CreatePrefab("Point1", tether.transform).transform;
            link.VisualEffect = tether.AddComponent<UnityEngine.VFX.VisualEffect>();
            link.FmodSoundEventPlayer = tether.AddComponent<FmodSoundEventPlayer>();
            Weapon<WeaponDefinition>(Stats(WeaponType.DoubleSoul, s => { s.Range = 8f; s.Size = 1.5f; s.Damage = 5f; s.Cooldown = 3f; s.ProjectileSpeed = 1f; s.Duration = 3f; }))
                .GetComponent<WeaponDefinition>().SetField("projectilePrefab", soul);
            // HammerChaos reuses the stationary definition of the anchor, but fires lightning
            // zones that share the chain lightning VFX prefab.
            Weapon<StationaryWeaponDefinition>(Stats(WeaponType.HammerChaos, s => { s.Range = 4f; s.Size = 4f; s.Damage = 8f; s.Cooldown = 1f; s.Duration = 0.5f; }))
                .GetComponent<StationaryWeaponDefinition>().SetField("stationaryProjectilePrefab", Projectile<LightningZoneProjectile>("LightningZone").SetField("lightningVfxPrefab", lightningVfx));

            UnitTower = Prefab("UnitTower");
            UnitTower.AddComponent<NetworkObject>();
            UnitTower.AddComponent<CapsuleCollider>();
            // The tower's own stats: base attack range 1 and cooldown modifier 0.
            UnitTower.AddComponent<StatsModule>().SetField("baseAttackRange", 1f).SetField("cooldownModifier", 0f);
            UnitTower.AddComponent<SimpleDamageable>();
            UnitTower.AddComponent<UnitSoundPlayer>();
            UnitTower.AddComponent<WeaponControlModule>();
            UnitTower.AddComponent<Unit>().SetField("unitName", "Tower");
            // Passing the tower's transform parents this weapon under UnitTower instead of Hero;
            // the object is named Weapon_Crossbow after DisplayName.
            GameObject towerWeapon = Weapon<UnitWeaponDefinition>(Stats(WeaponType.Crossbow, s => { s.Range = 8f; s.Damage = 9f; s.Cooldown = 1f; s.ProjectileSpeed = 1f; s.Duration = 1f; }), UnitTower.transform);
            UnitWeaponDefinition unitWeapon = towerWeapon.GetComponent<UnitWeaponDefinition>();
            unitWeapon.SetField("projectilePrefab", Projectile<ImpactProjectile>("Bolt"));
            MuzzleVfx(towerWeapon);
            // i = 0 gives the primaryMuzzle at x -0.5, and i = 1 the secondaryMuzzle at x 0.5;
            // both sit 2 up.
            for (int i = 0; i < 2; i++)
            {
                Transform m = Engine.CreatePrefab("Muzzle" + i, towerWeapon.transform).transform;
                m.localPosition = new Vector3(i == 0 ? -0.5f : 0.5f, 2f, 0f);
                unitWeapon.SetField(i == 0 ? "primaryMuzzle" : "secondaryMuzzle", m);
            }

            Explosion = Engine.CreateAsset<OnHitExplosion>("OnHitExplosion", e => { e.EffectName = "Explosion Hazzard"; e.ExplosionRadius = 5f; });
            BowUnlock = Engine.CreateAsset<TeamUnitWeaponUnlockPreset>("Unlock_Bow", p =>
            {
                // systemId repeats the asset name, and _prefabNames holds only the hero's name.
                p.SetField("systemId", "Unlock_Bow").SetField("_prefabNames", new System.Collections.Generic.List<string> { Hero.name });
                p.weaponToUnlock = WeaponType.Bow;
                // Empty arrays rather than null: the preset unlocks the bow and adds no on-hit
                // effects or passives.
                p.onHitEffects = new WeaponOnHitEffect[0];
                p.passiveAbilities = new PassiveAbilityDefinition[0];
            });
        }

        /// <summary>
        /// For example, WeaponType.Sword yields the asset WeaponStats_Sword with DisplayName Sword;
        /// fill runs after DisplayName is set, so it may override it.
        /// </summary>
        private static WeaponStats Stats(WeaponType type, System.Action<WeaponStats> fill) =>
            Engine.CreateAsset<WeaponStats>("WeaponStats_" + type, s => { s.DisplayName = type; fill(s); });

        /// <summary>The weapon's charge and cast feedbacks (WeaponVFXModule), each lasting 0.3 s.</summary>
        private static void MuzzleVfx(GameObject weapon)
        {
            WeaponVFXModule vfx = weapon.AddComponent<WeaponVFXModule>();
            // Each child's name doubles as the WeaponVFXModule field it is assigned to, so a name
            // must match a field exactly.
            foreach (string player in new[] { "CastVFX", "ChargeVFX" })
            {
                MMF_Player feedback = Engine.CreatePrefab(player, weapon.transform).AddComponent<MMF_Player>();
                feedback.TotalDuration = 0.3f;
                vfx.SetField(player, feedback);
            }
        }

        /// <summary>
        /// The template is a prefab outside every scene, holding only the T component.
        /// </summary>
        private static T Projectile<T>(string name) where T : WeaponProjectile => Prefab(name).AddComponent<T>();

        /// <summary>A child weapon of the hero (or another unit): its stats module, its definition with the stats asset and a view.</summary>
        private GameObject Weapon<T>(WeaponStats stats, Transform unit = null) where T : WeaponDefinitionBase
        {
            // Without a unit, the weapon becomes a child of the hero; its name comes from
            // DisplayName, e.g. Weapon_Dagger.
            GameObject weapon = Engine.CreatePrefab("Weapon_" + stats.DisplayName, unit ?? Hero.transform);
            weapon.AddComponent<WeaponStatsModule>();
            T definition = weapon.AddComponent<T>();
            definition.SetField("weaponStats", stats);
            definition.SetField("weaponView", Engine.CreatePrefab("View", weapon.transform));
            return weapon;
        }
    }
}
