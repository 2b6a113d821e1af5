/*
 * Plays localized voice lines for the local player's unit when game events happen: death, builds,
 * artifacts, pickups, bell use, stage changes, idling and boss events. Start picks a voice set for
 * the selected locale, sizes the per-trigger cooldown and play-count lists, and subscribes to the
 * event sources. OnDestroy unsubscribes from them again. Each event handler, and the idle timer in
 * Update, calls Play. Play keeps the shared state: the time of the last line, each trigger's next
 * allowed time and each trigger's play count.
 */
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using TorreTo.Audio;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Random = UnityEngine.Random;

public class VoiceModule : SoundEventPlayer
{
    public Unit Unit;
    /// <summary>
    /// Used as the fallback in UpdateLocale when no entry's Locale matches the selected locale
    /// code.
    /// </summary>
    [Tooltip("Первый элемент используется для всех языков без своей озвучки.")]
    public List<VoiceLinesData> VoiceLinesDataList;
    /// <summary>
    /// Stays null if VoiceLinesDataList is empty, and Play then returns without doing anything.
    /// </summary>
    private VoiceLinesData _currentVoiceLinesData;

    #region параметры условий срабатывания

    /// <summary>
    /// Шанс срабатывания
    /// </summary>
    public float PlayChance = 0.3f;
    /// <summary>
    /// Время общей задержки срабатывания для всех.
    /// </summary>
    public float GlobalCooldownDuration = 300f;
    /// <summary>
    /// Время задержки срабатывания типа триггера 
    /// </summary>
    public Vector2 TriggerCooldownDurationMinMax = new Vector2(100f, 300f);
    /// <summary>
    /// Максимальное количество срабатываний типа триггера до рестарта.
    /// </summary>
    public int MaxPlayCount = 1;
    /// <summary>
    /// Продолжительность бездействия игрока для срабатывания бездействия.
    /// </summary>
    public float IdleDurationTrigger = 10f;

    /// <summary>
    /// Compared each frame with the current position to detect that the unit is not moving.
    /// </summary>
    private Vector3 _lastPosition = Vector3.zero;
    private float _idleTimeCounter = 0f;

    /// <summary>
    /// Set far in the past so the global cooldown check in Play lets the first line through,
    /// because -1000 + 300 is less than any Time.time.
    /// </summary>
    private float _lastPlayTime = -1000f;
    /// <summary>
    /// Holds the highest artifact count seen so far, so that only an increase triggers a line.
    /// </summary>
    private int _lastArtifactsCount = 0;

    /// <summary>
    /// Both lists are indexed by (int)TriggerTypes and filled in Start, so Play must not run before
    /// Start.
    /// </summary>
    private List<float> _nextTriggersPlayTime;
    private List<int> _triggersPlaysCounter;
    

    public enum TriggerTypes
    {
        Death,
        Build,
        Artifact,
        PickupMagnet,
        PickupHealing,
        PickupAttackSpeed,
        PickupExpBoost,
        BellUsage,
        StageChange,
        Idle,
        BossSpawn,
        BossDefeated
    }

    #endregion

    private void Start()
    {
        LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
        UpdateLocale();
        // One slot per enum value, so a new TriggerTypes member gets its own cooldown and counter
        // automatically.
        int triggersCount = System.Enum.GetValues(typeof(TriggerTypes)).Length;
        _nextTriggersPlayTime = new List<float>(triggersCount);
        _triggersPlaysCounter = new List<int>(triggersCount);
        for (int i = 0; i < triggersCount; i++)
        {
            _nextTriggersPlayTime.Add(-1000f);
            _triggersPlaysCounter.Add(0);
        }
        Unit.Damageable.Died += OnDie;
        BossModule.OnBossSpawned += OnBossSpawn;
        BossModule.OnBossDefeated += OnBossDefeated;
        TeamUnitBuffPresetService.OnTeamBuffsChanged += OnTeamBuffsChanged;
        GameStageManager.I.OnStageChanged += OnStageChanged;
        // Each subscription here is matched by an unsubscribe in OnDestroy, so these static events
        // do not keep calling a destroyed component.
        PlayerBaseManager.I.BaseLevelChanged += OnBaseLevelChanged;
    }

