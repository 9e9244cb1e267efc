/*
 * Counts pawn revives reported by GameManager.OnPlayerRevived during a playing round, up to
 * targetCount. Any revive counts, since the handler ignores which pawn was revived. The handler is
 * stored on the runtime task so unsubscribe can remove the same delegate.
 */
using UnityEngine;
using Mirror;
using System;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "NewRevivePawnTask", menuName = "ZALVIFEN/Tasks/Revive Pawn Task")]
    public class RevivePawnTaskSO : GameplayTaskSO
    {
        [Header("Configuration")]
        [SerializeField]
        private int targetCount = 1;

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
            Action<Pawn> handler = (revived) =>
            {
                if (!GameManager.Instance.RoundPlaying)
                {
                    return;
                }

                // Revives after completion skip AdvanceProgress.
                if (runtimeTask != null && !runtimeTask.isCompleted)
                    runtimeTask.AdvanceProgress();
            };

            runtimeTask.SetProgressHandler(handler);
            GameManager.OnPlayerRevived += handler;
        }

        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            // Only a stored handler of the revive delegate type is detached.
            if (runtimeTask.GetProgressHandler() is Action<Pawn> delegateRef)
            {
                GameManager.OnPlayerRevived -= delegateRef;
                runtimeTask.SetProgressHandler(null);
            }
        }
    }
}
