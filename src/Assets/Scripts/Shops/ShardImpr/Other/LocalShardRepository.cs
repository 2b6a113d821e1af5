/*
 * Keeps shard counts in one string-keyed dictionary and stores it as an encrypted JSON list of key
 * and amount entries. The universal pool uses a fixed key, and each content id uses a prefixed
 * key. Awake loads the file. Each mutating method changes counts through Add, which clamps at
 * zero, then saves the whole dictionary. ConsumeForUnlock spends content shards first and covers
 * the shortfall from the universal pool. If the pool is too small, it fails without changing
 * anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class LocalShardRepository : MonoBehaviour, IShardRepository, IService
{
    public static LocalShardRepository I => ServiceLocator.I.GetService<LocalShardRepository>();

    /// <summary>
    /// Keys compare ordinally and case-sensitively, so content ids differing only in case keep
    /// separate counts.
    /// </summary>
    private Dictionary<string, int> _shards = new Dictionary<string, int>(StringComparer.Ordinal);
    private static string FilePath => Path.Combine(Application.persistentDataPath, "shards.dat");
    private const string UniversalKey = "universal";

    #region Lifecycle

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() { }

    private void Awake()
    {
        Load();
    }

    #endregion

    #region Public API (IShardRepository)

    public int GetUniversalShardCount()
        => Get(UniversalKey);

    public int GetContentShardCount(string contentId)
        => Get(ContentKey(contentId));

    public void AddUniversalShards(int amount)
    {
        // Non-positive universal amounts are ignored. AddContentShards has no such check, so a
        // negative amount there lowers the count, floored at zero.
        if (amount <= 0) return;
        Add(UniversalKey, amount);
        Save();
    }

    public void AddContentShards(string contentId, int amount)
    {
        Add(ContentKey(contentId), amount);
        Save();
    }

    /// <summary>
    /// Example: 10 required, with 4 content and 7 universal shards, takes 4 from content and 6 from
    /// universal, leaving 0 and 1. With only 5 universal it returns false and nothing changes.
    /// </summary>
    public bool ConsumeForUnlock(string contentId, int requiredShards)
    {
        int contentCount = GetContentShardCount(contentId);
        int universalCount = GetUniversalShardCount();

        int fromContent = Mathf.Min(contentCount, requiredShards);
        int fromUniversal = requiredShards - fromContent;

        if (fromUniversal > universalCount) return false;

        // Runs even when fromContent is 0, which stores a zero entry under the content key.
        Add(ContentKey(contentId), -fromContent);
        if (fromUniversal > 0)
            Add(UniversalKey, -fromUniversal);

        Save();
        return true;
    }

    #endregion

    #region Dev tools

    public void DevRemoveContentShards(string contentId, int amount)
    {
        Add(ContentKey(contentId), -amount);
        Save();
    }

    public void DevResetAll()
    {
        _shards.Clear();
        Save();
    }

    #endregion

    #region File I/O

    public void Save()
    {
        var data = new SaveData();
        // Each pair becomes one list entry because JsonUtility cannot serialize a Dictionary.
        foreach (var kv in _shards)
            data.entries.Add(new ShardEntry { key = kv.Key, amount = kv.Value });

        string json = JsonUtility.ToJson(data);
        byte[] encrypted = ShardStorageEncryption.Encrypt(json);
        File.WriteAllBytes(FilePath, encrypted);
    }

    /// <summary>
    /// Prefixes content ids, so "x" becomes "content_x", keeping them apart from the universal key.
    /// </summary>
    private static string ContentKey(string contentId) => "content_" + contentId;

    private int Get(string key)
        => _shards.TryGetValue(key, out int val) ? val : 0;

    /// <summary>
    /// A missing key starts at 0, and the result is clamped, so 3 plus -5 stores 0.
    /// </summary>
    private void Add(string key, int delta)
    {
        _shards.TryGetValue(key, out int current);
        _shards[key] = Mathf.Max(0, current + delta);
    }

    private void Load()
    {
        if (!File.Exists(FilePath)) return;

        byte[] encrypted = File.ReadAllBytes(FilePath);
        string json = ShardStorageEncryption.Decrypt(encrypted);
        if (string.IsNullOrEmpty(json))
        {
            Debug.LogWarning("[ShardRepository] Файл сохранения повреждён — прогресс осколков сброшен.");
            return;
        }

        SaveData data = JsonUtility.FromJson<SaveData>(json);
        if (data?.entries == null)
            return;

        // The dictionary is replaced only once the data has an entries list. Entries with empty
        // keys are dropped, negative amounts become 0, and a later duplicate key overwrites an
        // earlier one.
        _shards = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (ShardEntry entry in data.entries)
        {
            if (!string.IsNullOrEmpty(entry.key))
        _shards[entry.key] = Mathf.Max(0, entry.amount);
        }
    }

    #endregion

    [Serializable]
    private class SaveData
    {
        public List<ShardEntry> entries = new List<ShardEntry>();
    }

    [Serializable]
    private struct ShardEntry
    {
        public string key;
        public int    amount;
    }
}
