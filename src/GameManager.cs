using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using MutatorNamespace;

/// <summary>
/// This drives turn order, end-of-match detection, counter grouping and border drawing at match
/// end, and resets. Online, the host processes turns and relays results through ClientRpcs, while
/// joining clients return early from TakeTurn and PlaceCounter.
/// </summary>
public class GameManager : NetworkBehaviour
{
    public float MatchTime { get; private set; } = 0f;
    public int Turn { get; private set; } = 1;
    public int NextPlayersTurn { get; private set; } = -1;
    public Player Cross { get; private set; } = null;
    public Player Circle { get; private set; } = null;
    public Player WhoseTurnIsIt { get { return whoseTurnIsIt; } private set { whoseTurnIsIt = value; } }
    public Player ChosenPlayer { get; private set; } = null;
    public int PlayerCount { get; private set; } = 0;
    public Cell[] Cells { get; private set; } = null;
    public int TotalTileCount { get; private set; } = 0;
    public bool OnlineMatch { get; private set; } = false;
    public delegate void EndTurnEventDelegate();
    public EndTurnEventDelegate EndTurnEvent { get; set; } = null;
    public UnityEvent MatchEndEvent { get; set; } = new();
    public UnityEvent GameResetEvent { get; set; } = new();
    public bool GameOver { get; private set; } = false;
    public static Vector3 CounterOffset { get; private set; } = Vector3.back;
    public static Vector3 VFXOffset { get; private set; } = Vector3.back * 2f;
    public delegate System.Collections.IEnumerator EndTurnCoroutineDelegate();
    private Player whoseTurnIsIt = null;
    private TextMeshProUGUI currentTurnNumberText = null;

    [SerializeField]
    [Tooltip("The UI text elements that displays how much score is needed to end a match.")]
    private TextMeshProUGUI scoreToWinText = null;
    private const int scoreToWin = 20; 

    [SerializeField]
    [Tooltip("The UI text element that displays the maximum number of turns allowed in a match before it ends.")]
    private TextMeshProUGUI maximumTurnsText = null;
    private const int maximumTurns = 250;

    [SerializeField]
    private GameObject[] cellObjects = null;
    /// <summary>
    /// A null inner array is a group that was merged away. A null slot inside a group is free
    /// capacity.
    /// </summary>
    private Cell[][] cellGroups = new Cell[0][];
    private Cell[][] outlineGroups = new Cell[0][];
    [SerializeField]
    private GameObject tileBorder = null;
    /// <summary>
    /// This holds every border piece instantiated by DrawBorder so RestartGame can destroy them.
    /// </summary>
    private LinkedList<GameObject> groupBorder = new LinkedList<GameObject>();

    private TextMeshProUGUI tileCoordinatesText = null;

    [SerializeField]
    [Tooltip("The button within the side-panel that restarts the match.")]
    private GameObject sidePanelRestartButton = null;

    [SerializeField]
    [Tooltip("The UI text element that shows if the highlighted counter's name.")]
    private TextMeshProUGUI counterNameText = null;

    [SerializeField]
    [Tooltip("The UI text element that shows if the highlighted counter's type.")]
    private TextMeshProUGUI counterTypeText = null;

    [SerializeField]
    [Tooltip("The UI text element that shows if the highlighted counter's weight.")]
    private TextMeshProUGUI counterWeightText = null;

    [SerializeField]
    [Tooltip("The UI text element that shows if the highlighted counter's owner.")]
    private TextMeshProUGUI counterOwnerText = null;

    [SerializeField]
    [Tooltip("The UI text element that shows if the highlighted counter is tethered.")]
    private TextMeshProUGUI counterTetherStateText = null;

    bool processingEndTurnEvent = false;

    private bool registeredEventCallbacks = false;

    private bool endMatchRPCSent = false;

    private LoadingScreen loadingScreen = null;

    private Animator tileGridAnimator = null;

    private Solutions solutionsScript = null;
    private CursorScript cursorScript = null;

    [SerializeField]
    [Tooltip("The UI element that displays the results of a match once it's finished.")]
    private GameOverMenu gameOverMenu = null;

    private Animator sidePanelAnimator = null;
    private Timeline timeline = null;
    private MutatorManager mutatorManager = null;
    [SerializeField]
    private SelectionWheel powerUpWheel = null;
    private GameLobby gameLobby = null;
    private MatchmakingSystem matchmakingSystem = null;

    // Awake is called when the script instance is being loaded.
    void Awake()
    {
        // This must run first, because Cross, Circle and the text elements used below are looked
        // up here by tag.
        FindComponents();

        // Each Cell's Index equals its position in Cells, and DrawBorder and ShowCounterProperties
        // look cells up by that index.
        Cells = new Cell[cellObjects.Length];
        int index = 0;
        foreach (var tile in cellObjects)
        {
            Cells[index] = tile.GetComponent<Cell>();
            Cells[index].Index = index;
            index++;
        }

        TotalTileCount = index;

        // Figure out how many players are playing this match.
        PlayerCount = MatchmakingSystem.IsOnline ? matchmakingSystem.ConnectedClients + 1 : MatchmakingSystem.MinimumGamePlayers;

        // Enforces the game to always start with the cross player.
        whoseTurnIsIt = Cross;

        // Tell the game who's turn is up next.
        NextPlayersTurn = whoseTurnIsIt.Index == Cross.Index ? Circle.Index : Cross.Index;

        // Update check-mate score display.
        scoreToWinText.text += scoreToWin.ToString();

        // Update the maximum number of turns allowed in a match.
        maximumTurnsText.text += maximumTurns.ToString();

        OnlineMatch = MatchmakingSystem.IsOnline;

        MatchTime = 0.0f;

        // Figure out which player (if any) the local client is representing.
        if (MatchmakingSystem.IsHostClient)
        {
            ChosenPlayer = Cross;
        }
        else if(MatchmakingSystem.IsJoiningClient)
        {
            ChosenPlayer = Circle;
        }

        //Set match timeline end turn event.
        EndTurnEvent = EndTurn;

        // Increase time scale to make the game faster.
        Time.timeScale = 1.3f;

        PlaySpawnAnimationsAfterLoading();
    }

