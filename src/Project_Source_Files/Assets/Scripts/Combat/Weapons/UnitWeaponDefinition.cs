/*
 * Fires arced projectiles for a networked unit weapon. The server picks a muzzle and an end point,
 * works out flight time from distance, and sends each shot through SpawnProjectileClientRpc with
 * every value the visual needs. Each receiver may play the attack animation and wait the attack
 * delay, then spawns the projectile locally. Only the instance where IsServer is true launches it
 * with damage and a hit callback. The aim point captured when the animation starts is kept as a
 * fallback, so a shot still lands where the target stood if it dies during the swing.
 */
using System;
using System.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// UnitWeapon: стрельба снарядами с чередованием точек спавна и разбросом в берсте.
/// Межкадровый «залип» на ту же цель и предварительный захват ближайшей цели.
/// </summary>
public class UnitWeaponDefinition : WeaponDefinitionBase
{
    #region Settings

    [Header("Ranged Attack")]
    [Tooltip("Префаб снаряда")]
    [SerializeField] private WeaponProjectile projectilePrefab;
    [Tooltip("Основная точка спавна стрелы (если null — позиция модуля + 1.2 по Y)")]
    [SerializeField] private Transform primaryMuzzle;
    [Tooltip("Вторая точка спавна (если указана, при берсте происходит чередование между ними)")]
    [SerializeField] private Transform secondaryMuzzle;

    [Header("Targeting")]
    [Tooltip("Интервал пересканирования целей, сек")]
    [SerializeField] private float scanInterval = 0.2f;

    [Tooltip("Маска слоёв потенциальных целей (оставьте ~0 для любых)")]
    [SerializeField] private LayerMask targetMask = ~0;

    [Tooltip("Учитывать триггеры при поиске целей")]
    [SerializeField] private bool includeTriggers = true;

    [Tooltip("Множитель радиуса для 'липкости' цели")]
    [SerializeField] private float stickinessMultiplier = 1.05f;

    [Tooltip("Множитель радиуса для предварительного захвата цели")]
    [SerializeField] private float preAcquireMultiplier = 1.1f;

    [Tooltip("Ориентировочное время полёта при дистанции = Range")]
    [SerializeField] private float projectileFlightTime = 0.6f;

    [Tooltip("Высота дуги стрелы")]
    [SerializeField] private float arcHeight = 2.5f;

    [Tooltip("Смещение точки попадания относительно Transform цели (например, к центру тела)")]
    [SerializeField] private Vector3 hitOffset = new Vector3(0f, 1f, 0f);

    [Header("Burst Spread")]
    [Tooltip("Включить случайный разброс снарядов в берсте")]
    [SerializeField] private bool useBurstSpread = false;
    [Tooltip("Максимальное смещение по X/Z при разбросе")]
    [SerializeField] private float burstSpreadAmount = 0.2f;

    [Header("Pre-Attack Delay")]
    [Tooltip("Задержка перед стартом анимации атаки (сек). Если за это время цель мертва и нет других — атака отменяется. 0 = без задержки.")]
    [SerializeField] private float preAttackDelay = 0.5f;

    #endregion
    
    /// <summary>
    /// Index of the muzzle for the next shot: 0 is primary and 1 is secondary. It is toggled only
    /// when both muzzles are set.
    /// </summary>
    private int _nextMuzzleIndex = 0;
    /// <summary>
    /// Set when the attack animation starts on a live target. DoSingleShot reads _cachedCastPoint
    /// only while this is true, and the point already includes hitOffset.
    /// </summary>
    private bool _hasCachedCastPoint;
    private Vector3 _cachedCastPoint;
    protected override float ScanInterval => scanInterval;
    protected override LayerMask TargetMask => targetMask;
    protected override bool IncludeTriggers => includeTriggers;
    protected override float StickinessMultiplier => stickinessMultiplier;
    protected override float PreAcquireMultiplier => preAcquireMultiplier;

    public override Vector3 GetMuzzlePosition()
    {
        // Passing false reads the current muzzle without advancing the alternation, so the
        // position can be queried between shots.
        return GetShotMuzzlePosition(false); 
    }

    private Vector3 GetShotMuzzlePosition(bool nextPosition = false)
    {
        Transform selectedMuzzle = null;
        // Alternation needs both muzzles. With only secondaryMuzzle set, it is ignored and the
        // base position is used.
        if (secondaryMuzzle != null && primaryMuzzle != null)
        {
            selectedMuzzle = (_nextMuzzleIndex == 0) ? primaryMuzzle : secondaryMuzzle;
            // The index flips after the muzzle is chosen, so consecutive shots go primary,
            // secondary, primary, and so on.
            if (nextPosition) _nextMuzzleIndex = 1 - _nextMuzzleIndex;
        }
        else if (primaryMuzzle != null)
        {
            selectedMuzzle = primaryMuzzle;
        }

        return selectedMuzzle != null ? selectedMuzzle.position : base.GetMuzzlePosition();
    }

