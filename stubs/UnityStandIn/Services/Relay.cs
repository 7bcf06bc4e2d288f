// Plain stand-in for the Unity Relay package (com.unity.services.relay), not the real one.
// No relay server exists: allocations point at this machine (loopback, or KINECTRIS_RELAY_HOST) on a free port,
// and join codes are kept in the shared store file (see LocalStore) so another copy of the game can use them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Unity.Services.Core;
using Unity.Services.Relay.Models;

namespace Unity.Services.Relay.Models
{
    /// <summary>
    /// Address of the relay server an allocation uses.
    /// </summary>
    public class RelayServer
    {
        /// <summary>
        /// Makes a server address.
        /// </summary>
        public RelayServer(string ipV4, int port)
        {
            IpV4 = ipV4;
            Port = port;
        }

        /// <summary>
        /// The server's IPv4 address as text.
        /// </summary>
        public string IpV4 { get; set; }

        /// <summary>
        /// The server's port.
        /// </summary>
        public int Port { get; set; }
    }

    /// <summary>
    /// A host's place on a relay server.
    /// </summary>
    public class Allocation
    {
        /// <summary>
        /// The allocation's id.
        /// </summary>
        public Guid AllocationId { get; set; }

        /// <summary>
        /// The allocation id as 16 bytes.
        /// </summary>
        public byte[] AllocationIdBytes { get; set; }

        /// <summary>
        /// The 64-byte key that signs this allocation's messages.
        /// </summary>
        public byte[] Key { get; set; }

        /// <summary>
        /// This allocation's 16 bytes of connection data.
        /// </summary>
        public byte[] ConnectionData { get; set; }

        /// <summary>
        /// The relay server to talk to.
        /// </summary>
        public RelayServer RelayServer { get; set; }
    }

    /// <summary>
    /// A joining client's place on the host's relay server.
    /// </summary>
    public class JoinAllocation : Allocation
    {
        /// <summary>
        /// The host allocation's connection data.
        /// </summary>
        public byte[] HostConnectionData { get; set; }
    }
}

namespace Unity.Services.Relay
{
    /// <summary>
    /// Makes relay allocations and join codes.
    /// </summary>
    public class RelayService
    {
        // Join codes use capitals and digits.
        private const string CodeCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        // Join codes kept in the store file at most; older ones are dropped.
        private const int MaximumStoredJoinCodes = 256;

        // This process's allocations and the join codes already given for them.
        private readonly Dictionary<Guid, Allocation> allocations = new Dictionary<Guid, Allocation>();
        private readonly Dictionary<Guid, string> joinCodes = new Dictionary<Guid, string>();

        /// <summary>
        /// The one service of this process.
        /// </summary>
        public static RelayService Instance { get; } = new RelayService();

        /// <summary>
        /// Makes a host allocation on this machine's relay address and a free port.
        /// </summary>
        public Task<Allocation> CreateAllocationAsync(int maxConnections)
        {
            var allocation = new Allocation();
            Fill(allocation, new RelayServer(RelayHost(), FreePort()));

            lock (allocations)
            {
                allocations[allocation.AllocationId] = allocation;
            }

            return Task.FromResult(allocation);
        }

        /// <summary>
        /// A 6-character join code for the allocation, the same one each time it is asked for.
        /// </summary>
        public Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            Allocation allocation;

            lock (allocations)
            {
                if (joinCodes.TryGetValue(allocationId, out string known))
                {
                    return Task.FromResult(known);
                }

                allocations.TryGetValue(allocationId, out allocation);
            }

            string code = LocalStore.Use(true, store =>
            {
                string fresh;

                do
                {
                    fresh = RandomNumberGenerator.GetString(CodeCharacters, 6);
                }
                while (store.JoinCodes.Any(entry => entry?.Code == fresh));

                if (allocation != null)
                {
                    store.JoinCodes.Add(new StoredJoinCode
                    {
                        Code = fresh,
                        HostAllocationId = allocation.AllocationId,
                        IpV4 = allocation.RelayServer.IpV4,
                        Port = allocation.RelayServer.Port,
                        HostConnectionData = allocation.ConnectionData
                    });

                    if (store.JoinCodes.Count > MaximumStoredJoinCodes)
                    {
                        store.JoinCodes.RemoveRange(0, store.JoinCodes.Count - MaximumStoredJoinCodes);
                    }
                }

                return fresh;
            });

            lock (allocations)
            {
                joinCodes[allocationId] = code;
            }

            return Task.FromResult(code);
        }

        /// <summary>
        /// Joins the allocation behind the code (any case); an unknown code gives an allocation with port 0 and no host data.
        /// </summary>
        public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            string wanted = (joinCode ?? "").Trim().ToUpperInvariant();
            StoredJoinCode host = LocalStore.Use(false, store => store.JoinCodes.LastOrDefault(entry => entry?.Code == wanted));
            var allocation = new JoinAllocation
            {
                HostConnectionData = host?.HostConnectionData ?? Array.Empty<byte>()
            };
            Fill(allocation, host == null ? new RelayServer(RelayHost(), 0) : new RelayServer(host.IpV4, host.Port));
            return Task.FromResult(allocation);
        }

        // Gives the allocation a new id, key and connection data on the given server.
        private static void Fill(Allocation allocation, RelayServer server)
        {
            allocation.AllocationId = Guid.NewGuid();
            allocation.AllocationIdBytes = allocation.AllocationId.ToByteArray();
            allocation.Key = RandomNumberGenerator.GetBytes(64);
            allocation.ConnectionData = RandomNumberGenerator.GetBytes(16);
            allocation.RelayServer = server;
        }

        // KINECTRIS_RELAY_HOST when set, else the loopback address.
        private static string RelayHost()
        {
            string configured = Environment.GetEnvironmentVariable("KINECTRIS_RELAY_HOST");
            return string.IsNullOrWhiteSpace(configured) ? IPAddress.Loopback.ToString() : configured.Trim();
        }

        // A port that is free for both UDP and TCP right now.
        private static int FreePort()
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                var tcp = new TcpListener(IPAddress.Any, 0);
                tcp.Start();
                int port = ((IPEndPoint)tcp.LocalEndpoint).Port;

                try
                {
                    using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port)))
                    {
                        return port;
                    }
                }
                catch (SocketException)
                {
                    // Taken for UDP; try another.
                }
                finally
                {
                    tcp.Stop();
                }
            }

            var fallback = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            int udpPort = ((IPEndPoint)fallback.Client.LocalEndPoint).Port;
            fallback.Dispose();
            return udpPort;
        }
    }
}