    // Start is called just before any of the Update methods is called the first time.
    void Start()
    {
        // The flag prevents a second subscription. Offline, there may be no lobby at all.
        if (gameLobby && !registeredEventCallbacks)
        {
            gameLobby.SubscribeToAnotherClientDisconnected(PlayerDisconnectedCallback);
            registeredEventCallbacks = true;
        }

        UpdateTileStatesLocal();
        // Cross's timer starts first because Cross always takes the first turn.
        Cross.ToggleTimer(true);

        if (MatchmakingSystem.IsOnline)
        {
            sidePanelRestartButton.SetActive(false);
        }
    }

    // Update is called every frame, if the MonoBehaviour is enabled.
    void Update()
    {
        // Updates the end match visualisations when an online match is finished.
        if (GameOver)
        {
            // The host sends this once per match; endMatchRPCSent is cleared in RestartGame.
            // EndMatchClientRpc returns early on the host, which has already run EndMatch.
            if (MatchmakingSystem.IsHostClient && !endMatchRPCSent)
            {
                EndMatchClientRpc();
                gameOverMenu.MatchEnded();
                endMatchRPCSent = true;
            }
        }
        else
        {
            // Time.deltaTime is scaled by the 1.3 time scale set in Awake, so MatchTime advances
            // about 1.3 seconds per real second.
            MatchTime += Time.deltaTime;
            HandlePowerUpWheelInput();
        }
    }

    void FindComponents()
    {
        solutionsScript = GetComponent<Solutions>();
        Cross = GameObject.FindGameObjectWithTag("Cross Player").GetComponent<Player>();
        Circle = GameObject.FindGameObjectWithTag("Circle Player").GetComponent<Player>();
        mutatorManager = GameObject.FindGameObjectWithTag("Mutator Manager").GetComponent<MutatorManager>();
        gameLobby = GameLobby.Singleton ?? FindAnyObjectByType<GameLobby>();
        cursorScript = GameObject.FindGameObjectWithTag("Cursor Helper Icon").GetComponent<CursorScript>();
        currentTurnNumberText = GameObject.FindGameObjectWithTag("Current Turn Number").GetComponent<TextMeshProUGUI>();
        timeline = GameObject.FindGameObjectWithTag("Timeline").GetComponent<Timeline>();
        matchmakingSystem = FindFirstObjectByType<MatchmakingSystem>();
        tileCoordinatesText = GameObject.FindGameObjectWithTag("Tile Coordinates").GetComponent<TextMeshProUGUI>();
        loadingScreen = FindFirstObjectByType<LoadingScreen>();
        sidePanelAnimator = GameObject.FindGameObjectWithTag("Side Panel").GetComponent<Animator>();
        tileGridAnimator = GameObject.FindGameObjectWithTag("Tile Grid").GetComponent<Animator>();
    }

    /// <summary>
    /// The disconnected ID is not used; only the remaining connection count decides whether the
    /// match ends.
    /// </summary>
    void PlayerDisconnectedCallback(ulong disconnectedPlayerNetworkID)
    {
        // End the match once too few players remain connected.
        if (!GameOver && matchmakingSystem.ConnectedClients < matchmakingSystem.MinimumConnectedPlayers)
        {
            EndMatch();
        }
    }

    private async Task PlaySpawnAnimationsAfterLoading()
    {
        int timesWaited = 0;

        // While the game is loading give that process time to complete.
        while (loadingScreen && !loadingScreen.FinishedLoading)
        {
            // The loop waits one second at a time for up to ten tries, then opens the panels
            // anyway. Without a loading screen it opens them immediately.
            await Task.Delay(1000);

            ++timesWaited;

            // Wait 10 seconds, and then just play the animations.
            if (timesWaited >= 10)
                break;
        }

        // Open the side panel by modifying its animator.
        sidePanelAnimator.SetBool("Open", true);

        // Open the tile grid by modifying its animator.
        tileGridAnimator.SetBool("Open", true);
    }

