/*
 * Runs a passive that, every interval, damages a locked set of enemies near its owner until those
 * enemies die. All runtimes of this passive on one owner share a single counter. The first runtime
 * starts the only damage loop, and each later runtime just raises the counter, which multiplies
 * how many targets that loop may hold. Targets come from a spatial grid query and stay targeted
 * across ticks, even if they move away. A slot is refilled only after its target dies. Bosses take
 * flat damage scaled by the global difficulty modifier; other enemies take a share of their max
 * health.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using static UnityEngine.Rendering.DebugUI;

/// <summary>
/// Наносит урон 20% от максимального ХП ближайшим 3 по радиусу врагам (при нескольких скелетах кол-во объектов складывается). Если несколько скелетов, то кол-во объектов  складывается. Кулдаун 1 сек
/// </summary>
[CreateAssetMenu(fileName = "SkullWithCrystal", menuName = "Torreto/Passive/SkullWithCrystal")]
public class SkullWithCrystalPassive : PassiveAbilityDefinition, IDamageSource
{
    [Header("Импакт VFX")]
    public VFXType ImpactVfx;
    [Tooltip("")]
    public float DamageHpPercent = 0.2f;
    public float DamageByBossPerDifficulty = 10f;
    public int MaxEnemies = 3;
    public float Radius = 5;
    public float Interval = 1;

    /// <summary>
    /// Keyed weakly by unit, so an entry lives only as long as its unit is referenced elsewhere,
    /// and every runtime on the same owner gets the same counter object.
    /// </summary>
    private static readonly ConditionalWeakTable<Unit, SkullWithCrystalCounter> _skullWithCrystalCounters =
        new ConditionalWeakTable<Unit, SkullWithCrystalCounter>();
    private string _sourceName;
    private Unit _sourceUnit;
    private PlayerTeam _team;

    public string SourceName => _sourceName;
    public Unit SourceUnit => _sourceUnit;

    public PlayerTeam Team => _team;
    
    public void PlayAttackSound()
    {
    }

    public void PlayHitSound(Vector3? position = null)
    {
    }
    
    private sealed class SkullWithCrystalCounter
    {
        public int Count;
    }
    
    /// <summary>
    /// Fills the definition's IDamageSource values from this owner before building the runtime; the
    /// runtime itself deals damage through its own proxy built from the same name, owner and team.
    /// </summary>
    public override PassiveAbilityRuntime CreateRuntime(Unit owner, AbilityModule abilityModule)
    {
        _sourceName = "SkullWithCrystal";
        _sourceUnit = owner;
        _team = owner.Team;
        return new Runtime(owner, abilityModule, this);
    }

    private sealed class Runtime : PassiveAbilityRuntime
    {
        private readonly VFXType _impactVfx;
        private readonly IDamageSource _source;
        /// <summary>
        /// These initial values are always replaced by the definition's values in the constructor.
        /// </summary>
        private readonly float _damageHpPercent = 0.2f;
        private readonly float _damageByBossPerDifficulty = 10f;
        private readonly int _maxEnemies = 3;
        private readonly float _radius = 1;
        private readonly float _interval = 1;
        private readonly SkullWithCrystalCounter _skullWithCrystalCounter;
        public Runtime(Unit owner, AbilityModule module, SkullWithCrystalPassive def)
            : base(owner, module, def)
        {
            _damageHpPercent = def.DamageHpPercent;
            _damageByBossPerDifficulty = def.DamageByBossPerDifficulty;
            _maxEnemies = def.MaxEnemies;
            _radius = def.Radius;
            _interval = def.Interval;
            _impactVfx = def.ImpactVfx;
            _source = new DamageSourceProxy(def.SourceName, owner, owner.Team);
            _skullWithCrystalCounter = _skullWithCrystalCounters.GetValue(owner, _ => new SkullWithCrystalCounter());
            _skullWithCrystalCounter.Count ++;
            // Only the first copy on an owner starts the loop, so stacked copies share one loop
            // that uses this first runtime's radius, interval and damage settings.
            if (_skullWithCrystalCounter.Count == 1)
            {
                owner.StartCoroutine(UpdateCoroutine());
            }
        }

        private IEnumerator UpdateCoroutine()
        {
            List<IDamageable> enemiesInRadius = new List<IDamageable>();
            HashSet<IDamageable> targetedEnemies = new HashSet<IDamageable>();
            while (true)
            {
                yield return new WaitForSeconds(_interval);
               
                // For example, two copies with MaxEnemies 3 allow 6 locked targets.
                var maxEnemiesCount = _maxEnemies * _skullWithCrystalCounter.Count;
                // Dead or missing targets are dropped here so their slots can be refilled from the
                // query below.
                targetedEnemies.RemoveWhere(v => v == null || !v.IsAlive);
                if (targetedEnemies.Count < maxEnemiesCount)
                {
                    var count = SpatialGridQuery.GatherEnemiesNonAlloc(Owner.transform.position, _radius, Owner.Team, enemiesInRadius);
                    for (int i = 0; i < count; i++)
                    {
                        // Adding an already targeted enemy leaves the set unchanged, so this size
                        // check, not the loop index, stops filling once the limit is reached.
                        if (maxEnemiesCount == targetedEnemies.Count)
                        {
                            break;
                        }
                        var enemy = enemiesInRadius[i];
                        targetedEnemies.Add(enemy);
                    }
                }

                foreach (var targetedEnemy in targetedEnemies)
                {
                    // Boss damage is flat: 10 times a difficulty modifier of 1.5 deals 15. Other
                    // enemies take DamageHpPercent of their max health, for example 0.2 × 500 =
                    // 100.
                    if (targetedEnemy.Owner.isBoss)
                    {
                        targetedEnemy.TakeDamage((_damageByBossPerDifficulty * EnemyBuffService.I.TotalDifficultyModifier), _source);
                    }
                    else
                    {
                        targetedEnemy.TakeDamage(_damageHpPercent * targetedEnemy.MaxHealth, _source);
                    }

                    if (_impactVfx != VFXType.None)
                    {
                        targetedEnemy.Owner.VFXModule.PlayVFX(_impactVfx);
                    }
                }
            }
        }
    }
}
