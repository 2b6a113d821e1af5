/*
 * Passive that gives towers near a unit a flat AttackSpeed modifier, scaled by how many copies of
 * the passive that unit holds. Per-unit state lives in a weak table shared by all copies on the
 * unit. Each unit runs one coroutine, but only the runtime stored in a static host field does
 * work. That host walks every unit in the table, adds or removes the modifier on the tower owners'
 * stats on the server, and spawns or despawns marker VFX on the owning client.
 */
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;


/// <summary>
/// +X% к КД перезарядки для всех башен вокруг одного
/// </summary>
[CreateAssetMenu(fileName = "MechanismPassive", menuName = "Torreto/Passive/MechanismPassive")]
public class MechanismPassive : PassiveAbilityDefinition
{
    public float Radius = 20f;
    /// <summary>
    /// Amount per copy, multiplied by the copy count. For example, three copies at 0.3 give a 0.9
    /// flat AttackSpeed modifier.
    /// </summary>
    public float CooldownPercent = 0.3f;

    public override PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule)
    {
        return new Runtime(owner, abilityModule, this);
    }

    /// <summary>
    /// Clients also build a runtime so the counter and coroutine exist there for the VFX. The
    /// instance itself is not kept.
    /// </summary>
    public override void CreateRuntimeClient(Unit owner, AbilityModule abilityModule)
    {
        new Runtime(owner, abilityModule, this);
    }

    /// <summary>
    /// Keyed weakly by unit, so a collected unit drops its entry. Holds the state shared by all
    /// copies of the passive on that unit.
    /// </summary>
    private static readonly ConditionalWeakTable<Unit, MechanismPassiveCounter> MechanismPassiveCounters =
        new ConditionalWeakTable<Unit, MechanismPassiveCounter>();
    private sealed class MechanismPassiveCounter
    {
        public int Count;
        public StatModifier StatModifier;
        /// <summary>
        /// BuffedTowers and VfxGameObjects stay index-aligned on the owning client, where entries
        /// are added to and removed from both together.
        /// </summary>
        public System.Collections.Generic.List<PlayerBuilding> BuffedTowers = new System.Collections.Generic.List<PlayerBuilding>();
        public System.Collections.Generic.List<GameObject> VfxGameObjects = new System.Collections.Generic.List<GameObject>();
    }
    
    private sealed class Runtime : PassiveAbilityRuntime
    {
        private readonly float _radius ;
        private readonly float _cooldownPercent;
        private readonly Unit _unit;
        /// <summary>
        /// Static across all runtimes. The first coroutine to find it empty claims it and alone
        /// processes every unit. The others poll every 0.2 s and take over once the host unit is
        /// destroyed and compares equal to null.
        /// </summary>
        private static Unit _updateHost;
        public Runtime(Unit owner, AbilityModule module, MechanismPassive def)
            : base(owner, module, def)
        {
            _radius = def.Radius;
            _cooldownPercent = def.CooldownPercent;
            _unit = owner;
            // GetValue creates the counter on first use. Only the first copy on a unit starts a
            // coroutine; later copies only raise Count.
            var value = MechanismPassiveCounters.GetValue(owner, _ => new MechanismPassiveCounter());
            value.Count++;
            if (value.Count == 1)
            {
                owner.StartCoroutine(UpdateCoroutine());
            }
        }

        private IEnumerator UpdateCoroutine()
        {
            // Taken from the host runtime, so the host's radius and percent apply to every unit's
            // towers.
            float sqrRadius = _radius * _radius;
            while (true)
            {
                if (_updateHost == null)
                {
                    _updateHost = _unit;
                }

                if (_updateHost != _unit)
                {
                    yield return new WaitForSeconds(0.2f);
                    continue;
                }

                // Waits 0.2 s after each unit, so a full sweep over N units takes N × 0.2 s.
                foreach (var (owner, counter) in MechanismPassiveCounters)
                {
                    if (owner == null) continue;
                    var cooldownPercent = counter.Count * _cooldownPercent;
                    var oldStatModifier = counter.StatModifier;
                    // The modifier is replaced only when it is missing or smaller than Count ×
                    // percent; it is never lowered here.
                    if (counter.StatModifier == null || counter.StatModifier.Value < cooldownPercent)
                    {
                        counter.StatModifier = new StatModifier(cooldownPercent,
                            StatModType.Flat);
                    }
                    
                    var newStatModifier = counter.StatModifier;
                    // A replaced modifier makes every currently buffed tower lose the old one
                    // below, then get re-added with the new one in this same pass.
                    bool statModChanged = oldStatModifier != newStatModifier;
                    var building = PlayerBaseManager.I.GetAllPlayerBuildings().ToList();
                    for (int i = 0; i < building.Count; i++)
                    {
                        var playerBuilding = building[i];
                        if (playerBuilding.HouseType == HouseType.Tower)
                        {
                            var dist = (playerBuilding.transform.position - owner.transform.position).sqrMagnitude;
                            // Towers with dist greater than sqrRadius are dropped, and towers with
                            // dist less than or equal to sqrRadius are added, so a tower exactly
                            // on the edge stays buffed.
                            if ((dist > sqrRadius || statModChanged) && counter.BuffedTowers.Contains(playerBuilding))
                            {
                                int index = counter.BuffedTowers.IndexOf(playerBuilding);
                                counter.BuffedTowers.RemoveAt(index);
                                // Stats change only on the server; VFX change only on the owning
                                // client.
                                if (owner.IsServer)
                                {
                                    playerBuilding.Owner.Stats.RemoveStatModifier(StatType.AttackSpeed,
                                        oldStatModifier);
                                }

                                if (owner.IsOwner)
                                {
                                    // Uses the same index as the removed tower, which relies on
                                    // the two lists being aligned.
                                    VFXSpawner.I.DespawnVFX(counter.VfxGameObjects[index]);
                                    counter.VfxGameObjects.RemoveAt(index);
                                }
                            }

                            if (!counter.BuffedTowers.Contains(playerBuilding) && dist <= sqrRadius)
                            {
                                counter.BuffedTowers.Add(playerBuilding);
                                if (owner.IsServer)
                                {
                                    playerBuilding.Owner.Stats
                                        .AddStatModifier(StatType.AttackSpeed, newStatModifier);   
                                }

                                if (owner.IsOwner)
                                {
                                    // The marker spawns 12 units above the tower.
                                    var vfx = VFXSpawner.I.SpawnVFX(VFXType.Mechanims, playerBuilding.transform.position + Vector3.up*12);
                                    counter.VfxGameObjects.Add(vfx);   
                                }
                            }
                        }
                    }

                    yield return new WaitForSeconds(0.2f);
                }
            }
        }
    }
}
