using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Core;
using Unity.Services.Authentication;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using Debug = UnityEngine.Debug;

/// <summary>
/// Manages starting, joining and ending online and local matches.
/// </summary>
public class MatchmakingSystem : NetworkBehaviour
{
    public delegate void DisconnectEvent(ulong clientsNetworkID);

    public static MatchmakingSystem Singleton { get; private set; } = null;
    public static bool IsOnline { get; private set; } = false;
    public static bool IsHostClient { get; private set; } = false;
    public static bool IsJoiningClient { get; private set; } = false;
    public static int MinimumGamePlayers { get => minimumGamePlayers; private set { } }
    public static int MaximumGamePlayers { get => maximumGamePlayers; private set { } }
    public string PlayerId { get; private set; } = "";
    public int PlayerIndex { get; private set; } = 0;
    public ulong PlayerNetworkId { get; private set; } = DefaultPlayerNetworkId;
    public static float GameVersion { get => gameVersion; private set { } }
    /// <summary>
    /// Sentinel meaning no network ID has been assigned; ShareNetworkIdNonHostClientRpc ignores it,
    /// and Disconnect restores it.
    /// </summary>
    public static ulong DefaultPlayerNetworkId { get; private set; } = 100000;
    public bool IsLoading { get; private set; } = false;
    public bool IsLoadingInBackground { get; private set; } = false;
    public bool IsUnloadingAScene { get; private set; } = false;
    public DisconnectEvent DisconnectClient { get; set; } = null;
    public int ConnectedClients { get; private set; } = 0;
    /// <summary>
    /// Number of lobby players needed before the host can start the match. This can be less than the maximum lobby players.
    /// </summary>
    public int MinimumConnectedPlayers { get; private set; } = minimumGamePlayers - 1 < 0 ? 0 : minimumGamePlayers - 1;

    private string relayJoinCodeKey = "Unity Relay Join Code";
    private const int gameVersion = 3370;
    private const string gameVersionKey = "Game Version";
    // Shown when the player tries to join a lobby that is running a later version of the game.
    private const string newerGameVersionDetectedOnJoinText = "Lobbies were found that are running on a newer version of the game. Please update the game at: game-updates.example/4-in-a-row.";
    private static int minimumGamePlayers = 2;
    private static int maximumGamePlayers = 2;
    private UnityTransport transport = null;
    /// <summary>
    /// Host's relay server connection. Information required when disconnecting a host.
    /// </summary>
    private NetworkConnection hostClientConnection = default;
    private NetworkDriver hostClientDriver = default;
    /// <summary>
    /// Joining client's relay connection. Information required when disconnecting a client.
    /// </summary>
    private NetworkConnection joiningClientConnection = default;
    private NetworkDriver joiningClientDriver = default;
    private bool authenticationInProgress = false;
    private GameLobby gameLobby = null;
    [SerializeField] 
    [Tooltip("The maximum number of players allowed within a single lobby.")]
    [Range(1, 2)] 
    private int maximumLobbyPlayers = 2;
    /// <summary>
    /// True when the client is still disconnecting from the relay server.
    /// </summary>
    private bool isDisconnecting = false;
    /// <summary>
    /// The method used for disconnecting a lobby's host or client/s when one of them disconnects.
    /// </summary>
    private UnityEvent disconnectEvent = new UnityEvent();
    private bool eventCallbacksRegistered = false;
    [SerializeField] 
    [Tooltip("The scene for the game's main menu.")]
    private string mainMenuScene = "";
    [SerializeField] 
    [Tooltip("The scene in which the players will play the game.")]
    private string gameplayScene = "";
    /// <summary>
    /// Stores the origin and destination scenes. 
    /// </summary>
    private List<KeyValuePair<Scene, string>> scenesToUnload = new();
    private LobbyMenu lobbyMenu = null;
    private ErrorMessage errorMessage = null;
    private LoadingScreen loadingScreen = null;
    // Used to check whether the current match is online.
    private GameManager gameManager = null;

