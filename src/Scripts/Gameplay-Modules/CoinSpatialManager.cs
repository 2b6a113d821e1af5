using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Grid of the coins lying on the ground (a coin registers when activated and leaves when collected or pooled);
/// heroes' CoinPickupModules collect the coins within their magnet radius.
/// </summary>
public class CoinSpatialManager : StaticSpatialGrid<Coin>, IService
{
    public static CoinSpatialManager I => ServiceLocator.I.GetService<CoinSpatialManager>();

    private static readonly Action<Coin, (Transform collector, CoinPickupModule module)> Collect =
        (coin, ctx) => coin.ForceCollect(ctx.collector, ctx.module);

    private readonly List<Coin> _collectBuffer = new List<Coin>();

    protected override bool IsActive(Coin coin) => !coin.IsCollected && coin.isActiveAndEnabled;

    public void CollectCoinsInRange(Vector3 center, float radius, Transform collector, CoinPickupModule module)
    {
        QueryRange(center, radius, (collector, module), Collect);
    }

    public void CollectAllCoins(Transform collector, CoinPickupModule module)
    {
        // Collected coins unregister themselves, so walk a copy.
        _collectBuffer.Clear();
        _collectBuffer.AddRange(AllItems);
        for (int i = 0; i < _collectBuffer.Count; i++)
        {
            Coin coin = _collectBuffer[i];
            if (coin != null && IsActive(coin))
                coin.ForceCollect(collector, module);
        }
        _collectBuffer.Clear();
    }
}
