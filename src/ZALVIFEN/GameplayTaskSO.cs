/*
 * Shared base for task assets. It holds inspector-configured localisation keys, the point value,
 * message flags and an optional fixed target. Subclasses supply the creation rule, the target
 * calculation and the subscribe/unsubscribe pair that links a runtime GameplayTask to game events.
 */
using System.Collections.Generic;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    public abstract class GameplayTaskSO : ScriptableObject
    {
        [Header("Task Info")]
        [SerializeField]
        protected string nameLocalisationKey;

        [Tooltip("e.g. 'Solve {0}/{1} puzzles.' Use {0} for current and {1} for target progress.")]
        [SerializeField]
        protected string descriptionLocalisationKey;

        [SerializeField]
        protected string rewardLocalisationKey = "TASK_REWARD_FORMAT";

        [Header("Settings")]
        [Tooltip("The score value this task contributes to the win condition when completed.")]
        [SerializeField]
        protected int pointValue = 100;

        [Tooltip("When the task is updated with new progress, show a task message.")]
        [SerializeField]
        protected bool showChangedMessage = true;

        [Tooltip("Only show a single task message, new messages will overwrite the previous message.")]
        [SerializeField]
        protected bool collapseMessages = true;

        [Header("Target Progress")]
        [Tooltip("Set to 0 to calculate dynamically at runtime.")]
        [SerializeField]
        protected int targetProgressOverride;

        /// <summary>
        /// Assigned from outside; nothing in this class reads or sets it.
        /// </summary>
        public int TaskId { get; set; }

        public int BasePointValue => pointValue;

        public bool ShowChangedMessage => showChangedMessage;

        public bool CollapseMessages => collapseMessages;

        public string NameLocalisationKey => nameLocalisationKey;

        public string DescriptionLocalisationKey => descriptionLocalisationKey;

        public string RewardLocalisationKey => rewardLocalisationKey;

        /// <summary>
        /// Subclasses override this to format extra values into the translated name.
        /// </summary>
        public virtual string GetLocalisedTaskName(Translator translator)
        {
            return translator.Translate(nameLocalisationKey);
        }

        public string GetLocalisedDescription(Translator translator, int currentProgress, int targetProgress)
        {
            string template = translator.Translate(descriptionLocalisationKey);
            // Passes currentProgress and targetProgress as format arguments 0 and 1, matching the
            // {0}/{1} placeholders the description key's tooltip asks for.
            return Utility.TryFormat(template, currentProgress, targetProgress);
        }

        public abstract bool CanBeCreated();

        /// <summary>
        /// The default allows the task whatever other tasks are in the list.
        /// </summary>
        public virtual bool CanBeActive(IReadOnlyList<GameplayTask> allTasks)
        {
            return true;
        }

        public virtual void OnTaskActivated() { }

        public virtual int GetInitialTargetProgress()
        {
            // A positive override wins over CalculateTargetProgress; zero or a negative value
            // falls through to the subclass calculation. Example: an override of 4 returns 4
            // without calling CalculateTargetProgress.
            if (targetProgressOverride > 0)
            {
                return targetProgressOverride;
            }

            return CalculateTargetProgress();
        }

        protected abstract int CalculateTargetProgress();

        /// <summary>
        /// Pairs with UnsubscribeFromProgressEvents, which receives the same task so the handlers
        /// attached here can be detached.
        /// </summary>
        public abstract void SubscribeToProgressEvents(GameplayTask runtimeTask);

        public abstract void UnsubscribeFromProgressEvents(GameplayTask runtimeTask);
    }
}
