using System.Collections.Generic;
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Actuators;
using System.Linq;

public class HighFlowBlockProviderAgent : Agent
{
    [Header("Core References")]
    [SerializeField] private GridManager gridManager;
    [SerializeField] private GameManager gameManager;
    [SerializeField] private BlockBlastAgent blockBlastAgent;

    [Header("Reward Scaling")]
    [SerializeField] private float rewardMultiplier = 0.25f; // Scale down all rewards

    [Header("Block Vocabulary - Rectangles & Bars Only")]
    private List<BlockShape> blockVocabulary;
    private const int BLOCKS_TO_PROVIDE = 3;
    private const int MAX_BLOCK_CELLS = 9; // Maximum cells per block (3x3 square)
    
    [Header("Combo-Focused Rewards")]
    [SerializeField] private float multiLineRewardMultiplier = 0.15f; // Lines² bonus for combos
    [SerializeField] private float singleLineReward = 0.05f; // Base reward per meaningful line clear
    [SerializeField] private float gameOverPenalty = -4f;
    [SerializeField] private float stepPenalty = -0.01f;
    
    [Header("Combo System - Baby Step Towards Goal")]
    [SerializeField] private float comboActiveReward = 2f; // Reward for each turn combo is maintained
    [SerializeField] private float comboBrokenPenalty = -3f; // Penalty when combo is lost due to timeout
    [SerializeField] private int comboTimeoutTurns = 3; // Turns allowed without clearing lines before combo breaks
    [SerializeField] private float comboMultiplier = 1.5f; // Multiplier for base line clear rewards during combo
    
    [Header("Context-Aware Variety Logic")]
    [SerializeField] private float bigBlockEarlyReward = 0.2f; // Reward big blocks when grid is empty
    [SerializeField] private float varietyLateReward = 0.2f; // Reward variety when grid is filling up
    [SerializeField] private float duplicatePenalty = -0.1f; // Penalty for predictable block sets
    [SerializeField] private float repeatSetPenalty = -0.2f; // Extra penalty for exact same block sets
    [SerializeField] private float densityThreshold = 0.35f; // When to switch from big blocks to variety
    
    [Header("Placement Rewards")]
    [SerializeField] private float placementRewardMultiplier = 0.02f; // Reward per cell placed (discourages 1x1 spam)
    [SerializeField] private float maxEpisodeLength = 500f;

    [Header("Debug")]
    [SerializeField] private bool enableDebugLogging = false;
    
    private int episodeCount = 0;
    /// <summary>
    /// This is true from the start of HandleActionCoroutine until the spawned set has been scored.
    /// It gates new decisions from every entry point.
    /// </summary>
    private bool isRequestingBlocks = false;
    private float episodeStartTime;
    private float lastBlockRequestTime = 0f; // Track when we last requested blocks
    private const float MIN_REQUEST_INTERVAL = 0.5f; // Minimum time between block requests
    
    // Context-aware variety tracking
    private List<int> previousBlockSet = new List<int>(); // For variety comparison
    // Combo tracking
    private bool comboActive = false; // Is there an active combo streak
    /// <summary>
    /// This counts requests without a line clear. It is reset only by a clear or a new episode.
    /// </summary>
    private int turnsSinceLastLineClear = 0; // Track turns without clearing lines
    private int totalCombosThisEpisode = 0; // Track total combo activations this episode
    private int comboBrokenCount = 0; // Track how many combos were broken this episode
    
    [Header("Manual Play Support")]
    [SerializeField] public bool enableManualPlay; // Enable when human is playing

    public override void Initialize()
    {
        ValidateReferences();
        InitializeBlockVocabulary();
        Debug.Log($"[HighFlowAgent] Initialized with {blockVocabulary.Count} block shapes");
    }
    
