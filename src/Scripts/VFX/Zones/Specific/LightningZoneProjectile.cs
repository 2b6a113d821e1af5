/*
 * Turns a damage zone into a lightning strike. The box gets a fixed 0.5 width, a child anchor is
 * placed at the far end of its length, and each launch spawns a lightning VFX whose two position
 * bindings follow this transform and that anchor. The bindings are set through reflection on
 * binder types named VFXPositionBinder. The members found are cached per type in a static
 * dictionary shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.VFX.Utility;

[DisallowMultipleComponent]
public class LightningZoneProjectile : WeaponProjectileDamageZone
{
    private const float FIXED_WIDTH = 0.5f;

    [Header("Lightning VFX")]
    [SerializeField]
    [Tooltip("Префаб VFX молнии с VFXPositionBinder для Pos1 (старт) и Pos2 (конец)")]
    private GameObject lightningVfxPrefab;

    [SerializeField]
    [Tooltip("Длительность жизни VFX сегмента, сек")]
    private float lightningVfxDuration = 0.6f;

    private Transform _farEndAnchor;

    // Кеш рефлексии для имён полей биндера, чтобы не дёргать GetProperty / GetField
    // при каждом спавне.
    private static readonly Dictionary<Type, BinderAccess> _binderAccessCache =
        new Dictionary<Type, BinderAccess>();

    /// <summary>
    /// Holds the reflected Property member and a Target field or property of one binder type.
    /// IsValid needs Property plus either Target member, and SetTarget writes the field when it
    /// exists, otherwise the property.
    /// </summary>
    private readonly struct BinderAccess
    {
        public readonly PropertyInfo PropertyProperty;
        public readonly FieldInfo TargetField;
        public readonly PropertyInfo TargetProperty;

        public bool IsValid => PropertyProperty != null && (TargetField != null || TargetProperty != null);

        public BinderAccess(PropertyInfo pp, FieldInfo tf, PropertyInfo tp)
        {
            PropertyProperty = pp;
            TargetField = tf;
            TargetProperty = tp;
        }

        public string GetPropertyName(object binder)
        {
            return PropertyProperty.GetValue(binder)?.ToString();
        }

        public void SetTarget(object binder, Transform t)
        {
            if (TargetField != null)
            {
                TargetField.SetValue(binder, t);
                return;
            }

            TargetProperty?.SetValue(binder, t);
        }
    }

    protected override void InitializeZoneGeometry()
    {
        // The width is assigned before the base call, so the base geometry setup already has the
        // fixed value.
        boxScaleX = FIXED_WIDTH;
        base.InitializeZoneGeometry();

        if (_farEndAnchor == null)
        {
            var anchorGo = new GameObject("FarEndAnchor");
            anchorGo.transform.SetParent(transform, false);
            _farEndAnchor = anchorGo.transform;
        }

        // The anchor is created once and then reused. Its local z is the box length with a floor,
        // so boxScaleZ 0 gives 0.1 and boxScaleZ 4 gives 4.
        _farEndAnchor.localPosition = new Vector3(0f, 0f, Mathf.Max(0.1f, boxScaleZ));
    }

    protected override void OnLaunch(
        Unit ownerUnit,
        IDamageable target,
        float damage,
        Vector3 startPos,
        Vector3 hitOffset,
        float arcHeight,
        float duration,
        Action<IDamageable> onHit,
        bool applyDamage,
        float size,
        float range,
        float effectDuration)
    {
        base.OnLaunch(ownerUnit, target, damage, startPos, hitOffset, arcHeight, duration, onHit, applyDamage, size, range, effectDuration);
        SpawnLightningVFX();
    }

    private void SpawnLightningVFX()
    {
        // No VFX is spawned when there is no prefab, or before InitializeZoneGeometry has created
        // the anchor.
        if (lightningVfxPrefab == null || _farEndAnchor == null)
        {
            return;
        }

        // Разброс lifetime сильнее, чтобы молнии не уходили одновременно
        // даже если хит-сигналы пригнали в один кадр.
        var lifetime = Mathf.Max(0.05f, lightningVfxDuration) + UnityEngine.Random.Range(0f, 0.06f);

        // The instance is placed halfway between the start and the far-end anchor.
        var spawnPos = (transform.position + _farEndAnchor.position) * 0.5f;
        var vfxInstance = GameObjectSpawner.I.SpawnObject(
            lightningVfxPrefab,
            spawnPos,
            Quaternion.identity,
            true);

        if (vfxInstance == null)
        {
            return;
        }

        // Only the first VFXPropertyBinder found in the instance is read.
        var allBinders = vfxInstance.GetComponentInChildren<VFXPropertyBinder>();
        if (allBinders != null)
        {
            var binders = allBinders.GetPropertyBinders<VFXBinderBase>();
            foreach (var binder in binders)
            {
                if (binder == null)
                {
                    continue;
                }

                var binderType = binder.GetType();
                if (binderType.Name != "VFXPositionBinder")
                {
                    continue;
                }

                // Types whose members are missing are cached too, so an invalid type is skipped
                // later without new reflection.
                if (!_binderAccessCache.TryGetValue(binderType, out var access))
                {
                    access = new BinderAccess(
                        binderType.GetProperty("Property"),
                        binderType.GetField("Target"),
                        binderType.GetProperty("Target"));
                    _binderAccessCache[binderType] = access;
                }

                if (!access.IsValid)
                {
                    continue;
                }

                var propertyName = access.GetPropertyName(binder);
                // Pos1 follows this transform and Pos2 follows the far-end anchor; binders with
                // any other property name are left unchanged.
                if (propertyName == "Pos1")
                {
                    access.SetTarget(binder, transform);
                }
                else if (propertyName == "Pos2")
                {
                    access.SetTarget(binder, _farEndAnchor);
                }
            }
        }

        // The lifetime set above runs from the duration to 0.06 s more. For example, 0.6 gives 0.6
        // to 0.66 s, and a duration of 0 is floored to 0.05, giving 0.05 to 0.11 s.
        Destroy(vfxInstance, lifetime);
    }

    protected override void ResetState()
    {
        base.ResetState();
    }
}
