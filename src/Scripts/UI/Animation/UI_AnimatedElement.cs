/*
 * Drives looping DOTween animations on a UI element: continuous Z rotation, a yoyo scale pulse and
 * a CanvasGroup alpha pulse, with an optional fade-in when the object is enabled. Awake records
 * the starting scale and alpha. Stop kills every tween and puts those values back, and Play calls
 * Stop first, so tweens never stack. With fade-in on, OnEnable runs Play with the alpha pulse held
 * back, sets alpha to zero, fades up to the starting alpha, and only then starts the alpha pulse.
 */
using DG.Tweening;
using UnityEngine;

public class UIAnimatedElement : MonoBehaviour
{
    [Header("Общие настройки")]
    [SerializeField] private bool playOnEnable = true;
    /// <summary>
    /// Only takes effect when both pulses are on: the scale pulse then uses alphaPulseDuration, and
    /// the alpha pulse reads its duration from the scale tween, so the two cycles line up.
    /// </summary>
    [SerializeField] private bool syncScaleAndAlpha;
    [SerializeField] private bool fadeInOnEnable = true;
    [SerializeField] private float fadeInDuration = 0.5f;
    
    [Header("Вращение")]
    [SerializeField] private bool useRotation = false;
    /// <summary>
    /// Measured in degrees per second, so one full turn takes 360 / max(1, rotationSpeed) seconds;
    /// 90 gives 4 s, and anything below 1 is treated as 1, which gives 360 s.
    /// </summary>
    [SerializeField] private float rotationSpeed = 90f;
    [SerializeField] private bool rotateClockwise = true;
    [SerializeField] private DG.Tweening.Ease rotationEase = DG.Tweening.Ease.Linear;
    
    [Header("Пульсация масштаба")]
    [SerializeField] private bool useScalePulse = false;
    /// <summary>
    /// The scale yoyos between startScale and startScale times this value; with 1.1 and a start of
    /// (1,1,1) the peak is (1.1,1.1,1.1).
    /// </summary>
    [SerializeField] private float scaleMultiplier = 1.1f;
    [SerializeField] private float scalePulseDuration = 0.5f;
    [SerializeField] private DG.Tweening.Ease scaleEase = DG.Tweening.Ease.InOutSine;
    
    [Header("Пульсация альфы")]
    [SerializeField] private bool useAlphaPulse = false;
    /// <summary>
    /// The alpha pulse runs from startAlpha down to this value (clamped to 0..1) and back.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float minAlpha = 0.3f;
    [SerializeField] private float alphaPulseDuration = 0.5f;
    [SerializeField] private DG.Tweening.Ease alphaEase = DG.Tweening.Ease.InOutSine;
    /// <summary>
    /// Only used when syncScaleAndAlpha and useScalePulse are both set: the alpha pulse is then
    /// delayed by half its duration.
    /// </summary>
    [SerializeField] private bool alphaOppositePhase = true;
    
    private RectTransform rectTransform;
    private CanvasGroup canvasGroup;
    
    private Tween rotationTween;
    private Tween scaleTween;
    private Tween alphaTween;
    private Tween fadeInTween;

    /// <summary>
    /// Captured in Awake and restored by every Stop; Vector3.one is used when there is no
    /// RectTransform.
    /// </summary>
    private Vector3 startScale;
    /// <summary>
    /// Stays 1 unless Awake finds a CanvasGroup; it is forced back to 1 whenever this script adds
    /// the CanvasGroup itself.
    /// </summary>
    private float startAlpha = 1f;
    /// <summary>
    /// True only for the duration of the Play call inside OnEnable, so that the fade-in, rather
    /// than Play, starts the alpha pulse.
    /// </summary>
    private bool suppressAlphaPulseOnPlay;
    
    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        if (rectTransform == null)
        {
            Debug.LogWarning($"[{nameof(UIAnimatedElement)}] На объекте нет RectTransform, анимация UI работать не будет.", this);
        }
        
        canvasGroup = GetComponent<CanvasGroup>();
        
