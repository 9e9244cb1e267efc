/*
 * Counts NPC kills whose source identity is a prop some player has recently interacted with,
 * optionally restricted to listed prefabs. The asset keeps each task's handler in a dictionary and
 * also keeps the most recent one in _handler. UnsubscribeFromProgressEvents can therefore find the
 * delegate by task or, when passed null, fall back to the latest subscription.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(
        fileName = "NewKillNpcWithPlayerInteractedPropTask",
        menuName = "ZALVIFEN/Tasks/Kill NPC With Player Interacted Prop Task"
    )]
    public class KillNpcWithPlayerInteractedPropTaskSO : GameplayTaskSO
    {
        [Header("Configuration")]
        [Tooltip("Number of NPCs to kill with props.")]
        [SerializeField]
        private int targetCount = 1;

        [Space(15)]
        [SerializeField]
        private bool onlyValidObjects = false;

        [Tooltip("Optional: only kills with these prop prefabs count. Leave empty to allow any thrown prop.")]
        [SerializeField]
        private NetworkPuppetProp[] validPropPrefabs;

        /// <summary>
        /// Handler from the most recent SubscribeToProgressEvents call; used when unsubscribing
        /// with a null task.
        /// </summary>
        private Action<NpcBehaviour, NetworkIdentity> _handler;

        /// <summary>
        /// Maps each subscribed runtime task to its handler, so several tasks made from this asset
        /// can be detached independently.
        /// </summary>
        private readonly Dictionary<GameplayTask, Action<NpcBehaviour, NetworkIdentity>> _handlers =
            new Dictionary<GameplayTask, Action<NpcBehaviour, NetworkIdentity>>();

        public override bool CanBeCreated() => true;

        protected override int CalculateTargetProgress() => targetCount;

        private bool IsValidProp(NetworkIdentity sourceIdentity)
        {
            if (sourceIdentity == null)
                return false;

            // The prefab filter runs only when onlyValidObjects is set and the array exists. With
            // the flag set, an empty array matches nothing and rejects every source, while a null
            // array skips the filter.
            if (onlyValidObjects && validPropPrefabs != null)
            {
                bool matched = Array.Exists(validPropPrefabs, prefab =>
                    prefab.GetComponent<NetworkIdentity>().assetId == sourceIdentity.assetId);

                if (!matched)
                    return false;
            }

            // Sources without a ValuableObject, or whose RecentInteractorNetId is zero, do not
            // count.
            if (!sourceIdentity.TryGetComponent<ValuableObject>(out var valuable))
                return false;

            if (valuable.RecentInteractorNetId == 0)
                return false;

            return true;
        }

        public override void SubscribeToProgressEvents(GameplayTask runtimeTask)
        {
            _handler = (npc, sourceIdentity) =>
            {
                if (!GameManager.Instance.RoundPlaying)
                    return;

                if (runtimeTask == null || runtimeTask.isCompleted)
                    return;

                if (!npc.CountTowardsTasks)
                    return;

                if (!IsValidProp(sourceIdentity))
                    return;

                runtimeTask.AdvanceProgress();
            };

            runtimeTask.SetProgressHandler(_handler);
            // Overwrites any earlier entry for the same task.
            _handlers[runtimeTask] = _handler;
            NpcBehaviour.OnKilled += _handler;
        }

        public override void UnsubscribeFromProgressEvents(GameplayTask runtimeTask)
        {
            Action<NpcBehaviour, NetworkIdentity> handler = null;
            // A null task falls back to _handler, the delegate from the latest subscription.
            if (runtimeTask == null)
                handler = _handler;
            else
                _handlers.TryGetValue(runtimeTask, out handler);

            if (handler != null)
            {
                NpcBehaviour.OnKilled -= handler;
                runtimeTask?.SetProgressHandler(null);
                if (runtimeTask != null)
                    _handlers.Remove(runtimeTask);
                // Clears _handler only when it is the delegate just removed, so a newer
                // subscription's fallback stays in place.
                if (_handler == handler)
                    _handler = null;
            }
        }
    }
}
