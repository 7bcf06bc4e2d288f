using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using MutatorNamespace;

/// <summary>
/// Finds lines of same-symbol counters through a placed counter, awards line, block and streak
/// points, and spawns the score VFX.
/// </summary>
public class Solutions : NetworkBehaviour
{
    /// <summary>
    /// False while counters queued during movement are waiting for CheckUncheckedCounters.
    /// </summary>
    public bool ScoresCalculated { get; private set; } = true;
    private const int scoreThreshold = 4; // how many counters must be in a line in order to score a point (4)
    private const string crossTag = "Cross";
    private const string circleTag = "Circle";

    [SerializeField]
    private Sprite circleHighlighted = null;

    [SerializeField]
    private Sprite crossHighlighted = null;

    private List<Counter> uncheckedCounters = new List<Counter>();
    /// <summary>
    /// Counts power-ups in progress plus live FloatingGraphic VFX. WaitForScoresToCalculate keeps
    /// waiting while this is above zero, so every increment needs a matching decrement.
    /// </summary>
    private int delayBeforeExitingEarly = 0;

    [SerializeField, Tooltip("The VFX to play next to a counter when points are scored.")]
    protected GameObject pointsVFX = null;

    [SerializeField, Tooltip("The VFX to play next to a counter that has blocked a potential scoring line.")]
    protected GameObject blockedScoringLineVFX = null;

    private GameManager gameManager = null;
    protected Canvas gameplayCanvas = null;
    private bool pointsScored = false;
    private bool lineScored = false;
    /// <summary>
    /// Lines already scored, stored as exact ordered index lists. A line in here scores nothing
    /// again until a move that scores points clears the list.
    /// </summary>
    private List<int[]> allRegisteredScoringIndexes = new List<int[]>();

    /// <summary>
    /// Searches if the last action makes a line of 4 counters and scores the appropriate team.
    /// </summary>
    /// <param name="tile">Indicates we are looking for a line centered on this tile and the counter on it.</param>
    /// <param name="registerBlocking">Determines whether blocking points are supposed to be registered.</param>
    public void CheckForScoringLine(Cell tile, bool registerBlocking)
    {   
        // The joining client does not score lines, so don't do anything and return early.
        if(MatchmakingSystem.IsJoiningClient)
        {
            return;
        }

        // Avoid null exceptions. Don't search for blocking.
        if (!tile)
        {
            return;
        }

        // This allows us to avoid the scoring check when dragging a counter around.
        if (!tile.Counter || !tile.Counter.IsActive.Value)
        {
            return;
        }

        // AVOID CHECKING WHEN A SPECIFIC KIND OF COUNTER IS TOUCHED.
        if (!tile.Counter.CompareTag(crossTag) && !tile.Counter.CompareTag(circleTag))
        {
            return;
        }

        // Register counters by way of scoring line check so that they can be rechecked on animation calls after they leave mid-air-movement position.
        if (Counter.AreAnyCountersMoving) // this is an animation check
        {
            // Moving counters are queued once and rechecked by CheckUncheckedCounters when
            // movement ends.
            if(!uncheckedCounters.Contains(tile.Counter))
            {
                uncheckedCounters.Add(tile.Counter);
                ScoresCalculated = false;
            }

            return;
        }

        // GetScoringLine pairs each direction with its opposite, so these four cover both
        // diagonals, the column and the row.
        Cell.AdjacentCell[] searchDirections = new Cell.AdjacentCell[4] { tile.UpLeft, tile.Up, tile.UpRight, tile.Left };

        List<int> newScoringIndexes = new List<int>();
        ScoringMoveType scoreType = ScoringMoveType.NoScore;

        int scoreStreakPoints = -1; // -1 and not 0 because counting the new line starts the streak at 0, but if we find more lines in the future, that means that we have extended our "scoring streak"

        // Separate streak counter for blocked lines, starting at -1 for the same reason.
        int lastScoringPointsForBlocked = -1;

        foreach (Cell.AdjacentCell adjacentCell in searchDirections)
        {
            CheckCellAndAvoidNullRefs(tile, registerBlocking, newScoringIndexes, adjacentCell.id, gameManager.Cells[tile.Index].Counter.tag, out scoreType, ref scoreStreakPoints, Player.LastScorer);

            if(scoreType == ScoringMoveType.ScoringLine)
            {
                lineScored = true;
                pointsScored = true;
            }

            if (registerBlocking == false)
            {

                continue;
            }

            // If we are on the server side, something was just played by the client,
            // so search for a blocking score for the server when the client plays something.
            if (registerBlocking == true)
            {
                // Searches for opponent lines that the placed counter now sits in, where it counts
                // as the one different counter.
                CheckCellAndAvoidNullRefs(tile, registerBlocking, newScoringIndexes, adjacentCell.id, gameManager.Cells[tile.Index].Counter.tag == crossTag ? circleTag : crossTag, out scoreType, ref lastScoringPointsForBlocked, Player.LastBlocker);

                

                if (scoreType == ScoringMoveType.BlockedLine)
                {
                    pointsScored = true;
                    // SHOW POINTS SCORED VFX
                    OnScoreVFX((int)scoreType, tile.Index);

                }
            }
        }

        if (lineScored)
        {
            foreach (int index in newScoringIndexes)
            {
                if (!gameManager.Cells[index].Counter)
                {
                    continue;
                }
                

                gameManager.Cells[index].Counter.Scoring(true);
                gameManager.Cells[index].Counter.HighlightCounter(true);

                // SHOW POINTS SCORED VFX
                OnScoreVFX((int)ScoringMoveType.ScoringLine, index);
            }
        }

       
       
        // While counters are queued, the flag reset and DeactivateAllPlayerCounters wait for the
        // last queued counter, so they run once per batch.
        if (uncheckedCounters.Count > 0 && tile.Counter != uncheckedCounters.Last())
        {
            return;
        }

        if(pointsScored)
        {
            pointsScored = false;
            // Clearing after a scoring move lets the same lines score again on later moves.
            allRegisteredScoringIndexes.Clear();
        }

        if (lineScored)
        {
            lineScored = false;
            Counter.DeactivateAllPlayerCounters();
        }
    }

