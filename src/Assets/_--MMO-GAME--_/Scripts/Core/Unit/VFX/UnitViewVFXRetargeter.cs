/*
 * Chooses where a unit's visual effect spawns and at what scale, then passes it to the shared
 * VFXSpawner. The first entry whose type matches and whose transform is set decides the position
 * and scale. With no such entry, the default transform is used, or the owner's position if that
 * transform is unset.
 */
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Перенаправляет спавн VFX на заданный трансформ с опциональным масштабом.
/// </summary>
public class UnitViewVFXRetargeter : MonoBehaviour, IUnitModule
{
    [SerializeField] private Transform defaultRetargetTransform;

    /// <summary>
    /// Zero means no scale is sent: the scale argument stays null.
    /// </summary>
    [SerializeField] private float defaultScaleMultiplier = 0f;

    [System.Serializable]
    public struct RetargetingEntry
    {
        public VFXType vfxType;
        public Transform retargetTransform;
        public float scaleMultiplier;
    }

    [SerializeField] private RetargetingEntry[] retargetingEntries;

    private Unit _owner;

    public Transform TargetingTransform => defaultRetargetTransform != null ? defaultRetargetTransform : transform;

    /// <summary>
    /// This must run before any fallback spawn without a default transform, because that path reads
    /// _owner.
    /// </summary>
    public void Initialize(Unit owner)
    {
        _owner = owner;
    }

    public void PlayVFX(VFXType vfxType, float overrideDuration = -1f, float overrideSize = -1f)
    {
        if (vfxType == VFXType.None)
            return;

        foreach (var entry in retargetingEntries)
        {
            if (entry.vfxType == vfxType && entry.retargetTransform != null)
            {
                Vector3 pos = entry.retargetTransform.position;
                Vector3? scale = null;
                // A positive overrideSize wins over the entry multiplier; otherwise a nonzero
                // multiplier applies, e.g. multiplier 2 with overrideSize -1 gives (2,2,2).
                if (entry.scaleMultiplier != 0f && overrideSize <= 0f)
                    scale = Vector3.one * entry.scaleMultiplier;
                else if (overrideSize > 0f)
                    scale = Vector3.one * overrideSize;
                VFXSpawner.I.SpawnVFX(vfxType, pos, overrideDuration, scale);
                return;
            }
        }

        Vector3 position = defaultRetargetTransform != null ? defaultRetargetTransform.position : _owner.transform.position;
        Vector3? scaleDef = null;
        // The default path uses the same order: a positive overrideSize first, then a nonzero
        // defaultScaleMultiplier.
        if (overrideSize > 0f)
            scaleDef = Vector3.one * overrideSize;
        else if (defaultScaleMultiplier != 0)
            scaleDef = Vector3.one * defaultScaleMultiplier;

        VFXSpawner.I.SpawnVFX(vfxType, position, overrideDuration, scaleDef);
    }
}
