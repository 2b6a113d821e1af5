/*
 * Heals on the server by a fraction of maximum health when collected. A player-character collector
 * heals itself. Any other collector passes the heal to its team's hero, and falls back to healing
 * itself when no hero or data manager is found.
 */
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Collectable that restores a configurable percentage of Max HP to the collector.
/// </summary>
public class CollectableItemHP : CollectibleItemBase
{
    [SerializeField]
    [Range(0f, 1f)]
    private float healPercentOfMaxHp = 0.5f;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        spawnFeedback?.Initialization();
        spawnFeedback?.PlayFeedbacks();
    }

    protected override void ApplyCollectReward(Unit collectorUnit)
    {
        if (!IsServer)
        {
            return;
        }

        Unit target = ResolveHealTarget(collectorUnit);
        if (target == null || target.IsDead || target.Damageable == null)
        {
            return;
        }

        // Max health is floored at 1 and the percent is clamped to 0..1; with MaxHealth 200 and
        // the default 0.5 the heal is 100, and a percent of 0 skips the heal.
        float maxHealth = Mathf.Max(1f, target.Damageable.MaxHealth);
        float healAmount = maxHealth * Mathf.Clamp01(healPercentOfMaxHp);
        if (healAmount <= 0f)
        {
            return;
        }

        target.Damageable.RestoreHealth(healAmount);
    }

    private Unit ResolveHealTarget(Unit collectorUnit)
    {
        if (collectorUnit == null)
        {
            return null;
        }

        if (collectorUnit.isPlayerCharacter)
        {
            return collectorUnit;
        }

        PlayerGameDataManager gameDataManager = PlayerGameDataManager.I;
        if (gameDataManager == null)
        {
            return collectorUnit;
        }

        Unit teamHero = gameDataManager.GetTeamHeroUnit(collectorUnit.Team);
        return teamHero != null ? teamHero : collectorUnit;
    }
}