    private void ValidateReferences()
    {
        // Validate and setup required references
        if (gridManager == null)
        {
            gridManager = FindObjectOfType<GridManager>();
        }
        
        if (gameManager == null)
        {
            gameManager = FindObjectOfType<GameManager>();
        }
        
        if (gridManager == null || gameManager == null)
        {
            Debug.LogError("[HighFlowAgent] Missing required references!");
            enabled = false;
        }
    }
    
    private void InitializeBlockVocabulary()
    {
        blockVocabulary = new List<BlockShape>();
        
        // 3-cell tri-block
        blockVocabulary.Add(BlockShape.CreateTriBlock());
        
        // Bars
        blockVocabulary.Add(BlockShape.CreateHorizontalQuadruple());
        blockVocabulary.Add(BlockShape.Create1x5());
        blockVocabulary.Add(BlockShape.CreateVerticalTriple());
        blockVocabulary.Add(BlockShape.CreateVerticalQuadruple());
        blockVocabulary.Add(BlockShape.Create5x1());
        
        // Rectangles and squares
        blockVocabulary.Add(BlockShape.CreateSquare()); // 2×2 square
        blockVocabulary.Add(BlockShape.Create2x3Rectangle());
        blockVocabulary.Add(BlockShape.Create3x2Rectangle());
        blockVocabulary.Add(BlockShape.Create3x3()); // 3×3 square
        
        // Validate all blocks have valid cell counts
        foreach (var shape in blockVocabulary)
        {
            if (shape.cells.Count > MAX_BLOCK_CELLS)
            {
                Debug.LogError($"[HighFlowAgent] Block {shape.shapeName} has {shape.cells.Count} cells, exceeds MAX_BLOCK_CELLS ({MAX_BLOCK_CELLS})!");
            }
        }
        
        Debug.Log($"[HighFlowAgent] Block vocabulary initialized with {blockVocabulary.Count} shapes (Expected: 10)");
        if (enableDebugLogging)
        {
            foreach (var shape in blockVocabulary)
            {
                Debug.Log($"  - {shape.shapeName} ({shape.cells.Count} cells)");
            }
        }
        
        // Calculate expected observations
        int blockObservations = blockVocabulary.Count * 19;
        // 69 non-block observations assume an 8x8 grid: 64 cells, plus density, clearable lines
        // and three combo values. With the ten shapes here that gives 69 + 10 × 19 = 259.
        int expectedTotal = 69 + blockObservations;
        Debug.Log($"[HighFlowAgent] Expected observations: {expectedTotal} (Block geometry: {blockObservations} from {blockVocabulary.Count} blocks)");
    }

    public override void OnEpisodeBegin()
    {
        episodeCount++;
        episodeStartTime = Time.time; // Track episode start time
        lastBlockRequestTime = 0f; // Reset request timing
        
        // Clear the grid
        gridManager.ClearGrid();
        isRequestingBlocks = false;
        
        // Reset context-aware variety tracking
        previousBlockSet.Clear();
        
        // Reset combo tracking
        comboActive = false;
        turnsSinceLastLineClear = 0;
        totalCombosThisEpisode = 0;
        comboBrokenCount = 0;
        
        if (enableDebugLogging)
        {
            Debug.Log($"[HighFlowAgent] Episode {episodeCount} started (timeout: {maxEpisodeLength}s) - Combo system active");
        }
        
        // Request initial decision
        RequestDecision();
    }
    
