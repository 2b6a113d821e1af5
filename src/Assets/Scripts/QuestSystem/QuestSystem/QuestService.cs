/*
 * Turns gameplay events from QuestEventBus into quest progress. While enabled, it subscribes to
 * the bus events and walks the quest database. For each unfinished quest whose condition type fits
 * the event, it adds to or sets the progress stored in QuestProgressRepository. Every change goes
 * through NotifyAndCheckCompletion, which raises OnProgressChanged. When a quest first reaches
 * completion, it records the completion, raises OnQuestCompleted and posts the completion back to
 * the bus, where complete-N-quests conditions count it. Survive-time quests are cached apart from
 * the database scan, and rewards are granted only through ClaimReward.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class QuestService : MonoBehaviour, IService
{
    public static QuestService I => ServiceLocator.I.GetService<QuestService>();

    [SerializeField] private QuestDatabase _database;

    /// <summary>
    /// Latest session time in seconds from OnSessionTimeElapsed. It is used to time boss kills and
    /// is reset to 0 when the session ends.
    /// </summary>
    private float _sessionElapsed;
    /// <summary>
    /// Quests with a SurviveTimeQuestCondition, kept so that session-time ticks do not scan the
    /// whole database.
    /// </summary>
    private readonly List<QuestDefinition> _surviveQuests = new List<QuestDefinition>();

    public event Action<QuestDefinition> OnProgressChanged;
    public event Action<QuestDefinition> OnQuestCompleted;

    #region Lifecycle

    private void OnEnable()
    {
        RebuildSurviveCache();

        QuestEventBus.OnMobKilled += HandleMobKilled;
        QuestEventBus.OnWeaponLevelReached += HandleWeaponLevel;
        QuestEventBus.OnHeroLevelReached += HandleHeroLevel;
        QuestEventBus.OnBoostLevelReached += HandleBoostLevel;
        QuestEventBus.OnArtifactCollected += HandleArtifact;
        QuestEventBus.OnMapCleared += HandleMapCleared;
        QuestEventBus.OnChestOpened += HandleChestOpened;
        QuestEventBus.OnFoxUsed += HandleFoxUsed;
        QuestEventBus.OnBellRung += HandleBellRung;
        QuestEventBus.OnLairCleared += HandleLairCleared;
        QuestEventBus.OnShrineActivated += HandleShrineActivated;
        QuestEventBus.OnBagCollected += HandleBagCollected;
        QuestEventBus.OnQuestCompleted += HandleQuestCompletedMeta;
        QuestEventBus.OnSessionTimeElapsed += HandleSessionTime;
        QuestEventBus.OnSessionEnded += HandleSessionEnded;
    }

    /// <summary>
    /// The bus events are reached through the QuestEventBus type, so each handler added in OnEnable
    /// must be removed here. Otherwise the bus keeps calling this component after it is disabled or
    /// destroyed.
    /// </summary>
    private void OnDisable()
    {
        QuestEventBus.OnMobKilled -= HandleMobKilled;
        QuestEventBus.OnWeaponLevelReached -= HandleWeaponLevel;
        QuestEventBus.OnHeroLevelReached -= HandleHeroLevel;
        QuestEventBus.OnBoostLevelReached -= HandleBoostLevel;
        QuestEventBus.OnArtifactCollected -= HandleArtifact;
        QuestEventBus.OnMapCleared -= HandleMapCleared;
        QuestEventBus.OnChestOpened -= HandleChestOpened;
        QuestEventBus.OnFoxUsed -= HandleFoxUsed;
        QuestEventBus.OnBellRung -= HandleBellRung;
        QuestEventBus.OnLairCleared -= HandleLairCleared;
        QuestEventBus.OnShrineActivated -= HandleShrineActivated;
        QuestEventBus.OnBagCollected -= HandleBagCollected;
        QuestEventBus.OnQuestCompleted -= HandleQuestCompletedMeta;
        QuestEventBus.OnSessionTimeElapsed -= HandleSessionTime;
        QuestEventBus.OnSessionEnded -= HandleSessionEnded;
    }

    #endregion

    #region Public API

    /// <summary>
    /// Grants only a completed quest that is not yet rewarded. The rewarded flag is set before the
    /// rewards are granted.
    /// </summary>
    public void ClaimReward(QuestDefinition quest)
    {
        if (!QuestProgressRepository.IsCompleted(quest)) return;
        if (QuestProgressRepository.IsRewarded(quest)) return;

        QuestProgressRepository.MarkRewarded(quest);
        QuestRewardGranter.Grant(quest.rewards);
    }

    #endregion

    #region Event handlers

    private void HandleMobKilled(MobKilledArgs args)
    {
        // Every quest is tested against this one kill; completed quests are skipped, so progress
        // stops changing once a quest is done.
        foreach (QuestDefinition def in _database.Quests)
        {
            if (QuestProgressRepository.IsCompleted(def)) continue;

            switch (def.condition)
            {
                // Any kill counts here, boss or not, adding one.
                case KillMobsTotalQuestCondition:
                    AddProgressAndNotify(def, 1);
                    break;

                case KillSpecificMobsTotalQuestCondition c:
                    // The victim must equal one of the listed names ignoring case; a null or empty
                    // list never matches.
                    if (IsNameMatch(args.VictimName, c.mobNames))
                        AddProgressAndNotify(def, 1);
                    break;

                case KillBossTotalQuestCondition c:
                    if (args.IsBoss && IsNameEqual(args.VictimName, c.bossName))
                        AddProgressAndNotify(def, 1);
                    break;

                case KillWithWeaponQuestCondition c:
                    if (args.KillerWeapon.HasValue && args.KillerWeapon.Value == c.weaponType)
                        AddProgressAndNotify(def, 1);
                    break;

                // Compares the killer's hero id with the condition hero's factionId; an empty id
                // on either side never matches.
                case KillWithHeroTotalQuestCondition c:
                    if (IsNameEqual(args.KillerHeroId, c.heroDefinition.factionId))
                        AddProgressAndNotify(def, 1);
                    break;

                // The kill counts only if the boss's spawn time is not negative and the kill comes
                // within timeLimitSeconds of it. Example: spawn at 120 s, _sessionElapsed at 170 s
                // and a limit of 60 give 50 <= 60, so the kill counts.
                case BossKillTimedQuestCondition c:
                    if (args.IsBoss && IsNameEqual(args.VictimName, c.bossName)
                        && args.BossSpawnSessionTime >= 0f
                        && (_sessionElapsed - args.BossSpawnSessionTime) <= c.timeLimitSeconds)
                    {
                        // Progress is set to 1, not added, so repeated fast kills leave it at 1.
                        SetProgressAndNotify(def, 1);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Level quests store the level reached, not a count: a weapon reaching level 5 sets progress
    /// to 5.
    /// </summary>
    private void HandleWeaponLevel(WeaponLevelArgs args)
    {
        foreach (QuestDefinition def in _database.Quests)
        {
            if (def.condition is WeaponLevelQuestCondition c
                && !QuestProgressRepository.IsCompleted(def)
                && c.weaponType == args.WeaponType)
            {
                SetProgressAndNotify(def, args.NewLevel);
            }
        }
    }

    /// <summary>
    /// Same set-to-level rule as for weapons, matched by the hero definition's factionId.
    /// </summary>
    private void HandleHeroLevel(HeroLevelArgs args)
    {
        foreach (QuestDefinition def in _database.Quests)
        {
            if (def.condition is HeroLevelQuestCondition c
                && !QuestProgressRepository.IsCompleted(def)
                && c.heroDefinition.factionId == args.FactionId)
            {
                SetProgressAndNotify(def, args.NewLevel);
            }
        }
    }

    /// <summary>
    /// Same set-to-level rule, matched by the boost preset's SystemId.
    /// </summary>
    private void HandleBoostLevel(BoostLevelArgs args)
    {
        foreach (QuestDefinition def in _database.Quests)
        {
            if (def.condition is BoostLevelQuestCondition c
                && !QuestProgressRepository.IsCompleted(def)
                && c.boostPreset.SystemId == args.BoostSystemId)
            {
                SetProgressAndNotify(def, args.NewLevel);
            }
        }
    }

    /// <summary>
    /// Each artifact of the condition's preset, matched by SystemId, adds one.
    /// </summary>
    private void HandleArtifact(ArtifactCollectedArgs args)
    {
        foreach (QuestDefinition def in _database.Quests)
        {
            if (def.condition is ArtifactCollectQuestCondition c
                && !QuestProgressRepository.IsCompleted(def)
                && c.artifactPreset.SystemId == args.ArtifactSystemId)
            {
                AddProgressAndNotify(def, 1);
            }
        }
    }

    /// <summary>
    /// Map ids are compared with ==, which is case-sensitive, unlike the name checks for kills.
    /// </summary>
    private void HandleMapCleared(MapClearedArgs args)
    {
        foreach (QuestDefinition def in _database.Quests)
        {
            if (def.condition is MapClearQuestCondition c
                && !QuestProgressRepository.IsCompleted(def)
                && c.mapId == args.MapId)
            {
                AddProgressAndNotify(def, 1);
            }
        }
    }

    /// <summary>
    /// Chests, foxes, bells, lairs, shrines and bags each add one to every unfinished quest with
    /// the matching total-count condition; the event args are not checked.
    /// </summary>
    private void HandleChestOpened(ChestOpenedArgs args)
    {
        foreach (QuestDefinition def in _database.Quests)
        {
            if (def.condition is OpenChestsTotalQuestCondition && !QuestProgressRepository.IsCompleted(def))
                AddProgressAndNotify(def, 1);
        }
    }

    private void HandleFoxUsed()
    {
        foreach (QuestDefinition def in _database.Quests)
        {
            if (def.condition is UseFoxesTotalQuestCondition && !QuestProgressRepository.IsCompleted(def))
                AddProgressAndNotify(def, 1);
        }
    }

    private void HandleBellRung()
    {
        foreach (QuestDefinition def in _database.Quests)
        {
            if (def.condition is UseBellsTotalQuestCondition && !QuestProgressRepository.IsCompleted(def))
                AddProgressAndNotify(def, 1);
        }
    }

    private void HandleLairCleared()
    {
        foreach (QuestDefinition def in _database.Quests)
        {
            if (def.condition is ClearLairsTotalQuestCondition && !QuestProgressRepository.IsCompleted(def))
                AddProgressAndNotify(def, 1);
        }
    }

    private void HandleShrineActivated()
    {
        foreach (QuestDefinition def in _database.Quests)
        {
            if (def.condition is ShrineActivateQuestCondition && !QuestProgressRepository.IsCompleted(def))
                AddProgressAndNotify(def, 1);
        }
    }

    private void HandleBagCollected()
    {
        foreach (QuestDefinition def in _database.Quests)
        {
            if (def.condition is BagCollectQuestCondition && !QuestProgressRepository.IsCompleted(def))
                AddProgressAndNotify(def, 1);
        }
    }

    /// <summary>
    /// Every completed quest adds one to each unfinished complete-N-quests quest, including
    /// completions raised by this service; completedQuestId is not checked. If that completes such
    /// a quest, another completion is posted and this handler runs again. Because completed quests
    /// are skipped, the chain ends.
    /// </summary>
    private void HandleQuestCompletedMeta(string completedQuestId)
    {
        foreach (QuestDefinition def in _database.Quests)
        {
            if (def.condition is CompleteQuestsTotalQuestCondition && !QuestProgressRepository.IsCompleted(def))
                AddProgressAndNotify(def, 1);
        }
    }

    /// <summary>
    /// Stores the time for timed boss kills. Then it sets each unfinished survive quest's progress
    /// to whole elapsed seconds, so 125.8 s gives 125.
    /// </summary>
    private void HandleSessionTime(float totalElapsedSeconds)
    {
        _sessionElapsed = totalElapsedSeconds;

        int flooredSeconds = Mathf.FloorToInt(totalElapsedSeconds);
        // Iterates a copy because completing a survive quest rebuilds _surviveQuests inside the
        // loop, and changing a List during foreach throws.
        foreach (QuestDefinition def in _surviveQuests.ToArray())
        {
            if (!QuestProgressRepository.IsCompleted(def))
                SetProgressAndNotify(def, flooredSeconds);
        }
    }

    /// <summary>
    /// Zeroes the boss timing base, resets session progress in the repository and rebuilds the
    /// survive cache.
    /// </summary>
    private void HandleSessionEnded()
    {
        _sessionElapsed = 0f;
        QuestProgressRepository.ResetAllSession();
        RebuildSurviveCache();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Collects every survive-time quest, completed or not, because HandleSessionTime filters
    /// completed ones. A null database leaves the cache empty.
    /// </summary>
    private void RebuildSurviveCache()
    {
        _surviveQuests.Clear();
        if (_database == null) return;

        foreach (QuestDefinition def in _database.Quests)
        {
            if (def.condition is SurviveTimeQuestCondition)
                _surviveQuests.Add(def);
        }
    }

    private void AddProgressAndNotify(QuestDefinition quest, int delta)
    {
        QuestProgressRepository.AddProgress(quest, delta);
        NotifyAndCheckCompletion(quest);
    }

    private void SetProgressAndNotify(QuestDefinition quest, int value)
    {
        QuestProgressRepository.SetProgress(quest, value);
        NotifyAndCheckCompletion(quest);
    }

    /// <summary>
    /// OnProgressChanged fires on every change. The completion steps run only while IsCompleted is
    /// true and the quest is not yet recorded by id. MarkCompleted, OnQuestCompleted and the bus
    /// post then run in that order.
    /// </summary>
    private void NotifyAndCheckCompletion(QuestDefinition quest)
    {
        OnProgressChanged?.Invoke(quest);

        if (QuestProgressRepository.IsCompleted(quest) && !QuestProgressRepository.IsCompletedById(quest.questId))
        {
            QuestProgressRepository.MarkCompleted(quest);
            OnQuestCompleted?.Invoke(quest);
            // Posting to the bus lets HandleQuestCompletedMeta count this completion toward
            // complete-N-quests quests.
            QuestEventBus.RaiseQuestCompleted(quest.questId);

            if (quest.condition is SurviveTimeQuestCondition)
                RebuildSurviveCache();
        }
    }

    /// <summary>
    /// Both names must be non-empty and equal ignoring case, so two empty names do not match.
    /// </summary>
    private static bool IsNameEqual(string a, string b)
        => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True at the first listed name equal to victimName; a null or empty list gives false.
    /// </summary>
    private static bool IsNameMatch(string victimName, string[] names)
    {
        if (names == null || names.Length == 0) return false;
        foreach (string n in names)
            if (IsNameEqual(victimName, n)) return true;
        return false;
    }

    #endregion
}
