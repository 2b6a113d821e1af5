/*
 * Builds the enemy side. CreateEnemies names the layers the enemy code uses and puts heroes into
 * the unit grid, each with its own survival spawner. It then makes four mob templates with
 * MobTemplate and FinishMob, groups them into spawn pools, and builds SurvivalSpawnSettings, which
 * CreateBosses extends. MornfallScene.BuildEnemies places the grid, the spawn and sync services,
 * and the players' base for the final wave. It also places two lairs made by Lair: a constant one
 * of brutes and one woken by an interaction.
 */
using System.Collections.Generic;
using Pathfinding;
using Unity.Netcode;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.StandIn;

namespace GameHost
{
    // Enemies area: the unit spatial grid, survival waves and their warnings, lairs, mob templates (AI, attacks, movement).
    public sealed partial class GameAssets
    {
        /// <summary>Melee mob: A* FollowerEntity movement (EntityMovement), contact damage with knockback.</summary>
        public GameObject Grunt { get; private set; }
        /// <summary>Elite melee mob: a tougher Grunt.</summary>
        public GameObject EliteGrunt { get; private set; }
        /// <summary>Archer: NavMeshAgent movement, server-timed arcing arrows (SimpleAutoRangedAttackModule + ImpactProjectile).</summary>
        public GameObject Archer { get; private set; }
        /// <summary>Brute: CharacterController movement, contact damage; used by the lairs and the final wave.</summary>
        public GameObject Brute { get; private set; }
        public ImpactProjectile Arrow { get; private set; }
        public SurvivalSpawnSettings SpawnSettings { get; private set; }
        public MobSyncSettings MobSync { get; private set; }

        partial void CreateEnemies()
        {
            // The project's layers (tag manager) that the enemies' code names.
            PhysicsWorld.SetLayerName(8, "Terrain");
            // Layers 8 to 11 get names so that LayerMask.NameToLayer finds them. Terrain is used
            // for the stage ground, and PlayerBase for the base trigger below.
            PhysicsWorld.SetLayerName(9, "PlayerBase");
            PhysicsWorld.SetLayerName(10, "PlayerUnitVision");
            PhysicsWorld.SetLayerName(11, "EnemyUnitVision");

            // Heroes are in the unit grid too: mobs see and touch them through it.
            Hero.AddComponent<SpatialEntity>();
            // Each hero prefab carries a PlayerSurvivalSpawner on a child object.
            Prefab("SurvivalSpawner", Hero.transform).AddComponent<PlayerSurvivalSpawner>();

            Arrow = Prefab("Arrow").AddComponent<ImpactProjectile>();

            Grunt = MobTemplate("Grunt", health: 30f, damage: 5f, speed: 3.5f, range: 1.5f);
            // Only Grunt gets a knockback modifier, set to 3.
            Grunt.GetComponent<MobStatsModule>().SetField("knockbackModifier", 3f);
            Grunt.AddComponent<FollowerEntity>();
            Grunt.AddComponent<EntityMovement>();
            Grunt.AddComponent<CollisionDamageAttackModule>();
            FinishMob(Grunt);

            EliteGrunt = MobTemplate("EliteGrunt", health: 120f, damage: 12f, speed: 3f, range: 1.5f);
            EliteGrunt.AddComponent<FollowerEntity>();
            EliteGrunt.AddComponent<EntityMovement>();
            EliteGrunt.AddComponent<CollisionDamageAttackModule>();
            // FinishMob returns the new Unit, so isElite is set on that Unit.
            FinishMob(EliteGrunt).SetField("isElite", true);

            Archer = MobTemplate("Archer", health: 20f, damage: 4f, speed: 3f, range: 8f);
            Archer.AddComponent<NavMeshAgent>();
            Archer.AddComponent<NavMeshAgentMovement>();
            Archer.AddComponent<SimpleAutoRangedAttackModule>().SetField("projectilePrefab", Arrow);
            FinishMob(Archer);

            Brute = MobTemplate("Brute", health: 60f, damage: 8f, speed: 2.5f, range: 1.5f);
            Brute.AddComponent<CharacterController>();
            Brute.AddComponent<CharacterControllerMovement>();
            Brute.AddComponent<CollisionDamageAttackModule>();
            FinishMob(Brute);

            // Pools store Unit components, so each mob must be finished first. The first pool,
            // from step 0, is all grunts. The mixed pool, from step 1, is 70% grunts and 30%
            // archers. The final-wave pool is 60% brutes and 40% elite grunts; it is not in the
            // database's list and is set as finalWavePool instead.
            SurvivalSpawningPool first = Pool("Pool_Grunts", 0, (Grunt, 100f));
            SurvivalSpawningPool mixed = Pool("Pool_Mixed", 1, (Grunt, 70f), (Archer, 30f));
            SurvivalSpawningPool final = Pool("Pool_FinalWave", 0, (Brute, 60f), (EliteGrunt, 40f));
            SurvivalSpawningPoolsDatabase pools = Engine.CreateAsset<SurvivalSpawningPoolsDatabase>("SurvivalSpawningPoolsDB",
                db => db.pools = new List<SurvivalSpawningPool> { first, mixed });
            SpawnSettings = Engine.CreateAsset<SurvivalSpawnSettings>("SurvivalSpawnSettings", s =>
            {
                s.poolsDatabase = pools;
                s.firstPool = first;
                s.finalWavePool = final;
                s.minSpawnRadius = 12f;
                s.maxSpawnRadius = 20f;
                // A straight line from 8 alive at difficulty 0 to 40 at difficulty 25. At 12.5 it
                // gives 8 + 32 × 0.5 = 24.
                s.maxAliveByDifficulty = AnimationCurve.Linear(0f, 8f, 25f, 40f);
                // Bursts start at 10 s and 90 s, with a burstMultiplier of 2.
                s.burstStartTimesSeconds = new List<float> { 10f, 90f };
                s.burstMultiplier = 2f;
            });

            MobSync = Engine.CreateAsset<MobSyncSettings>("MobSyncSettings");
        }

