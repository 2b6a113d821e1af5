/*
 * Keeps per-team player records (display name, respawn point, level, experience, hero unit) plus
 * the shared keep unit and the local team. Most setters follow one pattern: with no
 * NetworkManager, or at most one connected client, the change is applied locally through an Apply
 * method; otherwise an RPC sent to everyone runs that same Apply method on each peer. Steam names
 * can be stored in a static dictionary before the manager exists and are applied in OnNetworkSpawn
 * after the local team is resolved. Experience gains roll over into levels using a linear
 * requirement, raising level-up, experience and quest events.
 */
using KinematicCharacterController;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
public partial class PlayerGameDataManager : NetworkBehaviour, IService
{
    public static PlayerGameDataManager I => ServiceLocator.I.GetService<PlayerGameDataManager>();

    /// <summary>
    /// Static so names can be recorded before any instance exists; filled lazily by
    /// SetPendingTeamSteamName and emptied by ApplyPendingSteamNames.
    /// </summary>
    private static Dictionary<PlayerTeam, string> s_PendingSteamNames;

    // локальна команда цього клієнта/сервера. Тепер командою керує PlayerTeamResolver.
    [SerializeField] PlayerTeam _localPlayerTeam = PlayerTeam.Player1;
    /// <summary>
    /// Starts from the serialized value and changes only in ResolveLocalTeam.
    /// </summary>
    public PlayerTeam localPlayerTeam => _localPlayerTeam;
    /// <summary>
    /// Lookups return the first entry whose team matches; several Apply methods append an entry
    /// when a team has none yet.
    /// </summary>
    public List<PlayerData> playerBases = new List<PlayerData>();

    [SerializeField]
    Unit playersKeep;

    [System.Serializable]
    public class PlayerData
    {
        public string playerSteamName;

        public PlayerTeam team;
        public Transform playerRespawnPoint;
        /// <summary>
        /// Entries created at runtime start at level 0, while GetPlayerLevel returns 1 for a team
        /// with no entry at all.
        /// </summary>
        [Header("Progression")]
        public int level;
        public float experience;
        [Header("Runtime")]
        public Unit playerUnit;
    }

    #region Logic
    public override void OnNetworkSpawn()
    {
        // The local team is resolved first, so the faction step and the pending names see the
        // final team.
        ResolveLocalTeam();
        FactionManager factionManager = FactionManager.I;
        if (factionManager != null)
        {
            factionManager.ResolveIdentityPending();
        }
        ApplyPendingSteamNames();
    }

    private void ResolveLocalTeam()
    {
        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null)
        {
            return;
        }

