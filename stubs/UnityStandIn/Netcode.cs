// Plain stand-in for Unity Netcode for GameObjects and its Unity Transport: not the real package. Nothing goes over a
// network: RPCs are plain local calls, NetworkVariables raise OnValueChanged locally, and the manager keeps its state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    /// <summary>Marks a method that the server runs on the clients (a plain local call here).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute { }

    /// <summary>Marks a method that a client runs on the server (a plain local call here).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    /// <summary>Who may read a NetworkVariable.</summary>
    public enum NetworkVariableReadPermission { Everyone, Owner }

    /// <summary>Who may write a NetworkVariable.</summary>
    public enum NetworkVariableWritePermission { Server, Owner }

    /// <summary>A synchronised value: raises OnValueChanged(previous, current) when it changes.</summary>
    public class NetworkVariable<T>
    {
        /// <summary>The change callback.</summary>
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        private T value;

        public OnValueChangedDelegate OnValueChanged;

        // A variable with a first value.
        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            this.value = value;
        }

        /// <summary>The value.</summary>
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    /// <summary>A script on a networked object.</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>The network manager (NetworkManager.Singleton).</summary>
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        // Called when the object is spawned.
        public virtual void OnNetworkSpawn() { }

        // Called when the object is destroyed.
        public virtual void OnDestroy() { }
    }

    /// <summary>Makes an object networked: Spawn calls OnNetworkSpawn, Despawn destroys it.</summary>
    public class NetworkObject : MonoBehaviour
    {
        /// <summary>Whether it is spawned.</summary>
        public bool IsSpawned { get; private set; }

        // Spawns the object, owned by the local client.
        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned)
            {
                return;
            }
            IsSpawned = true;
            NetworkManager.Singleton?.LocalClient?.OwnedObjects.Add(this);
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                behaviour.OnNetworkSpawn();
            }
        }

        // Despawns the object, destroying it.
        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            NetworkManager.Singleton?.LocalClient?.OwnedObjects.Remove(this);
            if (destroy)
            {
                Destroy(gameObject);
            }
        }
    }

    /// <summary>A connected client.</summary>
    public class NetworkClient
    {
        public ulong ClientId;
        public List<NetworkObject> OwnedObjects = new List<NetworkObject>();
    }

    /// <summary>The result of asking for a scene event.</summary>
    public enum SceneEventProgressStatus { None, Started, SceneNotLoaded, ServerOnlyAction, InternalNetcodeError }

    /// <summary>Loads scenes for every client (here: through the scene manager) and raises its events.</summary>
    public class NetworkSceneManager
    {
        public delegate void OnLoadDelegateHandler(ulong clientId, string sceneName, LoadSceneMode loadSceneMode, AsyncOperation asyncOperation);
        public delegate void OnEventCompletedDelegateHandler(string sceneName, LoadSceneMode loadSceneMode, List<ulong> clientsCompleted, List<ulong> clientsTimedOut);

        /// <summary>Raised when a client starts loading a scene.</summary>
        public event OnLoadDelegateHandler OnLoad;

        /// <summary>Raised when every client has loaded a scene.</summary>
        public event OnEventCompletedDelegateHandler OnLoadEventCompleted;

        // Loads a scene and raises OnLoad, then OnLoadEventCompleted once it is loaded.
        public SceneEventProgressStatus LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName, loadSceneMode);
            ulong clientId = NetworkManager.Singleton ? NetworkManager.Singleton.LocalClientId : 0;
            OnLoad?.Invoke(clientId, sceneName, loadSceneMode, operation);
            operation.GetAwaiter().OnCompleted(() => OnLoadEventCompleted?.Invoke(sceneName, loadSceneMode, new List<ulong> { clientId }, new List<ulong>()));
            return SceneEventProgressStatus.Started;
        }

        // Unloads a scene.
        public SceneEventProgressStatus UnloadScene(Scene scene)
        {
            SceneManager.UnloadSceneAsync(scene);
            return SceneEventProgressStatus.Started;
        }
    }

    /// <summary>The network manager: StartHost, StartClient and Shutdown set its state; nothing is sent.</summary>
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>The manager.</summary>
        public static NetworkManager Singleton { get; private set; }

        public bool IsHost { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong ServerClientId => 0;
        public ulong LocalClientId { get; private set; }
        public List<NetworkClient> ConnectedClientsList { get; } = new List<NetworkClient>();
        public NetworkSceneManager SceneManager { get; } = new NetworkSceneManager();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        // The local client, once started.
        internal NetworkClient LocalClient => ConnectedClientsList.FirstOrDefault(c => c.ClientId == LocalClientId);

        // Becomes the singleton and outlives scene loads.
        private void Awake()
        {
            if (Singleton && Singleton != this)
            {
                Destroy(gameObject);
                return;
            }
            Singleton = this;
            DontDestroyOnLoad(gameObject);
        }

        // Starts as host (server and client 0): the scene's network objects spawn, owned by it.
        public bool StartHost()
        {
            IsHost = IsServer = IsClient = IsListening = true;
            return Start(0);
        }

        // Starts as a client.
        public bool StartClient()
        {
            IsClient = IsListening = true;
            return Start(1);
        }

        // Connects the local client and spawns the loaded network objects.
        private bool Start(ulong clientId)
        {
            LocalClientId = clientId;
            ConnectedClientsList.Clear();
            ConnectedClientsList.Add(new NetworkClient { ClientId = clientId });
            foreach (NetworkObject networkObject in FindObjectsByType<NetworkObject>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
            {
                networkObject.Spawn();
            }
            OnClientConnectedCallback?.Invoke(clientId);
            return true;
        }

        // Disconnects a client.
        public void DisconnectClient(ulong clientId)
        {
            ConnectedClientsList.RemoveAll(c => c.ClientId == clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        // Stops the host or client.
        public void Shutdown()
        {
            IsHost = IsServer = IsClient = IsListening = false;
            ConnectedClientsList.Clear();
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>The Unity Transport: keeps its relay data.</summary>
    public class UnityTransport : MonoBehaviour
    {
        /// <summary>The relay address, port and whether it serves a host.</summary>
        public (string address, ushort port, bool host) RelayData { get; private set; }

        // Keeps the host's relay data.
        public void SetHostRelayData(string ipAddress, ushort port, byte[] allocationIdBytes, byte[] key, byte[] connectionData, bool isSecure = false) => RelayData = (ipAddress, port, true);

        // Keeps the client's relay data.
        public void SetClientRelayData(string ipAddress, ushort port, byte[] allocationIdBytes, byte[] key, byte[] connectionData, byte[] hostConnectionData, bool isSecure = false) => RelayData = (ipAddress, port, false);
    }
}
