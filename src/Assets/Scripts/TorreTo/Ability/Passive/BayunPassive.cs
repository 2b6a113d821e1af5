/*
 * On the server, raises the owner's weapon size and attack range each time the owner's team levels
 * up.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Passive/Bayun", fileName = "BayunPassive")]
public class BayunPassive : PassiveAbilityDefinition
{
    public override PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule) => new Runtime(owner, abilityModule, this);

    public int maxStacks = 1000;
    public float weaponSizeBonusPerStack = 0.02f;
    public float weaponRangeBonusPerStack = 0.02f;

    private class Runtime : PassiveAbilityRuntime
    {
        private StatsModule _stats;
        
        private BayunPassive Def => (BayunPassive)Definition;

        public Runtime(Unit owner, AbilityModule module, BayunPassive def) : base(owner, module, def)
        {
            MaxStacks = def.maxStacks;
            _stats = owner.GetComponent<StatsModule>();
            if (owner.IsServer)
            {
                // The subscription is per runtime, so each copy of the passive adds its own
                // modifiers on every level-up.
                PlayerGameDataManager.I.OnLevelUp += OnLevelUp;
            }
        }

        private void OnLevelUp(PlayerTeam team, int newLevel)
        {
            if (!Owner.IsServer) return;
            if (Owner.Team != team) return;

            // Each level-up adds a new IndependentMultiplicator modifier rather than replacing an
            // earlier one, so the bonuses accumulate across levels. MaxStacks is not consulted
            // here.
            var modSize = new StatModifier(Def.weaponSizeBonusPerStack, StatModType.IndependentMultiplicator, source: this);
            _stats.AddStatModifier(StatType.Size, modSize);
            
            var modRange = new StatModifier(Def.weaponRangeBonusPerStack, StatModType.IndependentMultiplicator, source: this);
            _stats.AddStatModifier(StatType.AttackRange, modRange);
        }
    }
}
