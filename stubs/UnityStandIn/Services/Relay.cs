// Plain stand-in for the Unity Relay package (com.unity.services.relay), not the real one.
// No relay server exists: allocations point at this machine (loopback, or KINECTRIS_RELAY_HOST); nothing is sent.
using System;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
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

        /// <summary>
        /// The one service of this process.
        /// </summary>
        public static RelayService Instance { get; } = new RelayService();

        /// <summary>
        /// Makes a host allocation on this machine's relay address.
        /// </summary>
        public Task<Allocation> CreateAllocationAsync(int maxConnections)
        {
            return Task.FromResult(Fill(new Allocation()));
        }

        /// <summary>
        /// A random 6-character join code for the allocation.
        /// </summary>
        public Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            return Task.FromResult(RandomNumberGenerator.GetString(CodeCharacters, 6));
        }

        /// <summary>
        /// Joins the allocation behind a code: a place on this machine's relay address.
        /// </summary>
        public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            JoinAllocation allocation = Fill(new JoinAllocation());
            allocation.HostConnectionData = RandomNumberGenerator.GetBytes(16);
            return Task.FromResult(allocation);
        }

        // Gives the allocation a new id, key and connection data on the relay address (KINECTRIS_RELAY_HOST, else loopback).
        private static T Fill<T>(T allocation) where T : Allocation
        {
            string host = Environment.GetEnvironmentVariable("KINECTRIS_RELAY_HOST");
            allocation.AllocationId = Guid.NewGuid();
            allocation.AllocationIdBytes = allocation.AllocationId.ToByteArray();
            allocation.Key = RandomNumberGenerator.GetBytes(64);
            allocation.ConnectionData = RandomNumberGenerator.GetBytes(16);
            allocation.RelayServer = new RelayServer(string.IsNullOrWhiteSpace(host) ? IPAddress.Loopback.ToString() : host.Trim(), 7777);
            return allocation;
        }
    }
}