    private void Awake()
    {
        // Keeps a single instance across scene loads; the duplicate returns before it registers
        // callbacks or replaces the singleton.
        if (Singleton && Singleton != this) 
        {
            Destroy(gameObject);
            return;
        }
        
        Singleton = this;
        FindComponents();
        DisconnectClient = Disconnect;

        // Awake is also re-run from SceneLoadEventCompleted, so this flag stops sceneLoaded being
        // subscribed again on every load.
        if (eventCallbacksRegistered == false) 
        {
            SceneManager.sceneLoaded += SceneLoadEventCompleted;
            gameLobby?.SubscribeToClientDisconnected(Disconnect);
            eventCallbacksRegistered = true;
        }
        
        lobbyMenu?.DisplayConnectedLobby();
        DontDestroyOnLoad(gameObject);
    }
    
    private void Start() { }
    
    public override void OnDestroy()
    {
        base.OnDestroy();

        // A duplicate destroyed in Awake leaves the singleton's network session alone.
        if (Singleton != this)
        {
            return;
        }

        // Disconnect runs before the drivers are disposed and the NetworkManager is shut down,
        // because it still uses the drivers and connections.
        DisconnectClient?.Invoke(PlayerNetworkId);
        StopAllCoroutines();
        DisposeNetworkDriverData();
        NetworkShutdown();
    }

    private void LateUpdate()
    {
        UpdateClient();
    }

    public void SubscribeToDisconnect(UnityAction callback)
    {
        disconnectEvent.AddListener(callback);
    }

    /// <summary>
    /// Set components here on Awake().
    /// </summary>
    private void FindComponents()
    {
        if (!transport) 
        {
            transport = FindAnyObjectByType<UnityTransport>();
        }
        
        if (!gameLobby) 
        {
            gameLobby = GameLobby.Singleton ?? FindAnyObjectByType<GameLobby>();
        }
        
        if (!lobbyMenu)
        {
            lobbyMenu = FindAnyObjectByType<LobbyMenu>(FindObjectsInactive.Include);
        }
        
        if (!errorMessage)
        {
            errorMessage = ErrorMessage.Singleton ?? FindAnyObjectByType<ErrorMessage>();
        }
        
        if (!loadingScreen)
        {
            loadingScreen = LoadingScreen.Singleton ?? FindAnyObjectByType<LoadingScreen>();
        }

        if (!gameManager)
        {
            gameManager = FindAnyObjectByType<GameManager>();
        }
    }

    /// <summary>
    /// Registers the network callbacks and sets the host client's network ID.
    /// </summary>
    private void InitialiseNetworkVariables()
    {
        if (!NetworkManager)
        {
            return;
        }
        
        // Remove the callbacks of an earlier host or join before registering them again.
        NetworkManager.OnClientConnectedCallback -= AnotherClientConnected;
        NetworkManager.OnClientConnectedCallback += AnotherClientConnected;
        NetworkManager.OnClientDisconnectCallback -= AnotherClientDisconnected;
        NetworkManager.OnClientDisconnectCallback += AnotherClientDisconnected;
        NetworkManager.SceneManager.OnLoadEventCompleted -= SceneLoadEventCompleted;
        NetworkManager.SceneManager.OnLoadEventCompleted += SceneLoadEventCompleted;
        // Always removed, but re-added only for a joining client; the host tracks its own loads in
        // LoadScene.
        NetworkManager.SceneManager.OnLoad -= SceneLoadEventStarted;
        
        if (IsJoiningClient) 
        {
            NetworkManager.SceneManager.OnLoad += SceneLoadEventStarted;
        }
        
        // Set the host client's network ID.
        if (IsHostClient) 
        {
            // The host is identified as the client that owns this object's NetworkObject.
            foreach (NetworkClient networkClient in NetworkManager.ConnectedClientsList) 
            {
                // Check if this client object was set as the host client's.
                if (networkClient.OwnedObjects.Contains(GetComponent<NetworkObject>()))
                {
                    PlayerNetworkId = networkClient.ClientId;
                }
            }
        }
    }

    /// <summary>
    /// Called when another client connects to a relay server using the same join code.
    /// </summary>
    private void AnotherClientConnected(ulong connectedClientsNetworkId)
    {
        // Ignores this player's own connection, so ConnectedClients counts only the other players.
        if (!IsOnline || connectedClientsNetworkId == PlayerNetworkId)
        {
            return;
        }
        
        ++ConnectedClients;
        
        if (!IsHostClient)
        {
            return;
        }
        
        foreach (NetworkClient nonHostNetworkClient in NetworkManager.ConnectedClientsList)
        {
            // Check if this client object was not set as the host client's.
            if (!nonHostNetworkClient.OwnedObjects.Contains(GetComponent<NetworkObject>()))
            {
                // The RPC reaches every client; with at most two lobby players there is only one
                // non-host ID to share.
                ShareNetworkIdNonHostClientRpc(nonHostNetworkClient.ClientId);
            }
        }
    }

