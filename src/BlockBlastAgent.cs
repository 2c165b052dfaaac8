using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;

/// <summary>
/// Plays the provided blocks in training. Each decision places one dock block: three discrete
/// branches (dock slot, x, y). It serves whichever provider the scene holds.
/// </summary>
public class BlockBlastAgent : Agent
{
    [Header("Core References")]
    [SerializeField] private GridManager gridManager;

    [Header("Debug")]
    [SerializeField] private bool enableDebugLogging = false;

    // The two providers share no type, so each is looked up and the one present is called.
    private HighFlowBlockProviderAgent highFlowProvider;
    private SimpleBlockProviderAgent simpleProvider;

    public override void Initialize()
    {
        if (gridManager == null)
        {
            gridManager = FindObjectOfType<GridManager>();
        }
        highFlowProvider = FindObjectOfType<HighFlowBlockProviderAgent>();
        simpleProvider = FindObjectOfType<SimpleBlockProviderAgent>();
    }

    // Called by the provider when a new set is in the dock
    public void OnNewBlocksProvided()
    {
        PlayOn();
    }

    public override void OnActionReceived(ActionBuffers actions)
    {
        int slot = actions.DiscreteActions[0];
        if (slot < gridManager.currentBlocks.Count)
        {
            BlockShape shape = gridManager.currentBlocks[slot].shape;
            if (gridManager.TryPlaceBlock(gridManager.currentBlocks[slot], actions.DiscreteActions[1], actions.DiscreteActions[2]))
            {
                if (enableDebugLogging)
                {
                    Debug.Log($"[BlockBlastAgent] Placed {shape.shapeName} at ({actions.DiscreteActions[1]}, {actions.DiscreteActions[2]})");
                }
                if (highFlowProvider != null)
                {
                    highFlowProvider.OnBlockPlaced(shape);
                }
            }
        }
        PlayOn();
    }

    public override void Heuristic(in ActionBuffers actionsOut)
    {
        ActionSegment<int> discreteActions = actionsOut.DiscreteActions;
        if (gridManager.FindFirstFit(out int slot, out int x, out int y))
        {
            discreteActions[0] = slot;
            discreteActions[1] = x;
            discreteActions[2] = y;
        }
    }

    // An empty dock asks for a new set, a dock where nothing fits ends the game, else play on.
    private void PlayOn()
    {
        if (gridManager.currentBlocks.Count == 0)
        {
            if (highFlowProvider != null) highFlowProvider.RequestNewBlocks();
            if (simpleProvider != null) simpleProvider.RequestNewBlocks();
        }
        else if (!gridManager.FindFirstFit(out _, out _, out _))
        {
            if (enableDebugLogging)
            {
                Debug.Log("[BlockBlastAgent] No dock block fits anywhere");
            }
            if (highFlowProvider != null) highFlowProvider.PlayerIsStuckAndGameIsOver();
            if (simpleProvider != null) simpleProvider.PlayerIsStuckAndGameIsOver();
        }
        else
        {
            RequestDecision();
        }
    }
}
