// Stand-in for Unity's Netcode for GameObjects: NetworkSpawnManager and NetworkPrefabHandler (in-process).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public class NetworkSpawnManager
    {
        private ulong nextId = 1;
        internal NetworkSpawnManager() { }

        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal IEnumerable<NetworkObject> SpawnedObjectsList => SpawnedObjects.Values;

        internal ulong Register(NetworkObject no)
        {
            ulong id = nextId++;
            SpawnedObjects[id] = no;
            return id;
        }

        internal void Unregister(NetworkObject no) => SpawnedObjects.Remove(no.NetworkObjectId);

        // Spawns the objects placed in the loaded scenes (or in one scene) that are not spawned yet, as NGO does on start and on a scene load.
        internal void SpawnSceneObjects(Scene? scene)
        {
            foreach (NetworkObject no in Object.FindObjectsByType<NetworkObject>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
                if (!no.IsSpawned && no.IsPlacedInScene && (scene == null || no.gameObject.scene == scene.Value))
                    no.SpawnInternal(NetworkManager.ServerClientId, true, false, true);
        }

        // On shutdown: in-scene objects are despawned and stay, dynamically spawned ones are destroyed.
        internal void DespawnAll()
        {
            foreach (NetworkObject no in SpawnedObjects.Values.ToArray())
                if (no != null && no.IsSpawned) no.Despawn(!no.IsSceneObject);
        }

        // Before a Single scene load: dynamically spawned objects not bound to their scene survive it, as in NGO.
        internal void KeepObjectsOverSceneLoad()
        {
            foreach (NetworkObject no in SpawnedObjects.Values.ToArray())
                if (no != null && !no.IsSceneObject && !no.DestroyWithScene && no.transform.parent == null)
                    Object.DontDestroyOnLoad(no.gameObject);
        }
    }

    public interface INetworkPrefabInstanceHandler
    {
        NetworkObject Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation);
        void Destroy(NetworkObject networkObject);
    }

    public class NetworkPrefabHandler
    {
        // Keyed by the prefab's object id hash, which Instantiate copies to every instance.
        private readonly Dictionary<uint, INetworkPrefabInstanceHandler> handlers = new Dictionary<uint, INetworkPrefabInstanceHandler>();

        public bool AddHandler(GameObject networkPrefabAsset, INetworkPrefabInstanceHandler instanceHandler)
        {
            NetworkObject no = networkPrefabAsset != null ? networkPrefabAsset.GetComponent<NetworkObject>() : null;
            if (no == null || handlers.ContainsKey(no.PrefabHash)) return false;
            handlers[no.PrefabHash] = instanceHandler;
            return true;
        }

        public bool RemoveHandler(GameObject networkPrefabAsset)
        {
            NetworkObject no = networkPrefabAsset != null ? networkPrefabAsset.GetComponent<NetworkObject>() : null;
            return no != null && handlers.Remove(no.PrefabHash);
        }

        internal INetworkPrefabInstanceHandler For(NetworkObject instance) =>
            handlers.TryGetValue(instance.PrefabHash, out INetworkPrefabInstanceHandler h) ? h : null;
    }
}
