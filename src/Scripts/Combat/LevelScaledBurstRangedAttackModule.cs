/*
 * Runs a server-side ranged attack for a networked unit. On the server, Update counts down the
 * cooldown, rescans for the nearest enemy on a timer, keeps or drops the current target by
 * distance, and starts a burst coroutine when the target is in range and the cooldown is over. A
 * burst fires as many shots as the LevelModule's level, or a default count, and each shot either
 * deals damage at once or spawns a projectile that is mirrored to clients through a ClientRpc
 * carrying network ids. The _burstActive flag blocks new bursts until the coroutine ends and sets
 * the cooldown. Initialize must run before Update, because Range and damage read the stats module
 * it looks up.
 */
using Unity.Netcode;
using UnityEngine;
using System.Collections;

[DisallowMultipleComponent]
public class LevelScaledBurstRangedAttackModule : NetworkBehaviour, IAttackModule, IUnitModule, IDamageSource
{
    [SerializeField] private WeaponStats weaponStats;

    [Header("Targeting")]
    [SerializeField, Tooltip("Интервал пересканирования целей, сек")] private float scanInterval = 0.2f;
    [SerializeField, Tooltip("Маска слоёв потенциальных целей (оставьте ~0 для любых)")] private LayerMask targetMask = ~0;
    [SerializeField, Tooltip("Учитывать триггеры при поиске целей")] private bool includeTriggers = true;
    [SerializeField, Tooltip("Маска препятствий для проверки прямой видимости")] private LayerMask obstacleMask = 0;

    [Header("Ranged Attack")]
    [SerializeField, Tooltip("Префаб снаряда")] private ImpactProjectile projectilePrefab;
    [SerializeField, Tooltip("Ориентировочное время полёта при дистанции = Range")] private float projectileFlightTime = 0.6f;
    [SerializeField, Tooltip("Высота дуги стрелы")] private float arcHeight = 2.5f;
    [SerializeField, Tooltip("Смещение точки попадания относительно Transform цели (например, к центру тела)")] private Vector3 hitOffset = new Vector3(0f, 1.0f, 0f);
    [SerializeField, Tooltip("Точка спавна стрелы (если null — позиция модуля + 1.2 по Y)")] private Transform muzzle;

    [Header("Behavior")]
    [SerializeField, Tooltip("Сохранять текущую цель, пока она в радиусе")] private bool stickToCurrentTarget = true;
    [SerializeField, Tooltip("Множитель радиуса для 'липкости' цели")] private float stickinessMultiplier = 1.05f;
    [SerializeField, Tooltip("Множитель радиуса для предварительного захвата цели")] private float preAcquireMultiplier = 1.1f;

    [Header("Burst")]
    [SerializeField, Tooltip("Минимальная задержка между выстрелами в очереди, сек")] private float burstShotDelay = 0.06f;
    [SerializeField, Tooltip("Максимум снарядов в очереди (0 = без лимита)")] private int maxBurstShots = 0;
    [SerializeField, Tooltip("Число выстрелов в берсте по умолчанию, если отсутствует LevelModule")] private int defaultBurstShots = 1;

    private Unit _owner;
    private IDamageable _currentTarget;

    private float _cooldownLeft;     // до следующего берста
    /// <summary>
    /// Time.time at or after which Update rescans for a target.
    /// </summary>
    private float _nextScanTime;

    private IStatsModule _stats;
    private LevelModule _levelModule;
    /// <summary>
    /// True while ServerBurstRoutine runs; it makes CanAttack false and makes Attack and ShootBurst
    /// return early.
    /// </summary>
    private bool _burstActive;

    public string SourceName => _owner.UnitName;
    public Unit SourceUnit => _owner;
    public PlayerTeam Team => _owner ? _owner.Team : PlayerTeam.None;

    public float Range => _stats.AttackRange;
    public bool CanAttack => _cooldownLeft <= 0f && !_burstActive;
    public bool IsAttacking => _burstActive;