    /// <summary>
    /// Called when a client disconnects from a relay server.
    /// </summary>
    private void AnotherClientDisconnected(ulong disconnectedClientsNetworkId)
    {
        // Resets and stops here so that the count never goes below zero.
        if (!IsOnline || ConnectedClients <= 0)
        {
            ConnectedClients = 0;
            return;
        }
        
        --ConnectedClients;

        // The last other player leaving ends this player's online session too.
        if (ConnectedClients == 0)
        {
            DisconnectClient?.Invoke(PlayerNetworkId);
        }
    }

    /// <summary>
    /// Disconnect the host from their relay server if they have one or the joining client from the host's relay server. Then shutdown the network manager.
    /// </summary>
    private void Disconnect(ulong clientNetworkID)
    {
        // Stop it trying to disconnect twice.
        if (!IsOnline || isDisconnecting == true)
        {
            return;
        }
        
        // Disconnect can be reached again from the RPC and the disconnect callbacks while it is
        // running; this flag makes those calls return.
        isDisconnecting = true;
        
        if (IsHostClient) 
        {
            // Despawning happens while this player is still the online host, because
            // DespawnRuntimeNetworkObjects requires both flags.
            DespawnRuntimeNetworkObjects();
            // Call the same method on all clients except the host client.
            DisconnectNonHostClientRpc();
            hostClientDriver.Disconnect(hostClientConnection);
            // Update the connection state after it's disconnected.
            hostClientConnection.Disconnect(hostClientDriver);
            hostClientConnection = default;
        }
        else if (IsJoiningClient) 
        {
            joiningClientDriver.Disconnect(joiningClientConnection);
            // Update the connection state after it's disconnected.
            joiningClientConnection.Disconnect(joiningClientDriver);
            joiningClientConnection = default;
        }
        
        StopAllCoroutines();
        // IsOnline is cleared before the listeners run, but the role flags are cleared after, so
        // listeners can still tell whether this was the host.
        IsOnline = false;
        disconnectEvent?.Invoke();
        IsHostClient = false;
        IsJoiningClient = false;
        PlayerIndex = 0;
        PlayerNetworkId = DefaultPlayerNetworkId;
        isDisconnecting = false;
    }

    /// <summary>
    /// Disconnect all clients except the host client when called by the server.
    /// </summary>
    [ClientRpc]
    private void DisconnectNonHostClientRpc()
    {
        // Stop the host client disconnecting.
        if (IsHostClient) 
        {
            return;
        }

        DisconnectClient?.Invoke(PlayerNetworkId);
    }

    /// <summary>
    /// Uses client RPCs to share a joining client's network IDs on the host and other clients in the same lobby.
    /// </summary>
    [ClientRpc]
    private void ShareNetworkIdNonHostClientRpc(ulong clientNetworkId)
    {
        // Stop the host client from doing this.
        if (IsOnline == false || IsHostClient)
        {
            return;
        }

        if (clientNetworkId == DefaultPlayerNetworkId)
        {
            return;
        }
        
        PlayerNetworkId = clientNetworkId;
        gameLobby.JoiningClientNetworkIDSet();
        gameLobby.UpdatePlayerLobbyData(PlayerId);
    }

    private void NetworkShutdown()
    {
        if (NetworkManager)
        {
            NetworkManager.Shutdown();
        }
    }
    
    /// <summary>
    /// Clean up memory when the MatchmakingSystem is destroyed.
    /// </summary>
    private void DisposeNetworkDriverData()
    {
        if (hostClientConnection.IsCreated)
        {
            // Connections are closed through their driver before that driver is disposed.
            hostClientConnection.Disconnect(hostClientDriver);
            hostClientConnection = default;
        }

        hostClientDriver.Dispose();

        if (joiningClientConnection.IsCreated)
        {
            joiningClientConnection.Disconnect(joiningClientDriver);
            joiningClientConnection = default;
        }

        joiningClientDriver.Dispose();
    }

    private void UpdateClient()
    {
        if (IsHostClient)
        {
            UpdateHostClient();
            return;
        }

        if (IsJoiningClient) 
        {
            UpdateJoiningClient();
        }
    }