    public void CheckUncheckedCounters()
    {

        if (uncheckedCounters.Count == 0)
        {
            return;
        }

        foreach (Counter counter in uncheckedCounters)
        {
            CheckForScoringLine(counter.ParentTile, true);
        }

        // Cleared after the loop, because a List cannot change while it is being enumerated.
        uncheckedCounters.Clear();
        ScoresCalculated = true;

    }

    public async Task WaitForScoresToCalculate()
    {
        int timesWaited = 0;
        // Polls every 2 seconds. Pending scores allow at most 10 quiet polls (about 20 s), while a
        // positive delay or moving counters keep it waiting with no cap.
        while ((ScoresCalculated == false && timesWaited < 10) || delayBeforeExitingEarly > 0 || Counter.AreAnyCountersMoving)
        {
            await Task.Delay(2000);
            if (!Counter.AreAnyCountersMoving && delayBeforeExitingEarly <= 0)
            {
                // Only quiet polls count toward the limit of 10.
                timesWaited++;
            }
        }
        
    }

    public void MatchResetCallback()
    {
        pointsScored = false;
        lineScored = false;
        uncheckedCounters.Clear();
        allRegisteredScoringIndexes.Clear();
        ScoresCalculated = true;
    }

    private void Start()
    {
        if (!gameManager)
        {
            gameManager = GameObject.FindGameObjectWithTag("Game Manager").GetComponent<GameManager>();
        }

        if(!gameplayCanvas)
        {
            gameplayCanvas = GameObject.FindGameObjectWithTag("Gameplay Canvas").GetComponent<Canvas>();
        }

        IInteractiveMutator.PowerUpUsedEvent.AddListener(IncreaseDelay);
        IInteractiveMutator.PowerUpResolvedEvent.AddListener(DecreaseDelay);
    }

