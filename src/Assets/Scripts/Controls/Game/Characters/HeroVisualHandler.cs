/*
 * Spawns the hero's visual model as a child of this object, choosing the prefab from the faction
 * and skin of the owning client's team. Start runs a coroutine that waits for FactionManager.I,
 * resolves the team and calls SpawnVisual. SpawnVisual instantiates the prefab and hands its
 * Animator to the animator module and network animator. It then replaces any previous visual and
 * points the unit's view module, movement mesh root, VFX and barrier handler at the new one. Awake
 * caches the sibling components these steps use.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Компонент героя: по фракции и скину команды владельца спавнит визуал, передаёт Animator в
/// AnimatorHeroModule и OwnerNetworkAnimator.
/// Логика AnimatorHeroModule и OwnerNetworkAnimator не меняется.
/// </summary>
public class HeroVisualHandler : MonoBehaviour
{
    private FactionsAsset _factionsAsset;
    private int _currentFactionIndex;

    /// <summary>Есть ли текущий спавнутый визуал.</summary>
    public bool HasVisual => _currentVisual != null;
    [SerializeField] GameObject _currentVisual; // spawned child visual
    OwnerNetworkAnimator _networkAnimator;
    AnimatorHeroModule _animatorModule;
    NetworkObject _networkObject;
    FreeLookKinematicController _kinematicController;

    private void Awake()
    {
        _animatorModule = GetComponent<AnimatorHeroModule>();
        _networkObject = GetComponent<NetworkObject>();
        _networkAnimator = GetComponent<OwnerNetworkAnimator>();
        _kinematicController = GetComponent<FreeLookKinematicController>();

        // A visual already assigned in the inspector becomes the mesh root before any spawn
        // happens.
        if(_currentVisual != null) 
            _kinematicController.MeshRoot = _currentVisual?.transform;
    }

    private void Start()
    {
        StartCoroutine(SpawnVisualWhenFactionReady());
    }

    private IEnumerator SpawnVisualWhenFactionReady()
    {
        // Frame time is subtracted each iteration, so polling stops after about five seconds of
        // frames; if the manager is still missing, no visual is spawned.
        float timeout = 5f;
        while (FactionManager.I == null && timeout > 0f)
        {
            timeout -= Time.deltaTime;
            yield return null;
        }

        if (FactionManager.I == null)
            yield break;

        var nm = NetworkManager.Singleton;
        if (nm == null || _networkObject == null)
            yield break;

        yield return null;

        var team = PlayerTeamResolver.ResolveTeam(nm, _networkObject.OwnerClientId);
        var faction = FactionManager.I.GetTeamFaction(team);
        var skin = FactionManager.I.GetTeamSkin(team);
        // A null faction leaves the hero without a spawned visual.
        if (faction != null)
        {
            SpawnVisual(faction, skin);
        }
    }

    public void SpawnVisual(FactionDefinition faction, FactionSkinDefinition skin = null)
    {
        var prefab = faction != null ? faction.ResolveHeroVisualPrefab(skin) : null;
        // No prefab means nothing changes, and any existing visual is kept.
        if (prefab == null)
            return;

        var visual = Object.Instantiate(prefab, transform);
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;

        var animator = visual.GetComponentInChildren<Animator>();
        if (animator != null)
        {
            if (_animatorModule != null)
                _animatorModule.SetAnimator(animator);
            if (_networkAnimator != null)
                _networkAnimator.Animator = animator;
        }

        // The old visual is destroyed only after the new Animator has been handed over.
        if (_currentVisual != null)
            Destroy(_currentVisual);
        _currentVisual = visual;

        // Provide the view's ViewModule to the unit
        var unit = GetComponent<Unit>();
        if (unit)
            unit.ViewModule = visual.GetComponent<ViewModule>();

        // Sync the kinematic controller's mesh root with the spawned visual
        GetComponent<FreeLookKinematicController>().MeshRoot = visual.transform;
        GetComponent<UnitVFXModule>().UpdateReferences(false);
        // Passing true also finds the container on inactive children.
        GetComponent<BarrierModule>()?.RefreshVFXHandler(visual.GetComponentInChildren<HeroViewInternalVFXContainer>(true));
        
        // Синхронизируем MeshRoot в контроллере движения
        _kinematicController.MeshRoot = _currentVisual.transform;
    }
}