    private void UpdateHostClient()
    {
        if (hostClientDriver.IsCreated == false || hostClientDriver.Bound == false)
        {
            return;
        }

        // The relay driver must be pumped every frame; Complete blocks until this frame's update
        // has finished.
        hostClientDriver.ScheduleUpdate().Complete();
    }

    private void UpdateJoiningClient()
    {
        if (joiningClientDriver.IsCreated == false || joiningClientDriver.Bound == false)
        {
            return;
        }

        joiningClientDriver.ScheduleUpdate().Complete();
    }

    public async void PlayLocalMatch()
    {
        // A local match cannot start while a lobby is being hosted or joined.
        if (gameLobby.HostingInProgress || gameLobby.JoiningInProgress) 
        {
            errorMessage.SetMessage("Please leave the current lobby before starting a local match.");
            return;
        }

        // Clears any online session first, so that IsOnline is false and LoadScene takes the local
        // SceneManager path.
        DisconnectClient?.Invoke(PlayerNetworkId);
        DisposeNetworkDriverData();
        NetworkShutdown();
        await LoadScene(gameplayScene, LoadSceneMode.Single, false);
    }

    /// <summary>
    /// Method called by the host to start the online match for all players in the lobby.
    /// </summary>
    public async void PlayOnlineMatch()
    {
        // Only the host starts the match, and only once enough other players are connected.
        if (IsHostClient == false || ConnectedClients < MinimumConnectedPlayers)
        {
            return;
        }
        await LoadScene(gameplayScene, LoadSceneMode.Single, false);
    }

    /// <summary>
    /// Sign in with Unity as an anonymous player.
    /// </summary>
    public async Task Authenticate()
    {
        // A non-empty PlayerId means sign-in already succeeded; a call made while one is in
        // progress returns at once without waiting for it.
        if (PlayerId != "" || authenticationInProgress)
        {
            return;
        }

        authenticationInProgress = true;
        var initializationOptions = new InitializationOptions();
        
        // A failed initialisation or sign-in still ends this attempt, so that a later call can sign in.
        try
        {
            if (UnityServices.State == ServicesInitializationState.Uninitialized) 
            {
                await UnityServices.InitializeAsync(initializationOptions);
            }
            
            if (AuthenticationService.Instance == null)
            {
                // Returning here leaves PlayerId empty, and the finally block still clears the
                // in-progress flag.
                return;
            }
            
            if (AuthenticationService.Instance.IsSignedIn == false) 
            {
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
            }
            
            PlayerId = AuthenticationService.Instance.PlayerId;
        }
        finally
        {
            authenticationInProgress = false;
        }
    }
    
