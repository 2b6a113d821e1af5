/*
 * Builds the base area's prefabs and data, then places the base into a scene. CreateBase assembles
 * the soldier first, because the barracks spawner and its house entry reference it. The barracks
 * and tower then share the common Building shape, each with its own attack or income parts.
 * CreateBase also creates the barracks buff pool, the stats and prefab databases (registering the
 * prefab database as a resource), and the card, cost and production panel templates. BuildBase
 * points the scene's Database and UIManager at those assets and supplies services and HUD through
 * LevelUpParts.Borrow. It then lays out building spots for one and two players under
 * PlayerBaseManager and registers the build panel as an initial service.
 */
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // Base area: base level and costs, building spots, houses (barracks) and towers, the build panel and the cost/production panels.
    public sealed partial class GameAssets
    {
        /// <summary>Barracks: a building with income (ExpIncome, GoldIncome), levels, a paid upgrade and a soldier every trainingTime.</summary>
        public GameObject Barracks { get; private set; }
        /// <summary>Tower: bursts of Level projectiles at enemies in range (LevelScaledBurstRangedAttackModule), AutoTower frees its spot on death.</summary>
        public GameObject Tower { get; private set; }
        /// <summary>The knight's barracks soldier (HousesDatabase faction entry): movement, grid entry, AI combat, contact strikes, team set by its barracks.</summary>
        public GameObject Soldier { get; private set; }
        /// <summary>
        /// Per house type: size, cost, display name and, for the barracks, its buff pool.
        /// </summary>
        public HousesStatsDatabase HouseStats { get; private set; }
        /// <summary>
        /// Per house type: the prefab plus its default visual and faction visual.
        /// </summary>
        public HousesDatabase Houses { get; private set; }
        public UIBuildingButton BuildingCard { get; private set; }
        public UICostPanel CostPanel { get; private set; }
        public UIProductionPanel ProductionPanel { get; private set; }

        partial void CreateBase()
        {
            // The Unit is added last, after every module the soldier uses, matching the order
            // Building documents for buildings.
            Soldier = Prefab("Soldier");
            Soldier.AddComponent<NetworkObject>();
            Soldier.AddComponent<CapsuleCollider>();
            Soldier.AddComponent<StatsModule>();
            Soldier.AddComponent<SimpleDamageable>();
            Soldier.AddComponent<SpatialEntity>();
            Soldier.AddComponent<UnityEngine.AI.NavMeshAgent>().radius = 0.5f;
            Soldier.AddComponent<NavMeshAgentMovement>();
            // Vision lives on a child object with a 15-unit detect radius.
            Engine.CreatePrefab("Vision", Soldier.transform).AddComponent<UnitVisionModule>().detectRadius = 15f;
            Soldier.AddComponent<AICombatModule>();
            Soldier.AddComponent<AICombatStrategyController>();
            Soldier.AddComponent<CollisionDamageAttackModule>().SetField("rehitCooldown", 1f); // a strike of its 10 damage a second on what it walks into
            Soldier.AddComponent<Unit>().SetField("unitName", "Soldier");

            Barracks = Building("Barracks", HouseType.Barracks);
            // Building has already added the StatsModule, so these calls set its base incomes
            // rather than creating a new one.
            Barracks.GetComponent<StatsModule>().SetField("baseExpIncome", 60f).SetField("baseGoldIncome", 60f);
            UnitSpawner spawner = Barracks.AddComponent<UnitSpawner>();
            // The spawner holds the soldier's Unit component, so each trained soldier is a clone
            // of the whole soldier prefab.
            spawner.soldierPrefab = Soldier.GetComponent<Unit>();
            spawner.trainingTime = 5f;
            spawner.soldiersPerBarracks = 2f;
            spawner.assignToPlayerSquadInsteadOfRally = true; // each soldier joins its team hero's squad
            Barracks.AddComponent<Unit>().SetField("unitName", "Barracks");
            Upgrade(Barracks, cost: 10); // the level-1 base upgrade cost; later ones come with BaseUpgradeCostChanged

            ImpactProjectile bolt = Prefab("TowerBolt").AddComponent<ImpactProjectile>();
            Tower = Building("Tower", HouseType.Tower);
            // The tower's StatsModule gets a 12-unit attack range and 10 own damage; the barracks
            // keeps the component's defaults for both.
            Tower.GetComponent<StatsModule>().SetField("baseAttackRange", 12f).SetField("ownDamage", 10f);
            Tower.AddComponent<LevelScaledBurstRangedAttackModule>().SetField("projectilePrefab", bolt);
            // IsAutoreapir is switched off only on the tower's BuildingDamageable; the barracks
            // leaves it as the component sets it.
            Tower.GetComponent<BuildingDamageable>().IsAutoreapir = false;
            Unit tower = Tower.AddComponent<Unit>().SetField("unitName", "Tower");
            AutoTower auto = Tower.AddComponent<AutoTower>();
            // AutoTower is given the tower's own Unit and PlayerBuilding, both on the same prefab.
            auto.Owner = tower;
            auto.PlayerBuilding = Tower.GetComponent<PlayerBuilding>();

            // Two buffs are offered per activation from a pool of two presets.
            BuildingDefinition barracksBuffs = new BuildingDefinition { BuffsPerActivation = 2 };
            barracksBuffs.presets.AddRange(new[] { StatPreset("Building_Health", StatType.Health, StatModType.Flat, 20f), StatPreset("Building_Damage", StatType.DamageModifier, StatModType.PercentAdd, 0.1f) });
            // Probabilities are set by index, so index 0 is Building_Health and index 1 is
            // Building_Damage, following the AddRange order above. Reordering that list moves the
            // weights with it.
            barracksBuffs.SetProbability(0, 50f);
            barracksBuffs.SetProbability(1, 50f);
            UniqueUpgrades.presets.AddRange(barracksBuffs.presets); // a picked building buff is found by its id
            // The barracks costs 10 to build and carries the buff pool. The tower costs 0 and has
            // no building definition.
            HouseStats = Engine.CreateAsset<HousesStatsDatabase>("HousesStatsDatabase", d => d.entries = new List<HouseStatsEntry>
            {
                new HouseStatsEntry { prefabType = HouseType.Barracks, buildingSize = BuildingSize.Large_building, cost = 10, displayName = "Barracks", buildingDefinition = barracksBuffs },
                new HouseStatsEntry { prefabType = HouseType.Tower, buildingSize = BuildingSize.Tower, cost = 0, displayName = "Tower" },
            });
            Houses = Engine.CreateAsset<HousesDatabase>("HousePrefabsDatabase", d =>
            {
                d.factionsAsset = Factions;
                // Only the barracks entry names a barracks soldier; the tower passes null.
                d.houseEntries.Add(HouseEntry(HouseType.Barracks, Barracks, Visual("BarracksVisual"), Soldier.GetComponent<Unit>()));
                d.houseEntries.Add(HouseEntry(HouseType.Tower, Tower, Visual("TowerVisual"), null));
            });
            // Code that loads the houses database from HousesDatabase.DefaultResourcesPath
            // receives this instance.
            Engine.RegisterResource(HousesDatabase.DefaultResourcesPath, Houses);

            BuildingCard = Prefab("BuildingCard").AddComponent<UIBuildingButton>();
            // Each text field gets its own named text child created by LevelUpParts.Text on the
            // card.
            BuildingCard.SetField("buildingName", LevelUpParts.Text(BuildingCard.gameObject, "Name"))
                .SetField("buildingIcon", Engine.CreatePrefab("Icon", BuildingCard.transform).AddComponent<Image>())
                .SetField("hotkey", LevelUpParts.Text(BuildingCard.gameObject, "Hotkey"))
                .SetField("costText", LevelUpParts.Text(BuildingCard.gameObject, "Cost"))
                .SetField("descriptionText", LevelUpParts.Text(BuildingCard.gameObject, "Description"));

            CostPanel = Prefab("CostPanel").AddComponent<UICostPanel>();
            CostPanel.gameObject.AddComponent<RectTransform>();
            // If PlayerControls has no Player/Interact action, a fresh button action bound to the
            // E key is used, so the reference created below always wraps an action.
            UnityEngine.InputSystem.InputAction interact = PlayerControls.FindAction("Player/Interact")
                ?? new UnityEngine.InputSystem.InputAction("Interact", UnityEngine.InputSystem.InputActionType.Button, "<Keyboard>/e");
            CostPanel.SetField("interactionAction", UnityEngine.InputSystem.InputActionReference.Create(interact)).SetField("hotkeyText", LevelUpParts.Text(CostPanel.gameObject, "Hotkey")).SetField("costText", LevelUpParts.Text(CostPanel.gameObject, "Cost"))
                .SetField("buildLocalizedText", LevelUpParts.Text(CostPanel.gameObject, "Build"))
                .SetField("builderUpgradeLocalizedText", LevelUpParts.Text(CostPanel.gameObject, "BuilderUpgrade"))
                .SetField("maxLevelLocalizedText", LevelUpParts.Text(CostPanel.gameObject, "MaxLevel"));
            // Each of the seven names becomes both a child object and the private field of the
            // same name.
            foreach (string part in new[] { "costObject", "buildObject", "builderUpgradeObject", "maxLevelObject", "_goldIcon", "_towerIcon", "_metaCurrencyIcon" })
                CostPanel.SetField(part, Engine.CreatePrefab(part, CostPanel.transform));

            LoadStrings("base");

            // The production panel gets a fill image and a time text as children.
            ProductionPanel = Prefab("ProductionPanel").AddComponent<UIProductionPanel>();
            ProductionPanel.SetField("fillImage", Engine.CreatePrefab("Fill", ProductionPanel.transform).AddComponent<Image>())
                .SetField("timeText", LevelUpParts.Text(ProductionPanel.gameObject, "Time"));
        }

        // A building as its prefab is authored: network identity, collider, stats, repairable health, levels, the building itself
        // and its faction visual; the Unit comes after the area's modules.
        GameObject Building(string name, HouseType type)
        {
            // Every building gets these components in this order. Callers then add their own
            // modules and, last, the Unit.
            GameObject go = Prefab(name);
            go.AddComponent<NetworkObject>();
            go.AddComponent<BoxCollider>();
            // Buildings cap at level 20; the upgrade interactable is paid again up to that level.
            go.AddComponent<StatsModule>().SetField("baseMaxLevel", 20);
            go.AddComponent<BuildingDamageable>();
            go.AddComponent<UnitVFXModule>();
            go.AddComponent<TorreTo.Audio.UnitSoundPlayer>();
            go.AddComponent<LevelModule>();
            go.AddComponent<PlayerBuilding>().SetField("initialHouseType", type);
            go.AddComponent<HouseVisualHandler>();
            return go;
        }

        // The building's paid upgrade: its interactable (cost = the team's base upgrade cost) asks for a level and a buff pick.
        static void Upgrade(GameObject building, int cost)
        {
            // The upgrade trigger is a child of the building, separate from the building's own
            // BoxCollider.
            GameObject child = Engine.CreatePrefab("Upgrade", building.transform);
            child.AddComponent<SphereCollider>().isTrigger = true;
            PlayerInteractable interactable = child.AddComponent<PlayerInteractable>();
            // The cost passed in becomes the interactable's starting cost.
            interactable.initialCost = cost;
            interactable.ShowCostPanel = true;
            interactable.SetField("oneShot", false); // paid again at every level
            // The event is created here because the listener below is added to this instance.
            interactable.onInteractTeam = new UnityEngine.Events.UnityEvent<PlayerTeam>();
            // The building's PlayerBuilding, added by Building, must already exist; otherwise the
            // listener target would be a method on null. Each use forwards the interacting team to
            // TryRequestBuildingBuffSelection.
            UnityEditor.Events.UnityEventTools.AddPersistentListener(interactable.onInteractTeam, building.GetComponent<PlayerBuilding>().TryRequestBuildingBuffSelection);
        }

        /// <summary>
        /// Each call makes a new visual prefab with a MeshRenderer; nothing is shared between
        /// buildings.
        /// </summary>
        GameObject Visual(string name)
        {
            GameObject visual = Prefab(name);
            visual.AddComponent<MeshRenderer>();
            return visual;
        }

        /// <summary>
        /// One visual serves as both the default visual and the single faction visual for Faction.
        /// </summary>
        HouseEntry HouseEntry(HouseType type, GameObject prefab, GameObject visual, Unit soldier) => new HouseEntry
        {
            prefabType = type, prefab = prefab, visualPrefab = visual,
            factionVisuals = new List<FactionVisualEntry> { new FactionVisualEntry { faction = Faction, visualPrefab = visual, barracksSoldierPrefab = soldier } },
        };
    }

    public static partial class MornfallScene
    {
        static partial void BuildBase(SceneContext ctx)
        {
            GameAssets a = ctx.Assets;
            // The scene's Database is given both house databases built in CreateBase.
            ctx.Find<Database>().SetField("houseStatsDatabase", a.HouseStats).SetField("housePrefabsDatabase", a.Houses);
            LevelUpParts.Borrow(ctx, "Loot", () => ctx.Place<NetworkObject>("PlayerCoinCounter").gameObject.AddComponent<PlayerCoinCounter>());
            LevelUpParts.Borrow(ctx, "Meta", () => ctx.Services.AddComponent<MetaCurrencyService>());
            LevelUpParts.Borrow(ctx, "Combat", () =>
            {
                PopUpsManager popups = ctx.Services.AddComponent<PopUpsManager>();
                // Every public DamageNumber field of PopUpsManager gets its own template prefab,
                // named after the field.
                foreach (System.Reflection.FieldInfo popup in typeof(PopUpsManager).GetFields())
                    if (popup.FieldType == typeof(DamageNumbersPro.DamageNumber)) popups.SetField(popup.Name, GameAssets.Prefab(popup.Name).AddComponent<DamageNumbersPro.DamageNumber>());
                return popups;
            });
            LevelUpParts.Borrow(ctx, "Hud", () =>
            {
                // The HUD root is placed under the scene canvas, and the panel and its fill images
                // and texts are its children.
                Transform hud = ctx.Place("PlayerHud", ctx.Find<Canvas>().transform).transform;
                return ctx.Place("PlayersPanel", hud).AddComponent<UIPlayersPanel>()
                    .SetField("hpFill", ctx.Place("HpFill", hud).AddComponent<Image>()).SetField("barrierFill", ctx.Place("BarrierFill", hud).AddComponent<Image>())
                    .SetField("hpText", ctx.Place("Hp", hud).AddComponent<TextMeshProUGUI>()).SetField("barrierText", ctx.Place("Barrier", hud).AddComponent<TextMeshProUGUI>())
                    .SetField("coinCountText", ctx.Place("Coins", hud).AddComponent<TextMeshProUGUI>());
            });
            LevelUpParts.Borrow(ctx, "Settings", () => ctx.Services.AddComponent<InputSchemeService>());
            // The MainCamera tag is what Camera.main looks up.
            LevelUpParts.Borrow(ctx, "HeroControl", () =>
            {
                Camera camera = ctx.Place<Camera>("Main Camera");
                camera.tag = "MainCamera";
                return camera;
            });
            // The A* graph that a house's navmesh cut updates.
            if (ctx.Find<AstarPath>() == null) ctx.Place<AstarPath>("A*");
            // UIManager clones these two panel templates.
            ctx.Find<UIManager>().SetField("costPanelPrefab", a.CostPanel).SetField("productionPanelPrefab", a.ProductionPanel);

            // Layouts for one and two players: per team a large spot and two tower spots, walls from level 10.
            GameObject walls = ctx.Place("Walls");
            // The two layouts are separate objects, so team 0's spots exist once in each layout.
            GameObject[] layouts = { ctx.Place("BaseLayout_1P"), ctx.Place("BaseLayout_2P") };
            // With players = 2 and i = 1, the team is Teams[1] and the origin is (40, 0, 20). That
            // gives a large spot there and tower spots at (34, 0, 26) and (46, 0, 26). The loops
            // place 3 spots in the one-player layout and 6 in the two-player layout.
            for (int players = 1; players <= 2; players++)
                for (int i = 0; i < players; i++)
                {
                    PlayerTeam team = Teams[i];
                    Transform parent = layouts[players - 1].transform;
                    Vector3 origin = new Vector3(i * 40f, 0f, 20f);
                    Spot(ctx, parent, team, BuildingSize.Large_building, HouseType.None, origin);
                    Spot(ctx, parent, team, BuildingSize.Tower, HouseType.Tower, origin + new Vector3(-6f, 0f, 6f));
                    Spot(ctx, parent, team, BuildingSize.Tower, HouseType.Tower, origin + new Vector3(6f, 0f, 6f));
                }
            // The layouts array has four slots, and only the first two are filled.
            ctx.Place<NetworkObject>("PlayerBaseManager").gameObject.AddComponent<PlayerBaseManager>()
                .SetField("wallsObject", walls).SetField("buildWallsOnLevel", 10).SetField("baseLevelUpsPerAutoTower", 2)
                .SetField("baseLayoutsByPlayerCount", new GameObject[] { layouts[0], layouts[1], null, null });

            // The build panel with its card template.
            Transform ui = ctx.Find<Canvas>().transform;
            GameObject panel = ctx.Place("BuildingPanel", ui);
            GameObject text = ctx.Place("SpotType", panel.transform);
            // The build panel is added to initialServices of the ServiceLocator that must already
            // sit on the services object.
            ctx.Services.GetComponent<ServiceLocator>().initialServices.Add(panel.AddComponent<UIBuildingPanel>()
                .SetField("buildingButtonPrefab", a.BuildingCard).SetField("buttonsContainer", ctx.Place("Cards", panel.transform).transform)
                .SetField("spotTypeText", text.AddComponent<TextMeshProUGUI>()).SetField("textContainer", text)
                .SetField("buildingTypeImage", ctx.Place("SpotIcon", panel.transform).AddComponent<Image>())
                .SetField("tooltip", ctx.Place("Tooltip", panel.transform)).SetField("rerollButton", ctx.Place("Reroll", panel.transform)));
        }

        // A building spot: its network object, the placeholder visual and the interactable whose use opens the build panel,
        // on the spot's own trigger (the CapsuleCollider BuildingSpot adds), which hiding the spot switches off.
        static void Spot(SceneContext ctx, Transform layout, PlayerTeam team, BuildingSize size, HouseType type, Vector3 position)
        {
            GameObject go = ctx.Place($"Spot_{team}_{size}", layout);
            go.transform.position = position;
            go.AddComponent<NetworkObject>();
            // The spot keeps its team, size, intended house type and placeholder visual in private
            // fields set by name.
            BuildingSpot spot = go.AddComponent<BuildingSpot>().SetField("initialTeam", team).SetField("buildingSize", size)
                .SetField("housePrefabType", type).SetField("visual", ctx.Place("Placeholder", go.transform));
            PlayerInteractable interactable = go.AddComponent<PlayerInteractable>();
            interactable.SetField("mode", PlayerInteractable.InteractionMode.PressToInteract); // paid: the cost is checked before use
            interactable.ShowCostPanel = true;
            interactable.onInteractTeam = new UnityEngine.Events.UnityEvent<PlayerTeam>();
            // Each use of the spot passes the interacting team to BuildingSpot.Interact.
            UnityEditor.Events.UnityEventTools.AddPersistentListener(interactable.onInteractTeam, spot.Interact);
        }
    }
}
