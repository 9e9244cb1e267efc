/*
 * Counts player pawn deaths during a playing round, but only when the killer is a registered
 * player. The handler listens to GameManager.OnPlayerKilled. It is stored on the runtime task so
 * the matching unsubscribe can remove it.
 */
using System;
using UnityEngine;
using Mirror;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "NewKillPawnTask", menuName = "ZALVIFEN/Tasks/Kill Pawn Task")]
    public class KillPawnTaskSO : GameplayTaskSO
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
            Action<Pawn, uint> handler = (victim, killer) =>
            {
                if (!GameManager.Instance.RoundPlaying)
                {
                    return;
                }

                // The killer id arrives as a uint and is cast to int to look up playersByPlayerId.
                // For example, killer 3 counts when player id 3 is registered, while an id missing
                // from the dictionary is ignored.
                var hasKiller = GameManager.Instance.playersByPlayerId.ContainsKey((int)killer);

                if (!hasKiller)
                {
                    return;
                }

                if (runtimeTask != null && !runtimeTask.isCompleted)
                    runtimeTask.AdvanceProgress();
            };

            runtimeTask.SetProgressHandler(handler);
            GameManager.OnPlayerKilled += handler;
        }

        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            // Nothing is removed unless the stored handler has the player-killed delegate type.
            if (runtimeTask.GetProgressHandler() is Action<Pawn, uint> delegateRef)
            {
                GameManager.OnPlayerKilled -= delegateRef;
                runtimeTask.SetProgressHandler(null);
            }
        }
    }
}
