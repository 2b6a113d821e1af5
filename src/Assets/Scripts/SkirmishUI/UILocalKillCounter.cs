/*
 * Shows a kill count for either the local player's team or a chosen team, read from the statistics
 * manager. It caches both managers on enable, subscribes to the static KillsChanged event, and
 * redraws on events for the relevant team.
 */
using TMPro;
using UnityEngine;

public class UILocalKillCounter : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI killCounterText;
    [SerializeField] private bool localPlayer = true;
    private PlayerGameDataManager gameData;
    private PlayerStatisticsManager statisticsManager;

    [SerializeField] private PlayerTeam targetTeam;

    private void OnEnable()
    {
        gameData = PlayerGameDataManager.I;
        statisticsManager = PlayerStatisticsManager.I;
        PlayerStatisticsManager.KillsChanged += OnKillsChanged;

        UpdateKillCounterText();
    }

    private void OnDisable()
    {
        PlayerStatisticsManager.KillsChanged -= OnKillsChanged;
    }

    /// <summary>
    /// Changing the team does not redraw the text. The text updates on the next matching event or
    /// the next enable.
    /// </summary>
    public void SetTargetTeam(PlayerTeam team)
    {
        targetTeam = team;
    }

    private void OnKillsChanged(PlayerTeam team, int newValue, int oldValue)
    {
        // When localPlayer is set, events for targetTeam also trigger a redraw, but the text still
        // shows the local team's kills.
        if (localPlayer && team == gameData.GetLocalPlayerTeam())
        {
            UpdateKillCounterText();
            return;
        }

        if (team == targetTeam)
        {
            UpdateKillCounterText();
        }
    }

    private void UpdateKillCounterText()
    {
        PlayerTeam team = localPlayer ? gameData.GetLocalPlayerTeam() : targetTeam;
        int kills = statisticsManager.GetKills(team);
        killCounterText.text = kills.ToString();
    }
}
