/*
 * Fires chain lightning. Each chain starts at a root target within Range and adds random extra
 * targets from a wider ricochet scan until it reaches the Ricochets stat. It damages them in
 * order, with each hit dealing 70% of the previous one, but only when this side has damage
 * authority. It then draws VFX segments from the muzzle through every target. DoSingleShot runs
 * one chain for a given target; FireMultiTargetBurst picks several distinct roots and a coroutine
 * fires one chain per root with short random gaps. Hit effects and the lightning visual play
 * whether or not there is authority. Segment endpoints are bound by reflection, with accessors
 * cached per binder type in a static dictionary shared by all instances.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.VFX.Utility;
using System;
using System.Reflection;
using Unity.Netcode;

public class ChainLightningDefinition : WeaponDefinitionBase
{
    [Header("Targeting")]
    [SerializeField, Tooltip("Интервал пересканирования целей, сек")] private float scanInterval = 0.2f;
    /// <summary>
    /// ~0 sets every layer bit.
    /// </summary>
    [SerializeField, Tooltip("Маска слоёв потенциальных целей (оставьте ~0 для любых)")] private LayerMask targetMask = ~0;
    [SerializeField, Tooltip("Учитывать триггеры при поиске целей")] private bool includeTriggers = true;
    [SerializeField, Tooltip("Множитель радиуса для \'липкости\' цели")] private float stickinessMultiplier = 1.05f;
    [SerializeField, Tooltip("Множитель радиуса для предварительного захвата цели")] private float preAcquireMultiplier = 1.1f;
    /// <summary>
    /// Clamped to at least 1 where it is used, so the ricochet scan is never smaller than Range.
    /// </summary>
    [SerializeField, Tooltip("Множитель радиуса поиска целей для рикошетов")] private float ricochetScanRangeMultiplier = 1.5f;
    /// <summary>
    /// Each segment clamps this to at least 0.05 s and adds up to 0.06 s of random extra time.
    /// </summary>
    [SerializeField, Tooltip("Длительность жизни VFX сегмента (сек)")] private float vfxDuration = 0.6f;

    [Header("Chain Lightning VFX")]
    [SerializeField, Tooltip("Префаб VFX с VFXPropertyBinder и TransformBinder-ами для Pos1 и Pos2")]
    private GameObject vfxPrefab;

    /// <summary>
    /// When this is null, GetMuzzlePosition falls back to the base implementation and segments
    /// start from this object's own transform.
    /// </summary>
    [SerializeField, Tooltip("Точка спавна (если null — позиция модуля + 1.2 по Y)")]
    private Transform muzzle;

    [Header("VFX при попадании по цели")]
    [SerializeField, Tooltip("Тип VFX, который проигрывается в точке противника при попадании цепной молнией")]
    private VFXType hitOnEnemyVFX = VFXType.ChainLightningHit;

    // Кеш доступа к VFXPropertyBinder
    private static readonly Dictionary<Type, BinderAccess> _binderAccessCache = new Dictionary<Type, BinderAccess>();

    /// <summary>
    /// Reflected accessors for one binder type: Property reads the bound property name, and Target
    /// is set either as a field or as a property.
    /// </summary>
    private readonly struct BinderAccess
    {
        public readonly PropertyInfo PropertyProperty;
        public readonly FieldInfo TargetField;
        public readonly PropertyInfo TargetProperty;
        /// <summary>
        /// Usable only when the name property exists and at least one way to set the target exists.
        /// </summary>
        public bool IsValid => PropertyProperty != null && (TargetField != null || TargetProperty != null);

        public BinderAccess(PropertyInfo propertyProperty, FieldInfo targetField, PropertyInfo targetProperty)
        {
            PropertyProperty = propertyProperty;
            TargetField = targetField;
            TargetProperty = targetProperty;
        }

        public string GetPropertyName(object binder)
        {
            // The name is taken via ToString and compared against "Pos1" and "Pos2".
            object val = PropertyProperty.GetValue(binder);
            return val?.ToString();
        }

        public void SetTarget(object binder, Transform target)
        {
            // A Target field takes precedence over a Target property when both exist.
            if (TargetField != null)
            {
                TargetField.SetValue(binder, target);
            }
            else
            {
                TargetProperty?.SetValue(binder, target);
            }
        }
    }

    protected override float ScanInterval => scanInterval;
    protected override LayerMask TargetMask => targetMask;
    protected override bool IncludeTriggers => includeTriggers;
    protected override float StickinessMultiplier => stickinessMultiplier;
    protected override float PreAcquireMultiplier => preAcquireMultiplier;

    public override Vector3 GetMuzzlePosition()
    {
        return muzzle != null ? muzzle.position : base.GetMuzzlePosition();
    }

    protected override void Update()
    {
        base.Update();
    }

    /// <summary>
    /// A missing weaponStats is only logged; initialisation continues, and the stats module is
    /// initialised only if it exists.
    /// </summary>
    public override void Initialize(Unit owner)
    {
        base.Initialize(owner);
        if (weaponStats == null)
        {
            Debug.LogError("[ChainLightningDefinition] WeaponStats is null on " + owner.name + "\'s weapon " + this.name);
        }
        weaponStatsModule?.Initialize(_stats, weaponStats);
    }

    protected override void DoSingleShot(IDamageable target)
    {
        // Собираем доступные цели в радиусе поражения
        var available = GatherAvailableTargets(Range);
        // Расширенные цели для рикошетов (дальше)
        float ricoRange = Range * Mathf.Max(1f, ricochetScanRangeMultiplier);
        // The wider scan supplies the ricochet candidates, while the Range scan supplies only the
        // root.
        var ricoAvailable = GatherAvailableTargets(ricoRange);

        // Гарантируем, что передаваемая цель включена в доступные при условии, что она жива
        if (target != null && target.IsAlive && !available.Contains(target))
        {
            // An alive passed target is put first even if the scan missed it, so it always becomes
            // the root.
            available.Insert(0, target);
        }
        if (target != null && target.IsAlive && !ricoAvailable.Contains(target))
        {
            ricoAvailable.Insert(0, target);
        }

        // Total targets including the root, at least 1; for example, Ricochets 3 gives the root
        // plus up to 2 extras, and Ricochets 0 still hits the root.
        int desired = Mathf.Max(1, weaponStatsModule.Ricochets);
        // Выбираем первую цель
        IDamageable root = null;
        // Because of the insert above, this branch is taken whenever the target is alive; a random
        // root is chosen only when it is null or dead.
        if (target != null && target.IsAlive && available.Contains(target))
        {
            root = target;
        }
        else if (available.Count > 0)
        {
            root = available[UnityEngine.Random.Range(0, available.Count)];
        }
        if (root == null) return; // Некого ударить

        // Формируем список целей: сначала root, затем добираем случайные из расширенного пула
        List<IDamageable> toHit = new List<IDamageable>(desired) { root };
        HashSet<IDamageable> used = new HashSet<IDamageable> { root };
        List<IDamageable> plus = new List<IDamageable>(ricoAvailable);
        // Dead, null and already used candidates are removed up front, so the random draw below
        // mostly yields usable picks.
        for (int i = plus.Count - 1; i >= 0; i--)
        {
            var t = plus[i];
            if (t == null || !t.IsAlive || used.Contains(t)) { plus.RemoveAt(i); }
        }
        // Candidates are drawn at random without replacement; used.Add rejects duplicates that the
        // scan list might contain.
        while (toHit.Count < desired && plus.Count > 0)
        {
            int ri = UnityEngine.Random.Range(0, plus.Count);
            var pick = plus[ri];
            plus.RemoveAt(ri);
            if (pick != null && pick.IsAlive && used.Add(pick))
            {
                toHit.Add(pick);
            }
        }

        if (toHit.Count == 0) return;

        // Наносим урон каждой цели; сначала полный, затем с небольшим падением
        float currDamage = weaponStatsModule.Damage;
        bool authority = IsDamageAuthority;
        foreach (var hitTarget in toHit)
        {
            if (hitTarget != null && hitTarget.IsAlive)
            {
                if (hitOnEnemyVFX != VFXType.None)
                {
                    hitTarget.Owner.VFXModule.PlayVFX(hitOnEnemyVFX);
                }
                if (authority)
                {
                    ApplyDamageFromProjectile(hitTarget, currDamage);
                    InvokeAttackPerformed(hitTarget);
                    currDamage *= 0.7f; // небольшое падение для последующих
                }
            }
        }

        // Визуал: цепочка от muzzle к каждой цели
        ulong ownerNetId = GetNetId(_owner);
        ulong[] idsToHit = BuildTargetIds(toHit);
        SpawnLightningVisual(ownerNetId, idsToHit, GetMuzzlePosition(), vfxDuration);
    }

    /// <summary>
    /// Roots are distinct, and there are at most min(shots, targets in Range) of them; the current
    /// target goes first when it is alive and in range. The ricochet list is scanned once and
    /// shared by every chain in the burst.
    /// </summary>
    protected override void FireMultiTargetBurst(int shots)
    {
        if (shots <= 0) return;
        var available = GatherAvailableTargets(Range);
        if (available.Count == 0) return;
        float ricoRange = Range * Mathf.Max(1f, ricochetScanRangeMultiplier);
        var ricoAvailable = GatherAvailableTargets(ricoRange);

        // Выбираем корни: приоритет текущей цели, затем случайные без повторов
        List<IDamageable> mainRoots = new List<IDamageable>(available);
        List<IDamageable> roots = new List<IDamageable>(Mathf.Min(shots, mainRoots.Count));
        if (_currentTarget != null && _currentTarget.IsAlive && mainRoots.Contains(_currentTarget))
        {
            roots.Add(_currentTarget);
            mainRoots.Remove(_currentTarget);
        }
        while (roots.Count < shots && mainRoots.Count > 0)
        {
            int idx = UnityEngine.Random.Range(0, mainRoots.Count);
            roots.Add(mainRoots[idx]);
            mainRoots.RemoveAt(idx);
        }

        StartCoroutine(FireChainsBurstCoroutine(roots, ricoAvailable));
    }

    private IEnumerator FireChainsBurstCoroutine(List<IDamageable> roots, List<IDamageable> ricochetAvailable)
    {
        for (int i = 0; i < roots.Count; i++)
        {
            // The remaining chains are dropped once the owner is gone or dead.
            if (_owner == null || _owner.IsDead)
                yield break;

            ExecuteChain(roots[i], ricochetAvailable);

            if (i < roots.Count - 1)
            {
                // A random gap of 0 to 0.06 s is waited between chains, with none after the last
                // one.
                yield return new WaitForSeconds(UnityEngine.Random.Range(0f, 0.06f));
            }
        }
    }

    /// <summary>
    /// Same selection and damage as DoSingleShot, but with a fixed root. Each chain works on its
    /// own copy of the shared ricochet list, so different chains in one burst can hit the same
    /// extra targets, and damage restarts at full value for every chain.
    /// </summary>
    private void ExecuteChain(IDamageable root, List<IDamageable> ricochetAvailable)
    {
        if (root == null || !root.IsAlive) return;

        int desired = Mathf.Max(1, weaponStatsModule.Ricochets);
        List<IDamageable> toHit = new List<IDamageable>(desired) { root };
        HashSet<IDamageable> used = new HashSet<IDamageable> { root };

        List<IDamageable> pool = new List<IDamageable>(ricochetAvailable);
        for (int i = pool.Count - 1; i >= 0; i--)
        {
            var t = pool[i];
            if (t == null || !t.IsAlive || used.Contains(t)) { pool.RemoveAt(i); }
        }
        while (toHit.Count < desired && pool.Count > 0)
        {
            int ri = UnityEngine.Random.Range(0, pool.Count);
            var pick = pool[ri];
            pool.RemoveAt(ri);
            if (pick != null && pick.IsAlive && used.Add(pick))
            {
                toHit.Add(pick);
            }
        }
        if (toHit.Count == 0) return;

        float curDmg = weaponStatsModule.Damage;
        bool authority = IsDamageAuthority;
        foreach (var hitTarget in toHit)
        {
            if (hitTarget != null && hitTarget.IsAlive)
            {
                if (hitOnEnemyVFX != VFXType.None)
                {
                    hitTarget.Owner.VFXModule.PlayVFX(hitOnEnemyVFX);
                }
                if (authority)
                {
                    ApplyDamageFromProjectile(hitTarget, curDmg);
                    InvokeAttackPerformed(hitTarget);
                    curDmg *= 0.7f;
                }
            }
        }

        ulong ownerNetId = GetNetId(_owner);
        ulong[] idsToHit = BuildTargetIds(toHit);
        SpawnLightningVisual(ownerNetId, idsToHit, GetMuzzlePosition(), vfxDuration);
    }

    // Основной визуал — на всех клиентах
    private void SpawnLightningVisual(ulong ownerId, ulong[] targetIds, Vector3 muzzlePos, float duration)
    {
        // Without a prefab, nothing here runs, not even the cast event or the attack sound.
        if (vfxPrefab == null) return;
        InvokeAttackCast();
        PlayAttackSound();

        List<Transform> targetTransforms = new List<Transform>(targetIds.Length);
        var muzzleTransform = muzzle != null ? muzzle : transform;
        foreach (var tid in targetIds)
        {
            // IDs that do not resolve are skipped. The owner's targeting transform is preferred,
            // and the damageable's own Transform is the fallback.
            var tgt = Helper.ResolveDamageableById(tid);
            if (tgt != null)
            {
                var t = tgt.Owner?.VFXModule?.GetTargetingTransform();
                if (t == null)
                {
                    t = tgt.Transform;
                }
                if (t != null) targetTransforms.Add(t);
            }
        }
        // When no target resolves, a zero-length segment at the muzzle is still spawned.
        if (targetTransforms.Count == 0)
        {
            // цели не найдены — пустая привязка
            InstantiateAndBindSegment(muzzleTransform, muzzleTransform, duration);
            return;
        }

        // Сегмент 1: muzzle → target1
        // Последующие сегменты: targetN → targetN+1
        Transform previousTransform = muzzleTransform;
        // Segments link the muzzle to the first target and then each target to the next; three
        // targets give three segments and three hit sounds.
        for (int i = 0; i < targetTransforms.Count; i++)
        {
            var curTarget = targetTransforms[i];
            if (curTarget == null) continue;

            InstantiateAndBindSegment(previousTransform, curTarget, duration);
            PlayHitSound(curTarget.position);
            previousTransform = curTarget;
        }
    }

    /// <summary>
    /// The duration is randomised per segment: 0.6 becomes 0.6 to 0.66 s, and 0.01 is raised to
    /// 0.05 before the random part is added.
    /// </summary>
    private void InstantiateAndBindSegment(Transform pos1, Transform pos2, float duration)
    {
        duration = Mathf.Max(0.05f, duration) + UnityEngine.Random.Range(0.0f, 0.06f);
        // The segment spawns at the midpoint of its two ends; the bound transforms then drive the
        // actual endpoints.
        var instance = GameObjectSpawner.I.SpawnObject(vfxPrefab, (pos1.position + pos2.position) * 0.5f, Quaternion.identity, true);
        var binder = instance.GetComponentInChildren<VFXPropertyBinder>();
        if (binder != null)
        {
            foreach (var b in binder.GetPropertyBinders<VFXBinderBase>())
            {
                if (b == null) continue;

                Type t = b.GetType();

                // Пытаемся определить имя без создания строки: сравнение через Name
                if (t.Name != "VFXPositionBinder") continue;

                // Забираем/кэшиируем рефлексию для этого типа
                if (!_binderAccessCache.TryGetValue(t, out var acc))
                {
                    acc = new BinderAccess(
                        t.GetProperty("Property"),
                        t.GetField("Target"),
                        t.GetProperty("Target")
                    );
                    _binderAccessCache[t] = acc;
                }

                if (!acc.IsValid) continue;

                string propName = acc.GetPropertyName(b);
                // Binders bound to any other property name are left untouched.
                if (propName == "Pos1")
                {
                    acc.SetTarget(b, pos1);
                }
                else if (propName == "Pos2")
                {
                    acc.SetTarget(b, pos2);
                }
            }
        }

        // DOTween's false argument makes this delay follow Time.timeScale, so slow motion
        // stretches the segment's life.
        DG.Tweening.DOVirtual.DelayedCall(duration, () => GameObjectPool.I.ReturnObject(instance), false);
    }

    /// <summary>
    /// Scans around this object's own position, not the muzzle, using the owner's team; a new list
    /// is allocated per call.
    /// </summary>
    private List<IDamageable> GatherAvailableTargets(float scanRange)
    {
        List<IDamageable> available = new List<IDamageable>(32);
        SpatialGridQuery.GatherEnemiesNonAlloc(transform.position, scanRange, _owner.Team, available);
        return available;
    }

    /// <summary>Получить массив фактических NetworkObjectId для списка IDamageable-целей.</summary>
    private ulong[] BuildTargetIds(List<IDamageable> targets)
    {
        // Null or empty input gives an empty array.
        if (targets == null || targets.Count == 0) return new ulong[0];
        ulong[] ids = new ulong[targets.Count];
        for (int i = 0; i < targets.Count; i++)
            ids[i] = GetNetId(targets[i]);
        return ids;
    }
}
