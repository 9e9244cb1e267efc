/*
 * Tracks one networked gameplay task: the server sets its definition id, target and progress, and
 * Mirror SyncVars carry those values to clients. On clients the synced id is turned into a
 * GameplayTaskSO through DungeonTasks, either in OnStartClient, in the id hook, or lazily on the
 * first SourceSO read. SetActive subscribes or unsubscribes the task with its definition's
 * progress events, and progress changes count only while the task is active and not completed. The
 * SyncVar hooks raise static events, chiefly OnTaskStateChanged, which UI listeners use to redraw;
 * reaching the target marks completion and reports it to DungeonTasks on the server.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class GameplayTask : NetworkBehaviour
    {
        /// <summary>
        /// Gets or sets the ScriptableObject instance that defines the gameplay task's properties, such as its type and
        /// associated rewards.
        /// </summary>
        /// <remarks>If the SourceSO is <see langword="null"/>, the property will attempt to retrieve it
        /// the first time it is accessed and attempts to initialize directly from a TaskSOId.</remarks>
        public GameplayTaskSO SourceSO
        {
            // Reading this property can resolve the definition and so raise OnTaskStateChanged
            // from inside the getter.
            get
            {
                if (_sourceSO == null)
                    TryInitializeSourceSO();
                return _sourceSO;
            }
            private set
            {
                _sourceSO = value;
            }
        }
        /// <summary>
        ///  A GameplayTask is considered completed when the CurrentProgress reaches the TargetProgress.
        /// </summary>
        public int CurrentProgress => _currentProgress;
        public int TargetProgress => _targetProgress;


        /// <summary>
        /// Hooks run on clients when the server changes a value; completion events are raised only
        /// once the definition is resolved.
        /// </summary>
        [SyncVar(hook = nameof(OnTaskCompleted))]
        public bool isCompleted = false;
        [SyncVar(hook = nameof(OnTaskChangedBool))]
        public bool isActivated = false;
        [SyncVar(hook = nameof(OnIsActiveChanged))]
        public bool isActive = false;
        /// <summary>
        /// -1 means no definition is assigned yet; TryInitializeSourceSO ignores negative ids.
        /// </summary>
        [SyncVar(hook = nameof(OnTaskSOIdChanged))]
        private int _taskSOId = -1;
        [SyncVar(hook = nameof(OnTaskProgressChanged))]
        private int _currentProgress = 0;
        [SyncVar(hook = nameof(OnTaskTargetProgressChanged))]
        private int _targetProgress = 0;
        [SyncVar(hook = nameof(OnWasCollectedChanged))]
        public bool wasCollected = false;

        /// <summary>
        /// Reads and writes the same SyncVar field, so a server-side write replicates like any
        /// other.
        /// </summary>
        public bool NetworkisActivated
        {
            get => isActivated;
            set => isActivated = value;
        }


        GameplayTaskSO _sourceSO;
        /// <summary>
        /// Held only for other code; this class stores it and returns it through SetProgressHandler
        /// and GetProgressHandler.
        /// </summary>
        System.Delegate _progressHandler;


        /// <summary>
        /// These events are static, so subscribers hear from every task instance and must
        /// unsubscribe themselves.
        /// </summary>
        public static event System.Action<GameplayTask> OnTaskStateChanged;
        public static event System.Action<GameplayTask> OnTaskCompletedChanged;
        public static event System.Action<GameplayTask, bool> OnTaskActivityChanged;


        public override void OnStartClient()
        {
            base.OnStartClient();
            TryInitializeSourceSO(); // Try to initialize SourceSO from synced TaskSOId
            // Raised even if the definition could not be resolved, so listeners can show the task
            // as it stands.
            OnTaskStateChanged?.Invoke(this);
        }


        [Server]
        public void Initialize(GameplayTaskSO so, int targetProgress, bool wasCollected = false)
        {
            SourceSO = so;
            _taskSOId = so.TaskId;
            _targetProgress = targetProgress;
            _currentProgress = 0;
            isCompleted = false;
            isActive = false;
            isActivated = false;
            this.wasCollected = wasCollected;
        }


        void TryInitializeSourceSO()
        {
            if (_sourceSO != null || _taskSOId < 0) return; // Already initialized or no valid ID

            // Returning leaves _sourceSO null, so the next SourceSO read tries again.
            if (DungeonTasks.Instance == null)
            {
                return;
            }

            _sourceSO = DungeonTasks.Instance.GetTaskSO(_taskSOId);

            if (_sourceSO != null)
            {
                // Covers a definition resolved after isCompleted already synced, when the
                // completion hook could not raise its events.
                if(isCompleted) OnTaskCompletedChanged?.Invoke(this);
                OnTaskStateChanged?.Invoke(this);
            }
            else
            {
                Debug.LogError($"[GameplayTask] Could not find GameplayTaskSO with ID {_taskSOId}.", this);
            }
        }

        /// <summary>
        /// Unsubscribes or re-subscribes the task's internal handlers to the appropriate events on server and client.  
        /// </summary>
        [Server]
        public void SetActive(bool active)
        {
            if (isActive == active) return; // Already in the requested state

            // The SourceSO read may resolve the definition; without one the state stays unchanged.
            if (SourceSO == null) return;
            isActive = active;

            // Subscription follows isActive, and the equality check above keeps it from happening
            // twice.
            if (isActive)
                SourceSO.SubscribeToProgressEvents(this);
            else
                SourceSO.UnsubscribeFromProgressEvents(this);
        }

        /// <summary>
        /// Advances the task's progress by a specified amount.
        /// </summary>
        /// <param name="amount">The amount of progress to add. The default is 1.</param>
        [Server]
        public void AdvanceProgress(int amount = 1)
        {
            // Goes through SetProgress so clamping and completion apply: current 3, target 5,
            // amount 4 gives SetProgress(7), clamped to 5, which completes the task.
            SetProgress(_currentProgress + amount);
        }

        [Server]
        public void RescindProgress(int amount = 1)
        {
            if (isCompleted || !isActive) return;
            // Floored at zero: current 2, amount 5 gives 0. Completed tasks are skipped, so this
            // never reopens one.
            _currentProgress = Mathf.Max(_currentProgress - amount, 0);
        }

        [Server]
        public void SetProgress(int progress)
        {
            if (isCompleted || !isActive) return;
            // Capped at the target; with a target of 0, any call completes the task.
            _currentProgress = Mathf.Min(progress, _targetProgress);
            if (_currentProgress >= _targetProgress)
            {
                isCompleted = true;
                // Assumes DungeonTasks.Instance exists here, unlike the null checks elsewhere.
                DungeonTasks.Instance.ServerOnTaskCompleted(this);
            }
        }

        [Server]
        public void ServerRestoreProgress(int progress)
        {
            // Skips the active and completed checks and does not notify DungeonTasks; it can clear
            // isCompleted. Progress 8 with target 5 gives 5 and completed, -2 gives 0.
            _currentProgress = Mathf.Clamp(progress, 0, _targetProgress);
            isCompleted = _currentProgress >= _targetProgress;
        }


        #region Hooks

        private void OnTaskSOIdChanged(int oldValue, int newValue)
        {
            // Clients store the new id before resolving so TryInitializeSourceSO reads it; the
            // server already holds it.
            if (!isServer)
                _taskSOId = newValue;
            TryInitializeSourceSO(); // Try to initialize SourceSO when taskSOId changes
        }
        private void OnIsActiveChanged(bool oldValue, bool newValue)
        {
            if (!isServer)
                isActive = newValue;
            OnTaskActivityChanged?.Invoke(this, newValue);
            OnTaskStateChanged?.Invoke(this);
        }

        private void OnTaskChangedBool(bool oldValue, bool newValue)
        {
            OnTaskStateChanged?.Invoke(this);
        }

        private void OnTaskCompleted(bool oldValue, bool newValue)
        {
            if (!isServer)
                isCompleted = newValue;
            if (SourceSO != null)
            {
                OnTaskCompletedChanged?.Invoke(this);
                OnTaskStateChanged?.Invoke(this);
            }
        }

        private void OnTaskTargetProgressChanged(int oldValue, int newValue)
        {
            OnTaskStateChanged?.Invoke(this);
        }

        private void OnTaskProgressChanged(int oldValue, int newValue)
        {
            // A message is shown only if the definition asks for one and the game round UI exists.
            if(SourceSO != null && SourceSO.ShowChangedMessage)
                if (UIManager.Instance != null && UIManager.Instance.uiGame != null && UIManager.Instance.uiGame.uiGameRound != null)
                {
                    // Passes this object's instance id when CollapseMessages is set, and -1
                    // otherwise.
                    int hash = SourceSO.CollapseMessages ? this.GetInstanceID() : -1;
                    if (Service.Get<LocalisationManager>(out var localisationManager))
                    {
                        Translator translator = localisationManager.CurrentTranslator;
                        UIManager.Instance.uiGame.uiGameRound.ShowTaskMessage(SourceSO.GetLocalisedTaskName(translator), GetProgressString(), GetPointValueString(translator), hash);
                    }
                }

            OnTaskStateChanged?.Invoke(this);
        }

        private void OnWasCollectedChanged(bool oldValue, bool newValue)
        {
            OnTaskStateChanged?.Invoke(this);
        }

        #endregion


        /// <summary>
        /// Builds TextMeshPro rich text: a completed task is struck through, an inactive unfinished
        /// one is grey, e.g. "&lt;color=grey&gt;Find key&lt;/color&gt;".
        /// </summary>
        public string GetFormattedString(Translator translator)
        {
            string completePrefix = isCompleted ? "<s>" : "";
            string completeSuffix = isCompleted ? "</s>" : "";
            string colorPrefix = "";
            string colorSuffix = "";
            if (!isCompleted && !isActive)
            {
                colorPrefix = "<color=grey>";
                colorSuffix = "</color>";
            }

            string output = SourceSO != null ? SourceSO.GetLocalisedDescription(translator, _currentProgress, _targetProgress) : "Null Task";
            return colorPrefix + completePrefix + output + completeSuffix + colorSuffix;
        }

        public string GetTaskName(Translator translator)
        {
            return SourceSO != null ? SourceSO.GetLocalisedTaskName(translator) : "Null Task";
        }

        public string GetPointValueString(Translator translator)
        {
            // Empty when either the definition or DungeonTasks is missing.
            return (SourceSO != null && DungeonTasks.Instance != null) ? DungeonTasks.Instance.GetPointValueString(this, translator) : "";
        }

        public string GetProgressString()
        {
            // E.g. "3 / 5".
            return _currentProgress + " / " + _targetProgress;
        }

        public void SetProgressHandler(System.Delegate handler)
        {
            _progressHandler = handler;
        }
        public System.Delegate GetProgressHandler()
        {
            return _progressHandler;
        }


        /// <summary>
        /// Local only and not synced, so each client tracks it separately.
        /// </summary>
        public bool HasBeenSeen { get; private set; } = false;


        public void MarkAsSeen()
        {
            HasBeenSeen = true;
        }
    }
}
