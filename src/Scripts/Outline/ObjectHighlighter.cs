/*
 * Highlights an object by moving all its mesh and skinned mesh renderers, inactive ones included,
 * onto the Outline layer with a fixed rendering layer mask, and restores their saved layer and
 * mask when turned off. Initialize must run first: it caches the renderers and their defaults and
 * applies the current IsHighlighted state. SetHighlighted switches the state and re-caches on each
 * switch on, and Apply writes the outline material settings through each renderer's property block
 * in both states.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;

// Единое решение подсветки объекта: layer + renderinglayermask

[ExecuteAlways]
[DisallowMultipleComponent]
public class ObjectHighlighter : MonoBehaviour
{
    // ===== Общие параметры материала =====
    [Header("Настройки материалов")]
    [Space]
    [Range(0f, 1f)] public float outlineThickness = 0.1f;
    [Range(0f, 10f)] public float outlineEmission = 1f;
    public Color outlineColor = Color.white;

    [Range(0f, 1f)] public float outlineHeight = 0.5f;
    [Range(0f, 1f)] public float outlineHeightSmooth = 0.2f;

    // ===== Настройки мешей =====
    private const uint OUTLINE_RENDER_MASK = 5u;

    [Header("Debug / Editor Preview")]
    [FormerlySerializedAs("debugHighlight")]
    public bool IsHighlighted = false;

    /// <summary>
    /// Parallel lists: index i of the default layer and mask lists belongs to renderer i, which
    /// Apply relies on when restoring.
    /// </summary>
    private List<Renderer> _renderers;
    private List<int> _defaultLayers;
    private List<uint> _defaultRenderingLayers;
    private int _layerOutline;

    private MaterialPropertyBlock _propBlock;

    public void Initialize()
    {
        _propBlock      = new MaterialPropertyBlock();
        _layerOutline   = LayerMask.NameToLayer("Outline");
        CacheRenderers();        
        Apply(IsHighlighted);
    }

    private void OnValidate()
    {
    }

    
    // ---------- Cache ----------
    private void CacheRenderers()
    {
        _renderers = GetComponentsInChildren<MeshRenderer>(true)
            .Cast<Renderer>().ToList();
        _renderers.AddRange(GetComponentsInChildren<SkinnedMeshRenderer>(true).ToList());

        _defaultLayers         = new List<int>(_renderers.Count);
        _defaultRenderingLayers = new List<uint>(_renderers.Count);

        for (int i = 0; i < _renderers.Count; i++)
        {
            _defaultLayers.Add(_renderers[i].gameObject.layer);
            _defaultRenderingLayers.Add(_renderers[i].renderingLayerMask);
        }

        if (_propBlock == null)
            _propBlock = new MaterialPropertyBlock();

        _layerOutline = LayerMask.NameToLayer("Outline");
    }

    // ---------- API ----------
    public void SetHighlighted(bool on)
    {
        // A disabled component ignores requests and leaves IsHighlighted unchanged.
        if (!enabled) return;
        if (IsHighlighted == on) return;
            
        if (on)
        {
            // Re-caching on each switch on picks up renderers added since the last call and
            // records their defaults while they are still unhighlighted.
            _renderers = null;
            CacheRenderers();    
        }
        IsHighlighted = on;
        Apply(on);
    }

    private static readonly int ThicknessID     = Shader.PropertyToID("_OutlineThickness");
    private static readonly int EmissionID      = Shader.PropertyToID("_OutlineEmission");
    private static readonly int ColorID         = Shader.PropertyToID("_OutlineColor");
    private static readonly int HeightID        = Shader.PropertyToID("_OutlineHeight");
    private static readonly int HeightSmoothID  = Shader.PropertyToID("_OutlineHeightSmooth");

    private void Apply(bool on)
    {
        // Nothing happens until Initialize or SetHighlighted has cached the renderers.
        if (_renderers == null) return;
        for (int i = 0; i < _renderers.Count; i++)
        {
            Renderer r = _renderers[i];
            if (r == null) continue;
                
            if (on)
            {
                r.gameObject.layer         = _layerOutline;
                r.renderingLayerMask       = OUTLINE_RENDER_MASK;


            }
            else
            {
                r.gameObject.layer         = _defaultLayers[i];
                r.renderingLayerMask       = _defaultRenderingLayers[i];
            }
                
            // Reading the block first keeps properties that other scripts set on the renderer.
            r.GetPropertyBlock(_propBlock);
            _propBlock.SetFloat(ThicknessID, outlineThickness);
            _propBlock.SetFloat(EmissionID, outlineEmission);
            _propBlock.SetColor(ColorID, outlineColor);
            _propBlock.SetFloat(HeightID, outlineHeight);
            _propBlock.SetFloat(HeightSmoothID, outlineHeightSmooth);
            r.SetPropertyBlock(_propBlock);
        }
    }
}