    public override void CollectObservations(VectorSensor sensor)
    {
        int observationCount = 0;
        int blockObservationCount = 0;
        
        // Board cells (binary: occupied/empty)
        for (int y = 0; y < gridManager.Height; y++)
        {
            for (int x = 0; x < gridManager.Width; x++)
            {
                float cellValue = gridManager.IsCellOccupied(x, y) ? 1.0f : 0.0f;
                sensor.AddObservation(cellValue);
                observationCount++;
            }
        }
        
        // Board density ratio (1 float)
        float density = gridManager.CalculateBoardDensity();
        sensor.AddObservation(density);
        observationCount++;
        
        // Clearable lines (1 float)
        int clearableLines = CountClearableLines();
        // The divisor 16 assumes an 8x8 grid, where all 8 rows and all 8 columns could be full at
        // once.
        sensor.AddObservation(clearableLines / 16.0f); // Normalize (max 8H + 8V = 16)
        observationCount++;
        
        // Combo active state first (1) - more important than timeout counter
        sensor.AddObservation(comboActive ? 1f : 0f);
        
        // Combo timeout counter second (1) - normalized, shows danger
        sensor.AddObservation(Mathf.Min((float)turnsSinceLastLineClear / comboTimeoutTurns, 1f));
        
        // Combo statistics (1) - learning feedback
        sensor.AddObservation(totalCombosThisEpisode / 60.0f); // Normalize (max ~60 lines per episode)
        
        // The three combo observations above are counted here as one group, so observationCount
        // matches the 69-float base.
        observationCount += 3;
        
        // Block vocabulary geometry
        for (int i = 0; i < blockVocabulary.Count; i++)
        {
            BlockShape shape = blockVocabulary[i];
            
            // Add normalized block position data (19 observations per shape)
            for (int cellIndex = 0; cellIndex < MAX_BLOCK_CELLS; cellIndex++)
            {
                if (cellIndex < shape.cells.Count)
                {
                    sensor.AddObservation(shape.cells[cellIndex].x / 3.0f); // Normalized X
                    sensor.AddObservation(shape.cells[cellIndex].y / 3.0f); // Normalized Y
                }
                else
                {
                    sensor.AddObservation(0f);
                    sensor.AddObservation(0f);
                }
                blockObservationCount += 2;
                observationCount += 2;
            }
            // Cell count (normalized)
            sensor.AddObservation((float)shape.cells.Count / MAX_BLOCK_CELLS);
            blockObservationCount++;
            observationCount++;
        }
        
        // Verify we have the right observation size
        int expectedBlockObservations = blockVocabulary.Count * 19; // 19 per shape (18 coordinates + 1 cell count)
        // The 69 assumes an 8x8 grid. A different grid size or vocabulary count breaks this check
        // and changes the observation vector the trained model expects.
        int expectedTotal = 69 + expectedBlockObservations; // 69 grid + density + lines + combo + block geometry
        if (observationCount != expectedTotal)
        {
            Debug.LogError($"[HighFlowAgent] OBSERVATION MISMATCH! Actual: {observationCount}, Expected: {expectedTotal}");
            Debug.LogError($"[HighFlowAgent] Breakdown - Blocks: {blockVocabulary.Count}, Block Obs: {blockObservationCount}, Expected Block Obs: {expectedBlockObservations}");
        }
        else
        {
            Debug.Log($"[HighFlowAgent] Observations OK: {observationCount} (Blocks: {blockVocabulary.Count})");
        }
    }

    public override void WriteDiscreteActionMask(IDiscreteActionMask actionMask)
    {
        bool anyBlocksPlaceable = false;
        List<bool> blockPlaceabilityList = new List<bool>();
        
        // Check which blocks can actually be placed
        for (int blockIndex = 0; blockIndex < blockVocabulary.Count; blockIndex++)
        {
            BlockShape shape = blockVocabulary[blockIndex];
            bool canPlace = gridManager.IsShapePlaceableAnywhere(shape);
            blockPlaceabilityList.Add(canPlace);
            
            if (canPlace)
            {
                anyBlocksPlaceable = true;
            }
        }
        
        // CRITICAL: If NO blocks are placeable, end episode immediately
        if (!anyBlocksPlaceable)
        {
            if (enableDebugLogging)
            {
                Debug.Log("[HighFlowAgent] No blocks can be placed! Ending episode to prevent action mask error.");
            }
            
            // Add penalty for dead board
            AddReward(gameOverPenalty * rewardMultiplier);
            
            // End episode immediately
            EndEpisode();
            return; // Don't set action masks since episode is ending
        }
        
        // Mask out actions that are impossible to execute for each of the 3 block slots
        // All 3 slots use the same block vocabulary, so they all have the same impossible actions
        for (int blockSlot = 0; blockSlot < BLOCKS_TO_PROVIDE; blockSlot++)
        {
            for (int blockIndex = 0; blockIndex < blockVocabulary.Count; blockIndex++)
            {
                // Mask out action if this block shape is impossible to place
                if (!blockPlaceabilityList[blockIndex])
                {
                    actionMask.SetActionEnabled(blockSlot, blockIndex, false);
                }
            }
        }
        
        if (enableDebugLogging)
        {
            int placeableCount = blockPlaceabilityList.Count(x => x);
            Debug.Log($"[HighFlowAgent] Action masking complete. {placeableCount}/{blockVocabulary.Count} blocks placeable. Board density: {gridManager.CalculateBoardDensity():F2}");
        }
    }
    