    public async Task<Lobby> HostGame(string lobbyName, string lobbyPassword)
    {
        if (gameLobby.ConnectedLobby != null) 
        {
            return gameLobby.ConnectedLobby;
        }
        
        if (string.IsNullOrEmpty(lobbyName))
        {
            return null;
        }
        
        var openLobbies = await SearchForLobby(lobbyName);

        foreach (Lobby openLobby in openLobbies)
        {
            // Names that differ only in letter case count as already taken.
            if (openLobby.Name.ToLower() != lobbyName.ToLower())
            {
                continue;
            }
            
            errorMessage.SetMessage("The name is being used by another lobby. Please enter a different lobby name.");
            lobbyMenu.StartCreateLobbyCooldown();
            return null;
        }
        
        openLobbies.Clear();
        Allocation hostAllocation = await RelayService.Instance.CreateAllocationAsync(maximumLobbyPlayers);
        var relayServerData = new RelayServerData(hostAllocation, "udp");
        var settings = new NetworkSettings();
        settings.WithRelayParameters(ref relayServerData);
        // Releases any previous drivers before the host driver is replaced.
        DisposeNetworkDriverData();
        hostClientDriver = NetworkDriver.Create(settings);
        
        // Bind and Listen return 0 on success; any other value aborts hosting.
        if (hostClientDriver.Bind(NetworkEndPoint.AnyIpv4) != 0)
        {
            return null;
        }
        
        if (hostClientDriver.Listen() != 0)
        {
            return null;
        }

        string relayJoinCode = await RelayService.Instance.GetJoinCodeAsync(hostAllocation.AllocationId);
        
        var hostingOptions = new CreateLobbyOptions
        {
            IsPrivate = false,
            // Custom data to be shared by the host and joining client/s.
            Data = new Dictionary<string, DataObject>
            {
                // Relay join code for the clients to use when joining.
                {
                    relayJoinCodeKey,
                    new DataObject(
                        // Make it visible for the joining client/s.
                        visibility: DataObject.VisibilityOptions.Member,
                        value: relayJoinCode
                    )
                },
                // Game version.
                {
                    gameVersionKey,
                    new DataObject(
                        // Make it visible to unauthenticated clients.
                        visibility: DataObject.VisibilityOptions.Public,
                        // Set the version so the joining client can check it.
                        value: gameVersion.ToString()
                    )
                }
            }
        };
        
        if (lobbyPassword != "")
        {
            hostingOptions.Password = lobbyPassword;
        }
        
        Lobby hostLobby = await LobbyService.Instance.CreateLobbyAsync(lobbyName, maximumLobbyPlayers, hostingOptions);
        
        if (hostLobby == null) 
        {
            return null;
        }
        
        // Check if another lobby was created with the same name at the same time.
        openLobbies = await SearchForLobby(lobbyName);

        foreach (Lobby openLobby in openLobbies) 
        {
            if (openLobby.Id == hostLobby.Id)
            {
                continue;
            }
            
            // The older lobby keeps the name; this lobby gives up if it was created at the same
            // time as the other or later.
            if (openLobby.Name.ToLower() != lobbyName.ToLower() || hostLobby.Created < openLobby.Created)
            {
                continue;
            }
            
            DisconnectClient?.Invoke(PlayerNetworkId);
            errorMessage.SetMessage("A different lobby was just created with the same name. Please enter a different lobby name.");
            lobbyMenu.StartCreateLobbyCooldown();
            return null;
        }

        // Heartbeats are sent every 20 real-time seconds, unaffected by the time scale.
        StartCoroutine(HeartbeatLobbyCoroutine(hostLobby.Id, 20));
        transport.SetHostRelayData(hostAllocation.RelayServer.IpV4, (ushort)hostAllocation.RelayServer.Port, hostAllocation.AllocationIdBytes, hostAllocation.Key, hostAllocation.ConnectionData);
        
        if (NetworkManager && !NetworkManager.IsHost) 
        {
            NetworkManager.StartHost();
        }
        
        // The flags are set before InitialiseNetworkVariables because it reads IsHostClient to
        // find the host's network ID.
        IsHostClient = true;
        IsOnline = true;
        PlayerIndex = 0;
        InitialiseNetworkVariables();
        return hostLobby;
    }

    /// <summary>
    /// Search for an open lobby with a specified name using a filter type.
    /// </summary>
    public async Task<List<Lobby>> SearchForLobby(string lobbyName, QueryFilter.OpOptions nameQueryFilter = QueryFilter.OpOptions.EQ)
    {
        var lobbyQueryOptions = new QueryLobbiesOptions
        {
            Count = 3,
            Filters = new List<QueryFilter>
            {
                new QueryFilter(
                    field: QueryFilter.FieldOptions.Name,
                    value: lobbyName,
                    op: nameQueryFilter
                ),
            },
            Order = new List<QueryOrder>
            {
                new QueryOrder(
                    field: QueryOrder.FieldOptions.Name,
                    asc: false
                )
            }
        };
        QueryResponse openLobbies = await LobbyService.Instance.QueryLobbiesAsync(lobbyQueryOptions);

        for (var i = 0; i < openLobbies.Results.Count; i++)
        {
            if (openLobbies.Results[i].Data == null)
            {
                continue;
            }
            
            // Remove lobbies marked for deletion from the results.
            if (openLobbies.Results[i].Data.ContainsKey(gameLobby.MarkedForDeletionKey) &&
                openLobbies.Results[i].Data[gameLobby.MarkedForDeletionKey].Value == bool.TrueString)
            {
                openLobbies.Results.Remove(openLobbies.Results[i]);
                // Removing an item shifts the next one into index i, so i is stepped back to check
                // that item.
                --i;
                continue;
            }
            
            // Lobbies without a version key are kept.
            if (openLobbies.Results[i].Data.ContainsKey(gameVersionKey))
            {
                if (string.IsNullOrEmpty(openLobbies.Results[i].Data[gameVersionKey].Value))
                {
                    openLobbies.Results.Remove(openLobbies.Results[i]);
                    --i;
                    continue;
                }
                
                int lobbyVersion = gameLobby.ConvertStringToInt(openLobbies.Results[i].Data[gameVersionKey].Value);

                if (lobbyVersion != gameVersion)
                {
                    // Only a newer version shows a message; older-version lobbies are dropped
                    // without one.
                    if (lobbyVersion > gameVersion)
                    {
                        errorMessage.SetMessage(newerGameVersionDetectedOnJoinText);
                    }

                    openLobbies.Results.Remove(openLobbies.Results[i]);
                    --i;
                    continue;
                }
            }
        }

        return openLobbies.Results;
    }
    