    /// <summary>
    /// The flag is set before the first await, so a second call made while scores are still
    /// calculating returns at once. TakeTurn also refuses input while the flag is set. Both exit
    /// paths clear it.
    /// </summary>
    private async void EndTurn()
    {
        // This method should only be called once per host and every active joining client.
        if (processingEndTurnEvent)
            return;

        processingEndTurnEvent = true;

        // Wait until the score calculations have completed.
        await solutionsScript.WaitForScoresToCalculate();

        /* 
         At this point in the method, scores have been calculated, so check for a victory.
         Since A victory can happen when a player loses some points; we assume its the player taking their turn
         that wins the match.
         */

        // Check to see if a player has won the match, or it is a draw.
        if (GameOverThresholdReached())
        {
            EndMatch();
            processingEndTurnEvent = false;
            return;
        }
        else
        {
            // Increment turn count.
            Turn += 1;
            currentTurnNumberText.text = Turn.ToString();
        }

        // Pass a turn between the two players.
        whoseTurnIsIt.ToggleTimer(false);
        whoseTurnIsIt = whoseTurnIsIt == Cross ? Circle : Cross;
        whoseTurnIsIt.ToggleTimer(true);

        // Tell the game who's turn is up next.
        NextPlayersTurn = whoseTurnIsIt.Index == Cross.Index ? Circle.Index : Cross.Index;

        // After the turn, reset the player to null selected power-up.
        if(!MatchmakingSystem.IsOnline)
        {
            // This runs only offline, where both players share one wheel and cursor. -1 clears the
            // selection of the player now taking the turn.
            whoseTurnIsIt.SelectPowerUp(-1);
            powerUpWheel.RefreshPowerUpIcons();
            powerUpWheel.RefreshBackButton();
            cursorScript.ChangeHelperIcon(null);
            cursorScript.UpdateCursor();
        }

        processingEndTurnEvent = false;
    }

    [ClientRpc]
    void EndTurnClientRpc()
    {
        // EndTurnEvent is EndTurn, assigned in Awake. A ClientRpc body also runs on the host, so
        // the host ends its turn through this call too.
        EndTurnEvent();
    }

    // Returns true if the GameOver win-condition has been met.
    bool GameOverThresholdReached()
    {
        // This is checked before Turn is incremented. Turn starts at 1 and reaches 250 after turn
        // 249 ends, so the check succeeds at the end of turn 250 and no more than 250 turns are
        // played.
        if(Cross.Score.Value >= scoreToWin || Circle.Score.Value >= scoreToWin || Turn >= maximumTurns)
            return true;

        return false;
    }

    /// <summary>
    /// MatchEndEvent fires while GameOver is still false, so listeners that read GameOver see
    /// false.
    /// </summary>
    async void EndMatch()
    {
        MatchEndEvent?.Invoke();

        // Setting this stops the match timer and wheel input in Update, makes TakeTurn refuse
        // input, and lets the host send the end-of-match RPC.
        GameOver = true;

        // Attempt to prevent a minor audio bug by delaying the closing.
        if (MatchmakingSystem.IsJoiningClient)
            await Task.Delay(1000);

        // Show the game over menu with the appropriate colour/message - winner and background colour.
        string matchOutcome = GetMatchResults(out Color backgroundColour);

        // Update the UI with the correct background colour and match outcome.
        gameOverMenu.DisplayMatchOutcome(matchOutcome, backgroundColour);

        // Merge the groups of counters, and outline them with the border display.
        MergeTileGroups();
        // The order matters. Merging settles each cell's GroupIndex, the outline pass reads those
        // values, and DrawBorder reads the outline arrays that pass builds.
        GetGroupOutline();
        DrawBorder();

        // When ending an online match, the host should return to the main menu.
        if (MatchmakingSystem.IsOnline && MatchmakingSystem.IsHostClient)
        {
            DespawnRuntimeNetworkObjects();
            await matchmakingSystem.LoadMainMenu(false, LoadSceneMode.Additive, false);
        }

        // Interactive mutator statics are cleared when a match ends as well as in RestartGame.
        IInteractiveMutator.ResetStaticVariables();
    }

    [ClientRpc]
    void EndMatchClientRpc()
    {
        // If this application is a server/host, it should have already processed the method.
        if (MatchmakingSystem.IsHostClient)
            return;

        EndMatch();
    }

    /// <summary>
    /// Equal scores give "Draw" with a white background.
    /// </summary>
    string GetMatchResults(out Color backgroundColour)
    {
        backgroundColour = Color.white;

        if (Cross.Score.Value > Circle.Score.Value)
        {
            backgroundColour = Cross.CounterColour;
            return Cross.Name;
        }
        else if (Circle.Score.Value > Cross.Score.Value)
        {
            backgroundColour = Circle.CounterColour;
            return Circle.Name;
        }
        else if (Cross.Score.Value == Circle.Score.Value)
            return "Draw";
        else
            return "";
    }

