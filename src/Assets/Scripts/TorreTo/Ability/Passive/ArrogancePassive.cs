/*
 * Grants stacking movement speed for kills and drops all of it when the owner takes damage. On the
 * server each runtime listens to its owner's attacks and incoming damage. An attack that leaves
 * its target dead, or a direct OnOwnerKilled call, adds one stack, up to maxStacks. Each stack is
 * backed by its own PercentAdd modifier held in a fixed array. Any positive incoming damage
 * removes every stored modifier and zeroes the stacks, while the damage amount passes through
 * unchanged.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Passive/Arrogance", fileName = "ArrogancePassive")]
public class ArrogancePassive : PassiveAbilityDefinition
{
    public override PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule) =>
        new Runtime(owner, abilityModule, this);

    public int maxStacks = 3;
    public float movementSpeedBonusPerStack = 0.10f;

    private class Runtime : PassiveAbilityRuntime,
        IIncomingDamageListener
    {
        private StatsModule _stats;
        private StatModifier[] _mods;

        private ArrogancePassive Def => (ArrogancePassive)Definition;

        public Runtime(Unit owner,
            AbilityModule module,
            ArrogancePassive def) : base(owner, module, def)
        {
            MaxStacks = def.maxStacks;
            _stats = owner.GetComponent<StatsModule>();
            // There is one slot per possible stack; a slot is filled when its stack is gained and
            // cleared on reset.
            _mods = new StatModifier[MaxStacks];

            if (owner.IsServer)
            {
                var attack = owner.Attack;
                if (attack != null)
                    attack.AttackPerformed += OnAttackPerformed;
                owner.Damageable?.AddIncomingDamageListener(this);
            }
        }

        private void OnAttackPerformed(IDamageable target)
        {
            if (!Owner.IsServer)
                return;

            if (target == null)
                return;

            // An attack whose target is no longer alive counts as a kill. The victim's Unit may be
            // null here, and OnOwnerKilled does not read it.
            if (!target.IsAlive)
                OnOwnerKilled((target as Component)?.GetComponent<Unit>());
        }

        public override void OnOwnerKilled(Unit killed)
        {
            if (!Owner.IsServer)
                return;

            if (CurrentStacks >= MaxStacks)
                return;

            CurrentStacks++;
            // Stack n uses slot n - 1. With the default 0.10 per stack, three stacks give +30%
            // movement speed.
            ApplyStack(CurrentStacks - 1);
        }

        float IIncomingDamageListener.OnIncomingDamage(float amount,
            Unit source,
            Unit target)
        {
            if (!Owner.IsServer)
                return amount;

            if (amount > 0f && CurrentStacks > 0)
            {
                ResetAll();
            }

            return amount;
        }

        private void ApplyStack(int index)
        {
            if (_stats == null || !_stats.IsServer)
                return;

            if (index < 0 || index >= MaxStacks)
                return;

            // An occupied slot never receives a second modifier.
            if (_mods[index] != null)
                return;

            // Negative configured bonuses are clamped to zero, so a stack can never slow the
            // owner.
            float bonus = Mathf.Max(0f, Def.movementSpeedBonusPerStack);
            var mod = new StatModifier(bonus, StatModType.PercentAdd, order: 200, source: this);
            _mods[index] = mod;
            _stats.AddStatModifier(StatType.MovementSpeed, mod);
        }

        private void ResetAll()
        {
            if (_stats != null && _stats.IsServer)
            {
                for (int i = 0; i < _mods.Length; i++)
                {
                    var mod = _mods[i];
                    if (mod != null)
                    {
                        _stats.RemoveStatModifier(StatType.MovementSpeed, mod);
                        _mods[i] = null;
                    }
                }
            }

            // Stacks are zeroed even when the stats module is missing or not on the server.
            CurrentStacks = 0;
        }
    }
}