        // A mob as its prefab is authored: network identity, collider, stats, health, grid entry, sight, the three AI
        // strategies and their controller, a coin drop; the movement and attack modules come next, the Unit last.
        private static GameObject MobTemplate(string name, float health, float damage, float speed, float range)
        {
            // Leaves Unit off so callers can add movement and attack modules first and then call
            // FinishMob. Every mob gets a Vision child with a 25-unit detect radius.
            GameObject mob = Prefab(name);
            mob.AddComponent<NetworkObject>();
            mob.AddComponent<CapsuleCollider>();
            mob.AddComponent<MobStatsModule>()
                .SetField("baseMaxHealth", health).SetField("ownDamage", damage)
                .SetField("baseMovementSpeed", speed).SetField("baseAttackRange", range);
            mob.AddComponent<SimpleDamageable>();
            mob.AddComponent<SpatialEntity>();
            Prefab("Vision", mob.transform).AddComponent<UnitVisionModule>().detectRadius = 25f;
            mob.AddComponent<AICombatModule>();
            mob.AddComponent<AICombatPlayerFocusModule>();
            mob.AddComponent<AICombatSiegeModule>();
            mob.AddComponent<AICombatStrategyController>();
            mob.AddComponent<UnitDropModule>();
            mob.AddComponent<TorreTo.Audio.UnitSoundPlayer>();
            return mob;
        }

        /// <summary>
        /// unitName is the mob's GameObject name, so the template name also serves as its unit
        /// name.
        /// </summary>
        private static Unit FinishMob(GameObject mob) => mob.AddComponent<Unit>().SetField("unitName", mob.name);

        /// <summary>
        /// Each entry keeps the prefab's Unit and its chance in percent. GetComponent finds no Unit
        /// on a mob that has not been through FinishMob. minStep goes to minDifficultyStep.
        /// </summary>
        private static SurvivalSpawningPool Pool(string name, int minStep, params (GameObject prefab, float chance)[] entries) =>
            Engine.CreateAsset<SurvivalSpawningPool>(name, p =>
            {
                p.minDifficultyStep = minStep;
                foreach (var (prefab, chance) in entries)
                    p.entries.Add(new SurvivalSpawningPool.EnemyChanceEntry { prefab = prefab.GetComponent<Unit>(), chancePercent = chance });
            });

        // Prefab(name, parent): the meta area's helper of this class.
    }

    public static partial class MornfallScene
    {
        static partial void BuildEnemies(SceneContext ctx)
        {
            GameAssets assets = ctx.Assets;
            ctx.Place<UnitSpatialManager>();
            // Sets the spawn settings on the Database from Core. By now Bosses has already
            // appended its schedule to the same asset.
            ctx.Find<Database>().SetField("survivalSpawnSettings", assets.SpawnSettings);
            ctx.Place<SurvivalSpawnService>();
            ctx.Place<NetworkObject>("SurvivalNotificationService").gameObject.AddComponent<SurvivalNotificationService>();
            ctx.Place<MobSyncManager>().SetField("settings", assets.MobSync);

            // The players' base: the final wave comes at it from all sides.
            GameObject playerBase = ctx.Place("PlayerBase");
            playerBase.layer = LayerMask.NameToLayer("PlayerBase");
            // A trigger sphere of radius 8 at (6, 0, -10) on the PlayerBase layer, handed to
            // FinalWaveSpawner.
            playerBase.transform.position = new Vector3(6f, 0f, -10f);
            SphereCollider baseArea = playerBase.AddComponent<SphereCollider>();
            baseArea.isTrigger = true;
            baseArea.radius = 8f;
            FinalWaveSpawner finalWave = ctx.Place<FinalWaveSpawner>();
            finalWave.playerBaseCollider = baseArea;

            // A lair that keeps its brutes alive, more each day, and one a hero wakes up by interacting with it.
            LairConstantWaveSpawner constantLair = Lair<LairConstantWaveSpawner>(ctx, "ConstantLair", new Vector3(-40f, 0f, 40f), assets.Brute);
            // The constant lair keeps at most 3 brutes alive, and the interactable lair spawns 4
            // grunts.
            constantLair.maxAlive = 3;
            InteractableLairSpawner interactableLair = Lair<InteractableLairSpawner>(ctx, "InteractableLair", new Vector3(40f, 0f, 40f), assets.Grunt);
            interactableLair.countToSpawn = 4;
            // Records Interact, which takes a PlayerTeam, as a persistent listener on the event
            // returned by Interactable for this lair.
            UnityEventTools.AddPersistentListener<PlayerTeam>(Interactable(ctx, interactableLair.transform), interactableLair.Interact);
        }

        /// <summary>
        /// Places a networked lair with a SpawnAnchor child and a single entry of weight 1 for the
        /// given mob. The mob needs a Unit, which FinishMob adds.
        /// </summary>
        private static T Lair<T>(SceneContext ctx, string name, Vector3 position, GameObject unit) where T : BaseLairSpawner
        {
            GameObject lair = ctx.Place(name);
            lair.transform.position = position;
            lair.AddComponent<NetworkObject>();
            T spawner = lair.AddComponent<T>();
            spawner.spawnAnchor = ctx.Place("SpawnAnchor", lair.transform).transform;
            spawner.units.Add(new BaseLairSpawner.SpawnEntry { prefab = unit.GetComponent<Unit>(), weight = 1 });
            return spawner;
        }
    }
}
