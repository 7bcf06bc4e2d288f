using Unity.Netcode;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

//This is a derived class of Menu and it's responsible for managing the game over menu.
public class GameOverMenu : Menu
{
    //This is a serializable struct holding the data for individual match statistics.
    [Serializable]
    public struct MatchStatistic
    {
        //This enumerator lists all of the different ways a match statistic could be compared...
        public enum ComparisonMode { None, Lowest, Highest }

        //This enumerator lists all of the different ways a match statistic could be measured...
        public enum Measurement { Number, Time }

        //A variable to store a list of all the current values associated with the match statistic.
        public int[] statisticValues;

        //A list to store the indexes of the best statistics with their particular value
        public List<int> bestValueIndexes;

        //The way the statistic is measured...
        public Measurement measurement;

        //The way the statistic will compare results between Kinectris players. 
        public ComparisonMode comparisonMode;

        //A boolean to check if the statistic's default values are valid and should be included in comparsions. 
        public bool defaultIsAValidValue;

        //An array to store all of the text components that display the statistic's results.
        public TextMeshProUGUI[] textComponents;

        //A constant to store the base number for time measurements.
        public const int baseNumber = 60;

        //This enumerator lists all of the possible types of match statistics.
        public enum StatisticType
        {
            /// <summary>
            /// The order of these entries is the index into matchStatistics, so it has to match the
            /// order in which the "Statistic" tagged objects are found under this menu. Adding,
            /// removing or reordering an entry without moving the matching object shifts every
            /// statistic onto the wrong row.
            /// </summary>
            Turn,
            MatchTime,
            Score,
            LongestLine,
            MostPointsInATurn,
            HighestScoreStreak,
            HighestBlockStreak,
            PowerUpsUsed,
            TimePlaying,
            AverageTimePerTurn
        }

        //This enumerator lists all of the different time suffixes a statistic could be measured in...
        public enum TimeSuffix { S, M, H, Count }

        //This method is called to set a particular value of the match statistic, based on its index.
        public void SetValue(int index, int value)
        {
            //If the statistic doesn't have any values stored, or the index is from beyond the array... 
            if (statisticValues.Length == 0 || index >= statisticValues.Length) return;

            statisticValues[index] = value;

            //If the match statistic doesn't need to compare results...
            if (comparisonMode == ComparisonMode.None) return;

            // The best indexes are rebuilt from scratch on every call, so an earlier leader is
            // dropped once another value beats it. With Highest and values {3, 5} the result is
            // [1]. With {4, 4} it is [0, 1].
            bestValueIndexes.Clear();

            //Automatically marking the statistic's first result as the best one, by default.
            bestValueIndexes.Add(0);

            //Comparing every statistic result to find the current best ones.
            for(int i = 0; i < statisticValues.Length; i++)
            {
                //Checking if the value is already the best one...
                if (bestValueIndexes.Contains(i)) continue;

                //Or if the value is the same as the statistic's current best value.
                if (statisticValues[i] == statisticValues[bestValueIndexes[0]])
                {
                    // Ties with the current best are kept, so every player sharing the best value
                    // gets highlighted.
                    bestValueIndexes.Add(i);
                    continue;
                }

                //Else checking if the value beats the statistic's current best value...
                if ((comparisonMode == ComparisonMode.Lowest && statisticValues[i] < statisticValues[bestValueIndexes[0]]) || (comparisonMode == ComparisonMode.Highest && statisticValues[i] > statisticValues[bestValueIndexes[0]]))
                {
                    // A strictly better value replaces all earlier ties. Later values are then
                    // compared against this new best.
                    bestValueIndexes.Clear();
                    bestValueIndexes.Add(i);
                }
            }
        }
    }

    //A variable referencing the game-object that holds all of the match statistics.
    [Tooltip("The game-object that holds a list of all the different match statistics.")]
    [SerializeField] GameObject statisticsList = null;

    //A variable referencing the text that displays the victory or defeat outcome.
    [Tooltip("The text that displays victory or defeat at the end of a match.")]
    [SerializeField] TextMeshProUGUI outcomeText = null;

    //A variable to reference the game over menu's forground.
    [Tooltip("The game over menu's forground.")]
    [SerializeField] Image foreground = null;

