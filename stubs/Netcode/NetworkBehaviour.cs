// Stand-in for Unity's Netcode for GameObjects: NetworkBehaviour and the RPC attributes and parameters.
// RPC methods are plain methods here: calling one runs its body at once, as on a host.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject networkObject;
        public NetworkObject NetworkObject => networkObject != null ? networkObject : (networkObject = GetComponentInParent<NetworkObject>(true));
        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => IsSpawned && NetworkObject.IsOwner;
        public bool IsLocalPlayer => IsSpawned && NetworkObject.IsLocalPlayer;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        /// <summary>
        /// Every behaviour shares this one instance, where NGO takes the RpcTarget from the
        /// behaviour's NetworkManager.
        /// </summary>
        private static readonly RpcTarget rpcTarget = new RpcTarget();
        public RpcTarget RpcTarget => rpcTarget;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public enum SendTo { Owner, Server, NotServer, Everyone, ClientsAndHost, SpecifiedInParams }
    public enum RpcInvokePermission { Everyone, Owner }
    public enum RpcTargetUse { Temp }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute() { }
        public RpcAttribute(SendTo target) { Target = target; }
        public SendTo Target;
        public bool RequireOwnership;
        public RpcInvokePermission InvokePermission;
    }
    public class ServerRpcAttribute : RpcAttribute { public ServerRpcAttribute() { RequireOwnership = true; } }
    public class ClientRpcAttribute : RpcAttribute { }

    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public struct ClientRpcSendParams { public System.Collections.Generic.IReadOnlyList<ulong> TargetClientIds; }
    public struct ClientRpcParams { public ClientRpcSendParams Send; }

    public struct RpcReceiveParams { public ulong SenderClientId; }
    public struct RpcSendParams
    {
        public BaseRpcTarget Target;
        public static implicit operator RpcSendParams(BaseRpcTarget target) => new RpcSendParams { Target = target };
    }
    public struct RpcParams
    {
        public RpcSendParams Send;
        public RpcReceiveParams Receive;
        public static implicit operator RpcParams(BaseRpcTarget target) => new RpcParams { Send = target };
    }

    public class BaseRpcTarget
    {
        internal readonly ulong[] ClientIds;
        internal BaseRpcTarget(ulong[] clientIds) { ClientIds = clientIds; }
    }

    public class RpcTarget
    {
        /// <summary>
        /// The use argument is ignored and each call builds a new target, whereas NGO with
        /// RpcTargetUse.Temp hands back a reused temporary target.
        /// </summary>
        public BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new BaseRpcTarget(new[] { clientId });
    }
}
