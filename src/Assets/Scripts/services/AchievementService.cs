/*
 * Links quest completion to Steam achievements. While enabled it listens on QuestEventBus, looks
 * the finished quest up in the QuestDatabase, and unlocks its steamAchievementId through Heathen's
 * AchievementData, which is obtained by casting the API name string. Unlock, IsAchieved and
 * ResetAllAchievements catch every exception and log it; Unlock and IsAchieved then return false
 * instead of throwing.
 */
using UnityEngine;
using System;
using Steamworks;
using UnityEngine.SceneManagement;
using Heathen.SteamworksIntegration;

public class AchievementService : MonoBehaviour, IService
{
    /// <summary>
    /// Resolved through ServiceLocator on each access.
    /// </summary>
    public static AchievementService I => ServiceLocator.I.GetService<AchievementService>();

    /// <summary>
    /// Read through Database.I on every access. A null database is treated like an unknown quest.
    /// </summary>
    private QuestDatabase _database => Database.I.QuestDatabase;

    /// <summary>
    /// Paired with OnDisable so the static event keeps no handler for a disabled service.
    /// </summary>
    private void OnEnable()
    {
        QuestEventBus.OnQuestCompleted += HandleQuestCompleted;
    }

    private void OnDisable()
    {
        QuestEventBus.OnQuestCompleted -= HandleQuestCompleted;
    }

    private void HandleQuestCompleted(string questId)
    {
        var quest = _database != null ? _database.GetById(questId) : null;
        if (quest == null)
        {
            return;
        }

        // Quests without an achievement id are ignored.
        if (string.IsNullOrEmpty(quest.steamAchievementId))
        {
            return;
        }

        Unlock(quest.steamAchievementId);
    }

    /// <summary>
    /// Разблокирует ачивку по API-имени из Steamworks. Возвращает true при успехе установки.
    /// </summary>
    public bool Unlock(string apiName)
    {
        if (string.IsNullOrWhiteSpace(apiName))
        {
            Debug.LogWarning("[AchievementService] Unlock skipped: empty apiName");
            return false;
        }

        try
        {
            var ch = (AchievementData)apiName;
            // An already unlocked achievement returns true without calling Unlock or Store again.
            if (ch.IsAchieved)
                return true;
            ch.Unlock();
            ch.Store();
            // The result is IsAchieved read again after Unlock and Store.
            return ch.IsAchieved;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[AchievementService] Unlock failed for '{apiName}': {ex}");
            return false;
        }
    }

    /// <summary>
    /// Проверяет, выполнена ли ачивка.
    /// Внимание: актуальность зависит от синхронизации с сервером Steam (SteamUserStats.RequestCurrentStats()).
    /// </summary>
    public bool IsAchieved(string apiName)
    {
        if (string.IsNullOrWhiteSpace(apiName))
            return false;
        try
        {
            var ch = (AchievementData)apiName;
            return ch.IsAchieved;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[AchievementService] IsAchieved check failed for '{apiName}': {ex}");
            return false;
        }
    }


    public void ResetAllAchievements()
    {
        try
        {
            SteamUserStats.ResetAllStats(false);
            // StoreStats follows the reset so the change is sent to Steam.
            SteamUserStats.StoreStats();
        }
        catch (Exception ex)
        {
            Debug.LogError($"[AchievementService] ResetAllAchievements failed: {ex}");
        }
    }
}
