using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Локальное хранилище прогресса сундука: текущий уровень, опыт в уровне и количество попыток.
/// Сохраняется зашифрованным в persistentDataPath/chest.dat.
/// DevReset() сбрасывает прогресс к начальному состоянию для отладки.
/// </summary>
public class ChestXPRepository : MonoBehaviour, IService
{
    /// <summary>
    /// Stored through JsonUtility. Renaming a field makes old saves load it as 0.
    /// </summary>
    [Serializable]
    private class SaveData
    {
        public int level;
        public int xpCurrentInLevel;
        public int attempts;
    }

    private int _level;
    private int _xpCurrentInLevel;
    private int _attempts;

    public int Level => _level;
    public int XpCurrentInLevel => _xpCurrentInLevel;
    public int Attempts => _attempts;

    public static ChestXPRepository I => ServiceLocator.I.GetService<ChestXPRepository>();

    private static string FilePath => Path.Combine(Application.persistentDataPath, "chest.dat");

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
    }

    /// <summary>
    /// When no file exists, level, XP and attempts all stay 0.
    /// </summary>
    private void Awake()
    {
        Load();
    }

    /// <summary>Устанавливает значение опыта в текущем уровне и сохраняет.</summary>
    public void SetXpInLevel(int xp)
    {
        _xpCurrentInLevel = Math.Max(0, xp);
        Save();
    }

    /// <summary>
    /// Повышает уровень на 1, сбрасывает опыт к остатку carryOver
    /// и добавляет 1 попытку. Сохраняет.
    /// </summary>
    public void ApplyLevelUp(int carryOver = 0)
    {
        // Every level-up grants exactly one attempt. A negative carryOver becomes 0.
        _level++;
        _xpCurrentInLevel = Math.Max(0, carryOver);
        _attempts++;
        Save();
    }

    /// <summary>Списывает 1 попытку, если они есть. Сохраняет. Возвращает false если попыток не было.</summary>
    public bool TryConsumeAttempt()
    {
        if (_attempts <= 0)
        {
            return false;
        }
        _attempts--;
        Save();
        return true;
    }

    /// <summary>Сбрасывает прогресс сундука к начальному состоянию. Для отладки.</summary>
    public void DevReset()
    {
        _level = 0;
        _xpCurrentInLevel = 0;
        _attempts = 0;
        Save();
    }

    /// <summary>
    /// Every mutator calls this, so each change is one immediate file write. File.WriteAllBytes
    /// throws on IO errors.
    /// </summary>
    public void Save()
    {
        var data = new SaveData
        {
            level = _level,
            xpCurrentInLevel = _xpCurrentInLevel,
            attempts = _attempts
        };
        string json = JsonUtility.ToJson(data);
        byte[] bytes = ShardStorageEncryption.Encrypt(json);
        File.WriteAllBytes(FilePath, bytes);
    }

    private void Load()
    {
        if (!File.Exists(FilePath))
        {
            return;
        }
        byte[] bytes = File.ReadAllBytes(FilePath);
        string json = ShardStorageEncryption.Decrypt(bytes);
        // An unreadable file leaves the zeroed state, and the next Save overwrites it.
        if (string.IsNullOrEmpty(json))
        {
            Debug.LogWarning("[ChestXPRepository] Файл сохранения повреждён — прогресс сундука сброшен.");
            return;
        }
        var data = JsonUtility.FromJson<SaveData>(json);
        if (data == null)
        {
            return;
        }
        _level = data.level;
        _xpCurrentInLevel = data.xpCurrentInLevel;
        _attempts = data.attempts;
    }
}
