/*
 * Starts the Netcode session for the lobby and, on the server, spawns one lobby player object per
 * connecting client. PlayerTeamResolver turns a client ID into a team, keeping a static map in
 * step with the connected clients list. SpawnLobbyPlayer uses that team to pick a spawn point and
 * set the unit's team, then registers the player with LobbyFactionManager. QuickStartLobby starts
 * as host, optionally after Steam is ready, or as client, or adopts a session started elsewhere
 * through the Prepare methods. When the session stops it clears its records and may restart itself
 * as a solo local host.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

public static class PlayerTeamResolver
{
    /// <summary>
    /// Team per non-server client ID, filled inside ResolveTeam; being static, it outlives any
    /// single NetworkManager session.
    /// </summary>
    private static readonly Dictionary<ulong, PlayerTeam> assignedTeams = new Dictionary<ulong, PlayerTeam>();

    public static readonly PlayerTeam[] PlayableTeams =
    {
        PlayerTeam.Player1,
        PlayerTeam.Player2,
        PlayerTeam.Player3,
        PlayerTeam.Player4
    };

    /// <summary>
    /// Maps a zero-based lobby slot to a team: 0 gives Player1, 3 gives Player4, and anything
    /// outside 0 to 3 gives None.
    /// </summary>
    public static PlayerTeam TeamFromLobbyIndex(int index)
    {
        if (index < 0 || index >= PlayableTeams.Length)
            return PlayerTeam.None;
        return PlayableTeams[index];
    }

    /// <summary>
    /// Toggles between the first two teams: Player1 yields Player2, and any other value, including
    /// Player3, yields Player1.
    /// </summary>
    public static PlayerTeam GetNextPlayableTeam(PlayerTeam current)
    {
        return current == PlayerTeam.Player1 ? PlayerTeam.Player2 : PlayerTeam.Player1;
    }

    public static PlayerTeam ResolveLocalTeam(NetworkManager networkManager)
    {
        if (networkManager == null)
            return PlayerTeam.Player1;

        return ResolveTeam(networkManager, networkManager.LocalClientId);
    }

    /// <summary>
    /// The server's own ID gets Player1. For other IDs found in the connected list, stale entries
    /// are first dropped from assignedTeams, then every unassigned connected client, in list order,
    /// takes the lowest free team from Player2 upward. Example: connected clients 0, 3 and 5 with
    /// an empty map give 3 Player2 and 5 Player3. A fourth non-server client finds no free team and
    /// resolves to None; an ID not in the list, or an empty list, falls through to Player2.
    /// </summary>
    public static PlayerTeam ResolveTeam(NetworkManager networkManager, ulong clientId)
    {
        if (networkManager == null)
            return PlayerTeam.Player1;

        if (clientId == NetworkManager.ServerClientId)
            return PlayerTeam.Player1;

        var clients = networkManager.ConnectedClientsList;
        if (clients != null && clients.Count > 0)
        {
            // The server ID is left out so it never holds one of the slots from Player2 up.
            var connectedIds = new HashSet<ulong>();
            for (int i = 0; i < clients.Count; i++)
            {
                var client = clients[i];
                if (client == null || client.ClientId == NetworkManager.ServerClientId)
                    continue;
                connectedIds.Add(client.ClientId);
            }

            if (connectedIds.Contains(clientId))
            {
                // Stale IDs are collected first because removing from a Dictionary while
                // enumerating its Keys throws.
                var stale = new List<ulong>();
                foreach (var assignedId in assignedTeams.Keys)
                {
                    if (!connectedIds.Contains(assignedId))
                        stale.Add(assignedId);
                }
                foreach (var staleId in stale)
                    assignedTeams.Remove(staleId);

                for (int i = 0; i < clients.Count; i++)
                {
                    var client = clients[i];
                    if (client == null || client.ClientId == NetworkManager.ServerClientId || assignedTeams.ContainsKey(client.ClientId))
                        continue;

                    // Starting at index 1 keeps Player1 reserved for the server.
                    for (int teamIndex = 1; teamIndex < PlayableTeams.Length; teamIndex++)
                    {
                        if (!assignedTeams.ContainsValue(PlayableTeams[teamIndex]))
                        {
                            assignedTeams[client.ClientId] = PlayableTeams[teamIndex];
                            break;
                        }
                    }
                }

                if (assignedTeams.TryGetValue(clientId, out var assignedTeam))
                    return assignedTeam;

                return PlayerTeam.None;
            }
        }

        return PlayerTeam.Player2;
    }
}

public class QuickStartLobby : MonoBehaviour, IService
{
    public static QuickStartLobby I => ServiceLocator.I.GetService<QuickStartLobby>();

    [Header("Lobby Player")]
    [Tooltip("Префаб персонажа-заглушки (с NetworkObject + PlayerNetworkSetup)")]
    [SerializeField] private GameObject lobbyPlayerPrefab;

    [Header("Spawn Points")]
    [Tooltip("Точки спавна для игроков (по индексу команды). Если не хватает — спавн в (0,0,0).")]
    [SerializeField] private Transform[] spawnPoints;

    [Header("Network")]
    [Tooltip("Автоматически стартовать как Host при запуске сцены")]
    [SerializeField] private bool autoStartHost = true;

    [Tooltip("Компонент выбора транспорта (на GameObject NetworkManager)")]
    [SerializeField] private NetworkTransportSelector transportSelector;

    [Tooltip("SteamID хоста для подключения клиента в Steam-режиме (игнорируется хостом)")]
    [SerializeField] private ulong hostSteamId;

    /// <summary>
    /// Server-side record of lobby objects by owning client ID; only SpawnLobbyPlayer adds entries,
    /// and it runs only on the server, so on a pure client this stays empty.
    /// </summary>
    private readonly Dictionary<ulong, NetworkObject> spawnedPlayers = new Dictionary<ulong, NetworkObject>();
    /// <summary>
    /// Set once a host or client start succeeds or a Prepare method adopts a session; StartAsHost
    /// and StartAsClient return at once while it is true, and the stop handlers clear it.
    /// </summary>
    private bool networkStarted;
    private string hostIpInput;
    /// <summary>
    /// Set by RequestLocalRestart; the next stop handler to run consumes it and restarts as a local
    /// host.
    /// </summary>
    private bool _pendingLocalRestart;

    private bool IsSteamMode => transportSelector != null && transportSelector.ResolvedMode == NetworkTransportSelector.TransportMode.Steam;

    /// <summary>
    /// Stop events are hooked here once for the component's life, while connect and disconnect
    /// events are re-hooked on every start. In Steam mode the automatic host start waits until
    /// SteamTools reports ready.
    /// </summary>
    private void Start()
    {
        hostIpInput = transportSelector != null ? transportSelector.DefaultHostIp : "127.0.0.1";

        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnServerStopped += OnNetworkStopped;
            NetworkManager.Singleton.OnClientStopped += OnClientNetworkStopped;
        }

        if (autoStartHost)
        {
            if (IsSteamMode)
            {
                StartCoroutine(WaitForSteamThenDo(() => StartAsHost()));
            }
            else
            {
                StartAsHost();
            }
        }
    }

    private void OnDestroy()
    {
        if (NetworkManager.Singleton != null)
        {
            UnsubscribeFromNetworkEvents(NetworkManager.Singleton);
            NetworkManager.Singleton.OnServerStopped -= OnNetworkStopped;
            NetworkManager.Singleton.OnClientStopped -= OnClientNetworkStopped;
        }
    }

    /// <summary>
    /// On server stop the session and spawned records are forgotten, and a requested restart is
    /// deferred to a coroutine.
    /// </summary>
    private void OnNetworkStopped(bool wasHost)
    {
        networkStarted = false;
        spawnedPlayers.Clear();

        if (_pendingLocalRestart)
        {
            _pendingLocalRestart = false;
            StartCoroutine(RestartAsLocalHost());
        }
    }

    /// <summary>
    /// wasNetworkStarted is captured before the reset so a dropped session can be told apart from a
    /// stop when nothing was started. A non-host client that loses its session leaves the Steam
    /// lobby and falls back to solo hosting. If both stop handlers run, whichever runs first clears
    /// the pending flag, so a requested restart starts one coroutine.
    /// </summary>
    private void OnClientNetworkStopped(bool wasHost)
    {
        bool wasNetworkStarted = networkStarted;
        networkStarted = false;
        spawnedPlayers.Clear();

        if (_pendingLocalRestart)
        {
            _pendingLocalRestart = false;
            StartCoroutine(RestartAsLocalHost());
            return;
        }

        if (!wasHost && wasNetworkStarted)
        {
            Debug.Log("[QuickStartLobby] Потеряно соединение с хостом — переходим в соло-режим.");
            UILobbySteamController.I?.LeaveSteamLobby();
            StartCoroutine(RestartAsLocalHost());
        }
    }

    public void RequestLocalRestart()
    {
        _pendingLocalRestart = true;
    }

    /// <summary>
    /// Waiting two frames moves the restart out of the stop callback before StartAsHost is called.
    /// </summary>
    private IEnumerator RestartAsLocalHost()
    {
        yield return null;
        yield return null;

        if (IsSteamMode)
        {
            StartCoroutine(WaitForSteamThenDo(() => StartAsHost()));
        }
        else
        {
            StartAsHost();
        }
    }

    /// <summary>
    /// Polls SteamTools.Interface.IsReady once per frame with no timeout, so the action runs only
    /// once Steam reports ready.
    /// </summary>
    private IEnumerator WaitForSteamThenDo(System.Action action)
    {
        while (!SteamTools.Interface.IsReady)
        {
            yield return null;
        }
        action();
    }

    /// <summary>
    /// Does nothing while a session is marked started or when no transport selector is assigned.
    /// </summary>
    public void StartAsHost()
    {
        if (networkStarted) return;

        var nm = NetworkManager.Singleton;

        if (transportSelector == null)
        {
            Debug.LogError("[QuickStartLobby] transportSelector не назначен!");
            return;
        }

        // TryGetValidatedSelection writes both out values, so the idx passed to ApplyAsHost is the
        // validated faction, and a corrected selection is saved.
        int idx = LocalFactionPrefs.LoadIndex();
        int skin = LocalFactionPrefs.LoadSkinIndex();
        LocalFactionPrefs.TryGetValidatedSelection(out idx, out skin, persistIfCorrected: true);

        transportSelector.ApplyAsHost(nm, factionIndex: idx);

        // Removing before adding keeps exactly one copy of each handler across repeated starts.
        UnsubscribeFromNetworkEvents(nm);
        SubscribeToNetworkEvents(nm);

        // After a failed StartHost networkStarted stays false, so a later call can try again.
        if (!nm.StartHost())
            return;
        networkStarted = true;
        Debug.Log($"[QuickStartLobby] Host started ({transportSelector.ResolvedMode})");
    }

    public void StartAsClient()
    {
        if (networkStarted) return;

        var nm = NetworkManager.Singleton;

        if (transportSelector == null)
        {
            Debug.LogError("[QuickStartLobby] transportSelector не назначен!");
            return;
        }

        // ApplyAsClient gets the serialized host Steam ID and the IP set in Start; if it returns
        // false no client is started.
        if (!transportSelector.ApplyAsClient(nm, hostSteamId: hostSteamId, hostIp: hostIpInput))
        {
            return;
        }

        if (!nm.StartClient())
            return;
        networkStarted = true;
        Debug.Log($"[QuickStartLobby] Client connecting ({transportSelector.ResolvedMode})");
    }

    /// <summary>
    /// Adopts a session whose NetworkManager is started by the caller: it clears spawned records,
    /// re-hooks connect and disconnect events and marks the session started, which makes
    /// StartAsHost and StartAsClient no-ops until a stop. PrepareAsLobbyClient performs the same
    /// steps.
    /// </summary>
    public void PrepareAsLobbyHost(NetworkManager nm)
    {
        networkStarted = false;
        spawnedPlayers.Clear();
        UnsubscribeFromNetworkEvents(nm);
        SubscribeToNetworkEvents(nm);
        networkStarted = true;
    }

    public void PrepareAsLobbyClient(NetworkManager nm)
    {
        networkStarted = false;
        spawnedPlayers.Clear();
        UnsubscribeFromNetworkEvents(nm);
        SubscribeToNetworkEvents(nm);
        networkStarted = true;
    }

    private void SubscribeToNetworkEvents(NetworkManager nm)
    {
        nm.OnClientConnectedCallback += OnClientConnected;
        nm.OnClientDisconnectCallback += OnClientDisconnected;
    }

    private void UnsubscribeFromNetworkEvents(NetworkManager nm)
    {
        nm.OnClientConnectedCallback -= OnClientConnected;
        nm.OnClientDisconnectCallback -= OnClientDisconnected;
    }

    /// <summary>
    /// Only the server spawns lobby objects; on a client this callback returns at once.
    /// </summary>
    private void OnClientConnected(ulong clientId)
    {
        if (!NetworkManager.Singleton.IsServer)
            return;

        SpawnLobbyPlayer(clientId);
    }

    private void OnClientDisconnected(ulong clientId)
    {
        var nml = NetworkManager.Singleton;
        if (nml == null || !nml.IsServer)
            return;

        // The host's own ID is skipped so its lobby object is not despawned during a normal server
        // shutdown.
        if (nml.IsHost && clientId == nml.LocalClientId)
        {
            Debug.Log($"[QuickStartLobby] OnClientDisconnected: пропускаем ServerClientId={clientId} (штатное завершение сервера).");
            return;
        }

        DespawnLobbyPlayer(clientId);
    }

    /// <summary>
    /// Spawns at most one object per client. Faction and skin come from approval data in Steam
    /// mode, from local prefs for the host's own client otherwise, and stay -1 for other non-Steam
    /// clients. The team's index in PlayableTeams picks the spawn point, so Player2 uses
    /// spawnPoints[1]; None gives -1, and the object appears at the origin with no rotation.
    /// </summary>
    private void SpawnLobbyPlayer(ulong clientId)
    {
        if (lobbyPlayerPrefab == null)
        {
            Debug.LogError("[QuickStartLobby] lobbyPlayerPrefab не назначен!");
            return;
        }

        if (spawnedPlayers.ContainsKey(clientId))
        {
            return;
        }

        int factionIndex = -1;
        int skinIndex = -1;
        if (IsSteamMode)
        {
            factionIndex = SteamClientIdMapper.GetPendingFaction(clientId);
            skinIndex    = SteamClientIdMapper.GetPendingSkin(clientId);
        }
        else if (clientId == NetworkManager.Singleton.LocalClientId)
        {
            factionIndex = LocalFactionPrefs.LoadIndex();
            skinIndex    = LocalFactionPrefs.LoadSkinIndex();
            LocalFactionPrefs.TryGetValidatedSelection(out factionIndex, out skinIndex, persistIfCorrected: true);
        }

        var manager = NetworkManager.Singleton;
        PlayerTeam team = PlayerTeamResolver.ResolveTeam(manager, clientId);
        int playableIndex = System.Array.IndexOf(PlayerTeamResolver.PlayableTeams, team);

        Vector3 pos = Vector3.zero;
        Quaternion rot = Quaternion.identity;
        if (spawnPoints != null && playableIndex >= 0 && playableIndex < spawnPoints.Length && spawnPoints[playableIndex] != null)
        {
            pos = spawnPoints[playableIndex].position;
            rot = spawnPoints[playableIndex].rotation;
        }

        var go = Instantiate(lobbyPlayerPrefab, pos, rot);
        var netObj = go.GetComponent<NetworkObject>();
        if (netObj == null)
        {
            Debug.LogError("[QuickStartLobby] lobbyPlayerPrefab не содержит NetworkObject!");
            Destroy(go);
            return;
        }

        // Moving the character motor as well makes its own position match pos, not only the
        // transform's.
        var motor = go.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
        if (motor != null)
            motor.SetPosition(pos);

        // Ownership goes to the connecting client; the team is set and the record made only after
        // spawning.
        netObj.SpawnWithOwnership(clientId);

        Unit unit = go.GetComponent<Unit>();
        if (unit != null)
        {
            unit.SetTeam(team);
        }

        spawnedPlayers[clientId] = netObj;

        LobbyFactionManager.I.RegisterPlayer(clientId, netObj, factionIndex, skinIndex);

        Debug.Log($"[QuickStartLobby] Spawned lobby player for ClientId={clientId}, Team={team}");
    }

    /// <summary>
    /// Unknown IDs are ignored. The faction registration is removed before the object is despawned,
    /// and the record is dropped even when the object was already despawned or destroyed.
    /// </summary>
    private void DespawnLobbyPlayer(ulong clientId)
    {
        if (spawnedPlayers.TryGetValue(clientId, out var netObj))
        {
            if (LobbyFactionManager.I != null)
                LobbyFactionManager.I.UnregisterPlayer(clientId);

            if (netObj != null && netObj.IsSpawned)
            {
                netObj.Despawn();
            }

            spawnedPlayers.Remove(clientId);
            Debug.Log($"[QuickStartLobby] Despawned lobby player for ClientId={clientId}");
        }
    }

    /// <summary>
    /// True only on the server once the local client's object is recorded; on a pure client it
    /// stays false because the map is never filled there.
    /// </summary>
    public bool IsLocalPlayerSpawned
    {
        get
        {
            var nm = NetworkManager.Singleton;
            return nm != null && spawnedPlayers.ContainsKey(nm.LocalClientId);
        }
    }
}
