/*
 * Drives a server-side ranged auto-attack. Each server frame, Update drops an invalid target,
 * counts down the cooldown, rescans on a timer through the owner's vision module, and fires when
 * the target is within Range. Shoot starts a burst coroutine that computes a start point, damage
 * and flight time for each shot and sends them in a client RPC. Every receiving peer resolves the
 * network ids back to objects and instantiates its own projectile, optionally after an attack
 * animation and delay. Initialize must run before Update so that the stats and vision references
 * exist. _burstActive and _cooldownLeft, both set by the burst routine, gate new shots.
 */
using System.Collections;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Простой автоатакер (лучник) с баллистическими стрелами:
///  - Выбирает цель через Unit.Vision.AcquireNearestEnemy()
///  - Если цель в Range — выстреливает стрелой в точку попадания по вычисленной дуге
///  - Таргет не сбрасывается между скан-интервалами
///  - Полет стрелы регулируется «собственными» статами арчера: ProjectileFlightTime и ArcHeight
///  - Стрелы спавнятся на клиентах (сервер авторитетно рассчитывает урон)
/// Требуются компоненты: StatsModule, Vision (UnitVisionModule)
/// </summary>
public class SimpleAutoRangedAttackModule : NetworkBehaviour, IAttackModule, IUnitModule, IDamageSource
{
    [SerializeField] private string sourceName = "Base unit";

    // ID source объекта для отображения в CombatTrackerObject
    public string SourceName => sourceName;
    public Unit SourceUnit => _owner;
    /// <summary>
    /// Resolves to PlayerTeam.None until Initialize has set the owner.
    /// </summary>
    public PlayerTeam Team => _owner != null ? _owner.Team : PlayerTeam.None;

    [Header("Targeting")]
    [SerializeField, Tooltip("Интервал пересканирования целей, сек")]
    private float scanInterval = 0.20f;

    [SerializeField, Tooltip("Маска слоёв потенциальных целей (оставьте ~0 для любых)")]
    private LayerMask targetMask = ~0;

    [Header("Ranged Attack")]
    [SerializeField, Tooltip("КД между выстрелами, сек (если есть StatsModule — игнорируется)")]
    private float attackSpeed = 1.0f; // 1 выстрел(и) в секунду по умолчанию

    /// <summary>
    /// The burst routine also raises values below 1 to 1, so at least one shot fires per burst.
    /// </summary>
    [SerializeField, Tooltip("Количество выстрелов в берсте (1 = одиночный)")]
    [Min(1)] private int burstCount = 1;

    [SerializeField, Tooltip("Интервал между выстрелами в берсте, сек")]
    private float burstInterval = 0.10f;

    [SerializeField, Tooltip("Точка спавна стрелы (если null — позиция модуля + 1.2 по Y)")]
    private Transform muzzle;
    
    [SerializeField, Tooltip("Вторая точка спавна для чередования (опционально)")]
    private Transform secondaryMuzzle;
    
    [SerializeField, Tooltip("Чередовать muzzle при выстрелах в берсте, если задан secondaryMuzzle")]
    private bool alternateMuzzlesInBurst = false;

    [SerializeField, Tooltip("Префаб стрелы/снаряда (должен содержать ArcProjectile)")]
    private ImpactProjectile projectilePrefab;

    /// <summary>
    /// Upper bound of the flight time: a shot whose straight-line distance is Range or more takes
    /// this long, and shorter shots scale down toward 0.25 s.
    /// </summary>
    [SerializeField, Tooltip("Ориентировочное время полёта при дистанции = Range")]
    private float projectileFlightTime = 0.6f;

    [SerializeField, Tooltip("Высота дуги стрелы")]
    private float arcHeight = 2.5f;

    /// <summary>
    /// Added to the target's aim point on the server to measure shot distance, and also sent to
    /// clients with each projectile.
    /// </summary>
    [SerializeField, Tooltip("Смещение точки попадания относительно Transform цели (например, к центру тела)")]
    private Vector3 hitOffset = new Vector3(0f, 1.0f, 0f);

    [Header("Animation")]
    [SerializeField, Tooltip("Компонент Animation для проигрывания клипа атаки (опционально)")]
    private GameObject animationContainer;

    /// <summary>
    /// Found lazily in children, including inactive ones, by TrySetupClip; once found, client
    /// projectiles spawn after the attack animation instead of immediately.
    /// </summary>
    private IWeaponAnimationController attackAnimationClip;

