/*
 * Mirrors the progress reported by stream components into the runtime task instead of counting
 * events, with streamDuration as the target. Activation resets every stream component found, so
 * progress starts from their reset state. The handler stored on the task lets unsubscribe detach
 * it from the static server progress event.
 */
using System;
using UnityEngine;
using Mirror;
using System.Collections.Generic;

namespace ZALVIFEN
{
    [CreateAssetMenu(
        fileName = "NewMaintainStreamTask",
        menuName = "ZALVIFEN/Tasks/Maintain Stream Task"
    )]
    public class MaintainStreamTaskSO : GameplayTaskSO
    {
        [SerializeField]
        private int streamDuration = 30;

        public override bool CanBeCreated()
        {
            return true;
        }

        /// <summary>
        /// Same result as the base: no condition on other tasks.
        /// </summary>
        public override bool CanBeActive(IReadOnlyList<GameplayTask> allTasks)
        {
            return true;
        }

        protected override int CalculateTargetProgress()
        {
            return streamDuration;
        }

        public override void OnTaskActivated()
        {
            // Runs on activation so a component's earlier progress does not carry into this task.
            foreach (var component in FindObjectsByType<MaintainStreamComponent>(FindObjectsSortMode.None))
            {
                component.ResetProgress();
            }
        }

        public override void SubscribeToProgressEvents(GameplayTask runtimeTask)
        {
            Action<MaintainStreamComponent, int> handler = (target, progress) =>
            {
                if (!GameManager.Instance.RoundPlaying)
                {
                    return;
                }

                if (runtimeTask != null && !runtimeTask.isCompleted)
                    runtimeTask.SetProgress(progress);
            };

            runtimeTask.SetProgressHandler(handler);
            MaintainStreamComponent.OnServerProgress += handler;
        }

        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            if (runtimeTask.GetProgressHandler() is Action<MaintainStreamComponent, int> delegateRef)
            {
                MaintainStreamComponent.OnServerProgress -= delegateRef;
                runtimeTask.SetProgressHandler(null);
            }
        }
    }
}
