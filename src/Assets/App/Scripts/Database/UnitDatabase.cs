/*
 * Maps UnitType values to network prefabs and to per-faction visual and projectile settings, kept
 * in a ScriptableObject asset. A static instance is cleared and loaded from Resources at subsystem
 * registration. If still missing it is loaded again on access through I, and SetInstance can
 * replace it. Lookups scan unitEntries in order and use the first entry with a matching type;
 * faction lookups likewise take the first matching slot. Two maintenance methods create missing
 * factionVisuals lists and drop slots whose faction is unset or absent from factionsAsset.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This holds one row per unit type. Rows with a repeated type are allowed, but only the first one
/// is ever returned by the lookups.
/// </summary>
[System.Serializable]
public class UnitEntry
{
    public UnitType unitType;
    [Tooltip("Сетевой префаб юнита. Сервер должен спавнить этот объект.")]
    public GameObject prefab;

    [Tooltip("Визуалы по фракциям. Если не задан для текущей фракции — используется visualPrefab.")]
    public List<FactionVisualEntry> factionVisuals = new List<FactionVisualEntry>();
}

[CreateAssetMenu(
    fileName = "UnitPrefabsDatabase",
    menuName = "Torreto/Database/Unit Prefabs")]
public class UnitsDatabase : ScriptableObject

{
    public const string DefaultResourcesPath = "Data/UnitPrefabsDatabase";
    private static UnitsDatabase s_Instance;

    [Tooltip("Ссылка на ассет со списком фракций.")]
    public FactionsAsset factionsAsset;

    [Tooltip("Список записей по типам юнитов.")]
    public List<UnitEntry> unitEntries = new();

    public static UnitsDatabase I
    {
        get
        {
            // If the Resources load failed, every access retries it and may still return null.
            if (s_Instance == null)    // ленивая попытка, только если кто-то попросил
                TryLoadDefault();
            return s_Instance;
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void RuntimeInit()
    {
        // Clearing first keeps a stale reference from surviving between play sessions when static
        // fields are not reloaded.
        s_Instance = null;          // сбрасываем
        TryLoadDefault();           // попробуем сразу
    }

    public static void SetInstance(UnitsDatabase db) => s_Instance = db;
    
    public static void TryLoadDefault()
{
    // Unity's implicit bool treats a destroyed asset as missing, so it gets reloaded.
    if (s_Instance)
    {
        return;
    }

    UnitsDatabase db = Resources.Load<UnitsDatabase>(DefaultResourcesPath);
    if (db)
    {
        s_Instance = db;
        return;
    }
}

    // ------------- API -------------------------------------------
    public UnitEntry GetUnitEntry(UnitType type)
    {
        // Find returns null for an unknown type without logging, unlike GetPrefab.
        return unitEntries.Find(entry => entry.unitType == type);
    }
    
    public GameObject GetPrefab(UnitType type)
    {
        foreach (var entry in unitEntries)
        {
            if (entry.unitType == type)
                return entry.prefab;
        }

        Debug.LogError($"No unit prefab found for type: {type}");
        return null;
    }

    /// <summary>
    /// Возвращает визуальный префаб по типу юнита и фракции.
    /// Возвращает null если для фракции не задан визуал — юнит не заспавнится.
    /// </summary>
    public GameObject GetVisual(UnitType type, FactionDefinition faction)
    {
        UnitEntry entry = GetUnitEntry(type);
        if (entry == null)
        {
            Debug.LogWarning($"No unit entry found for type: {type}");
            return null;
        }

        for (int i = 0; i < entry.factionVisuals.Count; i++)
        {
            FactionVisualEntry fv = entry.factionVisuals[i];
            // A slot must match the faction and have a visual. A matching slot with no
            // visualPrefab is skipped and the search continues, so a later slot for the same
            // faction can still supply one.
            if (fv != null && fv.faction == faction && fv.visualPrefab != null)
            {
                return fv.visualPrefab;
            }
        }

        // Фракция не настроена — юнит остаётся без визуала (невидимый)
        return null;
    }

    public (GameObject prefab, float flightTime, float arcHeight) GetProjectileSettings(UnitType type, FactionDefinition faction)
    {
        UnitEntry entry = GetUnitEntry(type);
        if (entry == null) return (null, 0f, 0f);

        GameObject prefab = null;
        float flightTime = 0f;
        float arcHeight = 0f;

        // Unlike GetVisual, the first slot for the faction is used even when its projectile prefab
        // is null. A missing entry or slot yields null and zero times.
        FactionVisualEntry fv = entry.factionVisuals.Find(v => v != null && v.faction == faction);
        if (fv != null)
        {
            prefab = fv.projectileVisualPrefab;
            flightTime = fv.projectileFlightTime;
            arcHeight = fv.projectileArcHeight;
        }
        return (prefab, flightTime, arcHeight);
    }

    /// <summary>
    /// Гарантирует наличие списка factionVisuals у всех записей.
    /// Ничего не делает, если не задан список записей или фракций.
    /// </summary>
    public void EnsureFactionSlots()
    {
        if (unitEntries == null) return;
        // Returns early when factionsAsset or its list is missing, even though only the per-entry
        // lists are created.
        if ((factionsAsset != null ? factionsAsset.factions : null) == null) return;

        foreach (var entry in unitEntries)
        {
            if (entry == null) continue;


            if (entry.factionVisuals == null)
                entry.factionVisuals = new List<FactionVisualEntry>();

        }
    }

    /// <summary>
    /// Удаляет из factionVisuals всех записей слоты без фракции
    /// и слоты с фракцией, которой нет в factionsAsset.
    /// </summary>
    public bool PruneDeletedFactions()
    {
        bool changed = false;
        var validFactions = factionsAsset != null ? factionsAsset.factions : null;

        if (unitEntries != null)
            foreach (var entry in unitEntries)
            {
                if (entry == null) continue;
                if (entry.factionVisuals == null) continue;

                // Iterating backwards keeps the remaining indices valid while items are removed.
                for (int i = entry.factionVisuals.Count - 1; i >= 0; i--)
                {
                    var slot = entry.factionVisuals[i];
                    // When factionsAsset or its list is missing, only null slots and slots with no
                    // faction are removed.
                    if (slot == null || slot.faction == null || (validFactions != null && !validFactions.Contains(slot.faction)))
                    {
                        entry.factionVisuals.RemoveAt(i);
                        changed = true;
                    }
                }
            }

        // Reports whether any slot was removed from any entry.
        return changed;
    }
}