    [SerializeField, Tooltip("Задержка перед выстрелом после старта анимации, сек")]
    private float attackAnimationDelay = 0f;

    [Header("Behavior")]
    [SerializeField, Tooltip("Сохранять текущую цель, пока она в радиусе")]
    private bool stickToCurrentTarget = true;

    /// <summary>
    /// Applied only to non-player owners in Update: with Range 10 and 1.05, a current target is
    /// kept up to 10.5 but fired at only within 10. Values below 1 count as 1.
    /// </summary>
    [SerializeField, Tooltip("Множитель радиуса для 'липкости' цели (например, 1.05 даёт небольшой гистерезис)")]
    private float stickinessMultiplier = 1.05f;

    /// <summary>
    /// Used only in ScanForTarget, where the larger of this and stickinessMultiplier sets the keep
    /// radius: with Range 10, 1.05 and 1.10, the scan keeps a target up to 11.
    /// </summary>
    [SerializeField, Tooltip("Множитель радиуса для предварительного захвата цели (поиск > фактический Range). Позволяет начать трекать цель чуть раньше и мгновенно стрелять при входе в Range")]
    private float preAcquireMultiplier = 1.10f;

    private Unit _owner;
    /// <summary>
    /// Server-side current target; cleared when it fails IsTargetValid, leaves the range limits, or
    /// the owner is dead.
    /// </summary>
    private IDamageable _currentTarget;

    /// <summary>
    /// Seconds until the next burst may start; set to 1 / AttackSpeed when a burst finishes and
    /// decremented by Update on the server.
    /// </summary>
    private float _cooldownLeft;
    private float _nextScanTime;

    private IStatsModule _stats;
    private UnitVisionModule _vision;

    private Coroutine _burstRoutine;
    /// <summary>
    /// Set while a burst coroutine is firing; Update and Attack start no new burst while it is
    /// true.
    /// </summary>
    private bool _burstActive;
    /// <summary>
    /// Muzzle index (0 primary, 1 secondary) that the next burst starts with, so alternation
    /// carries over between bursts.
    /// </summary>
    private int _lastUsedMuzzleIndex;

    /// <summary>
    /// Zero without a stats module, in which case only a target at zero distance counts as in
    /// range.
    /// </summary>
    public float Range => _stats != null ? _stats.AttackRange : 0f;
    public bool CanAttack => _cooldownLeft <= 0f;
    public bool IsAttacking => false;
    public event System.Action<IDamageable> AttackPerformed;

    /// <summary>
    /// Shots per second from stats, else the serialized value, floored at 0.05 so the cooldown 1 /
    /// AttackSpeed is at most 20 s.
    /// </summary>
    private float AttackSpeed => Mathf.Max(0.05f, _stats != null ? _stats.AttackSpeed : attackSpeed);

    /// <summary>
    /// Caches the stats module from this GameObject and the owner's vision module; Range, damage
    /// and scanning all read these references.
    /// </summary>
    public void Initialize(Unit owner)
    {
        _owner = owner;
        _stats = GetComponent<IStatsModule>();
        _vision = owner.Vision;
    }

    public void TrySetupClip()
    {
        attackAnimationClip = GetComponentInChildren<IWeaponAnimationController>(true);
    }

    /// <summary>
    /// A target is valid only if it is a live UnityEngine.Object, reports IsAlive, has an active
    /// GameObject and, when it carries a NetworkObject, is currently spawned.
    /// </summary>
    private bool IsTargetValid(IDamageable t)
    {
        // The cast uses Unity's overloaded equality, so a destroyed component compares equal to
        // null; an IDamageable that is not a UnityEngine.Object also fails here.
        if (t == null || (t as Object) == null) return false;
        if (!t.IsAlive) return false;

        var comp = t.Transform;
        if (comp == null) return false;

        var go = comp.gameObject;
        if (go == null || !go.activeInHierarchy) return false;

        if (comp.TryGetComponent<NetworkObject>(out var nobj) && !nobj.IsSpawned) return false;

        return true;
    }

