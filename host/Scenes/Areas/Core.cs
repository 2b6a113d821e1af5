/*
 * Makes the assets every scene shares and the first services of each scene. CreateCore builds
 * DemoConfig, the units database, a ranged Mob, the Hero and its visual, the knight faction and
 * the session data. It registers the units database and the factions asset as resources, and other
 * areas then add their modules to Hero. LobbyScene.BuildCore sets up config and networking only.
 * MornfallScene.BuildCore adds the match services, pools, stage manager and day-night controller
 * that later Mornfall steps look up.
 */
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.StandIn;

namespace GameHost
{
    // Core area: the service registry, global configs, the network manager, data, pools and units.
    public sealed partial class GameAssets
    {
        public DemoConfig DemoConfig { get; private set; }
        /// <summary>Unit prefabs by type and faction (Database.UnitsPrefabsDatabase).</summary>
        public UnitsDatabase Units { get; private set; }
        /// <summary>A plain ranged mob template: NetworkObject, CapsuleCollider, StatsModule, SimpleDamageable, NavMeshAgent +
        /// NavMeshAgentMovement, RangedAttackModule (projectile "Arrow"), Unit "Mob" (team Neutral).</summary>
        public GameObject Mob { get; private set; }
        /// <summary>The hero template (FactionDefinition.heroPrefab): NetworkObject, Unit (player character), stats, damageable,
        /// KCC motor + FreeLookKinematicController, UnitVFXModule, PlayerInteract (child "Interact"), HeroVisualHandler,
        /// OwnerNetworkAnimator, PlayerNetworkSetup. Areas add their modules to it from their own CreateX.</summary>
        public GameObject Hero { get; private set; }
        /// <summary>The hero's visual (FactionDefinition heroVisualPrefab): Animator, ViewModule, a renderer.</summary>
        public GameObject HeroVisual { get; private set; }
        /// <summary>The playable faction "knight" whose heroPrefab is Hero.</summary>
        public FactionDefinition Faction { get; private set; }
        /// <summary>
        /// Registered under FactionsAsset.DefaultResourcesPath and also set on the Mornfall
        /// Database.
        /// </summary>
        public FactionsAsset Factions { get; private set; }
        /// <summary>Lobby choices handed to the match (shared by the Lobby's and Mornfall's FactionManager).</summary>
        public LobbySessionData SessionData { get; private set; }

        partial void CreateCore()
        {
            // Demo mode is off. ConfigManager in both scenes receives this one asset.
            DemoConfig = Engine.CreateAsset<DemoConfig>("DemoConfig", c => c.isDemoMode = false);
            Units = Engine.CreateAsset<UnitsDatabase>("UnitPrefabsDatabase");
            // Reachable both as this resource path and through Database.unitsPrefabsDatabase in
            // Mornfall, with both routes leading to the same object.
            Engine.RegisterResource("Data/UnitPrefabsDatabase", Units);

            Mob = Prefab("Mob");
            Mob.AddComponent<NetworkObject>();
            Mob.AddComponent<CapsuleCollider>();
            Mob.AddComponent<StatsModule>();
            Mob.AddComponent<SimpleDamageable>();
            Mob.AddComponent<UnityEngine.AI.NavMeshAgent>();
            Mob.AddComponent<NavMeshAgentMovement>();
            Mob.AddComponent<RangedAttackModule>().SetField("projectileVisualPrefab", Prefab("Arrow"));
            Mob.AddComponent<Unit>().SetField("unitName", "Mob");

            HeroVisual = Prefab("HeroVisual");
            HeroVisual.AddComponent<Animator>();
            HeroVisual.AddComponent<MeshRenderer>();
            HeroVisual.AddComponent<ViewModule>();

            // Core's pieces of the hero. Because CreateCore runs first, Combat can fetch this
            // StatsModule, and Enemies can add SpatialEntity and a spawner child.
            Hero = Prefab("Hero");
            Hero.AddComponent<NetworkObject>();
            Hero.AddComponent<CapsuleCollider>();
            Hero.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
            Hero.AddComponent<FreeLookKinematicController>();
            Hero.AddComponent<StatsModule>();
            Hero.AddComponent<SimpleDamageable>();
            Hero.AddComponent<UnitVFXModule>();
            Hero.AddComponent<TowerBuilderModule>();
            // PlayerInteract lives on a child with its own trigger sphere, not on the hero root.
            GameObject interact = Engine.CreatePrefab("Interact", Hero.transform);
            interact.AddComponent<SphereCollider>().isTrigger = true;
            interact.AddComponent<PlayerInteract>();
            Hero.AddComponent<OwnerNetworkAnimator>();
            Hero.AddComponent<HeroVisualHandler>();
            Hero.AddComponent<PlayerNetworkSetup>();
            Unit hero = Hero.AddComponent<Unit>();
            hero.SetField("unitName", "Hero");
            hero.isPlayerCharacter = true;

            // heroPrefab is set directly and heroVisualPrefab through SetField. The factions asset
            // then lists this one faction.
            Faction = Engine.CreateAsset<FactionDefinition>("Faction_knight", f =>
            {
                f.factionId = "knight";
                f.heroPrefab = Hero;
                f.SetField("heroVisualPrefab", HeroVisual);
            });
            Factions = Engine.CreateAsset<FactionsAsset>("FactionsAsset", a => a.factions.Add(Faction));
            Engine.RegisterResource(FactionsAsset.DefaultResourcesPath, Factions);
            SessionData = Engine.CreateAsset<LobbySessionData>("LobbySessionData");
        }
    }

    public static partial class LobbyScene
    {
        static partial void BuildCore(SceneContext ctx)
        {
            ConfigManager config = ctx.Services.AddComponent<ConfigManager>();
            config.SetField("_demoConfig", ctx.Assets.DemoConfig);

            NetworkManager network = ctx.Place<NetworkManager>("NetworkManager");
            // The NetworkManager gets a UnityTransport, added to its own GameObject, as its
            // transport.
            network.NetworkConfig.NetworkTransport = network.gameObject.AddComponent<UnityTransport>();
        }
    }

    public static partial class MornfallScene
    {
        static partial void BuildCore(SceneContext ctx)
        {
            ConfigManager config = ctx.Services.AddComponent<ConfigManager>();
            config.SetField("_demoConfig", ctx.Assets.DemoConfig);
            ctx.Services.AddComponent<GameManager>();
            // Combat and Enemies later find this Database and set more fields on it, so it must
            // exist before they run.
            ctx.Services.AddComponent<Database>().SetField("unitsPrefabsDatabase", ctx.Assets.Units).SetField("factionsAsset", ctx.Assets.Factions);
            ctx.Services.AddComponent<UnitManager>();
            ctx.Services.AddComponent<GameObjectPool>();
            ctx.Services.AddComponent<VFXSpawner>();
            ctx.Locator.initialServices.Add(ctx.Services.AddComponent<TerrainBoundsProvider>()); // the map's bounds: colliders on the Terrain layer

            // One networked object holds both the network object pool and the spawner.
            GameObject pools = ctx.Place("Pools");
            pools.AddComponent<NetworkObject>();
            pools.AddComponent<NetworkObjectPool>();
            pools.AddComponent<GameObjectSpawner>();

            // Placed bare here; BuildBosses later fills its stageTerrains.
            ctx.Place<NetworkObject>("GameStageManager").gameObject.AddComponent<GameStageManager>();
            ctx.Place<NetworkObject>("DayNightController").gameObject.AddComponent<DayNightController>();
        }
    }
}