    protected override void Update()
    {
        base.Update();
    }

    protected override void OnAttackAnimationStarted(IDamageable target)
    {
        base.OnAttackAnimationStarted(target);
        // The second check goes through Unity's overloaded equality, which also treats a destroyed
        // object as null.
        if (target != null && (UnityEngine.Object)target != null && target.IsAlive)
        {
            // Freezing the aim point here lets a shot fired after the swing still hit where the
            // target stood when the animation began.
            _cachedCastPoint = DamageableAimPoint.Get(target) + hitOffset;
            _hasCachedCastPoint = true;
            return;
        }

        // Clearing the flag stops a point from an earlier attack being used for this one.
        _hasCachedCastPoint = false;
    }

    #region Shooting (Server Part + Operation)

    protected override bool TryDoShotWithoutLiveTarget()
    {
        // On a non-server instance only the cast event fires, because DoSingleShot returns at once
        // there. On the server a shot goes to the fallback end point. The shot is always reported
        // as done.
        if (!IsServer) InvokeAttackCast();
        DoSingleShot(null);
        return true;
    }

    public override void ApplyProjectileSettings(GameObject prefabGO, float flightTime, float arcH)
    {
        if (prefabGO != null)
        {
            // The prefab must carry an ImpactProjectile, otherwise the current projectile is kept.
            // A flight time or arc height of zero or less also leaves the current value.
            var proj = prefabGO.GetComponent<ImpactProjectile>();
            if (proj != null) projectilePrefab = proj;
        }
        if (flightTime > 0f) projectileFlightTime = flightTime;
        if (arcH > 0f) arcHeight = arcH;
    }
    
    public override void Initialize(Unit owner)
    {
        base.Initialize(owner);
        // The error is only logged. Initialization continues.
        if (weaponStats == null)
            Debug.LogError("[UnitWeaponDefinition] WeaponStats is null on " + owner.name + "'s weapon " + name);
        weaponStatsModule?.Initialize(_stats, weaponStats);
    }

    protected override void DoSingleShot(IDamageable target)
    {
        // Shots are decided only on the server, and receivers get them through
        // SpawnProjectileClientRpc.
        if (!IsServer) return;
            
        // --- Подготовка данных для передачи на клиент ---
        Vector3 startPos = GetShotMuzzlePosition(nextPosition: true);
        bool hasLiveTarget = target != null && (UnityEngine.Object)target != null && target.IsAlive;
        Vector3 endPos;
        // End point priority is the explicit override, then the live target, then the point cached
        // at animation start, then Range ahead (at least 0.1). hitOffset is added to the first
        // two, and the cached point already has it.
        if(_shotEndPositionOverride.HasValue)
            endPos = _shotEndPositionOverride.Value + hitOffset;
        else if (hasLiveTarget)
            endPos = DamageableAimPoint.Get(target) + hitOffset;
        else if (_hasCachedCastPoint)
            endPos = _cachedCastPoint;
        else
            endPos = startPos + transform.forward * Mathf.Max(0.1f, Range);

        float dist = Vector3.Distance(startPos, endPos);
        // Flight time grows from 0.25 s at zero distance to projectileFlightTime at Range or
        // beyond. Example: Range 10, distance 5 and flight time 0.6 give 0.25 + 0.35 × 0.5 =
        // 0.425. A Range of 0.001 or less uses the full flight time.
        float t = Mathf.Lerp(0.25f, projectileFlightTime, Mathf.Clamp01((Range > 0.001f) ? (dist / Range) : 1f));
        
        float speed = Mathf.Max(0.01f, weaponStatsModule.ProjectileSpeed);
        // Speed is floored at 0.01 to avoid dividing by zero. At speed 2, the 0.425 above becomes
        // 0.2125 s, and the call below raises it to at least 0.05 s.
        float travelDuration = t / speed;
        
        float finalDamage = weaponStatsModule.Damage;
        float gfxLifetime = Mathf.Max(0.05f, weaponStatsModule.Duration);
            
        ulong targetNetId = hasLiveTarget ? GetNetId(target) : 0;
        ulong ownerNetId = GetNetId(_owner);
        // Sent so the projectile finishes at the given point rather than following a target.
        bool forceFixedEnd = _shotEndPositionOverride.HasValue;

        SpawnProjectileClientRpc(
            ownerNetId, targetNetId, finalDamage, hitOffset, arcHeight, Mathf.Max(0.05f, travelDuration), gfxLifetime, startPos, endPos, forceFixedEnd, default
            );
    }

