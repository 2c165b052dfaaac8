using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The 8x8 board and the dock of blocks waiting to be placed.
/// </summary>
public class GridManager : MonoBehaviour
{
    private const int GRID_SIZE = 8;

    public List<Block> currentBlocks = new List<Block>();
    public bool isClearingLines = false; // True for the frame in which a line clear plays

    private bool[,] occupied = new bool[GRID_SIZE, GRID_SIZE];
    private int linesClearedSinceSpawn = 0;

    public int Width => GRID_SIZE;
    public int Height => GRID_SIZE;

    public bool IsCellOccupied(int x, int y)
    {
        return occupied[x, y];
    }

    public float CalculateBoardDensity()
    {
        int count = 0;
        foreach (bool cell in occupied)
        {
            if (cell) count++;
        }
        return (float)count / (Width * Height);
    }

    public bool IsShapePlaceableAnywhere(BlockShape shape)
    {
        return FindCell(shape, out _, out _);
    }

    /// <summary>
    /// The first dock slot whose block fits, and the first cell where it fits.
    /// </summary>
    public bool FindFirstFit(out int slot, out int x, out int y)
    {
        for (slot = 0; slot < currentBlocks.Count; slot++)
        {
            if (FindCell(currentBlocks[slot].shape, out x, out y))
            {
                return true;
            }
        }
        x = y = 0;
        return false;
    }

    public void ClearGrid()
    {
        occupied = new bool[GRID_SIZE, GRID_SIZE];
        linesClearedSinceSpawn = 0;
    }

    public void SpawnSpecificBlock(BlockShape shape)
    {
        Block block = new GameObject(shape.shapeName).AddComponent<Block>();
        block.shape = shape;
        currentBlocks.Add(block);
        linesClearedSinceSpawn = 0;
    }

    // Rows plus columns cleared since the last set was spawned
    public int GetLastLinesCleared()
    {
        return linesClearedSinceSpawn;
    }

    /// <summary>
    /// Puts a dock block on the board with its corner at (x, y), then empties every full row and
    /// column. Returns false and changes nothing where the block overlaps or leaves the board.
    /// </summary>
    public bool TryPlaceBlock(Block block, int x, int y)
    {
        if (!Fits(block.shape, x, y))
        {
            return false;
        }
        foreach (Vector2Int cell in block.shape.cells)
        {
            occupied[x + cell.x, y + cell.y] = true;
        }
        currentBlocks.Remove(block);
        Destroy(block.gameObject);
        ClearFullLines();
        return true;
    }

    private bool FindCell(BlockShape shape, out int x, out int y)
    {
        for (y = 0; y < Height; y++)
        {
            for (x = 0; x < Width; x++)
            {
                if (Fits(shape, x, y))
                {
                    return true;
                }
            }
        }
        x = 0;
        return false;
    }

    private bool Fits(BlockShape shape, int x, int y)
    {
        foreach (Vector2Int cell in shape.cells)
        {
            int cellX = x + cell.x;
            int cellY = y + cell.y;
            if (cellX < 0 || cellY < 0 || cellX >= Width || cellY >= Height || occupied[cellX, cellY])
            {
                return false;
            }
        }
        return true;
    }

    // A cell on a full row and a full column counts for both lines.
    private void ClearFullLines()
    {
        List<int> fullRows = new List<int>();
        List<int> fullColumns = new List<int>();
        for (int i = 0; i < GRID_SIZE; i++)
        {
            bool rowFull = true;
            bool columnFull = true;
            for (int j = 0; j < GRID_SIZE; j++)
            {
                rowFull &= occupied[j, i];
                columnFull &= occupied[i, j];
            }
            if (rowFull) fullRows.Add(i);
            if (columnFull) fullColumns.Add(i);
        }
        if (fullRows.Count + fullColumns.Count == 0)
        {
            return;
        }
        for (int j = 0; j < GRID_SIZE; j++)
        {
            foreach (int row in fullRows) occupied[j, row] = false;
            foreach (int column in fullColumns) occupied[column, j] = false;
        }
        linesClearedSinceSpawn += fullRows.Count + fullColumns.Count;
        StartCoroutine(PlayLineClear());
    }

    // No renderer runs here: the clear holds for one frame, where it would play on screen.
    private IEnumerator PlayLineClear()
    {
        isClearingLines = true;
        yield return null;
        isClearingLines = false;
    }
}