    /// <summary>
    /// Starting from the tile that was pressed, we search outwards lookign for the same type of counter only (default).
    /// </summary>
    private void GetScoringLine(int pressedTileIndex, Cell.CellID searchDirection, out List<int> scoringIndexes, out bool foundDifferentCounter, bool registerBlocking, string counterToSearchFor)
    {
        // while the return value for the given direction is the same as the original return value
        int startIndex = LastIndexInLine(pressedTileIndex, searchDirection, counterToSearchFor);

        // Reverses the direction so the walk back from startIndex covers the whole line, e.g.
        // start at the far UpLeft end, then walk DownRight.
        if (searchDirection == Cell.CellID.UpLeft)
        {
            searchDirection = Cell.CellID.DownRight;
        }
        else if (searchDirection == Cell.CellID.Up)
        {
            searchDirection = Cell.CellID.Down;
        }
        else if (searchDirection == Cell.CellID.UpRight)
        {
            searchDirection = Cell.CellID.DownLeft;
        }
        else if (searchDirection == Cell.CellID.Left)
        {
            searchDirection = Cell.CellID.Right;
        }

        // If the searchDirection was changed, search again, otherwise keep the position we started with (Down direction is default).
        int endIndex = pressedTileIndex;
        if ((int)searchDirection >= 0 && (int)searchDirection < (int)Cell.CellID.Count) // out of bounds check
        {
            endIndex = LastIndexInLine(pressedTileIndex, searchDirection, counterToSearchFor);
        }

        // The beginning and ending index will be the same when the searchDirection is Down or Right (default)
        AggregateCounters(startIndex, endIndex, searchDirection, registerBlocking, out foundDifferentCounter, out scoringIndexes, counterToSearchFor);
    }

    /// <summary>
    /// Collects the indexes of valid counters to be returned and also checks if a different counter was found (for the sake of Blocking score registration).
    /// </summary>
    private void AggregateCounters(int startIndex, int endIndex, Cell.CellID searchDirection, bool registerBlocking, out bool foundDifferentCounter, out List<int> scoringIndexes, string counterToSearchFor)
    {
        scoringIndexes = new List<int>();
        // Precondition: the startIndex cell must hold a counter.
        Counter originalCounter = gameManager.Cells[startIndex].Counter;
        scoringIndexes.Add(originalCounter.ParentTile.Index);
        Counter counterToAggregate = gameManager.Cells[startIndex].Counter;

        // When no matching counter lay on the first side, start is the pressed tile itself, and it
        // counts as the different counter if it holds the other symbol.
        foundDifferentCounter = originalCounter.tag != counterToSearchFor;

        Cell.AdjacentCell nextCell = gameManager.Cells[startIndex].AdjacentCells[(int)searchDirection];

        // Stops at endIndex or at the first empty or inactive cell.
        while (counterToAggregate.ParentTile.Index != endIndex)
        {
            // As long as there is a counter on this cell, and it is active, then search more
            if (!nextCell.cell || !nextCell.cell.Counter || !nextCell.cell.Counter.IsActive.Value)
            {
                break;
            }

            // If the tag is not what it should be, AND we haven't found a different counter before, then set this firstUnavailability flag and continue the search.
            if (nextCell.cell.Counter.tag != counterToSearchFor)
            {
                // If we can't put up a wall, OR the line is already blocked, there's no line there that can be registered, return from this method.
                if (!registerBlocking || foundDifferentCounter)
                {
                    // The indexes gathered so far are kept as the result.
                    return;
                }

                // With blocking on, exactly one different counter is allowed in a line.
                foundDifferentCounter = true;
            }

            scoringIndexes.Add(nextCell.cell.Counter.ParentTile.Index);
            counterToAggregate = nextCell.cell.Counter;
            nextCell = gameManager.Cells[nextCell.index].AdjacentCells[(int)searchDirection];
        }


    }

