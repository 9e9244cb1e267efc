/*
 * Counts slime explosions reported by SlimeGrower.OnExplosionEvent during a playing round toward
 * targetCount. Every explosion counts, whichever slime raised it. The handler is stored on the
 * runtime task so the unsubscribe step can detach exactly that delegate.
 */
using System;
using UnityEngine;
using ZALVIFEN.Npc.Slime;

namespace ZALVIFEN
{
    [CreateAssetMenu(
        fileName = "SlimeGrowExplodeTaskSO",
        menuName = "ZALVIFEN/Tasks/Slime Grow Explode Task"
    )]
    public class SlimeGrowExplodeTaskSO : GameplayTaskSO
    {
        [Header("Configuration")]
        [SerializeField]
        private int targetCount = 2;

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
            Action<SlimeGrower> handler = (slimeGrower) =>
            {
                if (!GameManager.Instance.RoundPlaying)
                {
                    return;
                }

                if (runtimeTask != null)
                    runtimeTask.AdvanceProgress();
            };

            runtimeTask.SetProgressHandler(handler);
            SlimeGrower.OnExplosionEvent += handler;
        }

        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            // Only a stored handler of the slime delegate type is removed, and the task's stored
            // handler is then cleared.
            if (runtimeTask.GetProgressHandler() is Action<SlimeGrower> delegateRef)
            {
                SlimeGrower.OnExplosionEvent -= delegateRef;
                runtimeTask.SetProgressHandler(null);
            }
        }
    }
}
