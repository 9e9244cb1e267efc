/*
 * Counts helmet removals from guards as progress, with the target set to a fraction of the guards
 * in the scene. The handler is stored on the runtime task through SetProgressHandler. This lets
 * UnsubscribeFromProgressEvents find the same delegate and detach it from the static helmet event.
 */
using System;
using UnityEngine;
using ZALVIFEN.Npc.Guard;

namespace ZALVIFEN
{
    [CreateAssetMenu(
        fileName = "GuardRemoveHelmetTaskSO",
        menuName = "ZALVIFEN/Tasks/Guard Remove Helmet Task"
    )]
    public class GuardRemoveHelmetTaskSO : GameplayTaskSO
    {
        [Header("Configuration")]
        [SerializeField]
        [Range(0f, 1f)]
        private float percentageToComplete = 0.5f;

        public override bool CanBeCreated()
        {
            return true;
        }

        protected override int CalculateTargetProgress()
        {
            var total = GetNpcGuardCount();
            // RoundToInt sends halves to the even integer: 5 guards at 0.5 gives 2.5, which rounds
            // to 2.
            var maxCount = Mathf.RoundToInt(total * percentageToComplete);

            // Keeps the target at least 1, so a scene with no guards still asks for one removal.
            return Mathf.Max(1, maxCount);
        }

        public override void SubscribeToProgressEvents(GameplayTask runtimeTask)
        {
            Action<GuardStateMachine> handler = (guard) =>
            {
                if (!GameManager.Instance.RoundPlaying)
                {
                    return;
                }

                // Progress counts only when the guard reports its helmet as removed at the time of
                // the event.
                if (runtimeTask != null && guard.helmetRemoved)
                    runtimeTask.AdvanceProgress();
            };

            runtimeTask.SetProgressHandler(handler);
            GuardStateMachine.OnHelmetRemovedEvent += handler;
        }

        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            // If no handler is stored, or it has another delegate type, the event is left
            // untouched.
            if (
                runtimeTask.GetProgressHandler() is Action<GuardStateMachine> delegateRef
            )
            {
                GuardStateMachine.OnHelmetRemovedEvent -= delegateRef;
                runtimeTask.SetProgressHandler(null);
            }
        }

        private int GetNpcGuardCount()
        {
            // Counts only the active guards present when the target is computed; guards that
            // appear later do not raise it.
            var guards = FindObjectsByType<GuardStateMachine>(
                FindObjectsInactive.Exclude,
                FindObjectsSortMode.None
            );

            return guards.Length;
        }
    }
}
