/*
 * Box-shaped damage zone. Launch or Activate and ActivateBox set owner, damage, lifetime,
 * orientation and box size. InitializeZoneGeometry then computes the local center and half extents
 * and moves the VFX entries to that center. SetupAndApplyOnce sets the expiry time, gathers
 * enemies inside the oriented box and damages each live, non-allied one a single time. After that,
 * Update only follows the owner when attached and returns the object to the pool once the lifetime
 * ends; no later damage pass is made. Launch here starts VFX after OnLaunch, so scale and offset
 * are already in place when the effects play.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Снаряд-зона урона: разово наносит урон всем врагам внутри прямоугольной зоны
/// и существует заданное время.
/// </summary>
[DisallowMultipleComponent]
public class WeaponProjectileDamageZone : WeaponProjectile
{
    [Header("Зона")]
    [SerializeField, Tooltip("Масштаб по X для зоны")] protected float boxScaleX = 1;
    [SerializeField, Tooltip("Масштаб по Z для зоны")] protected float boxScaleZ = 1;

    /// <summary>
    /// Replaced on every launch or activation, and floored at 0.5 s in SetupAndApplyOnce.
    /// </summary>
    [SerializeField, Tooltip("Длительность существования зоны, сек (<=0 будет приведено к минимальному значению)")]
    private float duration = 3.0f;

    [SerializeField, Tooltip("Если включено, время жизни зоны ограничивается длительностью первого Main VFX. Для режима useEffectDurationForLifetime обычно лучше выключить.")]
    private bool capLifetimeByMainVfxDuration = true;

    [SerializeField, Tooltip("Если включено, длительность зоны берётся из effectDuration (например, из WeaponStatsModule.Duration). По умолчанию используется параметр duration запуска.")]
    private bool useEffectDurationForLifetime;

    /// <summary>
    /// Overwritten by the damage argument in OnLaunch and floored at 0, so the inspector value only
    /// counts until the first launch or activation.
    /// </summary>
    [SerializeField, Tooltip("Урон (разовый импакт по всем целям в зоне)")]
    private float damagePerTick = 10f;

    /// <summary>
    /// Overwritten by the launch or activation argument each time.
    /// </summary>
    [SerializeField, Tooltip("Применять ли урон (true только на серверном экземпляре)")]
    private bool applyDamage = true;

    [SerializeField, Tooltip("Применять ли смещение от владельца к цели при запуске")]
    private bool applyRepositionFromOwnerToTarget = true;

    [Header("Ширина/Длина (для Box)")]
    [SerializeField, Tooltip("Если включено: size управляет шириной (X), а длина (Z) берётся как size * 3.")]
    private bool useWidthLengthMode;

    /// <summary>
    /// In width-length mode the box Z is size and the box X is size / widthLengthRatio. Example:
    /// size 9 with ratio 9 gives Z 9 and X 1, or X 0.1 at the floor for small sizes.
    /// </summary>
    [SerializeField]
    private float widthLengthRatio = 9f;

    [Header("Режим мгновенного AOE")]
    [SerializeField, Tooltip("Если включено: зона спавнится мгновенно впереди юнита (по оффсету), без поворота к цели и без смещения задней грани зоны.")]
    private bool useInstantAoeMode;

    /// <summary>
    /// Rotated by the owner's rotation, so Z is always ahead of the owner whichever way it faces.
    /// </summary>
    [SerializeField, Tooltip("Локальный оффсет от владельца (X=вправо/влево, Y=вверх/вниз, Z=вперёд/назад).")]
    private Vector3 instantAoeLocalOffset = new Vector3(0f, 0f, 2f);

    [Header("Привязка к владельцу")]
    [SerializeField, Tooltip("Зона движется вместе с владельцем. В InstantAoe-режиме сохраняет локальный оффсет и ориентацию; иначе следует за позицией владельца.")]
    private bool attachToOwner;

    /// <summary>
    /// The owner is overwritten on each launch or activation and nulled in ResetState. Its team
    /// selects which units the box query gathers.
    /// </summary>
    [Header("Источники / Команда")]
    [SerializeField, Tooltip("Владелец зоны (используется как источник урона и для проверки союзников)")]
    private Unit owner;

    // Runtime state
    private float _endTime;
    /// <summary>
    /// Zone center in local space; GatherInitialTargets converts it to world space.
    /// </summary>
    private Vector3 _zoneCenter;
    /// <summary>
    /// Half extents with a fixed Y of 0.5, a box one unit tall before the lossy scale is applied.
    /// </summary>
    private Vector3 _zoneHalfExtents;
    [Header("Привязка к террейну")]
    private readonly List<IDamageable> _inside = new List<IDamageable>();
    /// <summary>
    /// Gates Update, so an unlaunched zone never expires or follows anything.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Reused snapshot buffer for TickDamage.
    /// </summary>
    private readonly List<IDamageable> _listBuffer = new List<IDamageable>(32);

    /// <summary>Активирует квадратную зону со стороной radius, ориентированную по текущему forward.</summary>
    public void Activate(Unit ownerUnit, float radius, float duration, float damagePerTick, bool applyDamage, IDamageSource source = null)
    {
        // The radius is used as the side length on both X and Z.
        ActivateBox(ownerUnit, radius, radius, duration, damagePerTick, applyDamage, transform.forward, source);
    }

    /// <summary>Активирует зону с отдельными масштабами по X и Z;
    /// forward задаёт ориентацию зоны, если не равен нулю.</summary>
    public void ActivateBox(Unit ownerUnit, float scaleX, float scaleZ, float duration, float damagePerTick, bool applyDamage, Vector3 forward, IDamageSource source = null)
    {
        // Does not start main VFX; only Launch does. Duration is accepted raw here and floored
        // later in SetupAndApplyOnce.
        owner = ownerUnit;
        sourceWeapon = source;
        boxScaleX = Mathf.Max(0.1f, scaleX);
        boxScaleZ = Mathf.Max(0.1f, scaleZ);
        this.duration = duration;
        this.damagePerTick = Mathf.Max(0f, damagePerTick);
        this.applyDamage = applyDamage;

        // A zero forward keeps the current rotation, because LookRotation cannot use a zero
        // vector.
        if (forward != Vector3.zero)
        {
            transform.rotation = Quaternion.LookRotation(forward);
        }

        InitializeZoneGeometry();
        SetupAndApplyOnce();
    }

    /// <summary>
    /// Unified Launch contract (see <see cref="WeaponProjectile.Launch"/>).
    /// </summary>
    public override void Launch(IDamageSource source, Unit ownerUnit, IDamageable target, float damage, Vector3 startPos, Vector3 hitOffset, float arcHeight, float duration, Action<IDamageable> onHit = null, bool applyDamage = true, float size = 1f, float range = 1f, float effectDuration = 1f)
    {
        // Replaces the base Launch so that OnLaunch sets size and offsets before PlayLaunchVfx
        // starts the effects.
        sourceWeapon = source;
        transform.position = startPos;

        OnLaunch(ownerUnit, target, damage, startPos, hitOffset, arcHeight, duration, onHit, applyDamage, size, range, effectDuration);
        PlayLaunchVfx(startPos);
    }

    protected override void OnLaunch(Unit ownerUnit, IDamageable target, float damage, Vector3 startPos, Vector3 hitOffset, float arcHeight, float duration, Action<IDamageable> onHit, bool applyDamage, float size, float range, float effectDuration)
    {
        owner = ownerUnit;
        this.applyDamage = applyDamage;
        damagePerTick = Mathf.Max(0f, damage);

        // Example: with useEffectDurationForLifetime on, effectDuration 5 and duration 2 give 5,
        // and effectDuration 0 gives 2. The result is then floored at 0.5.
        float resolvedDuration = useEffectDurationForLifetime && effectDuration > 0f ? effectDuration : duration;
        this.duration = Mathf.Max(0.5f, resolvedDuration);

        // Makes sure a pooled inactive object is live before it is set up.
        gameObject.SetActive(true);
        _inside.Clear();
        _initialized = true;

        // Instant mode places the zone at the owner plus the offset in the owner's frame. Example:
        // an owner facing +X with offset (0,0,2) puts it 2 units along +X. With no owner, the zone
        // keeps startPos and its current rotation.
        if (useInstantAoeMode)
        {
            if (ownerUnit != null)
            {
                Transform ownerTransform = ownerUnit.transform;
                transform.position = ownerTransform.position + ownerTransform.TransformDirection(instantAoeLocalOffset);
                transform.rotation = ownerTransform.rotation;
            }
        }
        else if (target != null && (UnityEngine.Object)(object)target != null)
        {
            // Faces from startPos toward the target's aim point. Near-zero offsets leave the
            // rotation unchanged.
            Vector3 from = startPos;
            Vector3 to = DamageableAimPoint.Get(target) + hitOffset;
            Vector3 dir = to - from;
            if (dir.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(dir.normalized);
        }

        // Outside width-length mode, a non-positive size keeps the previous box scales, either
        // serialized or from the last launch.
        if (useWidthLengthMode)
        {
            boxScaleZ = Mathf.Max(0.1f, size);
            boxScaleX = Mathf.Max(0.1f, size / widthLengthRatio);
        }
        else if (size > 0f)
        {
            boxScaleX = Mathf.Max(0.1f, size);
            boxScaleZ = Mathf.Max(0.1f, size);
        }

        if (useWidthLengthMode &&mainVFX != null)
        {
            // Synchronous VFX scale (не transform.localScale — VFX в WeaponProjectile это
            // mainVFX entries со своими scaler-объектами)
            for (int i = 0; i < mainVFX.Count; i++)
            {
                WeaponVFXEntry entry = mainVFX[i];
                entry?.SetScale(size, size / widthLengthRatio);
            }
        }
        else if (mainVFX != null)
        {
            for (int i = 0; i < mainVFX.Count; i++)
            {
                WeaponVFXEntry entry = mainVFX[i];
                entry?.SetScale(size);
            }
        }

        InitializeZoneGeometry();
        SetupAndApplyOnce();
    }

    /// <summary>
    /// Builds geometry from the serialized values, so the center and half extents exist before any
    /// launch.
    /// </summary>
    private void Awake()
    {
        InitializeZoneGeometry();
    }

    /// <summary>Вычисляет полуразмеры и локальный центр зоны и смещает VFX в этот центр.
    /// Вызывается из Awake, OnLaunch и ActivateBox.</summary>
    protected virtual void InitializeZoneGeometry()
    {
        float sizeX = Mathf.Max(0.1f, boxScaleX);
        float sizeZ = Mathf.Max(0.1f, boxScaleZ);

        // Example: boxScaleX 2 and boxScaleZ 6 give half extents (1, 0.5, 3). In reposition mode
        // the center is (0,0,3), so the box spans local Z 0 to 6 in front of the object instead of
        // around it.
        _zoneHalfExtents = new Vector3(sizeX * 0.5f, 0.5f, sizeZ * 0.5f);
        // Вне мгновенного AOE при applyRepositionFromOwnerToTarget задняя грань зоны совпадает с позицией объекта.
        Vector3 center = !useInstantAoeMode && applyRepositionFromOwnerToTarget
            ? new Vector3(0f, 0f, sizeZ * 0.5f)
            : Vector3.zero;

        _zoneCenter = center;

        // VFX entries are moved to the same local center so the visuals line up with the box.
        SyncVfxToZoneCenter();
    }

    /// <summary>
    /// Example: duration 3, a first VFX duration of 1.2 and the cap on make the zone live 1.2 s.
    /// With effectDuration lifetime or the cap off, it lives the full 3 s. Only the first entry is
    /// ever used for the cap.
    /// </summary>
    private void SetupAndApplyOnce()
    {
        duration = Mathf.Max(0.5f, duration);

        // Время жизни ограничивается длительностью первого Main VFX, если включено capLifetimeByMainVfxDuration и не используется effectDuration.
        if (mainVFX != null && mainVFX.Count > 0)
        {
            bool capByVfx = capLifetimeByMainVfxDuration && !useEffectDurationForLifetime;
            _endTime = Time.time + (capByVfx ? Mathf.Min(duration, mainVFX[0].duration) : duration);
        }
        else
        {
            _endTime = Time.time + duration;
        }
        ClearInsideTargets();

        GatherInitialTargets();
        // This is the zone's only damage pass.
        TickDamage();
        _initialized = true;
    }

    private void Update()
    {
        if (!_initialized)
            return;

        // Expiry is checked before the zone follows the owner, so an expired zone is not moved in
        // its last frame.
        if (Time.time >= _endTime)
        {
            ReturnToPool();
            return;
        }

        if (attachToOwner && owner != null)
        {
            if (useInstantAoeMode)
            {
                Transform ownerTransform = owner.transform;
                transform.position = ownerTransform.position + ownerTransform.TransformDirection(instantAoeLocalOffset);
                transform.rotation = ownerTransform.rotation;
            }
            else
            {
                // Outside instant mode only the position follows the owner, and the zone keeps its
                // launch rotation.
                transform.position = owner.transform.position;
            }
        }

    }

    private void SyncVfxToZoneCenter()
    {
        if (mainVFX != null)
        {
            for (int i = 0; i < mainVFX.Count; i++)
            {
                WeaponVFXEntry entry = mainVFX[i];
                entry?.SetOffset(_zoneCenter);
            }
        }
    }

    // ---- Target Selection ----

    /// <summary>Собирает врагов владельца внутри зоны.</summary>
    private void GatherInitialTargets()
    {
        ClearInsideTargets();
        if (owner == null)
            return;

        // The half extents are scaled by lossyScale, so object or parent scale enlarges the query
        // box along with the visuals.
        Vector3 center = transform.TransformPoint(_zoneCenter);
        Vector3 halfExtents = Vector3.Scale(_zoneHalfExtents, transform.lossyScale);

        SpatialGridQuery.GatherEnemiesInBoxNonAlloc(
            center, halfExtents, transform.rotation,
            owner.Team, _inside);
    }

    /// <summary>
    /// Damages a filtered snapshot: missing, destroyed and dead entries are dropped first, and
    /// allies of the owner are skipped. The hit sound and hit VFX play even when applyDamage is
    /// off. Damage needs a WeaponDefinitionBase source.
    /// </summary>
    private void TickDamage()
    {
        if (_inside.Count == 0)
            return;

        // Мы не можем модифицировать список во время итерации — клоним текущий список
        List<IDamageable> list = _listBuffer;
        list.Clear();

        foreach (IDamageable it in _inside)
        {
            if (it != null && (UnityEngine.Object)(object)it != null && it.IsAlive)
                list.Add(it);
        }

        for (int i = 0; i < list.Count; i++)
        {
            IDamageable dmg = list[i];
            if (dmg == null)
                continue;

            if (owner != null && GameManager.isAlly(dmg.Team, owner.Team))
                continue;

            sourceWeapon?.PlayHitSound(DamageableAimPoint.Get(dmg));
            if (applyDamage)
            {
                if (sourceWeapon is WeaponDefinitionBase wepDef)
                {
                    wepDef.ApplyDamageFromProjectile(dmg, damagePerTick);
                    wepDef.ReportAttackPerformed(dmg);
                }
            }

            PlayHitOnEnemyVfx(dmg);
        }
    }

    /// <summary>
    /// Clearing on disable keeps a pooled inactive zone from holding references to units.
    /// </summary>
    private void OnDisable()
    {
        _inside.Clear();
    }

    private void OnDestroy()
    {
        _inside.Clear();
    }

    private void ClearInsideTargets()
    {
        _inside.Clear();
    }

    /// <summary>
    /// Clearing _initialized stops Update, so a pooled zone cannot expire or pool itself a second
    /// time.
    /// </summary>
    protected override void ResetState()
    {
        base.ResetState();
        _initialized = false;
        owner = null;
        ClearInsideTargets();
    }
}
