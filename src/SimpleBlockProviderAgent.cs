/*
 * Lets an ML-Agents agent choose the player's next three block shapes, each picked by index from a
 * fixed list of ten. A decision runs as a coroutine. It waits for the grid to finish clearing
 * lines, destroys any blocks still held, and spawns the chosen shapes through the grid. In
 * training mode it then tells the placing agent that new blocks are ready. Observations are each
 * cell's occupancy, the board density and the number of full rows and columns. Rewards for lines
 * cleared are added when new blocks are requested, and a penalty ends the episode when the player
 * is stuck.
 */
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using System.Collections.Generic;
using System.Linq;

public class SimpleBlockProviderAgent : Agent
{
    [Header("Core References")]
    [SerializeField] private GridManager gridManager;
    [SerializeField] private GameManager gameManager;
    [SerializeField] private BlockBlastAgent blockBlastAgent; // To notify when blocks are provided
    
    [Header("Block Vocabulary - Same 10 Blocks")]
    private List<BlockShape> blockVocabulary;
    /// <summary>
    /// Sets both how many discrete action branches each decision reads and how many shapes spawn,
    /// so the behaviour's action spec needs at least three discrete branches.
    /// </summary>
    private const int BLOCKS_TO_PROVIDE = 3;
    
    [Header("Simple Rewards - SAP")]
    [SerializeField] private float oneLineReward = 0.1f;
    [SerializeField] private float twoLineReward = 0.3f;
    [SerializeField] private float threeLineReward = 0.7f;
    [SerializeField] private float fourLineReward = 1.5f;
    [SerializeField] private float fivePlusLineReward = 2.5f;
    [SerializeField] private float gameOverPenalty = -1.0f;
    
    [Header("Debug")]
    [SerializeField] private bool enableDebugLogging = false;
    
    [Header("Manual Play Support")]
    public bool enableManualPlay = false; // Set to true to allow manual control alongside RL
    /// <summary>
    /// True while HandleActionCoroutine runs. OnActionReceived drops actions while it is set, and
    /// Update will not ask for more blocks.
    /// </summary>
    private bool isRequestingBlocks = false;
    /// <summary>
    /// Reset in OnEpisodeBegin, so each new episode in manual mode clears the grid again and
    /// requests a first set of blocks from Update.
    /// </summary>
    private bool manualModeInitialized = false;
    
    public override void Initialize()
    {
        ValidateReferences();
        InitializeBlockVocabulary();
        
        if (enableDebugLogging)
        {
            Debug.Log($"[SimpleBlockProviderAgent] Initialized with {blockVocabulary.Count} block shapes");
        }
    }
    
    void Update()
    {
        // Manual mode drives decisions from here, since OnEpisodeBegin only requests one in
        // training mode.
        if (enableManualPlay)
        {
            // Manual play mode: provide the initial blocks once
            if (!manualModeInitialized)
            {
                manualModeInitialized = true;
                gridManager.ClearGrid();
                RequestDecision();
                if (enableDebugLogging)
                {
                    Debug.Log("[SimpleBlockProviderAgent] Manual mode initialized - providing initial blocks");
                }
            }
            
            // Manual play mode: automatically request new blocks when dock is empty
            if (!isRequestingBlocks && IsDockEmpty())
            {
                if (enableDebugLogging)
                {
                    Debug.Log("[SimpleBlockProviderAgent] Manual mode - dock empty, requesting new blocks");
                }
                RequestNewBlocks();
            }
        }
    }
    
    /// <summary>
    /// The dock counts as empty when the list is missing or has no entries, or when every entry is
    /// null or destroyed. Unity's overloaded equality makes destroyed objects compare equal to
    /// null.
    /// </summary>
    private bool IsDockEmpty()
    {
        // Check if gridManager has no blocks, including null checks for destroyed blocks
        if (gridManager.currentBlocks == null || gridManager.currentBlocks.Count == 0)
        {
            return true;
        }
        
        foreach (var block in gridManager.currentBlocks)
        {
            if (block != null && block.gameObject != null)
            {
                return false;
            }
        }
        
        return true;
    }
    
