/*
 * Holds serialized references to the game's data assets and exposes them through read-only
 * properties, found through the service locator as Database.I. Awake applies saved demo unlocks to
 * the factions asset when one is assigned. Spawn settings can be set per stage, with one shared
 * asset as the fallback.
 */
using UnityEngine;

public class Database : MonoBehaviour, IService
{
    [SerializeField] private HousesDatabase housePrefabsDatabase;
    [SerializeField] private HousesStatsDatabase houseStatsDatabase;

    [SerializeField] private UnitsDatabase unitsPrefabsDatabase;
    [SerializeField] private SurvivalSpawnSettings survivalSpawnSettings;

    [Header("Per-Stage Spawn Settings")]
    [Tooltip("Настройки спавна для каждого стейджа. Индекс = номер стейджа. " +
             "Если не задано или индекс выходит за границы — используется основной survivalSpawnSettings.")]
    [SerializeField] private SurvivalSpawnSettings[] survivalSpawnSettingsPerStage;
    
    [SerializeField] private FactionsAsset factionsAsset;
    [SerializeField] private QuestDatabase questDatabase;
    [SerializeField] private QuestRewardIconConfig questRewardIconConfig;
    [SerializeField] private ContentUnlockRegistry contentUnlockRegistry;
    [SerializeField] private RandomWeaponPresetDatabase randomWeaponPresetDatabase;
    [SerializeField] private LuckCalculatorSettings luckCalculatorSettings;
    [SerializeField] private MapDatabase   mapDatabase;
    private void Awake()
    {
        factionsAsset?.ApplySavedDemoUnlocks();
    }
    public static Database I => ServiceLocator.I.GetService<Database>();
    public HousesDatabase HousePrefabsDatabase => housePrefabsDatabase;
    public HousesStatsDatabase HouseStatsDatabase => houseStatsDatabase;

    public UnitsDatabase UnitsPrefabsDatabase => unitsPrefabsDatabase;
    public SurvivalSpawnSettings SurvivalSpawnSettings => survivalSpawnSettings;

    /// <summary>Все настройки спавна по стейджам (индекс = номер стейджа).</summary>
    public SurvivalSpawnSettings[] SurvivalSpawnSettingsPerStage => survivalSpawnSettingsPerStage;

    public FactionsAsset FactionsDatabase => factionsAsset;
    public QuestDatabase QuestDatabase => questDatabase;
    public QuestRewardIconConfig RewardIconConfig => questRewardIconConfig;
    public ContentUnlockRegistry ContentRegistry => contentUnlockRegistry;
    public LuckCalculatorSettings LuckCalculatorSettings => luckCalculatorSettings;
    public MapDatabase MapDatabase => mapDatabase;

    /// <summary>
    /// Возвращает настройки спавна для конкретного стейджа.
    /// Если для стейджа задано — возвращает его, иначе основной survivalSpawnSettings.
    /// </summary>
    public SurvivalSpawnSettings GetSurvivalSpawnSettings(int stageIndex)
    {
        // Falls back to the main settings when the array is missing, the index is negative or past
        // the end, or the slot is empty; with three entries, stage 5 gets the main settings, and
        // so does stage 1 if that slot is null.
        if (survivalSpawnSettingsPerStage != null &&
            stageIndex >= 0 &&
            stageIndex < survivalSpawnSettingsPerStage.Length &&
            survivalSpawnSettingsPerStage[stageIndex] != null)
            return survivalSpawnSettingsPerStage[stageIndex];

        return survivalSpawnSettings;
    }
}
