using DamageNumbersPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;

namespace GameHost
{
    // Combat area: the units' stats values, hit batching and popups, buffs and enemy scaling.
    public sealed partial class GameAssets
    {
        /// <summary>Database.luckCalculatorSettings, read by BuffService.ApplyBuff (the level-up area sets its own later in the scene).</summary>
        public LuckCalculatorSettings CombatLuck { get; private set; }
        /// <summary>PopUpsManager's Damage Numbers Pro templates, by their field name.</summary>
        public System.Collections.Generic.Dictionary<string, DamageNumber> Popups { get; } = new System.Collections.Generic.Dictionary<string, DamageNumber>();

        partial void CreateCombat()
        {
            CombatLuck = Engine.CreateAsset<LuckCalculatorSettings>("LuckCalculatorSettings");
            // The hero's stats: weapon multipliers at 1, no cooldown reduction, one gold multiplier per kill.
            Hero.GetComponent<StatsModule>().SetField("baseAttackRange", 1f).SetField("cooldownModifier", 0f).SetField("baseGoldByKill", 1);
            Hero.AddComponent<BarrierModule>();

            foreach (string popup in new[] { "damageNumber", "currencyNumber", "metaCurrencyNumber", "levelUpText", "damageToHeroNumber",
                         "evadeText", "critText", "megaCritText", "lifestealText", "barrierNumber" })
                Popups[popup] = Prefab("Popup_" + popup).AddComponent<DamageNumber>();
        }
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
            ctx.Place<NetworkObject>("EnemyBuffService").gameObject.AddComponent<EnemyBuffService>();
        }
    }
}
