/*
 * Defines a task asset that counts UnstickTrigger unstuck events toward targetCount while a round
 * is playing, optionally only for objects spawned from listed prefabs. Each subscription creates
 * one handler for one runtime task, stores it on that task and adds it to the static OnUnstuck
 * event. Unsubscribing removes that stored handler.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN {
    /// <summary>
    /// A task that progresses when UnstickTrigger objects are triggered.
    /// </summary>
    [CreateAssetMenu(fileName = "NewUnstickTriggerTask", menuName = "ZALVIFEN/Tasks/Unstick Trigger Task")]
    public class UnstickTriggerTaskSO : GameplayTaskSO
    {
        [SerializeField] [Header("Configuration")]
        private int targetCount = 1;
            
        /// <summary>
        /// A null or empty array means no filtering.
        /// </summary>
        [SerializeField] [Tooltip("Prefabs that count when unstuck. If empty, any UnstickTrigger counts.")]
        private NetworkIdentity[] validEntities;
        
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
            System.Action<UnstickTrigger> onUnstickTriggerUnstuck = (unstickTrigger) => {
                // Only progress task if round is playing
                if (!GameManager.Instance.RoundPlaying) return;
                
                // Check if this trigger's entity is valid
                if (validEntities != null && validEntities.Length > 0)
                {
                    // With a filter set, a trigger lacking a NetworkIdentity never counts. A match
                    // needs an equal assetId, so any spawned instance of a listed prefab counts,
                    // and null entries in the list are skipped.
                    if (!unstickTrigger.TryGetComponent<NetworkIdentity>(out var identity))
                        return;
                    
                    // Compare by assetId
                    if (!System.Array.Exists(validEntities, e => e != null && e.assetId == identity.assetId))
                        return;
                }
                
                // Advance progress
                if (runtimeTask != null && !runtimeTask.isCompleted)
                {
                    // Progress stops once the task is completed.
                    runtimeTask.AdvanceProgress(1);
                }
            };
            
            // Store the handler and subscribe
            runtimeTask.SetProgressHandler(onUnstickTriggerUnstuck);
            UnstickTrigger.OnUnstuck += onUnstickTriggerUnstuck;
        }
        
        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            if (runtimeTask.GetProgressHandler() is System.Action<UnstickTrigger> onUnstickTriggerUnstuck)
            {
                UnstickTrigger.OnUnstuck -= onUnstickTriggerUnstuck;
                runtimeTask.SetProgressHandler(null);
            }
        }
    }
}
