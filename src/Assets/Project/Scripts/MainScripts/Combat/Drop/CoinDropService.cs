/*
 * Turns unit deaths into coin pickups. When Unit.unitDiedAllClients fires, the dead unit's
 * prerolled value from its drop module is spawned as one pooled coin near its position, and on the
 * server that value is also passed to the coin counter for the unit's team. ResolveDropValue rolls
 * a value from the unit's boss and elite flags. SpawnLocalCoins splits a total across at most
 * maxCoinsPerDrop coins. Each coin lands at a random point on a flat disc and can be snapped to
 * the ground by a raycast.
 */
using UnityEngine;

public class CoinDropService : MonoBehaviour, IService
{
    private const int SmallCoinValue = 1;
    private const int MediumCoinValue = 10;
    private const int BigCoinValue = 50;
    private const float SmallToMediumChance = 0.02f;
    private const float MediumToBigChance = 0.05f;

    [Header("Setup")]
    [SerializeField] private GameObject coinPrefab;

    [Header("Drop Settings")]
    [SerializeField][Min(0f)] private float dropRadius = 1f;
    [Tooltip("Ограничение на количество монет за один дроп. Если стоимость больше — номинал монет будет увеличен, чтобы общая сумма совпала.")]
    [SerializeField][Min(1)] private int maxCoinsPerDrop = 50;

    [Header("Surface Projection")]
    [SerializeField][Tooltip("Проецировать ли позиции монет на поверхность рейкастом")] private bool projectToSurface = true;

    private bool spawned;

    public static CoinDropService I => ServiceLocator.I.GetService<CoinDropService>();

    private void OnEnable()
    {
        // Subscribed here and removed in OnDisable, so a disabled or destroyed service receives no
        // death callbacks.
        Unit.unitDiedAllClients += OnUnitDiedAllClients;
    }

    private void OnDisable()
    {
        Unit.unitDiedAllClients -= OnUnitDiedAllClients;
    }

    private void OnUnitDiedAllClients(Unit unit)
    {
        if (unit == null)
            return;

        UnitDropModule drop = unit.GetComponent<UnitDropModule>();
        // A missing drop module counts as zero, and a value of zero or below spawns nothing and
        // spends nothing.
        int val = drop != null ? drop.PrerolledCoinValue : 0;
        if (val <= 0)
            return;

        // The whole value goes into a single coin here rather than being split the way
        // SpawnLocalCoins splits it.
        SpawnLocalCoin(unit.transform.position, val);

        var nm = Unity.Netcode.NetworkManager.Singleton;
        // Only the server, host included, calls SpendCoins. Without a NetworkManager nothing is
        // spent.
        if (nm != null && nm.IsServer)
        {
            PlayerCoinCounter.I?.SpendCoins(unit.Team, val);
        }
    }

    /// <summary>
    /// Bosses always give 50, and a null unit gives 0. Elites give 50 with a 5% chance and 10
    /// otherwise. Other units upgrade with a 2% chance, and that upgrade becomes 50 with a 5%
    /// chance. Overall that is about 0.1% for 50, 1.9% for 10 and 98% for 1.
    /// </summary>
    public static int ResolveDropValue(Unit unit)
    {
        if (unit == null)
            return 0;

        if (unit.isBoss)
        {
            return BigCoinValue;
        }

        if (unit.isEliteUnit)
        {
            return (Random.value < MediumToBigChance) ? BigCoinValue : MediumCoinValue;
        }

        if (Random.value < SmallToMediumChance)
        {
            return (Random.value < MediumToBigChance) ? BigCoinValue : MediumCoinValue;
        }

        return SmallCoinValue;
    }

    public void SpawnLocalCoins(Vector3 center, int totalValue)
    {
        if (totalValue <= 0 || coinPrefab == null)
            return;

        // totalValue is at least 1 here, so only the upper cap can change it.
        int count = Mathf.Clamp(totalValue, 1, maxCoinsPerDrop);

        // Если монетки не убираются за раз, будем увеличивать номинал монет делением
        if (count < totalValue)
        {
            // Example: totalValue 123 with maxCoinsPerDrop 50 gives count 50, basePerCoin 2 and
            // remainder 23. The first 23 coins are worth 3 and the other 27 are worth 2, which
            // sums to 123.
            int basePerCoin = totalValue / count;
            int remainder = totalValue % count;

            for (int i = 0; i < count; i++)
            {
                int value = basePerCoin + (i < remainder ? 1 : 0);
                SpawnLocalCoin(center, value);
            }
        }
        else
        {
            // When the total fits within the cap, every coin is worth 1.
            for (int i = 0; i < totalValue; i++)
            {
                SpawnLocalCoin(center, 1);
            }
        }
    }

    /// <summary>
    /// Places one coin worth value at a random point within dropRadius of center on the horizontal
    /// plane.
    /// </summary>
    private void SpawnLocalCoin(Vector3 center, int value)
    {
        // Random circle position on XZ plane near dropPoint
        Vector2 circle = Random.insideUnitCircle * dropRadius;
        Vector3 pos = new Vector3(center.x + circle.x, center.y, center.z + circle.y);

        // The ray starts 200 units above the point and runs 1000 units down, so it finds surfaces
        // up to 800 units below center. On a miss the coin keeps center's height.
        if (projectToSurface && Physics.Raycast(
                pos + Vector3.up * 200f, Vector3.down,
                out RaycastHit hit, 1000f, GameObjectSpawner.I.SurfaceLayers))
        {
            pos = hit.point;
        }

        var pool = GameObjectPool.I;
        // Without a pool, or if the pool returns nothing, the call returns without spawning a
        // coin.
        if (pool == null)
            return;

        var go = pool.GetObject(coinPrefab, pos, Quaternion.identity);
        if (go == null)
            return;

        var coin = go.GetComponent<Coin>();
        if (coin != null)
        {
            // Pooled objects without a Coin component are placed but never given a value.
            coin.Activate(value);
        }
    }
}
