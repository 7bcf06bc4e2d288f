using Unity.Netcode;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Lobbies.Models;
using Unity.Services.Lobbies;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.ComponentModel;

/// <summary>
/// Persistent singleton linking the Lobby service to Netcode. It handles hosting, joining, ready
/// states, disconnection and scene changes.
/// </summary>
public class GameLobby : NetworkBehaviour
{
    #region Enumerators and Delegates

    /// <summary>
    /// Codes are negative so they cannot clash with digit values 0 to 9.
    /// </summary>
    public enum CharConversionCodes : int { InvalidCharacter = -1, DecimalPoint = -2, Count = 2 }

    public delegate void DisconnectEvent(); 

    #endregion

    #region Singleton Pattern

    public static GameLobby Singleton { get; private set; }

    #endregion

    #region Implemented Network Destroy Callback

    public override void OnDestroy()
    {
        base.OnDestroy();

        // A duplicate destroyed in Awake has no connection of its own to end.
        if (Singleton != this) { return; }
        
        Disconnect();

        // Stop all running coroutines.
        StopAllCoroutines();
        // StopAllCoroutines does not clear the handle, so it is nulled for later checks.
        pollLobbyCoroutine = null;
    } 

    #endregion

    #region Data Variables

    public bool HostingInProgress { get; private set; } = false;
    public bool JoiningInProgress { get; private set; } = false;
    public Lobby ConnectedLobby { get; private set; } = null;
    /// <summary>
    /// Maps a network client id to that player's index in the lobby's player list.
    /// </summary>
    public Dictionary<ulong, int> ConnectedPlayers = new Dictionary<ulong, int>();
    public string PlayerNameKey { get; private set; } = "Player Name";
    public string PlayersNetworkIdKey { get; private set; } = "Player Network ID";
    public string MarkedForDeletionKey { get; private set; } = "Marked for Deletion";
    public bool IsReady { get; private set; } = false;

    /// <summary>
    /// Wait between checks, in real seconds.
    /// </summary>
    private const float maximumLobbyPollTime = 1;
    private float timeSinceLastPoll = 0;
    private Coroutine pollLobbyCoroutine = null;
    private bool loadingNextScene = false, isDisconnecting = false;
    private UnityEvent<ulong> clientDisconnectedEvent = new UnityEvent<ulong>(), anotherClientDisconnectedEvent = new UnityEvent<ulong>();
    private bool persistentEventCallbacksRegistered = false, nonPersistentEventCallbacksRegistered = false;
    private MatchmakingSystem matchmakingSystem = null;
    private LobbyMenu lobbyMenu = null;
    private ErrorMessage errorMessage = null;
    private GameManager gameManager = null;

    #endregion

    # region Networking

    #region Lobby

    /// <summary>
    /// Attempts to host a game with a given lobby name and password.
    /// </summary>
    /// <param name="lobbyName"> The name for the lobby. </param>
    /// <param name="lobbyPassword"> The password for the lobby. This password is optional. </param>
    /// <returns>Returns a connected Lobby object if successfully hosted. Otherwise returns null. </returns>
    public async Task<Lobby> HostGame(string lobbyName, string lobbyPassword)
    {   // Only host if hosting is not already in progress.
        // A call made while hosting is in progress skips the request, but still finishes setup if
        // a lobby already exists.
        if (!HostingInProgress)
        {
            HostingInProgress = true;
            ConnectedLobby = await matchmakingSystem.HostGame(lobbyName, lobbyPassword);
            HostingInProgress = false; 
        }

        // Check to see if a lobby has ben hosted or joined by another command.
        if (ConnectedLobby != null)
        {   // Initialise other stuff given anther commmand has not completed and hosting has ended. 
            InitialiseNetworkVariables();

            // PlayerId is passed as the visible player name.
            await UpdatePlayerLobbyData(matchmakingSystem.PlayerId);

            if (!ConnectedPlayers.ContainsKey(matchmakingSystem.PlayerNetworkId))
            {
                // The host has just created the lobby, so it is the last and only player.
                int playerIndex = ConnectedLobby.Players.Count - 1;
                ConnectedPlayers.Add(matchmakingSystem.PlayerNetworkId, playerIndex);
            }

            lobbyMenu.RefreshLobbyDetails();
        }
        
        return ConnectedLobby;
    }

