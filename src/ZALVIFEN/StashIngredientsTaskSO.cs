/*
 * Counts ingredients stashed during a playing round toward targetCount, whichever ingredient was
 * stashed. The handler listens to PropIngredient.OnIngredientStashed. It is stored on the runtime
 * task so unsubscribe can remove the same delegate.
 */
using System;
using UnityEngine;
using Mirror;

namespace ZALVIFEN
{
    [CreateAssetMenu(
        fileName = "NewStashIngredientsTask",
        menuName = "ZALVIFEN/Tasks/Stash Ingredients Task"
    )]
    public class StashIngredientsTaskSO : GameplayTaskSO
    {
        [Header("Configuration")]
        [SerializeField]
        private int targetCount = 5;

        public override bool CanBeCreated()
        {
            return true;
        }

        protected override int CalculateTargetProgress()
        {
            return targetCount;
        }

        public override void SubscribeToProgressEvents(GameplayTask runtimeTask)
        {
            Action<PropIngredient> handler = (_) =>
            {
                if (!GameManager.Instance.RoundPlaying)
                {
                    return;
                }

                // Stashes after completion skip AdvanceProgress.
                if (runtimeTask != null && !runtimeTask.isCompleted)
                    runtimeTask.AdvanceProgress();
            };

            runtimeTask.SetProgressHandler(handler);
            PropIngredient.OnIngredientStashed += handler;
        }

        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            // Only a stored handler of the ingredient delegate type is detached.
            if (runtimeTask.GetProgressHandler() is Action<PropIngredient> delegateRef)
            {
                PropIngredient.OnIngredientStashed -= delegateRef;
                runtimeTask.SetProgressHandler(null);
            }
        }
    }
}
