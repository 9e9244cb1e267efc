/*
 * Syncs a networked object through its Rigidbody: outgoing snapshots read the Rigidbody's pose,
 * and incoming ones are applied with MovePosition and MoveRotation. On pure clients the object
 * runs in one of two modes. In prediction mode local physics drives a non-kinematic body, and
 * synced poses are ignored unless the body drifts past the tolerance. In synced mode the body
 * follows the snapshots. Leaving prediction starts a timed blend that SetPosition and SetRotation
 * advance; when it ends, they make the body kinematic and put it to sleep.
 */
using UnityEngine;
using Mirror;

namespace ZALVIFEN
{
    /// <summary>
    /// A custom Mirror that lets you switch between smoothly synchronized state and rigidbody-controlled state (using physics and gravity)
    /// </summary>
    [AddComponentMenu("Network/Custom Predicted Network Rigidbody")]
    public class CustomPredictedNetworkRigidbody : NetworkTransformReliable {
        /// <summary>
        /// Lower bound, in seconds, for the blend back to synced state; it applies whenever the
        /// round-trip-based duration is shorter.
        /// </summary>
        private const float minPredictionDuration = 1f;

        [Header("Client Prediction")]
        [Tooltip("Should activate prediction by default? Otherwise will start in inactive state, and needs to be activated manually.")]
        [SerializeField]
        private bool defaultPredictionActive = false;

        [Tooltip("If a rigidbody drifts more than this value from its synced position, it will be snapped to the synced state.")]
        [SerializeField]
        private float rigidbodyPositionTolerance = 2f;

        [Tooltip("Duration factor of smooth transition when deactivating prediction. Less means faster transition.")]
        [SerializeField]
        private float predictionTransitionDurationFactor = 6f;

        [Header("Debug")]
        [SerializeField]
        public bool predictionEnabled = true;

        [SerializeField]
        private bool doDebug = false;

        /// <summary>
        /// Found by Initialize on this object or its children; while it is null, every override
        /// falls back to the base transform behaviour.
        /// </summary>
        private Rigidbody _rigidbody; 
        
        /// <summary>
        /// Distinct from predictionEnabled, which turns the Rigidbody path off entirely; this flag
        /// only chooses between keeping the local physics pose and following the synced pose.
        /// </summary>
        private bool predictionActive = false;
        private bool isTransitioningToSynced = false;
        private float transitionStartTime;
        /// <summary>
        /// Cached square of the tolerance so the drift test can compare sqrMagnitude without a
        /// square root; Initialize refreshes it.
        /// </summary>
        private float rigidbodyPositionToleranceSqr;
        private float lerpDuration;

        protected override void Awake() {
            base.Awake();
            Initialize();
        }

        /// <summary>
        /// Recomputes the cached tolerance when inspector values change during play, so edits to
        /// rigidbodyPositionTolerance take effect at once.
        /// </summary>
        protected override void OnValidate() {
            base.OnValidate();
            if (Application.isPlaying) {
                Initialize();
            }
        }

        public override void OnStartClient() {
            base.OnStartClient();
            // Only pure clients pick an initial mode; on the server or host the body keeps its own
            // setup. Because predictionActive starts false, the inactive call changes nothing here
            // and no blend starts.
            if (!isServer) {
                if (defaultPredictionActive) {
                    SetPredictionActive();
                } else {
                    SetPredictionInactive();
                }
            }
        }

        private void Initialize() {
            _rigidbody = GetComponentInChildren<Rigidbody>();
            if (_rigidbody == null) {
                if (doDebug) Debug.LogError($"[CustomPredictedNetworkRigidbodyTransition]: No Rigidbody found on {gameObject.name}", this);
                return;
            }


            rigidbodyPositionToleranceSqr = rigidbodyPositionTolerance * rigidbodyPositionTolerance;
        }

        /// <summary>
        /// Snapshots sent from this object come from the physics pose rather than from the
        /// Transform.
        /// </summary>
        protected override Vector3 GetPosition() {
            return _rigidbody != null ? _rigidbody.position : base.GetPosition();
        }

        protected override Quaternion GetRotation() {
            return _rigidbody != null ? _rigidbody.rotation : base.GetRotation();
        }

