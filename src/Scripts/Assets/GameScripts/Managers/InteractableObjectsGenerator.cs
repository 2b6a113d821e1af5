using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace InteractableObjects
{
    /// <summary>
    /// Server: places the map's interactable objects (shrines, chests, bells…) at the spawn points when the match
    /// starts, and again after a stage change; each point gets a random prefab of the list.
    /// </summary>
    public class InteractableObjectsGenerator : MatchNetworkObject, IService
    {
        public static InteractableObjectsGenerator I => ServiceLocator.I.GetService<InteractableObjectsGenerator>();

        [Tooltip("Interactable prefabs to choose from")]
        [SerializeField] private List<GameObject> prefabs = new List<GameObject>();
        [Tooltip("Where the objects are placed")]
        [SerializeField] private List<Transform> spawnPoints = new List<Transform>();

        private readonly List<GameObject> _spawned = new List<GameObject>();

        protected override void OnMatchStarted()
        {
            base.OnMatchStarted();
            RegenerateObjects();
        }

        /// <summary>Server: removes the placed objects and places a new set.</summary>
        public void RegenerateObjects()
        {
            if (!IsServer) return;

            DestroySpawnedObjects();
            if (prefabs.Count == 0) return;

            foreach (Transform point in spawnPoints)
            {
                if (point == null) continue;
                GameObject prefab = prefabs[Random.Range(0, prefabs.Count)];
                GameObject instance = GameObjectSpawner.I.SpawnObject(prefab, point.position, point.rotation);
                if (instance != null)
                    _spawned.Add(instance);
            }
        }

        /// <summary>Server: despawns every object placed by the generator.</summary>
        public void DestroySpawnedObjects()
        {
            if (!IsServer) return;

            foreach (GameObject instance in _spawned)
            {
                if (instance == null) continue;
                if (instance.TryGetComponent(out NetworkObject networkObject) && networkObject.IsSpawned)
                    networkObject.Despawn();
                else
                    Destroy(instance);
            }
            _spawned.Clear();
        }
    }
}