    [ClientRpc(RequireOwnership = false)]
    protected void SpawnProjectileClientRpc(
        ulong ownerId, ulong targetId, float dmg, Vector3 hitOffset, float arcHeight, float duration, float effectDuration, Vector3 startPos, Vector3 fixedEndPos, bool forceFixedEnd,
        ClientRpcParams clientRpcParams = default)
    {
        if (projectilePrefab == null) return;

        // Анимация + задержка: делаем удар синхронным.
        if (HasAttackAnimation || AttackAnimationDelay > 0f)
        {
            StartCoroutine(ClientSpawnProjectileRoutine(ownerId, targetId, dmg, hitOffset, arcHeight, duration, effectDuration, startPos, fixedEndPos, forceFixedEnd));
            return;
        }

        SpawnProjectileVisual(ownerId, targetId, dmg, hitOffset, arcHeight, duration, effectDuration, startPos, fixedEndPos, forceFixedEnd);
    }
    
    private IEnumerator ClientSpawnProjectileRoutine(
        ulong ownerId, ulong targetId, float dmg, Vector3 hitOffset, float arcHeight, float duration, float effectDuration, Vector3 startPos, Vector3 fixedEndPos, bool forceFixedEnd)
    {
        // The server instance skips the animation here, while other receivers play it so their
        // unit swings before the projectile appears.
        if (HasAttackAnimation && !IsServer)
        {
            TryPlayAttackAnimation();
        }

        // Та же задержка, что на сервере, чтобы снаряд летел после замаха.
        if (AttackAnimationDelay > 0f)
            yield return new WaitForSeconds(AttackAnimationDelay);

        SpawnProjectileVisual(ownerId, targetId, dmg, hitOffset, arcHeight, duration, effectDuration, startPos, fixedEndPos, forceFixedEnd);
    }

    private void SpawnProjectileVisual(
        ulong ownerId, ulong targetId, float dmg, Vector3 hitOffset, float arcHeight, float duration, float effectDuration, Vector3 startPos, Vector3 fixedEndPos, bool forceFixedEnd)
    {
        if (projectilePrefab == null) return;

        InvokeAttackCast();
        // The owner is resolved from its network id for the client launch. The server launch uses
        // _owner directly.
        Unit ownerUnit = ResolveUnit(ownerId);
        IDamageable targetDamageable = Helper.ResolveDamageableById(targetId);

        WeaponProjectile proj;
        
        // --- РАЗБРОС В БЕРСТЕ --- (Смещаем начальную и конечную точки снаряда)
        if (useBurstSpread && burstSpreadAmount > 0f)
        {
             // One offset, in world X and Y, shifts both start and end, so the path moves in
             // parallel instead of changing angle. An amount of 0.2 gives each component a value
             // in [-0.2, 0.2].
             Vector3 randomSpreadOffset = new Vector3(UnityEngine.Random.Range(-burstSpreadAmount, burstSpreadAmount), UnityEngine.Random.Range(-burstSpreadAmount, burstSpreadAmount), 0);
            startPos += randomSpreadOffset;
            fixedEndPos += randomSpreadOffset;
        }
        
        // Спавн объекта
        proj = GameObjectSpawner.I.SpawnObject(projectilePrefab.gameObject, startPos, Quaternion.identity, true).GetComponent<WeaponProjectile>();
        proj.maxRicochets = Mathf.Max(0, weaponStatsModule.Ricochets);

        if (proj is ImpactProjectile impactProj)
        {
            impactProj.SetFallbackEndPosition(fixedEndPos);
            if (forceFixedEnd)
                impactProj.SetForceFixedEnd();
        }
        
        if (proj is PiercingProjectile iProj)
        {
            // RoundToInt rounds halves to even, so a piercing value of 2.5 gives 2 and 3.5 gives
            // 4.
            iProj.maxPiercing = Mathf.RoundToInt(weaponStatsModule.EnemyPiercing);        
            iProj.SetEndPositionOverride(fixedEndPos);
        }

        _owner.PlayAttackSound();
        // A host receives its own ClientRpc, so IsServer is true there and this is the launch that
        // applies damage and reports hits.
        if (IsServer)
        {
                proj.Launch(
                this,
                _owner,
                targetDamageable,
                dmg,
                startPos,
                hitOffset,
                arcHeight,
                duration,
                onHit: hit => InvokeAttackPerformed(hit),
                applyDamage: true,
                size: weaponStatsModule.Size,
                range: weaponStatsModule.Range,
                effectDuration: effectDuration
            );
        }
        else if (IsClient)
        {
                // Pure clients launch a visual copy with no damage and no hit callback.
                proj.Launch(
                this,
                ownerUnit,
                targetDamageable,
                dmg,
                startPos,
                hitOffset,
                arcHeight,
                duration,
                onHit: null,
                applyDamage: false,
                size: weaponStatsModule.Size,
                range: weaponStatsModule.Range,
                effectDuration: effectDuration
            );
        }
    }
    #endregion
}
