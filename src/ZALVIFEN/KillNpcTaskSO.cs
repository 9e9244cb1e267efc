/*
 * Counts NPC kills during a playing round toward a fixed targetCount, ignoring NPCs flagged as not
 * counting toward tasks. The kill handler is kept on the runtime task. This lets the unsubscribe
 * step remove that exact delegate from the static NpcBehaviour.OnKilled event.
 */
using Mirror;
using System;
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "NewKillNpcTask", menuName = "ZALVIFEN/Tasks/Kill NPC Task")]
    public class KillNpcTaskSO : GameplayTaskSO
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
            Action<NpcBehaviour, NetworkIdentity> handler = (npc, source) =>
            {
                if (!GameManager.Instance.RoundPlaying)
                {
                    return;
                }

                if (!npc.CountTowardsTasks)
                {
                    return;
                }

                // Once the task is complete, further kills skip AdvanceProgress.
                if (runtimeTask != null && !runtimeTask.isCompleted)
                    runtimeTask.AdvanceProgress();
            };

            runtimeTask.SetProgressHandler(handler);
            NpcBehaviour.OnKilled += handler;
        }

        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            // Only a stored handler of the kill-event delegate type is removed, and the task's
            // stored handler is then cleared.
            if (runtimeTask.GetProgressHandler() is Action<NpcBehaviour, NetworkIdentity> delegateRef)
            {
                NpcBehaviour.OnKilled -= delegateRef;
                runtimeTask.SetProgressHandler(null);
            }
        }
    }
}
