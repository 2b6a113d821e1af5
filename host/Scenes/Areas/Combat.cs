using System.Collections.Generic;
using DamageNumbersPro;
using TorreTo.Audio;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;

namespace GameHost
{
    // Combat area: the units' stats values and barrier, hit batching and popups, buffs, enemy scaling, a levelled building
    // that buffs its team's hero and a mob that keeps debuffing the enemies around it.
    public sealed partial class GameAssets
    {
        /// <summary>Database.luckCalculatorSettings, read by BuffService.ApplyBuff (the level-up area sets its own later in the scene).</summary>
        public LuckCalculatorSettings CombatLuck { get; private set; }
        /// <summary>PopUpsManager's Damage Numbers Pro templates, by their field name.</summary>
        public Dictionary<string, DamageNumber> Popups { get; } = new Dictionary<string, DamageNumber>();
        /// <summary>EnemyBuffService's buffs: base (scaled by difficulty), endless night, final wave, final boss, stage.</summary>
        public BuffDefinition EnemyBuff { get; private set; }
        public BuffDefinition StageBuff { get; private set; }
        /// <summary>A player building (BuildingDamageable, LevelModule) whose level gives its team's hero +10 armor per level.</summary>
        public GameObject Banner { get; private set; }
        /// <summary>The team's keep (a key building): spared while another building of the players stands.</summary>
        public GameObject Keep { get; private set; }
        /// <summary>A mob whose MassDebuffer keeps two enemies around it hexed (-5 armor).</summary>
        public GameObject Hexer { get; private set; }
        public BuffDefinition Hex { get; private set; }
        /// <summary>CustomItemDropService.buildingUpgradePrefab (also its drop table): the builder's upgrade (CollectableItemBuilderUpgrade) an elite may drop for its killer's team.</summary>
        public GameObject BuilderUpgrade { get; private set; }

        partial void CreateCombat()
        {
            CombatLuck = Engine.CreateAsset<LuckCalculatorSettings>("LuckCalculatorSettings");
            // The hero's stats: weapon multipliers at 1, no cooldown reduction, one gold multiplier per kill; a barrier
            // that recharges when the Barrier stat is raised.
            Hero.GetComponent<StatsModule>().SetField("baseAttackRange", 1f).SetField("cooldownModifier", 0f).SetField("baseGoldByKill", 1);
            Hero.AddComponent<BarrierModule>();

            foreach (string popup in new[] { "damageNumber", "currencyNumber", "metaCurrencyNumber", "levelUpText", "damageToHeroNumber",
                         "evadeText", "critText", "megaCritText", "lifestealText", "barrierNumber" })
                Popups[popup] = Prefab("Popup_" + popup).AddComponent<DamageNumber>();

            EnemyBuff = Buff("EnemyBuff", StatType.Health, StatModType.PercentAdd, 0.1f);
            StageBuff = Buff("StageBuff", StatType.Armor, StatModType.Flat, 1f);

            Banner = Prefab("Banner");
            Banner.AddComponent<NetworkObject>();
            Banner.AddComponent<BoxCollider>();
            Banner.AddComponent<StatsModule>().SetField("baseMaxHealth", 100f).SetField("baseMaxLevel", 5);
            Banner.AddComponent<BuildingDamageable>();
            Banner.AddComponent<LevelModule>();
            Banner.AddComponent<LevelBasedPlayerBuffEmitter>().stat = StatType.Armor;
            Banner.AddComponent<UnitSoundPlayer>();
            Banner.AddComponent<UnitVFXModule>();
            Banner.AddComponent<SpatialEntity>();
            Banner.AddComponent<Unit>().SetField("unitName", "Banner");

            Keep = Prefab("Keep");
            Keep.AddComponent<NetworkObject>();
            Keep.AddComponent<BoxCollider>();
            Keep.AddComponent<StatsModule>().SetField("baseMaxHealth", 500f);
            Keep.AddComponent<BuildingDamageable>();
            Keep.AddComponent<UnitSoundPlayer>();
            Keep.AddComponent<UnitVFXModule>();
            Keep.AddComponent<SpatialEntity>();
            Keep.AddComponent<Unit>().SetField("unitName", "Keep").SetField("keyBuilding", true);

            Hex = Buff("Hex", StatType.Armor, StatModType.Flat, -5f);
            Hexer = Prefab("Hexer");
            Hexer.AddComponent<NetworkObject>();
            Hexer.AddComponent<CapsuleCollider>();
            Hexer.AddComponent<StatsModule>();
            Hexer.AddComponent<SimpleDamageable>();
            Hexer.AddComponent<UnityEngine.AI.NavMeshAgent>();
            Hexer.AddComponent<NavMeshAgentMovement>();
            Hexer.AddComponent<SpatialEntity>();
            UnitVisionModule vision = Engine.CreatePrefab("Vision", Hexer.transform).AddComponent<UnitVisionModule>();
            vision.detectRadius = 8f;
            Hexer.AddComponent<MassDebuffer>().SetField("debuffDefinition", Hex).SetField("targetCount", 2).SetField("_vision", vision);
            Hexer.AddComponent<Unit>().SetField("unitName", "Hexer");

            BuilderUpgrade = Prefab("BuilderUpgrade");
            BuilderUpgrade.AddComponent<NetworkObject>();
            BuilderUpgrade.AddComponent<CollectableItemBuilderUpgrade>();
        }

        private static BuffDefinition Buff(string name, StatType stat, StatModType type, float value) =>
            Engine.CreateAsset<BuffDefinition>(name, b =>
            {
                b.displayName = name;
                b.durationSeconds = 0f;
                b.modifiers.Add(new StatModifierDefinition { stat = stat, type = type, value = value });
            });
    }

    public static partial class MornfallScene
    {
        static partial void BuildCombat(SceneContext ctx)
        {
            ctx.Find<Database>().SetField("luckCalculatorSettings", ctx.Assets.CombatLuck);
            ctx.Services.AddComponent<DamageBatchManager>();
            PopUpsManager popups = ctx.Services.AddComponent<PopUpsManager>();
            foreach (var popup in ctx.Assets.Popups) popups.SetField(popup.Key, popup.Value);
            if (ctx.Find<MetaCurrencyService>() == null) ctx.Services.AddComponent<MetaCurrencyService>();
            ctx.Place<NetworkObject>("BuffService").gameObject.AddComponent<BuffService>();
            ctx.Place<NetworkObject>("EnemyBuffService").gameObject.AddComponent<EnemyBuffService>()
                .SetField("enemyBuff", ctx.Assets.EnemyBuff).SetField("stageBuff", ctx.Assets.StageBuff)
                .SetField("endlessNightEnemyBuff", ctx.Assets.EnemyBuff).SetField("finalWaveEnemyBuff", ctx.Assets.EnemyBuff)
                .SetField("finalBossBuff", ctx.Assets.EnemyBuff);
            ctx.Services.AddComponent<CustomItemDropService>().SetField("buildingUpgradePrefab", ctx.Assets.BuilderUpgrade)
                .SetField("dropTable", new List<CustomItemDropService.DropEntry> { new CustomItemDropService.DropEntry { prefab = ctx.Assets.BuilderUpgrade } });
        }
    }
}
