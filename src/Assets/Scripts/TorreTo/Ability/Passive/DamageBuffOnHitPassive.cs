/*
 * On the server, turns being hit into a lasting damage increase. A positive hit on a living owner
 * with positive max health adds one more PercentAdd damage modifier and one stack, at most once
 * per Cooldown seconds. The hit amount passes through unchanged.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Passive/DamageBuffOnHitPassive", fileName = "DamageBuffOnHitPassive")]
public class DamageBuffOnHitPassive : PassiveAbilityDefinition
{
    public override PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule) =>
        new Runtime(owner, abilityModule, this);

    public float Cooldown = 3f;
    [Tooltip("Бонус к DamageModifier за каждое срабатывание (0.01 = +1%)")]
    public float damageModifierPerProc = 0.01f;

    private class Runtime : PassiveAbilityRuntime, IIncomingDamageListener
    {
        private readonly DamageBuffOnHitPassive _def;
        private readonly StatsModule _stats;
        private float _lastBuffTime;

        public Runtime(Unit owner, AbilityModule module, DamageBuffOnHitPassive def)
            : base(owner, module, def)
        {
            _def = def;
            _stats = owner.GetComponent<StatsModule>();
            owner.Damageable?.AddIncomingDamageListener(this);
        }

        float IIncomingDamageListener.OnIncomingDamage(float amount, Unit source, Unit target)
        {
            if (!Owner.IsServer || amount <= 0f)
                return amount;

            var dmgble = Owner.Damageable;
            if (dmgble == null || !dmgble.IsAlive)
                return amount;
            
            var maxHp = dmgble.MaxHealth;
            if (maxHp <= 0f)
                return amount;

            // _lastBuffTime starts at 0, so the first proc needs Time.time to reach Cooldown. With
            // a 3 second cooldown, hits at 3.0 and 4.5 give one proc, and the next comes at 6.0 or
            // later.
            if (_lastBuffTime + _def.Cooldown <= Time.time)
            {
                _lastBuffTime = Time.time;
                ApplyDamageBuff();
            }
            
            return amount;
        }
        
        private void ApplyDamageBuff()
        {
            if (_stats == null || !_stats.IsServer)
                return;

            // Each proc adds a separate modifier that is never removed here, so ten procs at 0.01
            // add ten +1% modifiers.
            var mod = new StatModifier(_def.damageModifierPerProc, StatModType.PercentAdd, order: 200, source: this);
            _stats.AddStatModifier(StatType.DamageModifier, mod);
            
            CurrentStacks++;
        }
    }
}
