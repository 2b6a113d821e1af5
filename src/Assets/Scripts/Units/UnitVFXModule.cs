using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Effects of a unit: typed effects through VFXSpawner (redirected by the view's UnitViewVFXRetargeter),
/// the view's death/spawn/despawn/level-up feedbacks and the hero's own effects, sent to every client.
/// </summary>
public class UnitVFXModule : NetworkBehaviour, IUnitModule
{
    private Unit _owner;
    private UnitViewInternalVFXContainer _container;
    private UnitViewVFXRetargeter _retargeter;

    public void Initialize(Unit owner)
    {
        _owner = owner;
        UpdateReferences(owner.isBuilding);
    }

    /// <summary>Finds the current view's effect containers again (after the visual was replaced).</summary>
    public void UpdateReferences(bool isBuilding)
    {
        _container = GetComponentInChildren<UnitViewInternalVFXContainer>(true);
        // Buildings have no retargeter: their effects spawn at the root.
        _retargeter = isBuilding ? null : GetComponentInChildren<UnitViewVFXRetargeter>(true);
    }

    public Transform GetTargetingTransform()
    {
        return _retargeter != null ? _retargeter.TargetingTransform : transform;
    }

    public void PlayVFX(VFXType vfxType, float duration = -1f, float size = -1f)
    {
        if (vfxType == VFXType.None) return;

        if (_retargeter != null)
        {
            _retargeter.PlayVFX(vfxType, duration, size);
            return;
        }

        Vector3? scale = size > 0f ? Vector3.one * size : (Vector3?)null;
        VFXSpawner.I.SpawnVFX(vfxType, transform.position, duration, scale);
    }

    public void PlayDeathVFX()
    {
        if (_container != null) _container.PlayDeathVFX();
    }

    public void PlaySpawnVFX()
    {
        if (_container != null) _container.PlaySpawnVFX();
    }

    public void PlayDespawnVFX()
    {
        if (_container != null) _container.PlayDespawnVFX();
    }

    public void PlayLevelUpVFX()
    {
        if (_container != null) _container.PlayLevelUpVFX();
    }

    /// <summary>Server: plays a hero effect on every client; lifetime &lt;= 0 is a one-shot.</summary>
    public void ServerPlayHeroVFXForEveryone(HeroViewInternalVFXContainer.HeroVFXType type, float lifetime = 0f)
    {
        if (!IsServer) return;
        PlayHeroVFXRpc(type, lifetime);
    }

    [Rpc(SendTo.Everyone)]
    private void PlayHeroVFXRpc(HeroViewInternalVFXContainer.HeroVFXType type, float lifetime)
    {
        if (_container is HeroViewInternalVFXContainer hero && hero != null)
            hero.LocalReceivePlayHeroVFX(type, lifetime);
    }
}
