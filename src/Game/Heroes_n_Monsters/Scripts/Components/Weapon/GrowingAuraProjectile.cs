/*
 * Runs a pooled damage aura whose radius grows from 1 to a maximum over the grow time, lingers 0.5
 * s, then returns to the pool. LaunchGrowingAura sets the timing, optionally unparents the object
 * and snaps it to terrain, and picks a drift direction. Update then grows the radius and VFX,
 * drifts, plays a pre-tick VFX and runs TickDamage on schedule. Each tick gathers enemies in a
 * cylinder and queues them, and DrainPendingDamage hits at most maxDamagePerFrame of them per
 * frame. ResetState clears the per-launch state for reuse.
 */
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using UnityEngine;

/// <summary>
/// Аура с растущим радиусом: от 1 м до maxRadius за growDuration, затем короткая пауза перед возвратом в пул.
/// Урон наносится тиками каждые tickPeriod.
/// </summary>
[DisallowMultipleComponent]
public class GrowingAuraProjectile : WeaponProjectile
{
    [Header("Настройки тика")]
    [SerializeField]
    [Tooltip("Запас по высоте при поиске целей (чтобы покрыть разницу Y между аурой и пивотом моба)")]
    private float queryHeightPadding = 2f;

    [SerializeField]
    [Tooltip("Период тика урона по умолчанию, сек (переопределяется кулдауном оружия)")]
    private float TickPeriod = 0.5f;

    [SerializeField]
    [Tooltip("Максимальное число целей, получающих урон за один кадр")]
    private int maxDamagePerFrame = 50;

    [SerializeField]
    [Tooltip("За сколько секунд до тика запускать preTickVFX")]
    private float preTickVfxLeadTime = 0.1f;

    [Header("VFX перед тиком")]
    [SerializeField]
    [Tooltip("VFX, проигрываемый незадолго до каждого тика урона")]
    private MMF_Player preTickVFX;

    [Header("Привязка к владельцу")]
    [SerializeField]
    [Tooltip("Если включено, аура отцепляется от владельца при запуске и остаётся на месте")]
    private bool DetachFromOwner = true;

    [SerializeField]
    [Tooltip("Если включено, после отцепления аура проецируется на землю; иначе — остаётся на высоте создания")]
    private bool snapToTerrain = true;

    [SerializeField]
    [Tooltip("Высота начала луча для проекции на террейн")]
    private float terrainRayHeight = 100f;

    [Header("Дрейф")]
    [SerializeField]
    [Tooltip("Скорость дрейфа ауры в противоположном от взгляда владельца направлении (ед/сек)")]
    private float driftSpeed;

    [SerializeField]
    [Tooltip("Если включено, дрейф останавливается после окончания фазы роста (linger)")]
    private bool stopDriftOnLinger;

    [SerializeField]
    [Tooltip("Маска слоёв террейна для проекции ауры")]
    private LayerMask terrainSnapMask;

    private const float LingerDuration = 0.5f;
    private const float StartRadius = 1f;

    private readonly HashSet<IDamageable> _inside = new();
    private readonly List<IDamageable> _gathered = new(32);
    private readonly List<IDamageable> _removeBuffer = new(32);
    private readonly List<IDamageable> _pendingDamage = new(32);

    private Unit _owner;
    private float _maxRadius;
    private float _growDuration;
    private float _damagePerTick;
    private bool _applyDamage;
    private float _startTime;
    private float _endTime;
    private float _nextTickTime;
    private float _currentRadius;
    private bool _initialized;
    private bool _preTickVfxFired;
    private Vector3 _driftDirection;

    private int _pendingIndex;

    public void LaunchGrowingAura(
        IDamageSource source,
        Unit ownerUnit,
        float maxRadius,
        float growDuration,
        float damagePerTick,
        bool applyDamage,
        float tickPeriod = -1f)
    {
        this.sourceWeapon = source;
        _owner = ownerUnit;
        // A maxRadius of 0.5 becomes 1 so the aura never shrinks, growDuration stays at least 0.01
        // s because Update divides by it, and negative damage becomes 0.
        _maxRadius = Mathf.Max(StartRadius, maxRadius);
        _growDuration = Mathf.Max(0.01f, growDuration);
        _damagePerTick = Mathf.Max(0f, damagePerTick);
        _applyDamage = applyDamage;

        // This overwrites the serialized field, which ResetState does not restore, so the value
        // carries into later launches of this instance that pass no period.
        if (tickPeriod > 0f)
            TickPeriod = tickPeriod;

        DetachIfNeeded();

        // Направление дрейфа: противоположно взгляду владельца, в плоскости XZ
        if (ownerUnit != null && driftSpeed > 0f)
        {
            Vector3 fwd = ownerUnit.transform.forward;
            fwd.y = 0f;
            // Only horizontal facing counts; an owner facing almost straight up or down gives no
            // drift.
            _driftDirection = fwd.sqrMagnitude > 0.001f ? -fwd.normalized : Vector3.zero;
        }
        else
        {
            _driftDirection = Vector3.zero;
        }

        _startTime = Time.time;
        // Example: a launch at 10 s with growDuration 2 and TickPeriod 0.5 ends at 12.5 s, ticks
        // first at 10.5 s and plays the pre-tick VFX from 10.4 s.
        _endTime = _startTime + _growDuration + LingerDuration;
        _nextTickTime = _startTime + TickPeriod;
        _currentRadius = StartRadius;
        _preTickVfxFired = false;

        UpdateVfxScale(StartRadius);
        PlayLaunchVfx(transform.position, _growDuration + LingerDuration);
        _initialized = true;
    }

