/*
 * Reads up to four positional options and builds a scene with the board, a game manager, the
 * placing agent and one of two block providers. It then steps the frame loop the chosen number of
 * times. In manual mode, each frame also places at most one block: the first dock block that fits,
 * at its first fitting cell. Afterwards it prints the board row by row, '#' for a filled cell,
 * then the provider's finished episodes and current reward.
 */
using System;
using System.Reflection;
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;

/// <summary>
/// The start: does the engine's and the Inspector's part. Builds the scene and runs its frames.
/// Usage: [highflow|simple] [training|manual] [frames] [debug]
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // Anything but "simple" in first position, or no option at all, selects the high-flow
        // provider.
        bool simple = args.Length > 0 && args[0] == "simple";
        bool manual = args.Length > 1 && args[1] == "manual";
        // A non-numeric third option makes int.Parse throw; with fewer than three options, 3000
        // frames run.
        int frames = args.Length > 2 ? int.Parse(args[2]) : 3000;
        bool debug = args.Length > 3 && args[3] == "debug";

        Agent provider = BuildScene(simple, manual, debug);
        GridManager gridManager = UnityEngine.Object.FindObjectOfType<GridManager>();
        for (int frame = 0; frame < frames; frame++)
        {
            Engine.RunFrame();
            // The person's part: drop the first block that fits where it first fits.
            if (manual && gridManager.FindFirstFit(out int slot, out int x, out int y))
            {
                // The slot and corner come from the same fit search, so this placement is expected
                // to succeed.
                gridManager.TryPlaceBlock(gridManager.currentBlocks[slot], x, y);
            }
        }

        // The outer loop runs over y, so each printed line is one board row read across x.
        for (int y = 0; y < gridManager.Height; y++)
        {
            string line = "";
            for (int x = 0; x < gridManager.Width; x++)
            {
                line += gridManager.IsCellOccupied(x, y) ? "#" : ".";
            }
            Console.WriteLine(line);
        }
        Console.WriteLine($"[Program] {provider.GetType().Name}: {provider.CompletedEpisodes} episodes completed, current reward {provider.GetCumulativeReward():F3}");
    }

    /// <summary>
    /// Empties the scene and builds it as the Unity scene holds it. Returns the block provider.
    /// </summary>
    public static Agent BuildScene(bool simple, bool manual, bool debug)
    {
        // Clearing the static scene first lets BuildScene run again without leftover objects or
        // coroutines.
        Engine.ResetScene();
        GridManager gridManager = new GameObject("GridManager").AddComponent<GridManager>();
        new GameObject("GameManager").AddComponent<GameManager>().isManualPlayMode = manual;
        // Three branches sized 3, 8 and 8: dock slot, then x and y on the 8x8 board.
        BlockBlastAgent blockBlastAgent = AddAgent<BlockBlastAgent>("BlockBlastAgent", 3, gridManager.Width, gridManager.Height);
        Agent provider;
        if (simple)
        {
            SimpleBlockProviderAgent simpleProvider = AddAgent<SimpleBlockProviderAgent>("SimpleBlockProviderAgent", 10, 10, 10);
            simpleProvider.enableManualPlay = manual;
            provider = simpleProvider;
        }
        else
        {
            provider = AddAgent<HighFlowBlockProviderAgent>("HighFlowBlockProviderAgent", 10, 10, 10);
        }

        // Serialized private fields, set as the Inspector sets them
        SetField(provider, "blockBlastAgent", blockBlastAgent);
        if (debug)
        {
            SetField(provider, "enableDebugLogging", true);
            SetField(blockBlastAgent, "enableDebugLogging", true);
        }
        return provider;
    }

    private static T AddAgent<T>(string name, params int[] branchSizes) where T : Agent, new()
    {
        GameObject gameObject = new GameObject(name);
        gameObject.AddComponent<BehaviorParameters>().BrainParameters.ActionSpec = ActionSpec.MakeDiscrete(branchSizes);
        return gameObject.AddComponent<T>();
    }

    private static void SetField(object target, string fieldName, object value)
    {
        // An absent field name makes GetField return null, and SetValue then throws.
        target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
