/*
 * Holds the per-type house data as a ScriptableObject: the network prefab, a base visual and
 * optional per-faction visual, projectile and barracks overrides. A static instance is loaded
 * lazily from Resources and cleared at subsystem registration, so each play session begins by
 * reloading it. Lookups scan the lists linearly, and the first matching entry wins.
 * EnsureFactionSlots and PruneDeletedFactions keep each entry's factionVisuals aligned with
 * factionsAsset, one adding missing slots and the other removing stale ones.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

// Атрибут CreateAssetMenu остается для удобства внутреннего использования
[CreateAssetMenu(fileName = "HousePrefabsDatabase", menuName = "Siege of Sundown/Database/House Prefabs")]
public class HousesDatabase : ScriptableObject
{
    /// <summary>
    /// A path relative to a Resources folder, without a file extension, as Resources.Load expects.
    /// </summary>
    public const string DefaultResourcesPath = "Data/HousePrefabsDatabase";

    static HousesDatabase s_Instance;

    public static HousesDatabase I
    {
        get
        {
            if (s_Instance == null)
                TryLoadDefault();
            return s_Instance;
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void RuntimeInit()
    {
        // Clearing first drops any instance left from the previous play session before the reload.
        s_Instance = null;
        TryLoadDefault();
    }

    public static void SetInstance(HousesDatabase db)
    {
        // An instance set here is kept, because TryLoadDefault returns early whenever one exists.
        s_Instance = db;
    }

    public static void TryLoadDefault()
    {
        if (s_Instance) return;

        HousesDatabase db = Resources.Load<HousesDatabase>(DefaultResourcesPath);
        if (db)
        {
            s_Instance = db;
            return;
        }
    }

    [Tooltip("Ссылка на ассет со списком фракций.")]
    public FactionsAsset factionsAsset;

    [Tooltip("Список записей по типам зданий.")]
    public List<HouseEntry> houseEntries = new List<HouseEntry>();

    #region Methods

    /// <summary>
    /// Находит полную запись HouseEntry по типу дома.
    /// </summary>
    public HouseEntry GetHouseEntry(HouseType type)
    {
        // List.Find returns the first entry of that type or null. Later duplicates of a type are
        // never reached by any lookup here.
        return houseEntries.Find(entry => entry.prefabType == type);
    }

    /// <summary>
    /// Получает основной префаб здания.
    /// </summary>
    public GameObject GetPrefab(HouseType type)
    {
        foreach (var entry in houseEntries)
        {
            if (entry.prefabType == type)
                return entry.prefab;
        }

        // Callers receive null and must handle it. The error is logged on every failed call.
        Debug.LogError($"No prefab found for type: {type}");
        return null;
    }

    /// <summary>
    /// Получает основной визуальный префаб дома для конкретной фракции. Если для фракции нет отдельного визуала, возвращает базовый visualPrefab.
    /// </summary>
    public GameObject GetVisual(HouseType type, FactionDefinition faction)
    {
        // Resolution order: the first slot for this faction with a non-null visual, then the
        // entry's base visualPrefab, then null with a warning. A faction slot with a null visual
        // falls through to the base.
        HouseEntry entry = GetHouseEntry(type);
        if (entry == null)
        {
            Debug.LogWarning($"No house entry found for type: {type}");
            return null;
        }

        if (faction != null && entry.factionVisuals != null)
        {
            for (int i = 0; i < entry.factionVisuals.Count; i++)
            {
                var fv = entry.factionVisuals[i];
                if (fv != null && fv.faction == faction && fv.visualPrefab != null)
                    return fv.visualPrefab;
            }
        }

        if (entry.visualPrefab != null)
            return entry.visualPrefab;

        Debug.LogWarning($"No visual prefab set for type: {type} and faction: {(faction ? faction.name : "<null>")}");
        return null;
    }

    /// <summary>
    /// Получает основной визуальный префаб дома.
    /// </summary>
    /// <returns>Основной визуал дома (fbx).</returns>
    public GameObject GetVisual(HouseType type)
    {
        // Ignores faction slots entirely and returns only the base visual.
        HouseEntry entry = GetHouseEntry(type);

        if (entry != null && entry.visualPrefab != null)
            return entry.visualPrefab;

        Debug.LogWarning($"No visual prefab set for type: {type}");
        return null;
    }

    /// <summary>
    /// Возвращает переопределения снаряда юнита для конкретной фракции.
    /// </summary>
    public (GameObject projectileVisual, float flightTime, float arcHeight) GetProjectileSettings(HouseType type, FactionDefinition faction)
    {
        // Null or zero in the result means no override. Only the first slot matching the faction
        // is read, and stored values of zero or less stay at 0. For example, flight time 1.5 with
        // arc height 0 yields (visual, 1.5, 0).
        HouseEntry entry = GetHouseEntry(type);
        if (entry == null) return (null, 0f, 0f);

        GameObject visual = null;
        float flightTime = 0f;
        float arcHeight = 0f;

        if (faction != null && entry.factionVisuals != null)
        {
            var fv = entry.factionVisuals.Find(v => v != null && v.faction == faction);
            if (fv != null)
            {
                if (fv.projectileVisualPrefab != null) visual = fv.projectileVisualPrefab;
                if (fv.projectileFlightTime > 0f) flightTime = fv.projectileFlightTime;
                if (fv.projectileArcHeight > 0f) arcHeight = fv.projectileArcHeight;
            }
        }

        return (visual, flightTime, arcHeight);
    }

    /// <summary>
    /// Возвращает префаб юнита для казарм конкретного вида и фракции, или null.
    /// </summary>
    public Unit GetBarracksSoldierPrefab(HouseType type, FactionDefinition faction)
    {
        // Returns null when the faction is null. Unlike GetVisual, it has no base fallback.
        HouseEntry entry = GetHouseEntry(type);
        if (entry == null || faction == null || entry.factionVisuals == null) return null;

        var fv = entry.factionVisuals.Find(v => v != null && v.faction == faction);
        if (fv != null && fv.barracksSoldierPrefab != null)
            return fv.barracksSoldierPrefab;

        return null;
    }

    /// <summary>
    /// Дополняет существующие записи фракций для каждой HouseEntry, добавляя недостающие элементы.
    /// </summary>
    public void EnsureFactionSlots()
    {
        // Adds a slot for each faction that lacks one, copying the base visual into it, and fills
        // null visuals on existing slots the same way. For factions A and B with only an A slot, a
        // B slot is appended. It never removes slots or touches duplicates.
        if (houseEntries == null) return;

        List<FactionDefinition> factionList = factionsAsset != null ? factionsAsset.factions : null;
        if (factionList == null) return;

        foreach (var entry in houseEntries)
        {
            if (entry == null) continue;

            if (entry.factionVisuals == null)
                entry.factionVisuals = new List<FactionVisualEntry>();

            foreach (FactionDefinition faction in factionList)
            {
                if (faction == null) continue;

                bool exists = entry.factionVisuals.Exists(v => v != null && v.faction == faction);
                if (!exists)
                {
                    FactionVisualEntry newVisual = new FactionVisualEntry
                    {
                        faction = faction,
                        visualPrefab = null
                    };

                    if (entry.visualPrefab != null)
                        newVisual.visualPrefab = entry.visualPrefab;

                    entry.factionVisuals.Add(newVisual);
                }
                else
                {
                    var existing = entry.factionVisuals.Find(v => v != null && v.faction == faction);
                    if (existing != null && existing.visualPrefab == null && entry.visualPrefab != null)
                    {
                        existing.visualPrefab = entry.visualPrefab;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Удаляет записи фракций, которые ссылаются на null или не содержатся в текущей конфигурации фракций.
    /// Возвращает true, если в базе было изменение (нужно пометить как dirty).
    /// </summary>
    public bool PruneDeletedFactions()
    {
        // Walks backwards so that RemoveAt does not shift an unvisited slot into the current
        // index. Without a factionsAsset, only null slots and slots with a null faction are
        // removed.
        bool changed = false;
        List<FactionDefinition> factionList = factionsAsset != null ? factionsAsset.factions : null;

        if (houseEntries != null)
        {
            foreach (var entry in houseEntries)
            {
                if (entry == null || entry.factionVisuals == null) continue;

                for (int i = entry.factionVisuals.Count - 1; i >= 0; --i)
                {
                    var fv = entry.factionVisuals[i];
                    if (fv == null || fv.faction == null || (factionList != null && !factionList.Contains(fv.faction)))
                    {
                        entry.factionVisuals.RemoveAt(i);
                        changed = true;
                    }
                }
            }
        }

        return changed;
    }

    #endregion
}

[Serializable]
public class HouseEntry
{
    /// <summary>
    /// The lookup key for every method above.
    /// </summary>
    public HouseType prefabType;
    public GameObject prefab;

    /// <summary>
    /// The fallback for any faction without its own visual, and the value EnsureFactionSlots copies
    /// into empty slots.
    /// </summary>
    [Tooltip("Отдельный визуал, который будет заспавнен как дочерний к основному префабу дома.")]
    public GameObject visualPrefab;

    [Tooltip("Визуалы по фракциям. Если не задан для текущей фракции — используется visualPrefab.")]
    public List<FactionVisualEntry> factionVisuals = new List<FactionVisualEntry>();
}

[Serializable]
public class FactionVisualEntry
{
    /// <summary>
    /// Compared by reference in every lookup.
    /// </summary>
    public FactionDefinition faction;
    public GameObject visualPrefab;

    [Header("Unit Projectile Overrides (optional)")]
    [Tooltip("Переопределение визуала снаряда для этого визуала юнита. Если не задано — используется уровень UnitEntry или значение модуля.")]
    public GameObject projectileVisualPrefab;
    /// <summary>
    /// Values of zero or less leave the flight time unset in GetProjectileSettings.
    /// </summary>
    [Tooltip("Переопределение времени полёта снаряда. 0 — не переопределять.")]
    public float projectileFlightTime;
    /// <summary>
    /// Values of zero or less leave the arc height unset in GetProjectileSettings.
    /// </summary>
    [Tooltip("Переопределение высоты дуги. 0 — не переопределять.")]
    public float projectileArcHeight;

    /// <summary>
    /// Returned by GetBarracksSoldierPrefab only when a faction is given and this slot matches it.
    /// </summary>
    [Header("House UnitSpawner Overrides (optional)")]
    [Tooltip("Если задано, казармы этого дома будут спавнить указанный префаб юнита вместо soldierPrefab на самом префабе здания.")]
    public Unit barracksSoldierPrefab;
}