    private void DetachIfNeeded()
    {
        if (!DetachFromOwner || transform.parent == null)
            return;

        // Re-applies the local scale held before unparenting, replacing whatever scale SetParent
        // computed to keep the world transform.
        var worldScale = transform.localScale;
        transform.SetParent(null, true);
        transform.localScale = worldScale;

        if (snapToTerrain)
            SnapToTerrain();
    }

    private void SnapToTerrain()
    {
        if (terrainSnapMask.value == 0)
            return;

        Vector3 origin = transform.position + Vector3.up * terrainRayHeight;
        // The ray starts terrainRayHeight above the aura and is twice that long, so ground up to
        // that distance above or below is found.
        if (Physics.Raycast(origin, Vector3.down, out var hit, terrainRayHeight * 2f, terrainSnapMask, QueryTriggerInteraction.Ignore))
        {
            transform.position = hit.point;

            // LookRotation takes forward then up: up becomes the ground normal and forward is the
            // old right crossed with it, which on flat ground keeps the heading. World right is
            // used when transform.right is parallel to the normal.
            Vector3 right = Vector3.Cross(transform.right, hit.normal);
            if (right.sqrMagnitude < 0.001f)
                right = Vector3.Cross(Vector3.right, hit.normal);

            transform.rotation = Quaternion.LookRotation(right, hit.normal);
        }
    }

    private void Update()
    {
        if (!_initialized)
            return;

        float t = Mathf.Clamp01((Time.time - _startTime) / _growDuration);
        // Example: maxRadius 5 and growDuration 2, at 1 s in, give t = 0.5 and radius 3; past the
        // grow phase the radius stays 5.
        _currentRadius = Mathf.Lerp(StartRadius, _maxRadius, t);
        UpdateVfxScale(_currentRadius);

        bool isLinger = Time.time - _startTime > _growDuration;
        if (driftSpeed > 0f && _driftDirection.sqrMagnitude > 0.001f && !(stopDriftOnLinger && isLinger))
            transform.position += _driftDirection * (driftSpeed * Time.deltaTime);

        // Checked before ticking, so no tick runs in the frame the aura expires.
        if (Time.time >= _endTime)
        {
            ReturnToPool();
            return;
        }

        if (!_preTickVfxFired && Time.time >= _nextTickTime - preTickVfxLeadTime)
        {
            preTickVFX?.PlayFeedbacks();
            _preTickVfxFired = true;
        }

        if (Time.time >= _nextTickTime)
        {
            TickDamage();
            // Scheduled from this frame rather than from the last tick time, so ticks are never
            // closer together than TickPeriod.
            _nextTickTime = Time.time + TickPeriod;
            _preTickVfxFired = false;
        }

        DrainPendingDamage();
    }

    private void UpdateVfxScale(float r)
    {
        if (mainVFX == null)
            return;

        for (int i = 0; i < mainVFX.Count; i++)
        {
            if (mainVFX[i] != null)
                mainVFX[i].SetScale(r * 2f);
        }
    }

    private void TickDamage()
    {
        _gathered.Clear();
        if (_owner == null)
            return;

        SpatialGridQuery.GatherEnemiesInCylinderNonAlloc(
            transform.position, _currentRadius, queryHeightPadding, _owner.Team, _gathered);

        // After these adds and removals, _inside holds exactly this tick's gathered targets.
        for (int i = 0; i < _gathered.Count; i++)
            _inside.Add(_gathered[i]);

        _removeBuffer.Clear();
        foreach (var existing in _inside)
        {
            if (!_gathered.Contains(existing))
                _removeBuffer.Add(existing);
        }
        for (int i = 0; i < _removeBuffer.Count; i++)
            _inside.Remove(_removeBuffer[i]);

        if (!_applyDamage)
            return;

        _pendingDamage.Clear();
        // Starting a new queue drops any targets of the previous tick still waiting.
        _pendingDamage.AddRange(_gathered);
        _pendingIndex = 0;
    }

    private void DrainPendingDamage()
    {
        if (_pendingIndex >= _pendingDamage.Count)
            return;

        // Example: 120 queued targets with maxDamagePerFrame 50 are hit 50, 50 and 20 over three
        // frames.
        int end = Mathf.Min(_pendingIndex + maxDamagePerFrame, _pendingDamage.Count);
        for (int i = _pendingIndex; i < end; i++)
            ApplyDamageToTarget(_pendingDamage[i]);
        _pendingIndex = end;
    }

    private void ApplyDamageToTarget(IDamageable target)
    {
        // Rechecked because a target can die or be destroyed between its tick and the frame that
        // drains it; the cast to Object uses Unity's destroyed-object comparison.
        if (target == null || (Object)target == null || !target.IsAlive)
            return;

        if (_owner != null && GameManager.isAlly(target.Team, _owner.Team))
            return;

        if (_applyDamage)
        {
            // Damage needs a WeaponDefinitionBase source, but the hit sound and hit VFX play for
            // any source.
            var wpn = sourceWeapon as WeaponDefinitionBase;
            if (wpn != null)
            {
                wpn.ApplyDamageFromProjectile(target, _damagePerTick);
                wpn.ReportAttackPerformed(target);
            }
        }

        sourceWeapon?.PlayHitSound(DamageableAimPoint.Get(target));
        PlayHitOnEnemyVfx(target);
    }

    private void OnDisable()
    {
        _inside.Clear();
    }

    private void OnDestroy()
    {
        _inside.Clear();
    }

    protected override void ResetState()
    {
        base.ResetState();
        _initialized = false;
        _preTickVfxFired = false;
        _owner = null;
        _driftDirection = Vector3.zero;
        _inside.Clear();
        _pendingDamage.Clear();
        _pendingIndex = 0;
        transform.localScale = Vector3.one;
    }
}
