/*
 * Grants a configured buff through BuffService when collected, on the server only. The buff goes
 * to the hero of the collector's team when one is found. Otherwise only a collector that is itself
 * a player character receives it, and any other collector gets nothing.
 */
using Unity.Netcode;
using UnityEngine;

public class CollectableItemBuff : CollectibleItemBase
{
    [SerializeField]
    public BuffDefinition buffDefinition;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        spawnFeedback?.Initialization();
        spawnFeedback?.PlayFeedbacks();
    }

    protected override void ApplyCollectReward(Unit collectorUnit)
    {
        if (!IsServer || buffDefinition == null)
        {
            return;
        }

        Unit target = ResolveBuffTarget(collectorUnit);

        if (target == null || target.IsDead)
        {
            return;
        }

        BuffService buffService = BuffService.I;
        if (buffService == null)
        {
            return;
        }

        buffService.ApplyBuff(target, buffDefinition, this);
    }

    private Unit ResolveBuffTarget(Unit collectorUnit)
    {
        if (collectorUnit == null)
        {
            return null;
        }

        PlayerGameDataManager gameDataManager = PlayerGameDataManager.I;
        if (gameDataManager == null)
        {
            // Without the data manager there is no team hero lookup, so only a player-character
            // collector qualifies.
            return collectorUnit.isPlayerCharacter ? collectorUnit : null;
        }

        Unit teamHero = gameDataManager.GetTeamHeroUnit(collectorUnit.Team);
        if (teamHero != null)
        {
            return teamHero;
        }

        return collectorUnit.isPlayerCharacter ? collectorUnit : null;
    }
}
