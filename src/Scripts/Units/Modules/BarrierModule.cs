/*
 * Keeps a server-owned barrier pool in a NetworkVariable, which OnIncomingDamage drains before the
 * unit's health while returning the damage left over. A server coroutine ticks every 0.25 s and
 * refills the pool once rechargeDelay seconds have passed since the last hit, ending when the pool
 * is full; hits, stat changes and resurrection restart it. Death empties the pool, while spawn,
 * despawn and resurrection set it to the stat maximum. Clients show or hide barrier VFX as the
 * value changes. Initialize must run before OnNetworkSpawn, or the maximum reads as 0 and stat
 * changes go unobserved.
 */
using System.Collections;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Модуль барьера — временная полоска HP, поглощающая входящий урон перед основным здоровьем.
/// Восстанавливается через <c>rechargeDelay</c> секунд без получения урона со скоростью <c>rechargeRate</c> единиц/сек,
/// ограничена статом <see cref="IStatsModule.Barrier"/>. Состояние синхронизируется по сети.
/// </summary>
[DisallowMultipleComponent]
public class BarrierModule : NetworkBehaviour, IIncomingDamageListener, IUnitModule
{
    [SerializeField, Tooltip("Задержка перед началом восстановления после последнего удара (сек)")]
    private float rechargeDelay = 3f;

    [SerializeField, Tooltip("Скорость восстановления барьера (единиц в секунду)")]
    private float rechargeRate = 50f;

    /// <summary>
    /// Uses default NetworkVariable permissions, so only the server writes it and every peer reads
    /// it for VFX.
    /// </summary>
    private readonly NetworkVariable<float> _netCurrentBarrier = new NetworkVariable<float>(0f);
    public float CurrentBarrier => _netCurrentBarrier.Value;

    public float MaxBarrier => _stats != null ? _stats.Barrier : 0f;

    private Unit _owner;
    private IStatsModule _stats;
    private DamageBatchManager _damageBatch;
    private SimpleDamageable _damageable;
    /// <summary>
    /// Maximum seen at the last stat update, which OnStatsChanged uses to tell growth from
    /// shrinkage.
    /// </summary>
    private float _lastKnownMaxBarrier;
    private Coroutine _rechargeRoutine;
    /// <summary>
    /// Negative infinity means no recorded hit, so the recharge delay has already passed.
    /// </summary>
    private float _lastHitTime = float.NegativeInfinity;
    private HeroViewInternalVFXContainer _vfxHandler;

    private const float BarrierHideDelay = 0.3f;
    private const float RechargeTickInterval = 0.25f;

    public void Initialize(Unit owner)
    {
        _owner = owner;
        _stats = owner.GetComponent<IStatsModule>();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        _damageBatch = DamageBatchManager.I;

        // Only the server sets the starting value and drives recharge; a barrier stat of 0 at
        // spawn starts no coroutine.
        if (IsServer)
        {
            float maxBarrier = Mathf.Max(0f, MaxBarrier);
            _netCurrentBarrier.Value = maxBarrier;
            _lastKnownMaxBarrier = maxBarrier;

            if (_stats != null)
            {
                _stats.StatsChanged += OnStatsChanged;
            }

            if (maxBarrier > 0f)
            {
                _rechargeRoutine = StartCoroutine(RechargeRoutine());
            }
        }

        _damageable = GetComponent<SimpleDamageable>();
        _damageable?.AddIncomingDamageListener(this);
        if (IsServer && _damageable != null)
        {
            _damageable.Died += OnOwnerDied;
        }

        // Subscribed on every peer, but the handler acts only on the server.
        Unit.playerCharacterResurrected += OnPlayerCharacterResurrected;
        _vfxHandler = GetComponentInChildren<HeroViewInternalVFXContainer>(true);
        _netCurrentBarrier.OnValueChanged += OnNetBarrierChanged;

        // Syncs VFX to the current value, because OnValueChanged reports only later changes.
        if (_netCurrentBarrier.Value > 0f)
            _vfxHandler?.ShowBarrier();
        else
            _vfxHandler?.HideBarrier(0f);
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();

        _netCurrentBarrier.OnValueChanged -= OnNetBarrierChanged;
        _vfxHandler?.HideBarrier(0f);

        if (IsServer)
        {
            if (_stats != null)
            {
                _stats.StatsChanged -= OnStatsChanged;
            }
            if (_damageable != null)
            {
                _damageable.Died -= OnOwnerDied;
            }

            if (_rechargeRoutine != null)
            {
                StopCoroutine(_rechargeRoutine);
                _rechargeRoutine = null;
            }

            // Leaves the pool at its full maximum with no recorded hit.
            float max = Mathf.Max(0f, MaxBarrier);
            _netCurrentBarrier.Value = max;
            _lastKnownMaxBarrier = max;
            _lastHitTime = float.NegativeInfinity;
        }

        Unit.playerCharacterResurrected -= OnPlayerCharacterResurrected;
    }

    private void OnDisable()
    {
        Unit.playerCharacterResurrected -= OnPlayerCharacterResurrected;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (_stats != null)
        {
            _stats.StatsChanged -= OnStatsChanged;
        }
        if (_damageable != null)
        {
            _damageable.Died -= OnOwnerDied;
        }
        Unit.playerCharacterResurrected -= OnPlayerCharacterResurrected;
        if (_rechargeRoutine != null)
        {
            StopCoroutine(_rechargeRoutine);
            _rechargeRoutine = null;
        }
    }

