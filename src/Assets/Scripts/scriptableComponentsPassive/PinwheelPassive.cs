/*
 * Lowers cooldown while a unit moves. The first copy on each unit starts a coroutine that
 * repeatedly samples the unit's planar speed since the last sample. It swaps the unit's flat
 * Cooldown modifier for one equal to speed × Ratio × copies, capped at MaxBonus × copies.
 * Position, time and the applied modifier are kept in a weak per-unit table so the old modifier
 * can be removed before the new one is added.
 */
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using static UnityEngine.Rendering.DebugUI;


/// <summary>
/// снижение КД при прдвижении. КД снижается на 2% умноженное на растояние которое унит проехал за секунду
/// </summary>
[CreateAssetMenu(fileName = "PinwheelPassive", menuName = "Torreto/Passive/PinwheelPassive")]
public class PinwheelPassive : PassiveAbilityDefinition
{
    [Tooltip("")]
    public float Ratio = 0.02f;
    /// <summary>
    /// Cap per copy; the clamp multiplies it by Count.
    /// </summary>
    public float MaxBonus = 0.3f;
    public override PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule)
    {
        return new Runtime(owner, abilityModule, this);
    }

    private static readonly ConditionalWeakTable<Unit, PinwheelCounter> PinwheelCounters =
        new ConditionalWeakTable<Unit, PinwheelCounter>();
    /// <summary>
    /// Shared by all copies on one unit. The applied modifier is kept so the exact instance can be
    /// removed on the next tick.
    /// </summary>
    private sealed class PinwheelCounter
    {
        public int Count;
        public Vector3 LastPosition;
        public float LastTime;
        public StatModifier StatModifier;
    }
    
    private sealed class Runtime : PassiveAbilityRuntime
    {
        private readonly float _ratio ;
        private readonly float _maxBonus;
        public Runtime(Unit owner, AbilityModule module, PinwheelPassive def)
            : base(owner, module, def)
        {
            _ratio = def.Ratio;
            _maxBonus = def.MaxBonus;
            var value = PinwheelCounters.GetValue(owner, _ => new PinwheelCounter());
            value.Count++;
            if (value.Count == 1)
            {
                // Seeds the first sample so the first tick measures movement since creation.
                value.LastPosition = owner.transform.position;
                value.LastTime = Time.time;
                // A zero modifier gives the coroutine's first RemoveStatModifier call a real
                // instance.
                value.StatModifier = new StatModifier(0, StatModType.Flat);
                owner.StartCoroutine(UpdateCoroutine(value));
            }
        }

        private IEnumerator UpdateCoroutine(PinwheelCounter self)
        {
            while (true)
            {
                foreach (var (owner, counter) in PinwheelCounters)
                {
                    // Each unit's coroutine handles only its own counter, matched by reference.
                    if (counter != self) continue;
                    owner.Stats.RemoveStatModifier(StatType.Cooldown, counter.StatModifier);
                    float speed = 0;
                    // Skips the speed calculation when no time has passed, leaving speed at 0
                    // instead of dividing by a near-zero interval.
                    var dt = Time.time - counter.LastTime;

                    if (dt > 0.0001f)
                    {
                        var pos = owner.transform.position - counter.LastPosition;
                        // Vertical movement is ignored.
                        var planar = new Vector2(pos.x, pos.z);
                        speed = planar.magnitude / dt;
                    }

                    counter.LastPosition = owner.transform.position;
                    counter.LastTime = Time.time;

                    // Example: 5 units moved in 0.4 s gives speed 12.5. With Ratio 0.02 and two
                    // copies that is 0.5, under the 0.6 cap.
                    float percent = Mathf.Clamp(speed * _ratio * counter.Count, 0, _maxBonus* counter.Count);
                    counter.StatModifier = new StatModifier(percent, StatModType.Flat);
                    owner.Stats.AddStatModifier(StatType.Cooldown, counter.StatModifier);
                    // The wait sits inside the matching entry and is 0.4 s divided by the number
                    // of units holding the passive. With 4 units, each unit refreshes every 0.1 s.
                    yield return new WaitForSeconds(0.4f / PinwheelCounters.Count());

                }

            }
        }
    }
}