    /// <summary>
    /// Attempts to join a lobby by the given code and password. 
    /// </summary>
    /// <param name="lobbyCode"> The lobby join code for the desired lobby. </param>
    /// <param name="lobbyPassword"> The password for the lobby. This is optional. </param>
    /// <returns>Returns a connected Lobby object if successfully joined. Otherwise returns null. </returns>
    public async Task<Lobby> JoinGame(string lobbyCode, string lobbyPassword)
    {
        // A concurrent join returns null without changing any state.
        if (JoiningInProgress){ return null; }

        JoiningInProgress = true;
        ConnectedLobby = await matchmakingSystem.JoinGame(lobbyCode, lobbyPassword);
        JoiningInProgress = false;

        // Runs even when the join returned null; UpdatePlayerLobbyData then returns false.
        InitialiseNetworkVariables();
        await UpdatePlayerLobbyData(matchmakingSystem.PlayerId);
        lobbyMenu.RefreshLobbyDetails();

        return ConnectedLobby;
    }

    /// <summary>
    /// Update the detais of the player the lobby.
    /// </summary>
    /// <param name="playerName"> The name of the player. This can be visible to other lobby members. </param>
    public async Task<bool> UpdatePlayerLobbyData(string playerName)
    {   // Exist if the connected lobby does not exist or the player is not active.
        // Only spaces are trimmed, so a name of spaces alone is rejected.
        if (ConnectedLobby == null || string.IsNullOrEmpty(playerName.Trim(' '))) { return false; }

        UpdatePlayerOptions updatedPlayerOptions = new UpdatePlayerOptions()
        {
            // Update the player's name with the entered name.
            Data = new Dictionary<string, PlayerDataObject>()
            {
                { PlayerNameKey, new PlayerDataObject(visibility: PlayerDataObject.VisibilityOptions.Member, playerName) },
                { PlayersNetworkIdKey, new PlayerDataObject(visibility: PlayerDataObject.VisibilityOptions.Member, matchmakingSystem.PlayerNetworkId.ToString()) }
            },
        };

        // The returned lobby replaces the local copy so it includes this update.
        ConnectedLobby = await LobbyService.Instance.UpdatePlayerAsync(ConnectedLobby.Id, matchmakingSystem.PlayerId, updatedPlayerOptions);

        return true;
    }

    public void SubscribeToClientDisconnected(UnityAction<ulong> callback)
    {
        clientDisconnectedEvent.AddListener(callback);
    }

    public void SubscribeToAnotherClientDisconnected(UnityAction<ulong> callback)
    {
        anotherClientDisconnectedEvent.AddListener(callback);
    }

    public void JoiningClientNetworkIDSet()
    {   // Add the players already in the lobby.
        for (int i = 0; i < ConnectedLobby.Players.Count; i++)
        {
            if (ConnectedLobby.Players[i].Data == null || !ConnectedLobby.Players[i].Data.ContainsKey(PlayersNetworkIdKey))
            {
                continue;
            }

            // ConvertStringToInt gives -1 for any non-digit, and the cast turns that into
            // ulong.MaxValue.
            ulong playerNetworkId = (ulong)ConvertStringToInt(ConnectedLobby.Players[i].Data[PlayersNetworkIdKey].Value);

            // Players who have not yet published a real network id are skipped.
            if (playerNetworkId == MatchmakingSystem.DefaultPlayerNetworkId) { continue; }

            // Store the player with their network id and the index of their player object.
            if (!ConnectedPlayers.ContainsKey(playerNetworkId))
            {
                ConnectedPlayers.Add(playerNetworkId, i);
            }
        }

        // Add the client now they have joined a lobby.
        if (!ConnectedPlayers.ContainsKey(matchmakingSystem.PlayerNetworkId))
        {
            // The joining client is taken to be the last player in the lobby list.
            int playerIndex = ConnectedLobby.Players.Count - 1;
            ConnectedPlayers.Add(matchmakingSystem.PlayerNetworkId, playerIndex);
        }
    }

    #endregion

    #region Ready Up

