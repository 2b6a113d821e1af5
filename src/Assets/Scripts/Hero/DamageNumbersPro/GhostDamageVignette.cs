/*
 * Drives a timed full-screen vignette through a material property. Trigger sets the size to
 * vignetteValue and enters Hold; Update keeps it there for holdDuration seconds, then lerps it to
 * zero over fadeDuration and returns to Idle. Scene changes and disabling the component force the
 * property back to zero and stop the cycle.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class GhostDamageVignette : MonoBehaviour, IService
{
    [SerializeField] private Material vignette;
    [Header("Vignette")]
    [SerializeField] private float vignetteValue = 0.7f;

    [Header("Timing")]
    [SerializeField] private float holdDuration = 2f;
    [SerializeField] private float fadeDuration = 3f;

    private static readonly int VignetteSizeId =
        Shader.PropertyToID("_VignetteSize");

    private enum State { Idle, Hold, Fade }

    private State _state = State.Idle;
    private float _timer;

    /// <summary>
    /// Глобальный доступ через ServiceLocator.
    /// </summary>
    public static GhostDamageVignette I
        => ServiceLocator.I.GetService<GhostDamageVignette>();

    /// <summary>
    /// Запуск эффекта урона приведением.
    /// </summary>
    public void Trigger()
    {
        // Calling Trigger again at any point, even mid-fade, snaps back to full strength and
        // restarts the hold from zero.
        vignette.SetFloat(VignetteSizeId, vignetteValue);
        _timer = 0f;
        _state = State.Hold;
    }

    private void OnEnable()
    {
        SceneManager.activeSceneChanged += OnSceneChanged;
    }

    private void OnDisable()
    {
        SceneManager.activeSceneChanged -= OnSceneChanged;
        // Zeroing here keeps the vignette from staying visible once Update no longer runs to fade
        // it.
        ResetVignette();
    }

    /// <summary>
    /// Сброс при смене сцены.
    /// </summary>
    private void OnSceneChanged(Scene prev, Scene next)
    {
        ResetVignette();
    }

    /// <summary>
    /// Жёсткий сброс состояния и шейдера.
    /// </summary>
    private void ResetVignette()
    {
        _state = State.Idle;

        if (vignette != null)
            vignette.SetFloat(VignetteSizeId, 0f);
    }

    private void Update()
    {
        if (_state == State.Idle)
            return;

        _timer += Time.deltaTime;

        if (_state == State.Hold)
        {
            if (_timer >= holdDuration)
            {
                // Subtracting rather than zeroing carries the overshoot into the fade, so a frame
                // that lands past holdDuration loses no fade time.
                _timer -= holdDuration;
                _state = State.Fade;
            }
        }
        else
        {
            // With fadeDuration 3 and _timer 1.5, t is 0.5 and the size is 0.35 for the default
            // 0.7; the clamp stops overshoot past zero.
            float t = Mathf.Clamp01(_timer / fadeDuration);
            float current = Mathf.Lerp(vignetteValue, 0f, t);

            if (vignette != null)
                vignette.SetFloat(VignetteSizeId, current);

            if (t >= 1f)
                _state = State.Idle;
        }
    }
}
