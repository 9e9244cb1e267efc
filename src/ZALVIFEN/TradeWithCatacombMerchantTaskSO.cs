/*
 * Defines a task asset whose target is targetCount and which advances by one for each completed
 * Catacomb Merchant trade while a round is playing. Subscribing builds a handler bound to one
 * runtime task, stores it on that task and attaches it to the static trade event. Unsubscribing
 * reads the stored handler back to detach that same delegate.
 */
namespace ZALVIFEN
{
    using Npc.CatacombMerchant;
    using UnityEngine;

    /// <summary>
    /// A task that progresses when the player completes trades with the Catacomb Merchant.
    /// Each completed trade counts as 1 task progress.
    /// </summary>
    [CreateAssetMenu(fileName = "NewTradeWithCatacombMerchantTask", menuName = "ZALVIFEN/Tasks/Trade With Catacomb Merchant Task")]
    public class TradeWithCatacombMerchantTaskSO : GameplayTaskSO
    {
        [Header("Configuration")]
        [SerializeField] private int targetCount = 2;
        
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
            // The lambda captures runtimeTask, so each task instance gets its own handler;
            // completed tasks stop advancing.
            System.Action<CatacombMerchantStateMachine> onTradeCompleted = (CatacombMerchantStateMachine merchant) => {
                if (!GameManager.Instance.RoundPlaying) return;
                
                if (runtimeTask != null && !runtimeTask.isCompleted)
                {
                    runtimeTask.AdvanceProgress(1);
                }
            };
            
            runtimeTask.SetProgressHandler(onTradeCompleted);
            CatacombMerchantStateMachine.OnTradeCompleted += onTradeCompleted;
        }
        
        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            // Detaching needs the exact delegate that was added, which is why it was stored on the
            // task.
            if (runtimeTask.GetProgressHandler() is System.Action<CatacombMerchantStateMachine> onTradeCompleted)
            {
                CatacombMerchantStateMachine.OnTradeCompleted -= onTradeCompleted;
                runtimeTask.SetProgressHandler(null);
            }
        }
    }
}
