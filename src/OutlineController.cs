/*
 * Each frame after updates, this switches a renderer between its original layer and
 * rendering-layer mask and an outline layer with a fixed mask. While outlining is on, it also
 * copies the inspector's outline settings into the renderer's property block. Awake must run first
 * to capture the originals and create the block. Without a Renderer, both steps do nothing.
 */
using UnityEngine;
public class OutlineController : MonoBehaviour
{
    public bool outlineEnabled = true;

    [Header("Настройки материалов")]
    [Space]
    [Range(0f, 1f)] public float outlineThickness = 0.1f;
    [Range(0f, 10f)] public float outlineEmission = 1f;
    public Color outlineColor = Color.white;
    [Range(0f, 1f)] public float outlineHeight = 0.5f;
    [Range(0f, 1f)] public float outlineHeightSmooth = 0.2f;

    private Renderer _renderer;
    private int _layerNormal;
    private int _layerOutline;
    /// <summary>
    /// This replaces the whole mask while outlined: 5 sets bits 0 and 2 only, so the captured
    /// default bits are dropped, not merged.
    /// </summary>
    private const uint OUTLINE_RENDER_MASK = 5u;
    private uint _defaultRenderingLayer;
    private static readonly int ThicknessID = Shader.PropertyToID("_OutlineThickness");
    private static readonly int EmissionID = Shader.PropertyToID("_OutlineEmission");
    private static readonly int ColorID = Shader.PropertyToID("_OutlineColor");
    private static readonly int HeightID = Shader.PropertyToID("_OutlineHeight");
    private static readonly int HeightSmoothID = Shader.PropertyToID("_OutlineHeightSmooth");
    private MaterialPropertyBlock _propBlock;

    void Awake()
    {
        _renderer = GetComponent<Renderer>();
        _propBlock = new MaterialPropertyBlock();
        // The layer is captured once, so any later layer change made elsewhere is overwritten on
        // the next LateUpdate.
        _layerNormal = gameObject.layer;
        _layerOutline = LayerMask.NameToLayer("Outline");

        if (_layerOutline == -1)
        {
            Debug.LogWarning("Слой 'Outline' не найден! Проверьте Tags and Layers.");
            // With the layer missing, toggling still changes the rendering-layer mask but leaves
            // the layer as it was.
            _layerOutline = _layerNormal;
        }

        if (_renderer != null)
        {
            _defaultRenderingLayer = _renderer.renderingLayerMask;
        }

    }


    void LateUpdate()
    {
        ApplyOutline();
        UpdateMaterialProperties();
    }


    void ApplyOutline()
    {
        if (_renderer == null)
            return;

        gameObject.layer = outlineEnabled ? _layerOutline : _layerNormal;
        _renderer.renderingLayerMask = outlineEnabled ? OUTLINE_RENDER_MASK : _defaultRenderingLayer;
    }


    void UpdateMaterialProperties()
    {
        // When disabled, the last written values stay in the block.
        if (_renderer == null || !outlineEnabled)
            return;

        // Reading the current block first keeps any other properties already set on this renderer.
        _renderer.GetPropertyBlock(_propBlock);
        _propBlock.SetFloat(ThicknessID, outlineThickness);
        _propBlock.SetFloat(EmissionID, outlineEmission);
        _propBlock.SetColor(ColorID, outlineColor);
        _propBlock.SetFloat(HeightID, outlineHeight);
        _propBlock.SetFloat(HeightSmoothID, outlineHeightSmooth);
        _renderer.SetPropertyBlock(_propBlock);
    }
}
