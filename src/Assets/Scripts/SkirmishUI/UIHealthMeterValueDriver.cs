/*
 * Drives a float property of a UI Graphic's shader from a 0–1 health value. The Graphic passes its
 * base material to GetModifiedMaterial, which keeps a private copy of it, keeps the copy in sync
 * with the base, and writes the value into it. Changing Health01 writes the copy directly and
 * marks the material dirty, so the Graphic asks for it again.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[AddComponentMenu("UI/Common/UI Health Meter Value Driver")]
[RequireComponent(typeof(Graphic))]
[DisallowMultipleComponent]
public class UIHealthMeterValueDriver : UIBehaviour, IMaterialModifier
{
    /// <summary>
    /// The Range attribute only limits the Inspector slider. Runtime writes go through Health01,
    /// which clamps.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float health01 = 1f;
    [SerializeField] private string meterPropertyName = "_MeterValue";

    private Graphic _graphic;
    /// <summary>
    /// A copy of the base material owned by this component. GetModifiedMaterial creates it and
    /// ReleaseRuntimeMaterial destroys it.
    /// </summary>
    private Material _runtimeMaterial;
    /// <summary>
    /// The base material the copy was made from. When a different base is passed in, a new copy is
    /// made.
    /// </summary>
    private Material _lastBaseMaterial;
    private int _meterPropertyId;

    public float Health01
    {
        get => health01;
        set
        {
            // For example, 1.4 becomes 1 and -0.2 becomes 0. A value equal to the stored one
            // returns early, so no material rebuild is requested.
            float clamped = Mathf.Clamp01(value);
            if (Mathf.Approximately(health01, clamped))
            {
                return;
            }

            health01 = clamped;
            ApplyToRuntimeMaterial();
            // Makes the Graphic fetch its material again, which leads back into
            // GetModifiedMaterial.
            Graphic.SetMaterialDirty();
        }
    }

    private Graphic Graphic
    {
        get
        {
            if (_graphic == null)
            {
                _graphic = GetComponent<Graphic>();
            }
            return _graphic;
        }
    }

    public void SetHealth01(float value)
    {
        Health01 = value;
    }

    protected override void Awake()
    {
        base.Awake();
        RebuildPropertyId();
    }

    protected override void Start()
    {
        base.Start();
        // At Start the copy usually does not exist yet, so this call returns early. The dirty flag
        // below then makes GetModifiedMaterial create the copy and apply the value.
        ApplyToRuntimeMaterial();
        Graphic.SetMaterialDirty();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        Graphic.SetMaterialDirty();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // The copy is destroyed on disable. A new one is built from the base the next time the
        // Graphic asks for its material.
        ReleaseRuntimeMaterial();
        if (Graphic != null)
        {
            Graphic.SetMaterialDirty();
        }
    }

    protected override void OnDestroy()
    {
        ReleaseRuntimeMaterial();
        base.OnDestroy();
    }

    public Material GetModifiedMaterial(Material baseMaterial)
    {
        if (baseMaterial == null)
        {
            return null;
        }

        // A copy is made once per base material. If the base is the same, its properties are
        // copied over again so edits to the base still reach the copy. The meter value is written
        // after that copy step, so it is not overwritten.
        if (_runtimeMaterial == null || _lastBaseMaterial != baseMaterial)
        {
            ReleaseRuntimeMaterial();
            _runtimeMaterial = new Material(baseMaterial);
            _runtimeMaterial.name = baseMaterial.name + " (HealthMeterRuntime)";
            _lastBaseMaterial = baseMaterial;
        }
        else
        {
            _runtimeMaterial.CopyPropertiesFromMaterial(baseMaterial);
        }

        ApplyToRuntimeMaterial();
        return _runtimeMaterial;
    }

    /// <summary>
    /// The ID is computed only in Awake, so a change to meterPropertyName after Awake is not seen.
    /// A blank or whitespace name falls back to _MeterValue.
    /// </summary>
    private void RebuildPropertyId()
    {
        string propertyName = string.IsNullOrWhiteSpace(meterPropertyName)
            ? "_MeterValue"
            : meterPropertyName;

        _meterPropertyId = Shader.PropertyToID(propertyName);
    }

    private void ApplyToRuntimeMaterial()
    {
        if (_runtimeMaterial == null)
        {
            return;
        }

        // If the shader has no float under this ID, the material is left unchanged.
        if (_runtimeMaterial.HasFloat(_meterPropertyId))
        {
            _runtimeMaterial.SetFloat(_meterPropertyId, health01);
        }
    }

    private void ReleaseRuntimeMaterial()
    {
        if (_runtimeMaterial == null)
        {
            return;
        }

        // Play mode uses Destroy. Edit mode uses DestroyImmediate, because Destroy cannot be
        // called there.
        if (Application.isPlaying)
        {
            Destroy(_runtimeMaterial);
        }
        else
        {
            DestroyImmediate(_runtimeMaterial);
        }

        // Clearing both fields makes the next GetModifiedMaterial call build a fresh copy.
        _runtimeMaterial = null;
        _lastBaseMaterial = null;
    }
}
