using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Xunit;

// The stand-in's scene is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestScene
{
    public const double Tolerance = 1e-4;

    public static GridManager Grid => UnityEngine.Object.FindObjectOfType<GridManager>();

    // Builds the example's scene and runs its first frame, where the agents initialize.
    public static T Start<T>(bool manual) where T : Agent
    {
        UnityEngine.Random.InitState(7);
        T provider = (T)Program.BuildScene(typeof(T) == typeof(SimpleBlockProviderAgent), manual, false);
        Engine.RunFrame();
        return provider;
    }

    public static void Run(int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Engine.RunFrame();
        }
    }

    // Spawns the blocks into the dock, then places them in order with their corners at (x, y).
    public static void Lay(params (BlockShape shape, int x, int y)[] placements)
    {
        int first = Grid.currentBlocks.Count;
        foreach (var placement in placements)
        {
            Grid.SpawnSpecificBlock(placement.shape);
        }
        List<Block> spawned = Grid.currentBlocks.GetRange(first, placements.Length);
        for (int i = 0; i < placements.Length; i++)
        {
            Assert.True(Grid.TryPlaceBlock(spawned[i], placements[i].x, placements[i].y));
        }
    }

    // The person's part: every dock block that fits, where it first fits
    public static void PlaceDock()
    {
        while (Grid.FindFirstFit(out int slot, out int x, out int y))
        {
            Grid.TryPlaceBlock(Grid.currentBlocks[slot], x, y);
        }
    }

    // Columns 2 and 5 filled but for rows 3 and 7: only ids 7 (2x3) and 9 (3x3) fit nowhere.
    public static void LayLattice()
    {
        Lay((BlockShape.CreateVerticalTriple(), 2, 0), (BlockShape.CreateVerticalTriple(), 2, 4),
            (BlockShape.CreateVerticalTriple(), 5, 0), (BlockShape.CreateVerticalTriple(), 5, 4));
    }

    public static float RewardOf(Agent agent, Action action)
    {
        float before = agent.GetCumulativeReward();
        action();
        return agent.GetCumulativeReward() - before;
    }

    public static string CaptureLog(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return log.ToString();
    }

    public static ActionBuffers Actions(params int[] discreteActions) => new ActionBuffers(discreteActions);
}

// Records the actions an agent disables, as ML-Agents would hand in its mask.
public class MaskRecorder : IDiscreteActionMask
{
    public readonly HashSet<(int branch, int action)> disabled = new HashSet<(int, int)>();

    public void SetActionEnabled(int branch, int actionIndex, bool isEnabled)
    {
        if (!isEnabled) disabled.Add((branch, actionIndex));
    }
}
