// Plain stand-in for the relay part of the Unity Transport package (com.unity.transport), not the real one.
using Unity.Services.Relay.Models;

namespace Unity.Networking.Transport.Relay
{
    /// <summary>
    /// What a driver needs to talk through a relay allocation.
    /// </summary>
    public struct RelayServerData
    {
        /// <summary>
        /// Keeps a host allocation's data.
        /// </summary>
        public RelayServerData(Allocation allocation, string connectionType)
        {
            Endpoint = new NetworkEndPoint(allocation?.RelayServer?.IpV4, (ushort)(allocation?.RelayServer?.Port ?? 0));
            AllocationId = allocation?.AllocationIdBytes;
            Key = allocation?.Key;
            ConnectionData = allocation?.ConnectionData;
            HostConnectionData = allocation?.ConnectionData;
            ConnectionType = connectionType;
        }

        /// <summary>
        /// Keeps a joining client's allocation data.
        /// </summary>
        public RelayServerData(JoinAllocation allocation, string connectionType)
            : this((Allocation)allocation, connectionType)
        {
            HostConnectionData = allocation?.HostConnectionData;
        }

        /// <summary>
        /// The relay server's address and port.
        /// </summary>
        public NetworkEndPoint Endpoint { get; }

        /// <summary>
        /// The allocation id bytes.
        /// </summary>
        public byte[] AllocationId { get; }

        /// <summary>
        /// The allocation's key.
        /// </summary>
        public byte[] Key { get; }

        /// <summary>
        /// This side's connection data.
        /// </summary>
        public byte[] ConnectionData { get; }

        /// <summary>
        /// The host's connection data (the host's own for a host).
        /// </summary>
        public byte[] HostConnectionData { get; }

        /// <summary>
        /// "udp", "dtls", "ws" or "wss".
        /// </summary>
        public string ConnectionType { get; }
    }

    /// <summary>
    /// Adds relay parameters to network settings.
    /// </summary>
    public static class RelayParameterExtensions
    {
        /// <summary>
        /// Stores the relay data in the settings and returns them.
        /// </summary>
        public static NetworkSettings WithRelayParameters(this NetworkSettings settings, ref RelayServerData serverData)
        {
            settings.RelayParameters = serverData;
            return settings;
        }
    }
}