    public void ReadyUp()
    {   // Exit if there is no matchmaking system or connected lobby.
        if (!matchmakingSystem || ConnectedLobby == null) { return; }

        // Each call flips the state.
        IsReady = !IsReady;

        if (MatchmakingSystem.IsHostClient)
        {   // Send a Rpc to update the server and other clients when the host's ready state has changed.
            // The host broadcasts directly. A joining client goes through the server, which relays
            // to everyone.
            ReadyUpClientRpc(matchmakingSystem.PlayerIndex, IsReady);
        }
        // Update other clients with the joining player's ready state.
        else if (MatchmakingSystem.IsJoiningClient)
        {   // Send a Rpc to the update the server that the local client's ready state has changed.
            ReadyUpServerRpc(matchmakingSystem.PlayerIndex, IsReady);
        }
    }

    #endregion

    #endregion

    #region Managers functions

    #region Initialisation

    private void Awake()
    {
        // Destroy the instance if one already exists, and it is not this instance.
        if (Singleton && Singleton != this)
        {
            // Keeps the first instance across scene loads. OnDestroy skips Disconnect for the
            // duplicate.
            Destroy(gameObject);
            return;
        }

        Singleton = this;

        FindComponents();

        // Only register these event callbacks on the first game lobby instance.
        if (!persistentEventCallbacksRegistered)
        {   // Register the delegate to callback for when a scene is loaded (Current version).
            SceneManager.sceneLoaded += SceneLoadEventCompleted;

            matchmakingSystem?.SubscribeToDisconnect(Disconnect);

            persistentEventCallbacksRegistered = true;
        }

        // Only register these event callbacks on the instances of the game lobby component attached to non-persistent objects.
        if (!nonPersistentEventCallbacksRegistered && lobbyMenu)
        {
            lobbyMenu.SubscribeToOnLeave(Disconnect);

            nonPersistentEventCallbacksRegistered = true;
        }

        DontDestroyOnLoad(gameObject);
    }

    private void Start()
    {
    }

    private void FindComponents()
    {
        if (!matchmakingSystem)
        {
            matchmakingSystem = MatchmakingSystem.Singleton ?? FindAnyObjectByType<MatchmakingSystem>();
        }

        if (!lobbyMenu)
        {
            // Includes inactive objects so a hidden menu is still found.
            lobbyMenu = FindAnyObjectByType<LobbyMenu>(FindObjectsInactive.Include);
        }

        if (!errorMessage)
        {
            errorMessage = ErrorMessage.Singleton ?? FindAnyObjectByType<ErrorMessage>();
        }

        if (!gameManager)
        {
            gameManager = FindFirstObjectByType<GameManager>();
        }
    }

    private void InitialiseNetworkVariables()
    {   // Subscribe local functions to matchmaking system callbacks.
        if (matchmakingSystem)
        {   // Add functions to cause the lobby to disconnect (once, whatever the earlier hosts or joins).
            // Remove-then-add leaves exactly one subscription after repeated hosts or joins;
            // removing an absent handler does nothing.
            matchmakingSystem.DisconnectClient -= ThisClientDisconnected;
            matchmakingSystem.DisconnectClient += ThisClientDisconnected;
        }

        // Subscribe local functions to network manager callbacks, removing those of an earlier host or join first.
        if (NetworkManager)
        {
            NetworkManager.OnClientConnectedCallback -= AnotherClientConnected;
            NetworkManager.OnClientConnectedCallback += AnotherClientConnected;
            NetworkManager.OnClientDisconnectCallback -= AnotherClientDisconnected;
            NetworkManager.OnClientDisconnectCallback += AnotherClientDisconnected;

            NetworkManager.SceneManager.OnLoadEventCompleted -= SceneLoadEventCompleted;
            NetworkManager.SceneManager.OnLoadEventCompleted += SceneLoadEventCompleted;
        }
    }

    #endregion

    #region Connection-Based Methods

    /// <summary>
    /// Checks to see if the lobby is active.
    /// </summary>
    /// <returns> False if there is no connected lobby or the network manager exists, is inactive and not the host. </returns>
    private bool IsLobbyActive()
    {
        if (ConnectedLobby == null)
        {
            return false;
        }
        else if (NetworkManager && !NetworkManager.IsClient)
        {
            return false;
        }
        else
        {
            return true;
        }
    }

