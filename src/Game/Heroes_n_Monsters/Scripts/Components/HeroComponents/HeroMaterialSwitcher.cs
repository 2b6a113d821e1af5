/*
 * Swaps the listed renderers between two sets of per-instance materials: copies of each renderer's
 * original shared materials, and copies of one ghost material. TryInit builds both sets from the
 * serialized renderers, or else from the Unit's view module. The two public switches assign one
 * set or the other, and they retry initialization if Awake could not finish it. OnDestroy destroys
 * every copy the component made.
 */
using System.Collections.Generic;
using UnityEngine;

public class HeroMaterialSwitcher : MonoBehaviour
{
    [SerializeField] private Material ghostMaterial;
    [SerializeField] private Renderer[] _renderers;

    /// <summary>
    /// Holds one array per renderer with one entry per material slot; every entry is a copy owned
    /// and destroyed by this component.
    /// </summary>
    private readonly Dictionary<Renderer, Material[]> heroMaterialsByRenderer = new();
    private readonly Dictionary<Renderer, Material[]> ghostMaterialsByRenderer = new();
    private bool _isInit;

    private void Awake()
    {
        _isInit = TryInit();
    }

    private void OnDestroy()
    {
        // Copies made with new Material are not freed with the GameObject, so both maps are
        // destroyed here.
        DestroyMaterialMap(heroMaterialsByRenderer);
        DestroyMaterialMap(ghostMaterialsByRenderer);
    }

    private bool TryInit()
    {
        if (_renderers == null || _renderers.Length == 0)
        {
            Unit unit = GetComponent<Unit>();
            if (unit.ViewModule)
            {
                _renderers = unit.ViewModule.Renderers;
            }
            else
            {
                // Leaves _isInit false so the next switch call retries, for example after the view
                // module has been assigned.
                return false;
            }
        }

        if (_renderers == null || _renderers.Length == 0)
            return true;

        foreach (var renderer in _renderers)
        {
            if (renderer == null)
                continue;

            Material[] sourceMaterials = renderer.sharedMaterials;
            if (sourceMaterials == null || sourceMaterials.Length == 0)
                continue;

            var heroMaterials = new Material[sourceMaterials.Length];
            var ghostSwapMaterials = new Material[sourceMaterials.Length];

            for (int i = 0; i < sourceMaterials.Length; i++)
            {
                // Null slots stay null so indices line up with the renderer's material slots.
                heroMaterials[i] = sourceMaterials[i] != null
                    ? new Material(sourceMaterials[i])
                    : null;

                // Every slot gets its own ghost copy; a null ghostMaterial leaves the slots null.
                ghostSwapMaterials[i] = ghostMaterial != null
                    ? new Material(ghostMaterial)
                    : null;
            }

            heroMaterialsByRenderer[renderer] = heroMaterials;
            ghostMaterialsByRenderer[renderer] = ghostSwapMaterials;

            // Сразу выставляем hero материалы, чтобы исходные shared-материалы не висели в сцене.
            renderer.materials = heroMaterials;
        }
        return true;
    }

    private static void DestroyMaterialMap(Dictionary<Renderer, Material[]> materialsByRenderer)
    {
        foreach (var materials in materialsByRenderer.Values)
        {
            if (materials == null)
                continue;

            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null)
                    Destroy(materials[i]);
            }
        }

        materialsByRenderer.Clear();
    }

    public void SwitchToHeroMaterial()
    {
        // Until TryInit succeeds both maps are empty and the switch would change nothing.
        if (!_isInit)
            _isInit = TryInit();

        if (_renderers == null)
            return;

        foreach (var renderer in _renderers)
        {
            if (renderer == null)
                continue;

            if (heroMaterialsByRenderer.TryGetValue(renderer, out var materials))
                renderer.materials = materials;
        }
    }
    
    public void SwitchToGhostMaterial()
    {
        if (!_isInit)
            _isInit = TryInit();

        if (_renderers == null)
            return;

        foreach (var renderer in _renderers)
        {
            if (renderer == null)
                continue;

            if (ghostMaterialsByRenderer.TryGetValue(renderer, out var materials))
                renderer.materials = materials;
        }
    }
}