    void RestartGame()
    {
        GameOver = false;
        
        // Cross always starts a match, both at load time and after a reset.
        whoseTurnIsIt = Cross;
        NextPlayersTurn = Circle.Index;

        Turn = 1;
        currentTurnNumberText.text = Turn.ToString();
        MatchTime = 0.0f;
        processingEndTurnEvent = false;
        endMatchRPCSent = false;

        timeline.InitialiseTimeline();

        // Reset mutator state.
        mutatorManager.RemoveAllPowerUps();
        mutatorManager.ResetAllMutators();

        // Refresh power-up wheel so it contains the new mutator objects.
        powerUpWheel.RefreshPowerUpIcons();
        powerUpWheel.RefreshBackButton();

        // Destroy all of the existing counters in the scene.
        Counter.DestroyAllCounters();

        // Reset the the counter's type flags to that of an empty counter.
        Counter.ResetStaticVariables();

        // Stop any lingering animation coroutines from the previous match.
        StopAllCoroutines();

        // Make sure the Solutions script doesn't have lingering RPCs and coroutines running.
        solutionsScript.MatchResetCallback();

        // Stop all mutators that have interactive coroutines; ensures the pool is restored.
        IInteractiveMutator.ResetStaticVariables();

        // Turn off the game over menu.
        gameOverMenu.Close();

        // Remove the border display from the old match, and mark the grouped tiles as ungrouped.
        for (LinkedListNode<GameObject> node = groupBorder.First; groupBorder.Count > 0; node = groupBorder.First)
        {
            // First is read again on every pass because the node just removed is no longer in the
            // list. The loop stops when the list is empty.
            Destroy(node.Value);
            groupBorder.Remove(node);
        }
        // Groups are marked ungrouped (-1) before ClearGroups drops the only arrays that reference
        // these cells.
        for (int index = 0; index < cellGroups.Length; ++index)
        {
            for (int i = 0; cellGroups[index] != null && i < cellGroups[index].Length; ++i)
            {
                if(cellGroups[index][i])
                {
                    cellGroups[index][i].GroupIndex = -1;
                }
            }
        }
        ClearGroups();

        // Re-enable the grid tiles.
        UpdateTileStatesLocal();

        // Although the static fields of the Counter class are reset, I don't explicitly do the same for the GameManager.
        GameResetEvent?.Invoke();
    }

    /// <summary>
    /// RequireOwnership is off so a joining client that does not own this object can ask the server
    /// to broadcast the reset.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    void ResetGameServerRpc()
    {
        ResetGameClientRpc();
    }

    [ClientRpc]
    void ResetGameClientRpc()
    {
        RestartGame();
    }

    void HandlePowerUpWheelInput()
    {
        // OnMouseDown events.
        if (Input.GetMouseButtonDown(1))
        {
            powerUpWheel.gameObject.SetActive(true);
            powerUpWheel.gameObject.transform.position = Input.mousePosition;
        }

        // OnMouseUp events.
        if (Input.GetMouseButtonUp(1))
        {
            // Now actually set the power that was highlighted.
            powerUpWheel.SelectOption();

            // Online, the wheel acts for the local client's player; offline, it acts for the
            // player whose turn it is.
            Player player = MatchmakingSystem.IsOnline ? ChosenPlayer : whoseTurnIsIt;

            // Display the tiles that the power-up can be used on.
            if (player.SelectedPowerUp != null)
            {
                player.SelectedPowerUp.ToggleTiles();
            }
            else
            {
                UpdateTileStatesLocal();
            }

            // Remove the helper icon from the cursor - every mutator gets a cursor change at the start of the turn.
            if (player.SelectedPowerUp == null)
            {
                cursorScript.ChangeHelperIcon(null);
            }
        }
    }

    // Used on either the server side, or a single player instance of the game. 
    public void ResetGame()
    {
        // Online game logic.
        if (gameLobby && gameLobby.ConnectedLobby != null && MatchmakingSystem.IsOnline)
        {
            // The host broadcasts the reset directly, and a joining client routes it through the
            // server. Offline, or without a connected lobby, it resets locally.
            if (MatchmakingSystem.IsHostClient)
            {
                ResetGameClientRpc();
            }
            else if (MatchmakingSystem.IsJoiningClient)
            {
                ResetGameServerRpc();
            }
        }
        else
        {
            RestartGame();
        }
    }