    private IEnumerator PollConnectedLobby()
    {   // Stops polling if the lobby is not valid at the start of the coroutine.
        if (!IsLobbyActive())
        {   // Stops any lobby polling coroutines in existance.
            if (pollLobbyCoroutine != null)
            {   // Stops the lobby polling coroutines.
                StopCoroutine(pollLobbyCoroutine);
                pollLobbyCoroutine = null;
            }

            yield break;
        }

        timeSinceLastPoll = Time.time;
        // Waits until three seconds past the start, checking each real second: starting at 10, the
        // refresh runs once Time.time reaches 13.
        while (Time.time - 3f < timeSinceLastPoll) { yield return new WaitForSecondsRealtime(maximumLobbyPollTime); }
        // One refresh per run. The handle is then cleared so the next connection starts a fresh
        // poll.
        RefreshLobbyData();

        // Stops the lobby polling coroutines.
        if (pollLobbyCoroutine != null)
        {   // Stops the lobby polling coroutines.
            StopCoroutine(pollLobbyCoroutine);
            pollLobbyCoroutine = null;
        }

        yield return null;
    }

    private async void RefreshLobbyData()
    {
        // Stamped before the await, so the time marks the request, not the reply.
        timeSinceLastPoll = Time.time;

        if (ConnectedLobby == null) return;

        Lobby refreshedLobby = await LobbyService.Instance.GetLobbyAsync(ConnectedLobby.Id);

        // A lobby left while it was being fetched stays left.
        if (ConnectedLobby == null) return;

        ConnectedLobby = refreshedLobby;

        CheckEveryoneIsReady();

        if (lobbyMenu)
        {
            lobbyMenu.RefreshLobbyDetails();
        }
    }

    #endregion

    #region Disconnect

    /// <summary>
    /// Disconnect all connections including leaving and deleting the lobby.
    /// </summary>
    private void Disconnect()
    {   // Exit if repeated disconnection attempt is in progress.
        // Disconnect can be reached again during itself, through the RPCs and
        // clientDisconnectedEvent listeners.
        if (isDisconnecting) { return; }

        // Flag disconnection in progress to prevent repeat disconnetions.
        isDisconnecting = true;

        // Only update lobby information if this client not unconnected.
        if (ConnectedLobby != null)
        {   // Only delete the lobby if host has disconnected.
            if (ConnectedLobby.HostId == matchmakingSystem.PlayerId)
            {   // Flag the lobby for deletion so new instances are not created when clients are disconnected.
                // Lobby requests here are not awaited, so disconnection continues without waiting
                // on the service.
                LobbyService.Instance.UpdateLobbyAsync(ConnectedLobby.Id, new UpdateLobbyOptions()
                {
                    Data = new Dictionary<string, DataObject>()
                    {
                        { MarkedForDeletionKey, new DataObject(visibility: DataObject.VisibilityOptions.Public, true.ToString()) }
                    }
                });

                // Remove all the other members frome the lobby. (Index is the player's network ID).
                for (int i = 0; i >= 0 && i < ConnectedLobby.Players.Count; i++)
                {   // Ignore the host.
                    // Without a network manager the RPCs below cannot be sent, so removal stops.
                    if (!NetworkManager){ break;}
                    if (ConnectedLobby.Players[i].Data == null || !ConnectedLobby.Players[i].Data.ContainsKey(PlayersNetworkIdKey) || 
                        string.IsNullOrEmpty(ConnectedLobby.Players[i].Data[PlayersNetworkIdKey].Value) || ConnectedLobby.Players[i].Data[PlayersNetworkIdKey].Value == "0") 
                    { continue; }

                    // Convert the string of digits of the player's network id to an interger. 
                    int playerNetworkId = 0;
                    // Digits build up left to right: "123" becomes 1, 12, 123. Any non-digit gives
                    // -1, and that player is skipped.
                    for (int j = 0; j < ConnectedLobby.Players[i].Data[PlayersNetworkIdKey].Value.Length; j++)
                    {
                        char currentCharacter = ConnectedLobby.Players[i].Data[PlayersNetworkIdKey].Value[j];
                        if (!char.IsDigit(currentCharacter))
                        {
                            playerNetworkId = -1; break;
                        }

                        // The first integer is the ones integer, which is not multiplied by 10 but must be added upon.
                        if (j == 0)
                        {
                            playerNetworkId += ConvertCharToInt(ConnectedLobby.Players[i].Data[PlayersNetworkIdKey].Value[j]);
                        }
                        else
                        {
                            playerNetworkId = playerNetworkId * 10 + ConvertCharToInt(ConnectedLobby.Players[i].Data[PlayersNetworkIdKey].Value[j]);
                        }
                    }
                    // Snapshot used to detect whether the list shrank while this player was
                    // handled.
                    int originalLength = ConnectedLobby.Players.Count;

                    if (playerNetworkId != -1)
                    {
                        // Remove this player from the lobby.
                        LobbyService.Instance.RemovePlayerAsync(ConnectedLobby.Id, ConnectedLobby.Players[i].Id);

                        // Disconnect the client locally if they are on this hosting client. (Mainly for host client as they are not part of the connected clients list).
                        DisconnectFromLobbyClientRpc((ulong)playerNetworkId);

                        // Disconnect the client on the server.
                        DisconnectByNetworkManagerServerRpc((ulong)playerNetworkId);

                        // A removal shifts the next player into index i, so stepping back re-reads
                        // that slot.
                        if (ConnectedLobby.Players.Count < originalLength)
                        {   // Reduce the index by one to make up for the loss.
                            i--;
                        }
                    }
                }

                // Delete the lobby if you are the host client.
                LobbyService.Instance.DeleteLobbyAsync(ConnectedLobby.Id);
            }
            // Disconnect only this player from the lobby the player has not managed to join the game yet.
            // Disconnecting the host disconnects all other clients so is ignored.
            else if (MatchmakingSystem.IsJoiningClient)
            {
                // A joining client removes only itself from the lobby.
                LobbyService.Instance.RemovePlayerAsync(ConnectedLobby.Id, matchmakingSystem.PlayerId);
            }

            // Discard the connected lobby variable.
            ConnectedLobby = null;

            // Clear the player id / network ids lookup.
            ConnectedPlayers.Clear();
        }

        // Prevent this caller from disconnecting long after they have already properly disconnected from the server.
        if (MatchmakingSystem.IsJoiningClient && NetworkManager)
        {   // Note: this line neccessary as, it is true that 'ConnectedLoby != null', it is not necessarily true that the client has any networkmanager linked to their connected lobby object.
            // Asks the server to drop this client's connection as well.
            DisconnectByNetworkManagerServerRpc(matchmakingSystem.PlayerNetworkId);
        }
        
        // Stop any coroutines if any are runnning.
        StopAllCoroutines();
        pollLobbyCoroutine = null;
        timeSinceLastPoll = 0;

        HostingInProgress = false;
        JoiningInProgress = false;
        ResetReadyState();

        // Listeners receive this client's own network id.
        clientDisconnectedEvent?.Invoke(matchmakingSystem.PlayerNetworkId);

        // Flag disconnection complete to allow for more disconnecton attempts later.
        isDisconnecting = false;
    }