    private void OnDestroy()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
        Unit.Damageable.Died -= OnDie;
        BossModule.OnBossSpawned -= OnBossSpawn;
        BossModule.OnBossDefeated -= OnBossDefeated;
        TeamUnitBuffPresetService.OnTeamBuffsChanged -= OnTeamBuffsChanged;
        GameStageManager.I.OnStageChanged -= OnStageChanged;
        PlayerBaseManager.I.BaseLevelChanged -= OnBaseLevelChanged;
    }

    private void Update()
    {
        // The counter grows while the position is unchanged. On the first still frame after it
        // reaches IdleDurationTrigger, it resets to 0 and tries an Idle line. With the default of
        // 10, this happens after about 10 seconds of standing still. Any movement resets the
        // counter.
        if (_lastPosition == transform.position)
        {
                if (_idleTimeCounter < IdleDurationTrigger)
                {
                _idleTimeCounter += Time.deltaTime;
            }
            else
            {
                _idleTimeCounter = 0f;
                Play(TriggerTypes.Idle);
            }
        }
        else
        {
            _idleTimeCounter = 0f;
        }

        _lastPosition = transform.position;
    }

    private void OnSelectedLocaleChanged(UnityEngine.Localization.Locale locale)
    {
        UpdateLocale();
    }

    private void UpdateLocale()
    {
        // With an empty list, nothing is selected and the current voice set keeps its old value.
        if(VoiceLinesDataList.Count == 0) return;
        string localeCode = LocalizationSettings.SelectedLocale.Identifier.Code;
        // Locale codes are compared case-insensitively, and the first matching entry wins.
        _currentVoiceLinesData = VoiceLinesDataList.FirstOrDefault(v => v.Locale.ToLower() == localeCode.ToLower());
        if (_currentVoiceLinesData == null)
        {
            _currentVoiceLinesData = VoiceLinesDataList[0];
        }
    }

    /// <summary>
    /// Only the local player's unit speaks. Unless isForce is set, three checks must pass: the
    /// global cooldown since the last line, the trigger's play count below MaxPlayCount and its own
    /// cooldown elapsed, and a roll under PlayChance (about 30% at 0.3). Cooldowns and counters are
    /// updated only when a path is actually found and played.
    /// </summary>
    public void Play(TriggerTypes trigger, bool isForce = false)
    {
        Unit localPlayerUnit = PlayerGameDataManager.I.GetLocalPlayerUnit();
        if (Unit != localPlayerUnit) return; 
        if (_currentVoiceLinesData == null) return;
        if (!isForce)
        {
            if (_lastPlayTime + GlobalCooldownDuration > Time.time) return; 
            if (_triggersPlaysCounter[(int)trigger] >= MaxPlayCount || _nextTriggersPlayTime[(int)trigger] > Time.time) return;
            // Random.value is in [0, 1], so a PlayChance of 1 always passes and 0 almost never
            // does.
            if (Random.value > PlayChance) return;    
        }
        
        VoiceLinesData.VoiceLine voiceLine = _currentVoiceLinesData.VoiceLines.FirstOrDefault(v => v.Trigger == trigger);
        if (voiceLine != null)
        {
            string path = voiceLine.Paths.RandomElement();
            if (path != null)
            {
                _lastPlayTime = Time.time;
                // The trigger's cooldown is drawn between x and y. With the defaults, the same
                // trigger waits 100 to 300 seconds before it can play again.
                _nextTriggersPlayTime[(int)trigger] = Time.time + Random.Range(TriggerCooldownDurationMinMax.x, TriggerCooldownDurationMinMax.y);
                // With MaxPlayCount 1, each trigger plays at most once, because nothing shown here
                // resets the counters.
                _triggersPlaysCounter[(int)trigger] += 1;
                RuntimeManager.PlayOneShotAttached(path, Unit.gameObject);
            }
        }
    }
    
    public void OnBuildingUpgrade()
    {
        Play(TriggerTypes.Build);
    }

    /// <summary>
    /// Ignores records from other teams and anything built while the base level is below 1.
    /// </summary>
    private void OnBuiltBuildings(Unity.Netcode.NetworkListEvent<PlayerBaseManager.BuiltBuildingRecord> changeEvent)
    {
        if (changeEvent.Value.Team != Unit.Team) return;
        if(PlayerBaseManager.I.BaseLevel < 1) return;
        Play(TriggerTypes.Build);
    }

    private void OnDie(IDamageable iDamageable)
    {
        Play(TriggerTypes.Death);
    }
    
    private void OnBaseLevelChanged(int level)
    {
        // Levels 0 and 1 are ignored, so only upgrades past the first level produce a Build line.
        if (level <= 1) return;
        Play(TriggerTypes.Build);
    }
    
    /// <summary>
    /// Counts the ItemBuffPreset entries in the team's buff list for this unit's team. A line is
    /// tried only when the count grows past the last seen value, and the new count is stored before
    /// Play runs.
    /// </summary>
    private void OnTeamBuffsChanged(PlayerTeam team, IReadOnlyList<TeamUnitBuffPreset> list)
    {
        if (Unit.Team != team) return;
        int artifactsCount = 0;
        foreach (TeamUnitBuffPreset t in list)
        {
            if (t is ItemBuffPreset) artifactsCount++;
        }
        if (artifactsCount > _lastArtifactsCount)
        {
            _lastArtifactsCount = artifactsCount;
            Play(TriggerTypes.Artifact);
        }
    }
    
    /// <summary>
    /// A magnet returns at once. A buff item is matched by the stat of its first modifier only, and
    /// stats other than the two listed produce no line. HP items are checked only when the item is
    /// not a buff.
    /// </summary>
    public void OnCollectItem(CollectibleItemBase collectibleItemBase)
    {
        if (collectibleItemBase is CollectableItemMagnet)
        {
            Play(TriggerTypes.PickupMagnet);
            return;
        }
        
        CollectableItemBuff buff = collectibleItemBase as CollectableItemBuff;
        if (buff != null)
        {
            StatModifierDefinition statDefinition = buff.buffDefinition.modifiers[0];
            if (statDefinition != null)
            {
                switch (statDefinition.stat)
                {
                    case StatType.MovementSpeed:
                        Play(TriggerTypes.PickupAttackSpeed);
                        return; 
                    case StatType.ExperienceBonus:
                        Play(TriggerTypes.PickupExpBoost);
                        return; 
                }
            }
        }
        else if (collectibleItemBase is CollectableItemHP)
        {
            Play(TriggerTypes.PickupHealing);
        }
    }

    public void OnBellUsage()
    {
        Play(TriggerTypes.BellUsage);
    }

    public void OnStageChanged(int prev, int cur)
    {
        Play(TriggerTypes.StageChange);
    }

    private void OnBossSpawn(Unit unit)
    {
        Play(TriggerTypes.BossSpawn);
    }
    
    private void OnBossDefeated(Unit unit)
    {
        Play(TriggerTypes.BossDefeated);
    }
}
