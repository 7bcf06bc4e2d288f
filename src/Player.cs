using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;
using MutatorNamespace;

/// <summary>
/// Class that represents a player in the game.
/// </summary>
public class Player : NetworkBehaviour
{
    /////////////////
    /*-DATA FIELDS-*/
    /////////////////
    /// <summary>
    /// The event that's invoked when a power-up state changes.
    /// </summary>
    public UnityEvent<int, int, bool> PowerUpStateChanged { get; private set; } = new UnityEvent<int, int, bool>();

    /// <summary>
    /// The amount of time this player was taking their turn for during the match.
    /// </summary>
    public float TimePlaying { get; private set; } = 0f;

    /// <summary>
    /// The average amount of time this player took to complete a turn during the match.
    /// </summary>
    public float AverageTimePerTurn { get; private set; } = 0f;

    /// <summary>
    /// The highest amount of points this player has scored with a single line during the match.
    /// </summary>
    public int LongestScoringLine { get; private set; } = 0;

    /// <summary>
    /// The most amount of points this player scored in one turn during the match.
    /// </summary>
    public int MostPointsInATurn { get; private set; } = 0;

    /// <summary>
    /// The longest streak of successful scoring lines, during the match, that this player achieved.
    /// </summary>
    public int HighestScoreStreak { get; private set; } = 0;

    /// <summary>
    /// The highest streak of successful blocking lines, during the match, that this player achieved.
    /// </summary>
    public int HighestBlockStreak { get; private set; } = 0;

    /// <summary>
    /// The total amount of power-ups this player used during the match.
    /// </summary>
    public int PowerUpsUsed { get; private set; } = 0;

    /// <summary>
    /// The public properties read these fields and their setters are empty, so these inspector
    /// values are the only source of each player's identity.
    /// </summary>
    [SerializeField, Tooltip("The player's alias when referring to them.")] private string playerName = ""; // /!\: WARNING: THIS NEEDS TO REMAIN SERIALISED ! /!\
    [SerializeField, Tooltip("The player's unique numerical identifier.")] private int index = 0;            // /!\: WARNING: THIS NEEDS TO REMAIN SERIALISED ! /!\
    [SerializeField, Tooltip("The type of counter associated with this player.")] private GameObject counter = null; // /!\: WARNING: THIS NEEDS TO REMAIN SERIALISED ! /!\
    [SerializeField, Tooltip("An image that represents the player's counter type.")] private Sprite sprite = null;     // /!\: WARNING: THIS NEEDS TO REMAIN SERIALISED ! /!\
    [SerializeField, Tooltip("The cursor that's associated with the player's counter type.")] private Texture2D cursorTexture = null; // /!\: WARNING: THIS NEEDS TO REMAIN SERIALISED ! /!\
    [SerializeField, Tooltip("The colour of this player's counters.")] private Color counterColour = Color.red;     // /!\: WARNING: THIS NEEDS TO REMAIN SERIALISED ! /!\

    /*-The name of the player.-*/
    public string Name { get { return playerName; } private set { } }

    /*-The id of the player.-*/
    public int Index { get { return index; } private set { } }

    /*-The type of counter this player has.-*/
    public GameObject Counter { get { return counter; } private set { } }

    /*-An image of the player's counter type.-*/
    public Sprite Sprite { get { return sprite; } private set { } }

    /*-The image for the player's cursor.-*/
    public Texture2D CursorTexture { get { return cursorTexture; } private set { } }

    /*-The colour of this player's counters.-*/
    public Color CounterColour { get { return counterColour; } private set { counterColour = value; } }
    /// <summary>
    /// Accumulates only while isTakingTurn is set, and is folded into TimePlaying when the timer is
    /// turned off.
    /// </summary>
    private bool isTakingTurn = false;                                              // Flag for whether or not this player is taking their turn.
    private float timeTakenThisTurn = 0f;                                           // Stores the amount of time this player took to take a turn.
    private int pointsScoredThisTurn = 0;                                           // Stores the amount of points this player scored this turn.
    /*-The total amount of points this player has scored during the match.-*/
    public NetworkVariable<int> Score { get; private set; } = new NetworkVariable<int>(0);

    /*-The current scoring streak of this player.-*/
    public NetworkVariable<int> ScoreStreak { get; private set; } = new NetworkVariable<int>(0);