    /// <summary>
    /// Inner disconnection event function called by the network manager to locally disconnect a client.
    /// </summary>
    /// <param name="clientsNetworkID"></param>
    private void ThisClientDisconnected(ulong clientsNetworkID)
    {
        ResetReadyState();
    }

    [ServerRpc(RequireOwnership = false)]
    private void DisconnectByNetworkManagerServerRpc(ulong clientIdToDisconnect)
    {   // Do not disconnect the host client.
        // Acts only on the server, and never disconnects the host's own id.
        if (!NetworkManager.IsServer || clientIdToDisconnect == NetworkManager.ServerClientId)
        {
            return;
        }
        NetworkManager.DisconnectClient(clientIdToDisconnect);
    }

    [ClientRpc]
    private void DisconnectFromLobbyClientRpc(ulong playerNetworkId)
    {
        // Every client receives this; only the named one disconnects.
        if (!MatchmakingSystem.IsOnline || playerNetworkId != matchmakingSystem.PlayerNetworkId) { return; }

        // Disconnect locally. (Mainly for the host client as they are not represented in the connected clients directory).
        Disconnect();
    }

    #endregion

    #region In-Connected-Lobby Logic

    private void AnotherClientConnected(ulong connectedClientsNetworkId)
    {   // Do not add current local client, the network manager version of their ID is used but the matchmaking systems version is used instead.
        // Skips this client's own id, any call before a real id is set, and calls reaching a
        // destroyed component.
        if (connectedClientsNetworkId == matchmakingSystem.PlayerNetworkId || (matchmakingSystem.PlayerNetworkId == MatchmakingSystem.DefaultPlayerNetworkId) || this == null) { return; }

        // Store the connected client's ID and counterpart index in the player directory.
        if (!ConnectedPlayers.ContainsKey(connectedClientsNetworkId))
        {
            // The new client is placed in the slot after the current lobby players, since the
            // local lobby copy may not list them yet.
            int playerIndex = ConnectedLobby.Players.Count;
            ConnectedPlayers.Add(connectedClientsNetworkId, playerIndex);
        }

        // Only do this when it is non null.
        if (pollLobbyCoroutine != null)
        {
            StopCoroutine(pollLobbyCoroutine);
            pollLobbyCoroutine = null;
        }
        // Restarts polling so the new player's lobby data is fetched about three seconds later.
        pollLobbyCoroutine = StartCoroutine(PollConnectedLobby());

        // Inform the new client of any already set ready up states.
        ReadyUpClientRpc(matchmakingSystem.PlayerIndex, IsReady);
    }

