/*
 * On the server, adds a Flat bonus to a configurable stat, movement speed by default, each time
 * the owner's team levels up.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Passive/Helma", fileName = "HelmaPassive")]
public class HelmaPassive : PassiveAbilityDefinition
{
    public override PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule) => new Runtime(owner, abilityModule, this);

    public int maxStacks = 1000;
    public float bonusPerStack = 0.02f;
    public StatType statType = StatType.MovementSpeed;

    private class Runtime : PassiveAbilityRuntime
    {
        private StatsModule _stats;
        
        private HelmaPassive Def => (HelmaPassive)Definition;

        public Runtime(Unit owner, AbilityModule module, HelmaPassive def) : base(owner, module, def)
        {
            MaxStacks = def.maxStacks;
            _stats = owner.GetComponent<StatsModule>();
            
            if (owner.IsServer)
            {
                PlayerGameDataManager.I.OnLevelUp += OnLevelUp;
            }
        }

        private void OnLevelUp(PlayerTeam team, int newLevel)
        {
            if (!Owner.IsServer) return;
            if (Owner.Team != team) return;

            // A new modifier is added per level-up and none is removed. After 5 level-ups at 0.02,
            // the stat has +0.1 in total.
            var mod = new StatModifier(Def.bonusPerStack, StatModType.Flat, source: this);
            _stats.AddStatModifier(Def.statType, mod);
        }
    }
}