    /*-The current blocking streak of this player.-*/
    public NetworkVariable<int> BlockStreak { get; private set; } = new NetworkVariable<int>(0);
    /// <summary>
    /// The streak value is appended after the label, so a streak of 3 shows "Score Streak: +3".
    /// </summary>
    private const string scoreStreakLabel = "Score Streak: +";                      // A string used to refer to the text label in which the score streak of this player is stored.
    private const string blockStreakLabel = "Block Streak: +";                      // A string used to refer to the text label in which the block streak of this player is stored.
    private Text scoreText = null;                                                  // Text element that displays the amount of points scored this player has thus far.
    [SerializeField, Tooltip("The text element that displays this player's current scoring streak.")] private TextMeshProUGUI scoreStreakText = null;
    [SerializeField, Tooltip("The text element that displays this player's current scoring streak.")] private TextMeshProUGUI blockStreakText = null;
    private AudioSource audioSource = null;                                         // Plays sounds associated with this player's counter type.
    [SerializeField, Tooltip("The sound to play when a scoring line is created.")] private AudioClip scoringLineCreated = null;
    [SerializeField] private float scoringLineCreatedVolume = 0.92f; // Audio volume setting for when a scoring line is created.
    [SerializeField, Tooltip("The sound to play when a scoring line is created.")] private AudioClip scoringLineBlocked = null;
    [SerializeField] private float scoringLineBlockedVolume = 0.72f; // Audio volume setting for when a scoring line is blocked.

    /*-The player that made the last scoring line throughout the match.-*/
    public static Player LastScorer { get; private set; } = null;

    /*-The player that made the last blocking line throughout the match.-*/
    public static Player LastBlocker { get; private set; } = null;

    /// <summary>
    /// Indexed by PowerUpIndex, with a null slot for each power-up that is not held.
    /// </summary>
    public IInteractiveMutator[] PowerUps { get { return collectedPowerUps; } private set { } } // The array of power-ups this player has collected.
    /*-The power-up this player has selected to use. "null" if none was selected-*/
    public IInteractiveMutator SelectedPowerUp { get { return selectedPowerUpIndex == -1 ? null : collectedPowerUps[selectedPowerUpIndex]; } private set { selectedPowerUpIndex = value == null ? -1 : value.PowerUpIndex; } }
    /// <summary>
    /// A value of -1 means nothing is selected. Any other value is a slot in collectedPowerUps.
    /// </summary>
    private int selectedPowerUpIndex = -1; // The index used to determined which power-up is currently selected.
    /// <summary>
    /// Sized by InteractiveTypes.Count, so every PowerUpIndex must be below that count.
    /// </summary>
    private IInteractiveMutator[] collectedPowerUps = new IInteractiveMutator[(int)Mutator.InteractiveTypes.Count]; // Store the power-ups collected by the player.
    private MutatorManager mutatorManager = null;     // Reference to the mutator-manager for the match.
    // Flag that keep track of whether or not this player has a power-up available in this match.
    private NetworkVariable<bool> canBridge = new NetworkVariable<bool>(false); // Whether or not this player has acquired the 'Bridge Gap' power-up.
    /// <summary>
    /// These are written only when the instance is not a joining client. Joining clients receive
    /// the values through sync.
    /// </summary>
    private NetworkVariable<bool> canBomb = new NetworkVariable<bool>(false);   // Whether or not this player has acquired the 'Bomb' power-up.
    private NetworkVariable<bool> canFling = new NetworkVariable<bool>(false);  // Whether or not this player has acquired the 'Fling' power-up.

    /*-Whether or not this player has acquired the 'Bridge Gap' power-up.-*/
    public bool CanBridge { get { return canBridge.Value; } private set { canBridge.Value = value; } }

    /*-Whether or not this player has acquired the 'Bomb' power-up.-*/
    public bool CanBomb { get { return canBomb.Value; } private set { canBomb.Value = value; } }

    /*-Whether or not this player has acquired the 'Fling' power-up.-*/
    public bool CanFling { get { return canFling.Value; } private set { canFling.Value = value; } }
    
    private GameManager gameManager = null;           // Reference to the game-manager for the match.
    private CursorScript cursorScript = null;         // Reference to the active cursor-script attached to the player.
    [SerializeField, Tooltip("The game-object that displays the game-over menu.")] private GameOverMenu gameOverMenu = null; // Reference to the game-over menu for the match.