    private void AnotherClientDisconnected(ulong disconnectedClientsNetworkId)
    {   // Invoke the event if not null.
        // Listeners are told even when there is no lobby.
        anotherClientDisconnectedEvent?.Invoke(disconnectedClientsNetworkId);

        // Exit if there is no longer a connected lobby object.
        if (ConnectedLobby == null) { return; }

        // Update the local store of connected players.
        if (ConnectedPlayers.ContainsKey(disconnectedClientsNetworkId))
        {
            ConnectedPlayers.Remove(disconnectedClientsNetworkId);
        }

        // Remove the disconnected clients lobby reference.
        foreach (Unity.Services.Lobbies.Models.Player player in ConnectedLobby.Players)
        {
            if (player.Data == null || !player.Data.ContainsKey(PlayersNetworkIdKey) || string.IsNullOrEmpty(player.Data[PlayersNetworkIdKey].Value) ||
                disconnectedClientsNetworkId.ToString() != player.Data[PlayersNetworkIdKey].Value) { continue; }

            // The break right after removing ends the foreach before it reads the changed list.
            ConnectedLobby.Players.Remove(player);

            // If in the main menu, leave the lobby when the host disconnects.
            if (SceneManager.GetActiveScene().name == "Main Menu" && player.Id == ConnectedLobby.HostId)
            {
                errorMessage.SetMessage("The host has disconnected, leaving the lobby...");
                Disconnect();
            }

            break;
        }
    }

    #endregion 

    #endregion

    #region Ready Up

    [ServerRpc(RequireOwnership = false)]
    private void ReadyUpServerRpc(int playerIndex, bool readyState)
    {   // Relay the updated joining client's ready state to all other members in the game.
        ReadyUpClientRpc(playerIndex, readyState);
    }

    [ClientRpc]
    private void ReadyUpClientRpc(int playerIndex, bool readyState)
    {   // Exit if there is no relevant lobby menu reference.
        if (!lobbyMenu) { return; }

        // Update the lobby ui ready strate toggles
        lobbyMenu.ReadyStateChanged(playerIndex, readyState);

        if (MatchmakingSystem.IsHostClient)
        {
            CheckEveryoneIsReady();
        }
    }

    private void ResetReadyState() 
    {
        IsReady = false; 
    }

    private void CheckEveryoneIsReady()
    { // Start the next scene if the host has received a ready up call from every client.
        // Only the host starts the match. loadingNextScene stops a second start while a load is
        // running.
        if (loadingNextScene || !MatchmakingSystem.IsHostClient || !lobbyMenu){ return; }
         
        if (ConnectedLobby.Players.Count < MatchmakingSystem.MinimumGamePlayers) {  return; }

        // Wait until all players have readied.
        bool canStart = true;
        // One toggle per lobby slot; any that is off stops the start.
        foreach (Toggle toggle in lobbyMenu.ReadyStateToggleButtons)
        {   // Wait until all clients have readied.
            if (!toggle.isOn)
            {
                canStart = false;
                return;
            }
        }

        // Go to online game when all players have readied.
        if (!loadingNextScene && canStart)
        {
            matchmakingSystem.PlayOnlineMatch();
            // Stays true while the load runs; SceneLoadEventCompleted clears it.
            loadingNextScene = matchmakingSystem.IsLoading;
        }
    }

    #endregion

    #region Scene Management