    public event System.Action<IDamageable> AttackPerformed;

    /// <summary>
    /// The 0.05 floor keeps the cooldown 1 / AttackSpeed finite: an AttackSpeed of 0 becomes 0.05,
    /// which gives a 20 second cooldown.
    /// </summary>
    private float AttackSpeed => Mathf.Max(0.05f, _stats.AttackSpeed);

    private bool IsTargetValid(IDamageable t)
    {
        // Casting to UnityEngine.Object uses Unity's overloaded equality, so a destroyed object
        // behind the interface counts as null; implementations that are not UnityEngine.Object
        // also fail here.
        if (t == null || (t as Object) == null || !t.IsAlive) return false;
        var tr = t.Transform;
        return tr != null && tr.gameObject.activeInHierarchy;
    }

    public void Initialize(Unit owner)
    {
        _owner = owner;
        // Stats are looked up only on this GameObject, while the LevelModule may also come from a
        // parent.
        _stats = GetComponent<IStatsModule>();
        _levelModule = GetComponent<LevelModule>();
        if (_levelModule == null)
            _levelModule = GetComponentInParent<LevelModule>();
    }

    /// <summary>
    /// Each setting overrides only when given a usable value: a prefab with an ImpactProjectile, or
    /// a positive time or height; otherwise the current value stays.
    /// </summary>
    public void ApplyProjectileSettings(GameObject prefabGO, float flightTime, float arcH)
    {
        if (prefabGO != null)
        {
            var proj = prefabGO.GetComponent<ImpactProjectile>();
            if (proj != null)
                projectilePrefab = proj;
        }
        if (flightTime > 0f)
            projectileFlightTime = flightTime;
        if (arcH > 0f)
            arcHeight = arcH;
    }

    private void Update()
    {
        // Only the server targets and fires; clients see shots only through
        // SpawnProjectileClientRpc.
        if (!IsServer) return;
        if (_owner != null && _owner.IsDead)
        {
            _currentTarget = null;
            return;
        }

        // Отбросить невалидную цель (смерть/выкл. объект)
        if (!IsTargetValid(_currentTarget))
        {
            _currentTarget = null;
        }

        // The cooldown may drift below zero; every check uses <= 0.
        if (_cooldownLeft > 0f)
            _cooldownLeft -= Time.deltaTime;

        if (Time.time >= _nextScanTime)
        {
            ScanForTarget(false);
            // The 0.02 second floor stops a zero or negative scanInterval from rescanning every
            // frame.
            _nextScanTime = Time.time + Mathf.Max(0.02f, scanInterval);
        }

        // Scanning continues during a burst, but no second burst starts.
        if (_burstActive) return;

        if (IsTargetValid(_currentTarget))
        {
            var toTarget = Vector3.Distance(transform.position, DamageableAimPoint.Get(_currentTarget));
            float keepRadius = Range;

            // Для игрока никогда не держим старую цель дольше, чем по чистой текущей дистанции.
            bool isPlayerUnit = _owner != null && _owner.isPlayerCharacter;
            // Non-player units keep a target out to Range * stickinessMultiplier, e.g. 10 * 1.05 =
            // 10.5, while player units use plain Range.
            if (stickToCurrentTarget && !isPlayerUnit)
                keepRadius *= Mathf.Max(1f, stickinessMultiplier);

            if (toTarget <= keepRadius)
            {
                // A target between Range and keepRadius is held but not shot until it comes back
                // within Range.
                if (_cooldownLeft <= 0f && toTarget <= Range)
                    ShootBurst(_currentTarget);
            }
            else
            {
                _currentTarget = null;
            }
        }

    }