    /////////////////////
    /*-SYNC FUNCTIONS-*/
    /////////////////////
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // This runs online. Offline, OnNetworkSpawn never runs, so Awake initialises the variables
        // instead.
        InitialiseNetworkVariables();
    }

    ////////////////////
    /*-POWER-UP FUNC-*/
    ////////////////////
    /*-Attempts to make the player collect the given power-up.-*/
    public void Collect(IInteractiveMutator powerUp)
    {
        if (powerUp == null)
            return;

        // Collecting a type that is already held overwrites its slot, so a player holds at most
        // one of each type.
        collectedPowerUps[powerUp.PowerUpIndex] = powerUp; // Collect the power-up.
        SetPowerUpBool(powerUp.PowerUpIndex, true);        // Update the matching flag.
        // Only the index is sent, and each joining client takes its own instance from
        // mutatorManager.
        if (MatchmakingSystem.IsHostClient)
        {
            CollectJoiningClientRpc(powerUp.PowerUpIndex);
        }
    }

    /*-Returns whether or not the player has the desired power-up.  False by default-*/
    public bool HasPowerUp(int powerUpIndex)
    {
        // The index must lie between 0 and Count-1. A value of -1 or anything larger throws.
        if (collectedPowerUps[powerUpIndex] == null) return false;
        else return true;
    }

    /*-Allows the player to select the desired power-up.-*/
    public void SelectPowerUp(int powerUpIndex)
    {
        // If the player selected a negative index or a slot without a power-up, then they're trying to deselect it. 
        if (powerUpIndex == -1 || collectedPowerUps[powerUpIndex] == null) selectedPowerUpIndex = -1;
        // Otherwise, the player is selecting a new power-up.
        else selectedPowerUpIndex = powerUpIndex;
    }

    /*-Tells the server which power-up the given player has selected.-*/
    [ServerRpc(RequireOwnership = false)]
    public void SelectPowerUpServerRpc(string player, int powerUpIndex)
    {
        // Any client may call this. A name other than "Cross" or "Circle" is ignored.
        if (player == "Cross")
        {
            gameManager.Cross.SelectPowerUp(powerUpIndex);
        }
        else if (player == "Circle")
        {
            gameManager.Circle.SelectPowerUp(powerUpIndex);
        }
    }

    /*-Attempts to use the selected power-up on the pressed tile.-*/
    public bool UsePowerUp(int pressedTile, ref bool placeCounterAfterUse)
    {
        if (SelectedPowerUp == null || collectedPowerUps[selectedPowerUpIndex] == null) return false;

        // Store whether or not the power-up was successfully used.
        bool usedPowerUp = collectedPowerUps[selectedPowerUpIndex].Use(pressedTile, ref placeCounterAfterUse);

        // A failed Use leaves the power-up held and selected, and PowerUpsUsed is unchanged.
        if (!usedPowerUp) return false; // If the power-up could not be used, then end the function here.

        // Otherwise, lock in the results of the power-up's use.

        PowerUpsUsed++;

        // Turn off the power-up usabke flag of the used power-up.
        SetPowerUpBool(selectedPowerUpIndex, false);

        // Remove the power-up from the player's hand.
        RemovePowerUp(selectedPowerUpIndex);

        cursorScript.ChangeHelperIcon(null); // Disable the cursor's power-up helper icon.

        // Always true at this point.
        return usedPowerUp;
    }

    /*-Removes a power-up from the player's hand.-*/
    public void RemovePowerUp(int powerUpIndex)
    {
        // The message is sent before the local removal, including for -1. The receiving side
        // returns early on the host, so it never loops back.
        if (MatchmakingSystem.IsHostClient)
        {
            RemovePowerUpJoiningClientRpc(powerUpIndex); // Tell all joining clients to also remove that power-up.
        }

        // If the given power-up index is -1, remove all of the player's power-ups.
        if (powerUpIndex == -1)
        {
            // Clear the power-up array.
            collectedPowerUps = new IInteractiveMutator[(int)Mutator.InteractiveTypes.Count];
            // The array is replaced rather than cleared, so a PowerUps array fetched earlier still
            // holds the old entries.
            selectedPowerUpIndex = -1;

            // Update the flags.
            if (!MatchmakingSystem.IsJoiningClient)
            {
                // Joining clients cannot write these flags and receive them from the host.
                canBridge.Value = false;
                canBomb.Value = false;
                canFling.Value = false;
            }
            // Passing -1 makes every listening mutator darken its icon for this player.
            PowerUpStateChanged?.Invoke(index, powerUpIndex, false);
        }
        else // The power-up index is valid.
        {
            // If there is no power up to remove in the given index then return.
            if (powerUpIndex >= collectedPowerUps.Length || collectedPowerUps[powerUpIndex] == null) return;

            // Set the matching flag to false.
            if (!MatchmakingSystem.IsJoiningClient)
            {
                // SetPowerUpBool also raises PowerUpStateChanged. On joining clients, the client
                // RPC raises it instead.
                SetPowerUpBool(powerUpIndex, false);
            }

            // Clear the power-up index if removing the power-up that's currently selected.
            if (powerUpIndex == selectedPowerUpIndex) selectedPowerUpIndex = -1;

            // The selection is reset first, so SelectedPowerUp never reads a cleared slot.
            collectedPowerUps[powerUpIndex] = null; // Clear the power-up index
        }
    }

    /*-Updates the player's score counter by the points they scored.-*/
    public void ScorePoints(int scoringMoveType, int pointsScored)
    {
        // Scores are decided only here. Joining clients update through the OnValueChanged
        // handlers.
        if (MatchmakingSystem.IsJoiningClient) return;
        switch(scoringMoveType)
        {
            // Logic for changes to the game state that occur if a scoring line is made.
            case (int)Solutions.ScoringMoveType.ScoringLine:
                // The bonus uses the streak before this line is counted. A 4-point line on a
                // streak of 2 adds 6, and the streak then becomes 3.
                Score.Value += pointsScored + ScoreStreak.Value; // Update the player's score.
                if (pointsScored > LongestScoringLine)
                    LongestScoringLine = pointsScored;           // Update the longest line stat, if needed.
                SetScoreStreak(scoringMoveType);                 // Update the game's score streak system.
                PlayScoringLineSoundGlobal(scoringMoveType, scoringLineCreated, scoringLineCreatedVolume);
                break;
            // Logic for changes to the game state that occur if a blocking line is made.
            case (int)Solutions.ScoringMoveType.BlockedLine:
                // A block is worth 1 plus the current block streak, whatever pointsScored is. It
                // does not touch LongestScoringLine.
                Score.Value += 1 + BlockStreak.Value; // Update the player's score.
                SetScoreStreak(scoringMoveType);     // Update the game's score streak system.
                PlayScoringLineSoundGlobal(scoringMoveType, scoringLineBlocked, scoringLineBlockedVolume);
                break;
            case (int)Solutions.ScoringMoveType.NoScore:
                Score.Value += pointsScored;
                break;
            // Logic for changes to the game state that occur if a player activates a "bomb" power-up.
            default:
                // Makes this player LastScorer without changing any streak value.
                LastScorer = this; // This player will always get the power-up if they activated the "bomb".
                Score.Value += pointsScored; // Update the player's score.
                break;
        }

        // Adds raw points only, without any streak bonus. For blocks this is pointsScored, not the
        // 1 plus streak added to Score.
        pointsScoredThisTurn += pointsScored; // Update the score for this turn.

        // Update the "Most Points in A Turn" match statistic if needed.
        if (pointsScoredThisTurn > MostPointsInATurn)
            MostPointsInATurn = pointsScoredThisTurn;
        
        RefreshScoreText(); // Update the score text on the HUD.
    }

    /*-Enables or disables the timer that tracks the amount of time this player spends during their turn.-*/
    public void ToggleTimer(bool enabled)
    {
        // Time moves into TimePlaying only on disable. Enabling twice in a row keeps adding to the
        // same turn.
        if (!enabled)
        {
            TimePlaying += timeTakenThisTurn; // Update the total time played during the match.
            timeTakenThisTurn = 0f;           // Clear the timer for the previous turn.
        }

        isTakingTurn = enabled;               // Update the taking-turn flag.
    }

    ////////////////////
    /*-MONO FUNCTIONS-*/
    ////////////////////
    private void Awake()
    {
        // Offline, OnNetworkSpawn never runs, so the variables are reset here.
        if(!MatchmakingSystem.IsOnline)
        {
            InitialiseNetworkVariables();
        }

        audioSource = GetComponent<AudioSource>();
    }

    private void Start()
    {
        // Objects with these tags must exist when Start runs. Otherwise GetComponent is called on
        // null and throws.
        FindComponents();

        // Attach relevant event-responses to the player from the game-manager and mutator-manager.
        gameManager.EndTurnEvent += TurnEndedCallback;
        gameManager.MatchEndEvent.AddListener(MatchEndedCallback);
        gameManager.GameResetEvent.AddListener(GameResetCallback);
        // Every mutator receives every event and filters it by index.
        PowerUpStateChanged.AddListener(((IInteractiveMutator)mutatorManager.BridgeGapPowerUp).PowerUpStateChanged);
        PowerUpStateChanged.AddListener(((IInteractiveMutator)mutatorManager.BombPowerUp).PowerUpStateChanged);
        PowerUpStateChanged.AddListener(((IInteractiveMutator)mutatorManager.FlingPowerUp).PowerUpStateChanged);
    }

    private void Update()
    {
        UpdateTimeSpentPlaying();
    }

    ////////////////////
    /*-PRIVATE METHOD-*/
    ////////////////////
    /*-Grabs the required component references.-*/
    private void FindComponents()
    {
        // The tag comes from the player's name, so a player named "Cross" needs an object tagged
        // "Cross Score".
        scoreText = GameObject.FindGameObjectWithTag(playerName + " Score").GetComponent<Text>();
        cursorScript = GameObject.FindGameObjectWithTag("Cursor Helper Icon").GetComponent<CursorScript>();
        gameManager = GameObject.FindGameObjectWithTag("Game Manager").GetComponent<GameManager>();
        mutatorManager = GameObject.FindGameObjectWithTag("Mutator Manager").GetComponent<MutatorManager>();
    }

    /*-Clears match data for variables like score and streaks.-*/
    private void InitialiseNetworkVariables()
    {
        // Joining clients never write these values and only subscribe, so their display follows
        // the host.
        if (MatchmakingSystem.IsJoiningClient)
        {
            Score.OnValueChanged += ScoreChanged;
            ScoreStreak.OnValueChanged += ScoreStreakChanged;
            BlockStreak.OnValueChanged += BlockStreakChanged;
        }
        else
        {
            Score.Value = 0;
            ScoreStreak.Value = 0;
            BlockStreak.Value = 0;
            canBridge.Value = false;
            canBomb.Value = false;
            canFling.Value = false;
        }
    }
    /*-Changes the appropriate flag for a power-up availability.-*/
    private void SetPowerUpBool(int powerUpIndex, bool newValue)
    {
        if (MatchmakingSystem.IsJoiningClient) return;
        switch (powerUpIndex)
        {
            // This index-to-flag mapping must match the switch in CollectJoiningClientRpc.
            case 0: canBridge.Value = newValue; break;
            case 1: canBomb.Value = newValue; break;
            case 2: canFling.Value = newValue; break;
        }
        // The event fires even for an index outside 0 to 2, although no flag changes.
        PowerUpStateChanged?.Invoke(index, powerUpIndex, newValue);
    }

    /*-Updates the game's score streak system.-*/
    private void SetScoreStreak(int scoringMoveType)
    {
        // Logic for changes to the game state that occur if a scoring line is made.
        if (scoringMoveType == (int)Solutions.ScoringMoveType.ScoringLine)
        {
            // If there's no player that currently has a score streak then this player will.
            if (!LastScorer)
            {
                // This only covers the first ever scorer. The check below then skips resetting,
                // because LastScorer is this player.
                LastScorer = this;
            }

            // If there IS a player that currently has a score streak, then reset their streak and update this player's streak. 
            if(LastScorer != this)
            {
                // Another player's line breaks the previous scorer's streak. Their text is set
                // directly because only joining clients subscribe to OnValueChanged.
                LastScorer.ScoreStreak.Value = 0;
                LastScorer.scoreStreakText.text = scoreStreakLabel + LastScorer.ScoreStreak.Value.ToString();
            }

            LastScorer = this;
            // A first line raises the streak to 1, but that line earned no bonus because 580 read
            // the old value of 0.
            ScoreStreak.Value++;

            // Set the 'Score Streak' match statistic.
            if (HighestScoreStreak < ScoreStreak.Value)
            {
                HighestScoreStreak = ScoreStreak.Value;
            }

            scoreStreakText.text = scoreStreakLabel + ScoreStreak.Value.ToString();
        }
        // Logic for changes to the game state that occur if a blocking line is made.
        else if(scoringMoveType == (int)Solutions.ScoringMoveType.BlockedLine)
        {
            // If there's no player that currently has a block streak then this player will.
            if (!LastBlocker)
            {
                LastBlocker = this;
            }

            // If there IS a player that currently has a block streak, 
            // then reset their streak and update this player's streak. 
            if (LastBlocker != this)
            {
                // A block by another player breaks the previous blocker's streak, and their text
                // is set directly for the same reason.
                LastBlocker.BlockStreak.Value = 0;
                LastBlocker.blockStreakText.text = blockStreakLabel + LastBlocker.BlockStreak.Value.ToString();
            }

            LastBlocker = this;
            BlockStreak.Value++;

            // Set the 'Block Streak' match statistic.
            if (HighestBlockStreak < BlockStreak.Value)
            {
                HighestBlockStreak = BlockStreak.Value;
            }

            blockStreakText.text = blockStreakLabel + BlockStreak.Value.ToString();
        }
    }

    /*-Updates the score display and statistics when the synchronised score changes.-*/
    private void ScoreChanged(int oldScore, int newScore)
    {
        // Runs only on joining clients, through the subscription in InitialiseNetworkVariables.
        gameOverMenu.UpdateMatchStatistic((int)GameOverMenu.MatchStatistic.StatisticType.Score);
        RefreshScoreText();
    }

    /*-Updates the score-streak display and statistics when the synchronised score streak changes.-*/
    private void ScoreStreakChanged(int oldStreak, int newStreak)
    {
        // Joining clients track the highest-streak statistic here, because SetScoreStreak runs
        // only on the host.
        if (HighestScoreStreak < ScoreStreak.Value)
        {
            HighestScoreStreak = ScoreStreak.Value;
            gameOverMenu.UpdateMatchStatistic(6);
        }

        scoreStreakText.text = scoreStreakLabel + newStreak.ToString();
    }

    /*-Updates the block-streak display and statistics when the synchronised block streak changes.-*/
    private void BlockStreakChanged(int oldStreak, int newStreak)
    {
        if (HighestBlockStreak < BlockStreak.Value)
        {
            HighestBlockStreak = BlockStreak.Value;
            gameOverMenu.UpdateMatchStatistic((int)GameOverMenu.MatchStatistic.StatisticType.HighestBlockStreak);
        }

        blockStreakText.text = blockStreakLabel + newStreak.ToString();
    }

    /*-Updates the score countdown displayed in the panel corresponding to this player.-*/
    private void RefreshScoreText()
    {
        scoreText.text = Score.Value.ToString();
    }

    /*-Updates the score-streak countdown displayed in the panel corresponding to this player.-*/
    private void RefreshScoreStreakTexts()
    {
        scoreStreakText.text = scoreStreakLabel + ScoreStreak.Value.ToString();
        blockStreakText.text = blockStreakLabel + BlockStreak.Value.ToString();
    }

    /*-Updates the amount of time this player has spent playing since the match started.-*/
    private void UpdateTimeSpentPlaying()
    {
        // Time is tracked only by the host or offline. Joining clients keep TimePlaying at zero.
        if (MatchmakingSystem.IsJoiningClient || !isTakingTurn) return;

        timeTakenThisTurn += Time.deltaTime;
    }

    /*-Tells the server to tell all joining clients to collect the given power-up.-*/
    [ClientRpc]
    private void CollectJoiningClientRpc(int powerUpIndex)
    {
        // Make the joining client collect their own power-up.
        if (MatchmakingSystem.IsHostClient) return;

        // Interface references cannot be sent, so each index is resolved to this client's own
        // mutator instance.
        switch (powerUpIndex)
        {
            case 0: collectedPowerUps[powerUpIndex] = mutatorManager.BridgeGapPowerUp; break;
            case 1: collectedPowerUps[powerUpIndex] = mutatorManager.BombPowerUp;      break;
            case 2: collectedPowerUps[powerUpIndex] = mutatorManager.FlingPowerUp;     break;
        }
        PowerUpStateChanged?.Invoke(index, powerUpIndex, true);
    }

    /*-Tells all joining clients to remove the given power-up. -*/
    [ClientRpc]
    private void RemovePowerUpJoiningClientRpc(int powerUpIndex)
    {
        // Remove the power-up on the joining client's side.
        if (MatchmakingSystem.IsHostClient) return;

        // On a joining client, RemovePowerUp skips SetPowerUpBool, so the event is raised on the
        // next line. For -1 it is raised twice.
        RemovePowerUp(powerUpIndex);
        PowerUpStateChanged?.Invoke(index, powerUpIndex, false);
    }


    /*-Resets the all the match statistics relating to the player's score.-*/
    private void ResetScore()
    {
        LongestScoringLine = 0;
        pointsScoredThisTurn = 0;
        MostPointsInATurn = 0;
        HighestScoreStreak = 0;
        HighestBlockStreak = 0;

        // These are static, so both players' resets clear them, and repeating the clear has no
        // extra effect.
        LastScorer = null;
        LastBlocker = null;

        // Joining clients clear their local statistics but leave the synced values to the host.
        if (MatchmakingSystem.IsJoiningClient) return;

        Score.Value = 0;
        ScoreStreak.Value = 0;
        BlockStreak.Value = 0;
        RefreshScoreText();
        RefreshScoreStreakTexts();
    }

    /*-Resets the match statistics relating to the player's time.-*/
    private void RestartTimer()
    {
        if (MatchmakingSystem.IsJoiningClient) return;

        TimePlaying = 0f;
        timeTakenThisTurn = 0f;
        AverageTimePerTurn = 0f;

        // The timer is stopped here. GameResetCallback restarts it for whoever holds the turn.
        isTakingTurn = false;
    }

    ////////////////////
    /*-COROUTINE CALL-*/
    ////////////////////
    /*-Clears the score points accumulated within the array at the last turn.-*/
    private void TurnEndedCallback()
    {
        pointsScoredThisTurn = 0;
    }

    /*-Updates the total amount of time played during the match after the game ends.-*/
    private void MatchEndedCallback()
    {
        // Turn counts both players' turns, so half of it is taken as this player's share. For
        // example, 60 seconds over 10 turns gives 60 / 5 = 12 seconds.
        AverageTimePerTurn = TimePlaying / (gameManager.Turn * 0.5f);
    }

    /*-Resets the match statistics relating to the player's time.-*/
    private void GameResetCallback()
    {
        ResetScore();
        RestartTimer();
        PowerUpsUsed = 0;
        
        // After a reset, the player whose turn it is resumes timing immediately.
        if(gameManager.WhoseTurnIsIt == this)
        {
            ToggleTimer(true);
        }
    }

    /*-Plays the given scoring sound with local-feedback.-*/
    private void PlayScoringLineSoundLocal(AudioClip scoringLineSound, float volume)
    {
        audioSource.clip = scoringLineSound;// Set the sound that is going to play.
        // The per-sound volume is scaled by the global setting, so 0.92 at 50% plays at 0.46.
        volume *= OptionsMenu.SFXVolume; // Multiply the volume by the current general volume setting.
        audioSource.volume = volume;       // Set the volume.
        audioSource.Play();                // Play the sound.
    }

    /*-Allows all clients to play a sound indicating a scoring move was made.-*/
    private void PlayScoringLineSoundGlobal(int scoringMoveType, AudioClip scoringLineSound, float volume)
    {
        // Offline the sound plays locally, and online the host broadcasts it. Joining clients
        // never reach this, because ScorePoints returns first for them.
        if(!MatchmakingSystem.IsOnline)
        {
            PlayScoringLineSoundLocal(scoringLineSound, volume); // Play the scoring sound for the player.
        }
        else if(MatchmakingSystem.IsHostClient)
        {
            // The clip is not sent. Each client picks from its own serialized clips by move type.
            PlayScoringLineSoundClientRpc(scoringMoveType, volume); // Play the scoring sound for all players.
        }
    }

    /*-Plays the given scoring sound locally to all clients.-*/
    [ClientRpc]
    private void PlayScoringLineSoundClientRpc(int scoringMoveType, float volume)
    {
        // Play the sound matching the scoring move for the player.
        AudioClip scoringLineSound = null;
        switch (scoringMoveType)
        {
            // Logic for changes to the game state that occur if a scoring line is made.
            case (int)Solutions.ScoringMoveType.ScoringLine:
                scoringLineSound = scoringLineCreated;
                break;
            // Logic for changes to the game state that occur if a blocking line is made.
            case (int)Solutions.ScoringMoveType.BlockedLine:
                scoringLineSound = scoringLineBlocked;
                break;
            // Any other move type falls back to the line-created sound.
            default:
                scoringLineSound = scoringLineCreated;
                break;
        }
        PlayScoringLineSoundLocal(scoringLineSound, volume);
    }
}
