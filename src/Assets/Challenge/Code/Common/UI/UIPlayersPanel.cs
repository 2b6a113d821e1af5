/*
 * Shows the local player's health, barrier and coin count in the HUD. When the game flow reports
 * that all players are registered, it resolves the local player's unit once and caches its
 * damageable and barrier module. It learns this either at enable time or from a false-to-true
 * change of the networked flag. Each frame, Update polls health and barrier and pushes them
 * through SetHealth and SetBarrier only when they differ from the last pushed values. The barrier
 * fill then eases toward its target. The coin count is pushed from outside through
 * UpdateCoinCount.
 */
using System;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using TMPro;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using DG.Tweening;
using System.Linq;

public class UIPlayersPanel : MonoBehaviour, IService
{
    /// <summary>
    /// Looks the instance up in the service locator on every access rather than caching it.
    /// </summary>
    public static UIPlayersPanel I => ServiceLocator.I.GetService<UIPlayersPanel>();

    [SerializeField] private Image hpFill;
    [SerializeField] private Image barrierFill;
    [SerializeField] private UIHealthMeterValueDriver hpMeterValueDriver;
    [SerializeField] private TextMeshProUGUI hpText;
    [SerializeField] private TextMeshProUGUI barrierText;
    [SerializeField] private TextMeshProUGUI coinCountText;
    [Tooltip("Скорость интерполяции заполнения барьера (fill01/сек)")]
    [SerializeField] private float barrierFillSpeed = 2f;

    private Unit _localPlayerUnit;
    private IDamageable _damageable;
    private BarrierModule _barrierModule;
    /// <summary>
    /// Target barrier fill in 0..1 written by SetBarrier; Update moves the visible fillAmount
    /// toward it instead of setting it directly.
    /// </summary>
    private float _targetBarrierFill01;
    
    // Cached values to avoid recalculating every Update frame
    private float _lastHp = -1f, _lastHpMax = -1f;
    /// <summary>
    /// A negative last value means nothing has been pushed yet, so the first Update after a reset
    /// always writes the UI.
    /// </summary>
    private float _lastBarrier = -1f, _lastBarrierMax = -1f;
    /// <summary>
    /// Keeps the unit resolution to a single run per component, even when both OnEnable and the
    /// change event see registration.
    /// </summary>
    private bool  allPlayersRegisteredInvoked;

    private void Awake()
    {
        // Ensure HP fill starts hidden
        if (hpFill != null) hpFill.enabled = false;
    }

    private void OnEnable()
    {
        // Removing before adding keeps repeated enables from stacking duplicate handlers.
        GameFlowManager.I.AllPlayersRegisteredNV.OnValueChanged -= HandleAllPlayersRegisteredChanged;
        GameFlowManager.I.AllPlayersRegisteredNV.OnValueChanged += HandleAllPlayersRegisteredChanged;

        // Covers registration that finished before this panel was enabled, when no change event
        // will arrive any more.
        if (GameFlowManager.I.AllPlayersRegistered)
            InvokeAllPlayersRegisteredOnce();
    }

    private void OnDestroy()
    {
        // Unsubscribes only on destroy, so the handler stays attached while the panel is disabled.
        GameFlowManager.I.AllPlayersRegisteredNV.OnValueChanged -= HandleAllPlayersRegisteredChanged;
    }

    public void UpdateCoinCount(float amount)
    {
        // Fractions are floored, e.g. 12.9 coins shows as 12.
        coinCountText.text = Mathf.FloorToInt(amount).ToString();
    }

    void HandleAllPlayersRegisteredChanged(bool previous, bool current)
    {
        // Only the false-to-true transition counts; later flips back and forth are ignored by the
        // once-guard anyway.
        if (!previous && current)
            InvokeAllPlayersRegisteredOnce();
    }

    private void InvokeAllPlayersRegisteredOnce()
    {
        if (allPlayersRegisteredInvoked) return;
        allPlayersRegisteredInvoked = true;

        ResolveLocalPlayerUnit();
    }

    public void SetHealth(float current, float max)
    {
        // A non-positive max would divide by zero below, so the meter is emptied instead.
        if (max <= 0f)
        {
            if (hpMeterValueDriver != null)
                hpMeterValueDriver.SetHealth01(0f);
            hpText.text = "0 / 0";
            return;
        }

        // Example: current 130 with max 100 clamps to 100 and gives p = 1; current 42.3 shows as
        // 43, because the ceiling keeps a sliver of health from reading 0.
        var cur = Mathf.Clamp(current, 0f, max);
        var p = cur / max;
        if (hpMeterValueDriver != null)
            hpMeterValueDriver.SetHealth01(p);
        hpText.text = $"{Mathf.CeilToInt(cur)}";
    }

