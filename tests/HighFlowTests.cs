/*
 * Checks HighFlowBlockProviderAgent from outside. The tests cover a long training run, the layout
 * of the observation vector, the action mask on a lattice and on a board where no set fits,
 * rewards for line clears, combos and chosen sets, and manual play with its refill, forced
 * requests and timeout.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Sensors;
using Xunit;
using static TestScene;

public class HighFlowTests
{
    [Fact]
    public void TrainingPlaysEpisodesThatPlaceBlocksAndClearLines()
    {
        HighFlowBlockProviderAgent provider = Start<HighFlowBlockProviderAgent>(false);
        bool placed = false;
        bool cleared = false;
        // 3000 frames at 0.02 s each is 60 s of play.
        for (int frame = 0; frame < 3000; frame++)
        {
            Engine.RunFrame();
            placed |= Grid.CalculateBoardDensity() > 0f;
            cleared |= Grid.isClearingLines;
        }
        Assert.True(provider.CompletedEpisodes > 0);
        Assert.True(placed);
        Assert.True(cleared);
    }

    [Fact]
    public void ObservationsDescribeBoardComboAndShapes()
    {
        HighFlowBlockProviderAgent provider = Start<HighFlowBlockProviderAgent>(false);
        BlockShape bar = BlockShape.CreateHorizontalQuadruple();
        Lay((bar, 0, 0), (bar, 4, 0));
        provider.RequestNewBlocks(); // combo starts
        // Rows 0 and 1 are both cleared by the bars, so only the TriBlock at (2,3) is left before
        // the observations are read.
        Lay((bar, 0, 1), (bar, 4, 1));
        provider.RequestNewBlocks(); // combo kept
        Lay((BlockShape.CreateTriBlock(), 2, 3));
        provider.RequestNewBlocks(); // a turn without a clear

        VectorSensor sensor = new VectorSensor();
        provider.CollectObservations(sensor);
        List<float> observations = sensor.observations;

        // The first 64 values are cells at index y*8+x, so the TriBlock's cells (2,3), (3,3) and
        // (2,4) give 26, 27 and 34. Value 64 is the density, 3/64.
        Assert.Equal(259, observations.Count);
        int[] filled = { 3 * 8 + 2, 3 * 8 + 3, 4 * 8 + 2 };
        for (int i = 0; i < 64; i++)
        {
            Assert.Equal(filled.Contains(i) ? 1f : 0f, observations[i]);
        }
        float[] expected = { 3f / 64, 0f, 1f, 1f / 3, 1f / 60, 0f, 0f, 1f / 3, 0f, 0f, 1f / 3 };
        for (int i = 0; i < expected.Length; i++)
        {
            Assert.Equal(expected[i], observations[64 + i], Tolerance);
        }
        Assert.All(observations.Skip(75).Take(12), value => Assert.Equal(0f, value));
        Assert.Equal(3f / 9, observations[87], Tolerance);
        Assert.Equal(1f, observations[258], Tolerance); // the 3x3's nine cells
    }

    [Fact]
    public void MaskDisablesShapesThatFitNowhereAndEndsTheEpisodeOnADeadBoard()
    {
        HighFlowBlockProviderAgent provider = Start<HighFlowBlockProviderAgent>(false);
        LayLattice();
        MaskRecorder mask = new MaskRecorder();
        provider.WriteDiscreteActionMask(mask);
        // Each pair is (branch, action index). On the lattice, indices 7 and 9 are disabled alike
        // on all three branches.
        Assert.Equal(new[] { (0, 7), (0, 9), (1, 7), (1, 9), (2, 7), (2, 9) }, mask.disabled.OrderBy(a => a));

        provider = Start<HighFlowBlockProviderAgent>(false);
        BlockShape wide = BlockShape.Create2x3Rectangle();
        BlockShape tall = BlockShape.Create3x2Rectangle();
        Lay((wide, 1, 6), (tall, 2, 1), (wide, 5, 0), (BlockShape.Create3x3(), 4, 2), (wide, 4, 5), (tall, 0, 0), (wide, 0, 4), (BlockShape.CreateVerticalQuadruple(), 7, 4));
        mask = new MaskRecorder();
        // Writing the mask on this board ends the episode with -1 and empties the board, so
        // nothing is left to disable.
        string log = CaptureLog(() => provider.WriteDiscreteActionMask(mask));
        Assert.Contains($"episode 1 ended, cumulative reward {-1f:F3}", log);
        Assert.Empty(mask.disabled);
        Assert.Equal(0f, Grid.CalculateBoardDensity());
    }

    [Fact]
    public void LineClearsAreRewardedAndCombosKeptOrBroken()
    {
        HighFlowBlockProviderAgent provider = Start<HighFlowBlockProviderAgent>(false);
        BlockShape bar = BlockShape.CreateHorizontalQuadruple();
        BlockShape row = BlockShape.Create1x5();
        Lay((bar, 0, 0), (bar, 4, 0));
        // The two bars fill row 0, which gives a one-line clear with no combo yet.
        Assert.Equal(0.05 * 0.25, RewardOf(provider, provider.RequestNewBlocks), Tolerance);

        // After row 0 is emptied, these three blocks fill rows 0 and 1 together (the 2x3 covers
        // columns 5-7). That makes a two-line clear while the combo holds.
        Lay((row, 0, 0), (row, 0, 1), (BlockShape.Create2x3Rectangle(), 5, 0));
        Assert.Equal((0.15 * 4 * 1.5 + 2) * 0.25, RewardOf(provider, provider.RequestNewBlocks), Tolerance);

        float[] rewards = new float[3];
        for (int turn = 0; turn < 3; turn++)
        {
            // SpawnSpecificBlock resets the cleared-line count, so each request sees a turn with
            // no clear. Only the third such turn costs anything, -0.75.
            Grid.SpawnSpecificBlock(bar);
            rewards[turn] = RewardOf(provider, provider.RequestNewBlocks);
        }
        Assert.Equal(new[] { 0f, 0f, -3f * 0.25f }, rewards);
    }

    [Fact]
    public void BlockSetsAreRewardedBySizeOnAnEmptyBoardAndByVarietyOnAFullerOne()
    {
        HighFlowBlockProviderAgent provider = Start<HighFlowBlockProviderAgent>(false);
        Assert.Equal((3 * 0.2 - 0.01) * 0.25, RewardOf(provider, () => provider.OnActionReceived(Actions(2, 5, 9))), Tolerance);

        // These shapes cover 25 of 64 cells without filling any line. The same choices are then
        // scored on this fuller board, and repeating Actions(3,3,4) costs 0.2 more.
        Lay((BlockShape.Create3x3(), 0, 0), (BlockShape.Create3x3(), 3, 0), (BlockShape.CreateSquare(), 0, 3), (BlockShape.CreateTriBlock(), 2, 3));
        Assert.Equal((0.2 - 0.01) * 0.25, RewardOf(provider, () => provider.OnActionReceived(Actions(0, 1, 3))), Tolerance);
        Assert.Equal((-0.1 - 0.01) * 0.25, RewardOf(provider, () => provider.OnActionReceived(Actions(3, 3, 4))), Tolerance);
        Assert.Equal((-0.2 - 0.1 - 0.01) * 0.25, RewardOf(provider, () => provider.OnActionReceived(Actions(3, 3, 4))), Tolerance);

        Assert.Equal(0.02 * 9 * 0.25, RewardOf(provider, () => provider.OnBlockPlaced(BlockShape.Create3x3())), Tolerance);
    }

    [Fact]
    public void ManualPlayRefillsTheDockAndTimesOut()
    {
        // 30 frames is 0.6 s of play.
        HighFlowBlockProviderAgent provider = Start<HighFlowBlockProviderAgent>(true);
        Run(30);
        List<Block> firstSet = Grid.currentBlocks.ToList();
        Assert.Equal(3, firstSet.Count);
        Run(5);
        Assert.Equal(firstSet, Grid.currentBlocks); // BlockBlastAgent was not told

        PlaceDock();
        Run(30);
        List<Block> refill = Grid.currentBlocks.ToList();
        Assert.Equal(3, refill.Count);

        // The forced set waits for a line clear; a second request meanwhile brings no decision.
        provider.ForceRequestNewBlocks();
        BlockShape bar = BlockShape.CreateHorizontalQuadruple();
        Lay((bar, 0, 7), (bar, 4, 7));
        Run(1);
        provider.ForceRequestNewBlocks();
        // No decision is logged during these two frames, yet the dock already holds three new
        // blocks.
        string decisions = CaptureLog(() => Run(2));
        Assert.DoesNotContain("Observations OK", decisions);
        Assert.Equal(3, Grid.currentBlocks.Count);
        Assert.DoesNotContain(Grid.currentBlocks[0], refill);

        float reward = provider.GetCumulativeReward();
        // 25000 frames is 500 s at 0.02 s a frame. The manual-play timeout ends the episode within
        // that time, at 0.5 below the earlier reward.
        string log = CaptureLog(() => Run(25000));
        Assert.Equal(1, provider.CompletedEpisodes);
        Assert.Contains($"episode 1 ended, cumulative reward {reward - 0.5f:F3}", log);
    }
}
