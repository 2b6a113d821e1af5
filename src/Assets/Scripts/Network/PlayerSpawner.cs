/*
 * Spawns one client's hero on the server. It resolves the client's team, finds that team's respawn
 * point and faction hero prefab, instantiates the hero and spawns it owned by that client, and
 * sets the unit's team. It then registers the hero with PlayerGameDataManager once its visual is
 * ready or a timeout passes. The entry point is ServerSpawnPlayerForClient, called from outside.
 * When managedByBootstrap is false, the component's own client-connected subscription also starts
 * a spawn.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Components;

public class PlayerSpawner : NetworkBehaviour
{
    [Tooltip("НЕ ИСПОЛЬЗУЕТСЯ. Префаб теперь берётся исключительно из FactionDefinition.heroPrefab. " +
             "Поле оставлено, чтобы не сломать существующие префабы. Игнорировать.")]
    public GameObject playerPrefab;

    [Tooltip("Если true, подписки на NetworkManager выполняются извне (bootstrap) и внутренний автоспавн отключён")]
    public bool managedByBootstrap = false;

    public override void OnNetworkSpawn()
    {
        // Only the server copy that is the local player's object subscribes, and the unsubscribe
        // uses the same condition so the handler is removed from the same instance.
        if (!managedByBootstrap && IsServer && IsLocalPlayer)
        {
            NetworkManager.OnClientConnectedCallback += NetworkManager_OnClientConnectedCallback;
        }

        base.OnNetworkSpawn();
    }

    public override void OnNetworkDespawn()
    {
        if (!managedByBootstrap && IsServer && IsLocalPlayer)
        {
            NetworkManager.OnClientConnectedCallback -= NetworkManager_OnClientConnectedCallback;
        }
        base.OnNetworkDespawn();
    }

    public void ServerSpawnPlayerForClient(ulong clientId)
    {
        if (!IsServer) return;
        SpawnForClient(clientId);
    }

    private PlayerTeam ResolveTeam(ulong clientId)
    {
        return PlayerTeamResolver.ResolveTeam(NetworkManager, clientId);
    }

    private void NetworkManager_OnClientConnectedCallback(ulong clientId)
    {
        if (!IsServer) return;
        SpawnForClient(clientId);
    }

    void SpawnForClient(ulong clientId)
    {
        PlayerTeam team = ResolveTeam(clientId);

        // Each failed lookup logs an error and returns before anything is instantiated, so no
        // partial hero is left in the scene.
        if (team == PlayerTeam.None)
        {
            Debug.LogError($"PlayerSpawner: Не удалось определить команду для clientId={clientId}. Спавн отменён.");
            return;
        }

        Transform spawnPoint = PlayerGameDataManager.I.GetPlayerRespawnPoint(team);
        if (spawnPoint == null)
        {
            Debug.LogError($"PlayerSpawner: Не найден RespawnPoint для команды {team}. Спавн игрока {clientId} отменён.");
            return;
        }

        // Для каждого клиента спавнится hero-префаб фракции его команды (FactionDefinition.heroPrefab).
        FactionDefinition faction = FactionManager.I.GetTeamFaction(team);
        GameObject heroPrefab = faction != null ? faction.heroPrefab : null;

        if (heroPrefab == null)
        {
            Debug.LogError($"PlayerSpawner: heroPrefab отсутствует в фракции команды {team}. Спавн отменён.");
            return;
        }

        GameObject player = Instantiate(heroPrefab, spawnPoint.position, spawnPoint.rotation);

        // Сначала корректно ставим позицию в контроллере, если он есть
        var motor = player.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
        if (motor != null)
        {
            // The motor is placed before SpawnWithOwnership so that its internal position matches
            // the spawn point before the object is spawned on the network.
            motor.SetPosition(spawnPoint.position, true);
        }

        // Затем спавним как NetworkObject игрока с владельцем
        var netObj = player.GetComponent<NetworkObject>();
        // Ownership goes to clientId, which is what makes IsOwner true on that client in
        // PlayerNetworkSetup; the second argument ties the hero's lifetime to its scene.
        netObj.SpawnWithOwnership(clientId, true);

        // Устанавливаем команду юнита (сервер)
        var unit = player.GetComponent<Unit>();
        unit.SetTeam(team);

        // Регистрация после загрузки визуала — сервер дожидается готовности HeroVisualHandler (не дольше таймаута).
        StartCoroutine(RegisterAfterVisualSpawn(team, unit));
    }

    IEnumerator RegisterAfterVisualSpawn(PlayerTeam team, Unit unit)
    {
        var visualHandler = unit != null ? unit.GetComponent<HeroVisualHandler>() : null;
        if (visualHandler != null)
        {
            // Ждём, пока визуал загружен, но не дольше таймаута.
            float timeout = 10f;
            // At 60 frames per second the 10-second budget is about 600 frames. Without a
            // HeroVisualHandler the loop is skipped, and because a coroutine runs synchronously up
            // to its first yield, registration then happens inside SpawnForClient itself.
            while (!visualHandler.HasVisual && timeout > 0f)
            {
                timeout -= Time.deltaTime;
                yield return null;
            }
        }

        // Если визуал не загрузился за таймаут — регистрируем без него.
        PlayerGameDataManager.I.RegisterPlayerUnit(team, unit.NetworkObject);
    }
}
