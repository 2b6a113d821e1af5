/*
 * Blocks whole hits with charges that refill over time, pooled across every copy of the passive on
 * one unit. Each runtime looks up a shared state in a weak table keyed by its owner, adds one
 * charge and one unit of capacity to it, and registers as an incoming damage listener. On the
 * server, a positive hit first refills any charges whose cooldown has run out. It then spends one
 * charge if any remain, which turns the damage into zero and plays a shield effect for everyone.
 */
using UnityEngine;
using System.Runtime.CompilerServices;
using TorreTo;

[CreateAssetMenu(menuName = "Torreto/Passive/BayunAmuletPassive", fileName = "BayunAmuletPassive")]
public class BayunAmuletPassive : PassiveAbilityDefinition
{
    public override PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule) =>
        new Runtime(owner, abilityModule, this);

    public float CooldownSeconds = 5f;

    private class Runtime : PassiveAbilityRuntime, IIncomingDamageListener
    {
        private readonly float cooldownSeconds;
        private readonly SharedCooldownState sharedState;

        public Runtime(Unit owner, AbilityModule module, BayunAmuletPassive def)
            : base(owner, module, def)
        {
            this.cooldownSeconds = def.CooldownSeconds;
            this.sharedState = SharedStates.GetValue(owner, _ => new SharedCooldownState());
            sharedState.RegisterInstance(this.cooldownSeconds);
            owner.Damageable?.AddIncomingDamageListener(this);
        }

        float IIncomingDamageListener.OnIncomingDamage(float amount, Unit source, Unit target)
        {
            if (!Owner.IsServer || amount <= 0f)
                return amount;

            // Uses the session timer rather than Time.time, so restore times are in session
            // seconds.
            float now = TorreTo.SessionTimerService.I.ElapsedTime;

            // Refilling must run before consuming, so that a charge whose time has come can block
            // this hit.
            sharedState.TryRestore(now);
            if (sharedState.TryConsume(now))
            {
                target?.VFXModule?.ServerPlayHeroVFXForEveryone(HeroViewInternalVFXContainer.HeroVFXType.Shield);
                return 0f;
            }

            return amount;
        }
        
        private static readonly ConditionalWeakTable<Unit, SharedCooldownState> SharedStates =
            new ConditionalWeakTable<Unit, SharedCooldownState>();

        private class SharedCooldownState
        {
            private int capacity;
            private int availableCharges;
            private float cooldownSeconds;
            /// <summary>
            /// A value of -1 means no refill is pending; a real time is set only while charges are
            /// below capacity.
            /// </summary>
            private float nextRestoreTime = -1f;

            public void RegisterInstance(float instanceCooldown)
            {
                capacity += 1;
                availableCharges += 1;

                // The first copy sets the cooldown, and later copies keep the longest one. Copies
                // with 5 and 8 seconds share an 8 second refill.
                if (cooldownSeconds <= 0f)
                {
                    cooldownSeconds = Mathf.Max(0f, instanceCooldown);
                }
                else
                {
                    cooldownSeconds = Mathf.Max(cooldownSeconds, Mathf.Max(0f, instanceCooldown));
                }
            }

            public void TryRestore(float now)
            {
                if (capacity <= 0)
                    return;

                if (availableCharges >= capacity)
                {
                    nextRestoreTime = -1f;
                    return;
                }

                if (nextRestoreTime < 0f)
                {
                    nextRestoreTime = now + cooldownSeconds;
                }

                // Catches up on several charges if time has jumped. With capacity 2, cooldown 5
                // and a refill due at 15, a call at 21 restores one charge (next due 20), then the
                // second, and clears the schedule.
                while (availableCharges < capacity && now >= nextRestoreTime)
                {
                    availableCharges += 1;
                    if (availableCharges < capacity)
                    {
                        nextRestoreTime += cooldownSeconds;
                    }
                    else
                    {
                        nextRestoreTime = -1f;
                        break;
                    }
                }
            }

            public bool TryConsume(float now)
            {
                if (availableCharges <= 0)
                    return false;

                availableCharges -= 1;
                // Spending the first charge from full starts the refill schedule. Spending at t=10
                // with a 5 second cooldown schedules the next refill for 15; later spends keep the
                // existing schedule.
                if (nextRestoreTime < 0f)
                {
                    nextRestoreTime = now + cooldownSeconds;
                }

                return true;
            }
        }
    }
}