    private void SceneLoadEventCompleted(string loadedScenesName)
    {   // Set the active scene to the proper scene when it is no longer changing. 
        // Also rmove the scene to make space for future additive scene loads which also cause this function to be called.
        if (loadedScenesName == "Main Menu" && SceneManager.loadedSceneCount > 1 && SceneManager.GetActiveScene().name != "Main Menu")
        {
            SceneManager.SetActiveScene(SceneManager.GetSceneByName("Main Menu"));
        }

        // Allow for the event callback to register again. 
        nonPersistentEventCallbacksRegistered = false;

        // Call the start function again to attempt to find any matchmaking system and lobby menu instances associsted with the new persistent object. 
        Awake();
        Start();

        // Allow the game to advance to the next scene.
        loadingNextScene = false;

        // Set the active scene to the game scene when it is no longer changing. 
        // Also remove the menu scene to make space for future additive scene loads which also cause this function to be called.
        if (SceneManager.loadedSceneCount > 1 && SceneManager.GetActiveScene().name == "Main Menu")
        {
            SceneManager.SetActiveScene(SceneManager.GetSceneByName("Kinectris"));
        }
    }

    private void SceneLoadEventCompleted(Scene scene, LoadSceneMode loadSceneMode)
    {
        // Online loads are handled by the network scene manager's callback, so they are not
        // handled twice.
        if (MatchmakingSystem.IsOnline) { return; }

        SceneLoadEventCompleted(scene.name);
    }

    private void SceneLoadEventCompleted(string sceneName, LoadSceneMode loadSceneMode, List<ulong> clientsCompleted, List<ulong> clientsTimedOut)
    {
        SceneLoadEventCompleted(sceneName);
        // Everyone must ready up again after a networked scene load.
        ResetReadyState();
    }

    #endregion

    #region Internal General Methods

    public float ConvertStringToFloat(string stringToConvert)
    {
        // "3.25" gives 3 + 2 × 0.1 + 5 × 0.01, about 3.25. A non-digit in the fraction returns -1.
        // Only the text before the second dot is read.
        bool hasDecimal = stringToConvert.Contains('.');
        string[] subStrings = stringToConvert.Split('.');
        float translatedFloat = ConvertStringToInt(subStrings[0]);

        if (hasDecimal)
        {
            for (int i = 0; i < subStrings[1].Length; i++)
            {
                if (!char.IsDigit(subStrings[1][i])) { return -1; }

                int currentIntegerValue = ConvertCharToInt(subStrings[1][i]);
                float currentFloatPlaceValue = Mathf.Pow(0.1f, i + 1);
                for (int j = 0; j < currentIntegerValue; j++)
                {
                    translatedFloat += currentFloatPlaceValue;
                }
            }
        }

        return translatedFloat;
    }

    /// <summary>
    /// "407" builds 4, 40, 407. An empty string gives 0, and any non-digit gives -1.
    /// </summary>
    public int ConvertStringToInt(string stringToConvert)
    {
        int translatedInt = 0;
        for (int i = 0; i < stringToConvert.Length; i++)
        {   // Check this character is a digit.
            if (!char.IsDigit(stringToConvert[i]))
            {   // Exit the method.
                return -1;
            }

            // The first integer is the ones integer, which is not multiplied by 10 but must be added upon.
            if (i == 0)
            {
                // Matches the general step, since translatedInt is still 0 here.
                translatedInt += ConvertCharToInt(stringToConvert[i]);
            }
            else
            {
                translatedInt = translatedInt * 10 + ConvertCharToInt(stringToConvert[i]);
            }
        }

        return translatedInt;
    }

    public int ConvertCharToInt(char character)
    {
        if (!char.IsDigit(character))
        {   // Handle the decimal point.
            // The decimal point gets its own code so callers can tell it apart from an invalid
            // character.
            if (character == '.') { return (int)CharConversionCodes.DecimalPoint; }

            // Not valid character.
            else{ return (int)CharConversionCodes.InvalidCharacter; }
        }

        if (character == '0') { return 0; }
        else if (character == '1') { return 1; }
        else if (character == '2') { return 2; }
        else if (character == '3') { return 3; }
        else if (character == '4') { return 4; }
        else if (character == '5') { return 5; }
        else if (character == '6') { return 6; }
        else if (character == '7') { return 7; }
        else if (character == '8') { return 8; }
        else { return 9; }
    }

    #endregion
}
