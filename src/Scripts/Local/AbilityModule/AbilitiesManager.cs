using System;
using System.Collections.Generic;
using System.Linq;
using FMOD.Studio;
using UnityEngine;
using UnityEngine.VFX;
using Unity.Netcode;
using JetBrains.Annotations;
using UnityEngine.Serialization;

/// <summary>
/// Менеджер способностей (Сетевой).
/// Управляет активными и пассивными способностями для всех игроков.
/// Способности определяются фракцией игрока и создаются сетево.
/// </summary>
[RequireComponent(typeof(NetworkObject))]
public class AbilitiesManager : MatchNetworkObject, IService
{
    [Header("UI refs")]
    public UIAbilitiesPanel abilityUIPrefab;
    private bool _localAbilitiesUISpawned = false;
    private PlayerGameDataManager _playerGameDataManager;
    public static Action<PlayerTeam> AbilitiesInitialized;
    public static Action<PlayerTeam, AbilityDefinition> AbilityUsed;
    public static AbilitiesManager I => ServiceLocator.I.GetService<AbilitiesManager>();

    /// <summary>
    /// Внутренний класс для хранения данных о способностях игрока.
    /// </summary>
    [Serializable]
    private class PlayerAbilities
    {
        public PassiveAbilityDefinition PassiveDef;
        public PassiveAbilityRuntime PassiveRuntime;
        public readonly List<AbilityDefinition> Slots = new List<AbilityDefinition>();
    }

    [Header("Mana Settings")]
    [SerializeField] private float defaultManaRegenPerSecond = 1f;

    private readonly Dictionary<PlayerTeam, PlayerAbilities> _players = new();

    // Сетевые переменные для синхронизации кулдаунов
    [SerializeField] private NetworkVariable<double> _p1Slot0CdUntil = new(0), _p1Slot1CdUntil = new(0);
    /// <summary>
    /// Durations are stored next to the end times so the UI fraction uses the length actually
    /// applied, including dynamic cooldowns, not the definition's base value.
    /// </summary>
    [SerializeField] private NetworkVariable<float> _p1Slot0CdDuration = new(0f), _p1Slot1CdDuration = new(0f);
    [SerializeField] private NetworkVariable<double> _p2Slot0CdUntil = new(0), _p2Slot1CdUntil = new(0);
    [SerializeField] private NetworkVariable<float> _p2Slot0CdDuration = new(0f), _p2Slot1CdDuration = new(0f);
    [SerializeField] private NetworkVariable<double> _p3Slot0CdUntil = new(0), _p3Slot1CdUntil = new(0);
    [SerializeField] private NetworkVariable<float> _p3Slot0CdDuration = new(0f), _p3Slot1CdDuration = new(0f);
    [SerializeField] private NetworkVariable<double> _p4Slot0CdUntil = new(0), _p4Slot1CdUntil = new(0);
    [SerializeField] private NetworkVariable<float> _p4Slot0CdDuration = new(0f), _p4Slot1CdDuration = new(0f);

    private void OnEnable()
    {
        // подписка на сервисы можно переиничиализировать здесь потому что это обект сцены
        TeamUnitBuffPresetService.OnTeamBuffsChanged += HandleTeamBuffsChanged;
    }

    private void OnDisable()
    {
        // отписка от сервисов при отключении компонента
        TeamUnitBuffPresetService.OnTeamBuffsChanged -= HandleTeamBuffsChanged;
    }

    private List<TeamUnitBuffPreset> _lastTeamBuffs = new();

