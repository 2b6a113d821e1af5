// Stand-in for Unity Gaming Services Relay: allocations and join codes made deterministically in the process; calls complete at once.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Relay.Models;
using UnityEngine.StandIn;

namespace Unity.Services.Relay.Models
{
    public class RelayServer
    {
        public string IpV4 { get; internal set; }
        public int Port { get; internal set; }
    }

    public class Allocation
    {
        public Guid AllocationId { get; internal set; }
        public byte[] AllocationIdBytes { get; internal set; }
        public byte[] Key { get; internal set; }
        public byte[] ConnectionData { get; internal set; }
        public RelayServer RelayServer { get; internal set; }
    }

    public class JoinAllocation : Allocation
    {
        public byte[] HostConnectionData { get; internal set; }
    }
}

namespace Unity.Services.Relay
{
    public class RelayServiceException : Exception { public RelayServiceException(string message) : base(message) { } }

    /// <summary>Each host allocation gets its own relay endpoint 127.0.0.1:(40000+n), which its joiners share.</summary>
    public sealed class RelayService
    {
        public static RelayService Instance { get; } = new RelayService();
        private static readonly List<(Allocation host, string code)> hosts = new List<(Allocation, string)>();
        private static int count;
        static RelayService() { Engine.Resetting += () => { hosts.Clear(); count = 0; }; }

        private static Task<T> Fail<T>(string message) => Task.FromException<T>(new RelayServiceException(message));
        private static byte[] Bytes(int n, byte tag) { var b = new byte[16]; BitConverter.GetBytes(n).CopyTo(b, 0); b[15] = tag; return b; }
        /// <summary>
        /// Ids, keys and connection data come from a running counter, so they are the same after
        /// every reset rather than random as the service makes them.
        /// </summary>
        private static T Make<T>(RelayServer server) where T : Allocation, new()
        {
            int n = ++count;
            var id = new Guid(Bytes(n, 1));
            return new T { AllocationId = id, AllocationIdBytes = id.ToByteArray(), Key = Bytes(n, 2), ConnectionData = Bytes(n, 3), RelayServer = server };
        }

        public Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null)
        {
            if (!AuthenticationService.Instance.IsSignedIn) return Fail<Allocation>("Not signed in.");
            // The port is 40000 plus one more than the number of host allocations so far, so the
            // first host gets 40001. maxConnections and region are ignored here.
            var a = Make<Allocation>(new RelayServer { IpV4 = "127.0.0.1", Port = 40000 + hosts.Count + 1 });
            hosts.Add((a, null));
            return Task.FromResult(a);
        }

        public Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            int i = hosts.FindIndex(h => h.host.AllocationId == allocationId);
            if (i < 0) return Fail<string>("Allocation not found.");
            if (hosts[i].code == null) hosts[i] = (hosts[i].host, Lobbies.JoinCodes.Make(i + 1, 0));
            return Task.FromResult(hosts[i].code);
        }

        public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            if (!AuthenticationService.Instance.IsSignedIn) return Fail<JoinAllocation>("Not signed in.");
            var h = hosts.Find(x => x.code != null && string.Equals(x.code, joinCode, StringComparison.OrdinalIgnoreCase));
            if (h.host == null) return Fail<JoinAllocation>("Join code not found.");
            var j = Make<JoinAllocation>(h.host.RelayServer);
            j.HostConnectionData = h.host.ConnectionData;
            return Task.FromResult(j);
        }
    }
}
