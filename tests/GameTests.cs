/*
 * Builds scenes with TestScene to run the grid and BlockBlastAgent. The first test covers refused
 * placements, a row and column cleared by one block, and the one-frame clear flag. The second
 * covers placing blocks, asking either provider for a new set when the dock empties, and ending
 * the game when nothing fits.
 */
using UnityEngine;
using Xunit;
using static TestScene;

public class GameTests
{
    [Fact]
    public void GridRefusesBadPlacementsAndClearsFullRowsAndColumns()
    {
        Start<SimpleBlockProviderAgent>(true);
        Lay((BlockShape.Create3x3(), 0, 0));
        Grid.SpawnSpecificBlock(BlockShape.CreateSquare());
        Block square = Grid.currentBlocks[Grid.currentBlocks.Count - 1];
        Assert.False(Grid.TryPlaceBlock(square, 2, 2)); // overlaps
        Assert.False(Grid.TryPlaceBlock(square, 7, 0)); // leaves the board
        Assert.False(Grid.TryPlaceBlock(square, -1, 4));
        // Only the corner 3x3 is on the board, which is 9 of 64 cells, so the three refused
        // placements changed nothing.
        Assert.Equal(9f / 64, Grid.CalculateBoardDensity());
        Assert.Contains(square, Grid.currentBlocks);

        // Row 7 and column 7 fill at once; the square's upper cells stay.
        Lay((BlockShape.Create5x1(), 7, 0), (BlockShape.Create1x5(), 0, 7));
        Assert.True(Grid.TryPlaceBlock(square, 5, 6));
        Lay((BlockShape.CreateVerticalTriple(), 7, 5));
        // The triple fills column 7 (rows 0-4 from the 5x1, rows 5-7 from itself) and row 7
        // (columns 0-4 from the 1x5, 5-6 from the square, 7 from itself). The 3x3 and the square's
        // cells (5,6) and (6,6) are left, 11 cells in all.
        Assert.Equal(2, Grid.GetLastLinesCleared());
        Assert.Equal((9f + 2) / 64, Grid.CalculateBoardDensity());
        Assert.True(Grid.IsCellOccupied(5, 6) && Grid.IsCellOccupied(6, 6));

        Assert.True(Grid.isClearingLines);
        Engine.RunFrame();
        Assert.False(Grid.isClearingLines);
        Grid.SpawnSpecificBlock(BlockShape.CreateSquare());
        Assert.Equal(0, Grid.GetLastLinesCleared());
    }

    [Fact]
    public void BlockBlastAgentPlacesBlocksAsksForNewSetsAndEndsTheGameWhenNothingFits()
    {
        HighFlowBlockProviderAgent highFlow = Start<HighFlowBlockProviderAgent>(false);
        Engine.RunFrame(); // the first set arrives
        BlockShape first = Grid.currentBlocks[0].shape;
        // On an empty board the agent's Heuristic picks slot 0 at (0,0), so the block placed in
        // this frame is `first`.
        Assert.Equal(0.02 * first.cells.Count * 0.25, RewardOf(highFlow, Engine.RunFrame), Tolerance);
        Grid.currentBlocks.Clear();
        // The pending decision finds the dock empty and asks for a set. The set appears a frame
        // later because a decision requested in one frame runs in the next.
        Run(2);
        Assert.Equal(3, Grid.currentBlocks.Count);

        SimpleBlockProviderAgent simple = Start<SimpleBlockProviderAgent>(false);
        Engine.RunFrame();
        Grid.currentBlocks.Clear();
        Run(2);
        Assert.Equal(3, Grid.currentBlocks.Count);
        Grid.currentBlocks.Clear();
        LayLattice();
        Grid.SpawnSpecificBlock(BlockShape.Create3x3());
        // The only dock block is a 3x3 with no room on the lattice. The pending placement fails,
        // and PlayOn finds nothing that fits, so the simple provider ends the episode.
        Engine.RunFrame();
        Assert.Equal(1, simple.CompletedEpisodes);
    }
}
