using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Вспомогательные методы сбора монет.
/// </summary>
public static class CoinCollectionHelper
{
    /// <summary>Юнит-персонаж игрока с командой — готов собирать монеты.</summary>
    public static bool IsValidCollector(Unit unit)
    {
        // Team value 0 counts as having no team.
        return unit != null && unit.isPlayerCharacter && (int)unit.Team != 0;
    }

    /// <summary>
    /// Собирает список валидных собирателей монет.
    /// Вне мультиплеера — единственный собиратель (герой команды fallbackUnit или сам fallbackUnit).
    /// На мультиплеере — все валидные герои.
    /// </summary>
    public static List<Unit> ResolveAllHeroCollectors(Unit fallbackUnit = null)
    {
        var dataMgr = PlayerGameDataManager.I;
        // Without the data manager only fallbackUnit can collect. The result is null, not an empty
        // list, when it isn't valid.
        if (dataMgr == null) return IsValidCollector(fallbackUnit) ? new List<Unit> { fallbackUnit } : null;

        // 1. Резолвим команды по fallbackUnit
        Unit buildingHeroUnit = null;
        if (fallbackUnit != null)
            buildingHeroUnit = dataMgr.GetTeamHeroUnit(fallbackUnit.Team);

        // The hero of fallbackUnit's team is preferred. Otherwise fallbackUnit itself is used,
        // even if invalid.
        Unit buildingCollector = IsValidCollector(buildingHeroUnit) ? buildingHeroUnit : fallbackUnit;

        // Counts as multiplayer only with more than one connected client. A lone host counts as
        // single player.
        bool isMultiplayer = NetworkManager.Singleton != null
            && NetworkManager.Singleton.ConnectedClientsList != null
            && NetworkManager.Singleton.ConnectedClientsList.Count > 1;

        // 2. Не мультиплеер — один собиратель
        if (!isMultiplayer && buildingCollector != null)
            return IsValidCollector(buildingCollector) ? new List<Unit> { buildingCollector } : null;

        // 3. Мультиплеер: все валидные герои
        var collectors = new List<Unit>();
        // Also reached in single player when no collector was resolved. The Contains check drops a
        // hero returned for two bases.
        var bases = dataMgr.playerBases;
        for (int i = 0; i < bases.Count; i++)
        {
            var pd = bases[i];
            if (pd == null) continue;
            var unit = dataMgr.GetTeamHeroUnit(pd.team);
            if (IsValidCollector(unit) && !collectors.Contains(unit))
            {
                collectors.Add(unit);
            }
        }

        // An empty result falls back to the single collector. Null means nobody can collect.
        if (collectors.Count > 0) return collectors;
        return (buildingCollector != null && IsValidCollector(buildingCollector))
            ? new List<Unit> { buildingCollector }
            : null;
    }

    /// <summary>Конвертирует список Unit → ulong[] NetworkObjectId для ClientRpc.</summary>
    public static ulong[] ToNetworkObjectIds(List<Unit> collectors)
    {
        // Every collector must be non-null and have a NetworkObject.
        var ids = new ulong[collectors.Count];
        for (int i = 0; i < collectors.Count; i++)
            ids[i] = collectors[i].NetworkObject.NetworkObjectId;
        return ids;
    }

    /// <summary>
    /// Принудительно собирает ВСЕ монеты сцены на указанных собирателей.
    /// Монеты распределяются между собирателями по кругу.
    /// </summary>
    public static void ForceCollectAllCoins(ulong[] collectorNetObjIds)
    {
        if (collectorNetObjIds == null || collectorNetObjIds.Length == 0) return;

        var spawnManager = NetworkManager.Singleton?.SpawnManager;
        if (spawnManager == null) return;

        // Резолвим каждый NetworkObject → (Transform юнита, CoinPickupModule — только у владельца)
        var collectors = new List<(Transform t, CoinPickupModule m)>();
        for (int i = 0; i < collectorNetObjIds.Length; i++)
        {
            // Ids not spawned on this peer are skipped.
            if (!spawnManager.SpawnedObjects.TryGetValue(collectorNetObjIds[i], out var netObj)
                || netObj == null) continue;

            var unit = netObj.GetComponent<Unit>();
            if (unit == null) unit = netObj.GetComponentInChildren<Unit>();
            if (unit == null) continue;

            var module = unit.GetComponentInChildren<CoinPickupModule>();
            bool isOwner = unit.IsOwner;
            // Every resolved unit receives coins, but only the owning peer passes its
            // CoinPickupModule. Others pass null.
            collectors.Add((unit.transform, isOwner ? module : null));
        }

        if (collectors.Count == 0) return;

        // Only active coins are found, in no set order.
        var coins = Object.FindObjectsByType<Coin>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        int count = collectors.Count;
        // A random offset staggers the round-robin. Example: 3 collectors with offset 1 send coins
        // 0,1,2,3 to collectors 1,2,0,1. Skipped coins still advance the index.
        int offset = count > 1 ? Random.Range(0, count) : 0;
        for (int i = 0; i < coins.Length; i++)
        {
            var coin = coins[i];
            if (coin == null || coin.IsCollected) continue;
            int idx = (offset + i) % count;
            var r = collectors[idx];
            coin.ForceCollect(r.t, r.m);
        }
    }
}
