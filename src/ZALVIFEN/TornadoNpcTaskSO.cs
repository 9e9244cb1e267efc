using UnityEngine;

namespace ZALVIFEN {
    /// <summary>
    /// A task that progresses when a certain amount of NPCs are hit by tornado projectiles.
    /// </summary>
    [CreateAssetMenu(fileName = "TornadoNpcTaskSO", menuName = "ZALVIFEN/Tasks/Tornado Npc Task")]
    public class TornadoNpcTaskSO : GameplayTaskSO
    {
        [Header("Configuration")]
        [SerializeField] private int targetCount = 5;
        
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
            // The lambda captures runtimeTask and is stored on it, so Unsubscribe can remove this
            // exact delegate instance from the static event.
            System.Action<ProjectileTornado, NpcBehaviour> onTornadoTargetHit = (projectileTornado, npcBehaviour) => {
                // Only progress task if round is playing
                if (!GameManager.Instance.RoundPlaying) return;
                
                // Only progress if the NPC counts towards tasks
                if (npcBehaviour == null || !npcBehaviour.CountTowardsTasks) return;
                
                if (runtimeTask != null)
                {
                    runtimeTask.AdvanceProgress(1);
                }
            };
            
            // Store the handler and subscribe
            runtimeTask.SetProgressHandler(onTornadoTargetHit);
            // The event is static, so this handler fires for every tornado hit until
            // UnsubscribeFromProgressEvents removes it.
            ProjectileTornado.OnTargetHitNpcAction += onTornadoTargetHit;
        }
        
        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            // If no handler is stored, or it has another type, the pattern fails and nothing is
            // unsubscribed.
            if (runtimeTask.GetProgressHandler() is System.Action<ProjectileTornado, NpcBehaviour> onTornadoTargetHit)
            {
                ProjectileTornado.OnTargetHitNpcAction -= onTornadoTargetHit;
                // Clearing the handler makes a second unsubscribe call do nothing.
                runtimeTask.SetProgressHandler(null);
            }
        }
    }
}
