using Unity.Netcode;
using UnityEngine;

/// <summary>
/// DOOM-принцип: владелец сам пишет в свой HUD, без событий.
/// На IsOwner опрашивает локального Player/NetworkUnit и дёргает UIPlayersPanel.SetHealth
/// только когда значение поменялось. 10 Гц достаточно: HP не требует 60 Гц.
/// Только для своего владельца — удалённые юниты HUD не трогают.
/// </summary>
[DefaultExecutionOrder(300)]
public class PlayerLocalHudUpdater : NetworkBehaviour
{
    [SerializeField] private float updateInterval = 0.1f; // 10 Гц

    private Unit _unit;
    private IDamageable _damageable;
    private IStaminaSource _stamina;

    private float _timer;
    private float _lastHpCur = -1f;
    private float _lastHpMax = -1f;
    private float _lastStCur = -1f;
    private float _lastStMax = -1f;

    private void Awake()
    {
        _unit = GetComponent<Unit>();
        _damageable = GetComponent<IDamageable>();
        _stamina = GetComponent<IStaminaSource>();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Only the owner's player character drives the HUD. Remote and non-player units disable
        // themselves here.
        if (!IsOwner || _unit == null || !_unit.isPlayerCharacter)
        {
            enabled = false;
            return;
        }

        ForceFullRefresh();
    }

    private void Update()
    {
        if (!enabled) return;

        // Unscaled time keeps the HUD refreshing while Time.timeScale is 0.
        _timer += Time.unscaledDeltaTime;
        if (_timer < updateInterval) return;
        _timer = 0f;

        PushHealth();
    }

    private void PushHealth()
    {
        // The cached values are not updated when the panel is missing, so the current values are
        // sent once it appears.
        if (UIPlayersPanel.I == null) { return; }

        float cur = _damageable != null ? _damageable.CurrentHealth : 0f;
        // With a damageable present, max is at least 1. Without one, both cur and max are 0.
        float max = _damageable != null ? Mathf.Max(1f, _damageable.MaxHealth) : 0f;

        if (!Mathf.Approximately(cur, _lastHpCur) || !Mathf.Approximately(max, _lastHpMax))
        {
            UIPlayersPanel.I.SetHealth(cur, max);
            _lastHpCur = cur;
            _lastHpMax = max;
        }
    }

    /// <summary>Принудительно перезаливает все значения. Вызывается при спавне и при OnEnable,
    /// чтобы HUD не показывал устаревшие значения.</summary>
    public void ForceFullRefresh()
    {
        // -1 differs from any non-negative value, so the following PushHealth always sends.
        _lastHpCur = _lastHpMax = _lastStCur = _lastStMax = -1f;
        PushHealth();
    }

    private void OnEnable()
    {
        // Если компонент выключил/включил вручную — считаем что HUD мог потерять состояние
        if (IsSpawned && IsOwner && _unit != null && _unit.isPlayerCharacter)
            ForceFullRefresh();
    }
}