    private void HandleTeamBuffsChanged(PlayerTeam team,
        IReadOnlyList<TeamUnitBuffPreset> list)
    {
        if (team != PlayerGameDataManager.I.localPlayerTeam) return;

        var newList = list.ToList();
        // A shorter list truncates the tracked copy, so entries added again at those indices get
        // new runtimes. Runtimes created earlier are not removed here.
        if (newList.Count < _lastTeamBuffs.Count) _lastTeamBuffs.RemoveRange(newList.Count, _lastTeamBuffs.Count - newList.Count);
        var unit = PlayerGameDataManager.I.GetLocalPlayerUnit();

        // With no local unit nothing is recorded, so the next event retries every entry that was
        // not applied.
        if (unit)
        {
            var abilityModule = unit.Abilities;
            // Добавляем только новые элементы (с индекса _lastTeamBuffs.Count)

            for (int i = _lastTeamBuffs.Count; i <= newList.Count - 1; i++)
            {
                var team1 = newList[i];
                foreach (var preset in team1.passiveAbilities)
                {
                    preset.CreateRuntimeClient(unit, abilityModule);
                }

                _lastTeamBuffs.Add(team1);
            }
        }
    }

    /// <summary>
    /// Регистрирует способности для игрока на основе его фракции
    /// </summary>
    public void EnsurePlayerRegistered(PlayerGameDataManager.PlayerData playerData)
    {
        var unit = playerData.playerUnit;
        if (!unit) return;


        var module = unit.Abilities;
        var team = playerData.team;
        if (unit == null || module == null) return;

        // Получаем фракцию игрока
        var faction = FactionManager.I.GetTeamFaction(team);

        // A fresh entry replaces any earlier one for this team, so registering again drops the
        // previous passive runtime reference.
        var d = new PlayerAbilities();

        if (faction != null)
        {
            if (d.Slots.Count < 1)
            {
                d.Slots.Add(faction.primaryAbility);
            }
            else
            {
                d.Slots[0] = faction.primaryAbility;
            }

            d.PassiveDef = faction.passiveAbility;
            
           
        }

        // Создаем пассивную способность только на сервере
        if (IsServer && d.PassiveDef != null)
        {
            d.PassiveRuntime = d.PassiveDef.CreateRuntime(unit, module);
        }

        // The team is stored even when the faction is null; it then has no slots, and CanCast
        // returns false for every index.
        _players[team] = d;
        
        
        AbilitiesInitialized?.Invoke(team);
    }

    // ─────────────────────────── Public API ─────────────────────────────
    public void AddPassiveAbility(PlayerTeam team, PassiveAbilityDefinition passiveDef)
    {
        if (!IsServer) return;

        var unit = _playerGameDataManager.GetTeamHeroUnit(team);
        try
        {
            // The created runtime is not stored in _players, so GetPassiveRuntime does not return
            // it. A failure is logged and not rethrown.
            passiveDef.CreateRuntime(unit, unit.Abilities);
        }
        catch (Exception)
        {
            Debug.LogError("Ошибка при создании пассивной способности для команды " + team +
                           ": " + passiveDef + " " + unit?.Abilities);
        }
    }

    /// <summary>
    /// Возвращает определение способности для указанного юнита по индексу.
    /// </summary>
    public AbilityDefinition GetAbility(Unit unit, int index)
    {
        // A null unit maps to Neutral, which the client path never registers.
        var data = GetData(unit?.Team ?? PlayerTeam.Neutral);
        if (data == null) return null;
        if (index < 0 || index >= data.Slots.Count) return null;
        return data.Slots[index];
    }

    /// <summary>
    /// Возвращает пассивную способность юнита.
    /// </summary>
    public PassiveAbilityRuntime GetPassiveRuntime(Unit unit)
    {
        return GetData(unit?.Team ?? PlayerTeam.Neutral)?.PassiveRuntime;
    }

    /// <summary>
    /// Проверяет, может ли юнит использовать активную способность.
    /// </summary>
    public bool CanCast(Unit unit, int index)
    {
        if (unit == null || unit.IsDead) return false;

        // На клиенте гарантируем, что слоты/кд есть, даже если создание происходит позже
        if (!IsServer)
        {
            // Slots are rebuilt from the faction here because a cast check can run before the sync
            // RPC arrives.
            EnsureClientSideDataForTeam(unit.Team);
        }

        var data = GetData(unit.Team);
        if (data == null) return false;
        if (index < 0 || index >= data.Slots.Count) return false;

        _ = data.Slots[index];

        // Server time is the clock the server uses when writing end times, so client and server
        // compare against the same base. This check only advises; TryServerCast checks again.
        var now = NetworkManager.ServerTime.Time;
        if (IsAbilityOnCooldown(unit.Team, index, now)) return false;

        return true;
    }

