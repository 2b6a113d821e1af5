/*
 * Builds the boss side of the game in two phases. GameAssets.CreateBosses makes one expanding
 * damage-zone prefab and three mob templates on MobTemplate: a final boss and a mini boss whose
 * BossModule patterns all fire that zone, and a stationary mine that explodes into it. It then
 * queues the mini boss at 20 s and the final boss at 40 s on the survival schedule.
 * MornfallScene.BuildBosses lays out three stages of terrain and lighting, the interactable spawn
 * spot, the boss lair and the torch. It also builds the right-side panel with the level quest and
 * the boss HP bars.
 */
using System;
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using Pathfinding;
using TMPro;
using UnityEditor.Events;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace GameHost
{
    // Bosses area: boss templates and their hazards, the level quest chain, the torch and the stages, boss HP bars.
    public sealed partial class GameAssets
    {
        /// <summary>A boss pattern's hazard: a trigger zone growing to its radius, then hitting and launching heroes inside.</summary>
        public GameObject BossZone { get; private set; }
        /// <summary>The stage's final boss (the survival schedule's last entry): a slam at each hero and one predicted ahead of them.</summary>
        public GameObject FinalBoss { get; private set; }
        /// <summary>A mini boss (the schedule's first entry): a slam around itself.</summary>
        public GameObject MiniBoss { get; private set; }
        /// <summary>A boss mine: explodes into a zone when the local hero comes near, and dies.</summary>
        public GameObject Mine { get; private set; }

        partial void CreateBosses()
        {
            LoadStrings("bosses");

            // Created first, because every Pattern call and the mine read this zone's
            // BossDamageZone, and they would throw on a null BossZone.
            BossZone = Prefab("BossDamageZone");
            BossZone.AddComponent<NetworkObject>();
            // The kinematic Rigidbody lets the trigger sphere raise trigger events without physics
            // moving it. ~0 sets every bit of the mask, so the zone hits on all layers.
            BossZone.AddComponent<SphereCollider>().isTrigger = true;
            BossZone.AddComponent<Rigidbody>().isKinematic = true;
            BossZone.AddComponent<BossDamageZone>()
                .SetField("damageLayerMask", (LayerMask)~0).SetField("expansionDuration", 1f).SetField("applyLaunchOnExplosion", true);

            // Health 2000 against the mini boss's 600. FinishMob adds the Unit after BossModule,
            // in the order MobTemplate describes.
            FinalBoss = MobTemplate("FinalBoss", health: 2000f, damage: 25f, speed: 2.5f, range: 2f);
            FinalBoss.AddComponent<FollowerEntity>();
            FinalBoss.AddComponent<EntityMovement>();
            FinalBoss.AddComponent<CollisionDamageAttackModule>();
            // Slam fires first at 2 s, then every 6 s, as one burst at the player's position with
            // a 1 s animation. Cutoff fires first at 4 s, then every 9 s, as two bursts 0.5 s
            // apart at a predicted spot ahead; its 0 duration means no animation.
            FinalBoss.AddComponent<BossModule>().SetField("bossName", "Boss_Warlord").SetField("isFinalBoss", true)
                .SetField("attackPatterns", Patterns(
                    Pattern("Slam", cooldown: 6f, firstUseDelay: 2f, bursts: 1, "PlayerPosition", animation: 1f),
                    Pattern("Cutoff", cooldown: 9f, firstUseDelay: 4f, bursts: 2, "InFrontPredicted", animation: 0f)));
            FinishMob(FinalBoss);

            MiniBoss = MobTemplate("MiniBoss", health: 600f, damage: 15f, speed: 3f, range: 2f);
            MiniBoss.AddComponent<FollowerEntity>();
            MiniBoss.AddComponent<EntityMovement>();
            MiniBoss.AddComponent<CollisionDamageAttackModule>();
            MiniBoss.AddComponent<BossModule>().SetField("bossName", "Boss_Broodmother")
                .SetField("attackPatterns", Patterns(Pattern("Quake", cooldown: 5f, firstUseDelay: 3f, bursts: 1, "OnItsOwnPosition", animation: 0f)));
            FinishMob(MiniBoss);

            // With zero speed and range and no movement module, the mine stays where it is
            // spawned. Its contact module uses the boss zone as its explosion.
            Mine = MobTemplate("Mine", health: 10f, damage: 20f, speed: 0f, range: 0f);
            Mine.AddComponent<LegacyAnimationUnitModule>();
            Mine.AddComponent<ExplosionOnContactAttackModule>().SetField("explosionZonePrefab", BossZone.GetComponent<BossDamageZone>());
            FinishMob(Mine);

            // SpawnSettings is made by CreateEnemies, which runs before this method. Times are in
            // seconds, added in increasing order: the mini boss at 20, the final boss at 40.
            SpawnSettings.bossSpawnSchedule.Add(new SurvivalSpawnSettings.BossSpawnEntry { timeSeconds = 20f, bossPrefab = MiniBoss });
            SpawnSettings.bossSpawnSchedule.Add(new SurvivalSpawnSettings.BossSpawnEntry { timeSeconds = 40f, bossPrefab = FinalBoss });
        }

        // BossAttackPattern is the boss's serialized (internal) pattern class; a prefab file fills it field by field.
        private static readonly Type PatternType = typeof(BossModule).Assembly.GetType("BossAttackPattern");

        /// <summary>
        /// Fills a BossAttackPattern by reflection, with field names as the prefab serializes them.
        /// burstInterval is fixed at 0.5 s. playAnimation is true only for a positive animation,
        /// which also becomes the override, so 1f plays a 1 s animation and 0f plays none.
        /// targeting must name a TargetingMode member exactly, or Enum.Parse throws. If GetType
        /// found no type, CreateInstance receives null and throws.
        /// </summary>
        private object Pattern(string name, float cooldown, float firstUseDelay, int bursts, string targeting, float animation) =>
            Activator.CreateInstance(PatternType)
                .SetField("patternName", name).SetField("cooldown", cooldown).SetField("firstUseDelay", firstUseDelay)
                .SetField("burstCount", bursts).SetField("burstInterval", 0.5f).SetField("attackEffect", BossZone.GetComponent<BossDamageZone>())
                .SetField("targeting", Enum.Parse(PatternType.GetNestedType("TargetingMode"), targeting))
                .SetField("playAnimation", animation > 0f).SetField("animationDurationOverride", animation);

        /// <summary>
        /// Copies the patterns into an array whose element type is BossAttackPattern, the field's
        /// own type, since an object[] could not be assigned to it. Two patterns give a length-2
        /// array.
        /// </summary>
        private static Array Patterns(params object[] patterns)
        {
            Array array = Array.CreateInstance(PatternType, patterns.Length);
            for (int i = 0; i < patterns.Length; i++) array.SetValue(patterns[i], i);
            return array;
        }
    }

    public static partial class MornfallScene
    {
        static partial void BuildBosses(SceneContext ctx)
        {
            // The stages: each has its terrain (ground on the Terrain layer), navmesh graph and tower spots.
            ctx.Place<AstarPath>("AStar");
            // Three stages, where index i is stage i+1. stages and visuals are filled in step, so
            // entry i of each describes the same stage.
            var stages = new GameStageManager.StageTerrain[3];
            var visuals = new List<StageVisualTransition.StageVisuals>();
            for (int i = 0; i < stages.Length; i++)
            {
                GameObject ground = ctx.Place("Terrain_Stage" + (i + 1));
                // Terrain is the layer name CreateEnemies gives layer 8.
                ground.layer = LayerMask.NameToLayer("Terrain");
                // A 1-unit-thick box centred at y -0.5 puts the ground's top at y 0, where the
                // other objects here stand, and covers 400 by 400 units.
                ground.transform.position = new Vector3(0f, -0.5f, 0f);
                ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
                stages[i] = new GameStageManager.StageTerrain
                {
                    terrainMesh = ground,
                    navmeshData = new TextAsset("graph_stage" + (i + 1)),
                    towers = ctx.Place("Towers_Stage" + (i + 1)),
                };
                Light light = ctx.Place("Sun_Stage" + (i + 1)).AddComponent<Light>();
                // The sun dims per stage: 1, 0.75 and 0.5.
                light.intensity = 1f - 0.25f * i;
                visuals.Add(new StageVisualTransition.StageVisuals
                {
                    volume = ctx.Place("Volume_Stage" + (i + 1)).AddComponent<Volume>(),
                    directionalLight = light,
                    objectsToEnable = new List<GameObject>(),
                    objectsToDisable = new List<GameObject>(),
                });
            }
            // Fills the GameStageManager that Core placed, so Core must have run before this step.
            ctx.Find<GameStageManager>().SetField("stageTerrains", stages);
            // The map's interactable objects, placed at the match start and again after each stage change.
            GameObject interactableSpot = ctx.Place("InteractableSpot");
            interactableSpot.transform.position = new Vector3(-60f, 0f, 60f);
            // One spawn spot and one prefab, the asset set's BuffChest.
            ctx.Find<InteractableObjects.InteractableObjectsGenerator>().SetField("prefabs", new List<GameObject> { ctx.Assets.BuffChest })
                .SetField("spawnPoints", new List<Transform> { interactableSpot.transform });
            // activeLight is a separate Sun light, not one of the three stage lights.
            ctx.Place<StageVisualTransition>().SetField("stages", visuals).SetField("activeLight", ctx.Place("Sun").AddComponent<Light>());
            ctx.Place<NetworkObject>("StageCoinCollector").gameObject.AddComponent<StageCoinCollector>();
            ctx.Place<NetworkObject>("LevelQuestManager").gameObject.AddComponent<LevelQuestManager>();

            // The boss lair a hero has to find, its minimap icon shown while the boss is to be summoned.
            GameObject lair = ctx.Place("BossLair");
            lair.transform.position = new Vector3(0f, 0f, 60f);
            lair.AddComponent<SphereCollider>().isTrigger = true;
            // A radius-6 trigger with a kinematic body, as for the boss zone. The icon starts
            // disabled and is handed to BossLairFounder.
            lair.GetComponent<SphereCollider>().radius = 6f;
            lair.AddComponent<Rigidbody>().isKinematic = true;
            MinimapDynamicIcon lairIcon = lair.AddComponent<MinimapDynamicIcon>();
            lairIcon.enabled = false;
            lair.AddComponent<BossLairFounder>().SetField("minimapIcon", lairIcon);

            // The torch (placed by the match), lit once the final boss is down through its interactable.
            Svetoch svetoch = ctx.Find<Svetoch>();
            // Moves a torch already in the scene rather than placing one, so it relies on an
            // earlier step having placed it.
            svetoch.transform.position = new Vector3(0f, 0f, 30f);
            // Records OnInteraction as a persistent listener on the event returned by Interactable
            // for the torch's transform.
            UnityEventTools.AddPersistentListener(Interactable(ctx, svetoch.transform), svetoch.OnInteraction);

            // The right UI panel: the level quest and the boss HP bars.
            GameObject ui = ctx.Place("RightUIPanel");
            GameObject quest = ctx.Place("LevelQuestPanel", ui.transform);
            quest.AddComponent<UILevelQuestPanel>()
                .SetField("questText", ctx.Place("QuestText", quest.transform).AddComponent<TextMeshProUGUI>())
                .SetField("checkmarkIcon", ctx.Place("Checkmark", quest.transform))
                .SetField("pendingIcon", ctx.Place("Pending", quest.transform))
                .SetField("canvasGroup", quest.AddComponent<CanvasGroup>());
            GameObject bosses = ctx.Place("BossHPPanel", ui.transform);
            GameObject multiple = ctx.Place("MultipleBosses", bosses.transform);
            // The multi-boss root starts hidden. The single bar sits outside it, directly under
            // BossHPPanel.
            multiple.SetActive(false);
            bosses.AddComponent<UIBossHPPanel>()
                .SetField("bossHPBar", BossBar(ctx, bosses.transform))
                .SetField("multipleBossesHPPanelRoot", multiple)
                .SetField("multipleBossHPBars", new List<UIBossHPBar> { BossBar(ctx, multiple.transform), BossBar(ctx, multiple.transform) });
            ui.AddComponent<UIBossPanel>();
        }

        private static UIBossHPBar BossBar(SceneContext ctx, Transform parent)
        {
            // Each bar starts inactive. Its child Fill image and its HP and Name texts are wired
            // into UIBossHPBar.
            GameObject bar = ctx.Place("BossHPBar", parent);
            bar.SetActive(false);
            return bar.AddComponent<UIBossHPBar>()
                .SetField("hpFill", ctx.Place("Fill", bar.transform).AddComponent<Image>())
                .SetField("bossHpText", ctx.Place("HP", bar.transform).AddComponent<TextMeshProUGUI>())
                .SetField("bossNameText", ctx.Place("Name", bar.transform).AddComponent<TextMeshProUGUI>());
        }
    }
}
