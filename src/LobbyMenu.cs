/*
 * Drives the lobby screen by switching between three areas: the search bar with its hosting
 * settings, the list of search results, and the details of the connected lobby. Input handlers
 * first check the lobby name or password here, then await MatchmakingSystem authentication and a
 * GameLobby host or join call. Afterwards they read GameLobby.ConnectedLobby to decide which area
 * to show. Awake resolves the GameLobby, MatchmakingSystem and ErrorMessage references and
 * registers the disconnect callbacks once, so it has to run before any handler uses them.
 * Searching has a cooldown counted down in Update, while hosting uses a separate coroutine
 * cooldown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Services.Lobbies.Models;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class LobbyMenu : Menu
{
    /* VARIABLES */
    // Constants
    const int maximumTextLength = 20;
    /// <summary>
    /// A non-empty password shorter than this is rejected when hosting or joining; an empty
    /// password passes and is forwarded as "".
    /// </summary>
    const int minimumPasswordLength = 8;
    /// <summary>
    /// Seconds used by the create-lobby coroutine and, through maximumSearchCooldownTimer, as the
    /// search cooldown too.
    /// </summary>
    const int createNewLobbyCooldown = 3;

    [SerializeField, Tooltip("The input field component that's used for entering a lobby's name.")]
    private TMP_InputField lobbyTextInputField = null;
    [SerializeField, Tooltip("The parent game-object that contains all the host settings related game-objects.")]
    private GameObject hostSettingsArea = null;
    [SerializeField, Tooltip("The game-object that contains all the settings for hosting a new lobby.")]
    private GameObject hostSettings = null;
    [SerializeField, Tooltip("The game-object that displays a message on-screen while a lobby is in the process of being created.")]
    private GameObject hostingLobbyMessage = null;
    [SerializeField, Tooltip("The text component that displays a lobby's intended name when hosting.")]
    private TextMeshProUGUI lobbyNameSetting = null;
    [SerializeField, Tooltip("The input field component that's used for entering a lobby's password when hosting a lobby.")]
    private TMP_InputField hostPasswordInputField = null;
    [SerializeField, Tooltip("The button that verifies a new lobby should be created.")]
    private Button confirmCreateLobbyButton = null;
    /// <summary>
    /// Kept so StartCreateLobbyCooldown can stop a running cooldown before starting a new one, and
    /// so OnDestroy can clear it.
    /// </summary>
    private Coroutine createLobbyCooldownCoroutine = null;

    [SerializeField, Tooltip("The base game-object that contains the elements for searching for and creating a lobby.")]
    private GameObject searchBarArea = null;
    [SerializeField, Tooltip("The base game-object that contains the details about the lobbies that have been searched for.")]
    private GameObject lobbySearchResultsArea = null;
    [SerializeField, Tooltip("The game-object that displays a message on-screen while the client is searching for a lobby.")]
    private GameObject searchingMessage = null;
    [SerializeField, Tooltip("The game-objects that display details about individual lobby search results.")]
    private GameObject[] lobbySearchResults = null;
    /// <summary>
    /// Id of the result the user clicked, copied from its id text. It is cleared on Close, when new
    /// results are shown, and after hosting or joining succeeds, so OnJoin does not pick up an
    /// older selection in those cases.
    /// </summary>
    private string selectedLobbysId = "";
    [SerializeField, Tooltip("The text element that displays a message on-screen after searching for a lobby.")]
    private TextMeshProUGUI searchResultsMessage = null;
    /// <summary>
    /// These per-result arrays are indexed with the same i as lobbySearchResults in ShowLobbies, so
    /// each needs at least as many entries.
    /// </summary>
    [SerializeField, Tooltip("The game-objects that display the names for each lobby in the lobby search results.")]
    private TextMeshProUGUI[] lobbySearchResultName = null;
    [SerializeField, Tooltip("The game-objects that display the names for each lobby in the lobby search results.")]
    private Image[] lobbySearchResultLockedIcon = null;
    [SerializeField, Tooltip("The game-objects that display the player count for each lobby in the lobby search results.")]
    private TextMeshProUGUI[] lobbySearchResultPlayerCount = null;
    [SerializeField, Tooltip("The game-objects that display the codes for each lobby in the lobby search results.")]
    private TextMeshProUGUI[] lobbySearchResultId = null;
    [SerializeField, Tooltip("The button that initiates a search for a lobby.")]
    private Button searchButton = null;

    [SerializeField, Tooltip("The input field component that's used for entering a lobby's password when joining a lobby.")]
    private TMP_InputField joinPasswordInputField = null;
    [SerializeField, Tooltip("The button for joining a lobby.")]
    private GameObject joinButton = null;
    [SerializeField, Tooltip("The game-object that displays a message on-screen while the client is in the process of joining a lobby.")]
    private GameObject joiningLobbyMessage = null;

    /// <summary>
    /// True only while the search request is awaited; it blocks repeat searches and stops
    /// SearchCooldown from counting down until the search returns.
    /// </summary>
    private bool isSearchingForALobby = false;
    /// <summary>
    /// Seconds left before another search is allowed. It is set when a search starts but only
    /// counts down after it finishes, so a 2 s search plus the 3 s cooldown keeps the button
    /// disabled for about 5 s.
    /// </summary>
    private float searchCooldownTimer = 0f;
    private float maximumSearchCooldownTimer = createNewLobbyCooldown;

    /// <summary>
    /// Indexed by Convert.ToInt32(HasPassword): element 0 for open lobbies and element 1 for
    /// password-protected ones, so at least two sprites are needed.
    /// </summary>
    [SerializeField, Tooltip("Contains all the icons that show whether or not a lobby is password protected.")]
    private Sprite[] passwordProtectedIcons = null;

    [SerializeField, Tooltip("The base game-object that contains all the current lobby's details.")]
    private GameObject lobbyDetails = null;
    [SerializeField, Tooltip("The text component that displays the lobby's name.")]
    private TextMeshProUGUI connectedLobbyName = null;
    [SerializeField, Tooltip("The text component that displays the lobby's password.")]
    private TextMeshProUGUI connectedLobbyPassword = null;
    /// <summary>
    /// Player-slot arrays: slot 0 shows the host and slot 1 shows a non-host player, as assigned in
    /// RefreshLobbyDetails.
    /// </summary>
    [SerializeField, Tooltip("The parent game-objects that contain all the details about a player in the lobby.")]
    private GameObject[] playerDetails = null;
    [SerializeField, Tooltip("All text components that displays a player's name.")]
    private TextMeshProUGUI[] playerNames = null;
    [SerializeField] Toggle[] readyStateToggleButtons = null;
    [SerializeField, Tooltip("The icons that can represent the players in the lobby.")]
    private Image[] playerIcons = null;
    [SerializeField, Tooltip("A list of icons that can represent a player.")]
    private Sprite[] selectablePlayerIcons = null;

    private UnityEvent onLeaveEvent = new UnityEvent();
    
    /// <summary>
    /// Stops Awake from registering the disconnect callbacks a second time when
    /// DisplayConnectedLobby calls it directly.
    /// </summary>
    private bool callbacksRegisteredWithEvents = false;

    private GameLobby gameLobby = null;
    private MatchmakingSystem matchmakingSystem = null;
    private ErrorMessage errorMessage = null;

    /* PROPERTIES */
    public Toggle[] ReadyStateToggleButtons { get { return readyStateToggleButtons; } private set {} }

    /* METHODS */
    // Virtual Methods
    public override void Open()
    {
        base.Open();

        // Runs even when base.Open returned early because the menu was already active, so the
        // search bar is shown again in that case too.
        searchBarArea.SetActive(true);
    }

    public override void Close()
    {
        base.Close();

        // Clears the selection so that reopening the menu requires picking a lobby again.
        selectedLobbysId = "";
    }

    public void SubscribeToOnLeave(UnityAction callback)
    {
        // Listeners run at the start of OnLeave, before this menu clears the local player's slot.
        onLeaveEvent.AddListener(callback);
    }

    public void OnCreateLobby()
    {
        // Only checks and stages the lobby name; nothing is created until OnConfirmHostingLobby
        // passes the password checks and calls OnHost.
        if (gameLobby.ConnectedLobby != null)
        {
            // Error message: You're already connected to a lobby, cannot create a new one.
            errorMessage.SetMessage("You're already connected to a lobby, cannot create a new one.");
            // On each rejected attempt the host settings area is hidden, so the user returns to
            // the search bar.
            hostSettingsArea.SetActive(false);
            return;
        }

        // Trim(' ') removes only spaces; tabs or other whitespace stay part of the name.
        string inputtedLobbyName = lobbyTextInputField.text.Trim(' ');

        if (string.IsNullOrEmpty(inputtedLobbyName) == true)
        {
            // Error message: Cannot create a lobby without a name.
            errorMessage.SetMessage("Cannot create a lobby without a name.");
            hostSettingsArea.SetActive(false);
            return;
        }
        else if (string.IsNullOrEmpty(inputtedLobbyName) == false && inputtedLobbyName.Length > maximumTextLength)
        {
            // Error message: Name is too long.
            errorMessage.SetMessage($"The lobby name is too long. The maximum length is: {maximumTextLength} characters.");
            hostSettingsArea.SetActive(false);
            return;
        }

        searchBarArea.SetActive(false);
        hostSettingsArea.SetActive(true);

        hostSettings.SetActive(true);
        // OnHost later reads this text as the lobby's name, so this copy is what actually gets
        // hosted.
        lobbyNameSetting.text = inputtedLobbyName;
    }

    public void OnConfirmHostingLobby()
    {
        if (gameLobby.ConnectedLobby != null)
        {
            // Error message: You're already connected to a lobby, cannot create a new one.
            errorMessage.SetMessage("You're already connected to a lobby, cannot create a new one.");
            return;
        }

        string inputtedPassword = hostPasswordInputField.text.Trim(' ');

        // A field made only of spaces, such as "    ", trims to empty and is rejected, while a
        // truly empty field hosts without a password.
        if (hostPasswordInputField.text != "" && string.IsNullOrEmpty(inputtedPassword) == true)
        {
            // Error message: Password is invalid. Lowercase or uppercase letters, and digits are all valid.
            errorMessage.SetMessage("The password is invalid. Lowercase or uppercase letters, and digits are all valid.");
            return;
        }
        else if (string.IsNullOrEmpty(inputtedPassword) == false && inputtedPassword.Length < minimumPasswordLength)
        {
            // Error message: Password is too short.
            errorMessage.SetMessage($"The password is too short. The minimum length is: {minimumPasswordLength} characters.");
            return;
        }

        OnHost(inputtedPassword);
    }

    public void OnCancelHostingLobby()
    {
        // Goes back from the host settings to the search bar without checking or clearing
        // anything.
        hostSettingsArea.SetActive(false);
        searchBarArea.SetActive(true);
    }

    /// <summary>
    /// Temporarily disables the confirm create lobby button and lets it to be used again after the cooldown has finished.
    /// </summary>
    public void StartCreateLobbyCooldown()
    {
        confirmCreateLobbyButton.interactable = false;

        // Stopping the earlier coroutine means repeated calls restart the full wait, instead of
        // letting an older timer re-enable the button early.
        if (createLobbyCooldownCoroutine != null)
        {
            StopCoroutine(createLobbyCooldownCoroutine);
            createLobbyCooldownCoroutine = null;
        }

        createLobbyCooldownCoroutine = StartCoroutine(CreateLobbyCooldown());

        IEnumerator CreateLobbyCooldown()
        {
            yield return new WaitForSeconds(createNewLobbyCooldown);

            confirmCreateLobbyButton.interactable = true;
        }
    }

    public async void OnSearch()
    {
        // Both guards come before any validation, so a click during a search or its cooldown shows
        // no error message.
        if (isSearchingForALobby == true || searchCooldownTimer > 0f) // If they try to search while their already searching or their search is on cooldown, return.
        {
            return;
        }

        if (gameLobby.ConnectedLobby != null)
        {
            errorMessage.SetMessage("Please leave the current lobby before searching for another.");
            return;
        }

        string lobbyName = lobbyTextInputField.text.Trim(' ');

        if (string.IsNullOrEmpty(lobbyName) == true)
        {
            errorMessage.SetMessage("Cannot search for a lobby without a name.");
            return;
        }
        else if (string.IsNullOrEmpty(lobbyName) == false && lobbyName.Length > maximumTextLength)
        {
            errorMessage.SetMessage($"The lobby name is too long. The maximum length is: {maximumTextLength} characters.");
            return;
        }

        isSearchingForALobby = true;
        // The cooldown is set now, but SearchCooldown does not tick it until isSearchingForALobby
        // is cleared after the await.
        searchCooldownTimer = maximumSearchCooldownTimer;
        searchButton.interactable = false;

        searchingMessage.SetActive(true);
        // Passes the typed name with the CONTAINS filter option, not an exact-match option.
        var foundLobbies = await matchmakingSystem.SearchForLobby(lobbyName, Unity.Services.Lobbies.Models.QueryFilter.OpOptions.CONTAINS);
        searchingMessage.SetActive(false);

        isSearchingForALobby = false;

        // ShowLobbies handles null or empty results by showing the "No lobbies were found"
        // message.
        ShowLobbies(foundLobbies);
    }

    public async void OnJoin()
    {
        if (gameLobby.ConnectedLobby != null)
        {
            errorMessage.SetMessage("Please leave the current lobby before joining a new one.");
            return;
        }

        // The selection comes from UI text, so it is trimmed again before the empty check.
        selectedLobbysId = selectedLobbysId.Trim(' ');
        if (string.IsNullOrEmpty(selectedLobbysId))
        {
            errorMessage.SetMessage("Please select a lobby to join.");
            return;
        }

        string lobbyPassword = joinPasswordInputField.text.Trim(' ');

        // Uses the same password rules as hosting: only-spaces input is rejected, and non-empty
        // input needs at least 8 characters.
        if (joinPasswordInputField.text != "" && string.IsNullOrEmpty(lobbyPassword) == true)
        {
            // Error message: Password is invalid. Lowercase or uppercase letters, and digits are all valid.
            errorMessage.SetMessage("The password is invalid. Lowercase or uppercase letters, and digits are all valid.");
            return;
        }
        else if (string.IsNullOrEmpty(lobbyPassword) == false && lobbyPassword.Length < minimumPasswordLength)
        {
            // Error message: Password is too short.
            errorMessage.SetMessage($"The password is too short. The minimum length is: {minimumPasswordLength} characters.");
            return;
        }

        searchBarArea.SetActive(false);
        lobbySearchResultsArea.SetActive(false);

        joiningLobbyMessage.SetActive(true);
        // Authentication is awaited before the join, which uses the selected id and the trimmed
        // password (possibly "").
        await matchmakingSystem.Authenticate();
        await gameLobby.JoinGame(selectedLobbysId, lobbyPassword);
        joiningLobbyMessage.SetActive(false);

        // Success is judged only by ConnectedLobby being set afterwards. On failure both search
        // areas come back and the selection is kept, so the user can retry.
        if (gameLobby.ConnectedLobby != null)
        {
            lobbySearchResultsArea.SetActive(false);
            selectedLobbysId = "";

            lobbyDetails.SetActive(true);
            lobbyTextInputField.text = "";

            RefreshLobbyDetails();
        }
        else
        {
            searchBarArea.SetActive(true);
            lobbySearchResultsArea.SetActive(true);
        }
    }

    public void OnSelectLobby(TextMeshProUGUI lobbyIdUIElement)
    {
        // Receives the id text element of the clicked result; the password field and join button
        // only appear once a lobby has been selected.
        selectedLobbysId = lobbyIdUIElement.text.Trim(' ');
        joinPasswordInputField.gameObject.SetActive(true);
        joinButton.SetActive(true);
    }

    public void DisplayConnectedLobby()
    {
        // Calling Awake directly resolves the references and callbacks even if Unity has not
        // awakened this object yet.
        Awake();

        if (!gameLobby || gameLobby.ConnectedLobby == null)
        {
            return;
        }

        // Open also opens any inactive parent menu through Menu's toggle logic before the lobby
        // details are shown.
        Open();
        searchBarArea.SetActive(false);

        lobbyDetails.SetActive(true);
        RefreshLobbyDetails();
    }

    public void OnReady()
    {
        gameLobby.ReadyUp();
    }

    /// <summary>
    /// Does not contact GameLobby itself; leaving is left to the subscribed listeners, and this
    /// method only resets the local slot and the UI areas.
    /// </summary>
    public void OnLeave()
    {
        onLeaveEvent?.Invoke();

        // The slot cleared is the one MatchmakingSystem reports for the local player.
        ResetPlayerDetails(matchmakingSystem.PlayerIndex);

        lobbyDetails.SetActive(false);
        searchBarArea.SetActive(true);
    }

    /// <summary>
    /// Displays the details for all the lobbies that were able to be found.
    /// </summary>
    /// <param name="searchResults">The list of lobbies that were able to be found.</param>
    public void ShowLobbies(List<Lobby> searchResults)
    {
        hostSettingsArea.SetActive(false);
        lobbyDetails.SetActive(false);
        lobbySearchResultsArea.SetActive(true);

        selectedLobbysId = "";
        joinPasswordInputField.gameObject.SetActive(false);
        joinButton.SetActive(false);

        // The loop runs over the UI slots, not the results. With 3 slots and 5 results the first 3
        // are shown; with 3 slots and 1 result, slot 0 is filled and slots 1 and 2 are hidden.
        for (int i = 0; i < lobbySearchResults.Length; i++)
        {
            if (searchResults == null || searchResults.Count == 0 || i >= searchResults.Count)
            {
                lobbySearchResults[i].SetActive(false);
                continue;
            }

            // The "no results" message is hidden as soon as any result is shown.
            searchResultsMessage.gameObject.SetActive(false);
            lobbySearchResults[i].SetActive(true);

            lobbySearchResultName[i].text = searchResults[i].Name;
            lobbySearchResultLockedIcon[i].sprite = passwordProtectedIcons[Convert.ToInt32(searchResults[i].HasPassword)];
            // Shows current over maximum players, for example "1/2".
            lobbySearchResultPlayerCount[i].text = searchResults[i].Players.Count.ToString() + "/" + searchResults[i].MaxPlayers.ToString();
            lobbySearchResultId[i].text = searchResults[i].Id;
        }

        if (searchResults == null || searchResults.Count == 0)
        {
            searchResultsMessage.gameObject.SetActive(true);
            searchResultsMessage.text = "No lobbies were found";
        }
    }

    public void ReadyStateChanged(int playerIndex, bool readyState){
        // Ignores an index past the end of the array or a slot without a toggle.
        if (playerIndex >= readyStateToggleButtons.Length || readyStateToggleButtons[playerIndex] == null) {
            return;
        }
        
        // Setting isOn through the property also raises the toggle's onValueChanged event.
        readyStateToggleButtons[playerIndex].isOn = readyState;
    }

    public void RefreshLobbyDetails()
    {
        if (!gameLobby || gameLobby.ConnectedLobby == null)
        {
            return;
        }

        connectedLobbyName.text = "Name: " + gameLobby.ConnectedLobby.Name;

        List<Unity.Services.Lobbies.Models.Player> connectedLobbyPlayers = gameLobby.ConnectedLobby.Players;
        foreach (Unity.Services.Lobbies.Models.Player player in connectedLobbyPlayers)
        {
            // Players without data, or missing either the name key or the network id key, are
            // skipped and their slot is left unchanged.
            if (player.Data == null || player.Data.ContainsKey(gameLobby.PlayerNameKey) == false || player.Data.ContainsKey(gameLobby.PlayersNetworkIdKey) == false)
            {
                continue;
            }

            // The host goes to slot 0 and every other player to slot 1; with more than two
            // players, later ones overwrite slot 1.
            int playerIndex = 0;
            if (player.Id != gameLobby.ConnectedLobby.HostId)
            {
                playerIndex = 1;
            }

            if (playerDetails[playerIndex] == null)
            {
                continue;
            }

            playerDetails[playerIndex].SetActive(true);

            playerNames[playerIndex].text = player.Data[gameLobby.PlayerNameKey].Value;
            // Icons are chosen by slot, not by player, so the host gets the first sprite and the
            // other player the second.
            playerIcons[playerIndex].sprite = selectablePlayerIcons[playerIndex];
        }
    }

    protected override void Awake()
    {
        base.Awake();

        if (!gameLobby)
        {
            // Each reference prefers the singleton and falls back to searching the scene.
            gameLobby = GameLobby.Singleton ?? FindAnyObjectByType<GameLobby>();
        }
        if (!matchmakingSystem)
        {
            matchmakingSystem = MatchmakingSystem.Singleton ?? FindAnyObjectByType<MatchmakingSystem>();
        }
        if (!errorMessage)
        {
            errorMessage = ErrorMessage.Singleton ?? FindAnyObjectByType<ErrorMessage>();
        }

        if (callbacksRegisteredWithEvents == false)
        {
            // A local disconnect hides the lobby details and also clears their text and both
            // player slots.
            gameLobby.SubscribeToClientDisconnected(DisconnectCallback);
            gameLobby.SubscribeToClientDisconnected(ClearLobbyDetails);

            gameLobby.SubscribeToAnotherClientDisconnected(AnotherClientDisconnected);

            callbacksRegisteredWithEvents = true;
        }
    }

    protected override void Start()
    {
        base.Start();
    }

    protected override void Update()
    {
        base.Update();
        // Ticks the search cooldown every frame while the menu is active.
        SearchCooldown();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Stops the create-lobby cooldown, and the field is reset so no stale handle remains.
        StopAllCoroutines();
        createLobbyCooldownCoroutine = null;
    }

    /* PRIVATE */
    private async void OnHost(string lobbyPassword)
    {
        // Repeats the connected check, because OnHost is awaited later and the state may have
        // changed.
        if (gameLobby.ConnectedLobby != null)
        {
            return;
        }

        hostSettings.SetActive(false);

        hostingLobbyMessage.SetActive(true);
        await matchmakingSystem.Authenticate();
        // The lobby name comes from the text OnCreateLobby copied into lobbyNameSetting.
        await gameLobby.HostGame(lobbyNameSetting.text, lobbyPassword);
        hostingLobbyMessage.SetActive(false);

        if (gameLobby.ConnectedLobby != null)
        {
            lobbySearchResultsArea.SetActive(false);
            hostSettingsArea.SetActive(false);

            lobbyDetails.SetActive(true);
            // Shows the password as typed; with no password the label reads "Password: ".
            connectedLobbyPassword.text = "Password: " + lobbyPassword;

            selectedLobbysId = "";
            lobbyTextInputField.text = "";

            RefreshLobbyDetails();
        }
        else
        {
            // On failure the host settings come back so the user can try again.
            hostSettings.SetActive(true);
        }
    }

    private void AnotherClientDisconnected(ulong playerNetworkId)
    {
        // ConnectedPlayers maps a network id to a slot index; ids not in the map are ignored.
        if (gameLobby.ConnectedPlayers.ContainsKey(playerNetworkId) == false)
        {
            return;
        }

        gameLobby.ConnectedPlayers.TryGetValue(playerNetworkId, out int playerIndex);
        ResetPlayerDetails(playerIndex);
    }

    private void DisconnectCallback(ulong clientsNetworkID)
    {
        // Unity's object check skips either area once it has been destroyed.
        if (lobbyDetails)
        {
            lobbyDetails.SetActive(false);
        }
        if (searchBarArea)
        {
            searchBarArea.SetActive(true);
        }
    }

    private void ResetPlayerDetails(int playerIndex)
    {
        // Each array is bounds- and null-checked separately. The slot goes back to the "Player"
        // label, loses its icon, has its ready toggle turned off, and is hidden.
        if (playerIndex < playerNames.Length && playerNames[playerIndex] != null)
        {
            playerNames[playerIndex].text = "Player";
        }
        if (playerIndex < playerIcons.Length && playerIcons[playerIndex] != null)
        {
            playerIcons[playerIndex].sprite = null;
        }

        ReadyStateChanged(playerIndex, false);

        if (playerIndex < playerDetails.Length && playerDetails[playerIndex] != null)
        {
            playerDetails[playerIndex].SetActive(false);
        }
    }

    private void ClearLobbyDetails(ulong clientsNetworkID)
    {
        lobbyTextInputField.text = "";
        connectedLobbyName.text = "";
        connectedLobbyPassword.text = "";

        // Clears both slots that RefreshLobbyDetails can fill.
        ResetPlayerDetails(0);
        ResetPlayerDetails(1);
    }

    private void SearchCooldown()
    {
        if (isSearchingForALobby == false)
        {
            // The button is re-enabled on the frame the timer reaches zero or below; about 180
            // frames for 3 s at 60 fps. A slightly negative leftover still passes OnSearch's > 0f
            // check.
            if (searchCooldownTimer > 0)
            {
                searchCooldownTimer -= Time.deltaTime;

                if (searchCooldownTimer <= 0 && searchButton)
                {
                    searchButton.interactable = true;
                }
            }
        }
    }
}
