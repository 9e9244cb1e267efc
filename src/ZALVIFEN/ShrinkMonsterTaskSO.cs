/*
 * Counts NPCs shrunk during a playing round toward targetCount, ignoring NPCs flagged as not
 * counting toward tasks. The handler subscribes to NpcBehaviour.OnShrunk. It is kept on the
 * runtime task so unsubscribe can remove that same delegate.
 */
using System;
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "NewShrinkMonsterTask", menuName = "ZALVIFEN/Tasks/Shrink Monster Task")]
    public class ShrinkMonsterTaskSO : GameplayTaskSO
    {
        [Header("Configuration")]
        [SerializeField]
        private int targetCount = 3;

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
            Action<NpcBehaviour> handler = (npc) =>
            {
                if (!GameManager.Instance.RoundPlaying)
                {
                    return;
                }

                if (!npc.CountTowardsTasks)
                {
                    return;
                }

                // Shrinks after completion skip AdvanceProgress.
                if (runtimeTask != null && !runtimeTask.isCompleted)
                    runtimeTask.AdvanceProgress();
            };

            runtimeTask.SetProgressHandler(handler);
            NpcBehaviour.OnShrunk += handler;
        }

        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            // A stored handler of another type, or no handler, leaves OnShrunk untouched.
            if (runtimeTask.GetProgressHandler() is Action<NpcBehaviour> delegateRef)
            {
                NpcBehaviour.OnShrunk -= delegateRef;
                runtimeTask.SetProgressHandler(null);
            }
        }
    }
}