    //A reference to the button that closes the game over menu.
    [Tooltip("The button that's responsible for closing the game over menu.")]
    [SerializeField] Button closeButton = null;

    //A reference to the closeButton's text component.
    [Tooltip("The text component of the button that's responsible for closing the game over menu.")]
    [SerializeField] TextMeshProUGUI closeButtonText = null;

    //A list to store all the text of the close button, depending on the game mode.
    string localCloseButtonText = "Restart";
    /// <summary>
    /// Start picks one of these two strings depending on whether the match is online.
    /// </summary>
    string onlineCloseButtonText = "Return to the Main Menu";

    //A list to store all of the match statistics of the current match.
    MatchStatistic[] matchStatistics = null;

    //A colour to highlight future match statistics, if it's their best value.
    Color bestStatisticColour = Color.yellow;

    //A reference to the game manager for the current match.
    GameManager gameManager = null;

    //A reference to the matchmaking system for the current match.
    MatchmakingSystem matchmakingSystem = null;

    //This method is called internally when the game over menu should open.
    public override void Open() => subMenu.Open();

    //This method is called internally when the game over menu should close.
    public override void Close()
    {
        // This does nothing if the sub-menu is missing or already inactive.
        if (subMenu && subMenu.gameObject.activeInHierarchy)
            subMenu.Close();
    }

    //This method is called to update a specific match statistic for compiling the match at the end of the game.
    public void UpdateMatchStatistic(int statisticIndex)
    {
        //If it's beyond the match statistics' array, return.
        if (statisticIndex >= matchStatistics.Length) return;

        // Only Score and the two streak statistics are refreshed here. Any other index only
        // triggers the redraw below.
        switch ((MatchStatistic.StatisticType)statisticIndex)
        {
            case MatchStatistic.StatisticType.Score:
                // Cross.Index and Circle.Index choose the value slot. SetValue silently ignores
                // any index at or beyond the two slots.
                matchStatistics[statisticIndex].SetValue(gameManager.Cross.Index, gameManager.Cross.Score.Value);
                matchStatistics[statisticIndex].SetValue(gameManager.Circle.Index, gameManager.Circle.Score.Value);
                break;
            case MatchStatistic.StatisticType.HighestScoreStreak:
                matchStatistics[statisticIndex].SetValue(gameManager.Cross.Index, gameManager.Cross.HighestScoreStreak);
                matchStatistics[statisticIndex].SetValue(gameManager.Circle.Index, gameManager.Circle.HighestScoreStreak);
                break;
            case MatchStatistic.StatisticType.HighestBlockStreak:
                matchStatistics[statisticIndex].SetValue(gameManager.Cross.Index, gameManager.Cross.HighestBlockStreak);
                matchStatistics[statisticIndex].SetValue(gameManager.Circle.Index, gameManager.Circle.HighestBlockStreak);
                break;
        }

        // During play the values are only stored. They are drawn once the game is over.
        if (gameManager.GameOver) DrawMatchStatistics();
    }

    //This method is called to actually display the match outcome and results.
    public void DisplayMatchOutcome(string winner, Color visibleBackgroundColour)
    {
        //If the game over menu doesn't exist, or it has already been opened...
        if (!subMenu || subMenu.gameObject.activeInHierarchy) return;

        // The sub-menu is opened before its texts are set. The check above makes sure this only
        // happens once per match.
        Open();

        foreground.color = visibleBackgroundColour;

        //Displaying the text for who won the match.
        if (winner == "Draw") outcomeText.text = winner;
        else
        {
            //Display the details for a local match.
            if (!gameManager.OnlineMatch) outcomeText.text = winner + " Wins!";
            else
            {
                //If this instance of the game owns the chosen player, that means they won the match.
                if (winner == gameManager.ChosenPlayer.Name)
                    outcomeText.text = "Victory!";
                //Else, they lost the match.
                else outcomeText.text = "Defeat";
            }
        }

        //If this is the client that's hosting the game...
        if (!MatchmakingSystem.IsJoiningClient)
        {
            // The host fills the statistics from its own game manager. The int casts drop any
            // fraction, so 59.9 seconds is stored as 59.
            SetMatchStatistics(gameManager.Turn, (int)gameManager.MatchTime, (int)gameManager.Cross.TimePlaying, (int)gameManager.Circle.TimePlaying, (int)gameManager.Cross.AverageTimePerTurn, (int)gameManager.Circle.AverageTimePerTurn, gameManager.Cross.LongestScoringLine, gameManager.Circle.LongestScoringLine, gameManager.Cross.MostPointsInATurn, gameManager.Circle.MostPointsInATurn, gameManager.Cross.PowerUpsUsed, gameManager.Circle.PowerUpsUsed);

            // Values must be set before they are drawn, otherwise the previous values would be
            // shown.
            DrawMatchStatistics();
        }
    }