        protected override void SetPosition(Vector3 position) {
            if (!predictionEnabled || _rigidbody == null) {
                base.SetPosition(position);
                return;
            }

            // While the blend runs, each call moves the body an eased fraction of the remaining
            // gap toward the latest synced pose. For example, with lerpDuration 1 s and 0.5 s
            // elapsed, the eased value of 0.5 is used. Once the fraction reaches 1, the next call
            // ends the blend instead.
            if (isTransitioningToSynced && (Time.time - transitionStartTime) / lerpDuration < 1f) {
                float t = Easing.Cubic.In((Time.time - transitionStartTime) / lerpDuration);
                _rigidbody.MovePosition(Vector3.Lerp(_rigidbody.position, position, t));
                return;
            } else if (isTransitioningToSynced) {
                isTransitioningToSynced = false;
                _rigidbody.isKinematic = true;
                _rigidbody.Sleep();
                if (doDebug) Debug.Log($"[CustomPredictedNetworkRigidbodyTransition]: Transition to synced state complete", this);
            }

            // Example with tolerance 2 (squared 4): a body 3 m from the synced point has
            // sqrMagnitude 9 > 4 and snaps to it. At 1 m it stays put under prediction, or moves
            // to the synced point when prediction is inactive.
            Vector3 rigidbodyPosition = _rigidbody.position;
            if ((rigidbodyPosition - position).sqrMagnitude > rigidbodyPositionToleranceSqr)
                _rigidbody.MovePosition(position);
            else 
                _rigidbody.MovePosition(predictionActive ? rigidbodyPosition : position);
        }

        protected override void SetRotation(Quaternion rotation) {
            if (!predictionEnabled || _rigidbody == null) {
                base.SetRotation(rotation);
                return;
            }

            if (isTransitioningToSynced && (Time.time - transitionStartTime) / lerpDuration < 1f) {
                float t = Easing.Cubic.In((Time.time - transitionStartTime) / lerpDuration);
                _rigidbody.MoveRotation(Quaternion.Lerp(_rigidbody.rotation, rotation, t));
                return;
            }
            else if (isTransitioningToSynced) {
                isTransitioningToSynced = false;
                _rigidbody.isKinematic = true;
                _rigidbody.Sleep();
                if (doDebug) Debug.Log($"[CustomPredictedNetworkRigidbodyTransition]: Transition to synced state complete", this);
            }

            // Rotation has no drift tolerance: under prediction the physics rotation is always
            // kept.
            _rigidbody.MoveRotation(predictionActive ? _rigidbody.rotation : rotation);
        }

        /// <summary>
        /// A sleeping body reports no change, so no snapshots go out while it rests; otherwise the
        /// base class decides.
        /// </summary>
        protected override bool Changed(TransformSnapshot current) {
            //Time and delay checks are inside base.changed handled
            if (_rigidbody == null) { return base.Changed(current); } // early out if not set
            if (_rigidbody.IsSleeping() && _rigidbody.IsSleeping()) return false; // if sleeping, no updates needed
            return base.Changed(current);
        }

        /// <summary>
        /// Makes the body non-kinematic and awake so local physics and gravity drive it, and
        /// cancels any running blend. Uses _rigidbody without a null check, so a Rigidbody must
        /// have been found.
        /// </summary>
        public void SetPredictionActive() {
            if (!predictionActive) {
                predictionActive = true;
                isTransitioningToSynced = false;
                _rigidbody.isKinematic = false;
                _rigidbody.WakeUp();
                if (doDebug) Debug.Log($"[CustomPredictedNetworkRigidbodyTransition]: Prediction enabled", this);
            }
        }

        public void SetPredictionInactive() {
            if (predictionActive) {
                predictionActive = false;

                // Blend length scales with round-trip time but never drops below
                // minPredictionDuration. With rtt 0.1 s, 6 × 0.1 = 0.6 is raised to 1 s; with rtt
                // 0.3 s the blend lasts 1.8 s.
                lerpDuration = Mathf.Max(minPredictionDuration, predictionTransitionDurationFactor * (float)NetworkTime.rtt);
                isTransitioningToSynced = true;
                transitionStartTime = Time.time;

                if (lerpDuration <= 0.01f) {
                    isTransitioningToSynced = false;
                    _rigidbody.isKinematic = true;
                    _rigidbody.Sleep();
                }

                if (doDebug) Debug.Log($"[CustomPredictedNetworkRigidbodyTransition]: Starting transition to synced state", this);
            }
        }
    }
}
