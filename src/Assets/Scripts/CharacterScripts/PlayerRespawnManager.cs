/*
 * Schedules server-side respawns for dead player units. Each death raises its team's death counter
 * and starts one countdown coroutine per unit; the coroutine sends the remaining time every frame
 * and then resurrects the unit. Per-team second chances live in four network variables. Spending
 * one stores a one-shot shorter delay for that unit. The coroutine reads that delay synchronously
 * inside StartCoroutine, so TryRespawnFromItem must run before SchedulePlayerRespawn for the
 * shorter delay to apply.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Cinemachine;
using Unity.Netcode;
using UnityEngine;

public class PlayerRespawnManager : NetworkBehaviour, IService
{
    public CinemachineCamera virtualCamera;
    

    [SerializeField, Tooltip("Время возрождения по умолчанию, если не найдено в списке")]
    private float defaultRespawnTime = 5f;

    [SerializeField, Tooltip("Дополнительное время к респавну за каждую смерть игрока в команде")]
    private float respawnIncreasePerDeath = 5f;

    [SerializeField, Tooltip("Время респавна при расходовании второго шанса")]
    private float secondChanceRespawnTime = 3f;

    public float InvulnerableDuration = 2f;

    [SerializeField] private NetworkVariable<int> player1SecondChancesNV = new NetworkVariable<int>();
    [SerializeField] private NetworkVariable<int> player2SecondChancesNV = new NetworkVariable<int>();
    [SerializeField] private NetworkVariable<int> player3SecondChancesNV = new NetworkVariable<int>();
    [SerializeField] private NetworkVariable<int> player4SecondChancesNV = new NetworkVariable<int>();

    /// <summary>
    /// Deaths per team, counted for the whole lifetime of this component; nothing shown here resets
    /// them.
    /// </summary>
    private readonly Dictionary<PlayerTeam, int> teamDeathCounters = new Dictionary<PlayerTeam, int>();
    /// <summary>
    /// One-shot delays that are removed when read, so only the next countdown for that unit uses
    /// them.
    /// </summary>
    private readonly Dictionary<Unit, float> unitRespawnTimeOverrides = new Dictionary<Unit, float>();
    /// <summary>
    /// Holds at most one running countdown per unit.
    /// </summary>
    private readonly Dictionary<Unit, Coroutine> activeRespawnCoroutines = new Dictionary<Unit, Coroutine>();

    public static PlayerRespawnManager I
    {
        get { return ServiceLocator.I.GetService<PlayerRespawnManager>(); }
    }

    public void SchedulePlayerRespawn(Unit deadPlayerUnit)
    {
        if (deadPlayerUnit == null || !deadPlayerUnit.isPlayerCharacter)
            return;

        if (!NetworkManager.Singleton.IsServer)
            return;

        // The counter is raised before the delay is computed, so even the first death pays one
        // increment: with the defaults, the first death waits 5 + 1*5 = 10 seconds and the second
        // waits 15.
        IncrementTeamDeathCounter(deadPlayerUnit.Team);

        // A repeated death stops the old countdown so that two coroutines never resurrect the same
        // unit.
        if (activeRespawnCoroutines.TryGetValue(deadPlayerUnit, out var existingCoroutine) && existingCoroutine != null)
        {
            StopCoroutine(existingCoroutine);
        }

        activeRespawnCoroutines[deadPlayerUnit] = StartCoroutine(RespawnCoroutine(deadPlayerUnit));
    }

    private void IncrementTeamDeathCounter(PlayerTeam team)
    {
        if (teamDeathCounters.TryGetValue(team, out var currentCount))
        {
            teamDeathCounters[team] = currentCount + 1;
        }
        else
        {
            teamDeathCounters[team] = 1;
        }
    }

    private IEnumerator RespawnCoroutine(Unit unit)
    {
        if (unit == null)
            yield break;

        PlayerTeam team = unit.Team;
        float respawnTime;

        bool unitHasRespawnOverride = TryConsumeUnitRespawnTimeOverride(unit, out respawnTime);
        if (!unitHasRespawnOverride)
        {
            respawnTime = GetRespawnTime(team);
        }
        // Uses scaled Time.time, so pausing the time scale also pauses the countdown.
        float endTime = Time.time + respawnTime;

        while (Time.time < endTime)
        {
            // Game over is checked every frame; CancelRespawn stops this coroutine and drops its
            // dictionary entry.
            if (GameFlowManager.I.GameOverExecuted)
            {
                CancelRespawn(unit);
                yield break;
            }
            
            float remainingTime = Mathf.Max(0, endTime - Time.time);
            unit.ServerSendRespawnTimer(remainingTime, true);
            yield return null;
        }

        // The timer is hidden before resurrection, and the entry is removed last so a finished
        // unit no longer counts as pending.
        unit.ServerSendRespawnTimer(0f, false);
        unit.ResurrectPlayerUnitRPC();
        activeRespawnCoroutines.Remove(unit);
    }

    public void CancelRespawn(Unit unit)
    {
        if (activeRespawnCoroutines.ContainsKey(unit))
        {
            StopCoroutine(activeRespawnCoroutines[unit]);
            activeRespawnCoroutines.Remove(unit);
        }
    }

    public float GetRespawnTime(PlayerTeam team)
    {
        // A team with no recorded deaths reads as 0 and gets only the default time.
        teamDeathCounters.TryGetValue(team, out var deathCount);
        return defaultRespawnTime + deathCount * respawnIncreasePerDeath;
    }

    public bool TryRespawnFromItem(Unit deadPlayerUnit)
    {
        // Returns true on every path, whether or not a second chance was spent.
        if (deadPlayerUnit == null)
            return true;

        if (GetTeamSecondChances(deadPlayerUnit.Team) > 0)
        {
            ApplySecondChanceRespawn(deadPlayerUnit);
        }
        
        return true;
    }

    private bool TryConsumeUnitRespawnTimeOverride(Unit unit, out float delay)
    {
        if (unitRespawnTimeOverrides.TryGetValue(unit, out delay))
        {
            unitRespawnTimeOverrides.Remove(unit);
            return true;
        }

        delay = 0f;
        return false;
    }
    
    public int GetTeamSecondChances(PlayerTeam team)
    {
        switch (team)
        {
            case PlayerTeam.Player1: return player1SecondChancesNV.Value;
            case PlayerTeam.Player2: return player2SecondChancesNV.Value;
            case PlayerTeam.Player3: return player3SecondChancesNV.Value;
            case PlayerTeam.Player4: return player4SecondChancesNV.Value;
            // Any team other than the four player teams has no second chances.
            default: return 0;
        }
    }

    private void SetTeamSecondChances(PlayerTeam team, int value)
    {
        // Negative results are clamped to zero, and teams outside the four cases are ignored.
        var clampedValue = Mathf.Max(0, value);
        switch (team)
        {
            case PlayerTeam.Player1:
                player1SecondChancesNV.Value = clampedValue;
                break;
            case PlayerTeam.Player2:
                player2SecondChancesNV.Value = clampedValue;
                break;
            case PlayerTeam.Player3:
                player3SecondChancesNV.Value = clampedValue;
                break;
            case PlayerTeam.Player4:
                player4SecondChancesNV.Value = clampedValue;
                break;
        }
    }

    private void ApplySecondChanceRespawn(Unit deadPlayerUnit)
    {
        if (!IsServer)
            return;

        if (deadPlayerUnit == null)
            return;

        PlayerTeam team = deadPlayerUnit.Team;
        if (GetTeamSecondChances(team) == 0)
            return;

        // The number spent comes from the buff service; if the service is absent or reports 0 or
        // less, one chance is spent. Example: with 2 chances and a report of 3, the count becomes
        // max(0, -1) = 0.
        var consumed = TeamUnitBuffPresetService.I != null
            ? TeamUnitBuffPresetService.I.ConsumeSecondChanceItemForTeam(team)
            : 0;
        if (consumed <= 0)
        {
            consumed = 1;
        }

        // Read by RespawnCoroutine in place of the team-based time.
        unitRespawnTimeOverrides[deadPlayerUnit] = secondChanceRespawnTime;
        SetTeamSecondChances(team, GetTeamSecondChances(team) - consumed);
    }

    public void AddSecondChance(PlayerTeam team, int amount)
    {
        if (!IsServer)
            return;

        // Only the server may add chances, and amounts of zero or less are ignored.
        if (amount <= 0)
            return;

        SetTeamSecondChances(team, GetTeamSecondChances(team) + amount);
    }
}
