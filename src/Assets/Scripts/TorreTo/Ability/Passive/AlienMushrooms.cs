/*
 * Unity asset for a passive that heals a unit after it has stood still for a while. Each Runtime
 * built for a unit adds one to that unit's entry in a shared weak table. One coroutine, hosted on
 * PlayerGameDataManager.I, checks every unit in that table every 0.25 seconds. Moving resets a
 * unit's timer and removes its effect. After Delay seconds without moving, the owner shows the
 * effect and the server heals the unit each tick, more for units that hold more copies.
 */
using UnityEngine;
using System.Collections;
using System.Runtime.CompilerServices;
using TorreTo;

[CreateAssetMenu(menuName = "Torreto/Passive/AlienMushroomPassive", fileName = "AlienMushroomPassive")]
public class AlienMushroomPassive : PassiveAbilityDefinition
{
    public override PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule) =>
        new Runtime(owner, abilityModule, this);
    
    /// <summary>
    /// Builds a Runtime and drops the reference, because the constructor alone registers the unit's
    /// counter and may start the shared coroutine.
    /// </summary>
    public override void CreateRuntimeClient(Unit owner, AbilityModule abilityModule)
    {
        new Runtime(owner, abilityModule, this);
    }

    /// <summary>
    /// Keyed weakly by Unit, so a counter lives only as long as its unit is reachable, and all
    /// runtimes for one unit share one counter.
    /// </summary>
    private static readonly ConditionalWeakTable<Unit, AlienMushroomCounter> AlienMushroomCounters =
        new ConditionalWeakTable<Unit, AlienMushroomCounter>();
    /// <summary>
    /// Holds the host that runs the coroutine, so a new coroutine starts only when
    /// PlayerGameDataManager.I has changed.
    /// </summary>
    private static MonoBehaviour _updateHost;

    public float Delay = 3f;
    public float BaseHeal = 1200f;

    private class AlienMushroomCounter
    {
        public int Count;
        public Vector3 LastPosition;
        public float LastMoveTime;
        public bool IsRegenerationStarted;
        public GameObject VfxGo;
    }

    private class Runtime : PassiveAbilityRuntime
    {
        private readonly float _delay;
        private readonly float _baseHeal;

        public Runtime(Unit owner, AbilityModule module, AlienMushroomPassive def)
            : base(owner, module, def)
        {
            _delay = def.Delay;
            _baseHeal = def.BaseHeal;
            // GetValue creates the counter the first time a unit is seen, and Count tracks how
            // many copies the unit has.
            AlienMushroomCounter counter = AlienMushroomCounters.GetValue(owner, _ => new AlienMushroomCounter());
            counter.Count++;
            // Only the first copy on a unit can start the loop, and only if the current host is
            // not already running it.
            if (counter.Count == 1 && _updateHost != PlayerGameDataManager.I)
            {
                counter.LastPosition = owner.transform.position;
                counter.LastMoveTime = Time.time;
                _updateHost = PlayerGameDataManager.I;
                _updateHost.StartCoroutine(UpdateCoroutine());
            }
        }

        /// <summary>
        /// Runs forever on the host and uses this runtime's _delay and _baseHeal for every unit in
        /// the table.
        /// </summary>
        private IEnumerator UpdateCoroutine()
        {
            while (true)
            {
                foreach (var item in AlienMushroomCounters)
                {
                    Unit unit = item.Key;
                    AlienMushroomCounter counter = item.Value;
                    // Skips units that Unity has destroyed but the table still holds.
                    if (!unit)
                        continue;

                    if (counter.LastPosition != unit.transform.position) // If the unit has moved, reset the timer
                    {
                        counter.LastMoveTime = Time.time;
                        counter.LastPosition = unit.transform.position;
                        counter.IsRegenerationStarted = false;
                        if (counter.VfxGo)
                        {
                            VFXSpawner.I.DespawnVFX(counter.VfxGo);
                            counter.VfxGo = null;
                        }
                    }
                    else if (counter.IsRegenerationStarted) // If the timer is over and the unit is not moving, apply healing
                    {
                        if (unit.IsServer)
                        {
                            // Count 1 gives 1200 times 1, so 1200. Count 2 gives 1200 times 1.5,
                            // so 1800. Each extra copy adds half as much as the one before, so the
                            // value never reaches twice the base.
                            float healPerSecond = _baseHeal * (2f - Mathf.Pow(0.5f, counter.Count - 1));
                            // With healPerSecond of 1200 this heals 5 on each 0.25-second tick.
                            float healPerIteration = healPerSecond / 60f * 0.25f;
                            unit.Damageable.RestoreHealth(healPerIteration);
                        }
                    }
                    else if (Time.time - counter.LastMoveTime > _delay)
                    {
                        counter.IsRegenerationStarted = true;
                        if(counter.VfxGo)
                        {
                            VFXSpawner.I.DespawnVFX(counter.VfxGo);
                            counter.VfxGo = null;
                        }
                        // Only the owning client spawns the effect, while the server does the
                        // healing.
                        if(unit.IsOwner)
                            counter.VfxGo = VFXSpawner.I.SpawnVFX(VFXType.AlienMushrooms, unit.transform.position);
                    }
                }
                yield return new WaitForSeconds(0.25f);
            }
        }
    }
}