    public async Task<Lobby> JoinGame(string lobbyId, string lobbyPassword)
    {
        // Ends any current online session before a new one is joined.
        DisconnectClient?.Invoke(PlayerNetworkId);
        var joinOptions = new JoinLobbyByIdOptions();
        
        if (lobbyPassword != "")
        {
            joinOptions.Password = lobbyPassword;
        }
        
        Lobby lobby = await LobbyService.Instance.JoinLobbyByIdAsync(lobbyId, joinOptions);
        
        if (lobby == null)
        {
            return null;
        }

        if (lobby.Data != null &&
            lobby.Data.ContainsKey(gameLobby.MarkedForDeletionKey) && lobby.Data[gameLobby.MarkedForDeletionKey].Value == bool.TrueString)
        {
            return null;
        }
        
        // The join code has member visibility, so it can only be read after the lobby is joined;
        // the lobby must carry this key.
        JoinAllocation playerAllocation = await RelayService.Instance.JoinAllocationAsync(lobby.Data[relayJoinCodeKey].Value);
        var relayServerData = new RelayServerData(playerAllocation, "udp");
        var settings = new NetworkSettings();
        settings.WithRelayParameters(ref relayServerData);
        DisposeNetworkDriverData();
        joiningClientDriver = NetworkDriver.Create(settings);
        
        if (joiningClientDriver.Bind(NetworkEndPoint.AnyIpv4) != 0)
        {
            return null;
        }

        joiningClientConnection = joiningClientDriver.Connect();
        transport.SetClientRelayData(
            playerAllocation.RelayServer.IpV4, 
            (ushort)playerAllocation.RelayServer.Port, 
            playerAllocation.AllocationIdBytes, 
            playerAllocation.Key, 
            playerAllocation.ConnectionData, 
            playerAllocation.HostConnectionData
        );
        
        if (NetworkManager && !NetworkManager.IsClient)
        {
            NetworkManager.StartClient();
        }
        
        IsJoiningClient = true;
        IsOnline = true;
        // The joining player is taken to be the last one in the lobby list; with 2 players this
        // gives index 1.
        PlayerIndex = lobby.Players.Count - 1;
        InitialiseNetworkVariables();
        return lobby;
    }
    
    /// <summary>
    /// When hosting a relay server and lobby, the lobby needs to continuously send heartbeat pings to stay open.
    /// </summary>
    private static IEnumerator HeartbeatLobbyCoroutine(string lobbyId, float waitTimeSeconds)
    {
        var delay = new WaitForSecondsRealtime(waitTimeSeconds);
        
        while (true) 
        {
            // Not awaited; each ping is started and the loop moves straight on to the wait.
            LobbyService.Instance.SendHeartbeatPingAsync(lobbyId);
            yield return delay;
        }
    }

    /// <summary>
    /// Load the main menu scene additively or single mode and disconnect from a host's or joining client's connection.
    /// </summary>
    public async Task LoadMainMenu(bool disconnectFromLobby, LoadSceneMode loadMode, bool unloadWhenReplaced)
    {
        if (IsOnline && disconnectFromLobby)
        {
            DisconnectClient?.Invoke(PlayerNetworkId);
        }
        
        await LoadScene(mainMenuScene, loadMode, unloadWhenReplaced);
    }
    
    public async void CloseGameplayScene()
    {
        // Stop closing the scene while another scene is still loading or unloading.
        // One of the players might load/reload the scene while their matchmaker is trying to load the Game scene causing a Unity Assertion error.
        if (IsLoading || IsLoadingInBackground || IsUnloadingAScene)
        {
            return;
        }
        
        // Reset the player cursor to allow interactions with the loading screen.
        Cursor.SetCursor(null, Vector2.zero, CursorMode.ForceSoftware);

        // Single player mode or first scene in load order.
        if (gameManager.OnlineMatch == false || SceneManager.sceneCount == 1) 
        {
            // Not awaited, so this method returns before the main menu has loaded.
            LoadMainMenu(false, LoadSceneMode.Single, false);
            return;
        }

        IsUnloadingAScene = true;
        // Wait for the loading screen to run its play opening animation method before closing the client's online match.
        await WaitForLoadingScreenToOpen();
        await SceneManager.UnloadSceneAsync("Kinectris");
        IsUnloadingAScene = false;
    }