    /// <summary>
    /// Попытка использовать активную способность на сервере.
    /// </summary>
    public bool TryServerCast(Unit unit, int index)
    {
        if (!IsServer || unit.IsDead) return false;
        var a = GetData(unit.Team);
        var def = a.Slots[index];
        if (!def) return false;

        var now = NetworkManager.ServerTime.Time;
        if (IsAbilityOnCooldown(unit.Team, index, now)) return false;

        // сама активка отвечает за свой кд, и движется по нему
        if (!def.ServerExecute(unit)) return false;
        // When this is false, the cooldown is expected to be started later through
        // StartAbilityCooldown. The passive hook and AbilityUsed still fire now, after a
        // successful execute.
        if (def.StartCooldownImmediately)
        {
            // Passing the same now used for the cooldown check keeps the check and the stored end
            // time on one timestamp.
            StartAbilityCooldown(unit, def, now);
        }

        a.PassiveRuntime?.OnActiveAbilityCast(def);
        
        AbilityUsed?.Invoke(unit.Team, def);

        return true;
    }

    /// <summary>
    /// Запускает кулдаун способности.
    /// </summary>
    public void StartAbilityCooldown(Unit unit, AbilityDefinition def, double? customNow = null)
    {
        if (!IsServer || unit == null || def == null) return;

        var data = GetData(unit.Team);
        if (data == null) return;

        var slotIndex = GetAbilitySlotIndex(unit.Team, def);
        if (slotIndex < 0) return;

        double now = (customNow.HasValue ? customNow.Value :
            (NetworkManager != null ? NetworkManager.ServerTime.Time : Time.timeAsDouble));
        float cdToApply = def.cooldownSeconds; 

        // Если это интерфейс динамического КД — возьмём значение из него
        var dynCd = def as IAbilityDynamicCooldown;
        if (dynCd != null)
        {
            cdToApply = dynCd.GetCooldownToApply();
        }

        // Кламп на всякий (неотрицательно)
        cdToApply = Mathf.Max(0f, cdToApply);
        // Example: now 100 and a cooldown of 8 store until 108 and duration 8. The clamp keeps
        // until from landing before now.
        SetCooldownNetworkValues(unit.Team, slotIndex, now + cdToApply, cdToApply);
    }

    /// <summary>
    /// Возвращает долю оставшегося кулдауна способности.
    /// </summary>
    public float GetCooldownFraction(PlayerTeam team, AbilityDefinition def)
    {
        if (def == null) return 0f;
        var slotIndex = GetAbilitySlotIndex(team, def);
        if (slotIndex < 0) return 0f;

        var until = GetCooldownUntil(team, slotIndex);
        var duration = GetCooldownDuration(team, slotIndex);
        // Example: until 12, now 9, stored duration 6 gives 3 / 6 = 0.5. With duration and
        // cooldownSeconds both 0 and time remaining, the division gives infinity, which clamps to
        // 1.
        if (duration <= 0f) duration = def.cooldownSeconds;

        var now = NetworkManager.ServerTime.Time;
        var remaining = until - now;
        if (remaining <= 0d) return 0f;

        return Mathf.Clamp01((float)(remaining / duration));
    }

    // ─────────────────────────── Private methods ───────────────────────────

    /// <summary>
    /// Находит индекс слота способности в данных игрока.
    /// </summary>
    private int GetAbilitySlotIndex(PlayerTeam team, AbilityDefinition def)
    {
        var data = GetData(team);
        if (data == null || def == null) return -1;
        
        for (int i = 0; i < data.Slots.Count; i++)
        {
            // Definitions are matched by reference, and the first match wins if the same
            // definition sits in two slots.
            if (data.Slots[i] == def) return i;
        }

        return -1;
    }

