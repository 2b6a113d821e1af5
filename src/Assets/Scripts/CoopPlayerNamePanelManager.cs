/*
 * Keeps one floating name panel per remote player's unit, keyed by team. While enabled it listens
 * to PlayerGameDataManager's registration, unregistration and name-change events. On enable it
 * also spawns panels for units that are already registered, and it always skips the local player's
 * team. F6 toggles all panels, and new panels take on the current visibility. Disabling
 * unsubscribes and destroys every panel.
 */
using System.Collections.Generic;
using UnityEngine;

public class CoopPlayerNamePanelManager : MonoBehaviour
{
    [SerializeField] private PlayerNamePanel _panelPrefab;

    /// <summary>
    /// Holds at most one panel per team; Spawn replaces any existing one.
    /// </summary>
    private readonly Dictionary<PlayerTeam, PlayerNamePanel> _panels = new();
    private bool _visible = true;
    private PlayerNamePanel _debugLocalPanel;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F6))
        {
            _visible = !_visible;
            foreach (var p in _panels.Values)
                p.gameObject.SetActive(_visible);
        }
    }

    private void OnEnable()
    {
        var pgm = PlayerGameDataManager.I;
        pgm.OnPlayerUnitRegistered += HandleUnitRegistered;
        pgm.OnPlayerUnitUnregistered += HandleUnitUnregistered;
        pgm.OnPlayerSteamNameChanged += HandleSteamNameChanged;

        // если юниты уже есть (подключился позже) — спавним сразу
        foreach (var data in pgm.playerBases)
        {
            // Covers joining after other players' units were already registered, when their
            // registration events have already fired.
            if (data.team == pgm.localPlayerTeam) continue;
            if (data.playerUnit != null) Spawn(data);
        }
    }

    private void OnDisable()
    {
        var pgm = PlayerGameDataManager.I;
        pgm.OnPlayerUnitRegistered -= HandleUnitRegistered;
        pgm.OnPlayerUnitUnregistered -= HandleUnitUnregistered;
        pgm.OnPlayerSteamNameChanged -= HandleSteamNameChanged;
        DestroyAll();
    }

    private void HandleUnitRegistered(PlayerTeam team, Unit unit)
    {
        if (team == PlayerGameDataManager.I.localPlayerTeam) return;
        Spawn(PlayerGameDataManager.I.GetPlayerData(team));
    }

    private void HandleUnitUnregistered(PlayerTeam team)
    {
        // A team without a panel is ignored.
        DestroyPanel(team);
    }

    private void HandleSteamNameChanged(PlayerTeam team, string steamName)
    {
        // Names arriving before a panel exists are dropped here; Spawn reads the current name from
        // the player data instead.
        if (_panels.TryGetValue(team, out var panel))
            panel.SetName(steamName);
    }

    private void Spawn(PlayerGameDataManager.PlayerData data)
    {
        // Destroying first means a repeated registration replaces the panel rather than leaving a
        // duplicate behind.
        DestroyPanel(data.team);
        var panel = Instantiate(_panelPrefab);
        panel.SetTarget(data.playerUnit.transform);
        panel.SetName(data.playerSteamName);
        panel.gameObject.SetActive(_visible);
        _panels[data.team] = panel;
    }

    private void DestroyPanel(PlayerTeam team)
    {
        if (_panels.TryGetValue(team, out var panel))
        {
            Destroy(panel.gameObject);
            _panels.Remove(team);
        }
    }

    private void DestroyAll()
    {
        foreach (var p in _panels.Values) Destroy(p.gameObject);
        _panels.Clear();
    }
}