    public override void OnActionReceived(ActionBuffers actions)
    {
        // While a coroutine is still spawning a set, later decisions are dropped so two sets don't
        // interleave in the tray.
        if (isRequestingBlocks) return;
        
        // Check if episode is already ending
        if (!enabled || !gameObject.activeInHierarchy)
        {
            if (enableDebugLogging)
            {
                Debug.Log("[HighFlowAgent] Episode ended, skipping action processing");
            }
            return;
        }
        
        // Process agent action without blocking the main thread
        StartCoroutine(HandleActionCoroutine(actions));
    }
    
    private System.Collections.IEnumerator HandleActionCoroutine(ActionBuffers actions)
    {
        // The flag is set before the first yield. It must be cleared on every exit path, or
        // OnActionReceived and the manual-mode Update would stop requesting blocks for good.
        isRequestingBlocks = true;
        
        // CRITICAL: Check if episode has ended before proceeding
        if (!enabled || !gameObject.activeInHierarchy)
        {
            if (enableDebugLogging)
            {
                Debug.Log("[HighFlowAgent] Episode ended during action processing, aborting");
            }
            isRequestingBlocks = false;
            yield break;
        }
        
        // Check for line clearing completion (non-blocking)
        while (gridManager.isClearingLines)
        {
            if (!enabled || !gameObject.activeInHierarchy)
            {
                if (enableDebugLogging)
                {
                    Debug.Log("[HighFlowAgent] Episode ended while waiting for line clearing, aborting");
                }
                isRequestingBlocks = false;
                yield break;
            }
            yield return null;
        }
        
        // Clear existing blocks
        foreach (var block in gridManager.currentBlocks)
        {
            if (block != null && block.gameObject != null)
            {
                Destroy(block.gameObject);
            }
        }
        gridManager.currentBlocks.Clear();
        
        // Track block set for variety evaluation
        List<int> currentBlockSet = new List<int>();
        int blocksSpawned = 0;
        
        // Spawn blocks based on agent's action
        for (int i = 0; i < BLOCKS_TO_PROVIDE; i++)
        {
            int actionBlockId = actions.DiscreteActions[i];
            currentBlockSet.Add(actionBlockId);
            
            if (actionBlockId >= 0 && actionBlockId < blockVocabulary.Count)
            {
                // Spawn the specific block
                BlockShape shape = blockVocabulary[actionBlockId];
                gridManager.SpawnSpecificBlock(shape);
                blocksSpawned++;
                
                if (enableDebugLogging)
                {
                    Debug.Log($"[HighFlowAgent] Spawned block {i+1}: {shape.shapeName}");
                }
            }
            else
            {
                Debug.LogWarning($"[HighFlowAgent] Invalid block ID {actionBlockId} for action {i}! Valid range: 0-{blockVocabulary.Count - 1}");
            }
        }
        
        // CRITICAL: If no blocks were spawned, end episode immediately
        if (blocksSpawned == 0)
        {
            Debug.LogError("[HighFlowAgent] No valid blocks were spawned! Ending episode.");
            AddReward(gameOverPenalty * rewardMultiplier);
            EndEpisode();
            // isRequestingBlocks stays true on this path. Requests stay blocked until
            // OnEpisodeBegin resets it.
            yield break;
        }
        
        // Evaluate action quality and give immediate rewards
        AddReward(stepPenalty * rewardMultiplier);
        
        // Evaluate context-aware variety reward/penalty
        EvaluateBlockSetQuality(currentBlockSet);
        
        if (enableDebugLogging)
        {
            Debug.Log($"[HighFlowAgent] Successfully spawned {blocksSpawned} blocks. Board density: {gridManager.CalculateBoardDensity():F2}");
        }
        
        isRequestingBlocks = false;
        
        // CRITICAL: Notify BlockBlastAgent that new blocks are ready to play with (non-blocking)
        // BUT only in training mode - in manual mode, wait for human to place blocks
        bool isManualMode = enableManualPlay || (gameManager != null && gameManager.isManualPlayMode);
        
        if (blockBlastAgent != null && !isManualMode)
        {
            if (enableDebugLogging)
            {
                Debug.Log("[HighFlowAgent] Training mode: Notifying BlockBlastAgent that blocks are ready to play");
            }
            blockBlastAgent.OnNewBlocksProvided();
        }
        else if (enableDebugLogging)
        {
            if (isManualMode)
            {
                Debug.Log("[HighFlowAgent] Manual mode: Blocks spawned, waiting for human player");
            }
            else if (blockBlastAgent == null)
            {
                Debug.LogWarning("[HighFlowAgent] Could not find BlockBlastAgent to notify!");
            }
        }
    }
    
