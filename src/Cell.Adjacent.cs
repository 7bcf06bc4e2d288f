using UnityEngine;
using UnityEngine.UI;

public partial class Cell {
    // Finds the eight cells around this one, as the Tile Grid lays them out row by row from the top left, never wrapping across a row.
    private void FindAdjacentCells () {
        int columns = GameObject.FindGameObjectWithTag ("Tile Grid").GetComponent<GridLayoutGroup> ().constraintCount;
        int gridCells = gameManager.Cells.Length;
        bool hasLeft = Index % columns > 0;
        bool hasRight = Index % columns < columns - 1;

        UpLeft = NewAdjacentCell (CellID.UpLeft, hasLeft ? Index - columns - 1 : -1, gridCells);
        Up = NewAdjacentCell (CellID.Up, Index - columns, gridCells);
        UpRight = NewAdjacentCell (CellID.UpRight, hasRight ? Index - columns + 1 : -1, gridCells);
        Left = NewAdjacentCell (CellID.Left, hasLeft ? Index - 1 : -1, gridCells);
        Right = NewAdjacentCell (CellID.Right, hasRight ? Index + 1 : -1, gridCells);
        DownLeft = NewAdjacentCell (CellID.DownLeft, hasLeft ? Index + columns - 1 : -1, gridCells);
        Down = NewAdjacentCell (CellID.Down, Index + columns, gridCells);
        DownRight = NewAdjacentCell (CellID.DownRight, hasRight ? Index + columns + 1 : -1, gridCells);
    }
}
