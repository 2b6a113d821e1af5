/*
 * Turns quest events into chest XP. Boss kills and map clears are looked up in the configured
 * ChestConfig, and any positive amount is passed to ChestXPService.GrantXP.
 */
using UnityEngine;

public class ChestXPGrantService : MonoBehaviour, IService
{
    public static ChestXPGrantService I => ServiceLocator.I.GetService<ChestXPGrantService>();

    [SerializeField] private ChestConfig _config;

    private void OnEnable()
    {
        // Subscribed only while enabled, so a disabled service grants nothing.
        QuestEventBus.OnMobKilled += HandleMobKilled;
        QuestEventBus.OnMapCleared += HandleMapCleared;
    }

    private void OnDisable()
    {
        QuestEventBus.OnMobKilled -= HandleMobKilled;
        QuestEventBus.OnMapCleared -= HandleMapCleared;
    }

    private void HandleMobKilled(MobKilledArgs args)
    {
        // Non-boss kills are ignored. Without a config, both handlers do nothing.
        if (!args.IsBoss || _config == null) return;
        int amount = _config.GetBossXp(args.VictimName);
        // A configured amount of 0 skips the grant call entirely.
        if (amount > 0)
        {
            ChestXPService.I.GrantXP(amount);
        }
    }

    private void HandleMapCleared(MapClearedArgs args)
    {
        if (_config == null) return;
        int amount = _config.GetMapXp(args.MapId);
        if (amount > 0)
        {
            ChestXPService.I.GrantXP(amount);
        }
    }
}