    /// <summary>
    /// A group's array is fixed-size, and null entries are free slots. Only counters tagged as
    /// active or inactive Cross or Circle are grouped. A cell joins the group of the first
    /// neighbour found by AlreadyInGroup; groups that touch each other are joined later by
    /// MergeTileGroups.
    /// </summary>
    public void AddToTileGroup(Cell cell)
    {
        /* Ignore the tile if it is irrelevant. */
        
        // No Counter at this tile.
        if (!cell.Counter || (!cell.Counter.CompareTag("Cross") && !cell.Counter.CompareTag("Circle") && !cell.Counter.CompareTag("InactiveCross") && !cell.Counter.CompareTag("InactiveCircle")))
        {
            return;
        }

        /* Perform the relevant logic. */

        // There are no cell groups, therefore a new one must be added.
        if (cellGroups.Length == 0)
        {
            cellGroups = new Cell[1][];
            cellGroups[0] = new Cell[2];
            cellGroups[0][0] = cell;
            cell.GroupIndex = 0;
        }
        // There are some cell groups, so we must check the neighbours of the cell to be added.
        else
        {
            Cell neighbourCell = AlreadyInGroup(ref cell);

            // No part of this group exists yet.
            if (neighbourCell == null)
            {
                // A new outer array is one longer than the old one. Null entries are carried over
                // as null, so existing groups keep the same indices.
                Cell[][] originalGroups = cellGroups;
                cellGroups = new Cell[cellGroups.Length + 1][];
                // Create deep copy of the groups array.
                for (int index = 0; index < originalGroups.Length; ++index)
                {
                    if (originalGroups[index] == null)
                        continue;

                    cellGroups[index] = new Cell[originalGroups[index].Length];
                    originalGroups[index].CopyTo(cellGroups[index], 0);
                }
                // Create the new group with the new cell.
                int lastIndex = cellGroups.Length - 1;
                cellGroups[lastIndex] = new Cell[2];
                cellGroups[lastIndex][0] = cell;
                cell.GroupIndex = lastIndex;
            }
            // At least part of this group exists, so we must add the reference cell to its group.
            else
            {
                // Find the cell group that the neighbour cell belongs to.
                for (int i = 0; i < cellGroups.Length; ++i)
                {
                    if (cellGroups[i] == null)
                        continue;
                    
                    for (int j = 0; j < cellGroups[i].Length; ++j)
                    {
                        if(cellGroups[i][j] == null)
                            continue;

                        if (cellGroups[i][j] && cellGroups[i][j].Index == neighbourCell.Index)
                        {
                            int freeIndex = GetFirstFreeIndex(cellGroups[i]);
                            if (freeIndex != -1)
                            {
                                cellGroups[i][freeIndex] = cell;
                                cell.GroupIndex = i;
                                return;
                            }
                            else
                            {
                                Cell[] temporary = cellGroups[i];
                                // The group doubles when full. For example, a full group of 2
                                // grows to 4 and the new cell goes into slot 2.
                                cellGroups[i] = new Cell[cellGroups[i].Length * 2];
                                temporary.CopyTo(cellGroups[i], 0);
                                cellGroups[i][GetFirstFreeIndex(cellGroups[i])] = cell;
                                cell.GroupIndex = i;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A cell is listed once, when its first orthogonal neighbour found in the order Up, Left,
    /// Down, Right exists and is ungrouped. A side with no neighbour cell does not count.
    /// </summary>
    public void GetGroupOutline()
    {
        outlineGroups = new Cell[cellGroups.Length][];
        for (int i = 0; i < cellGroups.Length; i++)
        {
            int index = 0;
            if (cellGroups[i] != null)
            {
                outlineGroups[i] = new Cell[cellGroups[i].Length];
                for (int j = 0; j < cellGroups[i].Length; j++)
                {
                    if (cellGroups[i][j] != null)
                    {
                        if (index == outlineGroups[i].Length)
                        {
                            DoubleArrayLength(ref outlineGroups[i]);
                        }

                        // Check Up Neighbour.
                        if (cellGroups[i][j].Up.cell != null && cellGroups[i][j].Up.cell.GroupIndex == -1)
                        {
                            outlineGroups[i][index++] = cellGroups[i][j];
                        }
                        // Check Left Neighbour.
                        else if (cellGroups[i][j].Left.cell != null && cellGroups[i][j].Left.cell.GroupIndex == -1)
                        {
                            outlineGroups[i][index++] = cellGroups[i][j];
                        }
                        // Check Down Neighbour.
                        else if (cellGroups[i][j].Down.cell != null && cellGroups[i][j].Down.cell.GroupIndex == -1)
                        {
                            outlineGroups[i][index++] = cellGroups[i][j];
                        }
                        // Check Right Neighbour.
                        else if (cellGroups[i][j].Right.cell != null && cellGroups[i][j].Right.cell.GroupIndex == -1)
                        {
                            outlineGroups[i][index++] = cellGroups[i][j];
                        }
                    }
                }
            }
        }
    }

    [ClientRpc]
    public void GetGroupOutlineClientRpc()
    {
        GetGroupOutline();
    }

    /// <summary>
    /// The border takes Cross's red or Circle's blue depending on the last scorer. If LastScorer is
    /// neither player, the prefab keeps whatever colour it already had.
    /// </summary>
    public void DrawBorder()
    {
        // Colour the border to match the player who scored last.
        if(Player.LastScorer == Cross)
        {
            tileBorder.GetComponent<UnityEngine.UI.Image>().color = Color.red;
        }
        else if(Player.LastScorer == Circle)
        {
            tileBorder.GetComponent<UnityEngine.UI.Image>().color = new Color(0.0f, 0.5f, 1.0f);
        }

        // A piece is drawn on each side whose neighbour is ungrouped or in another group. No piece
        // is drawn where the grid ends.
        for (int i = 0; i < outlineGroups.Length; ++i)
        {
            if (outlineGroups[i] != null)
            {
                Transform canvasTransform = GameObject.FindGameObjectWithTag("Canvas").transform;
                for (int a = 0; a < outlineGroups[i].Length; a++)
                {
                    if(outlineGroups[i][a] == null || outlineGroups[i][a].Index >= Cells.Length || !Cells[outlineGroups[i][a].Index])
                            continue;

                    // Check Up Neighbour.
                    if (Cells[outlineGroups[i][a].Index].Up.cell && (Cells[outlineGroups[i][a].Index].Up.cell.GroupIndex == -1 || Cells[outlineGroups[i][a].Index].Up.cell.GroupIndex != outlineGroups[i][a].GroupIndex))
                    {
                        // Pieces sit one eighth of the cell sprite's width from the cell centre; a
                        // 128-pixel sprite gives 16 units. Top and bottom pieces are rotated,
                        // while left and right pieces use the prefab's own orientation.
                        groupBorder.AddLast(Instantiate(tileBorder, outlineGroups[i][a].transform.position + (Vector3.up * outlineGroups[i][a].GetComponent<UnityEngine.UI.Image>().sprite.rect.width * 0.125f), Quaternion.LookRotation(Vector3.forward, Vector3.left), canvasTransform));
                    }
                    // Check Right Neighbour.
                    if (Cells[outlineGroups[i][a].Index].Right.cell && (Cells[outlineGroups[i][a].Index].Right.cell.GroupIndex == -1 ||  Cells[outlineGroups[i][a].Index].Right.cell.GroupIndex != outlineGroups[i][a].GroupIndex))
                    {
                        groupBorder.AddLast(Instantiate(tileBorder, outlineGroups[i][a].transform.position + (Vector3.right * outlineGroups[i][a].GetComponent<UnityEngine.UI.Image>().sprite.rect.width * 0.125f), Quaternion.identity, canvasTransform));
                    }
                    // Check Down Neighbour.
                    if (Cells[outlineGroups[i][a].Index].Down.cell && (Cells[outlineGroups[i][a].Index].Down.cell.GroupIndex == -1 ||  Cells[outlineGroups[i][a].Index].Down.cell.GroupIndex != outlineGroups[i][a].GroupIndex))
                    {
                        groupBorder.AddLast(Instantiate(tileBorder, outlineGroups[i][a].transform.position + (Vector3.down * outlineGroups[i][a].GetComponent<UnityEngine.UI.Image>().sprite.rect.width * 0.125f), Quaternion.LookRotation(Vector3.forward, Vector3.left), canvasTransform));
                    }
                    // Check Left Neighbour.
                    if (Cells[outlineGroups[i][a].Index].Left.cell && (Cells[outlineGroups[i][a].Index].Left.cell.GroupIndex == -1 ||  Cells[outlineGroups[i][a].Index].Left.cell.GroupIndex != outlineGroups[i][a].GroupIndex))
                    {
                        groupBorder.AddLast( Instantiate(tileBorder, outlineGroups[i][a].transform.position + (Vector3.left * outlineGroups[i][a].GetComponent<UnityEngine.UI.Image>().sprite.rect.width * 0.125f), Quaternion.identity, canvasTransform));
                    }
                }
            }
        }
    }

    [ClientRpc]
    public void DrawBorderClientRpc()
    {
        DrawBorder();
    }

    public void ClearGroups()
    {
        cellGroups = new Cell[0][];
        outlineGroups = new Cell[0][];
    }

    /// <summary>
    /// An empty playerTakingTurn skips the name check, as in local play. Turns are refused during
    /// the end-turn process, after the game is over, or while counters are moving.
    /// </summary>
    public void TakeTurn(string playerTakingTurn, int pressedTileIndex)
    {
        // If this application is an online joining client, it doesn't need to process the method.
        if (MatchmakingSystem.IsJoiningClient)
            return;

        // Disallow taking turns when scores are being updated.
        if (GameOver || processingEndTurnEvent || Counter.AreAnyCountersMoving)
            return;

        // Make sure that if its online, the correct player is taking their turn.
        if(playerTakingTurn != "" && playerTakingTurn != whoseTurnIsIt.Name)
        {
            return;
        }

        bool automaticallyPlaced = false;
        bool powerUpUsed = false;

        // Player is trying to use a power-up.
        if (whoseTurnIsIt.SelectedPowerUp != null)
        {
            // Determines if the power was used correctly or not.
            powerUpUsed = whoseTurnIsIt.UsePowerUp(pressedTileIndex, ref automaticallyPlaced);
            if (!powerUpUsed)
            {
                // The power-up wasn't used on the correct tile.
                return;
            }
        }

        bool counterPlaced = false;

        // Player is picking where to place a counter unless it has been automatically placed by the Wand mutator.
        if (automaticallyPlaced || (VerifyCounterPlacement(pressedTileIndex) && (!powerUpUsed || automaticallyPlaced)))
        {
            PlaceCounter(pressedTileIndex);
            counterPlaced = true;
        }

        // Nothing happened this turn: no counter was placed and no power-up was used.
        if (!counterPlaced && !powerUpUsed)
        {
            return;
        }

        // Checks the state of counters' group-ings.
        solutionsScript.CheckForScoringLine(Cells[pressedTileIndex], true);

        /* Post turn logic. */
        if (!MatchmakingSystem.IsOnline)
        {
            EndTurnEvent();
        }
        else if (MatchmakingSystem.IsHostClient)
        {
            EndTurnClientRpc();
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void TakeTurnServerRpc(string playerTakingTurn, int pressedTileIndex)
    {
        TakeTurn(playerTakingTurn, pressedTileIndex);
    }

    /// <summary>
    /// The power-up is collected before the player's counter is placed, so the item in that cell is
    /// credited to the current player and its object destroyed first.
    /// </summary>
    public void PlaceCounter(int pressedTileIndex)
    {
        // If this application is an online joining client, it doesn't need to process the method.
        if (MatchmakingSystem.IsJoiningClient)
            return;

        CollectPowerUp(pressedTileIndex);
        PlacePlayerCounter(pressedTileIndex);
        UpdateTileStates();
    }

    /// <summary>
    /// A counter needs support. The bottom row, which has no cell below, always accepts one;
    /// otherwise the cell below must hold a counter that is not a power-up.
    /// </summary>
    bool VerifyCounterPlacement(int tileIndex)
    {
        // The cell below the selected one doesn't exist, so its fine to place the counter.
        if (Cells[tileIndex].Down.cell == null)
            return true;

        // The cell below is empty, so there is nothing for the counter to rest on.
        if (!Cells[tileIndex].Down.cell.Counter)
            return false;

        // A power-up in the cell below can't support a counter.
        if (Cells[tileIndex].Down.cell.Counter.CounterType == Counter.CounterTypes.PowerUp)
            return false;

        return true;
    }

    /// <summary>
    /// Only BridgeGap, Bomb and Fling counters are collected; any other counter in the cell is left
    /// in place.
    /// </summary>
    void CollectPowerUp(int powerUpTileIndex)
    {
        // If there's no counter, return immediately.
        if (!Cells[powerUpTileIndex].Counter)
            return;

        if (Cells[powerUpTileIndex].Counter.CompareTag("BridgeGap"))
        {
            whoseTurnIsIt.Collect(mutatorManager.BridgeGapPowerUp);
            Destroy(Cells[powerUpTileIndex].Counter.gameObject);
        }
        else if (Cells[powerUpTileIndex].Counter.CompareTag("Bomb"))
        {
            whoseTurnIsIt.Collect(mutatorManager.BombPowerUp);
            Destroy(Cells[powerUpTileIndex].Counter.gameObject);
        }
        else if (Cells[powerUpTileIndex].Counter.CompareTag("Fling"))
        {
            whoseTurnIsIt.Collect(mutatorManager.FlingPowerUp);
            Destroy(Cells[powerUpTileIndex].Counter.gameObject);
        }
    }

    void PlacePlayerCounter(int playerCounterTileIndex)
    {
        // CounterOffset is one unit along negative z, which places the counter in front of its
        // cell.
        Counter playedCounter = Instantiate(whoseTurnIsIt.Counter, Cells[playerCounterTileIndex].transform.position + CounterOffset, Quaternion.identity).GetComponent<Counter>();

        // The host spawns the counter over the network so clients receive it, and it greys the
        // tile through an RPC that also runs on the host. Offline, owner and tile are set
        // directly.
        if (MatchmakingSystem.IsHostClient)
        {
            playedCounter.GetComponent<NetworkObject>().Spawn();
            playedCounter.SetOwnerClientRpc();
            playedCounter.AssignToTile(playerCounterTileIndex);
            DeactivateTileClientRpc(playerCounterTileIndex);
        }
        else
        {
            playedCounter.SetOwner(whoseTurnIsIt);
            playedCounter.AssignToTile(playerCounterTileIndex);
            Cells[playerCounterTileIndex].ToggleTile(false, Color.grey);
        }

        // Play any animations that the counter needs and update any co-ordinate display to match the counter's inheritted state.
        playedCounter.HandleMovementEvents();
    }

    public void UpdateTileStates()
    {
        if (!MatchmakingSystem.IsOnline)
        {
            UpdateTileStatesLocal();
        }
        else if (MatchmakingSystem.IsHostClient)
        {
            UpdateTileStatesClientRpc();
        }
    }

    void UpdateTileStatesLocal()
    {
        for (int index = 0; index < Cells.Length; index++)
        {
            Cells[index].UpdateInteractableState();
        }
    }

    [ClientRpc]
    void UpdateTileStatesClientRpc()
    {
        UpdateTileStatesLocal();
    }

    [ClientRpc]
    void DeactivateTileClientRpc(int tileIndex)
    {
        Cells[tileIndex].ToggleTile(false, Color.grey);
    }

    public void ShowCounterProperties(bool showInfo, int tileIndex)
    {
        // No point drawing the information without a counter to get info from or a valid index.
        if (tileIndex > Cells.Length || Cells[tileIndex] == null)
        {
            tileCoordinatesText.text = "";
            return;
        }

        tileCoordinatesText.text = Cells[tileIndex].Coordinates;

        // No co-ordinate text to print.
        if (!showInfo || !Cells[tileIndex].Counter)
        {
            counterNameText.gameObject.SetActive(false);
            counterTypeText.gameObject.SetActive(false);
            counterWeightText.gameObject.SetActive(false);
            counterOwnerText.gameObject.SetActive(false);
            counterTetherStateText.gameObject.SetActive(false);
            return;
        }
        // Decide what text should be in the counter coordinate display if any.
        else
        {
            Counter counter = Cells[tileIndex].Counter;

            UpdateStatTextDisplay(counterNameText, counter.Name);
            UpdateStatTextDisplay(counterTypeText, counter.CounterType.ToString());
            UpdateStatTextDisplay(counterWeightText, counter.Rigidbody2D?.mass.ToString());
            UpdateStatTextDisplay(counterOwnerText, counter.Owner ? counter.Owner.Name : "None");
            UpdateStatTextDisplay(counterTetherStateText, counter.IsTethered.ToString());
        }
    }

    /// <summary>
    /// The text before the first ':' acts as the label. For example, "Weight: 1" reactivated with
    /// "2" becomes "Weight: 2". Null, empty or "false" values hide the element instead.
    /// </summary>
    internal static void UpdateStatTextDisplay(TextMeshProUGUI propertyText, string propertyValue)
    {
        // If theres no text, or its a false denoting boolean text, then just turn off the text.
        if (string.IsNullOrEmpty(propertyValue) || propertyValue.ToLower() == "false")
        {
            propertyText.gameObject.SetActive(false);
            return;
        }

        // No need to keep redrawing the text.
        if (propertyText.gameObject.activeInHierarchy)
            return;

        propertyText.gameObject.SetActive(true);

        // If the first text is false (a placeholder i.e. text turned off), remove the placeholder and colon.
        if (propertyText.text.Contains(':'))
            propertyText.text = propertyText.text.Remove(propertyText.text.IndexOf(':'));

        propertyText.text += ": " + propertyValue;
    }

    /// <summary>
    /// Each pass merges at most one pair and then starts over. Every merge nulls one group, so the
    /// loop ends once a pass finds no orthogonal neighbours in different groups.
    /// </summary>
    void MergeTileGroups()
    {
        bool keepMerging = true;
        while (keepMerging)
        {
            keepMerging = MergeTileGroup();
        }
    }

    [ClientRpc]
    void MergeTileGroupsClientRpc()
    {
        MergeTileGroups();
    }

    bool MergeTileGroup()
    {
        if (cellGroups.Length == 0)
        {
            return false;
        }

        for (int i = 0; i < cellGroups.Length; i++)
        {
            if (cellGroups[i] == null)
                continue;

            for (int j = 0; j < cellGroups[i].Length; j++)
            {
                if (cellGroups[i][j] == null)
                    continue;

                for (int k = 0; k < (int)Cell.CellID.Count; k++)
                {
                    Cell neighbour = cellGroups[i][j].AdjacentCells[k].cell;
                    if (!neighbour)
                        continue;

                    // Only merge with groups lying directly up, down, left or right.
                    if (k != (int)Cell.CellID.Left && k != (int)Cell.CellID.Down && k != (int)Cell.CellID.Up && k != (int)Cell.CellID.Right)
                        continue;

                    if (neighbour.GroupIndex == -1)
                        continue;
                    if (cellGroups[i][j].GroupIndex == neighbour.GroupIndex)
                        continue;

                    Cell[] temporary = cellGroups[i];
                    // The merged array has room for both groups, and the neighbour's group is
                    // copied in from the first empty slot. For example, [A,B,null,null] plus
                    // [C,null] gives length 6, with C at index 2: [A,B,C,null,null,null].
                    cellGroups[i] = new Cell[cellGroups[i].Length + cellGroups[neighbour.GroupIndex].Length];
                    temporary.CopyTo(cellGroups[i], 0);
                    cellGroups[neighbour.GroupIndex].CopyTo(cellGroups[i], GetFirstFreeIndex(cellGroups[i]));

                    // The merged-away slot is set to null rather than removed, so every other
                    // group keeps its index and each cell's GroupIndex stays valid. All loops over
                    // cellGroups skip null entries.
                    cellGroups[neighbour.GroupIndex] = null;

                    for (int a = 0; a < cellGroups[i].Length; a++)
                    {
                        if (cellGroups[i][a] != null)
                        {
                            // After a merge, every member is relabelled with the surviving group's
                            // index.
                            cellGroups[i][a].GroupIndex = i;
                        }
                    }
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns -1 when the array has no null slot.
    /// </summary>
    int GetFirstFreeIndex(object[] array)
    {
        for (int i = 0; i < array.Length; i++)
        {
            if (array[i] == null)
            {
                return i;
            }
        }
        return -1;
    }

    private void DoubleArrayLength(ref Cell[] array)
    {
        Cell[] original = array;
        array = new Cell[array.Length * 2];
        original.CopyTo(array, 0);
    }

    /// <summary>
    /// Only network objects with a Counter or TimelineEventGroup anywhere below them, including
    /// inactive children, are despawned.
    /// </summary>
    private void DespawnRuntimeNetworkObjects()
    {
        NetworkObject[] networkObjects = FindObjectsByType<NetworkObject>(FindObjectsSortMode.None);

        foreach (NetworkObject networkObject in networkObjects)
        {
            if (!networkObject.GetComponentInChildren<Counter>(true) && !networkObject.GetComponentInChildren<TimelineEventGroup>(true))
                continue;

            networkObject.Despawn();
        }
    }

    // Returns the first adjacent cell that holds a cross or circle counter, if any.
    static Cell AlreadyInGroup(ref Cell cell)
    {
        // Check Up Neighbour.
        if (cell.Up.cell && cell.Up.cell.Counter && (cell.Up.cell.Counter.CompareTag("Cross") || cell.Up.cell.Counter.CompareTag("Circle")))
        {
            return cell.Up.cell;
        }
        // Check Left Neighbour.
        else if (cell.Left.cell && cell.Left.cell.Counter && (cell.Left.cell.Counter.CompareTag("Cross") || cell.Left.cell.Counter.CompareTag("Circle")))
        {
            return cell.Left.cell;
        }
        // Check Down Neighbour.
        else if (cell.Down.cell && cell.Down.cell.Counter && (cell.Down.cell.Counter.CompareTag("Cross") || cell.Down.cell.Counter.CompareTag("Circle")))
        {
            return cell.Down.cell;
        }
        // Check Right Neighbour.
        else if (cell.Right.cell && cell.Right.cell.Counter && (cell.Right.cell.Counter.CompareTag("Cross") || cell.Right.cell.Counter.CompareTag("Circle")))
        {
            return cell.Right.cell;
        }
        else
        {
            return null;
        }
    }
}
