// Stand-in for Unity's Netcode for GameObjects: NetworkObject (spawn, despawn, ownership; in-process).
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        private static uint nextHash;

        // Instantiate copies the serialized hash from the template, so a clone shares its prefab's hash
        // while an object built in a scene keeps its own (NGO's GlobalObjectIdHash).
        [SerializeField] private uint globalObjectIdHash = ++nextHash;
        private readonly uint ownHash;
        public NetworkObject() { ownHash = globalObjectIdHash; }
        internal uint PrefabHash => globalObjectIdHash;
        internal bool IsPlacedInScene => globalObjectIdHash == ownHash;

        private NetworkManager manager;
        public NetworkManager NetworkManager => manager != null ? manager : NetworkManager.Singleton;
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        internal bool IsPlayerObject { get; private set; }
        internal bool IsSceneObject { get; private set; }
        internal bool DestroyWithScene { get; private set; }

        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        public bool IsLocalPlayer => IsPlayerObject && IsOwner;

        public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId, destroyWithScene, false, false);
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, destroyWithScene, false, false);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, destroyWithScene, true, false);

        internal void SpawnInternal(ulong owner, bool destroyWithScene, bool player, bool sceneObject)
        {
            NetworkManager nm = NetworkManager;
            // These checks throw InvalidOperationException, where NGO throws its own exception
            // types for a manager that is not listening, a non-server caller and an object already
            // spawned.
            if (nm == null || !nm.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!nm.IsServer) throw new InvalidOperationException("Only server can spawn NetworkObjects");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            manager = nm;
            OwnerClientId = owner;
            DestroyWithScene = destroyWithScene || sceneObject;
            IsPlayerObject = player;
            IsSceneObject = sceneObject;
            NetworkObjectId = nm.SpawnManager.Register(this);
            IsSpawned = true;
            foreach (NetworkBehaviour b in Behaviours()) Engine.Call(b.OnNetworkSpawn);
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
            {
                Debug.LogError("Object is not spawned!");
                return;
            }
            if (!manager.IsServer) throw new InvalidOperationException("Only server can despawn objects");
            NetworkManager nm = manager;
            DespawnInternal();
            if (!destroy) return;
            INetworkPrefabInstanceHandler handler = nm.PrefabHandler.For(this);
            if (handler != null) Engine.Call(() => handler.Destroy(this));
            else Destroy(gameObject);
        }

        // As in NGO, the behaviours' OnNetworkDespawn runs while the object is still spawned and registered.
        private void DespawnInternal()
        {
            foreach (NetworkBehaviour b in Behaviours()) Engine.Call(b.OnNetworkDespawn);
            IsSpawned = false;
            manager.SpawnManager?.Unregister(this);
        }

        // Destroying a spawned object on the server despawns it, as in NGO.
        private void OnDestroy()
        {
            if (IsSpawned && manager != null && manager.IsServer) DespawnInternal();
        }

        public bool TrySetParent(NetworkObject parent, bool worldPositionStays = true)
        {
            // Only spawn and server state are checked before reparenting; NGO also applies its
            // parenting rules, such as AutoObjectParentSync, and sends the new parent to clients.
            if (!IsSpawned || parent == null || !parent.IsSpawned || !manager.IsServer) return false;
            transform.SetParent(parent.transform, worldPositionStays);
            return true;
        }

        private NetworkBehaviour[] Behaviours() =>
            GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToArray();
    }
}