    public override void Heuristic(in ActionBuffers actionsOut)
    {
        ActionSegment<int> discreteActions = actionsOut.DiscreteActions;
        
        // Random block selection for testing
        for (int i = 0; i < BLOCKS_TO_PROVIDE; i++)
        {
            // Random.Range with int arguments excludes the upper bound, so every id stays within
            // the vocabulary.
            discreteActions[i] = Random.Range(0, blockVocabulary.Count);
        }
    }
    
    // Called when new blocks need to be provided
    public void RequestNewBlocks()
    {
        if (enableDebugLogging)
        {
            Debug.Log("[HighFlowAgent] Block request received from BlockBlastAgent");
        }
        // Evaluate performance from previous blocks
        EvaluatePerformance();
        
        // Update timing tracking
        lastBlockRequestTime = Time.time;
        
        // Request new decision for block placement
        RequestDecision();
    }
    
    public void PlayerIsStuckAndGameIsOver()
    {
        AddReward(gameOverPenalty * rewardMultiplier);
        
        if (enableDebugLogging)
        {
            Debug.Log($"[HighFlowAgent] Game Over! {gameOverPenalty} | Episode Stats: Combos:{totalCombosThisEpisode} Broken:{comboBrokenCount} ComboActive:{comboActive}");
        }
        
        // End current episode and start new one
        EndEpisode();
    }
    
    public void OnBlockPlaced(BlockShape placedBlock)
    {
        // Reward based on blocks placed, not just line clears
        float blockReward = placementRewardMultiplier * placedBlock.cells.Count;
        AddReward(blockReward * rewardMultiplier);
        
        if (enableDebugLogging)
        {
            Debug.Log($"[HighFlowAgent] Block placed! Reward: {blockReward:F3} ({placedBlock.cells.Count} cells × {placementRewardMultiplier})");
        }
    }
    