    private int LastIndexInLine(int startingIndex, Cell.CellID searchDirection, string counterToSearchFor)
    {
        Counter lastValidCounter = gameManager.Cells[startingIndex].Counter;

        // Precondition: startingIndex holds a counter. Returns startingIndex when its neighbour
        // does not match.
        Cell.AdjacentCell nextCell = lastValidCounter.ParentTile.AdjacentCells[(int)searchDirection];

        while (nextCell.cell != null)
        {
            // Stops at a board edge, at an empty or inactive cell, or at another symbol.
            if (!nextCell.cell || !nextCell.cell.Counter || !nextCell.cell.Counter.IsActive.Value)
            {
                break;
            }
            if (!nextCell.cell.Counter.CompareTag(counterToSearchFor))
            {
                break;
            }

            lastValidCounter = nextCell.cell.Counter;
            nextCell = gameManager.Cells[nextCell.index].AdjacentCells[(int)searchDirection];
        }

        return lastValidCounter.ParentTile.Index;
    }

    /// <summary>
    /// Awards points if the line of the same symbols is large enough.
    /// </summary>
    /// <param name="scoringIndexes">Collection of matching counters in one line according to the given direction.</param>
    /// <param name="counterOwner">The owner of the counters in this line.</param>
    /// <returns>True if a point was scored, false otherwise.</returns>
    private bool OnScore(string counterOwner, List<int> scoringIndexes, bool foundDifferentCounter, out ScoringMoveType scoreType)
    {
        // SOLUTIONS SCORING CHECK
        if (scoringIndexes.Count < scoreThreshold)
        {
            scoreType = ScoringMoveType.NoScore;
            return false;
        }

        // A blocked line gives 1 point. A full line gives one point per counter, e.g. 5 in a row
        // gives 5.
        scoreType = foundDifferentCounter ? ScoringMoveType.BlockedLine : ScoringMoveType.ScoringLine;
        int pointsScored = scoreType == ScoringMoveType.BlockedLine ? 1 : scoringIndexes.Count;

        // ADD POINTS TO THE CORRECT SCORER
        if (counterOwner == crossTag)
        {
            gameManager.Cross.ScorePoints((int)scoreType, pointsScored);
        }
        else if (counterOwner == circleTag)
        {
            gameManager.Circle.ScorePoints((int)scoreType, pointsScored);
        }

        return true;
    }

    private void IncreaseDelay()
    {
        delayBeforeExitingEarly++;
    }

    private void DecreaseDelay()
    {
        delayBeforeExitingEarly--;
    }

    /// <summary>
    /// Spawns in a VFX Object in the level using the appropriate type of VFX for the situation enumerated in ScoringMoveType.
    /// </summary>
    /// <param name="scoreType">The type of score. ScoringLine, BlockedLine, or NoScore.</param>
    /// <param name="tileIndex">The index of the tile to play the VFX near.</param>
    private void OnScoreVFX(int scoreType, int tileIndex)
    {
        // Don't score when this is null (extra safety).
        if (gameManager.Cells[tileIndex]?.Counter == null)
        {
            return;
        }

        // Sync up the client's version of VFX spawning only
        if (MatchmakingSystem.IsHostClient)
        {
            PointsScoredNonHostClientRpc(scoreType, tileIndex);
        }

        // Offset (0.5, 0.5, -1): half a unit up and right of the counter and one unit along -z.
        Vector3 position = gameManager.Cells[tileIndex].Counter.transform.position + Vector3.back + (Vector3.up + Vector3.right) * 0.5f;
        switch (scoreType)
        {
            case (int)ScoringMoveType.ScoringLine:
                // Spawn in a particle effect for the line scored. 
                SpawnVFXAndTrackDelay(pointsVFX, position);
                break;
            case (int)ScoringMoveType.BlockedLine:
                // Spawn in a particle effect for the blocked score. 
                SpawnVFXAndTrackDelay(pointsVFX, position);
                // A blocked line spawns both the points VFX and the block VFX, the latter centred
                // on the counter.
                SpawnVFXAndTrackDelay(blockedScoringLineVFX, gameManager.Cells[tileIndex].Counter.transform.position + Vector3.back);
                break;
            default:
                
                // Spawn in a particle effect for the line scored. 
                SpawnVFXAndTrackDelay(pointsVFX, position);
                break;
        }

    }

