/*
 * Keeps per-match statistics for the four player teams: kills, damage per named source, and
 * weapon, passive and item levels. They are held in Netcode network variables and lists that the
 * server writes and other peers receive. Kills and damage enter through AddKill and AddDamage, and
 * the server also feeds AddKill from SimpleDamageable.UnitKilled. Calls made before spawn are
 * queued and replayed in OnNetworkSpawn, where the server applies them directly and a client calls
 * the matching ServerRpc. Level lists are rebuilt on the server from each team's selected buff
 * presets, once at spawn and again on every TeamUnitBuffPresetService change. Each peer mirrors
 * the lists into dictionaries so list callbacks can diff old against new and raise the static
 * change events, while kill increases seen through callbacks, plus a per-match nonce, feed
 * IsLocalLeaderboardSubmissionValid.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public partial class PlayerStatisticsManager : MatchNetworkObject, IService
{
    /// <summary>
    /// Resolved through ServiceLocator on every access; nothing is cached in this property.
    /// </summary>
    public static PlayerStatisticsManager I => ServiceLocator.I.GetService<PlayerStatisticsManager>();
    /// <summary>
    /// Arguments are team, new total, previous total, in the order OnKillsChanged passes them.
    /// </summary>
    public static event Action<PlayerTeam, int, int> KillsChanged;
    /// <summary>
    /// Arguments are team, source key, new total, previous total; a source that disappears from the
    /// list is reported with a new total of 0.
    /// </summary>
    public static event Action<PlayerTeam, string, float, float> DamageBySourceChanged;
    /// <summary>
    /// Level events share one shape: team, preset key, new level, previous level, with 0 as the new
    /// level when a key is removed.
    /// </summary>
    public static event Action<PlayerTeam, string, int, int> WeaponLevelChanged;
    public static event Action<PlayerTeam, string, int, int> PassiveLevelChanged;
    public static event Action<PlayerTeam, string, int, int> ItemLevelChanged;

    /// <summary>
    /// One kill counter per player team; the server paths in this class write them, and assigning
    /// Value triggers OnValueChanged and replication.
    /// </summary>
    private readonly NetworkVariable<int> player1Kills = new(0);
    private readonly NetworkVariable<int> player2Kills = new(0);
    private readonly NetworkVariable<int> player3Kills = new(0);
    private readonly NetworkVariable<int> player4Kills = new(0);
    /// <summary>
    /// Damage lists hold one entry per normalized source name, because AddDamageServerLogic updates
    /// a matching entry in place before it appends a new one.
    /// </summary>
    private readonly NetworkList<DamageSourceStatEntry> player1DamageBySource = new();
    private readonly NetworkList<DamageSourceStatEntry> player2DamageBySource = new();
    private readonly NetworkList<DamageSourceStatEntry> player3DamageBySource = new();
    private readonly NetworkList<DamageSourceStatEntry> player4DamageBySource = new();
    /// <summary>
    /// Level lists are rewritten wholesale by WritePresetLevels from counts built in
    /// RebuildPresetLevelsServer; they are not patched entry by entry.
    /// </summary>
    private readonly NetworkList<PresetLevelStatEntry> player1WeaponLevels = new();
    private readonly NetworkList<PresetLevelStatEntry> player2WeaponLevels = new();
    private readonly NetworkList<PresetLevelStatEntry> player3WeaponLevels = new();
    private readonly NetworkList<PresetLevelStatEntry> player4WeaponLevels = new();
    private readonly NetworkList<PresetLevelStatEntry> player1PassiveLevels = new();
    private readonly NetworkList<PresetLevelStatEntry> player2PassiveLevels = new();
    private readonly NetworkList<PresetLevelStatEntry> player3PassiveLevels = new();
    private readonly NetworkList<PresetLevelStatEntry> player4PassiveLevels = new();
    private readonly NetworkList<PresetLevelStatEntry> player1ItemLevels = new();
    private readonly NetworkList<PresetLevelStatEntry> player2ItemLevels = new();
    private readonly NetworkList<PresetLevelStatEntry> player3ItemLevels = new();
    private readonly NetworkList<PresetLevelStatEntry> player4ItemLevels = new();
    /// <summary>
    /// Calls that arrive before the object is spawned wait here; OnNetworkSpawn replays them in
    /// arrival order and then clears both lists.
    /// </summary>
    private readonly List<KillOp> pendingOps = new();
    private readonly List<DamageOp> pendingDamageOps = new();
    /// <summary>
    /// Per-peer snapshot of the last damage totals seen for each source; it is the baseline that
    /// RefreshDamageCacheAndRaiseEvents diffs against, and it uses ordinal comparison, so keys must
    /// match exactly.
    /// </summary>
    private readonly Dictionary<string, float> player1DamageCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, float> player2DamageCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, float> player3DamageCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, float> player4DamageCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Level caches play the same baseline role for the weapon, passive and item level events.
    /// </summary>
    private readonly Dictionary<string, int> player1WeaponLevelCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> player2WeaponLevelCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> player3WeaponLevelCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> player4WeaponLevelCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> player1PassiveLevelCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> player2PassiveLevelCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> player3PassiveLevelCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> player4PassiveLevelCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> player1ItemLevelCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> player2ItemLevelCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> player3ItemLevelCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> player4ItemLevelCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Drawn again at spawn and at every match start; validation treats 0 as missing, and
    /// GenerateSubmissionIntegrityNonce does not return 0.
    /// </summary>
    private ulong submissionIntegrityNonce;
    /// <summary>
    /// Observed kills sum only the increases seen through kill variable callbacks; validation
    /// requires them to equal the replicated kill value.
    /// </summary>
    private int player1ObservedKills;
    private int player2ObservedKills;
    private int player3ObservedKills;
    private int player4ObservedKills;
    /// <summary>
    /// Fetched at spawn and fetched again lazily by the local-player getters whenever it is still
    /// null.
    /// </summary>
    private PlayerGameDataManager gameData;

    /// <summary>
    /// Static event subscriptions follow enable and disable, not network spawn, so each handler
    /// checks IsServer or IsSpawned itself.
    /// </summary>
    private void OnEnable()
    {
        SimpleDamageable.UnitKilled += OnUnitKilled;
        TeamUnitBuffPresetService.OnTeamBuffsChanged += OnTeamBuffsChanged;
        GameFlowManager.OnGameOverScreenShown += OnGameOverScreenShown;
    }

    private void OnDisable()
    {
        SimpleDamageable.UnitKilled -= OnUnitKilled;
        TeamUnitBuffPresetService.OnTeamBuffsChanged -= OnTeamBuffsChanged;
        GameFlowManager.OnGameOverScreenShown -= OnGameOverScreenShown;
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // This may still be null here; every local-player method retries PlayerGameDataManager.I
        // before it reads localPlayerTeam.
        gameData = PlayerGameDataManager.I;

        // Callbacks are attached before the caches are seeded, so changes that arrive after this
        // point are diffed against the seeded state.
        player1Kills.OnValueChanged += OnPlayer1KillsChanged;
        player2Kills.OnValueChanged += OnPlayer2KillsChanged;
        player3Kills.OnValueChanged += OnPlayer3KillsChanged;
        player4Kills.OnValueChanged += OnPlayer4KillsChanged;
        player1DamageBySource.OnListChanged += OnPlayer1DamageBySourceListChanged;
        player2DamageBySource.OnListChanged += OnPlayer2DamageBySourceListChanged;
        player3DamageBySource.OnListChanged += OnPlayer3DamageBySourceListChanged;
        player4DamageBySource.OnListChanged += OnPlayer4DamageBySourceListChanged;
        player1WeaponLevels.OnListChanged += OnPlayer1WeaponLevelsListChanged;
        player2WeaponLevels.OnListChanged += OnPlayer2WeaponLevelsListChanged;
        player3WeaponLevels.OnListChanged += OnPlayer3WeaponLevelsListChanged;
        player4WeaponLevels.OnListChanged += OnPlayer4WeaponLevelsListChanged;
        player1PassiveLevels.OnListChanged += OnPlayer1PassiveLevelsListChanged;
        player2PassiveLevels.OnListChanged += OnPlayer2PassiveLevelsListChanged;
        player3PassiveLevels.OnListChanged += OnPlayer3PassiveLevelsListChanged;
        player4PassiveLevels.OnListChanged += OnPlayer4PassiveLevelsListChanged;
        player1ItemLevels.OnListChanged += OnPlayer1ItemLevelsListChanged;
        player2ItemLevels.OnListChanged += OnPlayer2ItemLevelsListChanged;
        player3ItemLevels.OnListChanged += OnPlayer3ItemLevelsListChanged;
        player4ItemLevels.OnListChanged += OnPlayer4ItemLevelsListChanged;

        // The caches are seeded silently from the contents present at spawn. The first later
        // change therefore reports only real differences, instead of every existing entry
        // appearing as new against an empty cache.
        SyncDamageCacheWithoutEvents(PlayerTeam.Player1, player1DamageBySource, player1DamageCache);
        SyncDamageCacheWithoutEvents(PlayerTeam.Player2, player2DamageBySource, player2DamageCache);
        SyncDamageCacheWithoutEvents(PlayerTeam.Player3, player3DamageBySource, player3DamageCache);
        SyncDamageCacheWithoutEvents(PlayerTeam.Player4, player4DamageBySource, player4DamageCache);
        SyncPresetLevelCacheWithoutEvents(player1WeaponLevels, player1WeaponLevelCache);
        SyncPresetLevelCacheWithoutEvents(player2WeaponLevels, player2WeaponLevelCache);
        SyncPresetLevelCacheWithoutEvents(player3WeaponLevels, player3WeaponLevelCache);
        SyncPresetLevelCacheWithoutEvents(player4WeaponLevels, player4WeaponLevelCache);
        SyncPresetLevelCacheWithoutEvents(player1PassiveLevels, player1PassiveLevelCache);
        SyncPresetLevelCacheWithoutEvents(player2PassiveLevels, player2PassiveLevelCache);
        SyncPresetLevelCacheWithoutEvents(player3PassiveLevels, player3PassiveLevelCache);
        SyncPresetLevelCacheWithoutEvents(player4PassiveLevels, player4PassiveLevelCache);
        SyncPresetLevelCacheWithoutEvents(player1ItemLevels, player1ItemLevelCache);
        SyncPresetLevelCacheWithoutEvents(player2ItemLevels, player2ItemLevelCache);
        SyncPresetLevelCacheWithoutEvents(player3ItemLevels, player3ItemLevelCache);
        SyncPresetLevelCacheWithoutEvents(player4ItemLevels, player4ItemLevelCache);
        // isFreshMatch false keeps current kill values as the observed baseline, so kills that
        // existed before spawn count as already observed; a new nonce is drawn either way.
        ResetSubmissionIntegrityState(isFreshMatch: false);

        // OnTeamBuffsChanged ignores changes made before spawn, so the server rebuilds every
        // team's levels from the service's current selection here.
        if (IsServer)
        {
            RefreshPresetLevelsFromBuffServiceSnapshotServer();
        }

        // Queued kills are applied directly on the server and sent through AddKillServerRpc from a
        // client, in the order they were queued.
        if (pendingOps.Count > 0)
        {
            foreach (var pending in pendingOps)
            {
                if (IsServer)
                {
                    AddKillServerLogic(pending.Team, pending.Amount);
                }
                else
                {
                    AddKillServerRpc(pending.Team, pending.Amount);
                }
            }

            pendingOps.Clear();
        }

        // Queued damage already carries a normalized source name, because AddDamage normalizes it
        // before queueing.
        if (pendingDamageOps.Count > 0)
        {
            foreach (var pending in pendingDamageOps)
            {
                if (IsServer)
                {
                    AddDamageServerLogic(pending.Team, pending.SourceName, pending.Amount);
                }
                else
                {
                    AddDamageServerRpc(pending.Team, pending.SourceName, pending.Amount);
                }
            }

            pendingDamageOps.Clear();
        }
    }

    /// <summary>
    /// Only the network callbacks are removed here; the static event subscriptions are removed in
    /// OnDisable.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        player1Kills.OnValueChanged -= OnPlayer1KillsChanged;
        player2Kills.OnValueChanged -= OnPlayer2KillsChanged;
        player3Kills.OnValueChanged -= OnPlayer3KillsChanged;
        player4Kills.OnValueChanged -= OnPlayer4KillsChanged;
        player1DamageBySource.OnListChanged -= OnPlayer1DamageBySourceListChanged;
        player2DamageBySource.OnListChanged -= OnPlayer2DamageBySourceListChanged;
        player3DamageBySource.OnListChanged -= OnPlayer3DamageBySourceListChanged;
        player4DamageBySource.OnListChanged -= OnPlayer4DamageBySourceListChanged;
        player1WeaponLevels.OnListChanged -= OnPlayer1WeaponLevelsListChanged;
        player2WeaponLevels.OnListChanged -= OnPlayer2WeaponLevelsListChanged;
        player3WeaponLevels.OnListChanged -= OnPlayer3WeaponLevelsListChanged;
        player4WeaponLevels.OnListChanged -= OnPlayer4WeaponLevelsListChanged;
        player1PassiveLevels.OnListChanged -= OnPlayer1PassiveLevelsListChanged;
        player2PassiveLevels.OnListChanged -= OnPlayer2PassiveLevelsListChanged;
        player3PassiveLevels.OnListChanged -= OnPlayer3PassiveLevelsListChanged;
        player4PassiveLevels.OnListChanged -= OnPlayer4PassiveLevelsListChanged;
        player1ItemLevels.OnListChanged -= OnPlayer1ItemLevelsListChanged;
        player2ItemLevels.OnListChanged -= OnPlayer2ItemLevelsListChanged;
        player3ItemLevels.OnListChanged -= OnPlayer3ItemLevelsListChanged;
        player4ItemLevels.OnListChanged -= OnPlayer4ItemLevelsListChanged;
        base.OnNetworkDespawn();
    }

    /// <summary>
    /// Passes this manager and the single-player flag to LeaderboardStatsUploader each time the
    /// game-over screen is shown, whether the result is a victory or a defeat.
    /// </summary>
    private void OnGameOverScreenShown(bool isVictory)
    {
        LeaderboardStatsUploader.Upload(this, GameFlowManager.I.IsSinglePlayer);
    }

    protected override void OnMatchStarted()
    {
        // Only the server resets the shared state. Clearing a list raises its list callback, which
        // diffs against the cache and reports every previous key with a new value of 0.
        if (IsServer)
        {
            player1Kills.Value = 0;
            player2Kills.Value = 0;
            player3Kills.Value = 0;
            player4Kills.Value = 0;
            player1DamageBySource.Clear();
            player2DamageBySource.Clear();
            player3DamageBySource.Clear();
            player4DamageBySource.Clear();
            player1WeaponLevels.Clear();
            player2WeaponLevels.Clear();
            player3WeaponLevels.Clear();
            player4WeaponLevels.Clear();
            player1PassiveLevels.Clear();
            player2PassiveLevels.Clear();
            player3PassiveLevels.Clear();
            player4PassiveLevels.Clear();
            player1ItemLevels.Clear();
            player2ItemLevels.Clear();
            player3ItemLevels.Clear();
            player4ItemLevels.Clear();
        }

        // Every peer zeroes its observed kills and draws a new nonce. Because
        // TrackObservedKillsFromNetworkUpdate ignores decreases, the kill reset to 0 does not
        // subtract from the observed counts.
        ResetSubmissionIntegrityState(isFreshMatch: true);
    }

    private void OnUnitKilled(Unit victim, Unit killer)
    {
        // Kills are counted on the server only. Both units must exist, the killer must be on a
        // player team, and kills inside the same team are dropped: a Player2 unit killing a
        // Player2 unit adds nothing, while killing another team's unit adds 1 to Player2.
        if (!IsServer) return;
        if (victim == null || killer == null) return;

        var killerTeam = killer.Team;
        var victimTeam = victim.Team;

        if (!IsPlayerTeam(killerTeam)) return;
        if (killerTeam == victimTeam) return;

        AddKill(killerTeam, 1);
    }

    /// <summary>
    /// Netcode delivers (previous, current), and these wrappers swap the order into
    /// OnKillsChanged's (new, old).
    /// </summary>
    private void OnPlayer1KillsChanged(int previous, int current) => OnKillsChanged(PlayerTeam.Player1, current, previous);
    private void OnPlayer2KillsChanged(int previous, int current) => OnKillsChanged(PlayerTeam.Player2, current, previous);
    private void OnPlayer3KillsChanged(int previous, int current) => OnKillsChanged(PlayerTeam.Player3, current, previous);
    private void OnPlayer4KillsChanged(int previous, int current) => OnKillsChanged(PlayerTeam.Player4, current, previous);

    private void OnKillsChanged(PlayerTeam team, int newValue, int oldValue)
    {
        // Observed counts are updated before the event fires, so a handler that runs validation
        // sees the counts that include this change.
        TrackObservedKillsFromNetworkUpdate(team, newValue, oldValue);
        KillsChanged?.Invoke(team, newValue, oldValue);
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: local team, negative reported kills,
    /// negative observed kills, mismatch, then nonce. For example, a reported value of 7 against 6
    /// observed yields "kills-mismatch:7:6", and a null error means the check passed.
    /// </summary>
    public bool IsLocalLeaderboardSubmissionValid(out string validationError)
    {
        if (gameData == null)
        {
            gameData = PlayerGameDataManager.I;
        }

        // Falls back to Player1 when no PlayerGameDataManager can be found, the same as the other
        // local-player methods.
        var localTeam = gameData != null ? gameData.localPlayerTeam : PlayerTeam.Player1;
        if (!IsPlayerTeam(localTeam))
        {
            validationError = "invalid-local-team";
            return false;
        }

        // A mismatch appears whenever the replicated value moves without matching increases
        // outside a match reset. For example, a drop from 5 to 3 leaves observed at 5 while
        // reported reads 3.
        var reportedKills = GetKills(localTeam);
        var observedKills = GetObservedKills(localTeam);

        if (reportedKills < 0)
        {
            validationError = "negative-kills";
            return false;
        }

        if (observedKills < 0)
        {
            validationError = "negative-observed-kills";
            return false;
        }

        if (reportedKills != observedKills)
        {
            validationError = $"kills-mismatch:{reportedKills}:{observedKills}";
            return false;
        }

        if (submissionIntegrityNonce == 0)
        {
            validationError = "missing-integrity-nonce";
            return false;
        }

        validationError = null;
        return true;
    }

    /// <summary>
    /// Teams other than the four players read 0.
    /// </summary>
    public int GetKills(PlayerTeam team)
    {
        return team switch
        {
            PlayerTeam.Player1 => player1Kills.Value,
            PlayerTeam.Player2 => player2Kills.Value,
            PlayerTeam.Player3 => player3Kills.Value,
            PlayerTeam.Player4 => player4Kills.Value,
            _ => 0
        };
    }

    public int GetLocalPlayerKills()
    {
        if (gameData == null)
        {
            gameData = PlayerGameDataManager.I;
        }

        var localTeam = gameData != null ? gameData.localPlayerTeam : PlayerTeam.Player1;
        return GetKills(localTeam);
    }

    /// <summary>
    /// The lookup key goes through the same normalization as writes, so " Fire " and "Fire" hit the
    /// same entry and a blank name reads the "Unknown" entry. The search is a linear scan and
    /// returns 0 when there is no match.
    /// </summary>
    public float GetDamageBySource(PlayerTeam team, string sourceName)
    {
        var normalizedSourceName = NormalizeSourceName(sourceName);
        var list = GetDamageList(team);
        if (list == null)
        {
            return 0f;
        }

        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            if (entry.SourceName.Equals(normalizedSourceName))
            {
                return entry.Damage;
            }
        }

        return 0f;
    }

    /// <summary>
    /// Returns a new list copied from the network list, so callers can change it freely; an unknown
    /// team gets an empty list.
    /// </summary>
    public List<DamageSourceStatEntry> GetDamageBySourceStats(PlayerTeam team)
    {
        var list = GetDamageList(team);
        var result = new List<DamageSourceStatEntry>();
        if (list == null)
        {
            return result;
        }

        for (var i = 0; i < list.Count; i++)
        {
            result.Add(list[i]);
        }

        return result;
    }

    public List<DamageSourceStatEntry> GetLocalPlayerDamageBySourceStats()
    {
        if (gameData == null)
        {
            gameData = PlayerGameDataManager.I;
        }

        var localTeam = gameData != null ? gameData.localPlayerTeam : PlayerTeam.Player1;
        return GetDamageBySourceStats(localTeam);
    }

    /// <summary>
    /// The enum name is normalized exactly as RebuildPresetLevelsServer builds weapon keys, so
    /// lookups hit the stored entries; a missing weapon reads level 0.
    /// </summary>
    public int GetWeaponLevel(PlayerTeam team, WeaponType weaponType)
    {
        var list = GetWeaponLevelList(team);
        if (list == null)
        {
            return 0;
        }

        var key = NormalizeSourceName(weaponType.ToString());
        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            if (entry.Key.Equals(key))
            {
                return entry.Level;
            }
        }

        return 0;
    }

    /// <summary>
    /// Passive ids are matched against keys built from preset SystemId with the same normalization.
    /// </summary>
    public int GetPassiveLevel(PlayerTeam team, string passiveId)
    {
        var list = GetPassiveLevelList(team);
        if (list == null)
        {
            return 0;
        }

        var key = NormalizeSourceName(passiveId);
        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            if (entry.Key.Equals(key))
            {
                return entry.Level;
            }
        }

        return 0;
    }

    /// <summary>
    /// Item ids follow the same key rule as passives, with 0 for an absent item.
    /// </summary>
    public int GetItemLevel(PlayerTeam team, string itemId)
    {
        var list = GetItemLevelList(team);
        if (list == null)
        {
            return 0;
        }

        var key = NormalizeSourceName(itemId);
        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            if (entry.Key.Equals(key))
            {
                return entry.Level;
            }
        }

        return 0;
    }

    /// <summary>
    /// The level stat getters return copies in list order, which follows the dictionary enumeration
    /// used when the list was written.
    /// </summary>
    public List<PresetLevelStatEntry> GetWeaponLevelStats(PlayerTeam team)
    {
        var list = GetWeaponLevelList(team);
        var result = new List<PresetLevelStatEntry>();
        if (list == null)
        {
            return result;
        }

        for (var i = 0; i < list.Count; i++)
        {
            result.Add(list[i]);
        }

        return result;
    }

    public List<PresetLevelStatEntry> GetPassiveLevelStats(PlayerTeam team)
    {
        var list = GetPassiveLevelList(team);
        var result = new List<PresetLevelStatEntry>();
        if (list == null)
        {
            return result;
        }

        for (var i = 0; i < list.Count; i++)
        {
            result.Add(list[i]);
        }

        return result;
    }

    public List<PresetLevelStatEntry> GetItemLevelStats(PlayerTeam team)
    {
        var list = GetItemLevelList(team);
        var result = new List<PresetLevelStatEntry>();
        if (list == null)
        {
            return result;
        }

        for (var i = 0; i < list.Count; i++)
        {
            result.Add(list[i]);
        }

        return result;
    }

    public List<PresetLevelStatEntry> GetLocalPlayerWeaponLevelStats()
    {
        if (gameData == null)
        {
            gameData = PlayerGameDataManager.I;
        }

        var localTeam = gameData != null ? gameData.localPlayerTeam : PlayerTeam.Player1;
        return GetWeaponLevelStats(localTeam);
    }

    public List<PresetLevelStatEntry> GetLocalPlayerPassiveLevelStats()
    {
        if (gameData == null)
        {
            gameData = PlayerGameDataManager.I;
        }

        var localTeam = gameData != null ? gameData.localPlayerTeam : PlayerTeam.Player1;
        return GetPassiveLevelStats(localTeam);
    }

    public List<PresetLevelStatEntry> GetLocalPlayerItemLevelStats()
    {
        if (gameData == null)
        {
            gameData = PlayerGameDataManager.I;
        }

        var localTeam = gameData != null ? gameData.localPlayerTeam : PlayerTeam.Player1;
        return GetItemLevelStats(localTeam);
    }

    /// <summary>
    /// Zero and negative amounts are dropped first. The name is normalized before the team check,
    /// so queued and sent operations always carry the trimmed key or "Unknown".
    /// </summary>
    public void AddDamage(PlayerTeam team, string sourceName, float amount)
    {
        if (amount <= 0f) return;

        var normalizedSourceName = NormalizeSourceName(sourceName);
        if (!IsPlayerTeam(team)) return;

        if (!IsSpawned)
        {
            pendingDamageOps.Add(new DamageOp { Team = team, SourceName = normalizedSourceName, Amount = amount });
            return;
        }

        if (IsServer)
        {
            AddDamageServerLogic(team, normalizedSourceName, amount);
        }
        else
        {
            AddDamageServerRpc(team, normalizedSourceName, amount);
        }
    }

    /// <summary>
    /// Team is not checked here; a non-player team is queued or sent as given and then falls
    /// through AddKillServerLogic's switch without changing anything.
    /// </summary>
    public void AddKill(PlayerTeam team, int amount)
    {
        if (amount <= 0) return;

        if (!IsSpawned)
        {
            pendingOps.Add(new KillOp { Team = team, Amount = amount });
            return;
        }

        if (IsServer)
        {
            AddKillServerLogic(team, amount);
        }
        else
        {
            AddKillServerRpc(team, amount);
        }
    }

    /// <summary>
    /// Each assignment to Value is a separate replicated change that raises OnValueChanged on the
    /// server as well.
    /// </summary>
    private void AddKillServerLogic(PlayerTeam team, int amount)
    {
        switch (team)
        {
            case PlayerTeam.Player1: player1Kills.Value += amount; break;
            case PlayerTeam.Player2: player2Kills.Value += amount; break;
            case PlayerTeam.Player3: player3Kills.Value += amount; break;
            case PlayerTeam.Player4: player4Kills.Value += amount; break;
        }
    }

    /// <summary>
    /// The indexer returns a copy of the struct, so the updated entry has to be written back to
    /// publish it. For example, Fire at 10 plus 5 rewrites the same index as 15, while a source not
    /// yet present is appended.
    /// </summary>
    private void AddDamageServerLogic(PlayerTeam team, FixedString128Bytes sourceName, float amount)
    {
        var list = GetDamageList(team);
        if (list == null)
        {
            return;
        }

        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            if (entry.SourceName.Equals(sourceName))
            {
                entry.Damage += amount;
                list[i] = entry;
                return;
            }
        }

        list.Add(new DamageSourceStatEntry(sourceName, amount));
    }

    /// <summary>
    /// The event argument is ignored; every change rescans the whole list and diffs it against the
    /// cache.
    /// </summary>
    private void OnPlayer1DamageBySourceListChanged(NetworkListEvent<DamageSourceStatEntry> _) => RefreshDamageCacheAndRaiseEvents(PlayerTeam.Player1, player1DamageBySource, player1DamageCache);
    private void OnPlayer2DamageBySourceListChanged(NetworkListEvent<DamageSourceStatEntry> _) => RefreshDamageCacheAndRaiseEvents(PlayerTeam.Player2, player2DamageBySource, player2DamageCache);
    private void OnPlayer3DamageBySourceListChanged(NetworkListEvent<DamageSourceStatEntry> _) => RefreshDamageCacheAndRaiseEvents(PlayerTeam.Player3, player3DamageBySource, player3DamageCache);
    private void OnPlayer4DamageBySourceListChanged(NetworkListEvent<DamageSourceStatEntry> _) => RefreshDamageCacheAndRaiseEvents(PlayerTeam.Player4, player4DamageBySource, player4DamageCache);
    private void OnPlayer1WeaponLevelsListChanged(NetworkListEvent<PresetLevelStatEntry> _) => RefreshPresetLevelCacheAndRaiseEvents(PlayerTeam.Player1, player1WeaponLevels, player1WeaponLevelCache, WeaponLevelChanged);
    private void OnPlayer2WeaponLevelsListChanged(NetworkListEvent<PresetLevelStatEntry> _) => RefreshPresetLevelCacheAndRaiseEvents(PlayerTeam.Player2, player2WeaponLevels, player2WeaponLevelCache, WeaponLevelChanged);
    private void OnPlayer3WeaponLevelsListChanged(NetworkListEvent<PresetLevelStatEntry> _) => RefreshPresetLevelCacheAndRaiseEvents(PlayerTeam.Player3, player3WeaponLevels, player3WeaponLevelCache, WeaponLevelChanged);
    private void OnPlayer4WeaponLevelsListChanged(NetworkListEvent<PresetLevelStatEntry> _) => RefreshPresetLevelCacheAndRaiseEvents(PlayerTeam.Player4, player4WeaponLevels, player4WeaponLevelCache, WeaponLevelChanged);
    private void OnPlayer1PassiveLevelsListChanged(NetworkListEvent<PresetLevelStatEntry> _) => RefreshPresetLevelCacheAndRaiseEvents(PlayerTeam.Player1, player1PassiveLevels, player1PassiveLevelCache, PassiveLevelChanged);
    private void OnPlayer2PassiveLevelsListChanged(NetworkListEvent<PresetLevelStatEntry> _) => RefreshPresetLevelCacheAndRaiseEvents(PlayerTeam.Player2, player2PassiveLevels, player2PassiveLevelCache, PassiveLevelChanged);
    private void OnPlayer3PassiveLevelsListChanged(NetworkListEvent<PresetLevelStatEntry> _) => RefreshPresetLevelCacheAndRaiseEvents(PlayerTeam.Player3, player3PassiveLevels, player3PassiveLevelCache, PassiveLevelChanged);
    private void OnPlayer4PassiveLevelsListChanged(NetworkListEvent<PresetLevelStatEntry> _) => RefreshPresetLevelCacheAndRaiseEvents(PlayerTeam.Player4, player4PassiveLevels, player4PassiveLevelCache, PassiveLevelChanged);
    private void OnPlayer1ItemLevelsListChanged(NetworkListEvent<PresetLevelStatEntry> _) => RefreshPresetLevelCacheAndRaiseEvents(PlayerTeam.Player1, player1ItemLevels, player1ItemLevelCache, ItemLevelChanged);
    private void OnPlayer2ItemLevelsListChanged(NetworkListEvent<PresetLevelStatEntry> _) => RefreshPresetLevelCacheAndRaiseEvents(PlayerTeam.Player2, player2ItemLevels, player2ItemLevelCache, ItemLevelChanged);
    private void OnPlayer3ItemLevelsListChanged(NetworkListEvent<PresetLevelStatEntry> _) => RefreshPresetLevelCacheAndRaiseEvents(PlayerTeam.Player3, player3ItemLevels, player3ItemLevelCache, ItemLevelChanged);
    private void OnPlayer4ItemLevelsListChanged(NetworkListEvent<PresetLevelStatEntry> _) => RefreshPresetLevelCacheAndRaiseEvents(PlayerTeam.Player4, player4ItemLevels, player4ItemLevelCache, ItemLevelChanged);

    /// <summary>
    /// Ignored on clients, before spawn and for non-player teams; state from before spawn comes
    /// from the snapshot that OnNetworkSpawn takes.
    /// </summary>
    private void OnTeamBuffsChanged(PlayerTeam team, IReadOnlyList<TeamUnitBuffPreset> presets)
    {
        if (!IsServer)
        {
            return;
        }

        if (!IsSpawned)
        {
            return;
        }

        if (!IsPlayerTeam(team))
        {
            return;
        }

        RebuildPresetLevelsServer(team, presets);
    }

    /// <summary>
    /// Each preset adds 1 to its key. For example, presets [unlock Bow, Bow stat, Bow stat, item X]
    /// give weapon Bow 3 and item X 1, with no passives. Null and shrine-modifier presets are
    /// skipped.
    /// </summary>
    private void RebuildPresetLevelsServer(PlayerTeam team, IReadOnlyList<TeamUnitBuffPreset> presets)
    {
        var weaponLevels = new Dictionary<string, int>(StringComparer.Ordinal);
        var passiveLevels = new Dictionary<string, int>(StringComparer.Ordinal);
        var itemLevels = new Dictionary<string, int>(StringComparer.Ordinal);

        if (presets != null)
        {
            foreach (var preset in presets)
            {
                if (preset == null)
                {
                    continue;
                }

                if (preset.isShrineModifier)
                {
                    continue;
                }

                // Unlock and stat-level presets share the weapon enum name as their key, so both
                // count toward one weapon level. Anything that is neither a weapon preset nor an
                // ItemBuffPreset counts as a passive.
                if (preset is TeamUnitWeaponUnlockPreset weaponUnlockPreset)
                {
                    var weaponKey = NormalizeSourceName(weaponUnlockPreset.weaponToUnlock.ToString()).ToString();
                    weaponLevels.TryGetValue(weaponKey, out var weaponCurrent);
                    weaponLevels[weaponKey] = weaponCurrent + 1;
                }
                else if (preset is TeamUnitWeaponStatLevelPreset weaponStatLevelPreset)
                {
                    var weaponKey = NormalizeSourceName(weaponStatLevelPreset.weaponType.ToString()).ToString();
                    weaponLevels.TryGetValue(weaponKey, out var weaponCurrent);
                    weaponLevels[weaponKey] = weaponCurrent + 1;
                }
                else if (preset is ItemBuffPreset)
                {
                    var itemKey = NormalizeSourceName(preset.SystemId).ToString();
                    itemLevels.TryGetValue(itemKey, out var itemCurrent);
                    itemLevels[itemKey] = itemCurrent + 1;
                }
                else
                {
                    var passiveKey = NormalizeSourceName(preset.SystemId).ToString();
                    passiveLevels.TryGetValue(passiveKey, out var passiveCurrent);
                    passiveLevels[passiveKey] = passiveCurrent + 1;
                }
            }
        }

        // A null preset list leaves all three counts empty, so this clears the team's level lists.
        WritePresetLevels(GetWeaponLevelList(team), weaponLevels);
        WritePresetLevels(GetPassiveLevelList(team), passiveLevels);
        WritePresetLevels(GetItemLevelList(team), itemLevels);
    }

    /// <summary>
    /// An exception from the lookup and a null service both skip the snapshot, so levels then come
    /// only from later OnTeamBuffsChanged calls.
    /// </summary>
    private void RefreshPresetLevelsFromBuffServiceSnapshotServer()
    {
        TeamUnitBuffPresetService service;
        try
        {
            service = TeamUnitBuffPresetService.I;
        }
        catch
        {
            return;
        }

        if (service == null)
        {
            return;
        }

        RebuildPresetLevelsServer(PlayerTeam.Player1, service.GetTeamSelectedBuffs(PlayerTeam.Player1));
        RebuildPresetLevelsServer(PlayerTeam.Player2, service.GetTeamSelectedBuffs(PlayerTeam.Player2));
        RebuildPresetLevelsServer(PlayerTeam.Player3, service.GetTeamSelectedBuffs(PlayerTeam.Player3));
        RebuildPresetLevelsServer(PlayerTeam.Player4, service.GetTeamSelectedBuffs(PlayerTeam.Player4));
    }

    /// <summary>
    /// Clear followed by one Add per key are separate list changes. Since the refresh runs on each
    /// change, subscribers can see a level drop to 0 and come back during a single rewrite.
    /// </summary>
    private static void WritePresetLevels(NetworkList<PresetLevelStatEntry> list, Dictionary<string, int> levels)
    {
        if (list == null)
        {
            return;
        }

        list.Clear();
        foreach (var kvp in levels)
        {
            list.Add(new PresetLevelStatEntry(new FixedString128Bytes(kvp.Key), kvp.Value));
        }
    }

    /// <summary>
    /// Entries that share a name are summed, the same rule RefreshDamageCacheAndRaiseEvents uses,
    /// so the seeded cache matches what a later refresh would compute.
    /// </summary>
    private void SyncDamageCacheWithoutEvents(PlayerTeam team, NetworkList<DamageSourceStatEntry> list, Dictionary<string, float> cache)
    {
        cache.Clear();
        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            var key = entry.SourceName.ToString();
            if (cache.TryGetValue(key, out var existing))
            {
                cache[key] = existing + entry.Damage;
            }
            else
            {
                cache[key] = entry.Damage;
            }
        }
    }

    /// <summary>
    /// Totals are rebuilt from the list and compared with the cache, changed and new keys are
    /// reported, then keys that vanished are reported at 0. For example, cache {Fire:10} against
    /// list {Fire:15, Ice:3} raises (Fire,15,10) and (Ice,3,0), and a later Clear raises
    /// (Fire,0,15) and (Ice,0,3).
    /// </summary>
    private void RefreshDamageCacheAndRaiseEvents(PlayerTeam team, NetworkList<DamageSourceStatEntry> list, Dictionary<string, float> cache)
    {
        var updated = new Dictionary<string, float>(StringComparer.Ordinal);
        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            var key = entry.SourceName.ToString();
            if (updated.TryGetValue(key, out var existing))
            {
                updated[key] = existing + entry.Damage;
            }
            else
            {
                updated[key] = entry.Damage;
            }
        }

        foreach (var kvp in updated)
        {
            cache.TryGetValue(kvp.Key, out var previous);
            // A missing key reads a previous value of 0, so a new source whose total is
            // approximately 0 raises no event.
            if (!Mathf.Approximately(previous, kvp.Value))
            {
                DamageBySourceChanged?.Invoke(team, kvp.Key, kvp.Value, previous);
            }
        }

        foreach (var kvp in cache)
        {
            if (!updated.ContainsKey(kvp.Key))
            {
                DamageBySourceChanged?.Invoke(team, kvp.Key, 0f, kvp.Value);
            }
        }

        // The cache is replaced, not merged, so removed keys do not linger as baselines.
        cache.Clear();
        foreach (var kvp in updated)
        {
            cache[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>
    /// Unlike damage, a duplicate key keeps the last entry's level instead of adding the levels up.
    /// </summary>
    private void SyncPresetLevelCacheWithoutEvents(NetworkList<PresetLevelStatEntry> list, Dictionary<string, int> cache)
    {
        cache.Clear();
        if (list == null)
        {
            return;
        }

        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            cache[entry.Key.ToString()] = entry.Level;
        }
    }

    /// <summary>
    /// The method is static and takes the target event as a parameter, so one routine serves the
    /// weapon, passive and item lists. Levels are compared exactly, and duplicate keys keep the
    /// last value.
    /// </summary>
    private static void RefreshPresetLevelCacheAndRaiseEvents(
        PlayerTeam team,
        NetworkList<PresetLevelStatEntry> list,
        Dictionary<string, int> cache,
        Action<PlayerTeam, string, int, int> changedEvent)
    {
        var updated = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            updated[entry.Key.ToString()] = entry.Level;
        }

        foreach (var kvp in updated)
        {
            cache.TryGetValue(kvp.Key, out var previous);
            // As with damage, a missing key reads 0, so a new key at level 0 raises nothing; a
            // null event skips notification, but the cache still updates.
            if (previous != kvp.Value && changedEvent != null)
            {
                changedEvent(team, kvp.Key, kvp.Value, previous);
            }
        }

        foreach (var kvp in cache)
        {
            if (!updated.ContainsKey(kvp.Key) && changedEvent != null)
            {
                changedEvent(team, kvp.Key, 0, kvp.Value);
            }
        }

        cache.Clear();
        foreach (var kvp in updated)
        {
            cache[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>
    /// All four list getters return null for non-player teams, and every caller checks for that
    /// before using the list.
    /// </summary>
    private NetworkList<DamageSourceStatEntry> GetDamageList(PlayerTeam team)
    {
        return team switch
        {
            PlayerTeam.Player1 => player1DamageBySource,
            PlayerTeam.Player2 => player2DamageBySource,
            PlayerTeam.Player3 => player3DamageBySource,
            PlayerTeam.Player4 => player4DamageBySource,
            _ => null
        };
    }

    private NetworkList<PresetLevelStatEntry> GetWeaponLevelList(PlayerTeam team)
    {
        return team switch
        {
            PlayerTeam.Player1 => player1WeaponLevels,
            PlayerTeam.Player2 => player2WeaponLevels,
            PlayerTeam.Player3 => player3WeaponLevels,
            PlayerTeam.Player4 => player4WeaponLevels,
            _ => null
        };
    }

    private NetworkList<PresetLevelStatEntry> GetPassiveLevelList(PlayerTeam team)
    {
        return team switch
        {
            PlayerTeam.Player1 => player1PassiveLevels,
            PlayerTeam.Player2 => player2PassiveLevels,
            PlayerTeam.Player3 => player3PassiveLevels,
            PlayerTeam.Player4 => player4PassiveLevels,
            _ => null
        };
    }

    private NetworkList<PresetLevelStatEntry> GetItemLevelList(PlayerTeam team)
    {
        return team switch
        {
            PlayerTeam.Player1 => player1ItemLevels,
            PlayerTeam.Player2 => player2ItemLevels,
            PlayerTeam.Player3 => player3ItemLevels,
            PlayerTeam.Player4 => player4ItemLevels,
            _ => null
        };
    }

    private static bool IsPlayerTeam(PlayerTeam team)
    {
        return team == PlayerTeam.Player1 ||
               team == PlayerTeam.Player2 ||
               team == PlayerTeam.Player3 ||
               team == PlayerTeam.Player4;
    }

    /// <summary>
    /// A nonce is always drawn. A fresh match zeroes the observed kills, while a spawn adopts the
    /// current replicated values as the baseline.
    /// </summary>
    private void ResetSubmissionIntegrityState(bool isFreshMatch)
    {
        submissionIntegrityNonce = GenerateSubmissionIntegrityNonce();
        if (isFreshMatch)
        {
            player1ObservedKills = 0;
            player2ObservedKills = 0;
            player3ObservedKills = 0;
            player4ObservedKills = 0;
            return;
        }

        player1ObservedKills = player1Kills.Value;
        player2ObservedKills = player2Kills.Value;
        player3ObservedKills = player3Kills.Value;
        player4ObservedKills = player4Kills.Value;
    }

    /// <summary>
    /// Mixes wall-clock ticks, the frame count and a random value at different bit offsets, then
    /// applies xor-shift and multiply steps. A result of 0 is replaced by a fixed nonzero value,
    /// which keeps 0 free to mean "not set".
    /// </summary>
    private static ulong GenerateSubmissionIntegrityNonce()
    {
        var ticks = DateTime.UtcNow.Ticks;
        // The unchecked casts wrap around instead of throwing when values do not fit.
        var frame = unchecked((uint)Time.frameCount);
        var random = unchecked((uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue));
        var mixed = unchecked((ulong)ticks) ^ ((ulong)frame << 17) ^ ((ulong)random << 33) ^ 0x9E3779B97F4A7C15;
        mixed ^= mixed >> 29;
        mixed *= 0xBF58476D1CE4E5B9;
        mixed ^= mixed >> 32;
        if (mixed == 0)
        {
            mixed = 0xD6E8FEB86659FD93;
        }

        return mixed;
    }

    /// <summary>
    /// Only increases are added. For example, old 3 and new 5 adds 2, while a drop from 5 to 0 is
    /// ignored.
    /// </summary>
    private void TrackObservedKillsFromNetworkUpdate(PlayerTeam team, int newValue, int oldValue)
    {
        if (newValue <= oldValue)
        {
            return;
        }

        var delta = newValue - oldValue;
        switch (team)
        {
            case PlayerTeam.Player1:
                player1ObservedKills += delta;
                break;
            case PlayerTeam.Player2:
                player2ObservedKills += delta;
                break;
            case PlayerTeam.Player3:
                player3ObservedKills += delta;
                break;
            case PlayerTeam.Player4:
                player4ObservedKills += delta;
                break;
        }
    }

    private int GetObservedKills(PlayerTeam team)
    {
        return team switch
        {
            PlayerTeam.Player1 => player1ObservedKills,
            PlayerTeam.Player2 => player2ObservedKills,
            PlayerTeam.Player3 => player3ObservedKills,
            PlayerTeam.Player4 => player4ObservedKills,
            _ => 0
        };
    }

    /// <summary>
    /// Trims surrounding whitespace, and null, empty or blank input becomes "Unknown"; for example,
    /// "  Fire " becomes "Fire".
    /// </summary>
    private static FixedString128Bytes NormalizeSourceName(string sourceName)
    {
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            return new FixedString128Bytes("Unknown");
        }

        return new FixedString128Bytes(sourceName.Trim());
    }

    /// <summary>
    /// The damage entry's equality treats damage values within Mathf.Approximately tolerance as
    /// equal, and names must match exactly.
    /// </summary>
    public struct DamageSourceStatEntry : INetworkSerializable, IEquatable<DamageSourceStatEntry>
    {
        public FixedString128Bytes SourceName;
        public float Damage;

        public DamageSourceStatEntry(FixedString128Bytes sourceName, float damage)
        {
            SourceName = sourceName;
            Damage = damage;
        }

        /// <summary>
        /// Fields are serialized as name then damage, and reading and writing go through this same
        /// order.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref SourceName);
            serializer.SerializeValue(ref Damage);
        }

        public bool Equals(DamageSourceStatEntry other)
        {
            return SourceName.Equals(other.SourceName) && Mathf.Approximately(Damage, other.Damage);
        }
    }

    /// <summary>
    /// The level entry is a preset key with its count of selected presets, and equality requires
    /// both the key and the level to match exactly.
    /// </summary>
    public struct PresetLevelStatEntry : INetworkSerializable, IEquatable<PresetLevelStatEntry>
    {
        public FixedString128Bytes Key;
        public int Level;

        public PresetLevelStatEntry(FixedString128Bytes key, int level)
        {
            Key = key;
            Level = level;
        }

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Key);
            serializer.SerializeValue(ref Level);
        }

        public bool Equals(PresetLevelStatEntry other)
        {
            return Key.Equals(other.Key) && Level == other.Level;
        }
    }

    /// <summary>
    /// Record of an AddDamage call made before spawn, holding the already-normalized source name.
    /// </summary>
    private struct DamageOp
    {
        public PlayerTeam Team;
        public FixedString128Bytes SourceName;
        public float Amount;
    }

    /// <summary>
    /// Record of an AddKill call made before spawn; the team is stored unchecked.
    /// </summary>
    private struct KillOp
    {
        public PlayerTeam Team;
        public int Amount;
    }
}
