/*
 * Keeps the player's meta-currency balance in memory and stores it as an encrypted JSON file under
 * the persistent data path. Awake loads the file once. Add, a successful TrySpend and DevReset
 * each rewrite the whole file right after changing the balance, so the file matches the last
 * change. A missing file leaves the balance at zero. A file that decrypts to nothing is logged and
 * ignored.
 */
using System.IO;
using UnityEngine;

public class LocalMetaCurrencyRepository : MonoBehaviour, IMetaCurrencyRepository, IService
{
    public static LocalMetaCurrencyRepository I => ServiceLocator.I.GetService<LocalMetaCurrencyRepository>();

    private int _balance;
    private static string FilePath => Path.Combine(Application.persistentDataPath, "metacurrency.dat");

    #region Lifecycle

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() { }

    private void Awake()
    {
        Load();
    }

    #endregion

    #region Public API

    public int GetBalance() => _balance;

    public void Add(int amount)
    {
        // Zero or negative amounts are ignored, so Add can never lower the balance and no save
        // happens for them.
        if (amount <= 0) return;
        _balance += amount;
        Save();
    }

    public bool TrySpend(int amount)
    {
        // A non-positive amount counts as spending nothing: TrySpend(0) returns true without
        // touching the balance or the file.
        if (amount <= 0) return true;
        // Refuses to overdraw: with a balance of 30, TrySpend(50) returns false and the balance
        // stays 30.
        if (_balance < amount) return false;

        _balance -= amount;
        Save();
        return true;
    }

    public void Save()
    {
        SaveData data = new SaveData { balance = _balance };
        string json = JsonUtility.ToJson(data);
        byte[] encrypted = ShardStorageEncryption.Encrypt(json);
        File.WriteAllBytes(FilePath, encrypted);
    }

    #endregion

    #region Dev tools

    public void DevReset()
    {
        _balance = 0;
        Save();
    }

    #endregion

    #region File I/O

    private void Load()
    {
        if (!File.Exists(FilePath)) return;

        byte[] encrypted = File.ReadAllBytes(FilePath);
        string json = ShardStorageEncryption.Decrypt(encrypted);
        if (string.IsNullOrEmpty(json))
        {
            Debug.LogWarning("[MetaCurrencyRepository] Файл сохранения повреждён — баланс сброшен.");
            return;
        }

        SaveData data = JsonUtility.FromJson<SaveData>(json);
        if (data == null) return;

        // A negative stored balance is clamped to zero, so the loaded value is never below 0.
        _balance = Mathf.Max(0, data.balance);
    }

    #endregion

    [System.Serializable]
    private class SaveData
    {
        public int balance;
    }
}