    /// <summary>
    /// Sets the target even while on cooldown, so Update can fire at it once the cooldown ends,
    /// unless a later scan replaces it. Same-team, out-of-range or invalid targets, and calls
    /// during a burst, are ignored.
    /// </summary>
    public void Attack(IDamageable target)
    {
        if (!IsServer || (_owner != null && _owner.IsDead)) return;

        if (!IsTargetValid(target)) return;

        if (_owner != null && target.Team == _owner.Team) return;
        if (_burstActive) return;

        // Проверка дистанции до точки прицеливания
        if (Vector3.Distance(transform.position, DamageableAimPoint.Get(target)) > Range) return;

        _currentTarget = target;
        if (_cooldownLeft <= 0f)
            ShootBurst(_currentTarget);
    }

    private void ScanForTarget(bool forceNearestNoStick = false)
    {
        if (_owner != null && _owner.IsDead)
        {
            _currentTarget = null;
            return;
        }

        // Searches past Range so a target can be picked up early, e.g. 10 * 1.1 = 11.
        float searchRadius = Range * Mathf.Max(1f, preAcquireMultiplier);
        bool isPlayerUnit = _owner != null && _owner.isPlayerCharacter;

        // Для игрока всегда берем ближайшую цель по фактической дистанции.
        if (!forceNearestNoStick && !isPlayerUnit && stickToCurrentTarget && IsTargetValid(_currentTarget))
        {
            float curDist = (DamageableAimPoint.Get(_currentTarget) - transform.position).sqrMagnitude;
            // The keep radius takes the largest of 1, stickiness and pre-acquire, e.g. 10 * max(1,
            // 1.05, 1.1) = 11; it is compared with squared distances to avoid a square root.
            float stickRadius = Range * Mathf.Max(1f, stickinessMultiplier, preAcquireMultiplier);
            if (curDist <= stickRadius * stickRadius) return;
            _currentTarget = null;
        }

        // Replaces the target with the nearest enemy of the owner's team within searchRadius,
        // which may be null.
        _currentTarget = SpatialGridQuery.FindNearestEnemy(
            transform.position, searchRadius, _owner.Team);
    }

    // Старт очереди (только на сервере)
    private void ShootBurst(IDamageable target)
    {
        if (!IsServer) return;
        if (_burstActive) return;
        // StartCoroutine runs the routine up to its first yield at once, so _burstActive is
        // already true when this returns.
        StartCoroutine(ServerBurstRoutine(target));
    }

    private IEnumerator ServerBurstRoutine(IDamageable target)
    {
        _burstActive = true;

        // The level sets the shot count, at least 1; e.g. Level 3 gives 3 shots, capped to 2 if
        // maxBurstShots is 2.
        int bonusShots = _levelModule != null ? Mathf.Max(1, _levelModule.Level) : Mathf.Max(1, defaultBurstShots);
        int shots = Mathf.Max(1, bonusShots);
        if (maxBurstShots > 0)
            shots = Mathf.Min(shots, maxBurstShots);

        for (int i = 0; i < shots; i++)
        {
            // Для ИИ-лучника держим выбранную цель до окончания очереди (анти-множественный спам из одного актора).
            if (_owner != null && _owner.isPlayerCharacter)
            {
                // Игрок в берсте стреляет по ближайшему врагу в текущем радиусе атаки.
                ScanForTarget(true);
                if (_currentTarget != null)
                    target = _currentTarget;
            }

            // The burst stops early once the target is invalid or beyond Range, but the cooldown
            // below is still applied.
            if (!IsTargetValid(target)) break;
            if (Vector3.Distance(transform.position, DamageableAimPoint.Get(target)) > Range) break;

            DoSingleShot(target);

            // There is no wait after the last shot, so 3 shots at 0.06 take 0.12 seconds before
            // the cooldown starts.
            if (i < shots - 1)
                yield return new WaitForSeconds(burstShotDelay);
        }

        // The cooldown runs from the end of the burst, not from its start.
        _cooldownLeft = 1f / AttackSpeed;
        _burstActive = false;
    }