    public int GetAbilitySlotIndexPublic(PlayerTeam team, AbilityDefinition def)
    {
        return GetAbilitySlotIndex(team, def);
    }

    /// <summary>
    /// Устанавливает сетевые значения кулдаунов способностей.
    /// </summary>
    private void SetCooldownNetworkValues(PlayerTeam team, int defSlotIndex, double until, float duration)
    {
        if (defSlotIndex < 0) return;

        // Only four teams with slots 0 and 1 have storage; writes for any other team or index are
        // dropped without error.
        switch (team)
        {
            case PlayerTeam.Player1:
                if (defSlotIndex == 0)
                {
                    _p1Slot0CdUntil.Value = until;
                    _p1Slot0CdDuration.Value = duration;
                }
                else if (defSlotIndex == 1)
                {
                    _p1Slot1CdUntil.Value = until;
                    _p1Slot1CdDuration.Value = duration;
                }

                break;
            case PlayerTeam.Player2:
                if (defSlotIndex == 0)
                {
                    _p2Slot0CdUntil.Value = until;
                    _p2Slot0CdDuration.Value = duration;
                }
                else if (defSlotIndex == 1)
                {
                    _p2Slot1CdUntil.Value = until;
                    _p2Slot1CdDuration.Value = duration;
                }

                break;
            case PlayerTeam.Player3:
                if (defSlotIndex == 0)
                {
                    _p3Slot0CdUntil.Value = until;
                    _p3Slot0CdDuration.Value = duration;
                }
                else if (defSlotIndex == 1)
                {
                    _p3Slot1CdUntil.Value = until;
                    _p3Slot1CdDuration.Value = duration;
                }

                break;
            case PlayerTeam.Player4:
                if (defSlotIndex == 0)
                {
                    _p4Slot0CdUntil.Value = until;
                    _p4Slot0CdDuration.Value = duration;
                }
                else if (defSlotIndex == 1)
                {
                    _p4Slot1CdUntil.Value = until;
                    _p4Slot1CdDuration.Value = duration;
                }

                break;
        }
    }

    /// <summary>
    /// Получает время окончания кулдауна способности.
    /// </summary>
    private double GetCooldownUntil(PlayerTeam team, int slotIndex)
    {
        // Any slot index other than 0 reads the slot 1 values, and teams outside Player1 to
        // Player4 always read 0, which counts as ready.
        return team switch
        {
            PlayerTeam.Player1 => slotIndex == 0 ? _p1Slot0CdUntil.Value : _p1Slot1CdUntil.Value,
            PlayerTeam.Player2 => slotIndex == 0 ? _p2Slot0CdUntil.Value : _p2Slot1CdUntil.Value,
            PlayerTeam.Player3 => slotIndex == 0 ? _p3Slot0CdUntil.Value : _p3Slot1CdUntil.Value,
            PlayerTeam.Player4 => slotIndex == 0 ? _p4Slot0CdUntil.Value : _p4Slot1CdUntil.Value,
            _ => 0d
        };
    }

    /// <summary>
    /// Получает длительность кулдауна способности.
    /// </summary>
    private float GetCooldownDuration(PlayerTeam team, int slotIndex)
    {
        return team switch
        {
            PlayerTeam.Player1 => slotIndex == 0 ? _p1Slot0CdDuration.Value : _p1Slot1CdDuration.Value,
            PlayerTeam.Player2 => slotIndex == 0 ? _p2Slot0CdDuration.Value : _p2Slot1CdDuration.Value,
            PlayerTeam.Player3 => slotIndex == 0 ? _p3Slot0CdDuration.Value : _p3Slot1CdDuration.Value,
            PlayerTeam.Player4 => slotIndex == 0 ? _p4Slot0CdDuration.Value : _p4Slot1CdDuration.Value,
            _ => 0f
        };
    }

