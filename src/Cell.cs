/*
 * Represents one grid tile that holds at most one Counter and keeps its eight neighbours in an
 * array indexed by CellID. Its button is enabled or disabled, and coloured, from its own counter
 * and the counter in the cell below. Place sends a click to the GameManager: directly when offline
 * or hosting, or through a server RPC on a joining client. Manager references and tile distances
 * are static, so every cell shares them; the references are found once, and the distances are
 * measured lazily in Update.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;

public partial class Cell : MonoBehaviour {
    /// <summary>
    /// Shared by every cell and looked up by tag in FindComponents only while still unset.
    /// </summary>
    private static GameManager gameManager;
    private static CursorScript cursorScript;
    private static TileGrid tileGrid;
    private static MutatorManager mutatorManager;

    /// <summary>
    /// Stays -1 until assigned; Awake derives the grid coordinates from it.
    /// </summary>
    public int Index { get; set; } = -1;
    public Counter Counter { get; private set; } = null;
    public int GroupIndex { get; set; } = -1;
    public int XCoordinate { get; set; } = 0;
    public int YCoordinate { get; set; } = 0;
    public string Coordinates { get; set; } = "";

    /// <summary>
    /// Sized by CellID.Count (8), so the CellID values 0 to 7 index it directly.
    /// </summary>
    private AdjacentCell[] adjacentCells = new AdjacentCell[(int)CellID.Count];
    public AdjacentCell[] AdjacentCells { get { return adjacentCells; } private set { adjacentCells = value; } }

    /// <summary>
    /// Returns a reference into the array, so callers can change an entry's fields in place.
    /// </summary>
    public ref AdjacentCell UpLeft { get { return ref adjacentCells[(int)CellID.UpLeft]; } }
    public ref AdjacentCell Up { get { return ref adjacentCells[(int)CellID.Up]; } }
    public ref AdjacentCell UpRight { get { return ref adjacentCells[(int)CellID.UpRight]; } }
    public ref AdjacentCell Left { get { return ref adjacentCells[(int)CellID.Left]; } }
    public ref AdjacentCell Right { get { return ref adjacentCells[(int)CellID.Right]; } }
    public ref AdjacentCell DownLeft { get { return ref adjacentCells[(int)CellID.DownLeft]; } }
    public ref AdjacentCell Down { get { return ref adjacentCells[(int)CellID.Down]; } }
    public ref AdjacentCell DownRight { get { return ref adjacentCells[(int)CellID.DownRight]; } }

    public enum CellID {
        Unset = -1,
        UpLeft = 0,
        Up = 1,
        UpRight = 2,
        Left = 3,
        Right = 4,
        DownLeft = 5,
        Down = 6,
        DownRight = 7,
        Count = 8
    }

    public struct AdjacentCell {
        public Cell cell;
        public int index;
        public CellID id;
    }

    /// <summary>
    /// Zero means not yet measured; SetDistancesBetweenTiles fills each value once.
    /// </summary>
    public static float HorizontalDistance { get; private set; }
    public static float VerticalDistance { get; private set; }
    public static float DiagonalDistance { get; private set; }
    public static float SmallestDistanceToAdjacentTile { get; private set; }
    public static float GreatestDistanceToAdjacentTile { get; private set; }

    public void ToggleTile (bool interactable, Color colour) {
        GetComponent<Button> ().interactable = interactable;
        GetComponent<Image> ().color = colour;
    }

    public void UpdateInteractableState () {
        // Cells with PowerUp counters should always be interactable so it can be destroyed.
        // So if this Cell has a Counter that isn't a PowerUp.
        if(Counter && Counter?.CounterType != Counter.CounterTypes.PowerUp)
        {
            // A non-PowerUp counter blocks further play here, so the tile is disabled.
            ToggleTile(false, Color.grey);
        }
        else
        {
            // A PowerUp counter counts as empty, so such a cell can still be played on.
            bool thisCellHasNoCounter = !Counter || Counter?.CounterType == Counter.CounterTypes.PowerUp;
            bool belowCellHasACounter = Down.cell?.Counter;
            // If this cell is the first to join the group.
            if (thisCellHasNoCounter) {
                // Interactable state of Cell when it's the first of the group to be played on.
                if (!Down.cell || (belowCellHasACounter && Down.cell?.Counter?.CounterType != Counter.CounterTypes.PowerUp)) {
                    // White marks a playable spot: the bottom row (no cell below), or a cell
                    // resting on a non-PowerUp counter. For example, an empty cell above an empty
                    // cell stays grey.
                    ToggleTile(true, Color.white);
                } else {
                    ToggleTile(true, Color.grey);
                }
            } else {
                ToggleTile(true, Color.grey);
            }
        }
    }

    /// <summary>
    /// Only stores the reference; unlike RemoveCounter, it does not refresh the interactable state.
    /// </summary>
    public void SetCounter (ref Counter counter) {
        Counter = counter;
    }

    public void RemoveCounter () {
        Counter = null;
        UpdateInteractableState ();
        // The cell above is refreshed as well, because its colour depends on whether this cell
        // holds a counter.
        Up.cell?.UpdateInteractableState ();
    }

    public void Place () {
        if (MatchmakingSystem.IsOnline == false) {
            // Offline, the turn goes to whoever's turn it is; online, the locally chosen player's
            // name is used.
            gameManager.TakeTurn ($"{gameManager.WhoseTurnIsIt.Name}", Index);
        } else if (MatchmakingSystem.IsHostClient == true) {
            gameManager.TakeTurn ($"{gameManager.ChosenPlayer.Name}", Index);
        } else if (MatchmakingSystem.IsJoiningClient == true) {
            if (gameManager.WhoseTurnIsIt.SelectedPowerUp is FlingMutator) {
                // The fling target is stored locally before the RPC is sent.
                mutatorManager.FlingPowerUp.SetFlingVariables (Index);
            }
            gameManager.TakeTurnServerRpc ($"{gameManager.ChosenPlayer.Name}", Index);
            cursorScript.ChangeHelperIcon (null);
        }
    }

    public void ShowCounterProperties (bool showInfo) {
        gameManager.ShowCounterProperties (showInfo, Index);
    }

    private void Awake () {
        // Runs first so the static managers are set before neighbours are looked up.
        FindComponents ();
        FindAdjacentCells ();
        GridLayoutGroup tileGridComponent = GameObject.FindGameObjectWithTag ("Tile Grid")?.GetComponent<GridLayoutGroup> ();

        if (tileGridComponent) {
            // Coordinates are 1-based. For example, with a constraintCount of 7, Index 10 gives X
            // = 3 + 1 = 4 and Y = 1 + 1 = 2, so "4, 2".
            XCoordinate = (Index % tileGridComponent.constraintCount) + 1;
            YCoordinate = (Index / tileGridComponent.constraintCount) + 1;
            Coordinates = XCoordinate.ToString () + ", " + YCoordinate.ToString ();
        }
    }

    private void Update () {
        // Runs every frame, but each static value is written only while it is still zero.
        SetDistancesBetweenTiles ();
    }

    private void FindComponents () {
        if (gameManager == null) {
            gameManager = GameObject.FindGameObjectWithTag ("Game Manager").GetComponent<GameManager> ();
        }
        if (mutatorManager == null) {
            mutatorManager = GameObject.FindGameObjectWithTag ("Mutator Manager").GetComponent<MutatorManager> ();
        }
        if (cursorScript == null) {
            cursorScript = GameObject.FindGameObjectWithTag ("Cursor Helper Icon").GetComponent<CursorScript> ();
        }
        if (!tileGrid) {
            tileGrid = GameObject.FindGameObjectWithTag ("Tile Grid").GetComponent<TileGrid> ();
        }
    }

    private void SetDistancesBetweenTiles () {
        // Positions are mid-motion while the grid animates, so measuring then would give wrong
        // distances.
        if (tileGrid.IsAnimating == true) {
            return;
        }

        if (HorizontalDistance == 0.0f && Right.cell) {
            HorizontalDistance = Vector2.Distance (this.transform.position, Right.cell.transform.position);
        }
        if (VerticalDistance == 0.0f && Up.cell) {
            VerticalDistance = Vector2.Distance (this.transform.position, Up.cell.transform.position);
        }
        if (DiagonalDistance == 0.0f && UpRight.cell) {
            DiagonalDistance = Vector2.Distance (this.transform.position, UpRight.cell.transform.position);
        }

        // Horizontal is taken as the smallest and diagonal as the greatest, and only once all
        // three are known. For example, 100 horizontal and 100 vertical give a diagonal of about
        // 141.4.
        if (SmallestDistanceToAdjacentTile == 0.0f) {
            if (HorizontalDistance != 0 && VerticalDistance != 0 && DiagonalDistance != 0) {
                SmallestDistanceToAdjacentTile = HorizontalDistance;
            }
        }
        if (GreatestDistanceToAdjacentTile == 0.0f) {
            if (HorizontalDistance != 0 && VerticalDistance != 0 && DiagonalDistance != 0) {
                GreatestDistanceToAdjacentTile = DiagonalDistance;
            }
        }
    }

    private static AdjacentCell NewAdjacentCell (CellID adjacentCellID, int adjacentCellIndex, int gridCells) {
        AdjacentCell adjacentCell = new AdjacentCell ();
        // An index outside 0 to gridCells − 1 yields no cell. For example, -8 gives a null cell
        // and an index of -1.
        adjacentCell.cell = adjacentCellIndex >= 0 && adjacentCellIndex < gridCells ? gameManager.Cells[adjacentCellIndex] : null;
        adjacentCell.id = adjacentCellID;
        // The index is read from the found cell's own Index rather than from adjacentCellIndex.
        adjacentCell.index = adjacentCell.cell ? adjacentCell.cell.Index : -1;
        return adjacentCell;
    }
}
