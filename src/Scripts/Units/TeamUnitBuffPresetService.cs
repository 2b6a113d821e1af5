/*
 * Keeps a networked record of each player team's chosen buff presets, applies them to units on the
 * server and builds randomized offers on clients. For each team, three server-written lists hold
 * preset ids, rarities and encoded weapon mods at shared indexes, and a byte holds the bonus slot
 * counts. ApplyPresetForTeamServerRpc appends rarity and mods before the id. That way the id
 * list's change handlers can read them when they apply the preset to existing units, raise quest
 * events and broadcast OnTeamBuffsChanged. Units that appear later get their team's list plus
 * other teams' toAllTeams presets through ServerTryApplyPresets. Offers filter the catalogs by
 * unlocks, bans, stacking limits and slot limits, then draw luck-weighted rarities.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

public partial class TeamUnitBuffPresetService : MatchNetworkObject, IService
{
    [Header("Catalog")]
    [Tooltip("База модификаторов (ScriptableObject) со списком пресетов")]
    [SerializeField] private ModificatorsDatabase modificatorsDatabase;
    /// <summary>
    /// Catalog for shrine offers, read by AvailableShrineBuffs and by GenerateRandomPresetsForTeam
    /// when fromShrine is set. It is also part of the id lookup in FindPresetById.
    /// </summary>
    [SerializeField] private ModificatorsDatabase shrineModificatorsDatabase;
    /// <summary>
    /// Source of weapon stat upgrade cards. When it is null, no stat cards are offered and
    /// FindPresetById searches an empty sequence in its place.
    /// </summary>
    [SerializeField] private RandomWeaponPresetDatabase randomWeaponPresetDatabase;
    /// <summary>
    /// Item catalog read by AvailableItemBuffs, and through it by GetUnlockedItemBuffPresets,
    /// GetRandomItemBuffPreset and GetAllPresets.
    /// </summary>
    [SerializeField] private ItemDatabase itemDatabase;
    /// <summary>
    /// Read by FindPresetById, so ids stored from it resolve. It does not feed AvailableBuffs,
    /// AvailableShrineBuffs or AvailableItemBuffs, so no generator here offers its presets.
    /// </summary>
    [SerializeField] private ModificatorsDatabase uniqueUpgradesDatabase;

    /// <summary>
    /// Resolved through ServiceLocator on every access rather than cached, so each use pays for a
    /// lookup.
    /// </summary>
    public static TeamUnitBuffPresetService I => ServiceLocator.I.GetService<TeamUnitBuffPresetService>();

    /// <summary>
    /// Raised on every peer when a team's id list changes, and once at spawn for each non-empty
    /// list. The list passed is a fresh copy built by GetTeamSelectedBuffs, so ids that fail to
    /// resolve are already missing from it.
    /// </summary>
    public static event Action<PlayerTeam, IReadOnlyList<TeamUnitBuffPreset>> OnTeamBuffsChanged;
    /// <summary>
    /// Carries the whole packed byte for a team, which is read with the same masks as
    /// GetWeaponBonusSlotCount and GetPassiveBonusSlotCount.
    /// </summary>
    public static event Action<PlayerTeam, byte> OnBonusFlagsChanged;

    // ==============================================================
    // 1. КЭШ КОРУТИН И ПЕРИОДОВ
    // ==============================================================
    // Кэшируем корутины ожидания команды, чтобы избежать утечек памяти
    private readonly Dictionary<ulong, Coroutine> _pendingApply = new Dictionary<ulong, Coroutine>();
    // Фреймовый гейт для дедупликации быстрых повторных вызовов (ID -> FrameCount)
    private readonly Dictionary<ulong, int> _lastApplyFrame = new Dictionary<ulong, int>();

    // Выборы, ожидающие подтверждения, по командам
    private readonly Dictionary<PlayerTeam, List<TeamUnitBuffPreset>> _pendingChoices = new Dictionary<PlayerTeam, List<TeamUnitBuffPreset>>();
    // Пресеты, забаненные в текущей сессии
    private readonly HashSet<string> _sessionBannedIds = new HashSet<string>();

    // Синхронизируемые списки выбранных пресетов по командам
    private readonly NetworkList<FixedString64Bytes> _player1SelectedIds = new NetworkList<FixedString64Bytes>();
    private readonly NetworkList<FixedString64Bytes> _player2SelectedIds = new NetworkList<FixedString64Bytes>();
    private readonly NetworkList<FixedString64Bytes> _player3SelectedIds = new NetworkList<FixedString64Bytes>();
    private readonly NetworkList<FixedString64Bytes> _player4SelectedIds = new NetworkList<FixedString64Bytes>();

    // Бонусные слоты: биты 0-1 — оружие, биты 2-3 — пассивки
    private readonly NetworkVariable<byte> _player1BonusFlags = new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// All four flags start at 0, meaning no bonus slots, and only the server may write them. Each
    /// peer fills its own team's byte through RegisterBonusFlagsServerRpc when the match starts.
    /// </summary>
    private readonly NetworkVariable<byte> _player2BonusFlags = new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<byte> _player3BonusFlags = new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<byte> _player4BonusFlags = new NetworkVariable<byte>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Entry i holds the Rarity, as an int, of the preset whose id is at index i of the same team's
    /// id list. Readers fall back to rarity value 0 when the index is out of range.
    /// </summary>
    private readonly NetworkList<int> _player1SelectedRarities = new NetworkList<int>();
    private readonly NetworkList<int> _player2SelectedRarities = new NetworkList<int>();
    private readonly NetworkList<int> _player3SelectedRarities = new NetworkList<int>();
    private readonly NetworkList<int> _player4SelectedRarities = new NetworkList<int>();

    /// <summary>
    /// Entry i holds the encoded weapon mods for id i. The entry is empty for presets picked
    /// without mods, and for the faction starting weapon.
    /// </summary>
    private readonly NetworkList<FixedString64Bytes> _player1SelectedWeaponMods = new NetworkList<FixedString64Bytes>();
    private readonly NetworkList<FixedString64Bytes> _player2SelectedWeaponMods = new NetworkList<FixedString64Bytes>();
    private readonly NetworkList<FixedString64Bytes> _player3SelectedWeaponMods = new NetworkList<FixedString64Bytes>();
    private readonly NetworkList<FixedString64Bytes> _player4SelectedWeaponMods = new NetworkList<FixedString64Bytes>();

    // ==============================================================
    // 2. ПУБЛИЧНОЕ API БОНУСОВ (по командам)
    // ==============================================================
    // Возвращает количество активных бонусных слотов оружия для команды
    public int GetWeaponBonusSlotCount(PlayerTeam team) { return GetBonusFlags(team).Value & 0x3; }
    // Возвращает количество активных бонусных слотов пассивок для команды
    public int GetPassiveBonusSlotCount(PlayerTeam team) { return (GetBonusFlags(team).Value >> 2) & 0x3; }

    // Удобные методы проверки конкретного слота
    public bool HasWeaponSlot3(PlayerTeam team) { return GetWeaponBonusSlotCount(team) >= 1; }
    /// <summary>
    /// Worked example: flags 0b0110 give a weapon count of 6 &amp; 3 = 2 and a passive count of (6
    /// &gt;&gt; 2) &amp; 3 = 1. HasWeaponSlot4 is then true, HasPassiveSlot3 is true and
    /// HasPassiveSlot4 is false.
    /// </summary>
    public bool HasWeaponSlot4(PlayerTeam team) { return GetWeaponBonusSlotCount(team) >= 2; }

    public bool HasPassiveSlot3(PlayerTeam team) { return GetPassiveBonusSlotCount(team) >= 1; }
    public bool HasPassiveSlot4(PlayerTeam team) { return GetPassiveBonusSlotCount(team) >= 2; }

    /// <summary>
    /// Any team other than Player1–4, such as Neutral, falls back to Player1's variable. GetList,
    /// GetRarityList and GetWeaponModsList map teams the same way.
    /// </summary>
    private NetworkVariable<byte> GetBonusFlags(PlayerTeam team)
    {
        switch (team)
        {
            case PlayerTeam.Player1: return _player1BonusFlags;
            case PlayerTeam.Player2: return _player2BonusFlags;
            case PlayerTeam.Player3: return _player3BonusFlags;
            case PlayerTeam.Player4: return _player4BonusFlags;
            default: return _player1BonusFlags;
        }
    }

    /// <summary>
    /// Runs on every peer. The server clears the previous match's lists and flags in this method
    /// before any peer's registration below. Then every peer, host included, sends its own team's
    /// bonus slot levels and its faction's starting weapon to the server.
    /// </summary>
    protected override void OnMatchStarted()
    {
        base.OnMatchStarted();

        // Серверная сторона сбрасывает предыдущие пресеты/рарности
        if (IsServer) ResetSelectionsForNewMatchServer();

        // Отправить схемы бонусов локальной команды на сервер
        LocalBonusRepository r = LocalBonusRepository.I;
        PlayerTeam team = PlayerGameDataManager.I.localPlayerTeam;
        // The levels are clamped to 0–2 because the packed byte has only two bits per count; a
        // stored level of 5 becomes 2.
        byte weaponSlotCount = (byte)Mathf.Clamp(r.GetLevel("Bonus_WeaponSlot"), 0, 2);
        byte boostSlotCount = (byte)Mathf.Clamp(r.GetLevel("Bonus_BoostSlot"), 0, 2);
        // The server checks that the sender belongs to the given team, so each peer can set only
        // its own team's flags.
        RegisterBonusFlagsServerRpc(team, weaponSlotCount, boostSlotCount);

        // Стартовый бонус оружия фракции
        TeamUnitWeaponUnlockPreset faction = FactionManager.I.GetLocalPlayerFaction().startingWeaponUnlock;
        // A faction without a starting unlock sends nothing. Otherwise the unlock is added with
        // Common rarity and no mods, without going through IsBuffCanBeApplied.
        if (faction != null)
        ApplyPresetForTeamServerRpc((PlayerTeam)PlayerGameDataManager.I.localPlayerTeam, faction.SystemId, TeamUnitBuffPreset.Rarity.Common, "");
        
    }

    /// <summary>
    /// Builds a new list on every read, skipping null entries and presets not marked
    /// AvailableInBuild. A missing database yields an empty list; the two properties below follow
    /// the same pattern.
    /// </summary>
    public IReadOnlyList<TeamUnitBuffPreset> AvailableBuffs
    {
        get
        {
            var list = new List<TeamUnitBuffPreset>();
            var src = modificatorsDatabase != null ? modificatorsDatabase.presets : null;
            if (src != null)
                for (int i = 0; i < src.Count; i++) if (src[i] != null && src[i].AvailableInBuild) list.Add(src[i]);
            return list;
        }
    }

    public IReadOnlyList<TeamUnitBuffPreset> AvailableShrineBuffs
    {
        get
        {
            var list = new List<TeamUnitBuffPreset>();
            var src = shrineModificatorsDatabase != null ? shrineModificatorsDatabase.presets : null;
            if (src != null)
                for (int i = 0; i < src.Count; i++) if (src[i] != null && src[i].AvailableInBuild) list.Add(src[i]);
            return list;
        }
    }

    public IReadOnlyList<TeamUnitBuffPreset> AvailableItemBuffs
    {
        get
        {
            var list = new List<TeamUnitBuffPreset>();
            var src = itemDatabase != null ? itemDatabase.presets : null;
            if (src != null)
                for (int i = 0; i < src.Count; i++) if (src[i] != null && src[i].AvailableInBuild) list.Add(src[i]);
            return list;
        }
    }

    /// <summary>
    /// Keeps only the entries that are ItemBuffPreset, dropping any other preset type found in the
    /// item catalog.
    /// </summary>
    public List<ItemBuffPreset> GetItemBuffPresets()
    {
        return AvailableItemBuffs.OfType<ItemBuffPreset>().ToList();
    }

    /// <summary>
    /// Returns only those item presets whose unlock condition is met per the provided repository.
    /// </summary>
    public List<ItemBuffPreset> GetUnlockedItemBuffPresets(IUnlockRepository unlockRepo)
    {
        var presets = AvailableItemBuffs;
        var unlocked = new List<ItemBuffPreset>(presets.Count);
        for (int i = 0; i < presets.Count; i++)
        {
            if (presets[i] is ItemBuffPreset p)
            {
                // In demo mode only excludeInDemoMode decides and unlock conditions are ignored;
                // outside demo mode a null condition counts as met. The player's PlayerPrefs ban,
                // key "ban_" + SystemId set to 1, drops a preset only if it is bannable. Session
                // bans are not checked here.
                if ((ConfigManager.I.IsInDemoMode && !p.excludeInDemoMode) || (!ConfigManager.I.IsInDemoMode && (p.unlockCondition == null || p.unlockCondition.IsMet(unlockRepo))))
                    if (!p.bannable || PlayerPrefs.GetInt("ban_" + p.SystemId, 0) != 1)
                        unlocked.Add(p);
            }
        }
        return unlocked;
    }

    // ==============================================================
    // 3. ЖИЗНЕННЫЙ ЦИКЛ NETCODE
    // ==============================================================
    public override void OnNetworkSpawn()
    {
        // Late-registered units are handled only if PlayerGameDataManager exists at spawn;
        // otherwise HandlePlayerUnitRegistered is never hooked.
        base.OnNetworkSpawn();

        if (PlayerGameDataManager.I != null)
            PlayerGameDataManager.I.OnPlayerUnitRegistered += HandlePlayerUnitRegistered;

        // Every peer listens to the id lists, not to the rarity or mods lists. The id list is the
        // last of the three appended, so its Add event marks a complete entry.
        _player1SelectedIds.OnListChanged += OnPlayer1ListChanged;
        _player2SelectedIds.OnListChanged += OnPlayer2ListChanged;
        _player3SelectedIds.OnListChanged += OnPlayer3ListChanged;
        _player4SelectedIds.OnListChanged += OnPlayer4ListChanged;


        // Forwards only the new value; the previous value is discarded.
        _player1BonusFlags.OnValueChanged += (_, v) => OnBonusFlagsChanged?.Invoke(PlayerTeam.Player1, v);
        _player2BonusFlags.OnValueChanged += (_, v) => OnBonusFlagsChanged?.Invoke(PlayerTeam.Player2, v);
        _player3BonusFlags.OnValueChanged += (_, v) => OnBonusFlagsChanged?.Invoke(PlayerTeam.Player3, v);
        _player4BonusFlags.OnValueChanged += (_, v) => OnBonusFlagsChanged?.Invoke(PlayerTeam.Player4, v);
        if (IsServer)
        {
            // Units that registered before this object spawned get their team's presets here,
            // since the registration event was not yet hooked for them.
            ServerApplyPresetsForAllExistingUnits();
        }

        // Initial snapshot of all NetworkList states
        if (_player1SelectedIds.Count > 0) RaiseTeamBuffsChanged(PlayerTeam.Player1);
        if (_player2SelectedIds.Count > 0) RaiseTeamBuffsChanged(PlayerTeam.Player2);
        if (_player3SelectedIds.Count > 0) RaiseTeamBuffsChanged(PlayerTeam.Player3);
        if (_player4SelectedIds.Count > 0) RaiseTeamBuffsChanged(PlayerTeam.Player4);
    }

    public override void OnNetworkDespawn()
    {
        // Unhooks the same handlers subscribed in OnNetworkSpawn, so a despawned service no longer
        // reacts to unit registration or list changes.
        if (PlayerGameDataManager.I != null)
            PlayerGameDataManager.I.OnPlayerUnitRegistered -= HandlePlayerUnitRegistered;

        _player1SelectedIds.OnListChanged -= OnPlayer1ListChanged;
        _player2SelectedIds.OnListChanged -= OnPlayer2ListChanged;
        _player3SelectedIds.OnListChanged -= OnPlayer3ListChanged;
        _player4SelectedIds.OnListChanged -= OnPlayer4ListChanged;

        // Остановка активных корутин ожидания при отключении
        foreach (var kv in _pendingApply)
        {
            if (kv.Value != null) StopCoroutine(kv.Value);
        }
        _pendingApply.Clear();

        // Pending offers are local bookkeeping and are dropped here. _lastApplyFrame and session
        // bans are kept.
        _pendingChoices.Clear();

        base.OnNetworkDespawn();
    }

    /// <summary>
    /// Returns true if the preset can currently be selected for the specific team.
    /// Enforces anti-spam/anti-stack rules:
    /// 1) weapon unlock: only one source per weapon per team;
    /// 2) passive upgrade: cannot repeat existing passive preset;
    /// 3) passive variety: max unique passive presets per team = base + team bonus;
    /// 4) displayed buffs: stacks per displayed effect are capped by the hero's weapon max level.
    /// </summary>
    public bool IsBuffCanBeApplied(PlayerTeam team, TeamUnitBuffPreset preset, TeamUnitBuffPreset.Rarity? rarityOverride = null)
    {
        // Same checks as IsBuffCanBeAppliedInternal, with the rejection reason discarded.
        return IsBuffCanBeAppliedInternal(team, preset, rarityOverride, out _);
    }

    /// <summary>
    /// Checks run in a fixed order: null, then the stack limit for every preset, then an early
    /// accept for non-heroic or shrine presets. Weapon unlock, weapon stat and passive rules apply
    /// only to heroic presets, and the first failing rule sets rejectReason.
    /// </summary>
    private bool IsBuffCanBeAppliedInternal(PlayerTeam team, TeamUnitBuffPreset preset, TeamUnitBuffPreset.Rarity? rarityOverride, out string rejectReason)
    {
        rejectReason = null;
        if (preset == null)
        {
            rejectReason = "preset-is-null";
            return false;
        }

        // Общее правило: любой бафф (кроме Shrine-модификаторов)
        // может накапливаться только до текущего лимита оружия hero unit.
        if (HasReachedDisplayedBuffStackLimit(team, preset))
        {
            rejectReason = "displayed-buff-stack-limit-reached";
            return false;
        }

        // Обычные бафы (RandBuffType) не проверяем на уникальность или дубликаты здесь,
        // так как для них действует общее правило накопления до лимита оружия.
        // Остальные специальные проверки касаются только геройских бафов.
        if (!preset.isHeroicBuff || preset.isShrineModifier) return true;

        // Weapon unlock rules:
        // 1) Cannot unlock an already available weapon (but stacks can be upgraded/increased).
        // 2) New unlock cannot duplicate already selected/pending unlock.
        // 3) Slot cap = base + team bonus, count unlock by weapon type (not by entities).
        var weaponUnlock = preset as TeamUnitWeaponUnlockPreset;
        // Unlocks count weapon types, not preset entries. Unlock presets for the same weapon share
        // one slot, and pending offers use slots too, so several open offers cannot together
        // exceed the cap.
        if (weaponUnlock != null)
        {
            // True if the hero already has the weapon enabled or a selected unlock grants it, so
            // an unlock for such a weapon is never offered.
            if (IsWeaponAvailableForTeam(team, weaponUnlock.weaponToUnlock))
            {
                rejectReason = "weapon-already-available";
                return false;
            }

            var selected = GetTeamSelectedBuffs(team);
            var unlockedTypes = new HashSet<WeaponType>();
            for (int i = 0; i < selected.Count; i++)
            {
                if (selected[i] is TeamUnitWeaponUnlockPreset selectedUnlock)
                {
                    if (selectedUnlock.weaponToUnlock == weaponUnlock.weaponToUnlock)
                    {
                        rejectReason = "weapon-unlock-duplicate";
                        return false;
                    }
                    unlockedTypes.Add(selectedUnlock.weaponToUnlock);
                }
            }

            // Pending offers recorded through NotifyPendingChoice are counted alongside confirmed
            // ones. Two unlocks for the same weapon cannot be pending at once.
            var pending = GetPendingChoices(team);
            for (int i = 0; i < pending.Count; i++)
            {
                if (pending[i] is TeamUnitWeaponUnlockPreset pendingUnlock)
                {
                    if (pendingUnlock.weaponToUnlock == weaponUnlock.weaponToUnlock)
                    {
                        rejectReason = "weapon-unlock-duplicate-pending";
                        return false;
                    }
                    unlockedTypes.Add(pendingUnlock.weaponToUnlock);
                }
            }

            // With no bonus, the cap is 2. If selected or pending unlocks already cover two
            // different weapon types, an unlock for a third type is rejected; one bonus slot (cap
            // 3) would allow it.
            if (unlockedTypes.Count >= GetMaxWeaponSlots(team))
            {
                rejectReason = "weapon-unlock-limit-reached";
                return false;
            }
        }
        else if (preset is TeamUnitWeaponStatLevelPreset weaponStat)
        {
            // A stat upgrade needs its weapon enabled on the hero or unlocked by a selected
            // preset.
            if (!IsWeaponAvailableForTeam(team, weaponStat.weaponType))
            {
                rejectReason = "weapon-stat-without-unlock";
                return false;
            }
        }
        else
        {
            // Collects the distinct passive ids already selected, plus ids from pending offers.
            // Shrine, weapon and item presets are skipped so they do not use passive slots.
            var passiveIds = GetSelectedPassivePresetIds(team);
            var pending = GetPendingChoices(team);
            for (int i = 0; i < pending.Count; i++)
            {
                var p = pending[i];
                if (p == null) continue;
                if (p.isShrineModifier) continue;
                if (p is TeamUnitWeaponUnlockPreset || p is TeamUnitWeaponStatLevelPreset || p is ItemBuffPreset) continue;
                if (!string.IsNullOrEmpty(p.SystemId)) passiveIds.Add(p.SystemId);
            }

            // Passive limit exists only for non-update passives.
            // Updates/upgrades (same preset id) can always be applied.
            if (!preset.isShrineModifier && passiveIds.Count >= GetMaxPassiveSlots(team))
            {
                bool isPassiveUpgrade = !string.IsNullOrEmpty(preset.SystemId)
                    && passiveIds.Contains(preset.SystemId);

                if (!isPassiveUpgrade)
                {
                    rejectReason = "passive-unique-limit-reached";
                    return false;
                }
            }
        }

        return true;
    }

    // ==============================================================
    // 4. СОБЫТИЯ NETCODE LISTENER'ОВ
    // ==============================================================
    private void OnPlayer1ListChanged(NetworkListEvent<FixedString64Bytes> change)
    {
        // Order matters here. The matching pending offer is cleared before anything else runs, so
        // later checks no longer count it. Then the server applies the preset to units, quest
        // events fire for the local team, and listeners are told last.
        CleanOnePendingOnAdd(PlayerTeam.Player1, change);

        if (IsServer) HandleServerListChangeApply(PlayerTeam.Player1, change);
        NotifyQuestEventOnPresetAdded(PlayerTeam.Player1, change);
        RaiseTeamBuffsChanged(PlayerTeam.Player1);
    }
        

    /// <summary>
    /// Same sequence as OnPlayer1ListChanged, for Player2's list.
    /// </summary>
    private void OnPlayer2ListChanged(NetworkListEvent<FixedString64Bytes> change)
    {
        CleanOnePendingOnAdd(PlayerTeam.Player2, change);
        
        if (IsServer) HandleServerListChangeApply(PlayerTeam.Player2, change);
        NotifyQuestEventOnPresetAdded(PlayerTeam.Player2, change);
        RaiseTeamBuffsChanged(PlayerTeam.Player2);
    }

    /// <summary>
    /// Same sequence as OnPlayer1ListChanged, for Player3's list.
    /// </summary>
    private void OnPlayer3ListChanged(NetworkListEvent<FixedString64Bytes> change)
    {
        CleanOnePendingOnAdd(PlayerTeam.Player3, change);

        if (IsServer) HandleServerListChangeApply(PlayerTeam.Player3, change);
        NotifyQuestEventOnPresetAdded(PlayerTeam.Player3, change);
        RaiseTeamBuffsChanged(PlayerTeam.Player3);
    }

    /// <summary>
    /// Same sequence as OnPlayer1ListChanged, for Player4's list.
    /// </summary>
    private void OnPlayer4ListChanged(NetworkListEvent<FixedString64Bytes> change)
    {
        CleanOnePendingOnAdd(PlayerTeam.Player4, change);

        if (IsServer) HandleServerListChangeApply(PlayerTeam.Player4, change);
        NotifyQuestEventOnPresetAdded(PlayerTeam.Player4, change);
        RaiseTeamBuffsChanged(PlayerTeam.Player4);
    }

    // Убирает из ожидающих выборов команды один пресет, который пришёл в синхронизируемый список
    private void CleanOnePendingOnAdd(PlayerTeam team, NetworkListEvent<FixedString64Bytes> change)
    {
        // Only additions confirm an offer. Removals from ConsumeSecondChanceItemForTeam or
        // RemoveBuff, and clears, leave pending offers untouched.
        if (change.Type != NetworkListEvent<FixedString64Bytes>.EventType.Add) return;
        if (!_pendingChoices.TryGetValue(team, out var pending)) return;

        string id = change.Value.ToString();
        // Removes only the first matching entry, so an offer pending twice needs two additions to
        // clear.
        for (int i = 0; i < pending.Count; i++)
        {
            var p = pending[i];
            if (p != null && p.SystemId == id)
            {
                pending.RemoveAt(i);
                return;
            }
        }
    }

    // Сервер: новый пресет в списке команды применяется ко всем её подходящим юнитам
    private void HandleServerListChangeApply(PlayerTeam team, NetworkListEvent<FixedString64Bytes> change)
    {
        // Runs on the server only. Rarity and mods are read at change.Index, which lines up
        // because ApplyPresetForTeamServerRpc appends them before the id.
        if (change.Type != NetworkListEvent<FixedString64Bytes>.EventType.Add) return;

        var preset = FindPresetById(change.Value.ToString());
        if (preset == null) return;

        var rarities = GetRarityList(team);
        var weaponMods = GetWeaponModsList(team);
        int i = change.Index;
        // Falls back to rarity value 0 and empty mods when the parallel lists are shorter than the
        // id list.
        var r = (TeamUnitBuffPreset.Rarity)(i >= 0 && i < rarities.Count ? rarities[i] : 0);
        string encodedMods = (i >= 0 && i < weaponMods.Count) ? weaponMods[i].ToString() : "";
        ServerApplyPresetToExistingUnits(team, preset, r, encodedMods);
    }

    // Квестовые события локальной команды: уровень оружия, уровень буста, собранный артефакт
    private void NotifyQuestEventOnPresetAdded(PlayerTeam team, NetworkListEvent<FixedString64Bytes> change)
    {
        if (change.Type != NetworkListEvent<FixedString64Bytes>.EventType.Add) return;
        // Quest events fire only on the peer whose own team changed, and only for additions.
        if (PlayerGameDataManager.I == null || team != PlayerGameDataManager.I.localPlayerTeam) return;

        var preset = FindPresetById(change.Value.ToString());
        if (preset == null || preset.isShrineModifier) return;

        // An item raises only the artifact event and returns, so no boost-level event follows for
        // it.
        if (preset is ItemBuffPreset)
        {
            QuestEventBus.RaiseArtifactCollected(preset.SystemId);
            return;
        }

        var selected = GetTeamSelectedBuffs(team);
        // The level is counted from the current list, which already contains the new entry. An
        // unlock plus two stat upgrades for one weapon reports level 3.
        if (preset is TeamUnitWeaponUnlockPreset unlock)
            QuestEventBus.RaiseWeaponLevelReached(unlock.weaponToUnlock, CountWeaponStacks(selected, unlock.weaponToUnlock));
        else if (preset is TeamUnitWeaponStatLevelPreset stat)
            QuestEventBus.RaiseWeaponLevelReached(stat.weaponType, CountWeaponStacks(selected, stat.weaponType));

        // Weapon presets reach this point too, so they also raise a boost event when they have a
        // SystemId. The level is the number of entries with exactly this id.
        if (string.IsNullOrEmpty(preset.SystemId)) return;
        int level = 0;
        for (int i = 0; i < selected.Count; i++)
        {
            if (selected[i] != null && selected[i].SystemId == preset.SystemId) level++;
        }
        QuestEventBus.RaiseBoostLevelReached(preset.SystemId, level);
    }

    // ==============================================================
    // 4b. СЕРВЕРНЫЕ RPC
    // ==============================================================
    // Бонусные слоты команды: биты 0-1 — оружие, биты 2-3 — пассивки
    [ServerRpc(RequireOwnership = false)]
    public void RegisterBonusFlagsServerRpc(PlayerTeam team, byte weaponSlotCount, byte boostSlotCount, ServerRpcParams rpcParams = default)
    {
        ulong sender = rpcParams.Receive.SenderClientId;
        // The server may register for any team. A client call is ignored silently when the
        // client's resolved team differs from the team it names.
        if (sender != NetworkManager.ServerClientId && PlayerTeamResolver.ResolveTeam(NetworkManager, sender) != team) return;
        // Worked example: weapon 2 and boost 1 pack to 2 | (1 << 2) = 6. Out-of-range counts are
        // masked, so 5 is stored as 5 & 3 = 1.
        GetBonusFlags(team).Value = (byte)((weaponSlotCount & 0x3) | ((boostSlotCount & 0x3) << 2));
    }

    // Добавляет пресет в списки команды; рарность и модификаторы оружия ложатся под тем же индексом до id,
    // чтобы слушатели списка id читали их уже на месте
    [ServerRpc(RequireOwnership = false)]
    public void ApplyPresetForTeamServerRpc(PlayerTeam team, string presetId, TeamUnitBuffPreset.Rarity rarity, string encodedWeaponMods, ServerRpcParams rpcParams = default)
    {
        ulong sender = rpcParams.Receive.SenderClientId;
        // Same sender rule as RegisterBonusFlagsServerRpc: clients may add only to their own
        // team's list.
        if (sender != NetworkManager.ServerClientId && PlayerTeamResolver.ResolveTeam(NetworkManager, sender) != team) return;
        // An id that resolves to no preset is dropped without touching any list. A match on
        // displayName is stored as that preset's SystemId, so the synced list holds only
        // SystemIds.
        var preset = FindPresetById(presetId);
        if (preset == null) return;

        // The rarity and mods are appended before the id so all three lists share the new index
        // when the id list's Add handlers run.
        GetRarityList(team).Add((int)rarity);
        GetWeaponModsList(team).Add(new FixedString64Bytes(encodedWeaponMods ?? string.Empty));
        GetList(team).Add(new FixedString64Bytes(preset.SystemId));
    }

    // ==============================================================
    // 5. ОБРАБОТКА EVENT'А СОЗДАНИЯ ЮНИТА И КОРУТИНА ОЖИДАНИЯ
    // ==============================================================
    private void HandlePlayerUnitRegistered(PlayerTeam team, Unit unit)
    {
        // The registration event can fire on any peer; ServerTryApplyPresets returns at once on
        // clients.
        ServerTryApplyPresets(unit);
    }

    public void ServerTryApplyPresets(Unit unit)
    {
        if (!IsServer) return;

        var no = unit.GetComponent<NetworkObject>();

        // Фреймовый гейт: игнорируем повторные вызовы в одном кадре (дедупликация)
        if (no.IsSpawned)
        {
            int frame = Time.frameCount;
            if (_lastApplyFrame.TryGetValue(no.NetworkObjectId, out int last) && last == frame)
                return;
            _lastApplyFrame[no.NetworkObjectId] = frame;
        }

        // Units without a team yet are handed to WaitTeamAndApply, at most one coroutine per
        // object id, and nothing is applied now.
        if (unit.Team == PlayerTeam.Neutral)
        {
            // Запускаем корутину ожидания, если её ещё нет в словаре
            if (!_pendingApply.ContainsKey(no.NetworkObjectId))
            {
                var c = StartCoroutine(WaitTeamAndApply(unit));
                _pendingApply[no.NetworkObjectId] = c;
            }
            return;
        }

        // Применяем баффы сразу (в том числе свои и глобальные)
        var list = GetTeamSelectedBuffs(unit.Team);
        var rarities = GetRarityList(unit.Team);

        // Only other teams' toAllTeams presets are gathered here. The unit's own team's toAllTeams
        // presets already come through its own list, so nothing is applied twice.
        var allTeams = new[] { PlayerTeam.Player1, PlayerTeam.Player2, PlayerTeam.Player3, PlayerTeam.Player4 };
        var globalBuffs = new List<(TeamUnitBuffPreset preset, TeamUnitBuffPreset.Rarity rarity)>();

        for (int i = 0; i < allTeams.Length; i++)
        {
            var t = allTeams[i];
            if (t == unit.Team) continue;

            var tList = GetTeamSelectedBuffs(t);
            var tRarities = GetRarityList(t);
            for (int j = 0; j < tList.Count; j++)
            {
                var p = tList[j];
                if (p == null) continue;
                if (p.toAllTeams)
                {
                    // Each global preset takes its rarity from the same index in its owner's
                    // rarity list, falling back to value 0.
                    var r = (TeamUnitBuffPreset.Rarity)(j >= 0 && j < tRarities.Count ? tRarities[j] : 0);
                    globalBuffs.Add((p, r));
                }
            }
        }

        // A unit is left untouched when neither its team nor any other team has anything to give.
        if ((list == null || list.Count == 0) && globalBuffs.Count == 0) return;

        var weaponMods = GetWeaponModsList(unit.Team);

        // Each own-team preset is applied with its own rarity and mods; ApplySinglePresetToUnit
        // skips presets whose Matches rejects the unit.
        for (int i = 0; i < list.Count; i++)
        {
            var p = list[i];
            if (p == null) continue;
            var r = (TeamUnitBuffPreset.Rarity)(i >= 0 && i < rarities.Count ? rarities[i] : 0);
            string encodedMods = (i >= 0 && i < weaponMods.Count) ? weaponMods[i].ToString() : "";
            ApplySinglePresetToUnit(unit, p, r, encodedMods);
        }

        // Global presets are applied with empty mods, so another team's rolled weapon mods never
        // carry over. Second chances are not granted on this path.
        for (int i = 0; i < globalBuffs.Count; i++)
        {
            var (p, r) = globalBuffs[i];
            ApplySinglePresetToUnit(unit, p, r, "");
        }
    }

    // ==============================================================
    // 6. ПРИМЕНИТЬ ПРЕСЕТЫ НА СТАРТЕ ДЛЯ ВСЕХ ЮНИТОВ
    // ==============================================================
    // Серверная функция для немедленного применения пресетов на уже запущенных юнитов
    private void ServerApplyPresetsForAllExistingUnits()
    {
        // Works on a copy of ActiveUnits and skips unspawned units, then gives each one the same
        // treatment as a newly registered unit.
        if (!IsServer) return;

        var allUnits = new List<Unit>(UnitManager.I.ActiveUnits);
        foreach (var u in allUnits)
        {
            if (u == null) continue;
            var no = u.GetComponent<NetworkObject>();
            if (no == null || !no.IsSpawned) continue;

            ServerTryApplyPresets(u);
        }
    }

    // ==============================================================
    // 7. ЖДЁМ ПОКА КОМАНДА НАЗНАЧИТСЯ ЮНИТУ
    // ==============================================================
    private IEnumerator WaitTeamAndApply(Unit unit)
    {
        // The id is captured up front because the unit may be destroyed while waiting; 0 means it
        // could not be read.
        var no = unit != null ? unit.GetComponent<NetworkObject>() : null;
        ulong id = no != null ? no.NetworkObjectId : 0UL;

        float start = Time.time;
        while (unit != null && unit.Team == PlayerTeam.Neutral && Time.time - start < 1f) yield return null;

        // The wait lasts up to one second of game time. The unit is still Neutral in the frame the
        // coroutine starts, so at least one frame passes before the retry, and the retry therefore
        // passes the frame gate.
        if (unit != null && unit.Team != PlayerTeam.Neutral)
        {
            if (id != 0UL) _pendingApply.Remove(id);
            ServerTryApplyPresets(unit);
        }
        else if (id != 0UL)
        {
            _pendingApply.Remove(id);
        }
    }
    // ==============================================================
    // 8. Find preset by id
    // ==============================================================
    private TeamUnitBuffPreset FindPresetById(string id)
    {
        // An empty or null id returns null without logging.
        if (string.IsNullOrEmpty(id)) return null;

        // Only the weapon stat catalog may be absent here; the other four databases are read
        // directly.
        var weaponStatCatalog = randomWeaponPresetDatabase != null
            ? randomWeaponPresetDatabase.presets.Cast<TeamUnitBuffPreset>()
            : Enumerable.Empty<TeamUnitBuffPreset>();

        var allDb = modificatorsDatabase.presets
            .Concat(shrineModificatorsDatabase.presets)
            .Concat(itemDatabase.presets)
            .Concat(uniqueUpgradesDatabase.presets)
            .Concat(weaponStatCatalog).ToList();
        // An exact SystemId match returns at once. Otherwise the last displayName match in catalog
        // order is kept and returned; if two presets are both named "X", the later one wins.
        TeamUnitBuffPreset displayNameMatch = null;
        for (int i = 0; i < allDb.Count; i++)
        {
            var p = allDb[i];
            if (p == null) continue;
            if (!string.IsNullOrEmpty(p.SystemId) && p.SystemId == id) return p;
            if (!string.IsNullOrEmpty(p.displayName) && p.displayName == id) displayNameMatch = p;
        }
        if (displayNameMatch != null) return displayNameMatch;
        // Each call rebuilds the combined catalog list. Resolving a team list of n ids scans all
        // catalogs n times, and every miss logs an error.
        Debug.LogError($"[TeamUnitBuffPresetService] Preset with ID '{id}' not found in databases.");
        return null;
    }

    // ==============================================================
    // 9. FILTER VALID IDS
    // ==============================================================
    private IReadOnlyList<string> FilterValidIds(IEnumerable<string> ids)
    {
        // Returns the canonical SystemId of each id that resolves, skipping empty and unknown ids.
        // A null input gives an empty list.
        var list = new List<string>();
        if (ids == null) return list;
            foreach (var id in ids)
            {
                if (string.IsNullOrEmpty(id)) continue;
                var p = FindPresetById(id);
                if (p != null) list.Add(p.SystemId);
            }
        return list;
    }

    // ==============================================================
    // 10. Получить NetworkList по команде
    // ==============================================================
    private NetworkList<FixedString64Bytes> GetList(PlayerTeam team)
    {
        switch (team)
        {
            case PlayerTeam.Player1:
                return _player1SelectedIds;
            case PlayerTeam.Player2:
                return _player2SelectedIds;
            case PlayerTeam.Player3:
                return _player3SelectedIds;
            case PlayerTeam.Player4:
                return _player4SelectedIds;
            default:
                return _player1SelectedIds;
        }
    }

    // ==============================================================
    // 11. Сброс выборов в начале матча
    // ==============================================================
    // NetworkList — сервер очищает ТОЛЬКО ЕСЛИ ЕСТЬ данные, т.к. это обязательное требование NGO
    private void ResetSelectionsForNewMatchServer()
    {
        // Besides clearing the lists, all bonus flags are set to 0 and pending offers are dropped.
        // Session bans survive into the next match.
        if (!IsServer) return;
        if (_player1SelectedIds.Count > 0) _player1SelectedIds.Clear();
        if (_player2SelectedIds.Count > 0) _player2SelectedIds.Clear();
        if (_player3SelectedIds.Count > 0) _player3SelectedIds.Clear();
        if (_player4SelectedIds.Count > 0) _player4SelectedIds.Clear();
        if (_player1SelectedRarities.Count > 0) _player1SelectedRarities.Clear();
        if (_player2SelectedRarities.Count > 0) _player2SelectedRarities.Clear();
        if (_player3SelectedRarities.Count > 0) _player3SelectedRarities.Clear();
        if (_player4SelectedRarities.Count > 0) _player4SelectedRarities.Clear();
        if (_player1SelectedWeaponMods.Count > 0) _player1SelectedWeaponMods.Clear();
        if (_player2SelectedWeaponMods.Count > 0) _player2SelectedWeaponMods.Clear();
        if (_player3SelectedWeaponMods.Count > 0) _player3SelectedWeaponMods.Clear();
        if (_player4SelectedWeaponMods.Count > 0) _player4SelectedWeaponMods.Clear();

        _player1BonusFlags.Value = 0;
        _player2BonusFlags.Value = 0;
        _player3BonusFlags.Value = 0;
        _player4BonusFlags.Value = 0;
        _pendingChoices.Clear();
    }

    private void ServerApplyPresetToExistingUnits(PlayerTeam team, TeamUnitBuffPreset preset, TeamUnitBuffPreset.Rarity rarity, string encodedWeaponMods = "")
    {
        // Server only. Called for each newly added id, so it covers units alive at the moment of
        // the pick.
        if (!IsServer || preset == null) return;

        var units = new List<Unit>(UnitManager.I.ActiveUnits);
        int applied = 0;

        foreach (var unit in units)
        {
            if (unit == null) continue;
            // A toAllTeams preset reaches units of every team, Neutral included. Other presets
            // reach only the picking team's units.
            if (!preset.toAllTeams && unit.Team != team) continue;

            var no = unit.GetComponent<NetworkObject>();
            if (no == null || !no.IsSpawned) continue;
            if (!preset.Matches(unit)) continue;

            // The preset's Matches decides eligibility, and GetEffectiveRarity maps the stored
            // rarity before application.
            preset.ApplyToUnit(unit, preset.GetEffectiveRarity(rarity), encodedWeaponMods);

            // Second chances are added once per matching unit, using the item's own configured
            // rarity rather than the rarity passed in. With 3 matching units and addSecondChances
            // 1, AddSecondChance is called three times with 1.
            if (preset is ItemBuffPreset)
            {
                BuffDefinition bd = (preset as ItemBuffPreset).GetRuntimeBuff((preset as ItemBuffPreset).rarity);
                PlayerRespawnManager.I.AddSecondChance(team, bd.addSecondChances);
            }
            applied++;
        }
    }

    /// <summary>
    /// Server only. Finds the first entry, in list order, whose runtime buff at its stored rarity
    /// grants second chances, removes it and returns the amount. It returns 0 when none is found or
    /// when called on a client.
    /// </summary>
    public int ConsumeSecondChanceItemForTeam(PlayerTeam team)
    {
        if (!IsServer) return 0;
        var list = GetList(team);
        var rarities = GetRarityList(team);

        for (int i = 0; i < list.Count; i++)
        {
            string id = list[i].ToString();
            var preset = FindPresetById(id);
            if (preset == null) continue;

            var r = (TeamUnitBuffPreset.Rarity)(i >= 0 && i < rarities.Count ? rarities[i] : 0);
            var bd = preset.GetRuntimeBuff(r);
            if (bd == null || bd.addSecondChances <= 0) continue;

            // Removes the item so the second chance is consumed permanently.
            if (i < rarities.Count) rarities.RemoveAt(i);
            var weaponMods = GetWeaponModsList(team);
            if (i < weaponMods.Count) weaponMods.RemoveAt(i);
            list.RemoveAt(i);
            // Removing the id raises a Remove event, so listeners receive OnTeamBuffsChanged.
            // Effects already applied to units are not reverted here.
            return bd.addSecondChances;
        }
        return 0;
    }

    // Server
    public void RemoveBuff(PlayerTeam team, TeamUnitBuffPreset teamUnitBuffPreset)
    {
        // Server only. Removes at most one entry: the first whose resolved preset is the same
        // object as the one passed. Parallel entries are removed at the same index.
        if (!IsServer) return;
        var list = GetList(team);
        for (int i = 0; i < list.Count; i++)
        {
            string id = list[i].ToString();
            var preset = FindPresetById(id);
            if (preset == null || preset != teamUnitBuffPreset) continue;

            var rarities = GetRarityList(team);
            if (i < rarities.Count) rarities.RemoveAt(i);
            var weaponMods = GetWeaponModsList(team);
            if (i < weaponMods.Count) weaponMods.RemoveAt(i);
            list.RemoveAt(i);
            break;
        }
    }

    /// <summary>
    /// Listeners receive resolved presets only; the rarities and mods stay available through
    /// GetTeamSelectedBuffsSnapshot.
    /// </summary>
    private void RaiseTeamBuffsChanged(PlayerTeam team)
    {
        var list = GetTeamSelectedBuffs(team);
        OnTeamBuffsChanged?.Invoke(team, list);
    }

    /// <summary>
    /// Records an offered preset on this peer only; nothing is networked. Duplicates are kept, and
    /// each later addition of that id to the team list removes one copy.
    /// </summary>
    public void NotifyPendingChoice(PlayerTeam team, TeamUnitBuffPreset preset)
    {
        if (preset == null) return;

        List<TeamUnitBuffPreset> list;
        if (!_pendingChoices.TryGetValue(team, out list))
        {
            list = new List<TeamUnitBuffPreset>();
            _pendingChoices[team] = list;
        }

        list.Add(preset);
    }

    /// <summary>
    /// Session bans live in memory for the life of this object. Both generators honor them, and
    /// ResetSelectionsForNewMatchServer does not clear them.
    /// </summary>
    public void AddSessionBan(string presetId)
    {
        if (!string.IsNullOrEmpty(presetId))
        {
            _sessionBannedIds.Add(presetId);
        }
    }

    public bool IsSessionBanned(string presetId)
    {
        return !string.IsNullOrEmpty(presetId) && _sessionBannedIds.Contains(presetId);
    }

    private IReadOnlyList<TeamUnitBuffPreset> GetPendingChoices(PlayerTeam team)
    {
        if (_pendingChoices.TryGetValue(team, out var list))
        {
            return list;
        }

        // Teams with no recorded offers get an empty array, so callers can loop without null
        // checks.
        return Array.Empty<TeamUnitBuffPreset>();
    }

    private bool IsWeaponAvailableForTeam(PlayerTeam team, WeaponType weaponType)
    {
        // The hero's enabled weapons are checked first. A selected unlock for the type also
        // counts, even before the hero's weapon control reflects it.
        var heroUnit = PlayerGameDataManager.I != null
            ? PlayerGameDataManager.I.GetTeamHeroUnit(team)
            : null;
        if (heroUnit != null &&
            heroUnit.WeaponControl != null &&
            heroUnit.WeaponControl.IsWeaponEnabled(weaponType))
            return true;

        var selected = GetTeamSelectedBuffs(team);
        for (int i = 0; i < selected.Count; i++)
        {
            if (selected[i] is TeamUnitWeaponUnlockPreset unlock &&
                unlock.weaponToUnlock == weaponType)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Shrine and item presets are never capped. Other presets stop at the hero's WeaponMaxLevel:
    /// with a max of 5, a family that already has 5 stacks is rejected. Without a hero or stats,
    /// the cap falls back to 20.
    /// </summary>
    private bool HasReachedDisplayedBuffStackLimit(PlayerTeam team, TeamUnitBuffPreset preset)
    {
        if (preset == null) return false;
        if (preset.isShrineModifier) return false;
        if (preset is ItemBuffPreset) return false;

        // Inventory effects are accumulated by weapon strength level.
        int stacks = GetDisplayedBuffStacksCount(team, preset);
        var heroUnit = PlayerGameDataManager.I.GetTeamHeroUnit(team);
        if (heroUnit == null || heroUnit.Stats == null) return stacks >= 20;
        return stacks >= heroUnit.Stats.WeaponMaxLevel;
    }

    /// <summary>
    /// Weapon unlocks and stat upgrades share one counter per weapon type. Other presets are
    /// counted by exact SystemId.
    /// </summary>
    private int GetDisplayedBuffStacksCount(PlayerTeam team, TeamUnitBuffPreset preset)
    {
        if (preset == null) return 0;
        var selected = GetTeamSelectedBuffs(team);
        if (selected == null || selected.Count == 0) return 0;

        // Weapon unlock family: all unlocks of same weapon share one counter.
        if (preset is TeamUnitWeaponUnlockPreset weaponUnlock)
        {
            return CountWeaponStacks(selected, weaponUnlock.weaponToUnlock);
        }

        // Weapon stat upgrade family: all upgrades of same weapon share one counter.
        if (preset is TeamUnitWeaponStatLevelPreset weaponStat)
        {
            return CountWeaponStacks(selected, weaponStat.weaponType);
        }

        // Passive / universal buff family: count by preset id.
        if (string.IsNullOrEmpty(preset.SystemId)) return 0;
        int count = 0;
        for (int i = 0; i < selected.Count; i++)
        {
            var p = selected[i];
            if (p == null) continue;
            if (p.isShrineModifier) continue;
            if (p is ItemBuffPreset) continue;
            if (p is TeamUnitWeaponUnlockPreset) continue;
            if (p is TeamUnitWeaponStatLevelPreset) continue;
            if (p.SystemId == preset.SystemId) count++;
        }
        return count;
    }

    /// <summary>
    /// Counts unlock and stat entries for one weapon type, skipping shrine and item presets. One
    /// unlock plus two stat upgrades for that weapon gives 3.
    /// </summary>
    private int CountWeaponStacks(IReadOnlyList<TeamUnitBuffPreset> selected, WeaponType weaponType)
    {
        if (selected == null || selected.Count == 0) return 0;
        int count = 0;
        for (int i = 0; i < selected.Count; i++)
        {
            var p = selected[i];
            if (p == null) continue;
            if (p.isShrineModifier) continue;
            if (p is ItemBuffPreset) continue;

            if (p is TeamUnitWeaponUnlockPreset unlock &&
                unlock.weaponToUnlock == weaponType)
            {
                count++;
                continue;
            }

            if (p is TeamUnitWeaponStatLevelPreset stat &&
                stat.weaponType == weaponType)
            {
                count++;
            }
        }
        return count;
    }

    public IReadOnlyList<TeamUnitBuffPreset> GetAvailableBuffs()
    {
        return AvailableBuffs;
    }

    // ==============================================================
    // 12. РАНДОМНЫЕ ПРЕСЕТЫ ДЛЯ КОНКРЕТНОЙ КОМАНДЫ (Client-Safe)
    // ==============================================================
    [Serializable]
    public struct BuffSuggestion
    {
        public TeamUnitBuffPreset preset;
        public TeamUnitBuffPreset.Rarity rarity;
        /// <summary>
        /// Set only for weapon stat cards. Other suggestions leave it null, which
        /// ApplyPresetForTeamServerRpc stores as an empty string.
        /// </summary>
        public string encodedWeaponMods;
    }

    /// <summary>
    /// Builds up to count offers in three steps. It filters the catalog, lists the weapon types
    /// eligible for stat cards, then fills each slot with either a stat card or a preset drawn from
    /// the pool. Negative counts act as 0, and fewer results come back once the pool runs out.
    /// </summary>
    public List<BuffSuggestion> GenerateRandomPresetsForTeam(PlayerTeam team, int count = 3, bool fromShrine = false)
    {
        int want = Mathf.Max(0, count);
        var result = new List<BuffSuggestion>(want);

        var usedPresets = new HashSet<TeamUnitBuffPreset>();
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (want == 0) return result;

        IReadOnlyList<TeamUnitBuffPreset> srcAll = fromShrine ? AvailableShrineBuffs : AvailableBuffs;
        if (srcAll == null || srcAll.Count == 0) return result;

        // Common is not among the candidates, so a rolled rarity is never Common. Common comes
        // only from the first-acquisition rule below, before GetEffectiveRarity is applied.
        var weightedRarities = new List<TeamUnitBuffPreset.Rarity>
        {
            TeamUnitBuffPreset.Rarity.Uncommon,
            TeamUnitBuffPreset.Rarity.Rare,
            TeamUnitBuffPreset.Rarity.Legendary,
            TeamUnitBuffPreset.Rarity.Epic
        };
        // Luck comes from the local player's unit, whatever team is passed. A missing unit or
        // stats means base luck 0.
        float luck = LuckCalculator.I.GetTotalLuck(PlayerGameDataManager.I.GetLocalPlayerUnit()?.stats?.Luck ?? 0f);

        // 1. Single-pass fast filtering (no allocations inside the loop)
        var filteredPool = new List<TeamUnitBuffPreset>(srcAll.Count);
        var repo = LocalUnlockRepository.I;
        for (int i = 0; i < srcAll.Count; i++)
        {
            var p = srcAll[i];
            if (p == null) continue;
            // In demo mode only excludeInDemoMode matters. Outside it, unmet unlock conditions
            // remove the preset.
            if ((ConfigManager.I.IsInDemoMode && p.excludeInDemoMode) || (!ConfigManager.I.IsInDemoMode && p.unlockCondition != null && !p.unlockCondition.IsMet(repo))) continue;
            if (p.bannable && PlayerPrefs.GetInt("ban_" + p.SystemId, 0) == 1) continue;
            if (!string.IsNullOrEmpty(p.SystemId) && _sessionBannedIds.Contains(p.SystemId)) continue;

            // Skip applicability checks if drawing from shrine (always applicable)
            if (!fromShrine && !IsBuffCanBeApplied(team, p)) continue;
            filteredPool.Add(p);
        }

        // 2. Predetermine weapon stat upgrades pool
        var weaponStatPresets = new List<WeaponType>();
        var heroUnit = PlayerGameDataManager.I.GetTeamHeroUnit(team);
        if (!fromShrine && randomWeaponPresetDatabase != null)
        {
            var selected = GetTeamSelectedBuffs(team);
            for (int i = 0; i < randomWeaponPresetDatabase.presets.Count; i++)
            {
                var rwp = randomWeaponPresetDatabase.presets[i];
                if (rwp == null) continue;

                // A weapon stat upgrade card is valid only if the hero has this weapon
                // and this weapon has not reached per-weapon display cap.
                if (heroUnit != null &&
                    IsWeaponAvailableForTeam(team, rwp.weaponType) &&
                    CountWeaponStacks(selected, rwp.weaponType) < heroUnit.Stats.WeaponMaxLevel)
                {
                    if (string.IsNullOrEmpty(rwp.SystemId) || !_sessionBannedIds.Contains(rwp.SystemId))
                        weaponStatPresets.Add(rwp.weaponType);
                }
            }
        }

        var addedWeaponTypes = new HashSet<WeaponType>();

        // 3. Draw cards until 'count' is reached
        for (int slot = 0; slot < want; slot++)
        {
            // Roll for weapon stat upgrade replacing this slot (independent of buff pool exhaustion)
            if (!fromShrine && weaponStatPresets.Count > 0 &&
                Random.value < heroUnit.Stats.WeaponUpgradeChance)
            {
                var avail = new List<WeaponType>();
                for (int j = 0; j < weaponStatPresets.Count; j++)
                {
                    if (!addedWeaponTypes.Contains(weaponStatPresets[j]))
                        avail.Add(weaponStatPresets[j]);
                }

                if (avail.Count > 0)
                {
                    // Each weapon type is used at most once per call, through addedWeaponTypes.
                    WeaponType chosen = avail[UnityEngine.Random.Range(0, avail.Count)];
                    addedWeaponTypes.Add(chosen);
                    var rwp = randomWeaponPresetDatabase.GetByWeaponType(chosen);
                    // If the weapon lookup fails or the card was already used, the slot falls
                    // through to the regular pool instead of being lost.
                    if (rwp != null && !usedPresets.Contains(rwp))
                    {
                        var upr = SelectRarity(weightedRarities, luck);
                        // The card carries 1 or 2 stacks with equal odds. Its mods are rolled now
                        // and encoded into the suggestion, so the value sent to the server is the
                        // one shown.
                        int stacks = Random.value < 0.5f ? 1 : 2;
                        var mods = rwp.PreGenerateWithRarity(stacks, upr);
                        result.Add(new BuffSuggestion {
                            preset = rwp,
                            rarity = upr,
                            encodedWeaponMods = RandomWeaponStatLevelPreset.EncodeMods(mods)
                        });
                        usedPresets.Add(rwp);
                        continue;
                    }
                }
            }

            // Regular preset pool selection
            if (filteredPool.Count == 0) break;

            TeamUnitBuffPreset selectedPreset = null;
            int attempts = 0;
            // Every attempt removes the candidate it drew, so the loop ends when a fresh preset is
            // found, the pool empties or 100 attempts pass. Candidates rejected as duplicates are
            // gone for the rest of the call.
            while (selectedPreset == null && filteredPool.Count > 0 && attempts < 100)
            {
                attempts++;
                int idx = UnityEngine.Random.Range(0, filteredPool.Count);
                var candidate = filteredPool[idx];

                if (candidate == null)
                {
                    filteredPool.RemoveAt(idx);
                    continue;
                }

                string n = candidate.displayName;
                if (!usedPresets.Contains(candidate) && (n == null || !usedNames.Contains(n)))
                {
                    selectedPreset = candidate;
                    filteredPool.RemoveAt(idx);
                }
                else
                {
                    filteredPool.RemoveAt(idx);
                }
            }

            if (selectedPreset != null)
            {
                // A passive the team has never selected is always offered at Common; repeat picks
                // roll a rarity.
                var rarity = IsFirstPassiveAcquisition(team, selectedPreset)
                    ? TeamUnitBuffPreset.Rarity.Common
                    : SelectRarity(weightedRarities, luck);
                var effectiveRarity = selectedPreset.GetEffectiveRarity(rarity);
                result.Add(new BuffSuggestion {
                    preset = selectedPreset,
                    rarity = effectiveRarity
                });
                usedPresets.Add(selectedPreset);
                // Names compare case-insensitively, so two presets whose displayName differs only
                // in case never appear together.
                if (!string.IsNullOrEmpty(selectedPreset.displayName)) usedNames.Add(selectedPreset.displayName);
            }
        }

        return result;
    }

    /// <summary>
    /// Variant of GenerateRandomPresetsForTeam that draws from a caller-supplied list. Random
    /// weapon stat presets are removed from the pool. Stat cards are offered only if some allowed
    /// preset has the Weapon buff type. Each slot first picks a rarity present in the pool and then
    /// a preset of that rarity.
    /// </summary>
    public List<BuffSuggestion> GenerateRandomPresetsFromListForTeam(PlayerTeam team, IReadOnlyList<TeamUnitBuffPreset> allowedPresets, int count = 3)
    {
        int want = Mathf.Max(0, count);
        var result = new List<BuffSuggestion>(want);

        if (allowedPresets == null || allowedPresets.Count == 0 || want == 0) return result;

        var usedPresets = new HashSet<TeamUnitBuffPreset>();
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var weightedRarities = new List<TeamUnitBuffPreset.Rarity>
        {
            TeamUnitBuffPreset.Rarity.Uncommon,
            TeamUnitBuffPreset.Rarity.Rare,
            TeamUnitBuffPreset.Rarity.Epic,
            TeamUnitBuffPreset.Rarity.Legendary
        };
        float luck = LuckCalculator.I.GetTotalLuck(PlayerGameDataManager.I.GetLocalPlayerUnit()?.stats?.Luck ?? 0f);

        // 1. Single-pass fast filtering (no allocations inside the loop)
        var filteredPool = new List<TeamUnitBuffPreset>(allowedPresets.Count);
        var repo = LocalUnlockRepository.I;
        for (int i = 0; i < allowedPresets.Count; i++)
        {
            var p = allowedPresets[i];
            if (p == null) continue;
            if ((ConfigManager.I.IsInDemoMode && p.excludeInDemoMode) || (!ConfigManager.I.IsInDemoMode && p.unlockCondition != null && !p.unlockCondition.IsMet(repo))) continue;
            if (p.bannable && PlayerPrefs.GetInt("ban_" + p.SystemId, 0) == 1) continue;
            if (!string.IsNullOrEmpty(p.SystemId) && _sessionBannedIds.Contains(p.SystemId)) continue;
            // Random weapon stat presets are left out of the pool because stat cards come only
            // from the dedicated roll below.
            if (p.buffType == RandBuffType.Weapon && p is RandomWeaponStatLevelPreset) continue;
            if (!IsBuffCanBeApplied(team, p)) continue;
            filteredPool.Add(p);
        }

        // 2. Predetermine weapon stat upgrades pool
        bool allListHasWeapon = allowedPresets.Any(v => v.buffType == RandBuffType.Weapon);
        var weaponStatPresets = new List<WeaponType>();
        var heroUnit = PlayerGameDataManager.I.GetTeamHeroUnit(team);
        if (allListHasWeapon && randomWeaponPresetDatabase != null)
        {
            var selected = GetTeamSelectedBuffs(team);
            for (int i = 0; i < randomWeaponPresetDatabase.presets.Count; i++)
            {
                var rwp = randomWeaponPresetDatabase.presets[i];
                if (rwp == null) continue;
                if (heroUnit != null &&
                    IsWeaponAvailableForTeam(team, rwp.weaponType) &&
                    CountWeaponStacks(selected, rwp.weaponType) < heroUnit.Stats.WeaponMaxLevel)
                {
                    if (string.IsNullOrEmpty(rwp.SystemId) || !_sessionBannedIds.Contains(rwp.SystemId))
                        weaponStatPresets.Add(rwp.weaponType);
                }
            }
        }

        var addedWeaponTypes = new HashSet<WeaponType>();

        // 3. Draw cards until 'count' is reached
        for (int slot = 0; slot < want && (filteredPool.Count > 0 || weaponStatPresets.Count > 0); slot++)
        {
            // Roll for weapon stat upgrade replacing this slot (independent of buff pool exhaustion)
            if (weaponStatPresets.Count > 0 && (filteredPool.Count == 0 || Random.value < 0.5f))
            {
                var avail = new List<WeaponType>();
                for (int j = 0; j < weaponStatPresets.Count; j++)
                {
                    if (!addedWeaponTypes.Contains(weaponStatPresets[j]))
                        avail.Add(weaponStatPresets[j]);
                }

                if (avail.Count > 0)
                {
                    WeaponType chosen = avail[UnityEngine.Random.Range(0, avail.Count)];
                    addedWeaponTypes.Add(chosen);
                    var rwp = randomWeaponPresetDatabase.GetByWeaponType(chosen);
                    if (rwp != null && !usedPresets.Contains(rwp))
                    {
                        var upr = SelectRarity(weightedRarities, luck);
                        int stacks = Random.value < 0.5f ? 1 : 2;
                        var mods = rwp.PreGenerateWithRarity(stacks, upr);
                        result.Add(new BuffSuggestion
                        {
                            preset = rwp,
                            rarity = upr,
                            encodedWeaponMods = RandomWeaponStatLevelPreset.EncodeMods(mods)
                        });
                        usedPresets.Add(rwp);
                        continue;
                    }
                }
            }

            TeamUnitBuffPreset suggestion = null;
            // Collect the rarities present in filteredPool
            var existingRarities = new List<TeamUnitBuffPreset.Rarity>(5);
            for (int i = 0; i < filteredPool.Count; i++)
            {
                var r = filteredPool[i].GetEffectiveRarity(TeamUnitBuffPreset.Rarity.Common);
                if (!existingRarities.Contains(r)) existingRarities.Add(r);
            }

            // After a rarity is rolled, a preset is chosen among those whose effective rarity for
            // the roll equals it, and that preset is removed from the pool.
            TeamUnitBuffPreset.Rarity randomRarity = SelectRarity(existingRarities, luck);

            // В predefined списках просто выбираем случайный пресет этой рарности
            suggestion = (filteredPool)
                .Where(v => (v.GetEffectiveRarity(randomRarity) == randomRarity))
                .RandomElement();
            filteredPool.Remove(suggestion);

            if (suggestion != null)
            {
                // Unique presets and first-time passives are offered at Common. Unique presets are
                // not added to usedPresets or usedNames, though the pool removal above still keeps
                // them from repeating in one call.
                var rarity = IsFirstPassiveAcquisition(team, suggestion) || suggestion.isUnique
                    ? TeamUnitBuffPreset.Rarity.Common
                    : SelectRarity(weightedRarities, luck);
                var effectiveRarity = suggestion.GetEffectiveRarity(rarity);
                result.Add(new BuffSuggestion { preset = suggestion, rarity = effectiveRarity });
                if (!suggestion.isUnique) {
                    usedPresets.Add(suggestion);
                    if (!string.IsNullOrEmpty(suggestion.displayName)) usedNames.Add(suggestion.displayName);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Picks an unlocked item in two steps. First a rarity is chosen among Uncommon, Rare, Epic and
    /// Legendary that at least one item is configured with, then an item of that rarity is chosen
    /// at random. If items exist only at Rare and Epic, the roll is among those two.
    /// </summary>
    public ItemBuffPreset GetRandomItemBuffPreset()
    {
        var itemBuffPresets = GetUnlockedItemBuffPresets(LocalUnlockRepository.I);
        if (itemBuffPresets == null || itemBuffPresets.Count == 0)
            return null;

        var weightedRarities = new List<TeamUnitBuffPreset.Rarity>
        {
            TeamUnitBuffPreset.Rarity.Uncommon,
            TeamUnitBuffPreset.Rarity.Rare,
            TeamUnitBuffPreset.Rarity.Epic,
            TeamUnitBuffPreset.Rarity.Legendary
        };

        var configuredRarities = new HashSet<TeamUnitBuffPreset.Rarity>();
        for (int i = 0; i < itemBuffPresets.Count; i++)
        {
            configuredRarities.Add(itemBuffPresets[i].rarity);
        }

        var availableRarities = new List<TeamUnitBuffPreset.Rarity>(weightedRarities.Count);
        for (int i = 0; i < weightedRarities.Count; i++)
        {
            if (configuredRarities.Contains(weightedRarities[i]))
            {
                availableRarities.Add(weightedRarities[i]);
            }
        }

        // When no item uses any of the four rarities, for example all Common, the method logs a
        // warning and picks uniformly among all unlocked items.
        if (availableRarities.Count == 0)
        {
            Debug.LogWarning("[GetRandomItemBuffPreset] No items with configured rarities found. Falling back to random pick.");
            return itemBuffPresets[UnityEngine.Random.Range(0, itemBuffPresets.Count)];
        }

        float luck = LuckCalculator.I.GetTotalLuck(PlayerGameDataManager.I.GetLocalPlayerUnit()?.stats?.Luck ?? 0f);

        var selectedRarity = SelectRarity(availableRarities, luck);

        var matchingByRarity = itemBuffPresets.Where(p => p.rarity == selectedRarity).ToList();
        // The candidate list is non-empty whenever the rolled rarity is one of availableRarities.
        return matchingByRarity[UnityEngine.Random.Range(0, matchingByRarity.Count)];
    }

    // Получить выбранные пресеты по команде
    public List<TeamUnitBuffPreset> GetTeamSelectedBuffs(PlayerTeam team)
    {
        // Ids that fail to resolve are skipped, so once any id fails, result indexes no longer
        // line up with the rarity or mods lists. Use the snapshot when indexes matter.
        var list = GetList(team);
        var res = new List<TeamUnitBuffPreset>(list.Count);
        if (list.Count > 0)
        {
            for (int i = 0; i < list.Count; i++)
            {
                var id = list[i].ToString();
                var p = FindPresetById(id);
                if (p != null) res.Add(p);
            }
        }
        return res;
    }

    // Снимок выбранных пресетов команды: пресет, рарность и модификаторы оружия.
    public List<SelectedBuffSnapshotEntry> GetTeamSelectedBuffsSnapshot(PlayerTeam team)
    {
        // The rarity and mods are read at the id's own index before unresolved entries are
        // skipped, so each entry keeps its own values. Missing values default to Common and empty.
        var idList = GetList(team);
        var rarities = GetRarityList(team);
        var weaponMods = GetWeaponModsList(team);
        var result = new List<SelectedBuffSnapshotEntry>(idList.Count);
        for (int i = 0; i < idList.Count; i++)
        {
            var preset = FindPresetById(idList[i].ToString());
            if (preset == null) continue;
            var r = TeamUnitBuffPreset.Rarity.Common;
            if (i >= 0 && i < rarities.Count) r = (TeamUnitBuffPreset.Rarity)rarities[i];
            var mods = string.Empty;
            if (i >= 0 && i < weaponMods.Count) mods = weaponMods[i].ToString();
            result.Add(new SelectedBuffSnapshotEntry {
                preset = preset,
                rarity = r,
                encodedWeaponMods = mods
            });
        }
        return result;
    }

    [Serializable]
    public struct SelectedBuffSnapshotEntry
    {
        public TeamUnitBuffPreset preset;
        public TeamUnitBuffPreset.Rarity rarity;
        /// <summary>
        /// Empty for presets stored without mods.
        /// </summary>
        public string encodedWeaponMods;
    }

    // Вернуть множество SystemId пассивов, уже выбранных командой
    private HashSet<string> GetSelectedPassivePresetIds(PlayerTeam team)
    {
        // Distinct ids of selected passives only. Shrine, weapon unlock, weapon stat and item
        // presets are excluded, as are presets without an id.
        var res = new HashSet<string>();
        var list = GetTeamSelectedBuffs(team);
        for (int i = 0; i < list.Count; i++)
        {
            var p = list[i];
            if (p == null) continue;
            if (p.isShrineModifier) continue;
            if (p is TeamUnitWeaponUnlockPreset) continue;
            if (p is TeamUnitWeaponStatLevelPreset) continue;
            if (p is ItemBuffPreset) continue;
            if (string.IsNullOrEmpty(p.SystemId)) continue;
            res.Add(p.SystemId);
        }
        return res;
    }

    // Первое получение пассива — если этот пассив команда ещё не выбирала
    private bool IsFirstPassiveAcquisition(PlayerTeam team, TeamUnitBuffPreset preset)
    {
        // Only passives with an id can count as a first acquisition; every other kind returns
        // false and so rolls a normal rarity.
        if (preset == null) return false;
        if (preset is TeamUnitWeaponUnlockPreset) return false;
        if (preset is TeamUnitWeaponStatLevelPreset) return false;
        if (preset is ItemBuffPreset) return false;
        if (preset.isShrineModifier) return false;
        if (string.IsNullOrEmpty(preset.SystemId)) return false;

        var existing = GetSelectedPassivePresetIds(team);
        return !existing.Contains(preset.SystemId);
    }

    // ==============================================================
    // 12b. ПОЛУЧИТЬ СПИСОК РАРНОСТЕЙ ПО КОМАНДЕ
    // ==============================================================
    private NetworkList<int> GetRarityList(PlayerTeam team)
    {
        switch (team)
        {
            case PlayerTeam.Player1:
                return _player1SelectedRarities;
            case PlayerTeam.Player2:
                return _player2SelectedRarities;
            case PlayerTeam.Player3:
                return _player3SelectedRarities;
            case PlayerTeam.Player4:
                return _player4SelectedRarities;
            default:
                return _player1SelectedRarities;
        }
    }

    // ==============================================================
    // 12c. ПОЛУЧИТЬ СПИСОК МОДИФИКАТОРОВ ОРУЖИЯ ПО КОМАНДЕ
    // ==============================================================
    private NetworkList<FixedString64Bytes> GetWeaponModsList(PlayerTeam team)
    {
        switch (team)
        {
            case PlayerTeam.Player1:
                return _player1SelectedWeaponMods;
            case PlayerTeam.Player2:
                return _player2SelectedWeaponMods;
            case PlayerTeam.Player3:
                return _player3SelectedWeaponMods;
            case PlayerTeam.Player4:
                return _player4SelectedWeaponMods;
            default:
                return _player1SelectedWeaponMods;
        }
    }

    // ==============================================================
    // 12d. ЛИМИТЫ СЛОТОВ (БАЗА + БОНУС)
    // ==============================================================
    private int GetMaxWeaponSlots(PlayerTeam team) => 2 + GetWeaponBonusSlotCount(team);
    /// <summary>
    /// Both caps are 2 plus the two-bit bonus count. Registration clamps that bonus to 0–2, so the
    /// caps run from 2 to 4; one weapon bonus gives 3 weapon slots.
    /// </summary>
    private int GetMaxPassiveSlots(PlayerTeam team) => 2 + GetPassiveBonusSlotCount(team);

    // ==============================================================
    // 14. ПРИМЕНИТЬ ОДИН ПРЕСЕТ К КОНКРЕТНОМУ ЮНИТУ
    // ==============================================================
    private void ApplySinglePresetToUnit(Unit unit, TeamUnitBuffPreset preset, TeamUnitBuffPreset.Rarity rarity, string encodedMods)
    {
        // Presets that do not match the unit are skipped silently. The stored rarity is mapped
        // through GetEffectiveRarity, the same as in ServerApplyPresetToExistingUnits.
        if (!preset.Matches(unit)) return;
        preset.ApplyToUnit(unit, preset.GetEffectiveRarity(rarity), encodedMods);
    }

    // ==============================================================
    // 15. ВЫБОР РАРНОСТИ С УЧЕТОМ ВЕСОВ
    // ==============================================================
    private TeamUnitBuffPreset.Rarity SelectRarity(IReadOnlyList<TeamUnitBuffPreset.Rarity> rarities, float luck = 0f)
    {
        // The rarity roll, including how luck and list order affect it, is entirely up to
        // LuckCalculator.
        return LuckCalculator.I.RollRarity(rarities, luck);
    }


    /// <summary>
    /// Combines the normal and item catalogs, keeps what the local team can take now, and lists
    /// weapon unlocks first. OrderBy is stable, so catalog order is kept within each group. Shrine,
    /// unique upgrade and weapon stat catalogs are not included.
    /// </summary>
    public List<TeamUnitBuffPreset> GetAllPresets()
    {
        var list = new List<TeamUnitBuffPreset>();
        list.AddRange(AvailableBuffs);
        list.AddRange(AvailableItemBuffs);

        return list
            .Where(t => IsBuffCanBeApplied(PlayerGameDataManager.I.localPlayerTeam, t))
            .OrderBy(t => t is TeamUnitWeaponUnlockPreset ? 0 : 1)
            .ToList();
    }
}
