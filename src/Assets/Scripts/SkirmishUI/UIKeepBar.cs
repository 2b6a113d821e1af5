/*
 * Shows the health of the local player's keep as two image fills, flashes the damage overlay when
 * health drops, and prints the base level. OnEnable subscribes to base-level and keep-set events
 * and resolves the current keep. While no keep is known, Update keeps asking the manager for one.
 * Once a keep is known, Update polls its damageable every frame, redraws only when a value moves
 * by more than 0.01, and runs a fading alpha blink after a drop.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UIKeepBar : MonoBehaviour
{
    private Unit keepUnit;

    [SerializeField] private Image hpFill;
    [SerializeField] private Image damageIndicatorFill;
    [SerializeField] private TextMeshProUGUI baseLevelText;

    /// <summary>
    /// A value of -1 means nothing has been recorded yet. Until a value is recorded, the check
    /// redraws the bar and does not blink.
    /// </summary>
    private float _lastHp = -1f;
    private float _lastHpMax = -1f;

    // State for damage blink:
    private bool _isBlinking;
    private float _blinkStartTime;
    private Color _damageBaseColor;

    [Header("Damage Blink Settings")]
    [SerializeField, Tooltip("Максимальная альфа мигания при уроне")]
    private float blinkMaxAlpha = 0.7f;

    [SerializeField, Tooltip("Длительность затухания мигания (один всплеск), сек")]
    private float blinkDuration = 0.25f;

    private void OnEnable()
    {
        // Removing the handler before adding it keeps a single subscription when OnEnable runs
        // more than once.
        PlayerBaseManager.I.BaseLevelChanged -= HandleBaseLevelChanged;
        PlayerBaseManager.I.BaseLevelChanged += HandleBaseLevelChanged;
        if (damageIndicatorFill != null)
        {
            // The overlay starts fully transparent. Only the blink raises its alpha.
            _damageBaseColor = damageIndicatorFill.color;
            // Ensure initial state is fully transparent
            Color c = _damageBaseColor;
            c.a = 0f;
            damageIndicatorFill.color = c;
        }

        // если кипушка появилась/пересоздалась — обновим таргет
        PlayerGameDataManager.I.OnKeepSet -= HandleKeepSet;
        PlayerGameDataManager.I.OnKeepSet += HandleKeepSet;

        // если локальный игрок уже создан — подхватим существующую кипушку
        ResolveLocalPlayerKeep();
    }

    private void OnDestroy()
    {
        PlayerBaseManager.I.BaseLevelChanged -= HandleBaseLevelChanged;
        if (PlayerGameDataManager.I != null)
        {
            PlayerGameDataManager.I.OnKeepSet -= HandleKeepSet;
        }
    }

    private void HandleBaseLevelChanged(int level)
    {
        baseLevelText.text = level.ToString();
    }

    private void Update()
    {
        if (keepUnit == null)
        {
            // With no keep, the health check is skipped for this frame.
            ResolveLocalPlayerKeep();
            return;
        }

        // With _lastHp at 50, a reading of 50.005 is within 0.01 and is ignored. A reading of 49
        // redraws the bar and blinks.
        float cur = _damageable.CurrentHealth;
        float max = Mathf.Max(0f, _damageable.MaxHealth);

        // не перекрашиваем полоску каждый кадр — только при изменении
        if (_lastHp < 0f || !NearlyEqual(cur, _lastHp) || !NearlyEqual(max, _lastHpMax))
        {
            // Trigger blink only if HP actually changed and dropped
            if (_lastHp >= 0f && cur < _lastHp)
            {
                // Only a drop after a recorded value blinks. Healing or a change in max health
                // redraws without a blink.
                TriggerDamageBlink();
            }

            SetHealth(cur, max);
            _lastHp = cur;
            _lastHpMax = max;
        }

        UpdateDamageBlink();
    }

    public void SetHealth(float current, float max)
    {
        if (max <= 0f)
        {
            hpFill.fillAmount = 0f;
            damageIndicatorFill.fillAmount = 0f;
            return;
        }

        // Both fills get the same fraction. For example, current 30 and max 120 give 0.25. Current
        // values above max or below zero clamp to 1 or 0.
        float pct = Mathf.Clamp(current, 0f, max) / max;

        hpFill.fillAmount = pct;
        damageIndicatorFill.fillAmount = pct;
    }


    private void TriggerDamageBlink()
    {
        // A drop during a running blink does not restart it. The fade continues from its original
        // start time.
        if (_isBlinking)
        {
            return;
        }
        _isBlinking = true;
        _blinkStartTime = Time.time;

        // Start from max alpha immediately on damage event.
        Color c = damageIndicatorFill.color;
        c.a = blinkMaxAlpha;
        damageIndicatorFill.color = c;
    }

    private void UpdateDamageBlink()
    {
        if (damageIndicatorFill == null)
        {
            return;
        }

        if (!_isBlinking)
        {
            // Keep at zero if not blinking.
            return;
        }

        float elapsed = Time.time - _blinkStartTime;
        // Once the duration has passed, alpha is set to exactly zero and blinking stops.
        if (elapsed >= blinkDuration)
        {
            Color c = damageIndicatorFill.color;
            c.a = 0f;
            damageIndicatorFill.color = c;
            _isBlinking = false;
            return;
        }

        // Example: max alpha 0.7, duration 0.25 and elapsed 0.125 give t = 0.5, so alpha = 0.7 ×
        // 0.5 × 0.5 = 0.175.
        float t = Mathf.Clamp01(elapsed / Mathf.Max(0.0001f, blinkDuration));
        // Ease-out curve: faster at start, slower near end
        float alpha = blinkMaxAlpha * (1f - t) * (1f - t);

        Color col = damageIndicatorFill.color;
        col.a = alpha;
        damageIndicatorFill.color = col;
    }

    private bool NearlyEqual(float a, float b, float eps = 0.01f)
    {
        return Mathf.Abs(a - b) <= eps;
    }



    /// <summary>
    /// The keep's health source. It is null whenever keepUnit is null.
    /// </summary>
    private IDamageable _damageable;
    private void HandleKeepSet(Unit keep)
    {
        SetKeepUnit(keep);
    }

    private void SetKeepUnit(Unit keep)
    {
        keepUnit = keep;
        if (keepUnit == null)
        {
            _damageable = null;
            return;
        }
        _damageable = keepUnit.Damageable;

        // This draws the bar at once but leaves _lastHp as it was. The next Update therefore
        // compares against the values recorded for the previous keep.
        SetHealth(_damageable.CurrentHealth, _damageable.MaxHealth);
    }

    public void ResolveLocalPlayerKeep()
    {
        PlayerGameDataManager gm = PlayerGameDataManager.I;
        // Whatever GetPlayerKeep returns is used, null included, so this call also clears the keep
        // when there is none.
        SetKeepUnit(gm.GetPlayerKeep());
    }
}
