/*
 * Coordinates hero spawning on the server by giving each connected client a PlayerSpawner network
 * object and asking it to spawn that client's hero at most once per client id. At match start it
 * walks every connected client. Clients that connect after gameplay has started get the same
 * treatment in OnClientConnected. Disconnects unregister the player, despawn the spawner and clear
 * the client from both tracking collections. spawners and spawnedClientUnits are the shared state
 * that limits each client to one spawner and one spawn request.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
public class PlayerSpawnerBootstrap : MatchNetworkObject, IService
{
    [Tooltip("Префаб NetworkObject, содержащий компонент PlayerSpawner")]
    public GameObject playerSpawnerPrefab;

    [Tooltip("(НЕ ИСПОЛЬЗУЕТСЯ) Раньше: префаб игрока. Теперь префаб берётся из FactionDefinition.heroPrefab. " +
             "Поле оставлено для совместимости со старыми сценами.")]
    public GameObject playerUnitPrefab;

    readonly Dictionary<ulong, PlayerSpawner> spawners = new Dictionary<ulong, PlayerSpawner>();
    /// <summary>
    /// An id is added after the spawn request even when the spawner logged an error and spawned
    /// nothing, so later calls do not retry it.
    /// </summary>
    readonly HashSet<ulong> spawnedClientUnits = new HashSet<ulong>();

    public static PlayerSpawnerBootstrap I
    {
        get => ServiceLocator.I.GetService<PlayerSpawnerBootstrap>();
    }

    void OnEnable()
    {
        // If NetworkManager.Singleton does not exist yet when this component is enabled, no
        // callbacks are attached, and connects and disconnects go unhandled until it is enabled
        // again.
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
            NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;
        }
        
    }

    void OnDisable()
    {
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
            NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
        }
    }

    void Start()
    {
        // Start больше не спавнит: ждём события матча через MatchNetworkObject.OnMatchStarted
    }

    protected override void OnMatchStarted()
    {
        if (!IsServer) return;

        if (playerSpawnerPrefab == null)
        {
            Debug.LogError("PlayerSpawnerBootstrap: Не назначен playerSpawnerPrefab");
            return;
        }

        foreach (var client in NetworkManager.Singleton.ConnectedClientsList)
        {
            ulong clientId = client.ClientId;
            // The spawner is created without an immediate unit spawn because the next line
            // requests the unit; the guard lets a client that already has a spawner go straight to
            // that request.
            if (!spawners.ContainsKey(clientId))
            {
                CreateSpawnerForClient(clientId, false);
            }

            TrySpawnPlayerUnit(clientId);
        }
    }


    void OnClientConnected(ulong clientId)
    {
        if (!NetworkManager.Singleton.IsServer) return;
        // В матчевой модели спавнятся после MatchNetworkObject.OnMatchStarted.
        // Клиенты, подключающиеся позже матча (late join), спавнятся вручную.
        if (GameFlowManager.I != null && GameFlowManager.I.GameplayStarted)
        {
            EnsureSpawnerExists(clientId);
            TrySpawnPlayerUnit(clientId);
        }
    }

    void OnClientDisconnected(ulong clientId)
    {
        if (!NetworkManager.Singleton.IsServer) return;

        // Если клиент отключился, удаляем его данные из PlayerGameDataManager
        var pgd = PlayerGameDataManager.I;
        if (pgd != null)
        {
            pgd.UnregisterPlayerByClientId(clientId);
        }

        // Также деспавним и удаляем спавнер игрока
        if (spawners.TryGetValue(clientId, out var spawner))
        {
            if (spawner != null && spawner.NetworkObject != null && spawner.NetworkObject.IsSpawned)
                spawner.NetworkObject.Despawn();
        }

        // Both entries are removed unconditionally, so the same client id connecting again during
        // gameplay gets a fresh spawner and hero.
        spawners.Remove(clientId);
        spawnedClientUnits.Remove(clientId);
    }

    void CreateSpawnerForClient(ulong clientId, bool allowImmediateUnitSpawn)
    {
        if (spawners.ContainsKey(clientId)) return;

        GameObject spawnerInstance = Instantiate(playerSpawnerPrefab);
        NetworkObject spawnerNetObj = spawnerInstance.GetComponent<NetworkObject>();
        PlayerSpawner spawner = spawnerInstance.GetComponent<PlayerSpawner>();

        if (spawnerNetObj == null || spawner == null)
        {
            Debug.LogError("PlayerSpawnerBootstrap: Префаб playerSpawnerPrefab должен содержать NetworkObject и PlayerSpawner");
            Destroy(spawnerInstance);
            return;
        }

        // This is set before SpawnAsPlayerObject so that PlayerSpawner.OnNetworkSpawn, which runs
        // during spawning, sees the flag and does not attach its own connection callback.
        spawner.managedByBootstrap = true;

        // Спавним как player object чтобы получить корректные обработчики клиентских RPC (если они есть)
        spawnerNetObj.SpawnAsPlayerObject(clientId, true);

        spawners[clientId] = spawner;

        if (allowImmediateUnitSpawn && GameFlowManager.I != null && GameFlowManager.I.GameplayStarted)
        {
            TrySpawnPlayerUnit(clientId);
        }
    }

    void TrySpawnPlayerUnit(ulong clientId)
    {
        if (!IsServer) return;
        // Unity's null check on the spawner also rejects a destroyed component that is still
        // stored in the dictionary.
        if (spawnedClientUnits.Contains(clientId)) return;
        if (!spawners.TryGetValue(clientId, out var spawner) || spawner == null) return;

        spawner.ServerSpawnPlayerForClient(clientId);
        spawnedClientUnits.Add(clientId);
    }

    void EnsureSpawnerExists(ulong clientId)
    {
        if (spawners.ContainsKey(clientId)) return;

        if (playerSpawnerPrefab == null)
        {
            Debug.LogError("PlayerSpawnerBootstrap: Не назначен playerSpawnerPrefab (EnsureSpawnerExists)");
            return;
        }

        CreateSpawnerForClient(clientId, false);
    }
}