    [ClientRpc]
    private void PointsScoredNonHostClientRpc(int scoreType, int tileIndex)
    {
        if(MatchmakingSystem.IsHostClient)
        {
            return;
        }
        OnScoreVFX(scoreType, tileIndex);
    }

    /// <summary>
    /// Spawns a VFX Object in the level and adds to the total delay count until it is destroyed.
    /// </summary>
    private void SpawnVFXAndTrackDelay(GameObject vfxToSpawn, Vector3 spawnPosition)
    {
        var floatingGraphic = Instantiate(vfxToSpawn, spawnPosition, Quaternion.identity, gameplayCanvas.transform).GetComponent<FloatingGraphic>();
        
        // Only prefabs with a FloatingGraphic hold the delay, which is released when that graphic
        // is destroyed.
        if (floatingGraphic)
        {
            IncreaseDelay();
            floatingGraphic.OnDestroyEvent.AddListener(DecreaseDelay);
        }
    }

    /// <summary>
	/// Checks if a sequence is found in a jagged array of sequences.
	/// </summary>
	/// <param name="collections">The collections to search in.</param>
	/// <param name="sequence">The sequence to search for.</param>
	/// <returns><c>true</c>, if the sequence is present in the collections.</returns>
	internal static bool CompareJaggedArrayAndSequence(int[][] collections, int[] sequence)
    {
        // True only for an exact ordered match: {3,4,5,6} matches {3,4,5,6} but not {6,5,4,3} or
        // {3,4,5}. An empty collection gives false.
        bool arrayMatch = true;

        foreach (var itr in collections)
        {
            // A sequence of another length is another line.
            arrayMatch = itr.Length == sequence.Length;

            for (int s = 0; s < itr.Length; s++)
            {
                // if the position of the sequence array is out of bounds of this array
                if (s >= sequence.Length)
                {
                    arrayMatch = false;
                    break;
                }

                // if the sequence has the same int at this position as the current array in the collection
                if (itr[s] != sequence[s])
                {
                    arrayMatch = false;
                    break;
                }
            }

            // if arrayMatch is still true after comparing all ints in the given sequence to this tile, then this tile sequence is present in the array
            if (arrayMatch)
            {
                return true;
            }
        }

        return false;
    }


    void CheckCellAndAvoidNullRefs(Cell tile, bool registerBlocking, List<int> newScoringIndexes, Cell.CellID searchDirection, string counterToSearchFor, out ScoringMoveType scoreType, ref int scoreStreakPoints, Player lastScorer)
    {
        GetScoringLine(tile.Index, searchDirection, out List<int> lineScoringIndexes, out bool foundDifferentCounter, registerBlocking, counterToSearchFor);

        // Short-circuit: OnScore, which adds points, runs only for lines not yet registered.
        if (!CompareJaggedArrayAndSequence(allRegisteredScoringIndexes.ToArray(), lineScoringIndexes.ToArray())
            && OnScore(tile.Counter.Owner.Name, lineScoringIndexes, foundDifferentCounter, out scoreType))
        {
            newScoringIndexes.AddRange(lineScoringIndexes);

            allRegisteredScoringIndexes.Add(lineScoringIndexes.ToArray());

            // Give a bonus now if there's a streak
            scoreStreakPoints++;
            if (scoreStreakPoints > 0 && lastScorer)
            {

                // The bonus is passed with the NoScore type, which keeps it apart from line and
                // block points.
                lastScorer.ScorePoints((int)ScoringMoveType.NoScore, scoreStreakPoints);
            }
        }

        else
        {
            scoreType = ScoringMoveType.NoScore;
        }
    }


    /// <summary>
    /// These values are cast to int for ScorePoints and the VFX RPC (ScoringLine 0, BlockedLine 1,
    /// NoScore 2), so reordering them changes the values sent.
    /// </summary>
    public enum ScoringMoveType
    {
        ScoringLine,
        BlockedLine,
        NoScore
    }
}
