// Stand-in for Unity's Netcode for GameObjects: NetworkManager (in-process host, server and connected clients in one world).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        static NetworkManager() { Engine.Resetting += () => Singleton = null; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;
        public event Action<bool> OnServerStopped, OnClientStopped;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        private bool shuttingDown;
        public ulong LocalClientId { get; private set; }

        public NetworkSpawnManager SpawnManager { get; private set; }
        public NetworkSceneManager SceneManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkPrefabHandler PrefabHandler { get; } = new NetworkPrefabHandler();

        private readonly List<NetworkClient> clientList = new List<NetworkClient>();
        private readonly List<ulong> clientIds = new List<ulong>();
        public IReadOnlyList<NetworkClient> ConnectedClientsList => clientList;
        public IReadOnlyList<ulong> ConnectedClientsIds => clientIds;

        private double startTime;
        private ulong nextClientId = 1;
        public NetworkTime ServerTime => new NetworkTime(IsListening ? Time.timeAsDouble - startTime : 0);

        private void Awake() { if (Singleton == null) Singleton = this; }
        private void OnEnable() { if (Singleton == null) Singleton = this; }
        private void OnDestroy()
        {
            if (IsListening) Shutdown();
            if (Singleton == this) Singleton = null;
        }

        public bool StartHost() => StartSession(true, true);
        public bool StartServer() => StartSession(true, false);

        // No host runs in another process here: the client starts and waits, never connecting.
        public bool StartClient()
        {
            if (!CanStart()) return false;
            Begin(false, true);
            return true;
        }

        private bool CanStart()
        {
            if (IsListening || shuttingDown)
            {
                Debug.LogWarning("[Netcode] Cannot start: a session is already running or shutting down.");
                return false;
            }
            return true;
        }

        private void Begin(bool server, bool client)
        {
            DontDestroyOnLoad(transform.root.gameObject);
            SpawnManager = new NetworkSpawnManager();
            SceneManager = new NetworkSceneManager(this);
            CustomMessagingManager = new CustomMessagingManager(this);
            IsServer = server; IsClient = client; IsListening = true;
            // Even a client-only start gets the server's id here. In NGO a client's LocalClientId
            // is assigned by the server when it connects.
            LocalClientId = ServerClientId;
            startTime = Time.timeAsDouble;
        }

        private bool StartSession(bool server, bool client)
        {
            if (!CanStart()) return false;
            Begin(server, client);
            if (client)
            {
                ConnectionApprovalResponse response = Approve(ServerClientId, NetworkConfig.ConnectionData);
                if (!response.Approved) Debug.LogWarning("[Netcode] You cannot decline the host connection. The connection was automatically approved.");
                AddClient(ServerClientId, response);
            }
            SpawnManager.SpawnSceneObjects(null);
            // As in NGO, the host's own connection is announced after the in-scene objects have spawned.
            if (client) Engine.Call(() => OnClientConnectedCallback?.Invoke(ServerClientId));
            return true;
        }

        private ConnectionApprovalResponse Approve(ulong clientId, byte[] payload)
        {
            if (!NetworkConfig.ConnectionApproval || ConnectionApprovalCallback == null)
                return new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = NetworkConfig.PlayerPrefab != null };
            ConnectionApprovalResponse response = new ConnectionApprovalResponse();
            // The response is read as soon as the callback returns. NGO also lets a response stay
            // pending and be completed later.
            Engine.Call(() => ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response));
            return response;
        }

        private void AddClient(ulong clientId, ConnectionApprovalResponse response)
        {
            clientList.Add(new NetworkClient { ClientId = clientId });
            clientIds.Add(clientId);
            if (!response.CreatePlayerObject || NetworkConfig.PlayerPrefab == null) return;
            // A handler registered for the player prefab makes the instance, as in NGO.
            Transform t = NetworkConfig.PlayerPrefab.transform;
            INetworkPrefabInstanceHandler handler = PrefabHandler.For(NetworkConfig.PlayerPrefab.GetComponent<NetworkObject>());
            NetworkObject player = handler != null ? handler.Instantiate(clientId, t.position, t.rotation)
                : Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>();
            player.SpawnAsPlayerObject(clientId);
        }

        // ---- Stand-in controls (not in NGO): in-process clients that the host program or a test connects. ----

        /// <summary>Stand-in control: connects one more in-process client to this server, as a remote client would.
        /// Runs ConnectionApprovalCallback, adds the client, spawns its player object if approved so,
        /// fires the Synchronize/SynchronizeComplete scene events and OnClientConnectedCallback.
        /// Returns the new client's id; a rejected client is not added to ConnectedClients.</summary>
        public ulong ConnectClient(byte[] connectionData = null)
        {
            if (!IsServer) throw new InvalidOperationException("ConnectClient needs a started server or host.");
            ulong clientId = nextClientId++;
            ConnectionApprovalResponse response = Approve(clientId, connectionData ?? new byte[0]);
            if (!response.Approved) return clientId;
            AddClient(clientId, response);
            SceneManager.Raise(SceneEventType.Synchronize, clientId, null);
            SceneManager.Raise(SceneEventType.SynchronizeComplete, clientId, null);
            Engine.Call(() => OnClientConnectedCallback?.Invoke(clientId));
            return clientId;
        }

        /// <summary>Server side, as in NGO; also the stand-in's way to let an in-process client leave.
        /// Its player object and other owned objects are despawned and destroyed, then OnClientDisconnectCallback fires.</summary>
        public void DisconnectClient(ulong clientId)
        {
            NetworkClient client = clientList.Find(c => c.ClientId == clientId);
            // A call on a non-server or with an unknown id just returns here. NGO throws a
            // NotServerException when a client calls this.
            if (!IsServer || client == null) return;
            foreach (NetworkObject no in SpawnManager.SpawnedObjectsList.Where(o => o.OwnerClientId == clientId).ToArray()) no.Despawn(true);
            clientList.Remove(client);
            clientIds.Remove(clientId);
            Engine.Call(() => OnClientDisconnectCallback?.Invoke(clientId));
        }

        /// <summary>Stand-in control: a server RPC sent by an in-process client (whose own game code does not run here)
        /// arrives at the server's instance: the named RPC method runs with the sender filled in its ServerRpcParams/RpcParams.</summary>
        public void ReceiveServerRpc(ulong senderClientId, NetworkBehaviour target, string rpc, params object[] args)
        {
            System.Reflection.MethodInfo m = null;
            for (Type t = target.GetType(); m == null && t != null; t = t.BaseType)
                m = t.GetMethod(rpc, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
            System.Reflection.ParameterInfo[] ps = m.GetParameters();
            object[] values = new object[ps.Length];
            for (int i = 0, a = 0; i < ps.Length; i++)
                values[i] = ps[i].ParameterType == typeof(ServerRpcParams) ? new ServerRpcParams { Receive = { SenderClientId = senderClientId } }
                    : ps[i].ParameterType == typeof(RpcParams) ? new RpcParams { Receive = { SenderClientId = senderClientId } }
                    : a < args.Length ? args[a++] : ps[i].DefaultValue;
            Engine.Call(() => m.Invoke(target, values));
        }

        public void Shutdown()
        {
            // Everything is torn down within this call. NGO marks the shutdown as in progress and
            // finishes it at a later network update.
            if (!IsListening || shuttingDown) return;
            shuttingDown = true;
            SpawnManager.DespawnAll();
            bool wasServer = IsServer, wasClient = IsClient;
            IsServer = IsClient = IsListening = false;
            clientList.Clear(); clientIds.Clear();
            nextClientId = 1;
            SceneManager = null;
            CustomMessagingManager = null;
            SpawnManager = null;
            shuttingDown = false;
            if (wasClient) Engine.Call(() => OnClientStopped?.Invoke(wasServer));
            if (wasServer) Engine.Call(() => OnServerStopped?.Invoke(wasClient));
        }

        public class ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        /// <summary>
        /// Has no Pending or Reason fields, unlike NGO's response.
        /// </summary>
        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
        }
    }

    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
        public NetworkTransport NetworkTransport;
        public bool ConnectionApproval;
        public byte[] ConnectionData = new byte[0];
    }

    public class NetworkClient
    {
        public ulong ClientId;
    }

    /// <summary>
    /// Carries only Time, in seconds since the session started. NGO's NetworkTime also has ticks, a
    /// tick rate and fixed-time values.
    /// </summary>
    public struct NetworkTime
    {
        public NetworkTime(double time) { Time = time; }
        public double Time { get; }
    }
}
