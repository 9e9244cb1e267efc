using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Every detectionRate seconds, this looks for hiding-spot triggers near the NPC. It invokes
    /// the transition only when the nearest usable spot changes to a different, non-null spot.
    /// Spots passed to RegisterOpenedHideable are skipped until their remember window runs out.
    /// </summary>
    public class StateNpcFindHideableSpotComponent : StateComponentBase
    {
        protected NpcBehaviour _npcBehaviour;
        protected Action _transitionAction;
        protected Settings _settings;

        [Serializable]
        public class Settings
        {
            public LayerMask hideableSpotLayer;
            public float detectRange = 10;
            public float detectionRate = 5;
            public float openedHideableSpotRememberDuration = 30;
        }

        public PawnEmoteInteractTrigger NearestHideable { get; private set; }

        private float _nextDetectionTime;
        // Track recently opened hideable spots: the trigger and the time it was last opened
        List<(PawnEmoteInteractTrigger hideable, float lastOpenedTime)> openedHideableSpots = new List<(PawnEmoteInteractTrigger, float)>();

        public StateNpcFindHideableSpotComponent(NpcBehaviour npcBehaviour, Settings settings, Action transitionAction = null)
        {
            _npcBehaviour = npcBehaviour;
            _transitionAction = transitionAction;
            _settings = settings;
        }

        public override void OnEnterState(IState state)
        {
            base.OnEnterState(state);
            // The first scan waits a full detectionRate after entering. For example, with
            // detectionRate 5 and entry at t=12, the first scan is at t=17.
            _nextDetectionTime = Time.time + _settings.detectionRate;
        }

        public override void FixedUpdateComponent()
        {
            base.FixedUpdateComponent();

            if (Time.time >= _nextDetectionTime)
            {
                _nextDetectionTime = Time.time + _settings.detectionRate;
                ProcessNearbyHideableSpots();

                // Clean up expired opened hideable spots
                for (int i = openedHideableSpots.Count - 1; i >= 0; i--)
                {
                    // Cleanup runs after the scan, so an expired entry still excludes its spot for
                    // that scan. With a 30 s window, a spot opened at t=10 is purged by the first
                    // scan after t=40.
                    if (Time.time - openedHideableSpots[i].lastOpenedTime > _settings.openedHideableSpotRememberDuration)
                    {
                        openedHideableSpots.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// This buffer is static and shared by every instance. OverlapSphereNonAlloc returns at
        /// most 32 colliders, so any beyond that are not considered.
        /// </summary>
        static Collider[] findColliders = new Collider[32];
        private void ProcessNearbyHideableSpots()
        {
            int findCount = Physics.OverlapSphereNonAlloc(_npcBehaviour.transform.position, _settings.detectRange, findColliders, _settings.hideableSpotLayer);

            if (findCount == 0)
            {
                // An empty result clears the spot without invoking the transition.
                NearestHideable = null;
                return;
            }

            PawnEmoteInteractTrigger nearestValidHideable = null;
            float nearestDistance = float.MaxValue;
            Vector3 npcPos = _npcBehaviour.transform.position;

            for (int i = 0; i < findCount; i++)
            {
                // Note: GetComponent on CPU loop here. If you have thousands of potential hiding spots, 
                // consider maintaining a Manager list of spots instead.
                var hideableSpot = findColliders[i].GetComponent<PawnEmoteInteractTrigger>(); 
                
                if (hideableSpot == null) continue;

                // INLINE FILTER: Validate immediately. Skip if invalid.
                
                // Check 1: Is it actually a hiding spot?
                if (!hideableSpot.IsHidingEmote) continue;

                // Check 2: Is it in our "recently opened" blacklist?
                if (openedHideableSpots.Exists(x => x.hideable == hideableSpot)) continue;

                // CALCULATION: Compare distance only if valid
                float dist = (npcPos - findColliders[i].transform.position).sqrMagnitude;
                if (dist < nearestDistance)
                {
                    nearestDistance = dist;
                    nearestValidHideable = hideableSpot;
                }
            }

            // Only trigger if the nearest valid hideable changed
            if (nearestValidHideable != NearestHideable)
            {
                // If every candidate is filtered out, NearestHideable becomes null without firing
                // the transition. Finding the same spot again does not re-fire it.
                NearestHideable = nearestValidHideable;
                if (nearestValidHideable != null)
                {
                    _transitionAction?.Invoke();
                }
            }
        }

        /// <summary>
        /// Mark a hideable spot as recently opened/checked
        /// </summary>
        public void RegisterOpenedHideable(PawnEmoteInteractTrigger hideable)
        {
            // Registering an existing spot again refreshes its timestamp instead of adding a
            // duplicate. Each trigger appears at most once.
            int existingIndex = openedHideableSpots.FindIndex(x => x.hideable == hideable);
            if (existingIndex != -1)
            {
                // Update the timestamp for existing hideable
                openedHideableSpots[existingIndex] = (hideable, Time.time);
            }
            else
            {
                openedHideableSpots.Add((hideable, Time.time));
            }
        }
    }
}
