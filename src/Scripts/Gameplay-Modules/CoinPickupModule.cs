using System;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Сбор монет юнитом. Раз в scanPeriod секунд юнит просит CoinSpatialManager
/// собрать монеты в радиусе магнита. Собранное значение копится через OnCoinCollected,
/// владелец отправляет его на сервер, где оно начисляется как опыт команды
/// через PlayerGameDataManager.AddExperience.
/// </summary>
public class CoinPickupModule : NetworkBehaviour, IUnitModule
{
    [SerializeField] private float scanPeriod = 0.1f;

    private Unit _owner;
    private IStatsModule _stats;
    private int _pendingCoinValue;
    private float _nextScanTime;

    public void Initialize(Unit owner)
    {
        _owner = owner;
        _stats = owner.Stats;

        // Разводим сканы разных юнитов по времени, чтобы не бить CoinSpatialManager пачкой
        _nextScanTime = Time.time + UnityEngine.Random.Range(0f, scanPeriod);
    }

    private void Update()
    {
        if (Time.time < _nextScanTime)
            return;

        // The next scan is scheduled before the early returns, so even idle units check only once
        // per period.
        _nextScanTime = Time.time + scanPeriod;

        if (_owner == null)
            return;

        float radius = _stats?.Magnet ?? 0f;
        if (radius <= 0f)
            return;

        CoinSpatialManager manager = CoinSpatialManager.I;
        if (manager == null)
            return;

        // Собранные монеты возвращаются сюда через OnCoinCollected(coinValue).
        manager.CollectCoinsInRange(transform.position, radius, _owner.transform, IsOwner ? this : null);
    }

    private void LateUpdate()
    {
        // Только владелец юнита отправляет накопленное значение на сервер
        if (!IsOwner || _pendingCoinValue <= 0)
            return;

        // The pending value is cleared before sending, so each value is reported once.
        int toSend = _pendingCoinValue;
        _pendingCoinValue = 0;

        if (IsServer)
        {
            // Хост сам сервер — сразу применяем
            ApplyExperience(toSend);
        }
        else
        {
            ReportCoinsCollectedServerRpc(toSend);
        }
    }

    public void OnCoinCollected(int coinValue)
    {
        _pendingCoinValue += coinValue;
    }

    [ServerRpc]
    private void ReportCoinsCollectedServerRpc(int totalValue)
    {
        ApplyExperience(totalValue);
    }

    private void ApplyExperience(int totalValue)
    {
        // Totals of 0 or less add no experience.
        if (_owner == null || totalValue <= 0)
            return;

        PlayerGameDataManager.I.AddExperience(_owner.Team, totalValue);
    }

    /// <summary>
    /// Мгновенный сбор всех монет через CollectAllCoins;
    /// собранное значение придёт в OnCoinCollected.
    /// </summary>
    public void MagnetCollectAll()
    {
        if (_owner == null)
            return;

        CoinSpatialManager.I?.CollectAllCoins(_owner.transform, IsOwner ? this : null);
    }
}
