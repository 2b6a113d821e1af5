/*
 * Spawns a prefab through the right pool. Prefabs with a NetworkObject are taken from
 * NetworkObjectPool and network-spawned, which is allowed only on the server. Other prefabs come
 * from GameObjectPool, or are instantiated directly if that service could not be resolved in
 * Awake.
 */
using Unity.Netcode;
using UnityEngine;

public class GameObjectSpawner : NetworkBehaviour, IService
{
    public static GameObjectSpawner I => ServiceLocator.I.GetService<GameObjectSpawner>();

    private NetworkObjectPool networkObjectPool;
    private GameObjectPool gameObjectPool;

    [Tooltip("Слои для спавна дропающихся объектов")]
    public LayerMask SurfaceLayers;

    private void Awake()
    {
        networkObjectPool = ServiceLocator.I.GetService<NetworkObjectPool>();
        gameObjectPool = ServiceLocator.I.GetService<GameObjectPool>();
    }

    public GameObject SpawnObject(GameObject prefab, Vector3 position, Quaternion rotation, bool snapToNavmesh = true)
    {
        // A null prefab counts as non-networked and falls through to the GameObjectPool or
        // Instantiate branches.
        var hasNetworkObject = prefab != null && prefab.TryGetComponent<NetworkObject>(out _);
        GameObject go = null;
        if ( hasNetworkObject && IsServer)
        {
            // snapToNavmesh is passed to the pool, which may move the position to the nearest
            // walkable A* node before Spawn.
            var networkGameObject = networkObjectPool.GetNetworkObject(prefab, position, rotation, snapToNavmesh);
            networkGameObject.Spawn();

            go = networkGameObject.gameObject;
        }
        else if (hasNetworkObject)
        {
            // go stays null here, so a client-side call returns null.
            Debug.LogError("Попытка заспавнить NetworkObject не на сервере.");
        }
        else if (gameObjectPool != null)
        {
            go = gameObjectPool.GetObject(prefab, position, rotation);
        }
        else
        {
            // Fallback: если пул не назначен, инстанцируем напрямую
            go = Instantiate(prefab, position, rotation);
        }

        return go;
    }
}