    /// <summary>
    /// Жёстко применяет параметры стрелы/полёта (для гибридного баланса).
    /// Можно вызывать на сервере/клиентах в любое время до выстрела.
    /// </summary>
    public void ApplyProjectileSettings(GameObject prefab, float flightTime, float arcH)
    {
        // A null prefab keeps the current projectile. A prefab with no ImpactProjectile on itself
        // or any child sets the projectile to null, after which the client RPC spawns nothing. A
        // non-positive flight time or arc height leaves the current value.
        if (prefab != null)
        {
            ImpactProjectile projectile = null;
            if (!prefab.TryGetComponent<ImpactProjectile>(out projectile))
            {
                projectile = prefab.GetComponentInChildren<ImpactProjectile>(true);
            }
            this.projectilePrefab = projectile;
        }
        if (flightTime > 0f) this.projectileFlightTime = flightTime;
        if (arcH > 0f) this.arcHeight = arcH;
    }

    private void Update()
    {
        // All targeting and firing decisions run only on the server; clients only receive
        // projectile RPCs.
        if (!IsServer) return;

        if (_owner != null && _owner.IsDead)
        {
            _currentTarget = null;
            return;
        }

        // Drops a dead, destroyed, deactivated or despawned target before scanning, so the scan's
        // sticky check cannot keep it.
        if (!IsTargetValid(_currentTarget)) _currentTarget = null;

        if (_cooldownLeft > 0f)
            _cooldownLeft -= Time.deltaTime;

        // Rescans at most once per scanInterval, floored at 0.02 s.
        if (Time.time >= _nextScanTime)
        {
            ScanForTarget();
            _nextScanTime = Time.time + Mathf.Max(0.02f, scanInterval);
        }

        if (IsTargetValid(_currentTarget))
        {
            // Distance is measured from this transform, not the muzzle, to the target's aim point.
            float dist = Vector3.Distance(transform.position, DamageableAimPoint.Get(_currentTarget));
            float effectiveRange = Range;

            // Player-controlled owners get no stickiness: their target is dropped as soon as it
            // leaves Range.
            bool isPlayer = _owner != null && _owner.isPlayerCharacter;
            if (stickToCurrentTarget && !isPlayer)
            {
                effectiveRange *= Mathf.Max(1f, stickinessMultiplier);
            }

            if (dist <= effectiveRange)
            {
                // Firing still requires the true Range; the extended range only decides whether
                // the target is kept.
                if (_cooldownLeft <= 0f && !_burstActive && dist <= Range)
                {
                    Shoot(_currentTarget);
                }
            }
            else
            {
                // Clearing here lets the next scan pick a new nearest enemy.
                _currentTarget = null;
            }
        }
    }

    public void Attack(IDamageable target)
    {
        // Manual attack request, ignored off the server, when the owner is dead, for invalid or
        // same-team targets, or beyond Range.
        if (!IsServer || (_owner != null && _owner.IsDead)) return;
        if (!IsTargetValid(target)) return;
        if (_owner != null && target.Team == _owner.Team) return;

        float dist = Vector3.Distance(transform.position, DamageableAimPoint.Get(target));
        if (dist > Range) return;

        // The target is adopted even while on cooldown or mid-burst, so Update fires at it once
        // the cooldown ends.
        _currentTarget = target;

        if (_cooldownLeft <= 0f && !_burstActive)
            Shoot(_currentTarget);
    }

    private void ScanForTarget()
    {
        if (_owner != null && _owner.IsDead)
        {
            _currentTarget = null;
            return;
        }

        // Keeps a valid current target without querying vision while it stays inside the keep
        // radius, compared as squared distances.
        if (stickToCurrentTarget && IsTargetValid(_currentTarget))
        {
            float dist = (DamageableAimPoint.Get(_currentTarget) - transform.position).sqrMagnitude;
            float stickR = Range * Mathf.Max(1f, stickinessMultiplier, preAcquireMultiplier);
            if (dist <= stickR * stickR) return;
            // Outside the keep radius, the target is replaced by whatever AcquireNearestEnemy
            // returns, which may be null.
            _currentTarget = null;
        }

        // Используем поиск ближайшего врага через UnitVisionModule
        _currentTarget = _vision.AcquireNearestEnemy();
    }

    private void Shoot(IDamageable target)
    {
        if (!IsServer) return;

        // Stopping a running burst before starting another keeps a single burst coroutine firing
        // at a time.
        if (_burstRoutine != null)
        {
            StopCoroutine(_burstRoutine);
        }
        _burstRoutine = StartCoroutine(ShootBurstRoutine(target));
    }