    /// <summary>
    /// Missing grid or game manager references are looked up in the scene. If either is still
    /// missing, the component is disabled, which stops Update. The placing agent is looked up only
    /// in training mode, and if it is not found only a warning is logged.
    /// </summary>
    private void ValidateReferences()
    {
        // Auto-find missing references
        if (gridManager == null)
        {
            gridManager = FindObjectOfType<GridManager>();
        }
        
        if (gameManager == null)
        {
            gameManager = FindObjectOfType<GameManager>();
        }
        
        // Validate critical references only
        if (gridManager == null || gameManager == null)
        {
            Debug.LogError("[SimpleBlockProviderAgent] Missing required references!");
            enabled = false;
            return;
        }
        
        // Optional reference - only needed for RL training
        if (!enableManualPlay && blockBlastAgent == null)
        {
            blockBlastAgent = FindObjectOfType<BlockBlastAgent>();
            if (blockBlastAgent == null)
            {
                Debug.LogWarning("[SimpleBlockProviderAgent] BlockBlastAgent not found - required for training mode");
            }
        }
    }
    
    /// <summary>
    /// List order defines what each action value means: action 0 spawns the tri block and action 9
    /// the 3x3. Reordering or inserting shapes changes the meaning of a trained policy's outputs.
    /// </summary>
    private void InitializeBlockVocabulary()
    {
        // Fixed 10 block vocabulary: small irregular → standard squares
        blockVocabulary = new List<BlockShape>();
        
        blockVocabulary.Add(BlockShape.CreateTriBlock());
        blockVocabulary.Add(BlockShape.CreateHorizontalQuadruple());
        blockVocabulary.Add(BlockShape.Create1x5());
        blockVocabulary.Add(BlockShape.CreateVerticalTriple());
        blockVocabulary.Add(BlockShape.CreateVerticalQuadruple());
        blockVocabulary.Add(BlockShape.Create5x1());
        blockVocabulary.Add(BlockShape.CreateSquare());
        blockVocabulary.Add(BlockShape.Create2x3Rectangle());
        blockVocabulary.Add(BlockShape.Create3x2Rectangle());
        blockVocabulary.Add(BlockShape.Create3x3());
        
        if (enableDebugLogging)
        {
            Debug.Log($"[SimpleBlockProviderAgent] Block vocabulary initialized with {blockVocabulary.Count} shapes");
        }
    }
    
    /// <summary>
    /// Clears the board and both flags at every episode start, including the one EndEpisode
    /// triggers after a game over.
    /// </summary>
    public override void OnEpisodeBegin()
    {
        gridManager.ClearGrid();
        isRequestingBlocks = false;
        manualModeInitialized = false; // Reset manual mode initialization
        
        if (enableDebugLogging)
        {
            Debug.Log($"[SimpleBlockProviderAgent] Episode started");
        }
        
        if (!enableManualPlay)
        {
            RequestDecision();
        }
    }
    
    /// <summary>
    /// Row by row, the vector holds Width*Height occupancy values, then density, then the scaled
    /// line count. An 8x8 grid gives 66 values, and this count must match the behaviour's
    /// observation size.
    /// </summary>
    public override void CollectObservations(VectorSensor sensor)
    {
        // 1. Current 8x8 grid state 
        for (int y = 0; y < gridManager.Height; y++)
        {
            for (int x = 0; x < gridManager.Width; x++)
            {
                sensor.AddObservation(gridManager.IsCellOccupied(x, y) ? 1f : 0f);
            }
        }
        
        // 2. Board density
        float density = gridManager.CalculateBoardDensity();
        sensor.AddObservation(density);
        
        // 3. Number of clearable lines 
        int clearableLines = CountClearableLines();
        // 16 is eight rows plus eight columns, so on an 8x8 grid a full board gives 1.0. Other
        // grid sizes can move the value outside 0..1.
        sensor.AddObservation(clearableLines / 16.0f); // Max 16 possible lines
    }
    
    public override void OnActionReceived(ActionBuffers actions)
    {
        // Prevent spamming when coroutine is already running
        if (isRequestingBlocks)
        {
            return;
        }
        
        // Use coroutine to coordinate timing of block generation
        StartCoroutine(HandleActionCoroutine(actions));
    }
    
