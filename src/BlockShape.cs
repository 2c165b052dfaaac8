/*
 * Describes a block as a list of cell offsets and builds the fixed set of named shapes. Each
 * factory call returns a new instance with its own cell list, so changing one shape's cells never
 * touches another. All rectangles come from one helper, in which x counts columns and y counts
 * rows.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A block's shape: its cells as column (x) and row (y) offsets from the shape's corner.
/// </summary>
public class BlockShape
{
    public string shapeName;
    public List<Vector2Int> cells = new List<Vector2Int>();

    // An L of three: (0,0), (1,0), (0,1)
    public static BlockShape CreateTriBlock()
    {
        BlockShape shape = new BlockShape { shapeName = "TriBlock" };
        shape.cells.Add(new Vector2Int(0, 0));
        shape.cells.Add(new Vector2Int(1, 0));
        shape.cells.Add(new Vector2Int(0, 1));
        return shape;
    }

    /// <summary>
    /// The arguments are width and then height. So HorizontalQuadruple and 1x5 lie along x and 5x1
    /// lies along y, while 2x3Rectangle is three columns wide and two rows tall, six cells listed
    /// (0,0), (1,0), (2,0), (0,1), (1,1), (2,1).
    /// </summary>
    public static BlockShape CreateHorizontalQuadruple() => CreateRectangle("HorizontalQuadruple", 4, 1);
    public static BlockShape Create1x5() => CreateRectangle("1x5", 5, 1);
    public static BlockShape CreateVerticalTriple() => CreateRectangle("VerticalTriple", 1, 3);
    public static BlockShape CreateVerticalQuadruple() => CreateRectangle("VerticalQuadruple", 1, 4);
    public static BlockShape Create5x1() => CreateRectangle("5x1", 1, 5);
    public static BlockShape CreateSquare() => CreateRectangle("Square", 2, 2);
    public static BlockShape Create2x3Rectangle() => CreateRectangle("2x3Rectangle", 3, 2);
    public static BlockShape Create3x2Rectangle() => CreateRectangle("3x2Rectangle", 2, 3);
    public static BlockShape Create3x3() => CreateRectangle("3x3", 3, 3);

    // Cells row by row, left to right.
    private static BlockShape CreateRectangle(string name, int columns, int rows)
    {
        BlockShape shape = new BlockShape { shapeName = name };
        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < columns; x++)
            {
                shape.cells.Add(new Vector2Int(x, y));
            }
        }
        return shape;
    }
}