    /// <summary>
    /// Fires up to burstCount shots at one target, spaced by burstInterval, then sets the cooldown.
    /// If the target becomes invalid or the owner dies, the loop breaks early and the cooldown is
    /// still applied.
    /// </summary>
    private IEnumerator ShootBurstRoutine(IDamageable target)
    {
        if (!IsServer) yield break;
        if (!IsTargetValid(target)) yield break;

        int shots = Mathf.Max(1, burstCount);
        int muzzleIndex = _lastUsedMuzzleIndex;
        _burstActive = true;

        for (int i = 0; i < shots; i++)
        {
            if (!IsTargetValid(target) || (_owner != null && _owner.IsDead)) break;

            Vector3 from = GetMuzzlePosition(muzzleIndex);
            // The aim point is read again for each shot, so later shots in a burst follow a moving
            // target.
            Vector3 to = DamageableAimPoint.Get(target) + hitOffset;
            float directDist = Vector3.Distance(from, to);

            // Время полёта: масштабируем от базового к арчерскому на дистанции ≥ Range
            float distNorm01 = Mathf.Clamp01(Range > 0.001f ? directDist / Range : 1f);
            // Example: with Range 10 and directDist 5, distNorm01 is 0.5 and flightTime is
            // Lerp(0.25, 0.6, 0.5) = 0.425 s; at 10 or more it is the full projectileFlightTime.
            // The RPC argument is further floored at 0.05 s.
            float flightTime = Mathf.Lerp(0.25f, projectileFlightTime, distNorm01);

            // Damage is computed on the server and sent to clients; this line needs a stats
            // module.
            float dmg = _stats.Damage * _stats.DamageModifier;
            // Ids fall back to ulong.MaxValue when the object has no NetworkObject, and clients
            // resolve that value to null.
            ulong targetId = GetNetId(target);
            ulong ownerId = GetNetId(_owner);

            // Spawn на всех клиентах (сервер авторитетно рассчитывает урон)
            SpawnProjectileClientRpc(ownerId, targetId, dmg, from, hitOffset, arcHeight, Mathf.Max(0.05f, flightTime));

            // Чередуем muzzle для следующего выстрела в берсте, если нужно
            if (alternateMuzzlesInBurst && secondaryMuzzle != null)
            {
                // With alternation on, a 3-shot burst starting at index 0 fires from 0, 1, 0 and
                // stores 1 for the next burst.
                muzzleIndex = 1 - muzzleIndex; // переключаем между 0 и 1
            }

            // Пауза между выстрелами в берсте
            if (i < shots - 1 && burstInterval > 0f)
            {
                // There is no wait after the last shot, so the cooldown starts right after it.
                yield return new WaitForSeconds(burstInterval);
            }
        }

        _lastUsedMuzzleIndex = muzzleIndex;
        // The cooldown counts from the end of the burst: with AttackSpeed 2 and three shots 0.1 s
        // apart, bursts start about 0.2 + 0.5 = 0.7 s apart.
        _cooldownLeft = 1f / AttackSpeed;
        _burstActive = false;
        _burstRoutine = null;
    }

    /// <summary>
    /// Clears the burst flag so that, if the burst coroutine did not reach its end, firing is not
    /// blocked after re-enable.
    /// </summary>
    private void OnDisable()
    {
        _burstActive = false;
    }

    private Vector3 GetMuzzlePosition()
    {
        return GetMuzzlePosition(_lastUsedMuzzleIndex);
    }

    /// <summary>
    /// Index 1 selects the secondary muzzle when it is set; any other index, or a missing
    /// secondary, uses the primary muzzle.
    /// </summary>
    private Vector3 GetMuzzlePosition(int muzzleIndex)
    {
        Transform selectedMuzzle = null;

        if (muzzleIndex == 1 && secondaryMuzzle != null)
        {
            selectedMuzzle = secondaryMuzzle;
        }
        else if (muzzle != null)
        {
            selectedMuzzle = muzzle;
        }

        if (selectedMuzzle != null)
            return selectedMuzzle.position;

        // Without any muzzle, shots start 1.2 units above this transform.
        return transform.position + Vector3.up * 1.2f;
    }

    /// <summary>
    /// Only Components carrying a NetworkObject yield an id; anything else maps to ulong.MaxValue.
    /// </summary>
    private ulong GetNetId(object obj)
    {
        if (obj is Component comp && comp.TryGetComponent<NetworkObject>(out var nobj))
            return nobj.NetworkObjectId;
        return ulong.MaxValue;
    }

