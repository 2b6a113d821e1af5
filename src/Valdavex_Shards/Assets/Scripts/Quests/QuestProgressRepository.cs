/*
 * Keeps quest progress, completion flags and reward flags in static tables, split into a
 * persistent store and a run store. Both stores are written together into one encrypted JSON file,
 * quests.dat. Data loads lazily on first access, and each call that changes state rewrites the
 * whole file at once. QuestDefinition.persistProgress selects the progress and completion tables a
 * quest uses, while reward flags always go to the persistent set. ResetAllSession trims run
 * progress at session start, and a run-store record survives it when the quest is completed or
 * rewarded.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Storage for quest progress, completion and reward state, saved to an encrypted file.
/// • persistProgress == true  → persistent store, survives restart.
/// • persistProgress == false → run store, cleared on session start via ResetAllSession().
/// </summary>
public static class QuestProgressRepository
{
    // -------------------------------------------------------------------------
    // Persistent store (survives app restart)
    // -------------------------------------------------------------------------
    private static Dictionary<string, int> _persistProgress = new Dictionary<string, int>(System.StringComparer.Ordinal);
    /// <summary>
    /// Ids whose rewards were given, used for run quests as well as persistent ones.
    /// </summary>
    private static HashSet<string>         _persistRewarded  = new HashSet<string>(System.StringComparer.Ordinal);
    private static HashSet<string>         _persistCompleted = new HashSet<string>(System.StringComparer.Ordinal);
    /// <summary>
    /// Set before Load runs, so a load that throws is not attempted again until the statics are
    /// reset.
    /// </summary>
    private static bool _loaded = false;

    // -------------------------------------------------------------------------
    // Session store (cleared on each game session start)
    // -------------------------------------------------------------------------
    private static Dictionary<string, int> _runProgress  = new Dictionary<string, int>(System.StringComparer.Ordinal);
    private static HashSet<string>         _runCompleted = new HashSet<string>(System.StringComparer.Ordinal);

    // -------------------------------------------------------------------------
    // Serializable save envelope
    // -------------------------------------------------------------------------
    [System.Serializable]
    private class SaveData
    {
        /// <summary>
        /// Progress is written out as a list of key/value entries because JsonUtility does not
        /// serialize dictionaries.
        /// </summary>
        public List<ProgressEntry> progressEntries = new List<ProgressEntry>();
        public List<string>        rewardedIds     = new List<string>();
        public List<string>        completedIds    = new List<string>();
        // Session data
        public List<ProgressEntry> runProgressEntries = new List<ProgressEntry>();
        public List<string>        runCompletedIds    = new List<string>();
    }

    [System.Serializable]
    private struct ProgressEntry
    {
        public string key;
        public int    value;
    }

    // -------------------------------------------------------------------------
    // Load / Save
    // -------------------------------------------------------------------------
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Runs at subsystem registration, before any scene loads. When domain reload is disabled,
        // this makes the tables and the _loaded flag from an earlier play session start fresh.
        _persistProgress = new Dictionary<string, int>(System.StringComparer.Ordinal);
        _persistRewarded  = new HashSet<string>(System.StringComparer.Ordinal);
        _persistCompleted = new HashSet<string>(System.StringComparer.Ordinal);
        _loaded = false;
        _runProgress  = new Dictionary<string, int>(System.StringComparer.Ordinal);
        _runCompleted = new HashSet<string>(System.StringComparer.Ordinal);
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        Load();
    }

    private static string FilePath => Path.Combine(Application.persistentDataPath, "quests.dat");

    private static void Load()
    {
        if (!File.Exists(FilePath)) return;

        // A null or empty decrypt result is treated as a damaged file: a warning is logged and the
        // in-memory tables stay as they are.
        string json = ShardStorageEncryption.Decrypt(File.ReadAllBytes(FilePath));
        if (string.IsNullOrEmpty(json))
        {
            Debug.LogWarning("[QuestProgressRepository] Файл сохранения повреждён — прогресс квестов сброшен.");
            return;
        }
        SaveData data = JsonUtility.FromJson<SaveData>(json);
        if (data == null) return;

        // Each table is replaced, not merged. Entries with empty keys are dropped, and a repeated
        // key keeps its last value.
        _persistProgress = new Dictionary<string, int>(System.StringComparer.Ordinal);
        if (data.progressEntries != null)
            foreach (var e in data.progressEntries)
                if (!string.IsNullOrEmpty(e.key)) _persistProgress[e.key] = e.value;

        // A missing list in the JSON gives an empty set rather than null.
        _persistRewarded  = data.rewardedIds  != null ? new HashSet<string>(data.rewardedIds,  System.StringComparer.Ordinal) : new HashSet<string>(System.StringComparer.Ordinal);
        _persistCompleted = data.completedIds != null ? new HashSet<string>(data.completedIds, System.StringComparer.Ordinal) : new HashSet<string>(System.StringComparer.Ordinal);

        // Session data
        _runProgress = new Dictionary<string, int>(System.StringComparer.Ordinal);
        if (data.runProgressEntries != null)
            foreach (var e in data.runProgressEntries)
                if (!string.IsNullOrEmpty(e.key)) _runProgress[e.key] = e.value;

        _runCompleted = data.runCompletedIds != null ? new HashSet<string>(data.runCompletedIds, System.StringComparer.Ordinal) : new HashSet<string>(System.StringComparer.Ordinal);
    }

    private static void Save()
    {
        // Loading first means the written file keeps stored state not yet read, instead of holding
        // only what was set in memory this session.
        EnsureLoaded();
        SaveData data = new SaveData();

        // Persistent data
        foreach (var kvp in _persistProgress)
            data.progressEntries.Add(new ProgressEntry { key = kvp.Key, value = kvp.Value });
        data.rewardedIds.AddRange(_persistRewarded);
        data.completedIds.AddRange(_persistCompleted);

        // Session data
        foreach (var kvp in _runProgress)
            data.runProgressEntries.Add(new ProgressEntry { key = kvp.Key, value = kvp.Value });
        data.runCompletedIds.AddRange(_runCompleted);

        // The full state is rewritten on every save, so each mutating call costs one serialize,
        // encrypt and file write.
        byte[] json = ShardStorageEncryption.Encrypt(JsonUtility.ToJson(data));
        File.WriteAllBytes(FilePath, json);
    }

    // -------------------------------------------------------------------------
    // Public API
    // -------------------------------------------------------------------------
    public static int GetProgress(QuestDefinition quest)
    {
        EnsureLoaded();
        if (quest.persistProgress)
        {
            // TryGetValue leaves v at 0 for an unknown id, so a quest with no record reads as zero
            // progress.
            _persistProgress.TryGetValue(quest.questId, out int v);
            return v;
        }
        _runProgress.TryGetValue(quest.questId, out int r);
        return r;
    }

    /// <summary>Current progress of a quest by its id; <paramref name="persist"/> selects the store.</summary>
    public static int GetProgressById(string questId, bool persist)
    {
        EnsureLoaded();
        if (persist)
        {
            _persistProgress.TryGetValue(questId, out int v);
            return v;
        }
        _runProgress.TryGetValue(questId, out int r);
        return r;
    }

    /// <summary>Sets progress to the maximum of current and new value (event-driven path).</summary>
    public static void SetProgress(QuestDefinition quest, int value)
    {
        int current = GetProgress(quest);
        // Progress can only rise and is not capped here: current 40 with value 30 stays 40, while
        // value 70 stores 70 even when that is above the required amount.
        int final   = Mathf.Max(current, value);

        if (quest.persistProgress)
        {
            _persistProgress[quest.questId] = final;
            Save();
        }
        else
        {
            _runProgress[quest.questId] = final;
            Save();
        }
    }

    /// <summary>
    /// Adds <paramref name="delta"/> to the current progress (cumulative path).
    /// The result is capped at the quest's required progress so the stored value
    /// never exceeds the completion threshold.
    /// </summary>
    public static void AddProgress(QuestDefinition quest, int delta)
    {
        // Zero or negative deltas return before any load or save.
        if (delta <= 0) return;

        int current  = GetProgress(quest);
        // Without a condition there is no cap.
        int required = quest.condition != null ? quest.condition.RequiredProgress : int.MaxValue;
        // Example: current 3, delta 4 and required 5 store 5.
        int final    = Mathf.Min(current + delta, required);

        if (quest.persistProgress)
        {
            _persistProgress[quest.questId] = final;
            Save();
        }
        else
        {
            _runProgress[quest.questId] = final;
            Save();
        }
    }

    public static bool IsCompleted(QuestDefinition quest)
    {
        if (quest.condition == null) return false;
        // Completion here is derived from progress alone, apart from the flags set by
        // MarkCompleted. A quest without a condition never counts as complete.
        return GetProgress(quest) >= quest.condition.RequiredProgress;
    }

    public static bool IsCompletedById(string questId)
    {
        EnsureLoaded();
        // Checks the flags set by MarkCompleted in both stores, not the progress values.
        return _persistCompleted.Contains(questId) || _runCompleted.Contains(questId);
    }

    public static void MarkCompleted(QuestDefinition quest)
    {
        // The flag goes into the table chosen by persistProgress, the same split that progress
        // uses.
        if (quest.persistProgress)
        {
            EnsureLoaded();
            _persistCompleted.Add(quest.questId);
            Save();
        }
        else
        {
            EnsureLoaded();
            _runCompleted.Add(quest.questId);
            Save();
        }
    }

    public static bool IsRewarded(QuestDefinition quest)
    {
        EnsureLoaded();
        // Reward flags are kept only in the persistent set, whatever persistProgress says, so they
        // are not touched by ResetAllSession.
        return _persistRewarded.Contains(quest.questId);
    }
    public static bool IsRewardedById(string questId)
    {
        EnsureLoaded();
        return _persistRewarded.Contains(questId);
    }

    public static void MarkRewarded(QuestDefinition quest)
    {
        EnsureLoaded();
        // Adding an id that is already present changes nothing but still rewrites the file.
        _persistRewarded.Add(quest.questId);
        Save();
    }

    // -------------------------------------------------------------------------
    // Session management
    // -------------------------------------------------------------------------

    /// <summary>
    /// Called at the start of a new game session.
    /// Wipes progress for all non-persistent quests that are neither completed nor rewarded.
    /// </summary>
    public static void ResetAllSession()
    {
        EnsureLoaded();

        // Keys are gathered first because a Dictionary cannot be modified while it is being
        // enumerated.
        var keysToRemove = new System.Collections.Generic.List<string>();
        foreach (var kvp in _runProgress)
        {
            // Run progress is kept for quests that are completed or rewarded. For example, ids A
            // (in progress), B (completed) and C (rewarded) leave only B and C. _runCompleted
            // itself is not cleared.
            if (!_runCompleted.Contains(kvp.Key) && !_persistRewarded.Contains(kvp.Key))
                keysToRemove.Add(kvp.Key);
        }

        foreach (var key in keysToRemove)
            _runProgress.Remove(key);

        Save();
    }

    /// <summary>
    /// DEV ONLY: Clears all persistent and session progress, completion and reward state.
    /// </summary>
    public static void DevResetAll()
    {
        EnsureLoaded();
        // Clears every table in both stores and writes the empty state to the file.
        _persistProgress.Clear();
        _persistRewarded.Clear();
        _persistCompleted.Clear();
        
        _runProgress.Clear();
        _runCompleted.Clear();
        
        Save();
    }

    /// <summary>Wipes progress/rewarded/completed state for a single quest.</summary>
    public static void ResetQuest(QuestDefinition quest)
    {
        // Progress and completion are removed from the store chosen by persistProgress.
        if (quest.persistProgress)
        {
            EnsureLoaded();
            _persistProgress.Remove(quest.questId);
            _persistRewarded.Remove(quest.questId);
            _persistCompleted.Remove(quest.questId);
            Save();
        }
        else
        {
            EnsureLoaded();
            _runProgress.Remove(quest.questId);
            _runCompleted.Remove(quest.questId);
            // The reward flag is removed from the persistent set in this branch too, because
            // reward flags live only there.
            _persistRewarded.Remove(quest.questId);
            Save();
        }
    }
}
