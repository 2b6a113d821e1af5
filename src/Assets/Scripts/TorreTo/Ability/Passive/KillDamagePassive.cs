/*
 * Raises the owner's damage for each enemy its team kills, with each copy of the passive capped at
 * its own maximum. All copies on one unit share a state from a weak table keyed by the unit, and
 * each copy registers a slot in order. Only the runtime holding slot 0 handles kill events, so
 * each kill is counted once per unit. A kill goes to the first slot below its cap: that slot's
 * modifier is replaced with a larger one and its runtime's stack count is updated. A later slot
 * starts filling only once earlier ones are full.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

[CreateAssetMenu(menuName = "Torreto/Passive/KillDamagePassive", fileName = "KillDamagePassive")]
public class KillDamagePassive : PassiveAbilityDefinition
{
    public override PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule) => new Runtime(owner, abilityModule, this);

    [Tooltip("Бонус к DamageModifier за каждое убийство (0.001 = 0.1%)")]
    public float damagePerKill = 0.001f;
    [Tooltip("Максимальный суммарный бонус от одного предмета (1.0 = +100%)")]
    public float maxBonus = 1f;

    private class Runtime : PassiveAbilityRuntime
    {
        /// <summary>
        /// Per-copy progress: the bonus reached so far and the modifier currently applied for it.
        /// </summary>
        private class SlotData
        {
            public float DamagePerKill;
            public float MaxBonus;
            public float CurrentBonus;
            public StatModifier CurrentMod;
            public Runtime Owner;
        }

        private class SharedKillState
        {
            private readonly List<SlotData> _slots = new List<SlotData>();
            private Unit _unit;

            public int RegisterSlot(Runtime runtime, float damagePerKill, float maxBonus)
            {
                _slots.Add(new SlotData
                {
                    DamagePerKill = damagePerKill,
                    MaxBonus = maxBonus,
                    CurrentBonus = 0f,
                    CurrentMod = null,
                    Owner = runtime
                });
                return _slots.Count - 1;
            }

            public void Initialize(Unit unit)
            {
                _unit = unit;
            }

            public void OnKill(StatsModule stats)
            {
                if (stats == null || !stats.IsServer)
                    return;

                for (int i = 0; i < _slots.Count; i++)
                {
                    var slot = _slots[i];
                    if (slot.CurrentBonus >= slot.MaxBonus)
                        continue;

                    // With 0.001 per kill and a cap of 1, the bonus climbs 0.001, 0.002 and so on,
                    // and stops at exactly 1.
                    float newBonus = Mathf.Min(slot.CurrentBonus + slot.DamagePerKill, slot.MaxBonus);
                    
                    // The batch wraps the remove and the add, so the stat moves from the old bonus
                    // to the new one in one step.
                    stats.BeginBatchModifiers();
                    
                    if (slot.CurrentMod != null)
                        stats.RemoveStatModifier(StatType.DamageModifier, slot.CurrentMod);

                    slot.CurrentBonus = newBonus;
                    slot.CurrentMod = new StatModifier(newBonus, StatModType.PercentAdd, order: 200, source: slot.Owner);
                    stats.AddStatModifier(StatType.DamageModifier, slot.CurrentMod);
                    
                    stats.EndBatchModifiers();

                    // Stacks mirror the kills counted: a bonus of 0.003 at 0.001 per kill shows 3.
                    slot.Owner.CurrentStacks = Mathf.RoundToInt(slot.CurrentBonus / slot.DamagePerKill);
                    // Only one slot advances per kill.
                    return;
                }
            }
        }

        private static readonly ConditionalWeakTable<Unit, SharedKillState> SharedStates = 
            new ConditionalWeakTable<Unit, SharedKillState>();

        private readonly SharedKillState _shared;
        private readonly int _slotIndex;
        private readonly StatsModule _stats;

        public Runtime(Unit owner, AbilityModule module, KillDamagePassive def) : base(owner, module, def)
        {
            _stats = owner.GetComponent<StatsModule>();
            // The stack limit equals the kills needed to reach the cap: 1 / 0.001 = 1000.
            MaxStacks = Mathf.RoundToInt(def.maxBonus / def.damagePerKill);
            _shared = SharedStates.GetValue(owner, _ => new SharedKillState());
            _shared.Initialize(owner);
            _slotIndex = _shared.RegisterSlot(this, def.damagePerKill, def.maxBonus);

            if (owner.IsServer)
            {
                // Every copy subscribes, but OnUnitKilled lets only slot 0 through.
                SimpleDamageable.UnitKilled += OnUnitKilled;
            }
        }

        private void OnUnitKilled(Unit victim, Unit killer)
        {
            if (!Owner.IsServer) return;
            if (killer == null || victim == null) return;
            // The killer may be any unit on the owner's team, not only the owner, and kills of the
            // killer's own teammates are ignored.
            if (killer.Team != Owner.Team || killer.Team == victim.Team) return;
            if (_slotIndex != 0) return;

            _shared.OnKill(_stats);
        }
    }
}