    private System.Collections.IEnumerator HandleActionCoroutine(ActionBuffers actions)
    {
        isRequestingBlocks = true;
        
        // 1. Wait for line clearing to finish (if any)
        while (gridManager.isClearingLines)
        {
            yield return null; // Wait for next frame
        }
        
        // 2. Now safe to destroy old blocks and spawn new ones
        // Check if block exists before destroying
        foreach (var block in gridManager.currentBlocks)
        {
            if (block != null && block.gameObject != null)
            {
                Destroy(block.gameObject);
            }
        }
        gridManager.currentBlocks.Clear();
        
        // 3. SIMPLE: Just spawn the 3 blocks RL selected
        for (int i = 0; i < BLOCKS_TO_PROVIDE; i++)
        {
            // RL has discrete action space [0-9] for each of the 3 blocks
            int blockIndex = actions.DiscreteActions[i];
            
            // Guard against invalid index (shouldn't happen with proper action space)
            if (blockIndex >= 0 && blockIndex < blockVocabulary.Count)
            {
                BlockShape selectedBlock = blockVocabulary[blockIndex];
                
                // SIMPLE: RL decision → direct spawn
                gridManager.SpawnSpecificBlock(selectedBlock);
                
                if (enableDebugLogging)
                {
                    Debug.Log($"[SimpleBlockProviderAgent] Spawned: {selectedBlock.shapeName}");
                }
            }
        }
        
        // Cleared before notifying the placing agent, so from this point OnActionReceived and
        // Update accept a new request.
        isRequestingBlocks = false;
        
        // Notify BlockBlastAgent that new blocks are ready (only in training mode)
        if (!enableManualPlay && blockBlastAgent != null)
        {
            blockBlastAgent.OnNewBlocksProvided();
        }
    }
    
    public override void Heuristic(in ActionBuffers actionsOut)
    {
        // Manual testing - random selection
        var discreteActions = actionsOut.DiscreteActions;
        // The integer overload of Random.Range excludes its maximum, giving indices 0 to Count-1,
        // which is 0..9 here.
        for (int i = 0; i < BLOCKS_TO_PROVIDE; i++)
        {
            discreteActions[i] = Random.Range(0, blockVocabulary.Count);
        }
    }
    
    // Called when new blocks are needed (from GameManager)
    public void RequestNewBlocks()
    {
        // In training mode the line-clear reward is added before the next decision is requested.
        // ML-Agents then credits it to the step that supplied the blocks just used.
        if (enableDebugLogging)
        {
            Debug.Log($"[SimpleBlockProviderAgent] Block request received");
        }
        
        if (!enableManualPlay)
        {
            // Evaluate line clearing rewards before requesting new decision
            EvaluateLineClearing();
        }
        RequestDecision();
    }
    
    public void PlayerIsStuckAndGameIsOver()
    {
        // Manual mode ignores the game over, adds no penalty and keeps the episode running.
        if (enableManualPlay)
        {
            if (enableDebugLogging)
            {
                Debug.Log($"[SimpleBlockProviderAgent] Manual mode - game over detected but continuing");
            }
            return;
        }
        
        AddReward(gameOverPenalty);
        if (enableDebugLogging)
        {
            Debug.Log($"[SimpleBlockProviderAgent] Game Over! Penalty: {gameOverPenalty}");
        }
        // Ending the episode starts a new one, and OnEpisodeBegin clears the grid and requests the
        // first blocks.
        EndEpisode();
    }
    
    // Evaluate line clearing rewards - called after lines are cleared
    private void EvaluateLineClearing()
    {
        int linesCleared = gridManager.GetLastLinesCleared();
        
        // With no lines cleared, no reward is added, not even a zero.
        if (linesCleared > 0)
        {
            float reward = 0f;
            
            switch (linesCleared)
            {
                case 1:
                    reward = oneLineReward;
                    break;
                case 2:
                    reward = twoLineReward;
                    break;
                case 3:
                    reward = threeLineReward;
                    break;
                case 4:
                    reward = fourLineReward;
                    break;
                default:
                    // Only values of five or more reach here, since zero or less was filtered
                    // above and one to four have their own cases.
                    if (linesCleared >= 5)
                        reward = fivePlusLineReward;
                    break;
            }
            
            AddReward(reward);
            
            if (enableDebugLogging)
            {
                Debug.Log($"[SimpleBlockProviderAgent] Lines cleared: {linesCleared}, Reward: {reward}");
            }
        }
    }
    
    // Simple clearable lines counter for observation
    private int CountClearableLines()
    {
        // Full rows are counted, then full columns. A full 8x8 board therefore counts 16, because
        // each cell adds to one row and one column.
        int clearableLines = 0;
        
        // Check horizontal lines
        for (int y = 0; y < gridManager.Height; y++)
        {
            bool isClearable = true;
            for (int x = 0; x < gridManager.Width; x++)
            {
                if (!gridManager.IsCellOccupied(x, y))
                {
                    isClearable = false;
                    break;
                }
            }
            if (isClearable) clearableLines++;
        }
        
        // Check vertical lines
        for (int x = 0; x < gridManager.Width; x++)
        {
            bool isClearable = true;
            for (int y = 0; y < gridManager.Height; y++)
            {
                if (!gridManager.IsCellOccupied(x, y))
                {
                    isClearable = false;
                    break;
                }
            }
            if (isClearable) clearableLines++;
        }
        
        return clearableLines;
    }
}
