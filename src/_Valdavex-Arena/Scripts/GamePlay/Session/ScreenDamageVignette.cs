/*
 * Drives a shader property on a material to draw a screen vignette that grows as the local
 * player's unit loses health. It waits until the game flow reports all players registered and
 * resolves the local unit's damageable once. After that, each frame maps the health ratio to a
 * vignette size, and disabling the component resets the size to 0.
 */
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Виньетка урона.
/// </summary>
public class ScreenDamageVignette : MonoBehaviour
{
    [SerializeField] private Material damageMaterial;

    [Header("Thresholds (доля от макс. здоровья)")]
    [SerializeField] private float upperThreshold = 0.2f;
    [SerializeField] private float lowerThreshold = 0.05f;

    [Header("Vignette range")]
    [SerializeField] private float vignetteMin;
    [SerializeField] private float vignetteMax = 0.65f;

    private Unit        _localUnit;
    private IDamageable _damageable;
    private bool        _resolved;

    private static readonly int VignetteSizeId = Shader.PropertyToID("_VignetteSize");

    private void OnEnable()
    {
        GameFlowManager.I.AllPlayersRegisteredNV.OnValueChanged += OnAllPlayersRegistered;

        if (GameFlowManager.I.AllPlayersRegistered)
            ResolveLocalPlayer();
    }

    private void OnDisable()
    {
        if (GameFlowManager.I != null)
            GameFlowManager.I.AllPlayersRegisteredNV.OnValueChanged -= OnAllPlayersRegistered;

        // The value set on the material persists after this component stops updating, so it is
        // cleared here.
        if (damageMaterial != null)
            damageMaterial.SetFloat(VignetteSizeId, 0f);
    }

    private void OnAllPlayersRegistered(bool prev, bool cur)
    {
        if (!prev && cur)
            ResolveLocalPlayer();
    }

    private void ResolveLocalPlayer()
    {
        // Resolves only once; a failed attempt is retried only on a later false-to-true
        // registration change.
        if (_resolved) return;

        var gameDataInstance = PlayerGameDataManager.I;
        if (gameDataInstance == null) return;

        _localUnit = gameDataInstance.GetLocalPlayerUnit();
        if (_localUnit == null) return;

        _damageable = _localUnit.Damageable;
        _resolved   = _damageable != null;
    }

    private void Update()
    {
        if (!_resolved) return; // До этого момента Update остаётся пустым

        float targetSize = 0f;

        if (_damageable.IsAlive)
        {
            float maxHp = _damageable.MaxHealth;
            if (maxHp > 0f)
            {
                float ratio = _damageable.CurrentHealth / maxHp;
                if (ratio < upperThreshold)
                {
                    // InverseLerp clamps, so health at or above upperThreshold gives 0. Example
                    // with the defaults: a ratio of 0.125 gives t 0.5 and size 0.325, and a ratio
                    // of 0.05 or less gives 0.65.
                    float t     = Mathf.InverseLerp(upperThreshold, lowerThreshold, ratio);
                    targetSize  = Mathf.Lerp(vignetteMin, vignetteMax, t);
                }
            }
        }

        damageMaterial.SetFloat(VignetteSizeId, targetSize);
    }
}