    public void SetBarrier(float current, float max)
    {
        // Without a fill image neither the target nor the text is updated.
        if (barrierFill == null) return;

        // With no barrier capacity the target drops to 0, so Update drains the fill and then
        // disables the image, while the text hides at once.
        if (max <= 0f)
        {
            _targetBarrierFill01 = 0f;
            if (barrierText != null)
                barrierText.gameObject.SetActive(false);
            return;
        }

        // Example: 30 of 120 gives a target of 0.25.
        var targetFill = Mathf.Clamp01(current / max);
        _targetBarrierFill01 = targetFill;

        // Show immediately when there's something to fill
        if (targetFill > 0f)
            barrierFill.enabled = true;

        if (barrierText != null)
        {
            // Rounded to nearest, unlike health's ceiling.
            barrierText.text = $"{Mathf.RoundToInt(Mathf.Clamp(current, 0f, max))}";
            barrierText.gameObject.SetActive(true);
        }
    }

    private void Update()
    {
        // Idle until ResolveLocalPlayerUnit finds a unit.
        if (_localPlayerUnit == null) return;

        SetStats();
        
        // Only update UI when values change (avoid per-frame recalculation)
        var hp = _damageable.CurrentHealth;
        // Only max is clamped here; current is clamped against it inside SetHealth.
        var hpMax = Mathf.Max(0f, _damageable.MaxHealth);
        // Max is compared too, so a max-health change with the same current health still refreshes
        // the meter.
        if (_lastHp < 0f || !NearlyEqual(hp, _lastHp) || !NearlyEqual(hpMax, _lastHpMax))
        {
            SetHealth(hp, hpMax);
            _lastHp = hp;
            _lastHpMax = hpMax;
        }
        
        // Units without a barrier module skip polling, but the fill below still animates toward
        // the last target.
        if (_barrierModule != null)
        {
            var barrier = _barrierModule.CurrentBarrier;
            var barrierMax = _barrierModule.MaxBarrier;
            if (_lastBarrier < 0f || !NearlyEqual(barrier, _lastBarrier) || !NearlyEqual(barrierMax, _lastBarrierMax))
            {
                SetBarrier(barrier, barrierMax);
                _lastBarrier = barrier;
                _lastBarrierMax = barrierMax;
            }
        }

        // Плавное уменьшение/увеличение заполнения барьера
        if (barrierFill != null)
        {
            // MoveTowards caps each step: at speed 2 and 60 fps a frame moves about 0.033, so full
            // to empty takes about half a second.
            var newFill = Mathf.MoveTowards(barrierFill.fillAmount, _targetBarrierFill01, barrierFillSpeed * Time.deltaTime);
            barrierFill.fillAmount = newFill;
            
            // Hide when both fill reaches zero AND target is zero
            if (newFill <= 0f && _targetBarrierFill01 <= 0f)
                barrierFill.enabled = false;
        }
    }

    private void SetStats()
    {
        var playerStats = _localPlayerUnit.GetComponent<StatsModule>();
    }

    /// <summary>
    /// Clears old bindings first, so a failed lookup leaves Update idle instead of polling the
    /// previous unit.
    /// </summary>
    public void ResolveLocalPlayerUnit()
    {
        // Initialize reference lazily to avoid early NRE before player registration
        _localPlayerUnit = null;
        _damageable = null;
        _barrierModule = null;
        _lastBarrier = -1f;
        _lastBarrierMax = -1f;

        var dataManager = PlayerGameDataManager.I;
        // The local player's entry is found by the data manager's local team.
        var playerData = dataManager.GetPlayerData(dataManager.localPlayerTeam);

        _localPlayerUnit = playerData.playerUnit;

        if (_localPlayerUnit == null)
        {
            // Returns with every reference null, which keeps Update from running.
            Debug.LogError("Герой игрока не инициализирован");
            return;
        }

        // Prefers the unit's own Damageable property and falls back to a component lookup.
        _damageable = _localPlayerUnit.Damageable ?? _localPlayerUnit.GetComponent<IDamageable>();
        _barrierModule = _localPlayerUnit.GetComponent<BarrierModule>();

        // Initially hide barrier text until we get a positive value
        if (barrierText != null)
            barrierText.gameObject.SetActive(_barrierModule != null && _barrierModule.MaxBarrier > 0f);
    }

    /// <summary>
    /// Absolute tolerance of 0.01, e.g. 99.995 and 100 count as equal, so tiny drifts cause no
    /// refresh.
    /// </summary>
    bool NearlyEqual(float a, float b, float eps = 0.01f) => Mathf.Abs(a - b) <= eps;
}
