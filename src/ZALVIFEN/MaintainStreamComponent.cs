/*
 * Accumulates progress on the server while one or more casters keep hitting the attached
 * StreamInteractable. Each hit stamps its caster with the current time. Update drops casters
 * silent longer than HIT_TIMEOUT and adds deltaTime per remaining caster to a synced total. It
 * then raises a static event with that total's whole-number floor. ResetProgress clears both the
 * total and the casters.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    [RequireComponent(typeof(StreamInteractable))]
    public class MaintainStreamComponent : NetworkBehaviour
    {
        [SyncVar]
        private float     accumulatedDuration;
        private StreamInteractable streamInteractable;

        /// <summary>
        /// Caster to Time.time of its latest hit, so a caster counts once however often it hits.
        /// </summary>
        private readonly Dictionary<NetworkIdentity, float> activeStreams =
            new Dictionary<NetworkIdentity, float>();

        private readonly List<NetworkIdentity> _streamsToRemove =
            new List<NetworkIdentity>(); // Reusable buffer to minimize allocations

        /// <summary>
        /// Seconds without a hit before a caster stops counting; a last hit at 5.0 expires once
        /// Time.time passes 5.2.
        /// </summary>
        private const float HIT_TIMEOUT = 0.2f;

        public static event System.Action<MaintainStreamComponent, int> OnServerProgress;

        public override void OnStartServer()
        {
            base.OnStartServer();
            streamInteractable = GetComponent<StreamInteractable>();
            if (streamInteractable != null)
            {
                streamInteractable.OnStreamHitEvent += HandleStreamHit;
            }
        }

        private void OnDestroy()
        {
            // Unsubscribes only on the server, matching the subscription made in OnStartServer.
            if (isServer && streamInteractable != null)
            {
                streamInteractable.OnStreamHitEvent -= HandleStreamHit;
            }
        }

        [ServerCallback]
        private void Update()
        {
            if (!NetworkServer.active) return;
            if (activeStreams.Count == 0) return;

            float currentTime = Time.time;
            _streamsToRemove.Clear();

            foreach (var pair in activeStreams)
            {
                if (currentTime > pair.Value + HIT_TIMEOUT)
                {
                    _streamsToRemove.Add(pair.Key);
                }
            }

            // Removal happens after the loop because changing a Dictionary while enumerating it
            // throws.
            for (int i = 0; i < _streamsToRemove.Count; i++)
            {
                activeStreams.Remove(_streamsToRemove[i]);
            }

            if (activeStreams.Count > 0)
            {
                // Scale progress by number of beams (e.g., 2 beams = 2x speed)
                accumulatedDuration += activeStreams.Count * Time.deltaTime;
                // Fires every frame any caster is active, not only when the whole number changes;
                // 2.7 reports 2.
                OnServerProgress?.Invoke(this, Mathf.FloorToInt(accumulatedDuration));
            }
        }

        [Server]
        private void HandleStreamHit(NetworkIdentity casterIdentity, RaycastHit hit,
            ChanneledStreamView streamVFX)
        {
            if (casterIdentity != null)
                activeStreams[casterIdentity] = Time.time;
        }

        [Server]
        public void ResetProgress()
        {
            accumulatedDuration = 0f;
            activeStreams.Clear();
        }
    }
}
