/*
 * Tracks two independent sets of content ids, unlocked and accessible, and stores both in one
 * encrypted JSON file under the persistent data path. Awake loads the file, and every change to
 * either set rewrites the whole file at once. The mutators reject null or empty ids. Adding an id
 * already present leaves the set as it is but still saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class LocalUnlockRepository : MonoBehaviour, IUnlockRepository, IService
{
    public static LocalUnlockRepository I => ServiceLocator.I.GetService<LocalUnlockRepository>();

    /// <summary>
    /// Default string comparison, so ids are case-sensitive; an id can be in either set without the
    /// other.
    /// </summary>
    private HashSet<string> _unlocked   = new HashSet<string>();
    private HashSet<string> _accessible = new HashSet<string>();
    private static string FilePath => Path.Combine(Application.persistentDataPath, "unlocks.dat");

    #region Lifecycle

    private void Awake()
    {
        Load();
    }

    #endregion

    #region Public API — IUnlockRepository (polka)

    public bool IsUnlocked(string id) => _unlocked.Contains(id);

    public void Unlock(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        _unlocked.Add(id);
        Save();
    }

    #endregion

    #region Public API — access

    public void DevRevoke(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        _unlocked.Remove(id);
        Save();
    }

    public bool IsAccessible(string id) => _accessible.Contains(id);

    public void GrantAccess(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        _accessible.Add(id);
        Save();
    }

    #endregion

    #region Dev tools

    public void DevRevokeAccess(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        _accessible.Remove(id);
        Save();
    }

    /// <summary>
    /// Adds each non-empty id to both sets and saves once after the loop instead of once per id.
    /// </summary>
    public void DevUnlockAll(IEnumerable<string> ids)
    {
        foreach (string id in ids)
        {
            if (!string.IsNullOrEmpty(id))
            {
                _unlocked.Add(id);
                _accessible.Add(id);
            }
        }
        Save();
    }

    public void DevResetAll()
    {
        _unlocked.Clear();
        _accessible.Clear();
        Save();
    }

    #endregion

    #region File I/O

    /// <summary>
    /// Sets are copied into lists because JsonUtility cannot serialize a HashSet.
    /// </summary>
    public void Save()
    {
        var data = new SaveData
        {
            ids           = new List<string>(_unlocked),
            accessibleIds = new List<string>(_accessible)
        };
        string json      = JsonUtility.ToJson(data);
        byte[] encrypted = ShardStorageEncryption.Encrypt(json);
        File.WriteAllBytes(FilePath, encrypted);
    }

    private void Load()
    {
        if (!File.Exists(FilePath)) return;

        byte[] encrypted = File.ReadAllBytes(FilePath);
        string json      = ShardStorageEncryption.Decrypt(encrypted);
        if (string.IsNullOrEmpty(json))
        {
            Debug.LogWarning("[UnlockRepository] Файл сохранения повреждён — флаги разблокировок сброшены.");
            return;
        }

        // Each set is replaced separately when its list is non-null; duplicate ids in the file
        // collapse into one entry.
        SaveData data = JsonUtility.FromJson<SaveData>(json);
        if (data?.ids != null)
            _unlocked = new HashSet<string>(data.ids);
        if (data?.accessibleIds != null)
            _accessible = new HashSet<string>(data.accessibleIds);
    }

    #endregion

    [Serializable]
    private class SaveData
    {
        public List<string> ids           = new List<string>();
        public List<string> accessibleIds = new List<string>();
    }
}