    private void EvaluatePerformance()
    {
        // Evaluate previous block set performance
        int linesCleared = gridManager.GetLastLinesCleared();
        
        // Handle line clear rewards
        if (linesCleared > 0)
        {
            // Store previous combo state BEFORE any changes
            bool hadActiveComboBeforeClear = comboActive;
            
            // Reset timeout counter - we cleared lines this turn
            turnsSinceLastLineClear = 0;
            
            // Start or maintain combo when lines are cleared
            comboActive = true;
            
            // Calculate base line clear reward
            float lineReward = (linesCleared == 1) 
                ? singleLineReward
                : (multiLineRewardMultiplier * linesCleared * linesCleared);
            
            // Apply combo bonuses
            if (hadActiveComboBeforeClear)
            {
                // Amplify reward in active combo
                lineReward *= comboMultiplier;
                // Add bonus for maintaining combo
                AddReward(comboActiveReward * rewardMultiplier);
                totalCombosThisEpisode++;
                
                if (enableDebugLogging)
                {
                    Debug.Log($"[HighFlowAgent] COMBO MAINTAINED! Lines:{linesCleared} BaseReward:{lineReward:F2} ComboBonus:{comboActiveReward} Total Combos:{totalCombosThisEpisode}");
                }
            }
            else
            {
                if (enableDebugLogging)
                {
                    Debug.Log($"[HighFlowAgent] Lines cleared:{linesCleared} BaseReward:{lineReward:F2} - COMBO STARTED!");
                }
            }
            
            AddReward(lineReward * rewardMultiplier);
        }
        else
        {
            // No lines cleared this turn
            turnsSinceLastLineClear++;
            
            // Check for combo timeout (only if combo is currently active)
            if (comboActive && turnsSinceLastLineClear >= comboTimeoutTurns)
            {
                // Break the combo due to timeout
                comboActive = false;
                comboBrokenCount++;
                AddReward(comboBrokenPenalty * rewardMultiplier);
                
                if (enableDebugLogging)
                {
                    Debug.Log($"[HighFlowAgent] COMBO BROKEN! {comboBrokenPenalty} penalty. Total broken combos: {comboBrokenCount}");
                }
            }
            else if (comboActive)
            {
                // Combo is active but not timed out yet - show warning
                if (enableDebugLogging)
                {
                    Debug.Log($"[HighFlowAgent] Combo timer: {turnsSinceLastLineClear}/{comboTimeoutTurns} - Need to clear lines soon!");
                }
            }
        }
    }
    
    private void EvaluateBlockSetQuality(List<int> currentBlockSet)
    {
        float density = gridManager.CalculateBoardDensity();
        float contextReward = 0f;
        
        // Check for exact repeat (harshest penalty)
        if (previousBlockSet.Count == currentBlockSet.Count && 
            previousBlockSet.SequenceEqual(currentBlockSet))
        {
            contextReward += repeatSetPenalty;
            if (enableDebugLogging)
            {
                Debug.Log($"[HighFlowAgent] Repeat set penalty: {repeatSetPenalty}");
            }
        }
        
        // Below the density threshold, sets are judged on size. At or above it, they are judged on
        // variety. Both branches can add to the repeat penalty.
        if (density < densityThreshold)
        {
            // STRATEGIC RESERVES MODE: Grid is empty, reward big blocks
            foreach (int blockId in currentBlockSet)
            {
                // Only the upper bound is checked here. The ids come from the discrete action
                // branches, which never go below zero.
                if (blockId < blockVocabulary.Count)
                {
                    BlockShape shape = blockVocabulary[blockId];
                    
                    // Reward larger blocks when grid is empty
                    if (shape.cells.Count >= 5)
                    {
                        contextReward += bigBlockEarlyReward;
                        if (enableDebugLogging)
                        {
                            Debug.Log($"[HighFlowAgent] Big block reward: {bigBlockEarlyReward} for {shape.shapeName}");
                        }
                    }
                }
            }
        }
        else
        {
            // TACTICAL PUZZLE MODE: Grid is filling up, demand variety
            HashSet<int> uniqueBlocks = new HashSet<int>(currentBlockSet);
            
            if (uniqueBlocks.Count == currentBlockSet.Count) // All unique
            {
                contextReward += varietyLateReward;
                if (enableDebugLogging)
                {
                    Debug.Log($"[HighFlowAgent] Variety reward: {varietyLateReward} (all unique)");
                }
            }
            else
            {
                // Three of the same id counts as two duplicates. With the default penalty that
                // gives -0.2 before scaling.
                int duplicateCount = currentBlockSet.Count - uniqueBlocks.Count;
                float penalty = duplicatePenalty * duplicateCount;
                contextReward += penalty;
                if (enableDebugLogging)
                {
                    Debug.Log($"[HighFlowAgent] Duplicate penalty: {penalty} ({duplicateCount} duplicates)");
                }
            }
        }
        
        AddReward(contextReward * rewardMultiplier);
        
        // Store current set for next comparison
        previousBlockSet = new List<int>(currentBlockSet);
        
        if (enableDebugLogging)
        {
            Debug.Log($"[HighFlowAgent] Context-aware variety evaluation complete. Density: {density:F2}, Total reward: {contextReward:F3}");
        }
    }
    