    private void DoSingleShot(IDamageable target)
    {
        if (!IsServer) return;

        // --- Fallback: если префаб пуля не назначен — просто наносим урон "мгновенно"
        if (projectilePrefab == null)
        {
            // Without a projectile, damage is applied at once and nothing is sent to clients.
            float dmgImmediate = _stats.Damage * _stats.DamageModifier;
            target.TakeDamage(dmgImmediate, this);
            AttackPerformed?.Invoke(target);
            return;
        }

        Vector3 start = GetMuzzlePosition();
        Vector3 to = DamageableAimPoint.Get(target) + hitOffset;

        // Flight time scales with distance relative to Range: with Range 10, distance 5 and
        // flightTime 0.6, nd = 0.5 and duration = lerp(0.25, 0.6, 0.5) = 0.425.
        float nd = Range > 0.001f ? Vector3.Distance(start, to) / Range : 1f;
        float duration = Mathf.Lerp(0.25f, projectileFlightTime, Mathf.Clamp01(nd));

        float domageLaunch = _stats.Damage * _stats.DamageModifier;

        var proj = Instantiate(projectilePrefab, start, Quaternion.identity);
        proj.maxRicochets = Mathf.Max(0, _stats.RicochetCount);
        _owner.PlayAttackSound();
        // The callback raises AttackPerformed with whatever Launch passes as hit.
        proj.Launch(this, _owner, target, domageLaunch, start, hitOffset, Mathf.Max(0f, arcHeight), Mathf.Max(0.05f, duration), hit =>
        {
            AttackPerformed?.Invoke(hit);
        });
        
        // Синхронизация на клиентов
        ulong targetId = GetNetId(target);
        ulong ownerId = GetNetId(_owner);
        // Clients get the same damage, start, duration and ricochet count, so their shell follows
        // the server's path.
        SpawnProjectileClientRpc(ownerId, targetId, domageLaunch, start, hitOffset, arcHeight, Mathf.Max(0.05f, duration), Mathf.Max(0, _stats.RicochetCount));
    }

    private Vector3 GetMuzzlePosition()
    {
        return muzzle != null ? muzzle.position : transform.position + Vector3.up * 1.2f;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.6f, 0.2f, 0.3f);
        // The radius is 0 outside play mode, because _stats is set only by Initialize.
        float r = Application.isPlaying && _stats != null ? _stats.AttackRange : 0f;
        Gizmos.DrawWireSphere(transform.position, r);
    }

    // Вспомогательные методы для сериализации
    private ulong GetNetId(object obj)
    {
        // Only the object's own GameObject is checked for a NetworkObject, not its parents.
        if (obj is Component comp && comp.TryGetComponent<NetworkObject>(out var no))
            return no.NetworkObjectId;
        return ulong.MaxValue;
    }

    // ----------------- NGO RPC -----------------
    [ClientRpc]
    private void SpawnProjectileClientRpc(
        ulong ownerId,
        ulong targetId,
        float dmg,
        Vector3 startPos,
        Vector3 hitOffset,
        float arcHeight,
        float duration,
        int recochets)
    {
        if (!IsClient) return;
        // A host is both server and client and already spawned a projectile in DoSingleShot, so it
        // skips this one to avoid a duplicate.
        if (IsServer) return;

        if (projectilePrefab == null) return;

        var owner = ResolveUnit(ownerId);
        var target = ResolveDamageable(targetId);

        var shell = Instantiate(projectilePrefab, startPos, Quaternion.identity);
        _owner.PlayAttackSound();
        shell.maxRicochets = recochets;
        // The client shell gets no callback, and its target may be null if the id did not resolve.
        shell.Launch(this, owner, target, dmg, startPos, hitOffset, arcHeight, duration, null, false);
    }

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
            var dmg = no.GetComponent<IDamageable>();
            if (dmg == null)
                dmg = no.GetComponentInChildren<IDamageable>();
            return dmg;
        }
        return null;
    }
    
    public void PlayAttackSound()
    {
        
    }

    public void PlayHitSound(Vector3? position = null)
    {
        
    }
}