        // The team is resolved only once the NetworkManager runs as server or client; before that
        // the serialized default stays.
        if (manager.IsServer || manager.IsClient)
        {
            _localPlayerTeam = PlayerTeamResolver.ResolveLocalTeam(manager);
            OnLocalTeamResolved?.Invoke(_localPlayerTeam);
        }
    }

    // Returns the Unit (character/hero) of the local player only if local player unit available, otherwise null
    public Unit GetLocalPlayerUnit()
    {
        return GetTeamHeroUnit(localPlayerTeam);
    }

    public event System.Action<PlayerTeam> OnLocalTeamResolved;
    #endregion

    #region Players list
    /// <summary>
    /// Skips entries for the team that have no respawn point and returns the first one that has
    /// one.
    /// </summary>
    public Transform GetPlayerRespawnPoint(PlayerTeam team)
    {
        foreach (PlayerData playerData in playerBases)
        {
            if (playerData.team == team && playerData.playerRespawnPoint != null)
            {
                return playerData.playerRespawnPoint;
            }
        }
        return null;
    }

    public void SetPlayerKeep(NetworkObject keepObject)
    {
        NetworkManager manager = NetworkManager.Singleton;
        // Local application when networking is absent or there is a single client; otherwise every
        // peer applies it through the RPC.
        if (manager == null || manager.ConnectedClientsList.Count <= 1)
        {
            Unit keepUnit = keepObject != null ? keepObject.GetComponent<Unit>() : null;
            ApplySetPlayerKeep(keepUnit);
            return;
        }

        SetPlayerKeepRPC(keepObject);
    }

    /// <summary>
    /// SendTo.Everyone includes the caller, so the sender also applies the change when the RPC runs
    /// on it.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    public void SetPlayerKeepRPC(NetworkObjectReference keepRef)
    {
        Unit keepUnit = null;
        // An unresolved reference clears the keep to null.
        if (keepRef.TryGet(out NetworkObject keepObject))
        {
            keepUnit = keepObject.GetComponent<Unit>();
        }
        ApplySetPlayerKeep(keepUnit);
    }

    private void ApplySetPlayerKeep(Unit keepUnit)
    {
        playersKeep = keepUnit;
        OnKeepSet?.Invoke(keepUnit);
    }

    public Unit GetPlayerKeep()
    {
        return playersKeep;
    }

    // Returns the team hero unit if available, otherwise null
    public Unit GetTeamHeroUnit(PlayerTeam team)
    {
        // Returns null both when the team has no entry and when its unit is unset.
        PlayerData playerData = GetPlayerData(team);
        if (playerData != null && playerData.playerUnit != null)
        {
            return playerData.playerUnit;
        }

        return null;
    }

    public Unit GetPLayableUnitForTeam(PlayerTeam team)
    {
        // Temporary stub: returns team hero unit if exists.
        return GetTeamHeroUnit(team);
    }

    /// <summary>
    /// Returns a new list on each call, skipping teams without a unit.
    /// </summary>
    public List<Unit> GetAllPlayerUnits()
    {
        List<Unit> allUnits = new List<Unit>();
        foreach (PlayerData playerData in playerBases)
        {
            if (playerData.playerUnit != null)
            {
                allUnits.Add(playerData.playerUnit);
            }
        }
        return allUnits;
    }

    public event System.Action<PlayerTeam, Unit> OnPlayerUnitRegistered;
    public event System.Action<PlayerTeam> OnPlayerUnitUnregistered;
    public event System.Action<Unit> OnKeepSet;
    public event System.Action<PlayerTeam, int, float> OnExperienceChanged;
    public event System.Action<PlayerTeam, int> OnLevelUp;

    /// <summary>
    /// Подія зміни імені гравця якщо воно було асунхронно завантажене з мережі.
    /// </summary>
    public event System.Action<PlayerTeam, string> OnPlayerSteamNameChanged;

    public void RegisterPlayerUnit(PlayerTeam team, NetworkObject unitRefObj)
    {
        NetworkManager manager = NetworkManager.Singleton;
        // Single-player or pre-network path: the unit is applied directly without an RPC.
        if (manager == null || manager.ConnectedClientsList.Count <= 1)
        {
            Unit unit = unitRefObj != null ? unitRefObj.GetComponent<Unit>() : null;
            ApplyRegisterPlayerUnit(team, unit);
            return;
        }

        RegisterPlayerUnitRPC(team, unitRefObj);
    }

    [Rpc(SendTo.Everyone)]
    public void RegisterPlayerUnitRPC(PlayerTeam team, NetworkObjectReference unitRef)
    {
        Unit unit = null;
        if (unitRef.TryGet(out NetworkObject unitObject))
        {
            unit = unitObject.GetComponent<Unit>();
        }
        ApplyRegisterPlayerUnit(team, unit);
    }

    private void ApplyRegisterPlayerUnit(PlayerTeam team, Unit unit)
    {
        // A null unit (including an unresolved reference) leaves the records untouched and raises
        // no event.
        if (unit == null)
        {
            return;
        }

        bool updated = false;
        // Overwrites the unit of the first matching entry, or appends a new entry with only the
        // team and unit set.
        for (int i = 0; i < playerBases.Count; i++)
        {
            if (playerBases[i].team == team)
            {
                playerBases[i].playerUnit = unit;
                updated = true;
                break;
            }
        }

        if (!updated)
        {
            playerBases.Add(new PlayerData
            {
                team = team,
                playerUnit = unit
            });
        }

        OnPlayerUnitRegistered?.Invoke(team, unit);
        // Player characters with a KinematicCharacterMotor are teleported to the team's respawn
        // point when one is configured.
        if (unit.isPlayerCharacter)
        {
            Transform playerRespawnPoint = I.GetPlayerRespawnPoint(team);
            if (playerRespawnPoint != null && unit.GetComponent<KinematicCharacterMotor>())
            {
                unit.GetComponent<KinematicCharacterMotor>().SetPosition(playerRespawnPoint.position, true);
            }
        }
    }

    public PlayerTeam GetLocalPlayerTeam() => localPlayerTeam;

    public PlayerData GetPlayerData(PlayerTeam team)
    {
        foreach (PlayerData playerData in playerBases)
        {
            if (playerData.team == team)
            {
                return playerData;
            }
        }
        return null;
    }

    public void UnregisterPlayerByClientId(ulong clientId)
    {
        // Only the server resolves disconnects; it finds the first team whose unit's NetworkObject
        // is owned by that client.
        if (!IsServer)
        {
            return;
        }

        PlayerTeam targetTeam = PlayerTeam.None;
        for (int i = 0; i < playerBases.Count; i++)
        {
            PlayerData playerData = playerBases[i];
            if (playerData.playerUnit == null)
            {
                continue;
            }

            NetworkObject unitNetworkObject = playerData.playerUnit.GetComponent<NetworkObject>();
            if (unitNetworkObject == null || unitNetworkObject.OwnerClientId != clientId)
            {
                continue;
            }

            targetTeam = playerData.team;
            break;
        }

        if (targetTeam == PlayerTeam.None)
        {
            return;
        }

        NetworkManager manager = NetworkManager.Singleton;
        // Broadcasts only while networking is running with more than one client; otherwise clears
        // the unit locally.
        if (manager != null && manager.IsListening && manager.ConnectedClientsList.Count > 1)
        {
            UnregisterPlayerUnitRpc(targetTeam);
        }
        else
        {
            ApplyUnregisterPlayerUnit(targetTeam);
        }
    }

    [Rpc(SendTo.Everyone)]
    public void UnregisterPlayerUnitRpc(PlayerTeam team)
    {
        ApplyUnregisterPlayerUnit(team);
    }

    private void ApplyUnregisterPlayerUnit(PlayerTeam team)
    {
        PlayerData playerData = GetPlayerData(team);
        if (playerData == null)
        {
            return;
        }

        // Only the unit is cleared; the entry keeps its name, level and experience for a later
        // registration.
        playerData.playerUnit = null;
        OnPlayerUnitUnregistered?.Invoke(team);
    }

    public static void SetPendingTeamSteamName(PlayerTeam team, string steamName)
    {
        // Empty or null names are ignored; a later name for the same team replaces the earlier
        // one.
        if (string.IsNullOrEmpty(steamName))
        {
            return;
        }

        if (s_PendingSteamNames == null)
        {
            s_PendingSteamNames = new Dictionary<PlayerTeam, string>();
        }

        s_PendingSteamNames[team] = steamName;
    }

    public void ApplyPendingSteamNames()
    {
        // Applies every stored name locally; a server with more than one client also broadcasts
        // them, and the store is cleared either way.
        if (s_PendingSteamNames == null || s_PendingSteamNames.Count == 0)
        {
            return;
        }

        foreach (var pending in s_PendingSteamNames)
        {
            ApplySetPlayerSteamName(pending.Key, pending.Value);
        }

        if (IsServer)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager != null && manager.IsListening && manager.ConnectedClientsList.Count > 1)
            {
                foreach (var pending in s_PendingSteamNames)
                {
                    SetPlayerSteamNameRpc(pending.Key, pending.Value);
                }
            }
        }

        s_PendingSteamNames.Clear();
    }

    public void SetPlayerSteamName(PlayerTeam team, string steamName)
    {
        if (team == PlayerTeam.None || string.IsNullOrEmpty(steamName))
        {
            return;
        }

        NetworkManager manager = NetworkManager.Singleton;
        // Offline or single-client: apply locally.
        if (manager == null || !manager.IsListening || manager.ConnectedClientsList.Count <= 1)
        {
            ApplySetPlayerSteamName(team, steamName);
            return;
        }

        // In a networked match with several clients, only the server broadcasts a name; a call
        // made on a client has no effect.
        if (!IsServer)
        {
            return;
        }

        SetPlayerSteamNameRpc(team, steamName);
    }

    [Rpc(SendTo.Everyone)]
    public void SetPlayerSteamNameRpc(PlayerTeam team, string steamName)
    {
        ApplySetPlayerSteamName(team, steamName);
    }

    private void ApplySetPlayerSteamName(PlayerTeam team, string steamName)
    {
        if (string.IsNullOrEmpty(steamName))
        {
            return;
        }

        // A team without an entry gets a new one that holds only its name, and the event still
        // fires.
        PlayerData playerData = GetPlayerData(team);
        if (playerData == null)
        {
            playerData = new PlayerData
            {
                team = team,
                playerSteamName = steamName
            };
            playerBases.Add(playerData);
            OnPlayerSteamNameChanged?.Invoke(team, steamName);
            return;
        }

        // An unchanged name raises no event.
        if (playerData.playerSteamName == steamName)
        {
            return;
        }

        playerData.playerSteamName = steamName;
        OnPlayerSteamNameChanged?.Invoke(team, steamName);
    }

    /// <summary>
    /// A level of 0 or below is treated as 1, so an entry at level 0 and one at level 1 both need
    /// 7; level 3 needs 21.
    /// </summary>
    public int GetRequiredExperienceForLevel(int currentLevel)
    {
        if(currentLevel <= 0)
        {
            currentLevel = 1;
        }

        // due to parabolled growth of damage per level, experience requirement grows linearly to this damage
        return 7 * currentLevel;
    }

    public int GetPlayerLevel(PlayerTeam team)
    {
        PlayerData playerData = GetPlayerData(team);
        if (playerData == null)
        {
            // Teams without an entry report level 1.
            return 1;
        }

        return playerData.level;
    }

    public float GetPlayerExperience(PlayerTeam team)
    {
        PlayerData playerData = GetPlayerData(team);
        if (playerData == null)
        {
            return 0f;
        }

        return playerData.experience;
    }

    public void AddExperience(PlayerTeam team, int amount)
    {
        // Non-positive amounts are ignored; the hero's ExperienceBonus is applied later, in
        // ApplyAddExperience on each peer.
        if (amount <= 0)
        {
            return;
        }

        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || manager.ConnectedClientsList.Count <= 1)
        {
            ApplyAddExperience(team, amount);
            return;
        }

        AddExperienceRPC(team, amount);
    }

    [Rpc(SendTo.Everyone)]
    public void AddExperienceRPC(PlayerTeam team, int amount)
    {
        ApplyAddExperience(team, amount);
    }

    public void AddLevel(PlayerTeam team, int levels = 1)
    {
        // Non-positive counts are ignored.
        if(levels <= 0)
        {
            return;
        }

        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || manager.ConnectedClientsList.Count <= 1)
        {
            ApplyAddLevel(team, levels);
            return;
        }


        AddLevelRPC(team, levels);
    }

    [Rpc(SendTo.Everyone)]
    public void AddLevelRPC(PlayerTeam team, int levels)
    {
        ApplyAddLevel(team, levels);
    }

    private void ApplyAddLevel(PlayerTeam team, int levels)
    {
        PlayerData playerData = GetPlayerData(team);
        if (playerData == null)
        {
            playerData = new PlayerData { team = team };
            playerBases.Add(playerData);
        }

        // Raises OnLevelUp once per level gained; only the local team's level-ups go to the quest
        // bus, so each peer reports only its own hero.
        bool isLocalTeam = team == localPlayerTeam;
        for (int i = 0; i < levels; i++)
        {
            playerData.level++;
            OnLevelUp?.Invoke(team, playerData.level);
            if (isLocalTeam)
            {
                QuestEventBus.RaiseHeroLevelReached(FactionManager.I?.GetTeamFaction(team)?.factionId, playerData.level);
            }
        }

        // Experience is left unchanged; one change event is sent after all levels are added.
        OnExperienceChanged?.Invoke(team, playerData.level, playerData.experience);
    }

    private void ApplyAddExperience(PlayerTeam team, float amount)
    {
        PlayerData playerData = GetPlayerData(team);
        Unit hero = GetTeamHeroUnit(team);
        if (hero != null)
        {
            // The multiplier comes from this peer's view of the hero; with no hero the raw amount
            // is used.
            amount *= hero.stats.ExperienceBonus;
        }

        if (playerData == null)
        {
            playerData = new PlayerData { team = team };
            playerBases.Add(playerData);
        }

        playerData.experience += amount;

        bool isLocalTeam = team == localPlayerTeam;
        // Keeps levelling while experience covers the requirement, carrying the rest: at level 1
        // with 0 experience, a gain of 20 pays 7 to reach level 2 with 13 left, which is below the
        // 14 needed, so it stops.
        while (true)
        {
            int requiredExperience = GetRequiredExperienceForLevel(playerData.level);
            if (playerData.experience < requiredExperience)
            {
                break;
            }

            playerData.experience -= requiredExperience;
            playerData.level++;
            OnLevelUp?.Invoke(team, playerData.level);
            if (isLocalTeam)
            {
                QuestEventBus.RaiseHeroLevelReached(FactionManager.I?.GetTeamFaction(team)?.factionId, playerData.level);
            }
        }

        // Fires once after the loop with the final level and leftover experience.
        OnExperienceChanged?.Invoke(team, playerData.level, playerData.experience);
    }
    #endregion
}
