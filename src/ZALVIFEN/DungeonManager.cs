using System;
using System.Collections;
using System.Collections.Generic;
using DungeonGeneration;
using Mirror;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace ZALVIFEN
{
    public class DungeonManager : NetworkBehaviour, IPreAwake
    {
        /// <summary>
        /// Static singleton instance.
        /// </summary>
        private static DungeonManager _instance;

        public static DungeonManager Instance
        {
            get => _instance;
            private set => _instance = value;
        }

        #region References

        [Header("References")] [SerializeField]
        private Transform waitingRoomSpawnContainer;

        [SerializeField] private DungeonGenerator generator;
        [SerializeField] private DungeonMinimap minimap;
        [SerializeField] private DungeonGameplay gameplay;
        [SerializeField] private DungeonTasks tasks;
        [SerializeField] private NavMeshSurface navMeshSurface;
        [SerializeField] private CullingManager cullingManager;

        #endregion

        #region Generation Settings

        [Header("Generation Settings")] [SerializeField]
        private LevelConfig[] levelConfigs;

        [SyncVar(hook = nameof(OnDungeonStateChanged))]
        private DungeonState dungeonState = DungeonState.Waiting;

        [SyncVar(hook = nameof(OnSeedChanged))]
        private int currentSeed;

        [SyncVar(hook = nameof(OnLevelConfigIndexChanged))]
        private int currentLevelConfigIndex = -1;

        [SyncVar(hook = nameof(OnLevelOverrideChanged))]
        private bool levelOverride;

        [SyncVar(hook = nameof(OnLevelOverrideValueChanged))]
        private int levelOverrideValue = -1;

        [SyncVar(hook = nameof(OnDungeonTitleChanged))]
        private string currentDungeonTitle;
        private LevelConfig currentLevelConfig;

        #endregion

        #region Debug Settings

        [Header("Debug Settings")]
        [SyncVar(hook = nameof(OnDebugModeChanged))]
        [SerializeField] private bool debugMode = false;
        
        [SyncVar(hook = nameof(OnDebugRoomIndexChanged))]
        private int debugRoomIndex = -1;
        
        [SerializeField] private GameObject[] availableDebugRooms;

        #endregion

        #region Layout Integration
        
        [Header("Layout Integration")]
        [SyncVar(hook = nameof(OnLayoutIndexChanged))]
        [SerializeField] private int selectedLayoutIndex = -1;
        
        [SyncVar(hook = nameof(OnUseLayoutToggled))]
        [SerializeField] private bool useLayout = false;
        
        [SyncVar(hook = nameof(OnUseLayoutAsCompleteToggled))]
        [SerializeField] private bool useLayoutAsComplete = true;
        
        [SerializeField] private LayoutData[] availableLayouts;
        
        [Header("AI Spawning")]
        [SyncVar(hook = nameof(OnAISpawningToggled))]
        public bool aiSpawningEnabled = true;
        
        /// <summary>
        /// Synchronized count of clients that received the generation RPC.
        /// </summary>
        [SyncVar]
        private int clientsWaitingForGeneration = 0;
        
        /// <summary>
        /// Synchronized count of clients that have completed their local generation.
        /// </summary>
        [SyncVar]
        private int clientsCompletedGeneration = 0;
        
        /// <summary>
        /// Synchronized count of clients that acknowledged the seed synchronization.
        /// </summary>
        [SyncVar]
        private int clientsAcknowledgedSeed = 0;

        #endregion

        #region Room Usage History
        /// <summary>
        /// Synced list of room usage counts. Each entry tracks how many times a room have been used for generation.
        /// </summary>
        private readonly SyncList<RoomUsageEntry> roomUsageHistory = new SyncList<RoomUsageEntry>();
        #endregion


        public int defaultSeed = 7444;
        public bool useRandomSeed = true;

        private float _lastGenerateRequestTime = -1f;
        private float _lastPlayRequestTime = -1f;
        private const float RequestCooldown = 1f;
        private int _dungeonId = 0;
        
        /// <summary>
        /// Stored generation config for sending to clients.
        /// This ensures consistent generation parameters across all clients.
        /// </summary>
        private DungeonGenerationConfig? lastSentGenerationConfig = null;
        
        /// <summary>
        /// Blueprint used to merge room history only after all clients have acknowledged success.
        /// Structural integrity is verified on the client via hash before the success ACK.
        /// </summary>
        private DungeonGeneration.DungeonBlueprint lastSentBlueprint = null;
        
        /// <summary>
        /// UI component for dungeon generation, linked to the UI Manager.
        /// </summary>
        private UIDungeon uiDungeon => UIManager.Instance.uiGame.uiDungeon;
        
        /// <summary>
        /// Cached spawn points located in the dungeon waiting room.
        /// </summary>
        private NetworkStartPosition[] waitingRoomSpawnPoints;

        /// <summary>
        /// Stores the generation data received from the server.
        /// </summary>
        private DungeonGenerationConfig receivedConfig;
        private bool clientSideDungeonGenerationInProgress = false;
        
        // Public properties
        public string CurrentDungeonTitle => currentDungeonTitle;
        public DungeonState CurrentDungeonState => dungeonState;
        public DungeonGenerator Generator => generator;
        public DungeonMinimap Minimap => minimap;
        public LevelConfig CurrentLevelConfig => currentLevelConfig;
        public LevelConfig[] LevelConfigs => levelConfigs;
        
        /// <summary>
        /// True while nothing is awaited (waiting is 0, as during server-side generation), or once
        /// every expected result is in. With waiting 3, this becomes true when completed reaches 3.
        /// </summary>
        public bool AllClientsGenerationComplete => clientsWaitingForGeneration == 0 || clientsCompletedGeneration >= clientsWaitingForGeneration;
        
        public void PreAwake()
        {
            // A duplicate destroys its own GameObject and returns before it touches spawn points
            // or the NavMesh.
            if (Instance == null)
            {
                Instance = this;
            }
            else if (Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            
            waitingRoomSpawnPoints = waitingRoomSpawnContainer.GetComponentsInChildren<NetworkStartPosition>(true);

            // Swaps the shared NavMeshData asset for a runtime copy so later builds write into the
            // copy. The old data is removed before the swap and the new data registered after it.
            this.navMeshSurface.RemoveData();
            this.navMeshSurface.navMeshData = Instantiate(navMeshSurface.navMeshData);
            this.navMeshSurface.AddData();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
        
        public override void OnStartServer()
        {
            // Assigning the same value does not fire the SyncVar hook, so the hook is called by
            // hand to put the UI into the Waiting state.
            dungeonState = DungeonState.Waiting;
            OnDungeonStateChanged(DungeonState.Waiting, dungeonState);
            // Random.Range with int bounds excludes the maximum, so the seed lies in 0 to
            // int.MaxValue - 1 and is never negative. A negative seed would mean "pick a random
            // one" in GenerateDungeonRoutine.
            SetSeed(useRandomSeed ? Random.Range(0, int.MaxValue) : defaultSeed);
            
            InitializeLayoutSystem();

            uiDungeon.PopulateDebugRoomDropdown(availableDebugRooms);
            uiDungeon.UpdateDebugModeToggle(debugMode);
            uiDungeon.SetSelectedDebugRoom(debugRoomIndex);

            // Force immediate config update for server
            UpdateLevelConfig();
            
            GameManager.OnPlayerSpawned += OnPlayerSpawned;
            
            generator.OnComplete += OnDungeonGeneratedServer;
            UIDungeon.OnGenerateRequested += HandleGenerateWithSeedRequested;
            UIDungeon.OnPlayRequested += HandlePlayRequested;
            UIDungeon.OnDebugModeToggled += HandleDebugModeToggled;
            UIDungeon.OnLevelOverrideChanged += HandleLevelOverrideChanged;
            
            UIDungeon.OnDebugRoomSelected += HandleDebugRoomSelected;
            UIDungeon.OnLayoutSelected += HandleLayoutSelected;
            UIDungeon.OnUseLayoutToggled += HandleUseLayoutToggled;
            UIDungeon.OnUseLayoutAsCompleteToggled += HandleUseLayoutAsCompleteToggled;
            UIDungeon.OnAISpawningToggled += HandleAISpawningToggled;
        }

        public override void OnStopServer()
        {
            GameManager.OnPlayerSpawned -= OnPlayerSpawned;
            generator.OnComplete -= OnDungeonGeneratedServer;
            UIDungeon.OnGenerateRequested -= HandleGenerateWithSeedRequested;
            UIDungeon.OnPlayRequested -= HandlePlayRequested;
            UIDungeon.OnDebugModeToggled -= HandleDebugModeToggled;
            UIDungeon.OnLevelOverrideChanged -= HandleLevelOverrideChanged;
            
            UIDungeon.OnDebugRoomSelected -= HandleDebugRoomSelected;
            UIDungeon.OnLayoutSelected -= HandleLayoutSelected;
            UIDungeon.OnUseLayoutToggled -= HandleUseLayoutToggled;
            UIDungeon.OnUseLayoutAsCompleteToggled -= HandleUseLayoutAsCompleteToggled;
            UIDungeon.OnAISpawningToggled -= HandleAISpawningToggled;
        }
        
        public override void OnStartClient()
        {
            base.OnStartClient();
            // Remote clients push the current synced values through their hooks once at start.
            // Calling OnSeedChanged here also sends a seed acknowledgment to the server.
            if (!isServer)
            {
                OnSeedChanged(0, currentSeed);
                OnLevelOverrideChanged(false, levelOverride);
                OnLevelOverrideValueChanged(-1, levelOverrideValue);
                OnLevelConfigIndexChanged(-1, currentLevelConfigIndex);
                OnDungeonStateChanged(DungeonState.Waiting, dungeonState);

                // Each dropdown is filled before its selection hook runs so the selected index has
                // an entry to point at.
                uiDungeon.PopulateDebugRoomDropdown(availableDebugRooms);
                OnDebugModeChanged(false, debugMode);
                OnDebugRoomIndexChanged(0, debugRoomIndex);
                
                uiDungeon.PopulateLayoutDropdown(availableLayouts);
                OnLayoutIndexChanged(-1, selectedLayoutIndex);
                OnUseLayoutToggled(false, useLayout);
                OnUseLayoutAsCompleteToggled(false, useLayoutAsComplete);
                
                OnAISpawningToggled(false, aiSpawningEnabled);
                
                // Apply layout to client generator immediately if it's nonzero
                if (useLayout && selectedLayoutIndex >= 0 && selectedLayoutIndex < availableLayouts.Length)
                {
                    generator.SetLayoutData(availableLayouts[selectedLayoutIndex], useLayoutAsComplete);
                }
                else
                {
                    generator.SetLayoutData(null);
                }

                // Subscribing before the request ensures the completion of a generation started by
                // the reply is handled.
                generator.OnComplete += OnDungeonGeneratedClient;
                // The server answers only when it holds a successfully sent config and is not
                // generating. Clients that join before any dungeon exists get nothing back.
                CmdRequestDungeonConfig();
            }
        }

        public override void OnStopClient()
        {
            generator.OnComplete -= OnDungeonGeneratedClient;
        }

        private void Update()
        {
            // Runs every 120th frame during a round, about every two seconds at 60 fps. If no
            // NavMesh lies within 10 units of the first spawn point, the NavMesh is rebuilt.
            if (GameManager.Instance.RoundActive && Time.frameCount % 120 == 0 &&
                gameplay.validSpawnPoints.Length > 0 &&
                !NavMesh.SamplePosition(gameplay.validSpawnPoints[0].transform.position, out _, 10f, NavMesh.AllAreas))
            {
                Debug.LogWarning("[DungeonManager] NavMesh check failed - attempting to rebuild...");
                GenerateNavMesh();
            }
        }

        #region Server

        [Server]
        private void SetSeed(int seed)
        {
            currentSeed = seed;
        }
        
        [Server]
        private void StartGeneration(int seedToTry)
        {
            if (dungeonState == DungeonState.Generating)
            {
                Debug.LogWarning("[DungeonManager] Generation already in progress.");
                return;
            }
            
            // Merge room usage from the previous attempt BEFORE clearing client flags.
            // A client only acknowledges when its local structural hash matches the
            // server blueprint, so merging here preserves the make-some-progress
            // behavior after the hash succeeds without letting clients prime mismatched
            // room choices through Running.
            if (lastSentBlueprint != null)
            {
                MergeBlueprintIntoRoomUsageHistory(lastSentBlueprint);
                lastSentBlueprint = null;
            }
            
            // Clear stored config for new attempt
            lastSentGenerationConfig = null;
            
            dungeonState = DungeonState.Generating;
            
            // Reset client acknowledgment tracking for server-side generation
            clientsAcknowledgedSeed = 0; // Not applicable for server-side generation
            clientsCompletedGeneration = 0;
            clientsWaitingForGeneration = 0; // No clients waiting for server-side generation
            
            // Update level config before generation to ensure consistent dungeon level
            UpdateLevelConfig();
            
            // Set dungeon level on generator for level-specific room visibility
            if (generator != null && currentLevelConfig != null && currentLevelConfig.dungeonSet != null)
            {
                generator.generatorSettings = currentLevelConfig.dungeonSet;
                generator.dungeonLevel = currentLevelConfigIndex >= 0 ? currentLevelConfigIndex : -1;
            }
            else if (generator != null)
            {
                generator.dungeonLevel = -1; // No specific level config = show all rooms
            }
            
            Debug.Log($"[DungeonManager] Server starting generation process with initial seed: {seedToTry}, dungeon level: {generator.dungeonLevel}");
            
            // Set layout data on generator if layout is enabled
            if (useLayout && selectedLayoutIndex >= 0 && selectedLayoutIndex < availableLayouts.Length)
            {
                generator.SetLayoutData(availableLayouts[selectedLayoutIndex], useLayoutAsComplete);
            }
            else
            {
                generator.SetLayoutData(null);
            }

            generator.debugMode = debugMode;
            if (debugMode && debugRoomIndex >= 0 && debugRoomIndex < availableDebugRooms.Length)
            {
                generator.debugRoomPrefab = availableDebugRooms[debugRoomIndex];
            }
            else
            {
                generator.debugRoomPrefab = null;
            }
            
            // Create config with synced room usage history
            // This ensures all clients receive the same room history when generating
            var config = CreateGenerationConfig(seedToTry);
            // Copies the synced list into a new array so the config does not share storage with
            // roomUsageHistory.
            config.roomUsageHistoryArray = new List<RoomUsageEntry>(roomUsageHistory).ToArray();
            
            generator.StartGenerator(config);
        }

        
        private void OnLevelConfigIndexChanged(int oldIndex, int newIndex)
        {
            // Clamps to -1 .. Length - 1. With 5 configs, 7 becomes 4 and -3 becomes -1, and -1
            // leaves no level config.
            currentLevelConfigIndex = Mathf.Clamp(newIndex, -1, levelConfigs.Length - 1);
            
            // Update the current level config to match the synchronized index
            if (currentLevelConfigIndex >= 0 && currentLevelConfigIndex < levelConfigs.Length)
            {
                currentLevelConfig = levelConfigs[currentLevelConfigIndex];
            }
            else
            {
                currentLevelConfig = null;
            }
            
            // Update generator dungeon level for room visibility filtering
            if (generator != null)
            {
                generator.dungeonLevel = currentLevelConfigIndex >= 0 ? currentLevelConfigIndex : -1;
                
                // Also update the dungeon set if available
                if (currentLevelConfig != null && currentLevelConfig.dungeonSet != null)
                {
                    generator.generatorSettings = currentLevelConfig.dungeonSet;
                }
            }
        
        }

        private void OnSeedChanged(int oldSeed, int newSeed)
        {
            uiDungeon.UpdateSeedDisplay(newSeed);
            // Client needs to know if it's out of sync during play attempt
            if (!isServer) CmdAcknowledgeSeedChange();
        }

        private void OnDungeonTitleChanged(string oldTitle, string newTitle)
        {
            currentDungeonTitle = newTitle;
            if (uiDungeon != null)
            {
                uiDungeon.UpdateDungeonNameDisplay(newTitle);
            }
        }

        private void OnDebugModeChanged(bool oldMode, bool newMode) 
        { 
            debugMode = newMode;
            if (uiDungeon != null)
            {
                uiDungeon.UpdateDebugModeToggle(newMode);
            }
        }
        
        private void OnDebugRoomIndexChanged(int oldIndex, int newIndex) 
        { 
            debugRoomIndex = newIndex;
            if (uiDungeon != null)
            {
                uiDungeon.SetSelectedDebugRoom(newIndex);
            }
        }
        
        private void OnDungeonStateChanged(DungeonState oldState, DungeonState newState)
        {
            uiDungeon.UpdatePlayButtonState(newState == DungeonState.Ready);

            if (newState == DungeonState.Generating)
            {
                uiDungeon.UpdateGenerationStatus("Server is generating dungeon...");
            }
            else if (newState == DungeonState.Ready)
            {
                uiDungeon.UpdateGenerationStatus("Dungeon Ready!");
            }
            else if (newState == DungeonState.Playing)
            {
                uiDungeon.UpdateGenerationStatus("Game in Progress");
            }
            else if (newState == DungeonState.Ending)
            {
                uiDungeon.UpdateGenerationStatus("Game ending...");
            }
        }

        /// <summary>
        /// Handles generation request from the UI
        /// </summary>
        /// <param name="seed">The seed for generation.</param>
        [Server]
        public void HandleGenerateWithSeedRequested(int seed = -1)
        {
            // One-second cooldown on a strict comparison. After a request at 10.0, a request at
            // 10.5 is ignored and one at 11.0 is accepted.
            if (Time.time < _lastGenerateRequestTime + RequestCooldown)
            {
                Debug.LogWarning("[DungeonManager] Generate request ignored due to cooldown.");
                return;
            }

            _lastGenerateRequestTime = Time.time;
            _dungeonId = Guid.NewGuid().GetHashCode();
            StartCoroutine(GenerateDungeonRoutine(seed));
        }

        [Server]
        private IEnumerator GenerateDungeonRoutine(int seed)
        {
            // A running or ending round is finished before a new dungeon is generated.
            if (dungeonState == DungeonState.Playing || dungeonState == DungeonState.Ending)
            {
                GameManager.Instance.SvRoundFinish();
            }

            // Each yield lets one frame pass between finishing the round and starting generation.
            yield return null;

            // Negative seeds, including the default -1, ask for a random seed.
            if (seed < 0)
            {
                seed = Random.Range(0, int.MaxValue);
            }

            yield return null;

            StartGeneration(seed);
        }
        
        /// <summary>
        /// Merge the current attempt's placed rooms into the synced room usage history.
        /// Excludes structural prefabs (entrance, exit, purple hub).
        /// Uses deterministic hashing to ensure consistency across clients.
        /// </summary>
        [Server]
        private void MergeBlueprintIntoRoomUsageHistory(DungeonGeneration.DungeonBlueprint blueprint)
        {
            // A null blueprint or room map merges nothing.
            if (blueprint?.roomsById == null) return;
            
            foreach (var placedRoom in blueprint.roomsById.Values)
            {
                // A room with no template passes this check but is then skipped by the prefab
                // check.
                if (placedRoom.RoomTemplate?.IsStructural ?? false) continue;
                
                GameObject prefab = placedRoom.RoomTemplate?.OriginalPrefab;
                if (prefab == null) continue;
                
                string prefabName = prefab.name;
                if (string.IsNullOrEmpty(prefabName)) continue;
                
                // Use deterministic string hash instead of RuntimeHelpers.GetHashCode
                int prefabHash = DeterministicHash.GetStringHash(prefabName);
                
                // Find existing entry in synced list
                int existingIndex = -1;
                // Linear search keyed by the name hash. Prefabs with the same name share one
                // entry.
                for (int i = 0; i < roomUsageHistory.Count; i++)
                {
                    if (roomUsageHistory[i].prefabHash == prefabHash)
                    {
                        existingIndex = i;
                        break;
                    }
                }
                
                if (existingIndex >= 0)
                {
                    // Update existing entry
                    var entry = roomUsageHistory[existingIndex];
                    entry.count = entry.count + 1;
                    // Writing the entry back through the indexer is what makes the SyncList record
                    // and send the change.
                    roomUsageHistory[existingIndex] = entry;
                }
                else
                {
                    // Add new entry
                    roomUsageHistory.Add(new RoomUsageEntry
                    {
                        prefabHash = prefabHash,
                        count = 1
                    });
                }
            }
        }
        
        /// <summary>
        /// Clear the serialized history without merging. Useful when clearing dungeon state.
        /// </summary>
        [Server]
        public void ClearRoomUsageHistory()
        {
            // The pending blueprint is dropped too, so the next StartGeneration does not merge old
            // rooms into the emptied history.
            roomUsageHistory.Clear();
            lastSentGenerationConfig = null;
            lastSentBlueprint = null;
        }

        private DungeonGenerationConfig CreateGenerationConfig(int seed)
        {
            return DungeonGenerationConfig.Create(
                seed, currentLevelConfigIndex, currentDungeonTitle, debugMode, debugRoomIndex,
                selectedLayoutIndex, useLayout, useLayoutAsComplete, aiSpawningEnabled);
        }
        
        /// <summary>
        /// Applies sync var values from a generation config.
        /// </summary>
        private void ApplyGenerationConfig(DungeonGenerationConfig config)
        {
            currentSeed = config.seed;
            
            // The same clamp as the hook, so an out-of-range level from the server falls back to
            // the nearest valid index.
            int clampedLevel = Mathf.Clamp(config.levelConfigIndex, -1, levelConfigs.Length - 1);
            if (currentLevelConfigIndex != clampedLevel)
            {
                currentLevelConfigIndex = clampedLevel;
            }
            // Called even when the index is unchanged, so generator level and settings are always
            // refreshed from the config.
            OnLevelConfigIndexChanged(currentLevelConfigIndex, currentLevelConfigIndex);
            
            currentDungeonTitle = config.dungeonTitle;
            OnDungeonTitleChanged(string.Empty, currentDungeonTitle);

            generator.debugMode = config.debugMode;
            if (config.debugMode && config.debugRoomIndex >= 0 && config.debugRoomIndex < availableDebugRooms.Length)
            {
                generator.debugRoomPrefab = availableDebugRooms[config.debugRoomIndex];
            }
            else
            {
                generator.debugRoomPrefab = null;
            }
            
            selectedLayoutIndex = config.layoutIndex;
            useLayout = config.useLayout;
            useLayoutAsComplete = config.useLayoutAsComplete;
            aiSpawningEnabled = config.aiSpawningEnabled;
            // The hook is invoked directly so the UI toggle matches the applied config.
            OnAISpawningToggled(false, aiSpawningEnabled);
            
            if (config.useLayout && config.layoutIndex >= 0 && config.layoutIndex < availableLayouts.Length)
            {
                generator.SetLayoutData(availableLayouts[config.layoutIndex], config.useLayoutAsComplete);
            }
            else
            {
                generator.SetLayoutData(null);
            }
        }

        /// <summary>
        /// Server tells all clients to start their generation process using the provided config.
        /// Clients will receive SyncVar updates and apply them via hooks.
        /// </summary>
        [ClientRpc]
        private void RpcTriggerClientGeneration(DungeonGenerationConfig config)
        {
            // The host already generated in the server path and must not run a second local
            // generation.
            if (isServer) return; // Server already has state set
            
            // Trigger client-side generation. SyncVars will arrive and apply asynchronously,
            // but we pass config directly to TriggerClientGeneration for immediate use.
            TriggerClientGeneration(config);
        }
        
        /// <summary>
        /// Clients request the latest generation config when they connect late.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRequestDungeonConfig(NetworkConnectionToClient conn = null)
        {
            if (conn == null) return;
            if (!lastSentGenerationConfig.HasValue) return;
            
            // Don't send stale config if we're currently generating a new one
            if (dungeonState == DungeonState.Generating) return;
            
            TargetRpcTriggerClientGeneration(conn, lastSentGenerationConfig.Value);
        }

        /// <summary>
        /// Send generation config to a specific client (for late connections).
        /// </summary>
        [TargetRpc]
        private void TargetRpcTriggerClientGeneration(NetworkConnection target, DungeonGenerationConfig config)
        {
            // A client joining during an active round gets the round-starting UI before its local
            // dungeon is built.
            if (GameManager.Instance.RoundActive)
            {
                UIManager.Instance.uiGame.OnRoundStarting(true);
            }
            TriggerClientGeneration(config);
        }

        /// <summary>
        /// Triggers local dungeon generation on the client.
        ///
        /// The generation config passed to this method contains all the necessary seeds and 
        /// adding more randomization could cause per-client divergence
        /// e.g. to let them generate independently with consistent results based on the server's seed.
        /// </summary>
        [Client]
        private void TriggerClientGeneration(DungeonGenerationConfig config)
        {
            // A trigger that arrives while a local generation is running is dropped, not queued.
            // The flag is cleared on every exit path of OnDungeonGeneratedClientRoutine.
            if (clientSideDungeonGenerationInProgress) {
                 return;
            }
            clientSideDungeonGenerationInProgress = true;
            Debug.Log($"[DungeonManager] Client received generation trigger with seed: {config.seed}, level: {config.levelConfigIndex}, currentSyncVarSeed: {currentSeed}, currentSyncVarLevel: {currentLevelConfigIndex}");

            // Store received config so we can validate against it, if generation fails or succeeds.
            receivedConfig = config;

            // Verify server sent seed matches the seed received by client through SyncVar.
            if (currentSeed != config.seed)
            {
                Debug.LogWarning($"[DungeonManager] Client seed mismatch! SyncVar: {currentSeed}, RPC: {config.seed}. Using RPC seed but this may indicate sync issues.");
            }
            
            // Verify server sent level config matches the level config received by client through SyncVar.
            if (currentLevelConfigIndex != config.levelConfigIndex)
            {
                Debug.LogWarning($"[DungeonManager] Client level mismatch! SyncVar: {currentLevelConfigIndex}, RPC: {config.levelConfigIndex}. Using RPC level but this may indicate sync issues.");
            }

            ApplyGenerationConfig(config);
            
            Debug.Log($"[DungeonManager] Client applying config - generator.dungeonLevel set to: {generator.dungeonLevel}");

            uiDungeon.UpdateGenerationStatus("Generating local dungeon copy...");

            // Force single attempt on client to ensure deterministic generation
            config.singleAttempt = true;
            generator.StartGenerator(config);
        }

        /// <summary>
        /// Sent by a client to acknowledge they have received and synchronized for a new seed.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdAcknowledgeSeedChange() 
        {
            // Every command adds one, so a client that acknowledges twice is counted twice. The
            // sum is compared only against a player count.
            clientsAcknowledgedSeed = clientsAcknowledgedSeed + 1;
            Debug.Log($"[DungeonManager] Client {connectionToClient?.address ?? "unknown"} acknowledged seed change. Total: {clientsAcknowledgedSeed}");
        }

        /// <summary>
        /// Client tells the server the result of its local generation attempt.
        /// </summary>
        [Command(requiresAuthority = false)] // Allow client to send its result
        private void CmdClientGenerationResult(bool success, int roomCount, int doorCount, int graphCount, int actualSeed, string failureReason)
        {
            // Failures are counted too. The server's wait loop depends only on how many results
            // came back, not on whether they succeeded.
            clientsCompletedGeneration = clientsCompletedGeneration + 1;
            
            // A result counts as valid only when it succeeded and its seed equals the server's
            // current synced seed.
            if (success && actualSeed == currentSeed)
            {
                Debug.Log($"[DungeonManager] Client {connectionToClient?.address ?? "unknown"} successfully generated and validated the dungeon.");
            }
            else
            {
                string errorMessage = "";
                if (!success)
                {
                    errorMessage = string.IsNullOrEmpty(failureReason) ? "Generation failed" : $"Generation failed: {failureReason}";
                }
                if (actualSeed != currentSeed)
                {
                    errorMessage += (errorMessage.Length > 0 ? " and " : "") + $"Seed mismatch (expected {currentSeed}, got {actualSeed})";
                }
                
                Debug.LogError($"[DungeonManager] Client {connectionToClient?.address ?? "unknown"} failed generation or validation. Reason: {errorMessage}. RoomCount: {roomCount}, DoorCount: {doorCount}, GraphCount: {graphCount}");
            }
            
            // Check if all clients have completed generation
            if (clientsCompletedGeneration >= clientsWaitingForGeneration)
            {
                Debug.Log($"[DungeonManager] All clients have completed generation. Proceeding with post-generation setup.");
            }
        }

        /// <summary>
        /// Generation failed on the server after max attempts. Tells clients to cease any ongoing generation.
        /// </summary>
        [ClientRpc]
        private void RpcGenerationFailed()
        {
            Debug.LogError("[DungeonManager] Server failed to generate a dungeon after multiple attempts.");

            dungeonState = DungeonState.Waiting;

            uiDungeon.UpdateGenerationStatus("Failed to generate dungeon. Try a different seed?");
            uiDungeon.UpdatePlayButtonState(false);
        }
        
        /// <summary>
        /// Called on the server after it finished (or failed) its generation
        /// </summary>
        [Server]
        private void OnDungeonGeneratedServer(DungeonGenerator gen, DungeonGenerator.DungeonGenerationResult result)
        {
            // A coroutine, because waiting for clients and building the NavMesh span several
            // frames.
            StartCoroutine(OnDungeonGeneratedServerRoutine(gen, result));
        }

        [Server]
        private IEnumerator OnDungeonGeneratedServerRoutine(DungeonGenerator gen, DungeonGenerator.DungeonGenerationResult result)
        {
            if (!result.IsSuccess)
            {
                HandleGenerationFailure(result.FailureReason, result.FinalSeed, result.Attempts);
                yield break;
            }

            // SetupPlayerSpawner fills validSpawnPoints. A dungeon with none is handled as a
            // failed generation.
            if (!AreSpawnPointsAvailable(gen))
            {
                HandleGenerationFailure("No valid spawn points found.", result.FinalSeed, result.Attempts);
                yield break;
            }

            // Check if we need to update the seed and wait for client synchronization
            bool seedChanged = currentSeed != result.FinalSeed;
            // The history is captured before any merge. Clients therefore generate from the same
            // history the server used for this attempt.
            RoomUsageEntry[] roomUsageSnapshot = new List<RoomUsageEntry>(roomUsageHistory).ToArray();
            // A hash of 0 stands for "no blueprint". Clients skip the structural check when they
            // receive 0.
            int blueprintHash = result.Blueprint != null ? result.Blueprint.GetStructuralHash() : 0;
            
            if (seedChanged)
            {
                SetSeed(result.FinalSeed);
                yield return StartCoroutine(WaitForSeedSyncAndTriggerClientGeneration(
                    result.FinalSeed, blueprintHash, roomUsageSnapshot, result.Blueprint));
            }
            else
            {
                // Seed didn't change (local generation succeeded on first try), trigger clients immediately
                Debug.Log($"[DungeonManager] Seed unchanged ({result.FinalSeed}), skipping seed acknowledgment wait and triggering client generation directly");
                yield return StartCoroutine(TriggerAndWaitForClientGeneration(
                    result.FinalSeed, blueprintHash, roomUsageSnapshot, result.Blueprint));
            }
            
            // Ready is set only after client generation has been waited for and the NavMesh is
            // built. SvStartRound refuses to start in any other state.
            yield return StartCoroutine(ServerPostGenerationSetup(gen));

            uiDungeon.UpdateGenerationStatus("Dungeon Ready!");
            uiDungeon.UpdatePlayButtonState(true);
            dungeonState = DungeonState.Ready;
        }

        private bool AreSpawnPointsAvailable(DungeonGenerator gen)
        {
            if (gameplay == null)
            {
                Debug.LogError("[DungeonManager] DungeonGameplay reference is null!");
                return false;
            }
            
            // Must run before validSpawnPoints is read, because it is what fills the array.
            gameplay.SetupPlayerSpawner();
            if (gameplay.validSpawnPoints == null || gameplay.validSpawnPoints.Length == 0)
            {
                Debug.LogError("[DungeonManager] Dungeon generation completed but no valid spawn points were found!");
                return false;
            }
            
            Debug.Log($"[DungeonManager] Spawn points setup complete: {gameplay.validSpawnPoints.Length} spawn points available");
            return true;
        }

        /// <summary>
        /// Waits for the seed change to be synchronized with all clients before triggering generation.
        /// </summary>
        private IEnumerator WaitForSeedSyncAndTriggerClientGeneration(int finalSeed, int blueprintStructuralHash, RoomUsageEntry[] roomUsageSnapshot, DungeonGeneration.DungeonBlueprint blueprintToMerge)
        {
            // Reset client acknowledgment tracking before waiting for seed sync
            clientsAcknowledgedSeed = 0;
            int totalPlayers = NetworkManager.singleton.numPlayers;
            
            // Wait for all clients to acknowledge the seed change, but only if there are other clients
            if (totalPlayers > 1)
            {
                Debug.Log($"[DungeonManager] Waiting for {totalPlayers - 1} clients to acknowledge seed change...");
                
                float timeout = 30f; // 30 second timeout for seed synchronization
                float startTime = Time.time;
                
                // Only remote clients acknowledge, hence totalPlayers - 1. With 4 players the loop
                // waits for 3 acknowledgments or 30 seconds, whichever comes first, and then
                // proceeds anyway.
                while (clientsAcknowledgedSeed < totalPlayers - 1 && (Time.time - startTime) < timeout)
                {
                    yield return null;
                }
                
                if (clientsAcknowledgedSeed >= totalPlayers - 1)
                {
                    Debug.Log("[DungeonManager] All clients acknowledged seed change. Proceeding with generation.");
                }
                else
                {
                    Debug.LogWarning($"[DungeonManager] Seed acknowledgment timeout. Only {clientsAcknowledgedSeed}/{totalPlayers - 1} clients acknowledged. Proceeding anyway.");
                }
            }

            // Trigger client-side generation
            yield return StartCoroutine(TriggerAndWaitForClientGeneration(finalSeed, blueprintStructuralHash, roomUsageSnapshot, blueprintToMerge));
        }
        
        /// <summary>
        /// Triggers client generation and waits for all clients to complete.
        /// </summary>
        private IEnumerator TriggerAndWaitForClientGeneration(int finalSeed, int blueprintStructuralHash, RoomUsageEntry[] roomUsageSnapshot, DungeonGeneration.DungeonBlueprint blueprintToMerge)
        {
            // Assign the server's dungeon title and include it in the config
            // so every client generates identically.
            currentDungeonTitle = NameGenerator.GenerateName(generator.Rand);
            
            // Set the client config with the canonical blueprint hash so clients can verify
            // structural integrity before acknowledging success.
            var config = CreateGenerationConfig(finalSeed);
            config.roomUsageHistoryArray = roomUsageSnapshot;
            config.blueprintStructuralHash = blueprintStructuralHash;
            
            Debug.Log($"[DungeonManager] Server triggering client generation with final seed: {finalSeed}, dungeon level: {config.levelConfigIndex}, history entries (pre-merge): {config.roomUsageHistoryArray.Length}");
            
            // Store config for late-connecting clients to request
            lastSentGenerationConfig = config;
            // Store blueprint so room usage is merged only after all clients succeed
            lastSentBlueprint = blueprintToMerge;
            
            RpcTriggerClientGeneration(config);

            // Reset client completion tracking and set the count of clients that should report generation results
            int totalClients = NetworkManager.singleton.numPlayers;
            clientsWaitingForGeneration = totalClients;
            // Counters are set after the RPC goes out. Client replies can only arrive in later
            // frames, so no result is lost to this reset.
            clientsCompletedGeneration = 1; // Server is already counted as completed
            
            // Wait for all clients to complete generation (with timeout)
            if (clientsWaitingForGeneration > 1)
            {
                float timeout = 60f; // 60 second timeout for client generation
                float startTime = Time.time;
                // Waits at most 60 seconds, then continues either way. A client that never reports
                // does not block the server from reaching Ready.
                while (clientsCompletedGeneration < clientsWaitingForGeneration && (Time.time - startTime) < timeout)
                {
                    yield return null;
                }
                
                if (clientsCompletedGeneration >= clientsWaitingForGeneration)
                {
                    Debug.Log($"[DungeonManager] All {clientsCompletedGeneration} clients completed generation successfully.");
                }
                else
                {
                    Debug.LogError($"[DungeonManager] Client generation timeout after {timeout}s. " +
                                 $"Only {clientsCompletedGeneration}/{clientsWaitingForGeneration} clients completed.");
                }
            }
            
            
        }
        private IEnumerator ServerPostGenerationSetup(DungeonGenerator gen)
        {
             Debug.Log("[DungeonManager] Starting server post-generation setup...");
             
             // Initialize gameplay rooms
            foreach (var node in gen.DungeonGraph)
            {
                // Rooms are initialized in graph order with gen.Rand.
                // PerformClientPostGenerationSetup repeats the same loop in the same order, and
                // that match is what keeps per-room results identical on every machine.
                GameplayRoom gameplayRoom = node?.data?.GetComponent<GameplayRoom>();
                if (gameplayRoom != null)
                {
                    gameplayRoom.Init(node.depth, gen.Rand);
                }
            }
            
            // Initialize minimap
            if (minimap != null)
            {
                minimap.Initialize(gen);
                minimap.GenerateMinimapMeshes();
                minimap.CreatePlayerMarker();
            }
            
            // Disable all doors during NavMesh generation
            DisableAllDoors();
            
            // Wait a frame to ensure proper physics sync
            yield return new WaitForEndOfFrame();
            
            // Generate NavMesh
            GenerateNavMesh();
            
            // Wait another frame to ensure NavMesh is ready
            yield return new WaitForEndOfFrame();
            
            // Re-enable doors after NavMesh generation
            EnableAllDoors();
        }

        #endregion
        #region Client

        /// <summary>
        /// Called on a client after it finished (or failed) its generation.
        /// </summary>
        private void OnDungeonGeneratedClient(DungeonGenerator gen, DungeonGenerator.DungeonGenerationResult result)
        {
            // On the host, the server path handles completion.
            if (isServer) return;

            StartCoroutine(OnDungeonGeneratedClientRoutine(gen, result));
            
            if (GameManager.Instance.RoundActive)
                UIManager.Instance.uiGame.OnRoundStart();
        }

        private IEnumerator OnDungeonGeneratedClientRoutine(DungeonGenerator gen, DungeonGenerator.DungeonGenerationResult result)
        {
            if (result.IsSuccess)
            {
                Debug.Log($"[DungeonManager] Client finished generating local dungeon copy in {result.GenerationTime * 1000f:F2}ms after {result.Attempts} attempts.");
                
                // Validate that generation succeeded with expected seed
                if (result.FinalSeed != receivedConfig.seed)
                {
                    Debug.LogError($"[DungeonManager] Client validation failed! Expected: {receivedConfig.seed}, Actual: {result.FinalSeed}");
                    uiDungeon.UpdateGenerationStatus("Generation validation failed!");
                    CmdClientGenerationResult(false, 0, 0, 0, result.FinalSeed, $"Seed validation failed: expected {receivedConfig.seed}, got {result.FinalSeed}");
                    clientSideDungeonGenerationInProgress = false;
                    yield return null;
                    yield break;
                }
                
                // Structural layout validation — compares the client's generated blueprint
                // against the one sent by the server.
                if (receivedConfig.blueprintStructuralHash != 0 && result.Blueprint != null)
                {
                    int clientHash = result.Blueprint.GetStructuralHash();
                    if (clientHash != receivedConfig.blueprintStructuralHash)
                    {
                        Debug.LogError($"[DungeonManager] Client blueprint structure mismatch! Expected hash: {receivedConfig.blueprintStructuralHash}, got: {clientHash}");
                        uiDungeon.UpdateGenerationStatus("Layout mismatch with server.");
                        CmdClientGenerationResult(false, 0, 0, 0, result.FinalSeed,
                            $"Blueprint structure mismatch (hash expected {receivedConfig.blueprintStructuralHash}, got {clientHash})");
                        clientSideDungeonGenerationInProgress = false;
                        yield return null;
                        yield break;
                    }
                }

                Debug.Log($"[DungeonManager] Client generation validated successfully with seed: {receivedConfig.seed}");

                // Advance the generator random the same way the server does when it creates the title,
                // so room initialization stays identical; the server title is kept.
                NameGenerator.GenerateName(gen.Rand);
             
                yield return StartCoroutine(PerformClientPostGenerationSetup(gen));
                
                // Reports counts of rooms, doors and graph nodes only after post-generation setup
                // has finished.
                CmdClientGenerationResult(true, gen.AllRooms.Count, gen.AllDoorsData.Count, gen.DungeonGraph.Count, result.FinalSeed, "");
            }
            else
            {
                Debug.LogError($"[DungeonManager] Client FAILED to generate local dungeon after {result.Attempts} attempts. Last seed tried: {result.FinalSeed}. Reason: {result.FailureReason}");
                uiDungeon.UpdateGenerationStatus("Error generating local dungeon.");
                
                CmdClientGenerationResult(false, 0, 0, 0, result.FinalSeed, result.FailureReason ?? "Unknown failure reason");
            }
            // Cleared here on the success and failure paths. The early exits above clear it
            // themselves.
            clientSideDungeonGenerationInProgress = false;
            yield return null;
        }
        
        /// <summary>
        /// Handles client-side post-generation setup.
        /// </summary>
        private IEnumerator PerformClientPostGenerationSetup(DungeonGenerator gen)
        {
            Debug.Log("[DungeonManager] Starting client post-generation setup...");
            
            // Initialize gameplay rooms
            foreach (var node in gen.DungeonGraph)
            {
                GameplayRoom gameplayRoom = node?.data?.GetComponent<GameplayRoom>();
                if (gameplayRoom != null)
                {
                    gameplayRoom.Init(node.depth, gen.Rand);
                }
            }
            
            // Initialize minimap
            if (minimap != null)
            {
                minimap.Initialize(gen);
                minimap.GenerateMinimapMeshes();
                minimap.CreatePlayerMarker();
            }

            // Wait a frame to ensure a proper physics sync
            yield return new WaitForEndOfFrame();

            // Generate NavMesh
            GenerateNavMesh();


            // Wait another frame to ensure NavMesh is ready
            yield return new WaitForEndOfFrame();

            // Update UI based on current dungeon state instead of always setting to "Ready"
            if (dungeonState == DungeonState.Ready)
            {
                uiDungeon.UpdateGenerationStatus("Dungeon Ready!");
            }
            else if (dungeonState == DungeonState.Playing)
            {
                uiDungeon.UpdateGenerationStatus("Game in Progress");
            }
            else
            {
                // During generation or other states, show a different message
                uiDungeon.UpdateGenerationStatus("Local dungeon built, syncing with server...");
            }
        }

        #endregion
        #region NavMesh

        private void DisableAllDoors()
        {
            foreach (var room in generator.AllDoorsData)
            {
                if (room.spawnedDoor != null)
                {
                    // Disable all colliders and renderers on the door
                    var colliders = room.spawnedDoor.GetComponentsInChildren<Collider>();
                    foreach (var col in colliders)
                    {
                        col.enabled = false;
                    }
                    
                    var renderers = room.spawnedDoor.GetComponentsInChildren<Renderer>();
                    foreach (var renderer in renderers)
                    {
                        renderer.enabled = false;
                    }
                }
            }
            
        }
        
        private void EnableAllDoors()
        {
            foreach (var room in generator.AllDoorsData)
            {
                if (room.spawnedDoor != null)
                {
                    // Re-enable all colliders and renderers on the door
                    var colliders = room.spawnedDoor.GetComponentsInChildren<Collider>();
                    foreach (var col in colliders)
                    {
                        col.enabled = true;
                    }
                    
                    var renderers = room.spawnedDoor.GetComponentsInChildren<Renderer>();
                    foreach (var renderer in renderers)
                    {
                        renderer.enabled = true;
                    }
                }
            }
        }

        // Static event for NavMesh rebuild completion
        public static event Action OnNavMeshRebuilt;
        
        private void GenerateNavMesh()
        {
            if (navMeshSurface == null)
            {
                Debug.LogError("[DungeonManager] NavMeshSurface reference is not set!");
                return;
            }

            try
            {
                Debug.Log("[DungeonManager] Starting NavMesh build...");

                // Ensure NavMeshData instance exists
                if (navMeshSurface.navMeshData == null)
                {
                    Debug.LogWarning("[DungeonManager] NavMeshData is null, recreating...");
                    navMeshSurface.RemoveData();
                    navMeshSurface.navMeshData = new NavMeshData(navMeshSurface.agentTypeID);
                    navMeshSurface.AddData();
                }

                // Build NavMesh from the new position
                navMeshSurface.BuildNavMesh();
                // Listeners are notified only after a successful build. An exception is logged and
                // swallowed, so calling coroutines continue.
                OnNavMeshRebuilt?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogError($"[DungeonManager] NavMesh build failed with error: {e.Message}");
            }
        }

        #endregion
        #region Level Configs

        [Server]
        public void UpdateLevelConfig()
        {
            int newLevelIndex;
            // An enabled override with a value of 0 or more wins. Otherwise the level follows
            // rounds played, clamped to the last config; with 3 configs and 5 rounds played, the
            // index is 2.
            if (levelOverride && levelOverrideValue >= 0)
            {
                newLevelIndex = Mathf.Clamp(levelOverrideValue, 0, levelConfigs.Length - 1);
            }
            else if (GameManager.Instance != null)
            {
                newLevelIndex = Mathf.Clamp(GameManager.Instance.TotalRoundsPlayed, 0, levelConfigs.Length - 1);
            }
            else
            {
                newLevelIndex = -1; // No game manager, no specific level
            }
            
            // Trigger synchronization by setting networked value
            if (currentLevelConfigIndex != newLevelIndex)
            {
                currentLevelConfigIndex = newLevelIndex;
            }
            else
            {
                OnLevelConfigIndexChanged(currentLevelConfigIndex, currentLevelConfigIndex);
            }
        }

        #endregion

        #region Dungeon State Control

        [Server]
        private void SvCleanupDungeon()
        {
            Debug.Log("[DungeonManager] Cleaning up dungeon...");

            // Reset all persistent decals back to default state.
            if (DecalManager.Instance != null)
            {
                DecalManager.Instance.ServerResetAllDecals();
            }
            
            // Despawn all objects before cleanup
            gameplay.ServerDespawnObjects();

            CleanupDungeon();
            
            currentDungeonTitle = string.Empty;
            OnDungeonTitleChanged(currentDungeonTitle, string.Empty);
            
            // The title is cleared on the server first. Remote clients then clear their own
            // dungeon through the RPC.
            RpcClientCleanupDungeon();
        }

        #endregion
        #region Cleanup

        [ClientRpc]
        private void RpcClientCleanupDungeon()
        {
            // The host already ran CleanupDungeon in SvCleanupDungeon.
            if (!isServer)
            {
                CleanupDungeon();
            }
        }
        
        private void CleanupDungeon()
        {
            generator.ClearDungeon();
            minimap.ClearMinimap();
            
            // On the server the title is cleared in SvCleanupDungeon.
            if (!isServer)
            {
                currentDungeonTitle = string.Empty;
                OnDungeonTitleChanged(currentDungeonTitle, string.Empty);
            }
        }

        #endregion

        #region Spawn

        private void OnPlayerSpawned(Pawn player)
        {
            if (!isServer) return;

            // Only players spawning while a round is being played are sent into the dungeon. At
            // other times they stay where they spawned.
            if (dungeonState == DungeonState.Playing)
            {
                TeleportPlayerToDungeonStart(player);
            }
        }
        
        [Server]
        public void TeleportAllPlayersToDungeonStart()
        {
            // Spawn points are handed out round-robin, and i advances only for players actually
            // teleported. With 5 players and 3 points the order is 0, 1, 2, 0, 1.
            int i = 0;
            foreach (var player in GameManager.Instance.playersByPlayerId.Values)
            {
                if (player.connectionToClient != null && gameplay.validSpawnPoints.Length > 0)
                {
                    var spawnPoint = gameplay.validSpawnPoints[i % gameplay.validSpawnPoints.Length];
                    player.SvTeleport(spawnPoint.position);
                    // Adds two seconds of invulnerability on arrival.
                    player.Hurtbox.InvulnerableTime += 2f;
                    player.SvSetLastGroundedPosition(spawnPoint.position);
                    i++;
                }
            }
        }

        [Server]
        public void TeleportPlayerToDungeonStart(Pawn player)
        {
            if (player.connectionToClient == null) return;

            if (gameplay.validSpawnPoints.Length == 0) return;
            
            // A random spawn point. Players who join mid-round may share a point with others.
            var spawnPoint = gameplay.validSpawnPoints[Random.Range(0, gameplay.validSpawnPoints.Length)];
            player.SvTeleport(spawnPoint.position);
            player.SvSetLastGroundedPosition(spawnPoint.position);
        }

        [Server]
        public void TeleportPlayerToWaitingRoom(Pawn player)
        {
            NetworkStartPosition spawnPoint = waitingRoomSpawnPoints[Random.Range(0, waitingRoomSpawnPoints.Length)];
            player.SvTeleport(spawnPoint.transform.position);
            player.SvSetLastGroundedPosition(spawnPoint.transform.position);
            player.TargetRpcForceRefreshMicrophone();
        }

        [Server]
        public void TeleportAllPlayersToWaitingRoom()
        {
            Debug.Log("[DungeonManager] Teleporting all players to waiting room...");
            
            // With no waiting-room spawn points, nobody is moved.
            if (waitingRoomSpawnPoints.Length == 0)
            {
                Debug.LogError("[DungeonManager] No waiting room spawn points found!");
                return;
            }
            
            int teleportedCount = 0;
            foreach (var player in GameManager.Instance.playersByPlayerId.Values)
            {
                if (player == null) continue;
                
                TeleportPlayerToWaitingRoom(player);
                teleportedCount++;
            }
        }
        
        /// <summary>
        /// Enables or disables the GameObjects of the spawn points. 
        /// </summary>
        [Server]
        public void SetWaitingRoomSpawnPointsEnabled(bool isEnabled)
        {
            foreach (var spawnPoint in waitingRoomSpawnPoints)
            {
                spawnPoint.gameObject.SetActive(isEnabled);
            }
        }

        #endregion
        #region Game-State

        [Server]
        public void HandlePlayRequested()
        {
            if (Time.time < _lastPlayRequestTime + RequestCooldown)
            {
                Debug.LogWarning("[DungeonManager] Play request ignored due to cooldown.");
                return;
            }

            _lastPlayRequestTime = Time.time;
            SvStartRound();
        }

        [Server]
        public void SvStartRound()
        {
            // Only a dungeon in Ready state, with spawn points, can start a round.
            if (dungeonState != DungeonState.Ready)
            {
                Debug.LogError($"[DungeonManager] Attempted to start round but dungeon is not ready! Current state: {dungeonState}");
                return;
            }

            if (gameplay.validSpawnPoints == null || gameplay.validSpawnPoints.Length == 0)
            {
                Debug.LogError("[DungeonManager] Attempted to start game but no valid spawn points exist!");
                return;
            }
            
            // The level is refreshed before NPCs and objects are spawned for the round.
            UpdateLevelConfig();
            
            GameManager.Instance.ResetAllPlayers();

            // Waiting-room spawn points are deactivated before players are moved into the dungeon.
            SetWaitingRoomSpawnPointsEnabled(false);
            TeleportAllPlayersToDungeonStart();
            
            gameplay.InitializeNPCSpawning();
            gameplay.ServerSpawnObjects();
            
            gameplay.ServerSetInitialPuzzleCount();
            gameplay.InitializePuzzleTracking();
            
            tasks.SpawnCollectableTasks(generator);
            gameplay.SpawnFrogs(generator);

            // The NavMesh is updated after objects, tasks and frogs are spawned. Clients run the
            // same update through the RPC.
            UpdateNavMesh();
            RpcOnUpdateNavmesh();

            // The maximum score is set from the spawned tasks before the round starts.
            GameManager.Instance.SetRoundMaxScore(tasks.CalculateTotalTaskPoints());
            GameManager.Instance.SvStartRound();
            
            // Playing is set last. From here on, newly spawned players are teleported into the
            // dungeon.
            dungeonState = DungeonState.Playing;
        }

        [ClientRpc]
        private void RpcOnUpdateNavmesh()
        {
            // The host already updated in SvStartRound.
            if (isServer) return;
            UpdateNavMesh();
        }

        public void UpdateNavMesh()
        {
            // The update is asynchronous, and OnNavMeshRebuilt fires when the operation completes.
            navMeshSurface.UpdateNavMesh(navMeshSurface.navMeshData).completed +=
                op => OnNavMeshRebuilt?.Invoke();
        }

        [Server]
        public void OnRoundEnded()
        {
            dungeonState = DungeonState.Ending;
            
            tasks.ServerClearCollectedTasks();
        }

        [Server]
        public void OnRoundFinished()
        {
            dungeonState = DungeonState.Waiting;
            
            // After the last round, players are not sent back to the waiting room.
            if (!GameManager.Instance.IsLastRound)
            {
                SetWaitingRoomSpawnPointsEnabled(true);
                TeleportAllPlayersToWaitingRoom();
            }
            
            SvCleanupDungeon();
        }


        #endregion

        #region Layout Integration
        
        private void InitializeLayoutSystem()
        {
            if (uiDungeon != null)
            {
                uiDungeon.PopulateLayoutDropdown(availableLayouts);
            }
        }
        
        [Server]
        private void HandleLayoutSelected(int index)
        {
            selectedLayoutIndex = index;
        }
        
        [Server]
        private void HandleUseLayoutToggled(bool isEnabled)
        {
            useLayout = isEnabled;
        }
        
        [Server]
        private void HandleUseLayoutAsCompleteToggled(bool isEnabled)
        {
            useLayoutAsComplete = isEnabled;
        }

        private void OnLayoutIndexChanged(int oldIndex, int newIndex)
        {
            selectedLayoutIndex = newIndex;
            if (uiDungeon != null)
            {
                uiDungeon.SetSelectedLayout(newIndex);
            }
        }
        
        private void OnUseLayoutToggled(bool oldValue, bool newValue)
        {
            useLayout = newValue;
            if (uiDungeon != null)
            {
                uiDungeon.UpdateLayoutToggles(useLayout, useLayoutAsComplete);
            }
        }

        private void OnUseLayoutAsCompleteToggled(bool oldValue, bool newValue)
        {
            useLayoutAsComplete = newValue;
            if (uiDungeon != null)
            {
                uiDungeon.UpdateLayoutToggles(useLayout, useLayoutAsComplete);
            }
        }

        [Server]
        private void HandleAISpawningToggled(bool isEnabled)
        {
            aiSpawningEnabled = isEnabled;
        }

        private void OnAISpawningToggled(bool oldValue, bool newValue)
        {
            aiSpawningEnabled = newValue;
            if (uiDungeon != null)
            {
                uiDungeon.UpdateAISpawningToggle(aiSpawningEnabled);
            }
        }

        #endregion

        [Server]
        private void HandleDebugModeToggled(bool newMode)
        {
            debugMode = newMode;
            if (uiDungeon != null)
            {
                uiDungeon.UpdateDebugModeToggle(newMode);
            }
        }
        
        [Server]
        private void HandleDebugRoomSelected(int newIndex)
        {
            // Out-of-range indices are ignored and the previous selection stays.
            if (newIndex >= 0 && newIndex < availableDebugRooms.Length)
            {
                debugRoomIndex = newIndex;
                if (uiDungeon != null)
                {
                    uiDungeon.SetSelectedDebugRoom(newIndex);
                }
            }
        }
        
        [Server]
        private void HandleLevelOverrideChanged(bool enabled, int level)
        {
            levelOverride = enabled;
            // A negative level turns the override value off (-1). Other values are clamped; with 4
            // configs, 9 becomes 3.
            levelOverrideValue = level < 0 ? -1 : Mathf.Clamp(level, 0, levelConfigs.Length - 1);
            UpdateLevelConfig();
        }

        private void OnLevelOverrideChanged(bool oldValue, bool newValue)
        {
            levelOverride = newValue;
            if (uiDungeon != null)
            {
                uiDungeon.UpdateLevelOverride(levelOverride, levelOverrideValue);
            }
            // Only the server recomputes the level. Clients just reflect the override in the UI.
            if (isServer)
            {
                UpdateLevelConfig();
            }
        }

        private void OnLevelOverrideValueChanged(int oldValue, int newValue)
        {
            levelOverrideValue = newValue;
            if (uiDungeon != null && levelOverride)
            {
                uiDungeon.UpdateLevelOverride(levelOverride, levelOverrideValue);
            }
            // A negative value means no override level, so nothing is recomputed.
            if (isServer && levelOverride && newValue >= 0)
            {
                UpdateLevelConfig();
            }
        }
        
        [Server]
        private void HandleGenerationFailure(string reason, int lastSeedTried, int attempts)
        {
            Debug.LogError($"[DungeonManager] Generation failed after {attempts} attempts. Last seed: {lastSeedTried}. Reason: {reason}");
            
            // Clear stored config to prevent late clients from receiving failed generation config
            lastSentGenerationConfig = null;
            lastSentBlueprint = null;
            
            // Reset client tracking
            clientsWaitingForGeneration = 0;
            clientsCompletedGeneration = 0;
            
            dungeonState = DungeonState.Waiting;
            
            RpcGenerationFailed();
            
            uiDungeon.UpdateGenerationStatus("Generation failed: " + reason);
            uiDungeon.UpdatePlayButtonState(false);
        }

        /// <summary>
        /// Per-level settings, chosen by currentLevelConfigIndex. The inspector attributes keep NPC
        /// values at least 1 and the tier between 1 and 3.
        /// </summary>
        [Serializable]
        public class LevelConfig
        {
            [Header("Dungeon")] 
            public DungeonSet dungeonSet;
            
            [Header("NPC Limits")]
            [Min(1)]
            public int maxActiveNpcs = 5;
            [Min(1)]
            public int minPowerLevel = 5;
            [Min(1)]
            public int maxPowerLevel = 10;
            [Range(1, 3)]
            public int maxNpcTier = 1;
        }

        /// <summary>
        /// Struct containing all data needed for dungeon generation.
        /// Sent by server to ensure deterministic generation across all clients.
        /// </summary>
        [Serializable]
        public struct DungeonGenerationConfig
        {
            /// <summary>The random seed sent by the server.</summary>
            public int seed;
            
            /// <summary>The dungeon level config index to use.</summary>
            public int levelConfigIndex;
            
            /// <summary>The generated dungeon title.</summary>
            public string dungeonTitle;
            
            /// <summary>Whether debug mode is enabled.</summary>
            public bool debugMode;
            
            /// <summary>The debug room index to spawn.</summary>
            public int debugRoomIndex;
            
            /// <summary>The selected layout index.</summary>
            public int layoutIndex;
            
            /// <summary>Whether to use the selected layout.</summary>
            public bool useLayout;
            
            /// <summary>Whether to use the layout as a complete dungeon layout.</summary>
            public bool useLayoutAsComplete;
        /// <summary>
        /// Carries the server's AI spawning toggle to clients along with the other settings.
        /// </summary>
        public bool aiSpawningEnabled;
            
            /// <summary>Room usage history for removal calculations.</summary>
            public RoomUsageEntry[] roomUsageHistoryArray;
            
            /// <summary>Whether this is a single attempt (no retry allowed on client).</summary>
            public bool singleAttempt;
            
            /// <summary>
            /// Structural hash of the server's post-removal blueprint. Clients
            /// compare their locally generated blueprint's structural hash against
            /// this value and reject the generation if they differ.
            /// </summary>
            public int blueprintStructuralHash;
            
            /// <summary>
            /// History, singleAttempt and the blueprint hash start empty. A hash of 0 means clients
            /// skip the structural check until the server sets a real one.
            /// </summary>
            public static DungeonGenerationConfig Create(
                int seed,
                int levelConfigIndex,
                string dungeonTitle,
                bool debugMode,
                int debugRoomIndex,
                int layoutIndex,
                bool useLayout,
                bool useLayoutAsComplete,
                bool aiSpawningEnabled)
            {
                return new DungeonGenerationConfig
                {
                    seed = seed,
                    levelConfigIndex = levelConfigIndex,
                    dungeonTitle = dungeonTitle,
                    debugMode = debugMode,
                    debugRoomIndex = debugRoomIndex,
                    layoutIndex = layoutIndex,
                    useLayout = useLayout,
                    useLayoutAsComplete = useLayoutAsComplete,
                    aiSpawningEnabled = aiSpawningEnabled,
                    roomUsageHistoryArray = null,
                    singleAttempt = false,
                    blueprintStructuralHash = 0
                };
            }
        }

        /// <summary>
        /// Synced as a SyncVar. The numeric values are fixed explicitly, so reordering the names
        /// does not change what is sent.
        /// </summary>
        public enum DungeonState
        {
            Waiting = 0,
            Generating = 1,
            Ready = 2,
            Playing = 3,
            Ending = 4
        }
    }
}
