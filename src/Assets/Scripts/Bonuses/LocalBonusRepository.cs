/*
 * Persists purchased bonus levels as an id-to-level map in a file under persistentDataPath. Awake
 * loads the file into memory. Reads come from memory, and every change rewrites the whole file at
 * once. On disk the map is flattened into a list of entries, serialized to JSON and passed through
 * ShardStorageEncryption.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Stores bonus levels as a simple dictionary: BonusId → level.
/// </summary>
public class LocalBonusRepository : MonoBehaviour, IService
{
    public const string WeaponSlotBonusId = "Bonus_WeaponSlot";
    public const string BoostSlotBonusId = "Bonus_BoostSlot";

    public static LocalBonusRepository I => ServiceLocator.I.GetService<LocalBonusRepository>();

    private static string FilePath => Path.Combine(Application.persistentDataPath, "bonuses.dat");


    private Dictionary<string, int> _levels = new();


    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() { }


    private void Awake()
    {
        Load();
    }


    public int GetLevel(string bonusId)
    {
        if (string.IsNullOrEmpty(bonusId)) return 0;
        return _levels.TryGetValue(bonusId, out int level) ? level : 0;
    }


    public void SetLevel(string bonusId, int level)
    {
        if (string.IsNullOrEmpty(bonusId)) return;

        // Zero or negative levels remove the key, so stored levels stay positive.
        if (level <= 0)
            _levels.Remove(bonusId);
        else
            _levels[bonusId] = level;

        Save();
    }

    /// <summary>
    /// Returns a copy, so callers can change it without touching the stored levels.
    /// </summary>
    public Dictionary<string, int> GetSnapshot() => new(_levels);


    public void DevReset()
    {
        _levels.Clear();
        Save();
    }


    private void Save()
    {
        // The map is flattened into a list because JsonUtility does not serialize dictionaries.
        var save = new SaveData { entries = new List<BonusEntry>() };
        foreach (KeyValuePair<string, int> kvp in _levels)
            save.entries.Add(new BonusEntry { bonusId = kvp.Key, level = kvp.Value });

        var json = JsonUtility.ToJson(save);
        File.WriteAllBytes(FilePath, ShardStorageEncryption.Encrypt(json));
    }

    private void Load()
    {
        // Clearing first means a missing or unreadable file leaves no bonuses owned.
        _levels.Clear();
        if (!File.Exists(FilePath)) return;

        string json = ShardStorageEncryption.Decrypt(File.ReadAllBytes(FilePath));
        // An empty decrypt result is treated as a damaged file.
        if (string.IsNullOrEmpty(json))
        {
            Debug.LogWarning("[LocalBonusRepository] Файл сохранения повреждён — бонусы сброшены.");
            return;
        }

        SaveData save = JsonUtility.FromJson<SaveData>(json);
        if (save?.entries == null) return;

        // Entries with an empty id or a non-positive level are skipped, which keeps the same rule
        // as SetLevel.
        foreach (BonusEntry entry in save.entries)
            if (!string.IsNullOrEmpty(entry.bonusId) && entry.level > 0)
                _levels[entry.bonusId] = entry.level;
    }


    [System.Serializable]
    private class SaveData
    {
        public List<BonusEntry> entries = new();
    }

    [System.Serializable]
    private class BonusEntry
    {
        public string bonusId;
        public int    level;
    }
}
