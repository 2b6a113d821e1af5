/*
 * Updates a HUD clock and a day/night panel on a fixed-interval coroutine that runs while the
 * component is enabled. Each tick writes the session's elapsed time as mm:ss. Once
 * UpdateDayNightTimer has supplied data, each tick also redraws the phase background and countdown
 * from the cached values. Pushed values therefore appear only on the next tick, not right away.
 */
using System.Collections;
using TorreTo;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class TimeDisplayController : MonoBehaviour
{
    [Header("Formatting")]
    [SerializeField] private string timeFormat = "HH:mm";
    /// <summary>
    /// Clamped to at least 0.05 seconds when the coroutine starts, so zero or negative values
    /// cannot spin every frame.
    /// </summary>
    [SerializeField] private float refreshInterval = 1f;

    [Header("UI")]
    [SerializeField] private TMP_Text attackTimeLabel;
    [SerializeField] private TMP_Text fullTimeLabel;
    [SerializeField] private Image backgroundImage;

    [Header("Backgrounds")]
    [SerializeField] private Sprite daySprite;
    [SerializeField] private Sprite nightSprite;
    [SerializeField] private Sprite bloodMoonSprite;

    private Coroutine _fullTimeRoutine;
    private SessionTimerService _sessionTimerService;

    private float _cachedDayNightTimer;
    private GameCicleState _cachedState;
    private bool _cachedIsEndlessNight;
    private bool _hasDayNightData;

    /// <summary>
    /// Only caches the values and sets the flag that enables day/night rendering. Nothing is drawn
    /// here.
    /// </summary>
    public void UpdateDayNightTimer(float timer, GameCicleState state, bool isEndlessNight = false)
    {
        _cachedDayNightTimer = timer;
        _cachedState = state;
        _cachedIsEndlessNight = isEndlessNight;
        _hasDayNightData = true;
    }

    private void OnEnable()
    {
        // The service is looked up again on every enable, before the coroutine that reads
        // ElapsedTime starts.
        _sessionTimerService = SessionTimerService.I;
        _fullTimeRoutine = StartCoroutine(UpdateFullTimeRoutine());
    }

    private void OnDisable()
    {
        if (_fullTimeRoutine is not null)
        {
            StopCoroutine(_fullTimeRoutine);
            _fullTimeRoutine = null;
        }
    }

    private IEnumerator UpdateFullTimeRoutine()
    {
        // The interval is read once, so edits to refreshInterval take effect only after the
        // component is disabled and re-enabled.
        float safeInterval = Mathf.Max(0.05f, refreshInterval);
        var wait = new WaitForSeconds(safeInterval);

        while (true)
        {
            float elapsed = _sessionTimerService.ElapsedTime;
            int elapsedMin = Mathf.FloorToInt(elapsed / 60f);
            // For 125.7 seconds: minutes = floor(2.095) = 2 and seconds = floor(5.7) = 5, shown as
            // 02:05.
            int elapsedSec = Mathf.FloorToInt(elapsed % 60f);
            fullTimeLabel.text = $"{elapsedMin:00}:{elapsedSec:00}";

            if (_hasDayNightData)
            {
                RenderDayNightTimer();
            }

            yield return wait;
        }
    }

    private void RenderDayNightTimer()
    {
        // Endless night overrides the phase and timer and shows the blood-moon sprite with a fixed
        // tinted 00:00.
        if (_cachedIsEndlessNight)
        {
            backgroundImage.sprite = bloodMoonSprite;
            attackTimeLabel.text = "<color=#F55E61>00:00</color>";
            return;
        }

        // Rounds up so partial seconds still count, and 59.2 shows as 01:00. The tiny epsilon
        // keeps a value like 3.0000002 from rounding up to 4. Negative timers clamp to 0.
        int displayed = Mathf.Max(0, Mathf.CeilToInt(_cachedDayNightTimer - 1e-6f));
        int min = displayed / 60;
        int sec = displayed % 60;
        string time = $"{min:00}:{sec:00}";

        if (_cachedState == GameCicleState.Day)
        {
            backgroundImage.sprite = daySprite;
            attackTimeLabel.text = time;
        }
        else
        {
            // Every non-Day state uses the night sprite and a fixed tinted 00:00 instead of the
            // countdown.
            backgroundImage.sprite = nightSprite;
            attackTimeLabel.text = "<color=#86A2EF>00:00</color>";
        }
    }
}