    //A method that's locally called when the game has ended.
    public void MatchEnded()
    {
        //If this isn't the host cleint or the server, return.
        if (!MatchmakingSystem.IsHostClient) return;

        //Calling the clientRpc for all the other clients...
        UpdateStatisticsJoiningClientRpc(gameManager.Turn, (int)gameManager.MatchTime, (int)gameManager.Cross.TimePlaying, (int)gameManager.Circle.TimePlaying, (int)gameManager.Cross.AverageTimePerTurn, (int)gameManager.Circle.AverageTimePerTurn, gameManager.Cross.LongestScoringLine, gameManager.Circle.LongestScoringLine, gameManager.Cross.MostPointsInATurn, gameManager.Circle.MostPointsInATurn, gameManager.Cross.PowerUpsUsed, gameManager.Circle.PowerUpsUsed);
    }

    //This method is called to actually end the match...
    public void EndMatch()
    {
        //If the game is over... 
        if (gameManager.GameOver)
        {
            //If this is a local match...
            //Then reset the game.
            if (!gameManager.OnlineMatch)
                gameManager.ResetGame();
            //Else, the close button should take players back to the online match menu.
            else matchmakingSystem.CloseGameplayScene();
        }
    }

    /// <summary>
    /// Components have to be found here, before Start reads gameManager to pick the close button
    /// text.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        FindComponents();

        // This has to run before the settings below, because they index the array by
        // StatisticType. Indexing throws if fewer statistic objects exist than enum entries.
        FindMatchStatistics();

        //Setting the match statistics' comparison properties...
        matchStatistics[(int)MatchStatistic.StatisticType.Turn].comparisonMode = MatchStatistic.ComparisonMode.None;
        
        //The time statistics only use seconds, minutes and hours.
        matchStatistics[(int)MatchStatistic.StatisticType.MatchTime].measurement = MatchStatistic.Measurement.Time;
        // matchStatistics is an array of structs, so these assignments change the stored elements
        // in place. Copying an element into a local variable and editing that copy would leave the
        // array unchanged.
        matchStatistics[(int)MatchStatistic.StatisticType.MatchTime].comparisonMode = MatchStatistic.ComparisonMode.None;
        // Highest means the larger value is highlighted, and equal values are all highlighted.
        matchStatistics[(int)MatchStatistic.StatisticType.Score].comparisonMode = MatchStatistic.ComparisonMode.Highest;
        matchStatistics[(int)MatchStatistic.StatisticType.LongestLine].comparisonMode = MatchStatistic.ComparisonMode.Highest;
        matchStatistics[(int)MatchStatistic.StatisticType.MostPointsInATurn].comparisonMode = MatchStatistic.ComparisonMode.Highest;
        matchStatistics[(int)MatchStatistic.StatisticType.HighestScoreStreak].comparisonMode = MatchStatistic.ComparisonMode.Highest;
        matchStatistics[(int)MatchStatistic.StatisticType.HighestBlockStreak].comparisonMode = MatchStatistic.ComparisonMode.Highest;
        // Time measurement only changes how the value is displayed. With comparison set to None,
        // nothing is highlighted.
        matchStatistics[(int)MatchStatistic.StatisticType.TimePlaying].measurement = MatchStatistic.Measurement.Time;
        matchStatistics[(int)MatchStatistic.StatisticType.TimePlaying].comparisonMode = MatchStatistic.ComparisonMode.None;
        matchStatistics[(int)MatchStatistic.StatisticType.AverageTimePerTurn].measurement = MatchStatistic.Measurement.Time;
        matchStatistics[(int)MatchStatistic.StatisticType.AverageTimePerTurn].comparisonMode = MatchStatistic.ComparisonMode.None;