        startScale = rectTransform != null ? rectTransform.localScale : Vector3.one;
        if (canvasGroup != null)
        {
            startAlpha = canvasGroup.alpha;
        }
    }

    private void OnEnable()
    {
        if (!playOnEnable)
            return;
        
        if (fadeInOnEnable)
        {
            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                {
                    canvasGroup = gameObject.AddComponent<CanvasGroup>();
                    // A CanvasGroup added here starts fully opaque, so the fade-in target is 1.
                    startAlpha = 1f;
                }
            }
            
            fadeInTween?.Kill();
            alphaTween?.Kill();
            suppressAlphaPulseOnPlay = true;
            // Play calls Stop, which resets alpha to startAlpha. Alpha must therefore be zeroed
            // after Play; zeroing it first would be overwritten.
            Play();
            canvasGroup.alpha = 0f;
            suppressAlphaPulseOnPlay = false;
            
            // A negative duration is clamped to 0, and that branch jumps straight to startAlpha
            // with no tween.
            float duration = Mathf.Max(0f, fadeInDuration);
            if (duration <= 0f)
            {
                canvasGroup.alpha = startAlpha;
                if (useAlphaPulse)
                {
                    StartAlphaPulse();
                }
            }
            else
            {
                // The field is cleared on completion, so a later Stop does not kill a tween that
                // has already finished; the alpha pulse starts only after the fade-in ends.
                fadeInTween = canvasGroup.DOFade(startAlpha, duration)
                    .SetEase(alphaEase)
                    .OnComplete(() =>
                    {
                        fadeInTween = null;
                        if (useAlphaPulse)
                        {
                            StartAlphaPulse();
                        }
                    });
            }
        }
        else
        {
            Play();
        }
    }

    private void OnDisable()
    {
        // Disabling restores the recorded scale and alpha, so the next enable starts from a clean
        // state.
        Stop();
    }

    public void Play()
    {
        Stop();

        // Stop has already restored alpha by this point; without a RectTransform no tween is
        // started, not even the alpha pulse.
        if (rectTransform == null)
            return;

        if (useRotation)
        {
            // For UI seen from the camera, a positive Z rotation turns counterclockwise, so
            // clockwise uses -360.
            float direction = rotateClockwise ? -1f : 1f;
            float duration = 360f / Mathf.Max(1f, rotationSpeed);

            // LocalAxisAdd adds 360° on each loop relative to the current angle, and -1 loops make
            // the rotation run forever.
            rotationTween = rectTransform
                .DORotate(new Vector3(0f, 0f, 360f * direction), duration, RotateMode.LocalAxisAdd)
                .SetEase(rotationEase)
                .SetLoops(-1, LoopType.Restart);
        }

        if (useScalePulse)
        {
            // The scale is reset first so the target is computed from the rest scale, not from a
            // size left mid-pulse.
            rectTransform.localScale = startScale;

            Vector3 targetScale = startScale * scaleMultiplier;

            float duration = scalePulseDuration;
            if (syncScaleAndAlpha && useAlphaPulse)
            {
                duration = alphaPulseDuration;
            }
            
            // In a Yoyo loop each leg lasts the given duration, so one grow-and-shrink cycle takes
            // twice as long.
            scaleTween = rectTransform
                .DOScale(targetScale, duration)
                .SetEase(scaleEase)
                .SetLoops(-1, LoopType.Yoyo);
        }
        
        if (useAlphaPulse && !suppressAlphaPulseOnPlay)
        {
            StartAlphaPulse();
        }
    }

    public void Stop()
    {
        rotationTween?.Kill();
        scaleTween?.Kill();
        alphaTween?.Kill();
        fadeInTween?.Kill();

        rotationTween = null;
        scaleTween = null;
        alphaTween = null;
        fadeInTween = null;

        if (rectTransform != null)
        {
            rectTransform.localScale = startScale;
        }
        
        if (canvasGroup != null)
        {
            canvasGroup.alpha = startAlpha;
        }
    }

    /// <summary>
    /// Adds a CanvasGroup if none exists, so the alpha pulse can also be started from the fade-in
    /// callback.
    /// </summary>
    private void StartAlphaPulse()
    {
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
            startAlpha = 1f;
        }

        // Each pulse starts from startAlpha and moves toward minAlpha.
        canvasGroup.alpha = startAlpha;
        float targetAlpha = Mathf.Clamp01(minAlpha);
        float duration = alphaPulseDuration;
        float delay = 0f;
        
        if (syncScaleAndAlpha && useScalePulse)
        {
            // Takes the duration from the scale tween when it exists and falls back to
            // alphaPulseDuration otherwise; the opposite-phase delay is half of whichever duration
            // was chosen.
            duration = scaleTween != null ? scaleTween.Duration() : alphaPulseDuration;
            if (alphaOppositePhase)
            {
                delay = duration * 0.5f;
            }
        }
        
        alphaTween = canvasGroup
            .DOFade(targetAlpha, duration)
            .SetEase(alphaEase)
            .SetDelay(delay)
            .SetLoops(-1, LoopType.Yoyo);
    }
}
