/*
 * Passive whose stacks build on the server each time an active ability is cast, up to
 * requiredStacks. The next attack that lands with full stacks slows the target and deals extra
 * damage, then clears the stacks.
 */
using System.Collections;
using UnityEngine;

[CreateAssetMenu(menuName = "Torreto/Passive/Battle Sense", fileName = "BattleSensePassive")]
public class BattleSensePassive : PassiveAbilityDefinition
{
    public override PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule) =>
        new Runtime(owner, abilityModule, this);

    public int requiredStacks = 3;
    public float empoweredDamageMultiplier = 2f;

    /// <summary>
    /// Used only when no slowBuffDefinition is set; the buff path uses the buff's own settings.
    /// </summary>
    [Range(0f, 1f)] public float slowPercent = 0.20f;
    public float slowDuration = 3f;
    public BuffDefinition slowBuffDefinition;

    private class Runtime : PassiveAbilityRuntime
    {
        private StatsModule _stats;
        private IAttackModule _attack;

        private BattleSensePassive Def => (BattleSensePassive)Definition;

        public Runtime(Unit owner,
            AbilityModule module,
            BattleSensePassive abilityDefinition) : base(owner, module, abilityDefinition)
        {
            MaxStacks = abilityDefinition.requiredStacks;
            _stats = owner.GetComponent<StatsModule>();
            _attack = owner.Attack;

            // Subscribes only on the server, which is the only place stacks change and the proc
            // runs.
            if (_attack != null && owner.IsServer)
            {
                _attack.AttackPerformed += OnAttackPerformed;
            }
        }

        public override void OnActiveAbilityCast(AbilityDefinition ability)
        {
            if (!Owner.IsServer)
                return;
                            
            // Stacks stop at MaxStacks rather than wrap, so further casts before an attack are
            // wasted.
            if(CurrentStacks < MaxStacks) 
                CurrentStacks++;
        }

        private void OnAttackPerformed(IDamageable target)
        {
            if (!Owner.IsServer)
                return;

            if (CurrentStacks < MaxStacks)
                return;

            if (target == null || !target.IsAlive)
                return;

            if (Def.slowPercent > 0f && Def.slowDuration > 0f)
            {
                var comp = target as Component;
                var targetUnit = comp ? comp.GetComponent<Unit>() : null;
                // The slow applies only to targets that are Units on the server, but the extra
                // damage below applies to any live target.
                if (targetUnit != null && targetUnit.IsServer)
                {
                    if (Def.slowBuffDefinition != null)
                    {
                        BuffService.I.ApplyBuff(targetUnit, Def.slowBuffDefinition, this, TeamUnitBuffPreset.Rarity.Common);
                    }
                    else
                    {
                        var stats = targetUnit.GetComponent<IStatsModule>();
                        if (stats != null)
                        {
                            // With a slowPercent of 0.2 this adds -0.2 as PercentAdd to movement
                            // speed, and values outside 0 to 1 are clamped first.
                            var slowMod = new StatModifier(-Mathf.Clamp01(Def.slowPercent), StatModType.PercentAdd, order: 200, source: this);
                            stats.AddStatModifier(StatType.MovementSpeed, slowMod);
                            // The removal timer runs on the target, so it follows the target's
                            // life, not the owner's.
                            targetUnit.StartCoroutine(RemoveAfter(stats, slowMod, Def.slowDuration));
                        }
                    }
                }
            }

            // The normal hit has already landed, so only the difference is added: a multiplier of
            // 2 adds one more hit of Damage times DamageModifier, and a multiplier of 1 adds
            // nothing.
            target.TakeDamage(_stats.Damage * _stats.DamageModifier * (Def.empoweredDamageMultiplier - 1f), _attack as IDamageSource);

            CurrentStacks = 0;
        }

        private IEnumerator RemoveAfter(IStatsModule stats,
            StatModifier mod,
            float delay)
        {
            // Counts down with Time.time, once per frame, rather than with WaitForSeconds.
            float end = Time.time + delay;
            while (Time.time < end)
                yield return null;
            if (stats != null)
                stats.RemoveStatModifier(StatType.MovementSpeed, mod);
        }
    }
}
