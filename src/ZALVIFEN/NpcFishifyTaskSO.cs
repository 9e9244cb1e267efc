/*
 * Counts NPCs turned into fish during a playing round toward targetCount, skipping NPCs that do
 * not count toward tasks. The handler is kept on the runtime task and subscribed to
 * NpcBehaviour.OnFishifiedAction. This lets the unsubscribe call remove the same delegate.
 */
using System;
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(
        fileName = "NpcFishifyTaskSO",
        menuName = "ZALVIFEN/Tasks/Npc Fishify Task"
    )]
    public class NpcFishifyTaskSO : GameplayTaskSO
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
            Action<NpcBehaviour> handler = (npc) =>
            {
                if (!GameManager.Instance.RoundPlaying)
                {
                    return;
                }

                // NPCs with CountTowardsTasks off leave progress unchanged.
                if (!npc.CountTowardsTasks)
                {
                    return;
                }

                if (runtimeTask != null)
                    runtimeTask.AdvanceProgress();
            };

            runtimeTask.SetProgressHandler(handler);
            NpcBehaviour.OnFishifiedAction += handler;
        }

        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            // Only a stored handler of the single-NPC delegate type is detached, after which the
            // task's stored handler is cleared.
            if (runtimeTask.GetProgressHandler() is Action<NpcBehaviour> delegateRef)
            {
                NpcBehaviour.OnFishifiedAction -= delegateRef;
                runtimeTask.SetProgressHandler(null);
            }
        }
    }
}
