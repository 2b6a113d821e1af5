/*
 * Creates one UICoopPanel for each non-local player once the game flow reports that all players
 * are registered, and destroys a player's panel when that player's unit is unregistered. Panels
 * are kept in a dictionary keyed by team so that the unregistration handler can find them.
 */
using System.Collections.Generic;
using UnityEngine;

public class UICoopPanelContainer : MonoBehaviour
{
    [SerializeField] private UICoopPanel coopPanelPrefab;
    [SerializeField] private Transform coopPanelParent;
    private readonly Dictionary<PlayerTeam, UICoopPanel> panels = new Dictionary<PlayerTeam, UICoopPanel>();
    private bool allPlayersRegisteredInvoked;

    private void OnEnable()
    {
        // Removing each handler before adding it keeps repeated enables from stacking duplicate
        // handlers.
        GameFlowManager.I.AllPlayersRegisteredNV.OnValueChanged -= HandleAllPlayersRegisteredChanged;
        GameFlowManager.I.AllPlayersRegisteredNV.OnValueChanged += HandleAllPlayersRegisteredChanged;
        PlayerGameDataManager.I.OnPlayerUnitUnregistered -= HandlePlayerUnitUnregistered;
        PlayerGameDataManager.I.OnPlayerUnitUnregistered += HandlePlayerUnitUnregistered;
        // Covers the case where registration finished before this component was enabled, when no
        // change event will follow.
        if (GameFlowManager.I.AllPlayersRegistered)
            InvokeAllPlayersRegisteredOnce();
    }

    private void OnDestroy()
    {
        GameFlowManager.I.AllPlayersRegisteredNV.OnValueChanged -= HandleAllPlayersRegisteredChanged;
        PlayerGameDataManager.I.OnPlayerUnitUnregistered -= HandlePlayerUnitUnregistered;
    }

    private void InvokeAllPlayersRegisteredOnce()
    {
        // Builds the panels at most once, however many times registration is reported.
        if (allPlayersRegisteredInvoked) return;
        allPlayersRegisteredInvoked = true;
        SetupPanels();
    }

    private void HandleAllPlayersRegisteredChanged(bool previous, bool current)
    {
        // Only a change from false to true triggers setup.
        if (!previous && current)
            InvokeAllPlayersRegisteredOnce();
    }

    private void HandlePlayerUnitUnregistered(PlayerTeam team)
    {
        if (panels.TryGetValue(team, out var panel))
        {
            panels.Remove(team);
            Destroy(panel.gameObject);
        }
    }

    private void SetupPanels()
    {
        var gameData = PlayerGameDataManager.I;
        var localTeam = gameData.localPlayerTeam;
        foreach (var data in PlayerGameDataManager.I.playerBases)
        {
            // The local player gets no panel; each other team's panel is parented under
            // coopPanelParent and bound to that player's data.
            if (data.team == localTeam)
                continue;
            var panel = Instantiate(coopPanelPrefab, coopPanelParent);
            panel.SetupForPlayerTeam(data);
            panels[data.team] = panel;
        }
    }
}
