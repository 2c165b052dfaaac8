/*
 * Checks SimpleBlockProviderAgent in two modes. In training it checks the observation count, the
 * reward for each number of lines cleared in one set, and the game-over penalty. In manual play it
 * checks that the dock refills without rewards and without an episode ever ending.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.MLAgents.Sensors;
using Xunit;
using static TestScene;

public class SimpleTests
{
    [Fact]
    public void TrainingObservesRewardsLinesAndEndsOnGameOver()
    {
        SimpleBlockProviderAgent provider = Start<SimpleBlockProviderAgent>(false);
        VectorSensor sensor = new VectorSensor();
        provider.CollectObservations(sensor);
        Assert.Equal(66, sensor.observations.Count);

        // n full rows of two bars each, cleared in one set
        BlockShape bar = BlockShape.CreateHorizontalQuadruple();
        float[] rewards = new float[5];
        for (int lines = 1; lines <= 5; lines++)
        {
            // Each pass lays `lines` full rows of two bars, so 1 to 5 rows clear before the
            // request. The rewards sum to 5.1, and with the -1 for game over the episode ends at
            // 4.1.
            Lay(Enumerable.Range(0, lines).SelectMany(y => new[] { (bar, 0, y), (bar, 4, y) }).ToArray());
            rewards[lines - 1] = RewardOf(provider, provider.RequestNewBlocks);
        }
        Assert.Equal(new[] { 0.1, 0.3, 0.7, 1.5, 2.5 }, rewards.Select(r => (double)r), new ToleranceComparer());

        Lay((bar, 0, 0));
        string log = CaptureLog(provider.PlayerIsStuckAndGameIsOver);
        Assert.Contains($"episode 1 ended, cumulative reward {5.1f - 1f:F3}", log);
        // Ending the episode emptied the board, including the bar just laid.
        Assert.Equal(0f, Grid.CalculateBoardDensity());
    }

    [Fact]
    public void ManualPlayRefillsTheDockWithoutRewardsAndIgnoresGameOver()
    {
        SimpleBlockProviderAgent provider = Start<SimpleBlockProviderAgent>(true);
        Run(5);
        List<Block> firstSet = Grid.currentBlocks.ToList();
        Assert.Equal(3, firstSet.Count);
        Run(2);
        Assert.Equal(firstSet, Grid.currentBlocks); // the first set comes once

        PlaceDock();
        Run(2);
        Assert.Equal(3, Grid.currentBlocks.Count);
        Assert.DoesNotContain(Grid.currentBlocks[0], firstSet);

        BlockShape bar = BlockShape.CreateHorizontalQuadruple();
        Lay((bar, 0, 7), (bar, 4, 7));
        provider.RequestNewBlocks();
        provider.PlayerIsStuckAndGameIsOver();
        Assert.Equal(0f, provider.GetCumulativeReward());
        Assert.Equal(0, provider.CompletedEpisodes);
    }

    private class ToleranceComparer : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => System.Math.Abs(a - b) < Tolerance;
        /// <summary>
        /// Every value hashes to 0, which leaves Equals to decide. Equals treats any two values
        /// closer than Tolerance as equal.
        /// </summary>
        public int GetHashCode(double value) => 0;
    }
}