    // MANUAL CONTROL: Force block request for testing
    public void ForceRequestNewBlocks()
    {
        if (enableDebugLogging)
        {
            Debug.Log("[HighFlowAgent] Force block request received (manual trigger)");
        }
        
        // Ignore while a block request is pending
        if (isRequestingBlocks)
        {
            if (enableDebugLogging)
            {
                Debug.Log("[HighFlowAgent] Already requesting blocks, ignoring force request");
            }
            return;
        }
        
        // Update timing tracking
        lastBlockRequestTime = Time.time;
        
        // Request new decision immediately
        RequestDecision();
    }
    
    /// <summary>
    /// Full rows and full columns are counted separately, so a completely full board counts Width +
    /// Height lines.
    /// </summary>
    private int CountClearableLines()
    {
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
            
            if (isClearable)
                clearableLines++;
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
            
            if (isClearable)
                clearableLines++;
        }
        
        return clearableLines;
    }
    
    private void Update()
    {
        // Episode timeout check
        if (Time.time - episodeStartTime > maxEpisodeLength)
        {
            if (enableDebugLogging)
            {
                Debug.Log($"[HighFlowAgent] Episode timeout after {maxEpisodeLength}s | Combos:{totalCombosThisEpisode} Broken:{comboBrokenCount}");
            }
            
            // End episode due to timeout with a smaller penalty
            AddReward(gameOverPenalty * 0.5f * rewardMultiplier);
            EndEpisode();
            return;
        }
        
        // CONTINUOUS BLOCK SPAWNING: Request new blocks when empty (manual mode only)
        bool shouldRequestBlocks = (enableManualPlay || (gameManager != null && gameManager.isManualPlayMode));
        
        if (shouldRequestBlocks)
        {
            // Check if dock is empty and we should spawn new blocks
            bool dockIsEmpty = gridManager.currentBlocks.Count == 0;
            bool notCurrentlyRequesting = !isRequestingBlocks;
            // The interval check stops a second RequestDecision from firing in the frames before
            // the coroutine has filled the tray.
            bool hasMinimumInterval = (Time.time - lastBlockRequestTime) > MIN_REQUEST_INTERVAL;
            
            if (dockIsEmpty && notCurrentlyRequesting && hasMinimumInterval)
            {
                if (enableDebugLogging)
                {
                    Debug.Log($"[HighFlowAgent] Manual mode: Dock is empty ({gridManager.currentBlocks.Count} blocks), requesting new blocks");
                }
                
                lastBlockRequestTime = Time.time;
                RequestDecision(); // Request new blocks for human player
            }
            else if (enableDebugLogging && dockIsEmpty && !(notCurrentlyRequesting && hasMinimumInterval))
            {
                float timeSinceLastRequest = Time.time - lastBlockRequestTime;
                // This can show a negative value while a request is still in flight.
                Debug.Log($"[HighFlowAgent] Manual mode: Dock empty but waiting {MIN_REQUEST_INTERVAL - timeSinceLastRequest:F1}s before next request");
            }
        }
    }
}