        //The best value for the power-ups used statistic is the lowest one.
        matchStatistics[(int)MatchStatistic.StatisticType.PowerUpsUsed].comparisonMode = MatchStatistic.ComparisonMode.Lowest;

        //Any player that doesn't use power-ups shouldn't be disqualified for getting the best value.
        matchStatistics[(int)MatchStatistic.StatisticType.PowerUpsUsed].defaultIsAValidValue = true;
    }

    protected override void Start()
    {
        // This relies on gameManager having been found in Awake.
        base.Start();

        //Updating the text for the closeButton...
        if (!gameManager.OnlineMatch) closeButtonText.text = localCloseButtonText;
        else closeButtonText.text = onlineCloseButtonText;
    }

    //A method that's responsible for finding all of the components that the class relies on.
    void FindComponents()
    {
        //Finding the game manager component.
        gameManager = FindFirstObjectByType<GameManager>();
        // FindFirstObjectByType returns null when no such object exists in the scene.
        matchmakingSystem = FindFirstObjectByType<MatchmakingSystem>();
    }

    //This method is called to find all of the match statistic components...
    void FindMatchStatistics()
    {
        //Finding all of the text components that store the match statistics...
        TextMeshProUGUI[] statisticComponents = GetComponentsInChildren<TextMeshProUGUI>(true);

        //Finding a list of all of the components that have the statistic tag...
        List<GameObject> statisticGameObjects = new List<GameObject>(); 
        // The first search includes inactive objects. Several texts usually share one tagged
        // parent, so each parent is recorded only once, the first time it appears. That
        // first-appearance order sets each statistic's index.
        for(int i = 0; i < statisticComponents.Length; i++)
        {
            //If these game-objects have the statistic tag and haven't been recorded yet...
            if (statisticComponents[i].transform.parent.CompareTag("Statistic") && !statisticGameObjects.Contains(statisticComponents[i].transform.parent.gameObject)) 
                statisticGameObjects.Add(statisticComponents[i].transform.parent.gameObject);
        }

        //Storing the number of statistics that are in the scene...
        matchStatistics = new MatchStatistic[statisticGameObjects.Count];
        // Each statistic gets two value slots, one per player index, and a one-slot text array
        // that is enlarged below when needed.
        for (int i = 0; i < matchStatistics.Length; i++) matchStatistics[i] = new MatchStatistic
        {
            statisticValues = new int[2],
            bestValueIndexes = new List<int>(),
            comparisonMode = MatchStatistic.ComparisonMode.None,
            textComponents = new TextMeshProUGUI[1]
        };

        //Connecting the match statistics with all of their text components.
        for(int i = 0; i < matchStatistics.Length; i++)
        {
            //Getting all of thie statistic's game-objects.
            TextMeshProUGUI[] allTextComponents = statisticGameObjects[i].GetComponentsInChildren<TextMeshProUGUI>();

            // Unlike the first search, this call passes no include-inactive flag, so value texts
            // on inactive objects are not collected.
            List<TextMeshProUGUI> validTextComponents = new List<TextMeshProUGUI>();

            // Only texts tagged "Statistic Value" are kept, in hierarchy order.
            for(int j = 0; j < allTextComponents.Length; j++)
            {
                //If it has the statistic value tag...
                if (allTextComponents[j].CompareTag("Statistic Value"))
                    validTextComponents.Add(allTextComponents[j]);
            }

            //Storing all of the text components in the match's struct...
            for(int j = 0; j < validTextComponents.Count; j++)
            {
                //If the struct's text component array isn't big enough, enlargening it.
                if (validTextComponents.Count > matchStatistics[i].textComponents.Length)
                    matchStatistics[i].textComponents = new TextMeshProUGUI[validTextComponents.Count];
                    
                // Once the array has been enlarged its length equals the count, so it is replaced
                // at most once, before any slot is filled.
                matchStatistics[i].textComponents[j] = validTextComponents[j];
            }
        }
    }

    //This method is called internally to set all of the match statistics at the end of a match...
    void SetMatchStatistics(int turnNumber, int matchTime, int timePlayingCross, int timePlayingCircle, int averageTimePerTurnCross, int averageTimePerTurnCircle, int longestScoringLineCross, int longestScoringLineCircle, int mostPointsInATurnCross, int mostPointsInATurnCircle, int powerUpsUsedCross, int powerUpsUsedCircle)
    {
        //If there are no match statistics stored, or the struct is empty, return.
        if (matchStatistics == null || matchStatistics.Length == 0) return;

        // These player indexes choose which slot, and therefore which text component, shows each
        // player's value.
        int crossPlayerIndex = gameManager.Cross.Index;
        int circlePlayerIndex = gameManager.Circle.Index;

        //Updating all of the match statistics that don't have automatic comparison...
        matchStatistics[(int)MatchStatistic.StatisticType.Turn].SetValue(0, turnNumber);
        // Turn and MatchTime are shared by both players, so they only use slot 0.
        matchStatistics[(int)MatchStatistic.StatisticType.MatchTime].SetValue(0, matchTime);
        matchStatistics[(int)MatchStatistic.StatisticType.LongestLine].SetValue(crossPlayerIndex, longestScoringLineCross);
        matchStatistics[(int)MatchStatistic.StatisticType.LongestLine].SetValue(circlePlayerIndex, longestScoringLineCircle);
        matchStatistics[(int)MatchStatistic.StatisticType.MostPointsInATurn].SetValue(crossPlayerIndex, mostPointsInATurnCross);
        matchStatistics[(int)MatchStatistic.StatisticType.MostPointsInATurn].SetValue(circlePlayerIndex, mostPointsInATurnCircle);
        matchStatistics[(int)MatchStatistic.StatisticType.TimePlaying].SetValue(crossPlayerIndex, timePlayingCross);
        matchStatistics[(int)MatchStatistic.StatisticType.TimePlaying].SetValue(circlePlayerIndex, timePlayingCircle);
        matchStatistics[(int)MatchStatistic.StatisticType.AverageTimePerTurn].SetValue(crossPlayerIndex, averageTimePerTurnCross);
        matchStatistics[(int)MatchStatistic.StatisticType.AverageTimePerTurn].SetValue(circlePlayerIndex, averageTimePerTurnCircle);

        //Using fewer power-ups is better than using more.
        matchStatistics[(int)MatchStatistic.StatisticType.PowerUpsUsed].SetValue(crossPlayerIndex, powerUpsUsedCross);
        // Power-ups use Lowest comparison, so the player with the lower count is highlighted.
        matchStatistics[(int)MatchStatistic.StatisticType.PowerUpsUsed].SetValue(circlePlayerIndex, powerUpsUsedCircle);

        //Only setting these statistics for the host...
        if (!MatchmakingSystem.IsJoiningClient)
        {
            // The host reads these directly from its game manager, not from the parameters.
            matchStatistics[(int)MatchStatistic.StatisticType.Score].SetValue(crossPlayerIndex, gameManager.Cross.Score.Value);
            matchStatistics[(int)MatchStatistic.StatisticType.Score].SetValue(circlePlayerIndex, gameManager.Circle.Score.Value);
            matchStatistics[(int)MatchStatistic.StatisticType.HighestScoreStreak].SetValue(crossPlayerIndex, gameManager.Cross.HighestScoreStreak);
            matchStatistics[(int)MatchStatistic.StatisticType.HighestScoreStreak].SetValue(circlePlayerIndex, gameManager.Circle.HighestScoreStreak);
            matchStatistics[(int)MatchStatistic.StatisticType.HighestBlockStreak].SetValue(crossPlayerIndex, gameManager.Cross.HighestBlockStreak);
            matchStatistics[(int)MatchStatistic.StatisticType.HighestBlockStreak].SetValue(circlePlayerIndex, gameManager.Circle.HighestBlockStreak);
        }
    }

    //This method is called to display all of the match statistics on their text components.
    void DrawMatchStatistics()
    {
        //If there are no match statistics stored, or the struct is empty, return.
        if (matchStatistics == null || matchStatistics.Length == 0) return;

        // Every text is reset to white on each draw, so a highlight never carries over from an
        // earlier draw.
        for(int i = 0; i < matchStatistics.Length; i++)
        {
            //Updating all of the match statistic texts with their new values...
            for(int j = 0; j < matchStatistics[i].textComponents.Length; j++)
            {
                // The value is a float so that dividing seconds into minutes or hours keeps its
                // fraction. Text component j always shows value slot j, so the order of the
                // "Statistic Value" texts must follow the player indexes.
                float value = matchStatistics[i].statisticValues[j];

                //If the statistic needs to be measured differently...
                if(matchStatistics[i].measurement == MatchStatistic.Measurement.Time)
                {
                    //Measuring it in seconds...
                    MatchStatistic.TimeSuffix suffix = MatchStatistic.TimeSuffix.S;

                    //Until the value is large enough...
                    for (int k = 0; k < (int)MatchStatistic.TimeSuffix.Count - 1; k++)
                    {
                        //If the seconds are over a minute...
                        if(value >= MatchStatistic.baseNumber)
                        {
                            //Then switching to minutes...
                            value /= MatchStatistic.baseNumber;

                            //If the suffix isn't the highest value,
                            if (suffix < MatchStatistic.TimeSuffix.Count - 1)
                                //Increasing it by one value.
                                ++suffix;
                        }
                    }

                    //The string format.
                    //If the value has decimals, the string format is floating point with two decimal places.
                    //Else, it's an integer, so performing some sort of rounding.
                    string stringFormat = value - (int)value > 0 ? "F2" : "F0";

                    // The loop divides by 60 at most twice, so S is the smallest suffix and H the
                    // largest. For example, 45 shows as "45 S", 90 becomes 1.5 and shows as "1.50
                    // M", and 5400 becomes 90 and then 1.5 and shows as "1.50 H". Whole results
                    // use F0 and fractional ones use F2.
                    matchStatistics[i].textComponents[j].text = value.ToString(stringFormat) + " " + suffix.ToString();
                }
                //Else, the statistic is a number, so displaying it normally...
                else matchStatistics[i].textComponents[j].text = value.ToString();

                //Resetting the colours back to the default.
                matchStatistics[i].textComponents[j].color = Color.white;
            }

            //Skipping the statistic if it doesn't require any special comparisons...
            if (matchStatistics[i].comparisonMode == MatchStatistic.ComparisonMode.None) continue;

            //Updating all of the text that showcase the best stats...
            for(int j = 0; j < matchStatistics[i].bestValueIndexes.Count; j++)
            {
                // A best index refers to the text component with the same index.
                int index = matchStatistics[i].bestValueIndexes[j];

                // Earlier in this loop every text was reset to white, so only the current best
                // values stay highlighted.
                matchStatistics[i].textComponents[index].color = bestStatisticColour;
            }

            //If there are no best values recorded, then highlight every value...
            if(matchStatistics[i].bestValueIndexes.Count <= 0)
            {
                // bestValueIndexes is only empty when SetValue has never gone past its checks for
                // this statistic, because every call that does adds at least index 0.
                for(int j = 0; j < matchStatistics[i].textComponents.Length; j++)
                    matchStatistics[i].textComponents[j].color = bestStatisticColour;
            }
        }
    }

    //A ClientRpc to inform joining clients that the match has ended, and they should update all of their match statistics...
    [ClientRpc]
    void UpdateStatisticsJoiningClientRpc(int turnNumber, int matchTime, int timePlayingCross, int timePlayingCircle, int averageTimePerTurnCross, int averageTimePerTurnCircle, int longestScoringLineCross, int longestScoringLineCircle, int mostPointsInATurnCross, int mostPointsInATurnCircle, int powerUpsUsedCross, int powerUpsUsedCircle)
    {
        //If this is the host client, return.
        if (MatchmakingSystem.IsHostClient) return;

        // Joining clients take every value from the host here. In SetMatchStatistics they skip
        // Score and both streak statistics, which they only receive through UpdateMatchStatistic.
        SetMatchStatistics(turnNumber, matchTime, timePlayingCross, timePlayingCircle, averageTimePerTurnCross, averageTimePerTurnCircle, longestScoringLineCross, longestScoringLineCircle, mostPointsInATurnCross, mostPointsInATurnCircle, powerUpsUsedCross, powerUpsUsedCircle);
        DrawMatchStatistics();
    }  
}
