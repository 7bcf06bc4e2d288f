// Plain stand-in for the Unity Transport package (com.unity.transport), not the real one.
// Nothing is sent: drivers and connections only keep their state and report success.
using System;
using System.Net;
using Unity.Jobs;
using Unity.Networking.Transport.Relay;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// Settings a driver is created with.
    /// </summary>
    public class NetworkSettings
    {
        /// <summary>
        /// Relay parameters set by WithRelayParameters, or null.
        /// </summary>
        public RelayServerData? RelayParameters { get; set; }
    }

    /// <summary>
    /// An address and port.
    /// </summary>
    public struct NetworkEndPoint
    {
        /// <summary>
        /// Makes an end point.
        /// </summary>
        public NetworkEndPoint(string address, ushort port)
        {
            Address = address;
            Port = port;
        }

        /// <summary>
        /// Any IPv4 address, any port.
        /// </summary>
        public static NetworkEndPoint AnyIpv4 => new NetworkEndPoint(IPAddress.Any.ToString(), 0);

        /// <summary>
        /// The address as text.
        /// </summary>
        public string Address { get; }

        /// <summary>
        /// The port.
        /// </summary>
        public ushort Port { get; }
    }

    /// <summary>
    /// A driver's link to a remote end; copies share one state, as with Unity's.
    /// </summary>
    public struct NetworkConnection
    {
        // Shared by all copies; null for default(NetworkConnection).
        private readonly ConnectionState state;

        // Wraps a new connection's state.
        internal NetworkConnection(ConnectionState state)
        {
            this.state = state;
        }

        /// <summary>
        /// True when the connection was made by a driver (until it is replaced by default).
        /// </summary>
        public bool IsCreated => state != null;

        // True once the connection has been disconnected.
        internal bool IsDisconnected => state == null || state.Disconnected;

        /// <summary>
        /// Disconnects through the driver; returns 0, or -1 for a connection that was never made.
        /// </summary>
        public int Disconnect(NetworkDriver driver)
        {
            return driver.Disconnect(this);
        }

        // Marks the shared state disconnected.
        internal int Close()
        {
            if (state == null)
            {
                return -1;
            }

            state.Disconnected = true;
            return 0;
        }
    }

    /// <summary>
    /// Sends and receives for a client or host; copies share one state, as with Unity's.
    /// </summary>
    public struct NetworkDriver : IDisposable
    {
        // Shared by all copies; null for default(NetworkDriver).
        private readonly DriverState state;

        // Wraps a new driver's state.
        private NetworkDriver(DriverState state)
        {
            this.state = state;
        }

        /// <summary>
        /// Makes a driver with these settings.
        /// </summary>
        public static NetworkDriver Create(NetworkSettings settings)
        {
            return new NetworkDriver(new DriverState { Settings = settings ?? new NetworkSettings() });
        }

        /// <summary>
        /// True from Create until Dispose.
        /// </summary>
        public bool IsCreated => state != null && !state.Disposed;

        /// <summary>
        /// True once Bind has succeeded.
        /// </summary>
        public bool Bound => IsCreated && state.Bound;

        // True once Listen has succeeded.
        internal bool Listening => IsCreated && state.Listening;

        // The settings the driver was created with, or null.
        internal NetworkSettings Settings => state?.Settings;

        /// <summary>
        /// Binds the driver; returns 0, or -1 when the driver is not created.
        /// </summary>
        public int Bind(NetworkEndPoint endpoint)
        {
            if (!IsCreated)
            {
                return -1;
            }

            state.Endpoint = endpoint;
            state.Bound = true;
            return 0;
        }

        /// <summary>
        /// Starts accepting connections; returns 0, or -1 when the driver is not created.
        /// </summary>
        public int Listen()
        {
            if (!IsCreated)
            {
                return -1;
            }

            state.Listening = true;
            return 0;
        }

        /// <summary>
        /// Connects to the relay server in the settings; a default connection when the driver is not created.
        /// </summary>
        public NetworkConnection Connect()
        {
            return IsCreated ? new NetworkConnection(new ConnectionState()) : default;
        }

        /// <summary>
        /// Disconnects the connection; returns 0, or -1 when it was never made.
        /// </summary>
        public int Disconnect(NetworkConnection connection)
        {
            return connection.Close();
        }

        /// <summary>
        /// Schedules the driver's update; it is already done.
        /// </summary>
        public JobHandle ScheduleUpdate()
        {
            return default;
        }

        /// <summary>
        /// Releases the driver; safe on default and when called twice.
        /// </summary>
        public void Dispose()
        {
            if (state != null)
            {
                state.Disposed = true;
                state.Bound = false;
                state.Listening = false;
            }
        }
    }

    /// <summary>
    /// State shared by the copies of one driver.
    /// </summary>
    internal class DriverState
    {
        // The settings given to Create.
        public NetworkSettings Settings;

        // The end point given to Bind.
        public NetworkEndPoint Endpoint;

        // True once Bind has succeeded.
        public bool Bound;

        // True once Listen has succeeded.
        public bool Listening;

        // True once Dispose has run.
        public bool Disposed;
    }

    /// <summary>
    /// State shared by the copies of one connection.
    /// </summary>
    internal class ConnectionState
    {
        // True once the connection has been disconnected.
        public bool Disconnected;
    }
}
