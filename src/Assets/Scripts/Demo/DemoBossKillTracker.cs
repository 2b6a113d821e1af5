using System;
using UnityEngine;

public class DemoBossKillTracker : MonoBehaviour, IService
{
    private const string PrefsKey = "Demo_BossKillCount";

    [SerializeField] private DemoConfig _demoConfig;

    public static DemoBossKillTracker I => ServiceLocator.I.GetService<DemoBossKillTracker>();

    /// <summary>Boss kills recorded so far, persisted in PlayerPrefs.</summary>
    public int BossKillCount { get; private set; }

    /// <summary>Target kill count read from DemoConfig. 0 if no DemoConfig assigned.</summary>
    public int BossKillGoal => _demoConfig != null ? _demoConfig.bossKillGoal : 0;

    /// <summary>(currentCount, goal) fired on every boss kill or manual reset.</summary>
    public event Action<int, int> OnCountChanged;


    private void Awake()
    {
        // Read in Awake so the count carries over from earlier sessions.
        BossKillCount = PlayerPrefs.GetInt(PrefsKey, 0);
    }

    private void OnEnable()
    {
        // Subscribing in OnEnable and unsubscribing in OnDisable stops a disabled or destroyed
        // tracker from counting or staying referenced by the static event.
        QuestEventBus.OnMobKilled += HandleMobKilled;
    }

    private void OnDisable()
    {
        QuestEventBus.OnMobKilled -= HandleMobKilled;
    }


    private void HandleMobKilled(MobKilledArgs args)
    {
        // Kills count only when a DemoConfig is assigned and demo mode is on.
        if (_demoConfig == null || !_demoConfig.isDemoMode)
            return;

        if (!args.IsBoss)
            return;

        BossKillCount++;
        PlayerPrefs.SetInt(PrefsKey, BossKillCount);
        // Saved on every kill so the count survives a crash.
        PlayerPrefs.Save();

        OnCountChanged?.Invoke(BossKillCount, BossKillGoal);
    }

    /// <summary>Resets the kill counter to zero and saves to PlayerPrefs.</summary>
    public void ResetCount()
    {
        BossKillCount = 0;
        PlayerPrefs.SetInt(PrefsKey, 0);
        PlayerPrefs.Save();
        OnCountChanged?.Invoke(BossKillCount, BossKillGoal);
    }

    [ContextMenu("QA / Reset Demo Progress")]
    public void ResetAll()
    {
        // OnCountChanged is not raised here; listeners keep the old count until the next kill or
        // ResetCount.
        PlayerPrefs.DeleteKey(PrefsKey);
        PlayerPrefs.DeleteKey("Demo_ChestOpened");
        PlayerPrefs.Save();

        BossKillCount = 0;
        // If nothing loads from this Resources path, the lock step is skipped.
        Resources.Load<FactionsAsset>("Data/FactionsAsset")?.LockDemoFaction();

        Debug.Log("[DemoBossKillTracker] Demo progress reset.");
    }
}