    /// <summary>
    /// Load a scene with single or additive loading mode.
    /// </summary>
    /// <param name="unloadWhenReplaced">True if the current scene should be unloaded once the additively loaded scene has finished loading.</param>
    private async Task LoadScene(string sceneName, LoadSceneMode loadMode, bool unloadWhenReplaced)
    {
        // Offline loads go through Unity's SceneManager. Online, only the host loads, through the
        // NetworkManager, which synchronises the clients.
        if (IsOnline == false) 
        {
            IsLoading = true;
            
            if (loadMode == LoadSceneMode.Additive) 
            {
                IsLoadingInBackground = true;
                // Store the scene changes for unloading later.
                scenesToUnload.Add(new KeyValuePair<Scene, string>(SceneManager.GetActiveScene(), sceneName));
            }
            
            await WaitForLoadingScreenToOpen();
            await SceneManager.LoadSceneAsync(sceneName, loadMode);
            IsLoading = false;
            IsLoadingInBackground = false;
            return;
        }
        
        // Joining clients follow the host's scene events instead of loading scenes themselves.
        if (IsJoiningClient || NetworkManager == null)
        {
            return;
        }
        
        IsLoading = true;
        
        if (loadMode == LoadSceneMode.Additive)
        {
            IsLoadingInBackground = true;
            // Store the scene changes for unloading later.
            if (unloadWhenReplaced) 
            {
                scenesToUnload.Add(new KeyValuePair<Scene, string>(SceneManager.GetActiveScene(), sceneName));
            }
        }

        // Ensure the kinectris children object is despawned for the new scene before the loading screen closes to replay the opening animations.
        if (loadMode == LoadSceneMode.Single)
        {
            // A single-mode load replaces every scene, so it is not a background load.
            IsLoadingInBackground = false;
            DespawnRuntimeNetworkObjects();
            await WaitForLoadingScreenToOpen();
        }

        SceneEventProgressStatus loadStatus = NetworkManager.SceneManager.LoadScene(sceneName, loadMode);

        // If the load never starts, no completion callback will clear these flags, so they are
        // cleared here.
        if (loadStatus != SceneEventProgressStatus.Started)
        {
            IsLoading = false;
            IsLoadingInBackground = false;
        }
    }
    
    /// <summary>
    /// Used to unload the client's one scene in a single mode which is also the last scene in the load order.
    /// A host loads next sceneToLoad which unloads the single mode one and the join client waits until then to unload the single mode scene.
    /// </summary>
    /// <param name="sceneToUnload">For the host this is still active in NetworkManager's scene load order.</param>
    /// <param name="showLoadingScreen">Disable the loading screen when reloading a scene.</param>
    private async void UnloadScene(Scene sceneToUnload, bool showLoadingScreen) 
    {
        // The only loaded scene is never unloaded.
        if (SceneManager.loadedSceneCount == 1)
        {
            return;
        }

        IsUnloadingAScene = true;
        
        // The scene here is the single mode scene.
        if (IsOnline == false)
        {
            if (showLoadingScreen)
            {
                await WaitForLoadingScreenToOpen();
            }

            await SceneManager.UnloadSceneAsync(sceneToUnload);
            IsUnloadingAScene = false;
            return;
        }

        if (IsJoiningClient || NetworkManager == null)
        {
            IsUnloadingAScene = false;
            return;
        }

        if (showLoadingScreen)
        {
            await WaitForLoadingScreenToOpen();
        }

        // Grabs the currently active scene to temporarily switch to the scene to unload so that the host's single minigame object reference is found to be despawned.
        // The joining client cannot unload the scene being unloaded by the host at the same time they try to so the host unloads for both the host and the joining client.
        Scene currentActiveScene = SceneManager.GetActiveScene();
        SceneManager.SetActiveScene(sceneToUnload);
        DespawnRuntimeNetworkObjects();
        SceneManager.SetActiveScene(currentActiveScene);
        NetworkManager.SceneManager.UnloadScene(sceneToUnload);
        IsUnloadingAScene = false;
    }