    /// <summary>
    /// Поглощает входящий урон барьером: уменьшает <see cref="_netCurrentBarrier"/>, сбрасывает таймер перезарядки
    /// и возвращает непоглощённый остаток урона. Если барьер пуст — возвращает урон без изменений.
    /// </summary>
    public float OnIncomingDamage(float amount, Unit source, Unit target)
    {
        if (_netCurrentBarrier.Value <= 0f)
        {
            return amount;
        }

        // Example: a barrier of 30 hit for 50 consumes 30, drops to 0 and returns 20; a hit of 10
        // leaves 20 and returns 0.
        float consumed = Mathf.Min(_netCurrentBarrier.Value, amount);
        _netCurrentBarrier.Value -= consumed;

        // Recording the hit makes RechargeRoutine wait rechargeDelay seconds before refilling
        // again.
        _lastHitTime = Time.time;

        // The hit VFX plays on every peer, and the absorbed amount is queued as a shield hit.
        BarrierHitClientRpc();

        // Эмитим hit-результат «удар барьером»
        _damageBatch?.EnqueueHit(NetworkObjectId,
            consumed,
            HitResultType.ShieldHit,
            false,
            source?.Team ?? PlayerTeam.Neutral,
            _owner?.Team ?? PlayerTeam.Neutral,
            ulong.MaxValue);

        // Restarts recharge if the coroutine had ended because the barrier was full.
        if (_rechargeRoutine == null)
        {
            _rechargeRoutine = StartCoroutine(RechargeRoutine());
        }

        return amount - consumed;
    }

    private void OnOwnerDied(IDamageable damaged)
    {
        if (!IsServer) return;

        // On death the pool is emptied and recharge stops; resurrection refills it.
        _netCurrentBarrier.Value = 0f;
        _lastHitTime = float.NegativeInfinity;
        if (_rechargeRoutine != null)
        {
            StopCoroutine(_rechargeRoutine);
            _rechargeRoutine = null;
        }
    }

    private void OnPlayerCharacterResurrected(Unit unit)
    {
        // Acts only on the server and only for this module's owner; the pool is refilled at once
        // rather than recharged.
        if (!IsServer || unit != _owner) return;

        float max = Mathf.Max(0f, MaxBarrier);
        _netCurrentBarrier.Value = max;
        _lastKnownMaxBarrier = max;
        _lastHitTime = float.NegativeInfinity;

        if (max > 0f && _rechargeRoutine == null)
        {
            _rechargeRoutine = StartCoroutine(RechargeRoutine());
        }
    }

    private void OnStatsChanged()
    {
        if (!IsServer) return;

        float newMax = Mathf.Max(0f, MaxBarrier);

        // Example: raising the max from 100 to 150 with 40 left gives 90; lowering it from 100 to
        // 60 clamps 80 down to 60, while 40 stays 40.
        if (newMax > _lastKnownMaxBarrier)
        {
            float delta = newMax - _lastKnownMaxBarrier;
            _netCurrentBarrier.Value = Mathf.Min(newMax, _netCurrentBarrier.Value + delta);
        }
        else if (newMax < _lastKnownMaxBarrier)
        {
            if (_netCurrentBarrier.Value > newMax)
                _netCurrentBarrier.Value = newMax;
        }

        _lastKnownMaxBarrier = newMax;

        // Raising a zero maximum above 0 starts recharge here.
        if (newMax > 0f && _rechargeRoutine == null)
        {
            _rechargeRoutine = StartCoroutine(RechargeRoutine());
        }
    }

    public void RefreshVFXHandler(HeroViewInternalVFXContainer vfxContainer)
    {
        // Rebinds VFX to a new container and shows or hides the barrier to match the current
        // value.
        _vfxHandler = vfxContainer;
        if (_netCurrentBarrier.Value > 0f)
            _vfxHandler?.ShowBarrier();
        else
            _vfxHandler?.HideBarrier(0f);
    }

    private void OnNetBarrierChanged(float oldValue, float newValue)
    {
        if (_vfxHandler == null) return;

        // Only crossings of zero toggle the effect, and hiding waits BarrierHideDelay.
        if (newValue > 0f && oldValue <= 0f)
        {
            _vfxHandler.ShowBarrier();
        }
        else if (newValue <= 0f && oldValue > 0f)
        {
            _vfxHandler.HideBarrier(BarrierHideDelay);
        }
    }

    /// <summary>
    /// Sent to everyone, including the server or host.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void BarrierHitClientRpc()
    {
        _vfxHandler?.PlayBarrierHitVFX();
    }

    private IEnumerator RechargeRoutine()
    {
        var wait = new WaitForSeconds(RechargeTickInterval);

        // The loop ends when the maximum drops to 0 or the pool is full, then clears
        // _rechargeRoutine so callers can start it again.
        while (IsServer)
        {
            yield return wait;

            float max = MaxBarrier;
            if (max <= 0f) break;

            // While the owner is dead or the post-hit delay is running, the loop keeps waiting
            // instead of exiting.
            if (_owner != null && _owner.IsDead) continue;
            if (Time.time - _lastHitTime < rechargeDelay) continue;

            if (_netCurrentBarrier.Value >= max) break;

            // Example: a rechargeRate of 50 adds 12.5 per 0.25 s tick, so an empty barrier of 100
            // refills in 8 ticks, 2 s after the delay ends.
            float amount = rechargeRate * RechargeTickInterval;
            _netCurrentBarrier.Value = Mathf.Min(max, _netCurrentBarrier.Value + amount);
        }

        _rechargeRoutine = null;
    }
}
