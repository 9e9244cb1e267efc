/*
 * Tracks eligible room objects carrying a chosen gameplay tag, and progress moves both ways:
 * gaining tagToTrack advances it and losing it rescinds it. The target is a fraction of the
 * taggable objects spawned by rooms, optionally limited to listed prefabs through IsValidObject.
 * The handler reuses that filter, so counting and progress follow the same rule. Tag changes count
 * only for objects with a ValuableObject whose RecentInteractorNetId is nonzero, and each gained
 * tag can pay a round-score bonus.
 */
using System;
using UnityEngine;
using Mirror;
using System.Collections.Generic;

namespace ZALVIFEN
{
    [CreateAssetMenu(
        fileName = "NewTagObjectsTask",
        menuName = "ZALVIFEN/Tasks/Tag Objects Task"
    )]
    public class TagObjectsTaskSO : GameplayTaskSO
    {
        [SerializeField]
        private int scorePerTag;

        [Space(10)]
        [Range(0f, 1f)]
        public float percentageToComplete = 0.3333f;

        public GameplayTag tagToTrack;

        [Space(10)]
        [SerializeField]
        private bool onlyValidObjects = false;

        [SerializeField]
        private TaggableObject[] validObjects;

        public override bool CanBeCreated()
        {
            return true;
        }

        protected override int CalculateTargetProgress()
        {
            // Example: 10 eligible objects at 0.3333 give 3.333, which rounds to 3. With 0 objects
            // the Max below still yields 1.
            var maxCount = Mathf.RoundToInt(GetTaggableObjects().Count * percentageToComplete);

            return Mathf.Max(1, maxCount);
        }

        public List<TaggableObject> GetTaggableObjects()
        {
            // Collects the spawned network objects of every GameplayRoom found, so objects that no
            // room lists are never counted.
            GameplayRoom[] rooms = FindObjectsByType<GameplayRoom>(FindObjectsSortMode.None);
            List<TaggableObject> spawnedObjects = new();

            foreach (GameplayRoom room in rooms)
            {
                foreach (GameObject obj in room.spawnedNetworkObjects)
                {
                    // Destroyed entries compare equal to null in Unity and are skipped.
                    if (obj == null)
                        continue;

                    if (
                        obj.TryGetComponent(out TaggableObject objReference) &&
                        obj.TryGetComponent(out NetworkIdentity objNetworkIdentity) &&
                        IsValidObject(objNetworkIdentity)
                    )
                    {
                        spawnedObjects.Add(objReference);
                    }
                }
            }

            return spawnedObjects;
        }

        private bool IsValidObject(NetworkIdentity objNetworkIdentity)
        {
            // With the filter off, every object passes. With it on, the object must share an asset
            // id with a listed prefab, and an empty validObjects array rejects all.
            if (onlyValidObjects)
            {
                var isValidObject = Array.Exists(
                    validObjects,
                    obj =>
                        obj.GetComponent<NetworkIdentity>().assetId == objNetworkIdentity.assetId
                );

                if (!isValidObject)
                {
                    return false;
                }
            }

            return true;
        }

        public override void SubscribeToProgressEvents(GameplayTask runtimeTask)
        {
            Action<TaggableObject, GameplayTag, GameplayTag> handler = (prop, tag, removedTag) =>
            {
                if (!GameManager.Instance.RoundPlaying)
                {
                    return;
                }

                if (!IsValidObject(prop.netIdentity))
                {
                    return;
                }

                // Objects without a ValuableObject, or whose RecentInteractorNetId is zero, leave
                // progress unchanged.
                if (!prop.TryGetComponent(out ValuableObject valuable))
                    return;

                if (valuable.RecentInteractorNetId == 0)
                    return;

                if (runtimeTask != null)
                {
                    // A change that adds tagToTrack advances progress, and one that removes it
                    // rescinds progress. If both arguments equal tagToTrack, only the advance
                    // branch runs.
                    if (tag == tagToTrack)
                    {
                        runtimeTask.AdvanceProgress();

                        // A zero scorePerTag skips the score change and the score RPC. No score is
                        // taken back when the tag is later removed.
                        if (scorePerTag != 0)
                        {
                            GameManager.Instance.ModifyRoundScore(scorePerTag);
                            GameManager.Instance.RpcOnScoreEvent(scorePerTag, prop.transform.position);
                        }
                    }
                    else if (removedTag == tagToTrack)
                    {
                        runtimeTask.RescindProgress();
                    }
                }
            };

            runtimeTask.SetProgressHandler(handler);
            TaggableObject.OnTagModified += handler;
        }

        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            // Only a stored handler with the tag-event signature is detached.
            if (runtimeTask.GetProgressHandler() is Action<TaggableObject, GameplayTag, GameplayTag> delegateRef)
            {
                TaggableObject.OnTagModified -= delegateRef;
                runtimeTask.SetProgressHandler(null);
            }
        }
    }
}