    /// <summary>
    /// Runs on every client, including a host. Each peer instantiates its own projectile from its
    /// local prefab, using values computed on the server.
    /// </summary>
    [ClientRpc]
    private void SpawnProjectileClientRpc(ulong ownerId, ulong targetId, float dmg, Vector3 startPos, Vector3 hitOffset, float arcHeight, float duration)
    {
        if (projectilePrefab == null) return;

        _owner.PlayAttackSound();

        // Looks up the animation controller on first use on this peer.
        if (attackAnimationClip == null)
            TrySetupClip();
        
        Unit owner = ResolveUnit(ownerId);
        IDamageable tgt = ResolveDamageable(targetId);

        if (attackAnimationClip != null)
        {
            float attackRange = 0f;
            // Searches the owner, then its children, for the attack range passed to the animation;
            // falls back to this module's Range when the owner is unresolved or has no stats.
            var ownerStats = owner != null ? owner.GetComponent<IStatsModule>() ?? owner.GetComponentInChildren<IStatsModule>() : null;
            if (ownerStats != null)
                attackRange = ownerStats.AttackRange;
            else
                attackRange = Range;

            attackAnimationClip?.PlayAttackAnimation(tgt, attackRange);

            float delay = Mathf.Max(0f, attackAnimationDelay);
            // With an animation controller, the projectile spawns after attackAnimationDelay
            // (negative values count as 0); otherwise it spawns at once in the branch below.
            StartCoroutine(DelayedClientProjectile(owner, tgt, dmg, startPos, hitOffset, arcHeight, duration, delay));
        }
        else
        {
            var instance = Instantiate(projectilePrefab, startPos, Quaternion.identity);
            
            // Устанавливаем количество рикошетов из статов юнита
            if (owner != null)
            {
                var ownerStats = owner.GetComponent<IStatsModule>();
                if (ownerStats == null) ownerStats = owner.GetComponentInChildren<IStatsModule>();
                if (ownerStats != null)
                {
                    // Ricochet count comes from the owner's stats, floored at 0; without
                    // resolvable owner stats, the prefab's value stays.
                    instance.maxRicochets = Mathf.Max(0, ownerStats.RicochetCount);
                }
            }
            
            // IsServer is passed so that a server instance of the projectile can be told apart
            // from a client instance.
            instance.Launch(this, owner, tgt, dmg, startPos, hitOffset, arcHeight, duration, null, IsServer, 1f, 1f, 1f);
        }
    }

    /// <summary>
    /// Same spawn and launch as the immediate branch of the RPC, delayed; the start position stays
    /// the server-computed muzzle position.
    /// </summary>
    private IEnumerator DelayedClientProjectile(Unit owner, IDamageable tgt, float dmg, Vector3 startPos, Vector3 hitOffset, float arcHeight, float duration, float delay)
    {
        if (delay > 0f)
            yield return new WaitForSeconds(delay);

        var instance = Instantiate(projectilePrefab, startPos, Quaternion.identity);
        
        // Устанавливаем количество рикошетов из статов юнита
        if (owner != null)
        {
            var ownerStats = owner.GetComponent<IStatsModule>();
            if (ownerStats == null) ownerStats = owner.GetComponentInChildren<IStatsModule>();
            if (ownerStats != null)
            {
                instance.maxRicochets = Mathf.Max(0, ownerStats.RicochetCount);
            }
        }
        
        instance.Launch(this, owner, tgt, dmg, startPos, hitOffset, arcHeight, duration, null, IsServer, 1f, 1f, 1f);
    }

    /// <summary>
    /// Maps a network id from the RPC back to a spawned object's Unit; ulong.MaxValue and unknown
    /// ids yield null.
    /// </summary>
    private Unit ResolveUnit(ulong id)
    {
        if (id == ulong.MaxValue) return null;
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no))
            return no.GetComponent<Unit>();
        return null;
    }

    private IDamageable ResolveDamageable(ulong id)
    {
        if (id == ulong.MaxValue) return null;
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no))
        {
            var d = no.GetComponent<IDamageable>();
            // The damageable may sit on a child of the networked object.
            if (d == null) d = no.GetComponentInChildren<IDamageable>();
            return d;
        }
        return null;
    }
    
    /// <summary>Проиграть звук атаки</summary>
    public void PlayAttackSound()
    {
    }
    
    /// <summary>Проиграть звук попадания дальней атаки</summary>
    public void PlayHitSound(System.Nullable<Vector3> position = null)
    {
    }
}
