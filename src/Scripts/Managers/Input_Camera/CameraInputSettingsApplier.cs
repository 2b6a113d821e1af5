using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Scales the gain of every Cinemachine 3.x axis controller (under the temporary dual-write
/// path) by <see cref="GameSettingsManager.MouseSensitivity"/>, and flips axes named with the
/// shooter-convention "X"/"Y" suffixes when inversion is enabled. Re-applies whenever settings
/// are applied. Settings are read from the GameSettingsManager singleton.
/// </summary>
[RequireComponent(typeof(CinemachineInputAxisController))]
public class CameraInputSettingsApplier : MonoBehaviour
{
    /// <summary>
    /// Substring matched (case-insensitive) against controller Name to identify horizontal axes.
    /// </summary>
    [Tooltip("Substring matched (case-insensitive) against controller Name to identify horizontal axes.")]
    [SerializeField] private string horizontalAxisPattern = "X";

    /// <summary>
    /// Substring matched (case-insensitive) against controller Name to identify vertical axes.
    /// </summary>
    [Tooltip("Substring matched (case-insensitive) against controller Name to identify vertical axes.")]
    [SerializeField] private string verticalAxisPattern = "Y";

    private CinemachineInputAxisController _axisController;
    /// <summary>
    /// These are absolute values, so the sign of an authored gain is dropped and the sign comes
    /// only from the inversion settings.
    /// </summary>
    private float[] _baseGainMagnitudes;

    private void Awake()
    {
        _axisController = GetComponent<CinemachineInputAxisController>();
    }

    private void Start()
    {
        // Unity calls OnEnable before Start. The Apply there returns early on first enable because
        // the gains are not cached until this point.
        CacheBaseGains();
        Apply();
    }

    private void OnEnable()
    {
        GameSettingsManager.OnSettingsApplied += Apply;
        // On later re-enables the cache already exists, so this applies any settings changed while
        // the component was disabled.
        Apply();
    }

    private void OnDisable()
    {
        GameSettingsManager.OnSettingsApplied -= Apply;
    }

    /// <summary>
    /// Freezes the authored gain magnitudes once so repeated Apply calls are deterministic
    /// and never compound settings the 3.x writeback has pushed back into Gain.
    /// </summary>
    private void CacheBaseGains()
    {
        // Without the controller nothing is cached, and Apply then never writes.
        if (_axisController == null)
        {
            return;
        }

        List<CinemachineInputAxisController.Controller> controllers = _axisController.Controllers;
        _baseGainMagnitudes = new float[controllers.Count];
        for (int i = 0; i < controllers.Count; i++)
        {
            _baseGainMagnitudes[i] = Mathf.Abs(ReadGain(controllers[i].Input));
        }
    }

    private void Apply()
    {
        if (_axisController == null || _baseGainMagnitudes == null)
        {
            return;
        }

        GameSettingsManager settings = GameSettingsManager.I;
        if (settings == null)
        {
            return;
        }

        // Slider 50 => multiplier 1.0 (default Gain magnitude preserved).
        float sensitivityMultiplier = settings.MouseSensitivity / 50f;

        List<CinemachineInputAxisController.Controller> controllers = _axisController.Controllers;
        // Controllers added after caching have no base value and are left untouched.
        for (int i = 0; i < controllers.Count && i < _baseGainMagnitudes.Length; i++)
        {
            CinemachineInputAxisController.Controller controller = controllers[i];
            bool isHorizontal = MatchesPattern(controller.Name, horizontalAxisPattern);
            // Horizontal is matched first. A name that matches both patterns counts as horizontal
            // only.
            bool isVertical = !isHorizontal && MatchesPattern(controller.Name, verticalAxisPattern);

            float sign;
            if (isHorizontal)
            {
                sign = settings.InvertX ? -1f : 1f;
            }
            else if (isVertical)
            {
                sign = settings.InvertY ? -1f : 1f;
            }
            else
            {
                sign = 1f;
            }

            WriteGain(controller.Input, _baseGainMagnitudes[i] * sensitivityMultiplier * sign);
        }
    }

    private static bool MatchesPattern(string name, string pattern)
    {
        // An empty pattern matches nothing. Without this check, IndexOf with "" would return 0 and
        // match every name.
        if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(name))
        {
            return false;
        }

        return name.IndexOf(pattern, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static float ReadGain(CinemachineInputAxisController.Reader input)
    {
        // 3.x consumers read Gain; the Input Manager readers read LegacyGain.
        return input.Gain;
    }

    private static void WriteGain(CinemachineInputAxisController.Reader input, float gain)
    {
        // Both fields get the same value, so either reader type sees the applied sensitivity and
        // inversion.
        input.Gain = gain;
        input.LegacyGain = gain;
    }
}