    /// <summary>
    /// Called when a client starts loading a scene.
    /// </summary>
    private void SceneLoadEventStarted(ulong clientId, string sceneName, LoadSceneMode loadSceneMode, AsyncOperation asyncOperation)
    {
        if (IsHostClient)
        {
            return;
        }
        
        // Sets the loading flags on clients only; the host sets its own in LoadScene.
        IsLoading = true;
        
        if (loadSceneMode == LoadSceneMode.Additive)
        {
            IsLoadingInBackground = true;
        }
    }

    /// <summary>
    /// Called each time a client loads a scene.
    /// </summary>
    private void SceneLoadEventCompleted(string loadedScenesName)
    {
        // The flags are cleared before Awake runs again, so the refreshed references see a
        // finished load.
        IsLoading = false;
        IsLoadingInBackground = false;
        // Code will not run twice because one of the clients will have the scenes unloaded by the time it runs again.
        if (loadedScenesName == "Main Menu" && SceneManager.loadedSceneCount > 1 && SceneManager.GetActiveScene().name != "Main Menu")
        {
            SceneManager.SetActiveScene(SceneManager.GetSceneByName("Main Menu"));
                
        }
        
        // Re-runs Awake to find the components in the newly loaded scene; the callback flag stops
        // it subscribing twice.
        Awake();
        Start();

        if (SceneManager.loadedSceneCount > 1 && SceneManager.GetActiveScene().name == "Main Menu")
        {
            SceneManager.SetActiveScene(SceneManager.GetSceneByName("Kinectris"));
        }
        
        if (scenesToUnload.Count == 0) 
        {
            return;
        }

        // Unload the scene from the scenesToUnload list that the match started scene loaded on top of.
        if (IsJoiningClient == false)
        {
            foreach (KeyValuePair<Scene, string> scenes in scenesToUnload)
            {
                if (scenes.Value == loadedScenesName)
                {
                    UnloadScene(scenes.Key, false);
                }
            }

            // Forget the scenes that have now been unloaded.
            scenesToUnload.RemoveAll(scenes => scenes.Value == loadedScenesName);
        }
    }

    private void SceneLoadEventCompleted(Scene scene, LoadSceneMode loadSceneMode) 
    { 
        // Online loads arrive through the NetworkManager's OnLoadEventCompleted, so Unity's
        // sceneLoaded is ignored then to avoid handling one load twice.
        if (IsOnline == true)
        {
            return;
        }

        SceneLoadEventCompleted(scene.name);
    }


    /// <summary>
    /// Called only by clients other than the host client who loads the scene. Clients call the SceneLoadEventCompleted(loadedScenesName) which calls Awake() and Start().
    /// </summary>
    private void SceneLoadEventCompleted(string loadedScenesName, LoadSceneMode loadSceneMode, List<ulong> clientsCompleted, List<ulong> clientsTimedOut)
    {
        SceneLoadEventCompleted(loadedScenesName);
    }

    /// <summary>
    /// When a client starts loading a scene, their game starts playing the loading screen's opening animations.
    /// </summary>
    private async Task WaitForLoadingScreenToOpen() 
    {
        // Delays 0.04 seconds.
        await Task.Delay(40);
        // The short delay gives the loading screen time to start its opening animation before it
        // is awaited.
        await loadingScreen.WaitForOpeningAnimation();
    }

    /// <summary>
    /// Despawn these network object before loading a new scene because they are runtime spawned network objects which will reset their data when the next scene loads.
    /// </summary>
    private void DespawnRuntimeNetworkObjects()
    {
        // Only the Kinectris game scene using the NetworkManager will despawn their network objects for all clients.
        if (IsOnline == false || IsHostClient == false)
        {
            return;
        }
        
        NetworkObject[] networkObjects = FindObjectsByType<NetworkObject>(FindObjectsSortMode.None);

        foreach (NetworkObject networkObject in networkObjects)
        {
            if (networkObject == null)
            {
                continue;
            }
            
            // Only objects holding a Counter or a TimelineEventGroup, including inactive children,
            // are despawned and destroyed.
            if (networkObject.GetComponentInChildren<Counter>(true) || networkObject.GetComponentInChildren<TimelineEventGroup>(true))
            {
                networkObject.Despawn(true);
            }
        }
    }
}
