/*
 * Counts server-side interactions with props whose prefab is listed in validProps, and adds a
 * round-score bonus for each counted pickup. The target is the smaller of targetCount and the
 * number of matching props in the scene. The handler stored on the runtime task lets unsubscribe
 * detach it from Interactable.SvOnInteractEvent.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(
        fileName = "PickupPropScoreTask",
        menuName = "ZALVIFEN/Tasks/Pickup Prop Score Task"
    )]
    public class PickupPropScoreTaskSO : GameplayTaskSO
    {
        [SerializeField]
        private int scorePerPickUp = 5;

        [SerializeField]
        private int targetCount = 10;

        [Space(10)]
        [SerializeField]
        private Interactable[] validProps;

        public override bool CanBeCreated()
        {
            return true;
        }

        protected override int CalculateTargetProgress()
        {
            // Example: targetCount 10 with 6 matching props in the scene gives 6; with 15 matching
            // props it gives 10.
            return UnityEngine.Mathf.Min(targetCount, GetValidPropCount());
        }

        public override void SubscribeToProgressEvents(GameplayTask runtimeTask)
        {
            Action<Interactable, Mirror.NetworkIdentity> handler = (interactable, identity) =>
            {
                if (!GameManager.Instance.RoundPlaying)
                {
                    return;
                }

                // Props match when the listed prefab's NetworkIdentity asset id equals the
                // interacted object's, so every instance of a listed prefab counts.
                var isValidProp = Array.Exists(
                    validProps,
                    prop =>
                        prop.GetComponent<Mirror.NetworkIdentity>().assetId ==
                        interactable.netIdentity.assetId
                );

                if (!isValidProp)
                {
                    return;
                }

                if (runtimeTask != null && !runtimeTask.isCompleted)
                {
                    runtimeTask.AdvanceProgress();

                    // A zero scorePerPickUp skips both the score change and the score RPC. The
                    // bonus is paid only while the task is still incomplete.
                    if (scorePerPickUp != 0)
                    {
                        GameManager.Instance.ModifyRoundScore(scorePerPickUp);
                        GameManager.Instance.RpcOnScoreEvent(scorePerPickUp, interactable.transform.position);
                    }
                }
            };

            runtimeTask.SetProgressHandler(handler);
            Interactable.SvOnInteractEvent += handler;
        }

        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            if (runtimeTask.GetProgressHandler() is Action<Interactable, Mirror.NetworkIdentity> delegateRef)
            {
                Interactable.SvOnInteractEvent -= delegateRef;
                runtimeTask.SetProgressHandler(null);
            }
        }

        private int GetValidPropCount()
        {
            // Counts active Interactables in the scene with the same asset-id match the handler
            // uses, so the target and the counted pickups follow one rule.
            return FindObjectsByType<Interactable>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Count(interactable =>
                    Array.Exists(
                        validProps,
                        validProp =>
                            validProp.GetComponent<Mirror.NetworkIdentity>().assetId ==
                            interactable.netIdentity.assetId
                    )
                );
        }
    }
}
