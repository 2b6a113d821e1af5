using System;
using UnityEngine;

/// <summary>
/// Процесс-локальное хранилище персонального выбора фракции и скина.
/// Кладёт значения в PlayerPrefs под фиксированными ключами и читает обратно
/// для автоподстановки «Последней сессии» в следующем лобби на том же устройстве.
/// Собственных сериализованных полей не использует.
/// </summary>
public static class LocalFactionPrefs
{
    //Private fields
    
    private const string KeyId = "LocalFaction_Id";
    private const string KeyIndex = "LocalFaction_Index";
    private const string KeySkinIndex = "LocalFaction_SkinIndex";

    //Public methods

    // Сохраняет выбор фракции (id и индекс вместе).
    public static void Save(string factionId, int factionIndex)
    {
        if (string.IsNullOrEmpty(factionId))
        {
            throw new ArgumentException("factionId не может быть пустым.", nameof(factionId));
        }

        PlayerPrefs.SetString(KeyId, factionId);
        PlayerPrefs.SetInt(KeyIndex, factionIndex);
        // Writes to disk right away, so the choice survives an abrupt exit.
        PlayerPrefs.Save();
    }

    // Сохраняет индекс скина независимо от выбора фракции.
    public static void SaveSkinIndex(int skinIndex)
    {
        PlayerPrefs.SetInt(KeySkinIndex, skinIndex);
        PlayerPrefs.Save();
    }

    // Возвращает сохранённый id фракции либо null, если сохранения нет.
    public static string LoadId()
    {
        if (!PlayerPrefs.HasKey(KeyId))
        {
            return null;
        }

        return PlayerPrefs.GetString(KeyId);
    }

    // Возвращает сохранённый индекс фракции (0 при отсутствии ключа).
    public static int LoadIndex()
    {
        // A stored 0 and a missing key both read as 0. HasSaved tells them apart through the id
        // key, which Save always writes together with this one.
        if (!PlayerPrefs.HasKey(KeyIndex))
        {
            return 0;
        }

        return PlayerPrefs.GetInt(KeyIndex);
    }

    // Возвращает сохранённый индекс скина (0 при отсутствии ключа).
    public static int LoadSkinIndex()
    {
        if (!PlayerPrefs.HasKey(KeySkinIndex))
        {
            return 0;
        }

        return PlayerPrefs.GetInt(KeySkinIndex);
    }

    // true, если сохранение фракции присутствует.
    public static bool HasSaved()
    {
        return PlayerPrefs.HasKey(KeyId);
    }

    // Возвращает доступный фиксированный выбор из кэшированной «Последней сессии».
    // Некорректные значения первоначально считываются как стандартные (ноль), затем нормализуются;
    // исходное сохранённое значение индекса сравнивается до сохранения нормализации, чтобы
    // загрузка только записывала, когда возвращённый выбор отличается.
    public static bool TryGetValidatedSelection(out int factionIndex, out int skinIndex, bool persistIfCorrected = true)
    {
        // Indices are read before the database check, so on a false return the out parameters
        // still hold the raw stored values.
        factionIndex = LoadIndex();
        skinIndex = LoadSkinIndex();
        int originalFactionIndex = factionIndex;
        int originalSkinIndex = skinIndex;
        FactionsAsset factionsAsset = Database.I != null ? Database.I.FactionsDatabase : null;
        if (factionsAsset == null)
        {
            return false;
        }

        bool isDemoMode = ConfigManager.I != null && ConfigManager.I.IsInDemoMode;
        int validatedFactionIndex;
        int validatedSkinIndex;
        bool selectionAvailable = factionsAsset.TryResolveSelectableFactionAndSkin(
            factionIndex,
            skinIndex,
            LocalUnlockRepository.I,
            isDemoMode,
            out validatedFactionIndex,
            out validatedSkinIndex);
        if (!selectionAvailable)
        {
            return false;
        }

        // A change to either the faction or the skin counts as a correction.
        bool corrected = validatedFactionIndex != factionIndex || validatedSkinIndex != skinIndex;
        factionIndex = validatedFactionIndex;
        skinIndex = validatedSkinIndex;
        if (corrected)
        {
            // The reason is worked out from the original index for the log only; it does not
            // change the returned selection.
            string reason = DetectCorrectionReason(factionsAsset, originalFactionIndex, isDemoMode);
            string chosenId = factionIndex >= 0 && factionIndex < factionsAsset.factions.Count && factionsAsset.factions[factionIndex] != null
                ? factionsAsset.factions[factionIndex].factionId
                : "<none>";
            Debug.Log($"[LocalFactionPrefs] Выбор скорректирован: faction {originalFactionIndex} -> {factionIndex} ('{chosenId}'), skin {originalSkinIndex} -> {skinIndex}. Причина: {reason}.");
        }

        // Writes back only when something changed and the resolved index points at a real entry,
        // so a valid stored choice causes no PlayerPrefs write. Save throws if that entry's
        // factionId is null or empty.
        if (persistIfCorrected && corrected && factionIndex >= 0 && factionIndex < factionsAsset.factions.Count && factionsAsset.factions[factionIndex] != null)
        {
            Save(factionsAsset.factions[factionIndex].factionId, factionIndex);
            SaveSkinIndex(skinIndex);
        }

        return true;
    }

    //Private methods

    private static string DetectCorrectionReason(FactionsAsset factionsAsset, int originalFactionIndex, bool isDemoMode)
    {
        if (factionsAsset == null || factionsAsset.factions == null)
        {
            return "FactionsAsset недоступен";
        }
        if (originalFactionIndex < 0 || originalFactionIndex >= factionsAsset.factions.Count)
        {
            return "сохранённый индекс вне диапазона";
        }
        FactionDefinition savedFaction = factionsAsset.factions[originalFactionIndex];
        if (savedFaction == null)
        {
            return "сохранённая фракция отсутствует";
        }
        if (!savedFaction.isPlayable)
        {
            return "фракция неиграбельна";
        }
        if (isDemoMode && savedFaction.ExcludeInDemo)
        {
            return "фракция исключена из демо";
        }
        if (!isDemoMode && savedFaction.unlockCondition != null && !savedFaction.unlockCondition.IsMet(LocalUnlockRepository.I))
        {
            return "фракция не разблокирована";
        }
        // Checks run in this order and the first match wins. When the saved faction passes all of
        // them, the skin is blamed.
        return "скин недоступен для выбранной фракции";
    }
}