    /// <summary>
    /// Проверяет, находится ли способность на кулдауне.
    /// </summary>
    private bool IsAbilityOnCooldown(PlayerTeam team, int slotIndex, double nowTime)
    {
        if (slotIndex < 0) return false;
        var until = GetCooldownUntil(team, slotIndex);
        // An end time of 0 is the unset default and means ready, so a slot that has never been
        // cast is never on cooldown.
        return until > 0 && nowTime < until;
    }

    /// <summary>
    /// Вызывается при спавне сетевого объекта в сети.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        _playerGameDataManager = PlayerGameDataManager.I;
    }

    // ───────────────────── UNetwork Callbacks ─────────────────────

    /// <summary>
    /// Вызывается когда все игроки зарегистрированы.
    /// Инициализирует способности для всех игроков на основе их фракций.
    /// </summary>
    protected override void OnAllPlayersRegistered()
    {
        if (!IsServer) return;
        // The manager is fetched again here rather than relying on the reference set in
        // OnNetworkSpawn.
        _playerGameDataManager = PlayerGameDataManager.I;

        foreach (var pb in _playerGameDataManager.playerBases)
        {
            EnsurePlayerRegistered(pb);
        }

        // После создания слотов сообщаем всем клиентам о способностях их команд
        SyncTeamAbilitiesClientRpc();
    }

    // ─────────────────────────── Helper methods ───────────────────────────

    /// <summary>
    /// Получает данные способностей игрока по команде.
    /// </summary>
    private PlayerAbilities GetData(PlayerTeam team)
    {
        return _players.TryGetValue(team, out var d) ? d : null;
    }

    /// <summary>
    /// Убеждается, что на клиенте есть корректная структура слотов для заданной команды.
    /// Если данных для команды ещё нет, собирает их по фракции.
    /// </summary>
    private void EnsureClientSideDataForTeam(PlayerTeam team)
    {
        if (IsServer) return; // На сервере данные создаются в EnsurePlayerRegistered

        // Если команда уже есть — выходим
        if (_players.ContainsKey(team))
        {
            return;
        }

        // Нейтральная команда не должна получать слоты способностей
        if (team == PlayerTeam.Neutral)
        {
            return;
        }

        var faction = FactionManager.I.GetTeamFaction(team);
        
        if (faction == null) return;

        var d = new PlayerAbilities();
        if (d.Slots.Count < 1)
        {
            d.Slots.Add(faction.primaryAbility);
        }
        else
        {
            d.Slots[0] = faction.primaryAbility;
        }

        d.PassiveDef = faction.passiveAbility;
        _players[team] = d;
    }

    /// <summary>
    /// Настраивает локальный UI способностей для команды.
    /// Вызывается только для локального игрока.
    /// </summary>
    private void TrySetupLocalAbilitiesUI(PlayerTeam team)
    {
        if (PlayerGameDataManager.I.localPlayerTeam != team)
        {
            Debug.LogError("Не верная команда " + PlayerGameDataManager.I.localPlayerTeam + " " + team);
            return;
        }

        // The panel is set up once per object; a second RPC only logs.
        if (_localAbilitiesUISpawned)
        {
            Debug.LogError(_localAbilitiesUISpawned);
            return;
        }

        var d = GetData(team);
        abilityUIPrefab.SetupAbilities(d.Slots[0]);
        _localAbilitiesUISpawned = true;
    }

    // ───────────────────────────── RPCs ─────────────────────────────

    /// <summary>
    /// Клиентский RPC для синхронизации способностей команды.
    /// Вызывается на сервере после инициализации всех игроков.
    /// </summary>
    [ClientRpc]
    private void SyncTeamAbilitiesClientRpc()
    {
        var localTeam = PlayerGameDataManager.I.localPlayerTeam;
        // On a host IsServer is true, so this returns at once and the UI reads the data from
        // EnsurePlayerRegistered. The data must exist before the UI setup below reads Slots[0].
        EnsureClientSideDataForTeam(localTeam);

        // На клиентах сетевые переменные уже обновлены по значению.
        TrySetupLocalAbilitiesUI(localTeam);
        
    }
}
