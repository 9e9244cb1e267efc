/*
 * Manages the gameplay tasks of a dungeon run on the server. For each chosen task definition it
 * spawns a networked GameplayTask, keeps the tasks in a synced ActiveTasks list that clients also
 * read, and adds scaled points to the round score when a task completes. On its first call,
 * CreateTasks tries to rebuild tasks from a saved comma-separated "id:progress" string; otherwise
 * it picks constant definitions and then shuffled random ones, up to maxTasks. Task ids are
 * indices into allTasks, which is built in PreAwake, so the order of those arrays ties saved ids
 * to definitions. Each task state change saves the list again unless a restore batch is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DungeonGeneration;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class DungeonTasks : NetworkBehaviour, IPreAwake
    {
        /// <summary>
        /// Set by the first instance to run PreAwake; any later instance destroys itself there.
        /// </summary>
        public static DungeonTasks Instance { get; private set; }

        public void PreAwake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                // A rejected duplicate returns here, so it never rebuilds allTasks or reassigns
                // TaskIds on the shared definition assets.
                Destroy(gameObject);
                return;
            }

            // The order is constant, then random, then collectable. With 3 constant and 2 random
            // entries, the first collectable definition gets TaskId 5. Saved data stores these
            // ids, so reordering the inspector arrays changes which definition a saved id resolves
            // to.
            allTasks = constantTasks
                .Concat(randomTasks)
                .Concat(collectableTasks)
                .ToArray();

            for (var i = 0; i < allTasks.Length; i++)
            {
                var task = allTasks[i];
                // A null slot still uses up its index, so each later id keeps matching its array
                // position, which GetTaskSO and Array.IndexOf depend on.
                if (task == null) continue;
                task.TaskId = i;
            }
        }

        private void OnDestroy() => Instance = null;

        // Server event registration -------------------------------------------
        public override void OnStartServer()
        {
            base.OnStartServer();
            // Every GameplayTask state change on the server now reaches OnTaskStateChanged, which
            // saves the task list.
            GameplayTask.OnTaskStateChanged += OnTaskStateChanged;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            GameplayTask.OnTaskStateChanged -= OnTaskStateChanged;
        }

        // Client event registration -------------------------------------------
        public override void OnStartClient()
        {
            // Completion events on clients feed the task-complete toast in ClOnTaskCompleted.
            GameplayTask.OnTaskCompletedChanged += ClOnTaskCompleted;
        }

        public override void OnStopClient()
        {
            GameplayTask.OnTaskCompletedChanged -= ClOnTaskCompleted;
        }

        /// <summary>
        /// Resolves a TaskId back to its definition. With 8 definitions, ids 0 to 7 resolve, while
        /// -1 or 8 log an error and return null. A null slot inside the array also returns null,
        /// but without a log.
        /// </summary>
        public GameplayTaskSO GetTaskSO(int id)
        {
            if (id < 0 || id >= allTasks.Length)
            {
                Debug.LogError($"[DungeonTasks] Task SO not found for id: {id}");
                return null;
            }
            
            return allTasks[id];
        }
        
        [Server]
        private void ServerSetTasks(List<GameplayTask> tasks)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonTasks::ServerSetTasks(System.Collections.Generic.List`1<ZALVIFEN.GameplayTask>)' called when server was not active");
                return;
            }
            // Re-subscribe to task state changes
            GameplayTask.OnTaskStateChanged -= OnTaskStateChanged;
            // Removing the handler before adding it leaves exactly one subscription, even when
            // OnStartServer has already added it.
            GameplayTask.OnTaskStateChanged += OnTaskStateChanged;

            // ActiveTasks is a readonly SyncList, so its contents are replaced in place rather
            // than by assigning a new list.
            ActiveTasks.Clear();
            foreach (var task in tasks)
                ActiveTasks.Add(task);

            ServerUpdateTaskActivity();
        }

        // ── SAVE / RESTORE ───────────────────────────────────────────────

        [Server]
        private void PersistActiveTasksToSave()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonTasks::PersistActiveTasksToSave()' called when server was not active");
                return;
            }
            
            // While a restore batch is rebuilding tasks nothing is written, so the save is never
            // overwritten with a partial list.
            if (_suppressPersistence) return;
            if (!Service.Get(out SaveManager save)) return;

            if (ActiveTasks == null || ActiveTasks.Count == 0)
            {
                // Explicitly clear so GameManager knows there are no saved tasks
                save.SetString(SAVE_KEY_TASKS_ACTIVE, string.Empty);
                return;
            }

            // Entries are written as comma-separated "TaskId:progress" pairs. Tasks with ids 2 and
            // 7 at progress 0 and 3 save as "2:0,7:3". Tasks without a definition are skipped, so
            // the saved count can be lower than ActiveTasks.Count.
            var entries = new List<string>(ActiveTasks.Count);

            for (int i = 0; i < ActiveTasks.Count; i++)
            {
                var task = ActiveTasks[i];
                var so = task != null ? task.SourceSO : null;
                if (so == null) continue;

                int progress = task != null ? task.CurrentProgress : 0;
                entries.Add($"{so.TaskId}:{progress}");
            }

            var value = string.Join(",", entries);
            save.SetString(SAVE_KEY_TASKS_ACTIVE, value);
        }

        /// <summary>
        /// Rebuilds tasks from the saved pairs, spawning one GameplayTask for each id that
        /// resolves. It returns without changes when there is no SaveManager, no stored key, or an
        /// empty value.
        /// </summary>
        [Server]
        private void TryRestoreActiveTasksFromSave()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonTasks::TryRestoreActiveTasksFromSave()' called when server was not active");
                return;
            }
            
            if (!Service.Get(out SaveManager save)) return;
            if (!save.TryGetString(SAVE_KEY_TASKS_ACTIVE, out var data)) return;
            if (string.IsNullOrEmpty(data)) return;

            var pairs = data.Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (pairs.Length == 0) return;

            // Set before any spawn so that state changes raised during the batch don't trigger
            // saves. The finally block clears it even if an entry throws.
            _suppressPersistence = true;

            var restored = new List<GameplayTask>(pairs.Length);

            try
            {
                for (int i = 0; i < pairs.Length; i++)
                {
                    var kv = pairs[i].Split(':');

                    // A pair whose id is not numeric is dropped.
                    if (!int.TryParse(kv[0], out var id))
                        continue;

                    // If progress is not numeric, TryParse leaves it at 0, so the task restarts
                    // from zero instead of being dropped.
                    int.TryParse(kv[1], out var progress);

                    // Ids outside allTasks resolve to null, and that entry is skipped.
                    var so = GetTaskSO(id);
                    if (so == null) continue;

                    var go = Instantiate(gameplayTaskPrefab);
                    var task = go.GetComponent<GameplayTask>();

                    if (task == null)
                    {
                        Destroy(go);
                        continue;
                    }

                    int initialTarget = so.GetInitialTargetProgress();
                    // A target of zero or less is raised to 1; a definition returning 0 yields a
                    // one-step task.
                    if (initialTarget <= 0) initialTarget = 1;

                    task.Initialize(so, initialTarget, false);

                    NetworkServer.Spawn(go);
                    // Saved progress is applied only after the object has been spawned on the
                    // network.
                    task.ServerRestoreProgress(progress);

                    // Indexer assignment replaces an existing key instead of throwing, unlike the
                    // Add used in AddTask.
                    _runtimeTasks[task] = so;
                    restored.Add(task);
                }

                // If nothing resolved, ActiveTasks is left untouched, and CreateTasks goes on to
                // generate fresh tasks because the list is still empty.
                if (restored.Count > 0)
                {
                    ServerSetTasks(restored);
                }
            }
            finally
            {
                _suppressPersistence = false;
            }
        }



        /// <summary>
        /// The multiplier grows linearly with completed quota sessions: with the default 0.25 and 2
        /// sessions, 1 + 2 × 0.25 = 1.5. It is 1 when no GameManager exists.
        /// </summary>
        public float GetTaskScoreMultiplier()
        {
            if (GameManager.Instance == null) return 1f;

            int completed = GameManager.Instance.QuotaSessionsCompleted;
            float multiplier = 1f + (completed * additiveScoreMultiplierPerQuota);
            return multiplier;
        }

        public int GetScaledTaskPoints(GameplayTaskSO taskSO)
        {
            float multiplier = GetTaskScoreMultiplier();
            // Mathf.RoundToInt sends halves to the even integer. Base 10 at multiplier 1.25 gives
            // 12.5, which rounds to 12; at 1.5 it gives exactly 15.
            return Mathf.RoundToInt(taskSO.BasePointValue * multiplier);
        }

        public string GetPointValueString(GameplayTask task, Translator translator)
        {
            // An empty string is returned for a task with no definition or with non-positive base
            // points, so zero-point tasks show no reward text.
            if (task?.SourceSO == null || task.SourceSO.BasePointValue <= 0) return "";
            
            int points = GetScaledTaskPoints(task.SourceSO);
            string key = task.SourceSO.RewardLocalisationKey;
            // The translated reward text acts as a format string, and TryFormat fills in the
            // scaled point value.
            return global::Utilities.Utility.TryFormat(translator.Translate(key), points);
        }

        // This method is called on the server when a task is completed
        [Server]
        public void ServerOnTaskCompleted(GameplayTask task)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonTasks::ServerOnTaskCompleted(ZALVIFEN.GameplayTask)' called when server was not active");
                return;
            }
            
            if (task != null && task.SourceSO != null)
            {
                // Add points to store for task completion
                int points = GetScaledTaskPoints(task.SourceSO);
                // Points use the multiplier in effect at the moment of completion, so the same
                // task pays more after further quotas are reached.
                GameManager.Instance.ModifyRoundScore(points);
                Debug.Log(
                    $"[DungeonTasks] Task '{task.SourceSO.name}' completed! Added {points} points to score (base {task.SourceSO.BasePointValue}, quota multiplier {GetTaskScoreMultiplier():F2}).");
            }

            ServerUpdateTaskActivity(); // tasks activation status may change after completion
        }

        // The task activity should be updated only after a task state changes
        [Server]
        public void ServerUpdateTaskActivity()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonTasks::ServerUpdateTaskActivity()' called when server was not active");
                return;
            }
            
            // for every active task update its status since it might depend on other tasks
            foreach (var task in ActiveTasks)
            {
                // Each definition sees the whole ActiveTasks list, so whether one task may be
                // active can depend on the others.
                var canBeActive = task.SourceSO.CanBeActive(ActiveTasks);
                // OnTaskActivated runs only on a task's first activation, guarded by isActivated.
                // A task that goes inactive and later becomes active again does not run it again,
                // though SetActive still follows canBeActive on every pass.
                if (canBeActive && !task.isActivated)
                {
                    task.SourceSO.OnTaskActivated();
                    task.NetworkisActivated = true;
                }

                task.SetActive(canBeActive);
            }
        }

        [Server]
        public int CalculateTotalTaskPoints()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Int32 ZALVIFEN.DungeonTasks::CalculateTotalTaskPoints()' called when server was not active");
                return default;
            }
            
            var total = 0;
            // Counts every active task's scaled points, whether or not it is activated or
            // completed. Two tasks with base 10 and 20 at multiplier 1.5 give 15 + 30 = 45.
            foreach (var task in ActiveTasks)
                if (task != null && task.SourceSO != null)
                    total += GetScaledTaskPoints(task.SourceSO);
            return total;
        }

        [Server]
        public void ServerAddRoomTask(GameplayTaskSO taskSO)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonTasks::ServerAddRoomTask(ZALVIFEN.GameplayTaskSO)' called when server was not active");
                return;
            }
            
            // Nothing is added when the definition refuses creation.
            if (taskSO == null || !taskSO.CanBeCreated()) return;

            // A definition whose TaskId is already active is not added again, so collecting the
            // same room task twice still leaves one task.
            foreach (var task in ActiveTasks)
                if (task != null && task.SourceSO != null && task.SourceSO.TaskId == taskSO.TaskId)
                    return;
            
            var taskObject = Instantiate(gameplayTaskPrefab);
            var newTask = taskObject.GetComponent<GameplayTask>();
            var initialTarget = taskSO.GetInitialTargetProgress();
            // This path passes true as the third Initialize argument, while AddTask and the
            // restore path pass false.
            newTask.Initialize(taskSO, initialTarget, true);
            NetworkServer.Spawn(taskObject);
            ActiveTasks.Add(newTask);
            _runtimeTasks.Add(newTask, taskSO);
            ServerUpdateTaskActivity();
            Debug.Log($"[DungeonTasks] Added collectable task '{taskSO.name}'");
            // Unlike CreateTasks, this saves right after a single addition, so a collected task
            // survives a reload.
            PersistActiveTasksToSave();
        }

        [Server]
        public void SpawnCollectableTasks(DungeonGenerator generator)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonTasks::SpawnCollectableTasks(DungeonGeneration.DungeonGenerator)' called when server was not active");
                return;
            }
            
            // Spawning is skipped when no collectable prefab is set.
            if (collectableTaskPrefab == null) return;
            
            var spawnedCount = 0;
            var uniqueTasks = GetUniqueRoomTasks(generator);
            var (startingPoint, spawnPoints) = GetTaskSpawnPoints(generator);

            // Returns early only when there are no Task points at all. Otherwise, the start room's
            // first Task point takes the first unique definition, and the rest follow in shuffled
            // order.
            if (startingPoint == null && spawnPoints.Count == 0) return;
            
            // Build spawn points: starting point first, then shuffled remainder
            var orderedPoints = new List<Transform>();
            if (startingPoint != null) orderedPoints.Add(startingPoint);
            var shuffledRest = spawnPoints.ToList();
            // Placement is shuffled with the dungeon's randomSeed, whereas CreateTasks draws a
            // fresh random seed for random tasks.
            global::Utilities.Utility.Shuffle(shuffledRest, generator.randomSeed);
            orderedPoints.AddRange(shuffledRest);
            
            // Only as many interactables are placed as there are both definitions and points. With
            // 4 unique tasks and 3 points, the fourth definition gets nothing.
            var spawnCount = Mathf.Min(uniqueTasks.Count, orderedPoints.Count);
            
            for (var i = 0; i < spawnCount; i++)
            {
                var taskSO = uniqueTasks[i];
                var point = orderedPoints[i];
                
                // A definition that cannot be created still uses up its point, so that point stays
                // empty instead of passing to the next definition.
                if (taskSO.CanBeCreated())
                {
                    var interactableObject = Instantiate(collectableTaskPrefab, point.position, point.rotation);
                    var interactable = interactableObject.GetComponent<CollectableTaskInteractable>();
                    if (interactable == null) continue;

                    // The interactable receives the allTasks index, which matches the TaskId
                    // assigned in PreAwake. Definitions not found in allTasks get no interactable.
                    var taskIndex = Array.IndexOf(allTasks, taskSO);
                    if (taskIndex < 0) continue;

                    interactable.Initialize(taskIndex);
                    NetworkServer.Spawn(interactableObject);
                    SpawnedObjectTracker.RegisterObject(interactableObject);
                    // Tracking here lets CleanupExistingTasks destroy these interactables together
                    // with the tasks.
                    _collectableTaskInteractables.Add(interactable);
                    spawnedCount++;
                }
            }

            Debug.Log($"[DungeonTasks] Spawned {spawnedCount} room task interactables");
        }

        /// <summary>
        /// Gathers room task definitions from all dungeon nodes in graph order. Nulls and repeats,
        /// compared by reference, are dropped, so the first room that lists a definition decides
        /// its position.
        /// </summary>
        private List<GameplayTaskSO> GetUniqueRoomTasks(DungeonGenerator generator)
        {
            var uniqueTasks = new List<GameplayTaskSO>();
            var seenTasks = new HashSet<GameplayTaskSO>();
            
            foreach (var node in generator.DungeonGraph)
            {
                // Nodes without RoomData are skipped.
                if (node?.data?.GetComponent<RoomData>() == null) continue;
                var room = node.data.GetComponent<RoomData>();
                if (room.RoomTasks == null || room.RoomTasks.Length == 0) continue;
                
                foreach (var task in room.RoomTasks)
                {
                    if (task != null && !seenTasks.Contains(task))
                    {
                        uniqueTasks.Add(task);
                        seenTasks.Add(task);
                    }
                }
            }
            
            return uniqueTasks;
        }

        /// <summary>
        /// Returns the first Task point of graph node 0 as the starting point, plus every Task
        /// point of every other node. Node 0's other Task points are never used.
        /// </summary>
        private (Transform startingPoint, List<Transform> spawnPoints) GetTaskSpawnPoints(DungeonGenerator generator)
        {
            var allSpawnPoints = new List<Transform>();
            Transform startingPoint = null;
            
            // Start room: use only its starting point (index 0), not other task points
            var startingNode = generator.DungeonGraph[0];
            // The start room counts only if its node carries RoomData; its points are then read
            // from the GameplayRoom component.
            if (startingNode?.data?.GetComponent<RoomData>() != null)
            {
                var gameplayRoom = startingNode.data.GetComponent<GameplayRoom>();
                if (gameplayRoom != null && gameplayRoom.points != null)
                {
                    foreach (var point in gameplayRoom.points)
                    {
                        if (point && point.pointType == RoomPoint.PointType.Task)
                        {
                            // Prefer the actual starting point (first task point in start room)
                            if (startingPoint == null)
                            {
                                startingPoint = point.transform;
                                break; // one per start room is enough
                            }
                        }
                    }
                }
            }
            
            // All other rooms: use all task points
            for (var i = 1; i < generator.DungeonGraph.Count; i++)
            {
                var node = generator.DungeonGraph[i];

                // As with node 0, RoomData is required before GameplayRoom points are read.
                if (node?.data?.GetComponent<RoomData>() == null) continue;
                var gameplayRoom = node.data.GetComponent<GameplayRoom>();
                
                if (gameplayRoom == null || gameplayRoom.points == null) continue;
                
                foreach (var point in gameplayRoom.points)
                {
                    // The implicit bool check also skips destroyed or missing point components.
                    if (point && point.pointType == RoomPoint.PointType.Task)
                        allSpawnPoints.Add(point.transform);
                }
            }
            
            return (startingPoint, allSpawnPoints);
        }
        
        /// <summary>
        /// Builds the run's task list. The first call on an instance tries to restore from the
        /// save; any other call, or a restore that found nothing, destroys existing tasks and picks
        /// new ones. With maxTasks 10 and 4 creatable constants, up to 6 random definitions follow.
        /// </summary>
        [Server]
        public void CreateTasks(DungeonGenerator generator)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonTasks::CreateTasks(DungeonGeneration.DungeonGenerator)' called when server was not active");
                return;
            }

            // Attempt restoration once per instance lifetime
            if (!_restoreAttempted)
            {
                Debug.Log("[DungeonTasks] First CreateTasks call this session → attempting restore from save");
                TryRestoreActiveTasksFromSave();
                // Set after the attempt, so every later call regenerates, even if this restore
                // produced nothing.
                _restoreAttempted = true;

                // A successful restore keeps the restored tasks and skips saving, because the save
                // already holds them.
                if (ActiveTasks != null && ActiveTasks.Count > 0)
                {
                    Debug.Log("[DungeonTasks] Restore succeeded → skipping CreateTasks generation");
                    return;
                }
            }

            // This also destroys interactables from SpawnCollectableTasks, so placing them before
            // this call would remove them again.
            CleanupExistingTasks();
            var newTasks = new List<GameplayTask>();

            // Constant tasks
            foreach (var taskSO in constantTasks)
            {
                // Constant tasks count toward maxTasks too, so they alone can fill the cap.
                if (taskSO != null && taskSO.CanBeCreated())
                {
                    AddTask(taskSO, ref newTasks);
                    if (newTasks.Count >= maxTasks)
                        break;
                }
            }

            // Random tasks
            var shuffledRandomTasks = (GameplayTaskSO[])randomTasks.Clone();
            // Cloning leaves the serialized randomTasks order untouched. A fresh seed on each call
            // means the random picks differ between runs.
            var seed = UnityEngine.Random.Range(0, int.MaxValue);
            global::Utilities.Utility.Shuffle(shuffledRandomTasks, seed);

            foreach (var taskSO in shuffledRandomTasks)
            {
                if (newTasks.Count >= maxTasks)
                    break;

                if (taskSO != null && taskSO.CanBeCreated())
                {
                    AddTask(taskSO, ref newTasks);
                    if (newTasks.Count >= maxTasks)
                        break;
                }
            }

            // Server-side initialization
            ServerSetTasks(newTasks);

            // Saved after ServerSetTasks so that the stored string matches the new list.
            PersistActiveTasksToSave();
        }

        [Server]
        public void CleanupExistingTasks()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonTasks::CleanupExistingTasks()' called when server was not active");
                return;
            }
            
            // For each task, its definition is looked up in _runtimeTasks so it can drop its
            // progress-event subscriptions before the object is destroyed.
            foreach (var task in ActiveTasks)
            {
                if (task != null)
                {
                    // Unsubscribe from progress events via TaskSO
                    if (_runtimeTasks.TryGetValue(task, out var taskSO)) taskSO.UnsubscribeFromProgressEvents(task);
                    NetworkServer.Destroy(task.gameObject);
                }
            }

            // ActiveTasks and _runtimeTasks are emptied together to keep the mapping aligned with
            // the synced list.
            ActiveTasks.Clear();
            _runtimeTasks.Clear();

            // Cleanup collectable task interactables
            foreach (var interactable in _collectableTaskInteractables)
            {
                if (interactable != null)
                {
                    NetworkServer.Destroy(interactable.gameObject);
                }
            }
            _collectableTaskInteractables.Clear();
        }

        // Clears collected room tasks so the player can get a new one when entering a new room.
        // Called at round end to reset for the next round.
        [Server]
        public void ServerClearCollectedTasks()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonTasks::ServerClearCollectedTasks()' called when server was not active");
                return;
            }
            
            // Removals are gathered first, because removing from ActiveTasks while iterating it
            // would break the foreach.
            var toRemove = new List<GameplayTask>();

            foreach (var task in ActiveTasks)
            {
                if (task == null) continue;
                
                // Remove task ONLY if it was collected
                if (task.wasCollected)
                {
                    toRemove.Add(task);
                }
            }

            foreach (var task in toRemove)
            {
                // Unsubscribe from progress events via TaskSO
                if (_runtimeTasks.TryGetValue(task, out var taskSO)) taskSO.UnsubscribeFromProgressEvents(task);
                // A removed task leaves both ActiveTasks and _runtimeTasks before its network
                // object is destroyed.
                ActiveTasks.Remove(task);
                _runtimeTasks.Remove(task);
                NetworkServer.Destroy(task.gameObject);
            }

            // Activity is recomputed only when something was removed, since remaining tasks may
            // depend on the ones taken away.
            if (toRemove.Count > 0)
            {
                Debug.Log($"[DungeonTasks] Cleared {toRemove.Count} collected task(s) at round end");
                ServerUpdateTaskActivity();
            }
        }

        // persist the current task list on the server whenever a task state changes
        [ServerCallback]
        private void OnTaskStateChanged(GameplayTask task)
        {
            if (!NetworkServer.active)
                return;

            // Ignore intermediate updates during restore to avoid mid-batch saves
            if (!_suppressPersistence)
            {
                PersistActiveTasksToSave();
            }
        }



        // generate a string that shows all the tasks with their current progress
        public string GetTasksProgressString()
        {
            // Reads the synced ActiveTasks, so this runs on clients as well as the server.
            if (ActiveTasks.Count == 0)
                return "No active tasks.";
            
            Translator translator = null;
            if (Service.Get(out LocalisationManager localisationManager))
                translator = localisationManager.CurrentTranslator;
            // Without a translator, a fixed message is returned instead of any task text.
            if (translator == null) return "Localisation missing.";
            
            var tasks = new StringBuilder();
            tasks.AppendLine("<b>Objectives</b>");
            tasks.AppendLine();
            // OrderBy on the bool puts tasks that are not activated (false) first, and Reverse
            // then lists activated tasks first. Because OrderBy is stable, each group appears in
            // reverse ActiveTasks order.
            foreach (var task in ActiveTasks.OrderBy(t => t != null && t.isActivated).Reverse().ToList())
                if (task != null)
                    tasks.AppendLine(task.GetFormattedString(translator));
            return tasks.ToString();
        }

        public string GetProgressedTasksString()
        {
            if (ActiveTasks.Count == 0)
                return "No tasks completed.";

            Translator translator = null;
            if (Service.Get(out LocalisationManager localisationManager))
                translator = localisationManager.CurrentTranslator;
            if (translator == null) return "Localisation missing.";

            var sb = new StringBuilder();
            // Only tasks with progress above zero are listed, in ActiveTasks order and without a
            // heading. The result is empty when the list has tasks but none have progressed.
            foreach (var task in ActiveTasks.Where(t => t != null && t.CurrentProgress > 0).ToList())
                if (task != null)
                    sb.AppendLine(task.GetFormattedString(translator));
            return sb.ToString();
        }

        // Targeted client toast: completed task in runtime order
        public void ClOnTaskCompleted(GameplayTask task)
        {
            // Tasks without an object or a definition produce no toast.
            if (task == null) return;

            var so = task.SourceSO;
            if (so == null) return;

            // Avoid dereferencing UI/round UI if it's missing (helps reduce NRE spam)
            if (UIManager.Instance == null || UIManager.Instance.uiGame == null || UIManager.Instance.uiGame.uiGameRound == null)
                return;

            // No toast is shown when localisation or the current translator is unavailable.
            if (Service.Get(out LocalisationManager localisationManager) && localisationManager.CurrentTranslator != null)
            {
                var translator = localisationManager.CurrentTranslator;
                // With CollapseMessages, the task object's instance id becomes the collapse key
                // passed to the round UI; other definitions pass -1.
                int collapseKey = so.CollapseMessages ? task.GetInstanceID() : -1;

                // The points text comes from the task's own GetPointValueString.
                var pointsText = task.GetPointValueString(translator);
                var clMessageType = translator.Translate(taskCompleteTranslationKey);
                var clMessageText = task.GetTaskName(translator);
                UIManager.Instance.uiGame.uiGameRound.ShowTaskCompleteMessage(
                    clMessageText,
                    clMessageType,
                    pointsText,
                    collapseKey);
            }
        }

        /// <summary>
        /// With the default 0.25, zero completed quota sessions give 1x and four give 2x.
        /// </summary>
        [Header("Configuration")]
        [Tooltip("Score multiplier added per quota reached (e.g. 0.1 = quota 1: 1x, quota 2: 1.1x, quota 3: 1.2x).")]
        [SerializeField] private float additiveScoreMultiplierPerQuota = 0.25f;

        [Header("Active Tasks")]
        [SerializeField]public GameplayTaskSO[] constantTasks;
        [SerializeField]public GameplayTaskSO[] randomTasks;
        [SerializeField]public GameplayTaskSO[] collectableTasks;
        /// <summary>
        /// Caps the combined count of constant and random tasks chosen by CreateTasks; room tasks
        /// added later through ServerAddRoomTask are not limited by it.
        /// </summary>
        [SerializeField][Min(1)] private int maxTasks = 10;

        [Header("References")]
        [SerializeField] private GameObject gameplayTaskPrefab;
        [SerializeField] private GameObject collectableTaskPrefab;

        [Header("Translation Keys")]
        [SerializeField] private string taskCompleteTranslationKey = "TASK_COMPLETE";

        /// <summary>
        /// The server changes this list, and Mirror mirrors it to clients, where the progress
        /// strings read it.
        /// </summary>
        public readonly SyncList<GameplayTask> ActiveTasks = new SyncList<GameplayTask>();
        
        // Runtime mapping: GameplayTask instance -> GameplayTaskSO (server-side only)
        private readonly Dictionary<GameplayTask, GameplayTaskSO> _runtimeTasks = new Dictionary<GameplayTask, GameplayTaskSO>();
        
        // Collectable task interactables spawned in rooms
        private readonly List<CollectableTaskInteractable> _collectableTaskInteractables = new List<CollectableTaskInteractable>();
        /// <summary>
        /// Built in PreAwake; each definition's index here is its TaskId.
        /// </summary>
        private GameplayTaskSO[] allTasks;

        // Restore-once-per-instance guard
        private bool _restoreAttempted;

        // Persistence suppression flag (prevents touching SaveManager during restore batching)
        private bool _suppressPersistence;

        // =================== SAVE KEYS ===================
        
        private const string SAVE_KEY_TASKS_ACTIVE = "DUNGEON.TASKS.ACTIVE";

        
        /// <summary>
        /// Spawns a task for the definition and records it in the caller's list and in
        /// _runtimeTasks. It does not touch ActiveTasks, which ServerSetTasks fills afterward.
        /// </summary>
        private void AddTask(GameplayTaskSO taskSO, ref List<GameplayTask> newTasks)
        {
            // create gameobject with gameplaytask component on server
            var taskObject = Instantiate(gameplayTaskPrefab);
            var newTask = taskObject.GetComponent<GameplayTask>();
            var initialTargetProgress = taskSO.GetInitialTargetProgress();
            newTask.Initialize(taskSO, initialTargetProgress, false);
            NetworkServer.Spawn(taskObject);
            newTasks.Add(newTask);
                
            // Register the runtime mapping
            _runtimeTasks.Add(newTask, taskSO);
        }
    }
}
