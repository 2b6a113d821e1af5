/*
 * Makes a chest object interactable so that it opens against the ChestXPService singleton. It
 * subscribes to the service's XP, level and availability events, and polls each frame until the
 * service exists. Opening takes the current level, consumes an attempt, rolls rewards from that
 * level's pool after removing item rewards that have nothing left to unlock, and grants them at
 * once. The reward screen appears after a delay. The chest's own feedbacks and UnityEvents mirror
 * the service's state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using MoreMountains.Feedbacks;

[DisallowMultipleComponent]
[RequireComponent(typeof(Collider))]
public class XpChest : MonoBehaviour, IChestInteractable
{
    [Header("Feedbacks")]
    [SerializeField] private MMF_Player feedbackOpen;
    [SerializeField] private MMF_Player feedbackLevelUp;

    [Header("Visuals")]
    [SerializeField] private MMF_Player visualAvailable;

    [Header("Settings")]
    [SerializeField] private float openUIDelay;

    [Header("Data")]
    [SerializeField] private ContentUnlockRegistry _contentRegistry;

    [Header("Events")]
    [SerializeField] private UnityEvent onBecameAvailable;
    [SerializeField] private UnityEvent onBecameLocked;
    [SerializeField] private UnityEvent<int> onLevelChanged;
    [SerializeField] private UnityEvent<int, int> onXPChanged;

    /// <summary>
    /// The service instance whose events are hooked. Unbinding uses this stored instance even if
    /// ChestXPService.I has changed since.
    /// </summary>
    private ChestXPService _subscribedService;
    private Coroutine _waitForServiceCoroutine;

    public static event Action<ChestRewardResult[]> OnOpened;

    public PlayerInteract playerInteract { get; set; }
    public PlayerTeam team => PlayerTeam.Neutral;
    public Unit ownerUnit => null;
    public bool isEnabled => true;
    public Transform Transform => transform;
    public int cost => 0;
    public HouseType housePrefabType { get; set; }
    public string interactionResult { get; set; } = "Open"; // For interaction prompt

    /// <summary>
    /// Reads the singleton on every access, so it can be null before the service exists.
    /// </summary>
    private ChestXPService _service => ChestXPService.I;

    private void Awake()
    {
        Collider col = GetComponent<Collider>();
        // Forced to be a trigger so the chest is detected without blocking movement.
        if (col != null) col.isTrigger = true;
    }

    private void OnEnable()
    {
        // If the service is missing or not yet readable, polling starts and retries every frame.
        if (!TryBindService())
        {
            _waitForServiceCoroutine = StartCoroutine(WaitForServiceAndBind());
        }
    }

    private void OnDisable()
    {
        if (_waitForServiceCoroutine != null)
        {
            StopCoroutine(_waitForServiceCoroutine);
            _waitForServiceCoroutine = null;
        }

        // Unsubscribing on disable means a disabled chest receives no service events. OnEnable
        // binds again.
        UnbindService();
    }

    private bool TryBindService()
    {
        ChestXPService service = _service;
        if (service == null)
            return false;

        // Subscribing only when the instance differs prevents double handlers when binding is
        // retried. A new instance first drops the old subscriptions.
        if (_subscribedService != service)
        {
            UnbindService();
            _subscribedService = service;
            _subscribedService.OnXPChanged += HandleXPChanged;
            _subscribedService.OnLevelUp += HandleLevelUp;
            _subscribedService.OnAvailabilityChanged += HandleAvailabilityChanged;
        }

        // Events can stay subscribed while this returns false, so the poll retries until
        // availability can be read.
        if (!TryReadServiceAvailability(service, out bool isAvailable))
            return false;

        ApplyAvailabilityVisuals(isAvailable);
        return true;
    }

    private static bool TryReadServiceAvailability(ChestXPService service, out bool isAvailable)
    {
        // A NullReferenceException from the IsAvailable getter is treated as "not ready yet"
        // rather than as unavailable.
        try
        {
            isAvailable = service.IsAvailable;
            return true;
        }
        catch (NullReferenceException)
        {
            isAvailable = false;
            return false;
        }
    }

    private IEnumerator WaitForServiceAndBind()
    {
        // Stops once binding succeeds or the component is no longer active and enabled.
        while (isActiveAndEnabled)
        {
            if (TryBindService())
            {
                _waitForServiceCoroutine = null;
                yield break;
            }

            yield return null;
        }

        _waitForServiceCoroutine = null;
    }

    private void UnbindService()
    {
        if (_subscribedService == null)
            return;

        _subscribedService.OnXPChanged -= HandleXPChanged;
        _subscribedService.OnLevelUp -= HandleLevelUp;
        _subscribedService.OnAvailabilityChanged -= HandleAvailabilityChanged;
        _subscribedService = null;
    }

    public void ShowPanel(bool show)
    {
        // Hiding does nothing. Showing pushes the current state to the visuals and events.
        if (show)
            RefreshState();
    }

    public void SecondaryInteract()
    {
        // Try purchase
        _service?.TryBuyXP();
    }

    public void Interact(PlayerInteract interactor)
    {
        TryOpen();
    }

    /// <summary>
    /// The level is read before TryConsumeAttempt, so rewards come from the pool of the level at
    /// which the chest was opened, whatever consuming does to Level. Rewards are granted
    /// immediately, and only the UI waits for the delay.
    /// </summary>
    public void TryOpen()
    {
        if (_service == null) return;
        if (!_service.IsAvailable) return;
        int levelSnapshot = _service.Level;
        if (!_service.TryConsumeAttempt()) return;

        var results = RollRewards(levelSnapshot);
        GrantRewards(results);

        feedbackOpen?.PlayFeedbacks();
        QuestEventBus.RaiseXpChestOpened();
        StartCoroutine(ShowUIAfterDelay(results));
    }

    private IEnumerator ShowUIAfterDelay(ChestRewardResult[] results)
    {
        if (openUIDelay > 0f)
            yield return new WaitForSeconds(openUIDelay);

        // After the screen shows, both feedbacks are reset to their initial values. Availability
        // is then applied again, so the available loop restarts only if the service still reports
        // availability; a missing service counts as unavailable.
        UIManager.I.ShowChestRewardsScreen(results);

        feedbackOpen?.StopFeedbacks();
        feedbackOpen?.RestoreInitialValues();

        visualAvailable?.StopFeedbacks();
        visualAvailable?.RestoreInitialValues();
        ApplyAvailabilityVisuals(_service?.IsAvailable ?? false);
    }

    private void HandleXPChanged(int current, int required)
    {
        onXPChanged.Invoke(current, required);
    }

    private void HandleLevelUp(int newLevel)
    {
        feedbackLevelUp?.PlayFeedbacks();
        onLevelChanged.Invoke(newLevel);
    }

    private void HandleAvailabilityChanged(bool isAvailable)
    {
        ApplyAvailabilityVisuals(isAvailable);

        if (isAvailable)
            onBecameAvailable.Invoke();
        else
            onBecameLocked.Invoke();
    }

    private void RefreshState()
    {
        // Needs ChestXPService.I to exist, since the service is read without a null check.
        ApplyAvailabilityVisuals(_service.IsAvailable);
        onXPChanged.Invoke(_service.XpCurrentInLevel, _service.XpRequiredForNextLevel);
        onLevelChanged.Invoke(_service.Level);
    }

    private void ApplyAvailabilityVisuals(bool isAvailable)
    {
        if (visualAvailable == null)
            return;

        if (isAvailable)
            visualAvailable.PlayFeedbacks();
        else
            visualAvailable.StopFeedbacks();
    }

    /// <summary>
    /// Weighted results come first, then chance results. A missing pool gives an empty array.
    /// </summary>
    private ChestRewardResult[] RollRewards(int level)
    {
        var registry = _service.PoolRegistry;
        var pool = registry?.GetPoolForLevel(level);
        if (pool == null) return Array.Empty<ChestRewardResult>();

        List<ChestRewardResult> results = new List<ChestRewardResult>();
        ChestRewardEntry[] chanceEntries = FilterUnlockedEntries(pool.chanceEntries, _contentRegistry);
        ChestRewardEntry[] weightedEntries = FilterUnlockedEntries(pool.weightedEntries, _contentRegistry);

        if (weightedEntries != null && weightedEntries.Length != 0 && pool.weightedRolls > 0)
        {
            float totalWeight = 0f;
            // Each weighted roll picks one entry in proportion to its weight. With weights 1 and 3
            // (total 4), a roll of 2.5 passes the first entry (accum 1) and selects the second
            // (accum 4).
            foreach (var e in weightedEntries) totalWeight += e.weight;
            for (int i = 0; i < pool.weightedRolls; i++)
            {
                float roll = UnityEngine.Random.Range(0f, totalWeight), accum = 0f;
                foreach (var e in weightedEntries)
                {
                    accum += e.weight;
                    if (roll <= accum)
                    {
                        // The integer Range excludes its maximum, so the +1 makes amountMax
                        // reachable: a min of 2 and max of 5 gives 2 to 5.
                        int amt = UnityEngine.Random.Range(e.amountMin, e.amountMax + 1);
                        results.Add(new ChestRewardResult(e.type, e.contentId, amt));
                        break;
                    }
                }
            }
        }

        if (chanceEntries != null && chanceEntries.Length != 0 && pool.chanceRolls > 0)
        {
            // Every chance roll tests each entry on its own, so one entry can be added several
            // times. Two rolls at a chance of 0.25 give 0.5 hits on average.
            for (int i = 0; i < pool.chanceRolls; i++)
                foreach (var e in chanceEntries)
                {
                    if (UnityEngine.Random.value <= e.chance)
                    {
                        int amt = UnityEngine.Random.Range(e.amountMin, e.amountMax + 1);
                        results.Add(new ChestRewardResult(e.type, e.contentId, amt));
                    }
                }
        }

        return results.ToArray();
    }

    /// <summary>
    /// Null or empty input is returned as is. Non-item rewards, and item rewards without a
    /// contentId, always pass.
    /// </summary>
    private static ChestRewardEntry[] FilterUnlockedEntries(ChestRewardEntry[] entries, ContentUnlockRegistry registry)
    {
        if (entries == null || entries.Length == 0)
            return entries;

        var shardService = ShardService.I;
        List<ChestRewardEntry> filtered = new List<ChestRewardEntry>(entries.Length);
        foreach (var entry in entries)
        {
            bool isItemReward = (entry.type == ChestRewardType.ContentShard || entry.type == ChestRewardType.WholeItem)
                                && !string.IsNullOrEmpty(entry.contentId);

            if (!isItemReward)
            {
                filtered.Add(entry);
                continue;
            }

            // An item reward whose contentId has no unlock condition in the registry is dropped.
            if (!registry.TryGetCondition(entry.contentId, out ShardUnlockCondition condition))
            {
                continue;
            }

            // Entries are kept only while the shard service reports a non-zero number of shards
            // remaining for their condition.
            int remaining = shardService.GetShardsRemaining(condition);
            if (remaining != 0)
                filtered.Add(entry);
        }

        return filtered.ToArray();
    }

    /// <summary>
    /// Content shards and whole items without a contentId are logged and skipped. Any reward type
    /// not in the switch is ignored.
    /// </summary>
    private void GrantRewards(ChestRewardResult[] results)
    {
        foreach (var result in results)
        {
            switch (result.Type)
            {
                case ChestRewardType.UniversalShard:
                    ShardService.I.GrantUniversalShards(result.Amount);
                    break;
                case ChestRewardType.ContentShard:
                    if (!string.IsNullOrEmpty(result.ContentId))
                    {
                        ShardService.I.GrantContentShards(result.ContentId, result.Amount);
                    }
                    else Debug.LogWarning("[XpChest] ContentShard: contentId не задан в пуле.");
                    break;
                case ChestRewardType.WholeItem:
                    if (!string.IsNullOrEmpty(result.ContentId))
                    {
                        ShardService.I.GrantAccess(result.ContentId);
                    }
                    else Debug.LogWarning("[XpChest] WholeItem: contentId не задан в пуле.");
                    break;
                case ChestRewardType.Currency:
                    MetaCurrencyService.I.Grant(result.Amount);
                    break;
            }
        }
    }
}

/// <summary>
/// Immutable result of one roll: reward type, content id (which may be empty for non-item rewards)
/// and amount. Arrays of these are granted and then passed to the reward screen.
/// </summary>
public readonly struct ChestRewardResult
{
    public readonly ChestRewardType Type;
    public readonly string ContentId;
    public readonly int Amount;

    public ChestRewardResult(ChestRewardType type, string contentId, int amount)
    {
        Type = type;
        ContentId = contentId;
        Amount = amount;
    }
}
