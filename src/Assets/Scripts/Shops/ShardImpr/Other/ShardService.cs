/*
 * Routes reads and writes to the two local repositories. Each grant method and dev tool writes to
 * a repository and then raises OnShardsChanged. Unlocking runs CheckCanUnlock, then spends shards
 * through ConsumeForUnlock, then sets the unlock flag. The checks run in a fixed order: already
 * unlocked, then access, then affordability. The first rule that fails is the result reported.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Meta progression of unlockable content: universal and per-content shards (LocalShardRepository) and the
/// unlock and access flags (LocalUnlockRepository). Content with a prerequisite needs access before shards can open it.
/// </summary>
public class ShardService : MonoBehaviour, IService
{
    public static ShardService I => ServiceLocator.I.GetService<ShardService>();

    public event Action OnShardsChanged;
    public event Action<string> OnContentUnlocked;

    /// <summary>
    /// Both repositories are read through their static instance on each use instead of being
    /// cached.
    /// </summary>
    private static LocalShardRepository Shards => LocalShardRepository.I;
    private static LocalUnlockRepository Unlocks => LocalUnlockRepository.I;

    public int GetUniversalShards() => Shards.GetUniversalShardCount();

    public bool IsUnlocked(string contentId) => Unlocks.IsUnlocked(contentId);

    public bool IsContentAccessible(ShardUnlockCondition condition)
        => !condition.RequiresPrerequisite || Unlocks.IsAccessible(condition.contentId);

    /// <summary>Content shards still missing to open the content (0 once it is open or free).</summary>
    public int GetShardsRemaining(ShardUnlockCondition condition)
    {
        // Content that costs zero reports nothing remaining even before it is unlocked. Example:
        // requiredShards 10 with 4 owned gives 6; with 12 owned it gives max(0, -2) = 0.
        if (condition.requiredShards == 0 || IsUnlocked(condition.contentId)) return 0;
        return Mathf.Max(0, condition.requiredShards - Shards.GetContentShardCount(condition.contentId));
    }

    public void GrantUniversalShards(int amount)
    {
        Shards.AddUniversalShards(amount);
        OnShardsChanged?.Invoke();
    }

    /// <summary>Adds shards of one content, without going over total.</summary>
    public void GrantContentShards(string contentId, int amount, int total = int.MaxValue)
    {
        int current = Shards.GetContentShardCount(contentId);
        // Caps the grant at the room left below total. With total 10, current 7 and amount 5,
        // min(5, 3) = 3 shards are added. When current is at or above total, or amount is not
        // positive, the call returns without raising the event.
        int added = Mathf.Min(amount, Mathf.Max(0, total - current));
        if (added <= 0) return;

        Shards.AddContentShards(contentId, added);
        OnShardsChanged?.Invoke();
    }

    public void GrantAccess(string contentId)
    {
        Unlocks.GrantAccess(contentId);
        OnShardsChanged?.Invoke();
    }

    public UnlockResult CheckCanUnlock(ShardUnlockCondition condition)
    {
        if (IsUnlocked(condition.contentId)) return UnlockResult.AlreadyUnlocked;
        if (!IsContentAccessible(condition)) return UnlockResult.ContentLocked;
        if (!condition.CanAfford(Shards)) return UnlockResult.NotEnoughShards;
        return UnlockResult.Success;
    }

    /// <summary>Opens the content, paying its own shards first and universal shards for the rest.</summary>
    public void RequestUnlock(ShardUnlockCondition condition, Action<UnlockResult> onComplete)
    {
        UnlockResult result = CheckCanUnlock(condition);
        // Free content skips spending. If the spend fails after the check passed, the result
        // becomes NotEnoughShards and nothing is unlocked.
        if (result == UnlockResult.Success
            && condition.requiredShards > 0
            && !Shards.ConsumeForUnlock(condition.contentId, condition.requiredShards))
        {
            result = UnlockResult.NotEnoughShards;
        }

        if (result == UnlockResult.Success)
        {
            Unlocks.Unlock(condition.contentId);
            OnShardsChanged?.Invoke();
            OnContentUnlocked?.Invoke(condition.contentId);
        }

        // The callback runs for every outcome, failures included, and after the events have fired.
        onComplete?.Invoke(result);
    }

    #region Dev tools

    public void DevRevokeUnlock(string contentId)
    {
        Unlocks.DevRevoke(contentId);
        OnShardsChanged?.Invoke();
    }

    public void DevRevokeAccess(string contentId)
    {
        Unlocks.DevRevokeAccess(contentId);
        OnShardsChanged?.Invoke();
    }

    public void DevRemoveContentShards(string contentId, int amount)
    {
        Shards.DevRemoveContentShards(contentId, amount);
        OnShardsChanged?.Invoke();
    }

    public void DevUnlockAllContent()
    {
        var ids = new List<string>();
        // Entries without a Condition are skipped, and the ids are gathered so the repository
        // unlocks them in one call.
        foreach (ContentEntry entry in Database.I.ContentRegistry.GetAllEntries())
        {
            if (entry.Condition != null)
                ids.Add(entry.Condition.contentId);
        }

        Unlocks.DevUnlockAll(ids);
        OnShardsChanged?.Invoke();
    }

    public void DevResetMetaProgression()
    {
        // Clears shards and unlock flags together and raises a single event for both.
        Shards.DevResetAll();
        Unlocks.DevResetAll();
        OnShardsChanged?.Invoke();
    }

    #endregion
}
