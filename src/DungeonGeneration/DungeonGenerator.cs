/*
 * Drives dungeon generation for one scene object. StartGenerator assigns template IDs to the room
 * prefabs, then a coroutine runs attempts until one succeeds or the attempt budget runs out. Each
 * attempt clears child objects and, in RunGenerator, builds fresh state and helpers, then runs a
 * logic phase that fills a DungeonBlueprint. The blueprint is validated, and only a passing one is
 * handed to DungeonBuilder to instantiate. A failed check returns a retry with the seed plus one,
 * and PostGeneration reports the run through OnComplete, after which the blueprint and
 * dungeonState fields back the public query methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using ZALVIFEN;
using static ZALVIFEN.DungeonManager;
using Random = System.Random;

namespace DungeonGeneration
{
    /// <summary>
    /// Runs in edit mode too, so Start (and generateOnStart) fire in the editor, which is why
    /// DestroyAllGeneratedRooms has a separate path for when the application is not playing.
    /// </summary>
    [ExecuteInEditMode]
    public class DungeonGenerator : MonoBehaviour
    {
        /// <summary>
        /// When set, Start replaces randomSeed with a value from UnityEngine.Random in the range 0
        /// to 999999998 before any generation starts.
        /// </summary>
        public bool randomSeedOnStart;
        public GenerationMode generationMode;

        [Header("Generator Options")]
        public bool generateOnStart = true;
        /// <summary>
        /// Attempt budget for normal runs; a single-attempt config ignores it and uses 1. Zero or
        /// less means the loop never runs and PostGeneration reports failure straight away.
        /// </summary>
        public int maxAttempts = 20;

        [Header("Profiling Options")]
        public bool enableProfiling = true;

        /// <summary>
        /// Logs each step's time in milliseconds as it ends; it only takes effect while
        /// enableProfiling is on.
        /// </summary>
        public bool logDetailedTiming = true;
        public bool enableUnityProfiler = true;

        [Header("Baking Options")]
        public bool combineRoomMeshes = true;

        /// <summary>
        /// dungeonLevel is passed to the blueprint and to generatorSettings.GetRoomTarget, which
        /// supplies the minimum room count that ValidateBlueprint checks.
        /// </summary>
        [Header("Room Tier Filtering")]
        [Tooltip("-1 = no filtering, 0-10 = specific level, 11+ = max level probabilities")]
        [Range(-1, 15)] public int dungeonLevel = -1;

        [Header("Debug Options")]
        [Tooltip("Enable debug mode to spawn a specific room")]
        public bool debugMode;

        /// <summary>
        /// Used only when debugMode is also set; it then becomes the spawn room and the logic phase
        /// stops there, skipping layout loading and the room-count and special-room checks.
        /// </summary>
        [Tooltip("The specific room to spawn in debug mode (only used if debugMode is true)")]
        public GameObject debugRoomPrefab;

        [Header("Debug")]
        public Gradient debugGradient = new Gradient();

        // Profiling constants
        private const string STEP_RUN_GENERATOR_TOTAL = "RunGenerator_Total";
        /// <summary>
        /// Step names key stepTimings and stepCounts; the same name ending more than once in a run
        /// accumulates into one entry.
        /// </summary>
        private const string STEP_MAIN_GENERATION_LOOP = "MainGenerationLoop";
        private const string STEP_POST_GENERATION = "PostGeneration";

        // Profiling data
        private Dictionary<string, float> stepTimings = new Dictionary<string, float>();

        /// <summary>
        /// Call count per step name, created together with the stepTimings entry, so the average in
        /// LogProfilingSummary never divides by zero.
        /// </summary>
        private Dictionary<string, int> stepCounts = new Dictionary<string, int>();

        // General
        public int randomSeed;

        /// <summary>
        /// True while idle (set by Start and ClearDungeon) and after a successful run; false from
        /// StartGenerator until success, and left false when every attempt fails. PostGeneration
        /// reads it to choose the success or failure result.
        /// </summary>
        public bool generationComplete;
        /// <summary>
        /// Attempts made in the current run; reset at the start of each run and by ClearDungeon,
        /// and reported in the final result.
        /// </summary>
        private int attempts;
        /// <summary>
        /// Uses the blueprint's generator once one exists; before that each read builds a new
        /// Random from randomSeed, so repeated reads restart the same sequence rather than
        /// continuing it.
        /// </summary>
        public Random Rand => blueprint?.random ?? new Random(randomSeed);
        public static float voxelScale => DungeonGeneratorUtils.VoxelScale;
        /// <summary>
        /// Invoked from PostGeneration with the run result, success or failure. A first-attempt
        /// success has no yield before it, so the callback then fires inside the StartGenerator
        /// call.
        /// </summary>
        public Action<DungeonGenerator, DungeonGenerationResult> OnComplete;

        // Layout-based generation
        [Header("Room Prefabs")]
        public DungeonSet generatorSettings;

        [Header("Layout Options")]
        [Tooltip("Layout data to use for dungeon generation. If set, the generator will use this layout as a starting point or complete dungeon.")]
        public LayoutData layoutData;

        /// <summary>
        /// Also makes ValidateBlueprint accept the blueprint without the room-count and
        /// special-room checks.
        /// </summary>
        [Tooltip("If true, the layout will be used as a complete dungeon without additional generation.")]
        public bool useLayoutAsCompleteDungeon;

        // State
        private DungeonState dungeonState;

        public bool drawGlobalVoxels;
        public bool drawAllDoors;
        public bool drawGraph;
        public bool drawDepthLabels;
        public bool colourRoomsWithDepth;
        public bool colourLockedDoors;
        public Color graphConnectionColor;
        public Color globalVoxelColor;
        public bool drawKeyLocksLabels;

        // Delegate to state for accessors
        [HideInInspector] public List<GameObject> AllRooms => dungeonState?.AllRooms ?? new List<GameObject>();

        /// <summary>
        /// Like AllRooms, these getters return a new empty list when no state exists yet, so
        /// anything added to that list is lost.
        /// </summary>
        [HideInInspector] public List<Door> AllDoorsData => dungeonState?.AllDoorsData ?? new List<Door>();
        public DungeonState DungeonState => dungeonState;
        public List<GraphNode> DungeonGraph => dungeonState?.GraphManager.DungeonGraph ?? new List<GraphNode>();

        // Components
        private LayoutManager layoutManager;

        /// <summary>
        /// These helpers and layoutManager are rebuilt on every RunGenerator call against that
        /// call's new DungeonState.
        /// </summary>
        private DungeonDebugVisualizer debugVisualizer;
        private DungeonBuilder dungeonBuilder;

        // Hold the generation logic instance here
        [HideInInspector] public BaseDungeonLogic logicEngine;

        // Hold the complete blueprint here
        [HideInInspector] public DungeonBlueprint blueprint;

        // Generation timing
        private float generationStartTime;

        /// <summary>
        /// Only one start time is kept, so EndProfilingStep measures from the most recent
        /// StartProfilingStep call whatever its name; in RunGenerator the total step therefore
        /// times from when the main-loop step starts.
        /// </summary>
        private float currentStepStartTime;

        // Coroutine reference for stopping generation if needed
        private Coroutine generationProcessCoroutine;

        /// <summary>
        /// Guards PostGeneration so OnComplete fires once per run; StartGenerator and ClearDungeon
        /// clear it.
        /// </summary>
        private bool postGenerationCalled = false;

        #region Profiling Methods

        private void StartProfilingStep(string stepName)
        {
            if (!enableProfiling) return;

            currentStepStartTime = Time.realtimeSinceStartup;
        }

        private void EndProfilingStep(string stepName)
        {
            if (!enableProfiling) return;

            // Elapsed seconds since the last start; for example 0.0125 s is logged as 12.50ms.
            float stepTime = Time.realtimeSinceStartup - currentStepStartTime;

            // First use of a name creates both entries at zero so the += and ++ below always find
            // a key.
            if (!stepTimings.ContainsKey(stepName))
            {
                stepTimings[stepName] = 0f;
                stepCounts[stepName] = 0;
            }

            stepTimings[stepName] += stepTime;
            stepCounts[stepName]++;

            if (logDetailedTiming)
            {
                DungeonDebug.Log($"DungeonGenerator:: {stepName} took {(stepTime * 1000f):F2}ms");
            }
        }

        private void LogProfilingSummary()
        {
            // Prints nothing when profiling is off or no step has ended yet.
            if (!enableProfiling || stepTimings.Count == 0) return;

            DungeonDebug.Log("=== DUNGEON GENERATION PROFILING SUMMARY ===");
            // generationStartTime is reset by every RunGenerator call, so this total and the
            // breakdown cover the last attempt only, not earlier retries.
            DungeonDebug.Log($"Total Generation Time: {(Time.realtimeSinceStartup - generationStartTime) * 1000f:F2}ms");
            DungeonDebug.Log("Step Breakdown:");

            // Sorted by total time, largest first; for example a step totalling 0.030 s over 3
            // calls prints 30.00ms total and 10.00ms avg.
            foreach (var step in stepTimings.OrderByDescending(x => x.Value).ToList())
            {
                float avgTime = step.Value / stepCounts[step.Key];
                DungeonDebug.Log($"  {step.Key}: {(step.Value * 1000f):F2}ms total ({stepCounts[step.Key]} calls, {(avgTime * 1000f):F2}ms avg)");
            }
            DungeonDebug.Log("=============================================");
        }

        private void ResetProfiling()
        {
            stepTimings.Clear();
            stepCounts.Clear();
            // Restarts the clock that the summary and PostGeneration's generation time measure
            // from.
            generationStartTime = Time.realtimeSinceStartup;
        }

        #endregion Profiling Methods

        /// <summary>
        /// Gives each prefab with room data a consecutive template ID across possibleRooms, then
        /// possibleLayoutRooms, then spawnRooms, then deadendRooms. For example 5 possible rooms, 2
        /// valid layout rooms and 3 spawn rooms get 0-4, 5-6 and 7-9, and dead ends start at 10.
        /// Deltas are precomputed only for possible rooms and layout rooms.
        /// </summary>
        private void SetupRoomTemplates()
        {
            int currentTemplateId = 0;
            currentTemplateId = SetupRoomTemplatesFromList(generatorSettings.possibleRooms, currentTemplateId, precomputeDeltas: true);

            // Handle layout rooms (need to extract RoomData first, then set template ID)
            for (int i = 0; i < generatorSettings.possibleLayoutRooms.Count; i++)
            {
                // Layout rooms hold their RoomData behind LayoutRoomData, so one is skipped
                // without using an ID when that component is missing, invalid, or yields no
                // RoomData.
                LayoutRoomData layoutRoomData = generatorSettings.possibleLayoutRooms[i].GetComponent<LayoutRoomData>();
                if (layoutRoomData != null && layoutRoomData.IsValid())
                {
                    RoomData roomData = layoutRoomData.GetRoomData();
                    if (roomData != null)
                    {
                        roomData.roomTemplateID = currentTemplateId++;
                        roomData.PrecomputeDeltas();
                    }
                }
            }

            currentTemplateId = SetupRoomTemplatesFromList(generatorSettings.spawnRooms, currentTemplateId, precomputeDeltas: false);
            currentTemplateId = SetupRoomTemplatesFromList(generatorSettings.deadendRooms, currentTemplateId, precomputeDeltas: false);
        }

        /// <summary>
        /// Assigns IDs upward from startTemplateId and returns the next free one; prefabs without a
        /// RoomData component consume no ID.
        /// </summary>
        private int SetupRoomTemplatesFromList(List<GameObject> roomList, int startTemplateId, bool precomputeDeltas)
        {
            int currentTemplateId = startTemplateId;

            for (int i = 0; i < roomList.Count; i++)
            {
                RoomData roomData = roomList[i].GetComponent<RoomData>();
                if (roomData != null)
                {
                    roomData.roomTemplateID = currentTemplateId;
                    currentTemplateId++;

                    if (precomputeDeltas)
                    {
                        roomData.PrecomputeDeltas();
                    }
                }
            }

            return currentTemplateId;
        }

        public void Start()
        {
            // Marks the generator as idle before any run; StartGenerator sets this false when a
            // run begins.
            generationComplete = true;

            if (randomSeedOnStart)
            {
                randomSeed = UnityEngine.Random.Range(0, 999999999);
            }

            if (generateOnStart)
            {
                DungeonGenerationConfig config = new DungeonGenerationConfig
                {
                    seed = randomSeed,
                    roomUsageHistoryArray = null,
                    singleAttempt = false
                };
                StartGenerator(config);
            }
        }

        /// <summary>
        /// Seed-only shortcut with no usage history and the full retry budget.
        /// </summary>
        public void StartGenerator(int seed)
        {
            DungeonGenerationConfig config = new DungeonGenerationConfig
            {
                seed = seed,
                roomUsageHistoryArray = null,
                singleAttempt = false
            };
            StartGenerator(config);
        }

        public void StartGenerator(DungeonGenerationConfig config)
        {
            // Restarting stops a run still in progress without calling PostGeneration for it, so
            // OnComplete is not raised for the stopped run.
            if (generationProcessCoroutine != null)
            {
                Debug.LogWarning("Dungeon Generator:: Stopping existing generation process.");
                StopCoroutine(generationProcessCoroutine);
            }

            DungeonDebug.Log($"Dungeon Generator:: Starting generation with seed [{config.seed}]");
            DMUtils.DMDebugTimer.Start();

            // Reset before the coroutine starts so the new run can report through PostGeneration.
            generationComplete = false;
            postGenerationCalled = false;
            randomSeed = config.seed;

            if (enableProfiling)
            {
                ResetProfiling();
            }

            // Template IDs must be in place before the logic phase reads room data.
            SetupRoomTemplates();

            // Convert array to Dictionary for efficient lookup
            Dictionary<int, int> historyDict = new Dictionary<int, int>();
            // A null array gives an empty history; when a prefab hash appears more than once, the
            // last entry's count wins.
            if (config.roomUsageHistoryArray != null)
            {
                foreach (var entry in config.roomUsageHistoryArray)
                {
                    historyDict[entry.prefabHash] = entry.count;
                }
            }

            // StartCoroutine runs the coroutine up to its first yield before returning, so a run
            // that succeeds on its first attempt completes here synchronously.
            generationProcessCoroutine = StartCoroutine(GenerationCoroutine(config.seed, historyDict, config.singleAttempt));
        }

        /// <summary>
        /// Checks spawnables of every gameplay room in the regular lists and inside each layout
        /// room's entries, gathering the names of all failures into one error log.
        /// </summary>
        private bool ValidateAllGameplayRooms()
        {
            bool allValid = true;
            StringBuilder invalidRooms = new StringBuilder();

            List<GameObject>[] gameObjectLists = new List<GameObject>[]
            {
                generatorSettings.possibleRooms,
                generatorSettings.spawnRooms,
                generatorSettings.deadendRooms
            };

            foreach (List<GameObject> roomList in gameObjectLists)
            {
                // The non-short-circuit &= keeps checking later lists after a failure, so every
                // invalid name is collected.
                allValid &= ValidateGameplayRooms(roomList, invalidRooms);
            }

            List<GameObject>[] layoutRoomLists = new List<GameObject>[]
            {
                generatorSettings.possibleLayoutRooms,
                generatorSettings.spawnLayoutRooms
            };

            foreach (List<GameObject> roomList in layoutRoomLists)
            {
                allValid &= ValidateLayoutRooms(roomList, invalidRooms);
            }

            if (!allValid)
            {
                Debug.LogError($"Dungeon Generator:: Invalid gameplay rooms: {invalidRooms}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prefabs without a GameplayRoom component count as valid.
        /// </summary>
        private bool ValidateGameplayRooms(List<GameObject> roomList, StringBuilder invalidRooms)
        {
            bool allValid = true;
            foreach (GameObject roomPrefab in roomList)
            {
                GameplayRoom gameplayRoom = roomPrefab.GetComponent<GameplayRoom>();
                if (gameplayRoom != null && !gameplayRoom.SpawnablesValid())
                {
                    invalidRooms.AppendLine(roomPrefab.gameObject.name);
                    allValid = false;
                }
            }

            return allValid;
        }

        private bool ValidateLayoutRooms(List<GameObject> roomList, StringBuilder invalidRooms)
        {
            bool allValid = true;
            foreach (GameObject layoutPrefab in roomList)
            {
                LayoutRoomData layoutData = layoutPrefab.GetComponent<LayoutRoomData>();
                if (layoutData != null)
                {
                    // Checks the rooms nested inside the layout prefab rather than the layout
                    // prefab itself.
                    foreach (LayoutRoomEntry entry in layoutData.layoutData.rooms)
                    {
                        GameplayRoom gameplayRoom = entry.roomPrefab.GetComponent<GameplayRoom>();
                        if (gameplayRoom != null && !gameplayRoom.SpawnablesValid())
                        {
                            invalidRooms.AppendLine(gameplayRoom.gameObject.name);
                            allValid = false;
                        }
                    }
                }
            }

            return allValid;
        }

        // --- generation pipeline ---

        private IEnumerator GenerationCoroutine(int initialSeed, IReadOnlyDictionary<int, int> historyDict, bool singleAttempt)
        {
            attempts = 0;
            int currentSeed = initialSeed;
            bool overallSuccess = false;
            // A single-attempt run, which the error message below treats as reproducing a seed
            // that succeeded elsewhere, gets exactly one try.
            int maxAttemptsForRun = singleAttempt ? 1 : maxAttempts;

            while (!overallSuccess && attempts < maxAttemptsForRun)
            {
                attempts++;
                // Each attempt starts from an empty hierarchy; in play mode Destroy is deferred to
                // the end of the frame, so the old objects still exist while the next attempt
                // builds in that frame.
                DestroyAllGeneratedRooms();

                DungeonDebug.ClearAndLogAttemptStart(attempts, maxAttemptsForRun, currentSeed);

                GenerationResult result = RunGenerator(currentSeed, historyDict);

                if (result.IsSuccess)
                {
                    overallSuccess = true;
                    // Keeps the seed that actually worked, which differs from the requested one
                    // after retries; for example a start seed of 100 failing twice ends at 102.
                    randomSeed = result.FinalSeed;
                    generationComplete = true;

                    DungeonDebug.Log($"Dungeon Generator:: Generation succeeded on attempt {attempts}");
                    DungeonDebug.PrintLogs("GENERATION SUCCESS");

                    break;
                }

                // RunGenerator only returns Success or Retry, so a failure always asks for a retry
                // and the else branch is taken for single-attempt runs.
                if (result.ShouldRetry && !singleAttempt)
                {
                    // Seeds advance by one per retry, so with maxAttempts 20 and start seed 100
                    // the seeds tried are 100 to 119.
                    currentSeed = result.SuggestedSeed;
                    DungeonDebug.Log($"Dungeon Generator:: Retrying with new seed: {currentSeed} (reason: {result.FailureReason})");
                    DungeonDebug.PrintLogsWithAttemptNumber("GENERATION FAILED", attempts, maxAttemptsForRun);

                    // Waits one frame between failed attempts; successful attempts do not yield at
                    // all.
                    yield return null;
                }
                else
                {
                    if (singleAttempt)
                    {
                        Debug.LogError($"[DungeonGenerator] CRITICAL: Client failed to generate with seed ({initialSeed}) that server succeeded with. Reason: {result.FailureReason}");
                    }
                    else
                    {
                        DungeonDebug.LogError("Dungeon Generator:: Generation failed permanently: " + result.FailureReason);
                    }

                    DungeonDebug.PrintLogsWithAttemptNumber("GENERATION FAILED", attempts, maxAttemptsForRun);

                    break;
                }
            }

            // Runs once after the loop whether or not a blueprint was built, raising OnComplete.
            PostGeneration();

            if (overallSuccess)
            {
                DungeonDebug.Log($"Dungeon Generator:: Overall Generation Process Succeeded in [{DMUtils.DMDebugTimer.Lap()}] and [{attempts.ToString()}] attempts. Final seed used: [{randomSeed}]");
                generationComplete = true;
            }
            else
            {
                DungeonDebug.LogError($"Dungeon Generator:: Overall Generation Process Failed after [{attempts}] attempts. Last seed tried: [{currentSeed}]. Lap time: [{DMUtils.DMDebugTimer.Lap()}ms]");
                DungeonDebug.PrintLogs("GENERATION FAILED");
                generationComplete = false;
            }

            generationProcessCoroutine = null;
        }

        /// <summary>
        /// One attempt with a fixed seed that builds all of its state from scratch. It returns
        /// Success with the seed used, or Retry with seedToUse + 1 when validation fails, in which
        /// case the build phase is skipped.
        /// </summary>
        public GenerationResult RunGenerator(int seedToUse, IReadOnlyDictionary<int, int> historyDict = null)
        {
            // Start profiling for the entire RunGenerator method
            StartProfilingStep(STEP_RUN_GENERATOR_TOTAL);

            generationStartTime = Time.realtimeSinceStartup;
            // Clears the timings, so the profiling summary covers only the latest attempt.
            ResetProfiling();

            // The state and builder share one Random seeded with seedToUse, while RunLogicPhase
            // gives the blueprint a separate Random with the same seed.
            dungeonState = new DungeonState(generatorSettings, new Random(seedToUse), transform);
            layoutManager = new LayoutManager(this);
            debugVisualizer = new DungeonDebugVisualizer(dungeonState, generatorSettings);
            dungeonBuilder = new DungeonBuilder(transform, generatorSettings, dungeonState.Random, dungeonState, this);

            StartProfilingStep(STEP_MAIN_GENERATION_LOOP);

            // PHASE 1: Logic - Creates blueprint and determines layout
            blueprint = RunLogicPhase(seedToUse, historyDict);
            if (!ValidateBlueprint(blueprint))
            {
                // The next suggestion is simply the seed plus one; for example if 41 fails, 42 is
                // tried next.
                int nextSeed = seedToUse + 1;
                string reason = blueprint.validationMessage;
                DungeonDebug.Log($"DungeonGenerator: Blueprint failed validation. {reason}. Retrying with seed {nextSeed}.");
                // Both open steps are also closed on this early return so failed attempts are
                // timed.
                EndProfilingStep(STEP_MAIN_GENERATION_LOOP);
                EndProfilingStep(STEP_RUN_GENERATOR_TOTAL);
                return GenerationResult.Retry(nextSeed, reason);
            }

            // PHASE 2: Build - Instantiates the validated blueprint
            RunBuildPhase(blueprint);

            EndProfilingStep(STEP_MAIN_GENERATION_LOOP);
            EndProfilingStep(STEP_RUN_GENERATOR_TOTAL);

            return GenerationResult.Success(blueprint, seedToUse);
        }

        /// <summary>
        /// Fills the blueprint along one of three paths: a debug room alone, a loaded layout
        /// (optionally as the whole dungeon), or a spawn room followed by GenerateLayout. The
        /// blueprint field and the return value hold the same new blueprint.
        /// </summary>
        private DungeonBlueprint RunLogicPhase(int seedToUse, IReadOnlyDictionary<int, int> historyDict)
        {
            blueprint = new DungeonBlueprint(generatorSettings, new Random(seedToUse), dungeonLevel);
            // Missing history becomes an empty dictionary so the logic never sees null.
            var history = historyDict ?? new Dictionary<int, int>();
            blueprint.RoomUsageHistory = history;

            logicEngine = new BaseDungeonLogic(blueprint);
            DungeonDebug.Log("DungeonGenerator: Using Backtracking generation mode");

            float logicStartTime = Time.realtimeSinceStartup;

            // A debug room takes priority over any layout data.
            if (debugMode && debugRoomPrefab != null)
            {
                logicEngine.CreateSpawnRoom(debugRoomPrefab);

                float debugLogicTime = Time.realtimeSinceStartup - logicStartTime;
                blueprint.FinalizeBlueprint(debugLogicTime, seedToUse, logicEngine, includeDebugRoom: true);
                return blueprint;
            }

            if (layoutData != null)
            {
                if (layoutManager.LoadLayoutIntoGenerator(layoutData, useLayoutAsCompleteDungeon))
                {
                    // Called only after a successful layout load, before the logic adds further
                    // rooms.
                    logicEngine.AccountForPrePlacedRooms();

                    if (useLayoutAsCompleteDungeon)
                    {
                        float layoutLogicTime = Time.realtimeSinceStartup - logicStartTime;
                        blueprint.FinalizeBlueprint(layoutLogicTime, seedToUse, logicEngine, includeDebugRoom: true);
                        return blueprint;
                    }
                }
                else
                {
                    // A layout that fails to load does not fail the attempt; generation continues
                    // as if no layout were set.
                    DungeonDebug.LogError("Dungeon Generator:: Failed to load layout. Falling back to normal generation.");
                }
            }

            // A spawn room is chosen only when nothing is placed yet, for example with no layout;
            // a loaded partial layout keeps its own rooms as the starting point.
            if (blueprint.PlacedRoomCount == 0)
            {
                GameObject selectedSpawnRoom = logicEngine.SelectSpawnRoom();
                if (selectedSpawnRoom != null)
                {
                    logicEngine.CreateSpawnRoom(selectedSpawnRoom);
                }
                else
                {
                    DungeonDebug.LogError("Dungeon Generator:: No spawn rooms available for selection");
                    // Returned without finalizing; ValidateBlueprint then rejects it and the
                    // attempt is retried with the next seed.
                    blueprint.isValid = false;
                    blueprint.validationMessage = "No spawn rooms available";
                    return blueprint;
                }
            }

            logicEngine.GenerateLayout();

            float logicTime = Time.realtimeSinceStartup - logicStartTime;
            // The time spent here is passed as seconds since logicStartTime.
            blueprint.FinalizeBlueprint(logicTime, seedToUse, logicEngine, includeDebugRoom: false);
            return blueprint;
        }

        /// <summary>
        /// Checks run in order and the first failure writes validationMessage, which becomes the
        /// retry reason. Debug and complete-layout runs pass as soon as isValid holds.
        /// </summary>
        private bool ValidateBlueprint(DungeonBlueprint bp)
        {
            if (!bp.isValid)
            {
                return false;
            }

            if (useLayoutAsCompleteDungeon || debugMode)
            {
                return true;
            }

            DungeonSet.RoomTarget target = generatorSettings.GetRoomTarget(dungeonLevel);

            // For example totalRooms 9 against a minCount of 12 fails with "is 9, needs 12".
            if (bp.totalRooms < target.minCount)
            {
                bp.validationMessage = $"Dungeon did not meet minimum room count (is {bp.totalRooms}, needs {target.minCount})";
                return false;
            }

            if (logicEngine != null && !logicEngine.SpecialRoomManager.AreAllRequiredSpecialRoomsPlaced())
            {
                bp.validationMessage = "Not all required special rooms were placed.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only reached after ValidateBlueprint passes, so the builder only receives accepted
        /// blueprints.
        /// </summary>
        private void RunBuildPhase(DungeonBlueprint blueprint)
        {
            dungeonBuilder.BuildDungeonFromBlueprint(blueprint);
        }

        /// <summary>
        /// Builds the run result from generationComplete, randomSeed, attempts and blueprint and
        /// hands it to OnComplete.
        /// </summary>
        private void PostGeneration()
        {
            StartProfilingStep(STEP_POST_GENERATION);

            // A second call in the same run still records a timing but returns before raising
            // OnComplete again.
            if (postGenerationCalled)
            {
                EndProfilingStep(STEP_POST_GENERATION);
                return;
            }

            postGenerationCalled = true;
            DungeonDebug.Log("Dungeon Generator:: Post Generation Starting. ");

            // Measured from the last RunGenerator call, not from StartGenerator, because each
            // attempt resets generationStartTime.
            float generationTime = Time.realtimeSinceStartup - generationStartTime;
            DungeonGenerationResult result;
            if (generationComplete)
            {
                result = DungeonGenerationResult.Success(randomSeed, blueprint, generationTime, attempts);
            }
            else
            {
                // The failure result carries no blueprint or time; its seed is randomSeed, which
                // changes only on success and so still holds the starting seed.
                result = DungeonGenerationResult.Failure("Generation failed after all attempts", randomSeed, attempts);
            }

            if (OnComplete != null)
            {
                OnComplete(this, result);
            }

            LogProfilingSummary();

            EndProfilingStep(STEP_POST_GENERATION);
        }

        /// <summary>
        /// Removes every direct child of this object, which is where the generated rooms are
        /// expected to live.
        /// </summary>
        public void DestroyAllGeneratedRooms()
        {
            if (Application.isPlaying)
            {
                foreach (Transform child in transform)
                {
                    Destroy(child.gameObject);
                }
            }
            else
            {
                // DestroyImmediate changes the hierarchy at once, so the children are copied to a
                // list first rather than destroyed while the transform is being iterated.
                List<Transform> childrenToDestroy = new List<Transform>();
                foreach (Transform child in transform)
                {
                    childrenToDestroy.Add(child);
                }
                foreach (Transform child in childrenToDestroy)
                {
                    // Unity's null check skips any child that has already been destroyed.
                    if (child != null)
                    {
                        DestroyImmediate(child.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// This and the queries below return false, null or a new empty list until a run has
        /// created dungeonState.
        /// </summary>
        public bool HasPath(GraphNode start, GraphNode end)
        {
            return dungeonState?.GraphManager.HasPath(start, end) ?? false;
        }

        public static Color GetKeyColor(int keyID)
        {
            return DungeonGeneratorUtils.GetKeyColor(keyID);
        }

        public RoomData GetRoomAtPosition(Vector3 worldPosition)
        {
            if (dungeonState == null || dungeonState.VoxelManager == null)
                return null;

            return dungeonState.VoxelManager.GetRoomAtPosition(worldPosition);
        }

        public List<RoomData> FindRoomsOfType(string roomType)
        {
            return dungeonState?.GraphManager.FindRoomsOfType(roomType) ?? new List<RoomData>();
        }

        public VoxelGridManager GetVoxelManager()
        {
            return dungeonState?.VoxelManager;
        }

        /// <summary>
        /// Clears all generated dungeon content and resets the generator state.
        /// </summary>
        public void ClearDungeon()
        {
            // Stopping the coroutine here skips PostGeneration, so no OnComplete is raised for the
            // stopped run.
            if (generationProcessCoroutine != null)
            {
                StopCoroutine(generationProcessCoroutine);
                generationProcessCoroutine = null;
                DungeonDebug.Log("Dungeon Generator:: Stopped active generation coroutine.");
            }

            DestroyAllGeneratedRooms();

            if (dungeonState != null)
            {
                dungeonState.Reset();
            }

            // Returns the generator to the idle state that Start leaves it in.
            generationComplete = true;
            postGenerationCalled = false;
            attempts = 0;

            DungeonDebug.Log("Dungeon Generator:: Dungeon cleared and reset.");
        }

        /// <summary>
        /// Sets the layout data to use for generation
        /// </summary>
        public void SetLayoutData(LayoutData layout, bool useAsComplete = false)
        {
            // Only stored here; it takes effect when the next logic phase runs.
            layoutData = layout;
            useLayoutAsCompleteDungeon = useAsComplete;

            if (layout != null)
            {
                DungeonDebug.Log($"Dungeon Generator:: Layout data set: {layout.layoutName}, useAsComplete: {useAsComplete}");
            }
            else
            {
                DungeonDebug.Log("Dungeon Generator:: Layout data cleared");
            }
        }

        /// <summary>
        /// Whole-run result passed to OnComplete, as opposed to GenerationResult, which describes a
        /// single attempt.
        /// </summary>
        public class DungeonGenerationResult
        {
            public bool IsSuccess { get; set; }
            public int FinalSeed { get; set; }
            public string FailureReason { get; set; }
            public DungeonBlueprint Blueprint { get; set; }
            public float GenerationTime { get; set; }
            public int Attempts { get; set; }

            public static DungeonGenerationResult Success(int finalSeed, DungeonBlueprint blueprint, float generationTime, int attempts)
            {
                return new DungeonGenerationResult
                {
                    IsSuccess = true,
                    FinalSeed = finalSeed,
                    Blueprint = blueprint,
                    GenerationTime = generationTime,
                    Attempts = attempts
                };
            }

            /// <summary>
            /// Leaves Blueprint null and GenerationTime at zero.
            /// </summary>
            public static DungeonGenerationResult Failure(string reason, int lastSeedTried, int attempts)
            {
                return new DungeonGenerationResult
                {
                    IsSuccess = false,
                    FinalSeed = lastSeedTried,
                    FailureReason = reason,
                    Attempts = attempts
                };
            }
        }

        /// <summary>
        /// Per-attempt result returned by RunGenerator; the coroutine reads ShouldRetry and
        /// SuggestedSeed to decide the next attempt.
        /// </summary>
        public class GenerationResult
        {
            public bool IsSuccess { get; set; }
            public bool ShouldRetry { get; set; }
            public int SuggestedSeed { get; set; }
            public string FailureReason { get; set; }
            public DungeonBlueprint Blueprint { get; set; }
            public int FinalSeed { get; set; }

            /// <summary>
            /// FinalSeed is the seed that produced this blueprint; SuggestedSeed stays 0.
            /// </summary>
            public static GenerationResult Success(DungeonBlueprint blueprint, int finalSeed)
            {
                return new GenerationResult
                {
                    IsSuccess = true,
                    ShouldRetry = false,
                    Blueprint = blueprint,
                    FinalSeed = finalSeed
                };
            }

            /// <summary>
            /// A retry carries no blueprint; SuggestedSeed is the seed the next attempt should use.
            /// </summary>
            public static GenerationResult Retry(int suggestedSeed, string reason)
            {
                return new GenerationResult
                {
                    IsSuccess = false,
                    ShouldRetry = true,
                    SuggestedSeed = suggestedSeed,
                    FailureReason = reason
                };
            }
        }
    }
}
