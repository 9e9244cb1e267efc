/*
 * Keeps a pawn moving with the rigidbody it stands on. On the authoritative pawn, each fixed step
 * picks a platform from the grounding hit and writes its network identity to the blackboard. It
 * then moves the pawn's rigidbody by the platform's motion since the last sample, and does so
 * again in late update; for the local player it also adds the platform's yaw change to the camera
 * pan. A server without authority resolves the platform from that synced identity, and
 * HostPredictLateUpdate reapplies the synced local offset, pulling back toward the rigidbody less
 * as movement grows. The previous platform position and rotation are shared state: every ride step
 * reads them and then overwrites them.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class ControllerPlatformRideComponent : BaseControllerComponent
    {
        /// <summary>
        /// Null whenever the pawn is not riding anything.
        /// </summary>
        public Rigidbody PlatformRigidbody => _platformRigidbody;

        /// <summary>
        /// Values are read from the player controller prefab if they are not serialized from server.
        /// </summary>
        [System.Serializable]
        public class Settings
        {
            /// <summary>
            /// Compared against the magnitude of the collider's world-space bounds size, which is
            /// the box diagonal. For example, a 0.5 cube has a magnitude of about 0.87 and is
            /// skipped at the default of 1.
            /// </summary>
            [Tooltip("Dont ride rigidbodies which collider bounds are less than this magnitude. Intended to prevent riding small props.")]
            [SerializeField, Min(0)] public float minSizeToRide = 1f;

            [Tooltip("Move camera pan with the current platform rotation offset.")]
            [SerializeField] public bool enableCameraRotation = true;

            /// <summary>
            /// When false, HostPredictLateUpdate returns before it smooths the movement magnitude
            /// or applies any offset.
            /// </summary>
            [SerializeField] public bool hostPredictionEnabled = true;
            /// <summary>
            /// Multiplied by Time.deltaTime to form the Lerp factor. At 2 and a 60 fps frame, about
            /// 3% of the remaining gap closes each frame.
            /// </summary>
            [SerializeField] public float movementMagnitudeLerpSpeed = 2f;
        }

        private ControllerPlatformRideComponent.Settings _settings;
        private ControllerGroundingComponent _groundingComponent;

        // Platform accounting
        private Rigidbody _platformRigidbody = null;
        /// <summary>
        /// Platform pose at the last sample. RidePlatform measures the pawn against this pose and
        /// then overwrites it.
        /// </summary>
        private Vector3 _platformPrevPos = Vector3.zero;
        private Quaternion _platformPrevRot = Quaternion.identity;
        /// <summary>
        /// True only when camera rotation is enabled and the platform carries a RigidbodyConfig
        /// marked rideable. A platform without that component never pans the camera.
        /// </summary>
        private bool _currentPlatformApplyCamOffset = false;

        /// <summary>
        /// Smoothed goal-velocity magnitude, used only by HostPredictLateUpdate on a
        /// non-authoritative server.
        /// </summary>
        private float _lerpedMoveMagnitude = 0f; // host prediction

        /// <summary>
        /// Must run before the state is entered, because the update methods dereference the
        /// settings and the grounding component without null checks.
        /// </summary>
        public void Initialize(IState state, ControllerPlatformRideComponent.Settings settings, ControllerGroundingComponent groundingComponent)
        {
            Initialize(state);
            _settings = settings;
            _groundingComponent = groundingComponent;
        }

        // State overrides
        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            // Resampling on entry keeps the first ride step from applying platform motion that
            // happened while the state was inactive.
            if (_platformRigidbody != null)
            {
                _platformPrevPos = _platformRigidbody.position;
                _platformPrevRot = _platformRigidbody.rotation;
            }
        }

        // State overrides - Component
        public override void FixedUpdateComponent()
        {
            // Stays null on a pawn that is neither authoritative nor server, so such instances
            // drop any platform.
            Rigidbody priorPlatformRb = null;

            if (State.Pawn.HasAuthority)
            {
                priorPlatformRb = FindPlatformRigidbody();
            }
            else if (State.Pawn.isServer)
            {
                // A netId of 0 means no platform was synced. An id that is no longer spawned also
                // clears the platform.
                if (Blackboard.PlatformIdentity.netId != 0 && NetworkServer.spawned.TryGetValue(Blackboard.PlatformIdentity.netId, out NetworkIdentity platformIdentity))
                {
                    // For compound props the synced index selects the rigidbody. An index outside
                    // the array falls back to the first Rigidbody found in children.
                    if (platformIdentity.TryGetComponent(out CompoundRigidbodySync compoundRigidbodySync) && compoundRigidbodySync.Rigidbodies.Length > 0 &&
                        Blackboard.PlatformIdentity.rigidbodyIndex < compoundRigidbodySync.Rigidbodies.Length)
                    {
                        priorPlatformRb = compoundRigidbodySync.Rigidbodies[Blackboard.PlatformIdentity.rigidbodyIndex];
                    }
                    else
                    {
                        priorPlatformRb = platformIdentity.GetComponentInChildren<Rigidbody>();
                    }
                }
                else
                {
                    priorPlatformRb = null;
                }
            }

            // Only a change triggers SetPlatformRigidbody, so the previous pose and blackboard
            // identity are not reset every step.
            if (_platformRigidbody != priorPlatformRb)
            {
                SetPlatformRigidbody(priorPlatformRb);
            }

            // Ride it if it goes with us
            if (State.Pawn.HasAuthority && _platformRigidbody != null)
            {
                RidePlatform();
            }
        }

        /// <summary>
        /// Each RidePlatform call resamples the previous pose, so this second call applies only the
        /// motion the platform made after the fixed step.
        /// </summary>
        public override void LateUpdateComponent()
        {
            if (State.Pawn.HasAuthority && _platformRigidbody != null)
            {
                RidePlatform();
            }
        }

        /// <summary>
        /// Returns null, which ends riding on the next compare, unless all of these hold: the pawn
        /// is grounded on a collider with an attached rigidbody, the collider is large enough, the
        /// rigidbody is not flagged unrideable, and it is not grabbed by this pawn.
        /// </summary>
        private Rigidbody FindPlatformRigidbody()
        {
            if (!_groundingComponent.IsGrounded)
            {
                return null;
            }

            Collider col = _groundingComponent.GroundHit.collider;
            if (col == null)
            {
                return null;
            }

            Rigidbody rb = col.attachedRigidbody;
            if (rb == null)
            {
                return null;
            }

            if (col.bounds.size.magnitude < _settings.minSizeToRide)
            {
                return null;
            }

            // Also ignore if rigidbody has component which indicates its not rideable
            if (rb.TryGetComponent(out RigidbodyConfig config) && config.isPlatformRideable == false)
            {
                // A rigidbody without RigidbodyConfig counts as rideable. Only an explicit false
                // excludes it.
                return null;
            }

            // Check we're not holding the rigidbody ourselves
            if (State.Pawn.GrabInteractions.GrabbedRb == rb)
            {
                return null;
            }

            return rb;
        }

        private void SetPlatformRigidbody(Rigidbody platformRigidbody)
        {
            // Assigned before the authority check, so a server resolving the platform from the
            // blackboard still updates it here.
            _platformRigidbody = platformRigidbody;

            // Set pawn identity on server
            if (State.Pawn.HasAuthority)
            {
                if (platformRigidbody != null)
                {
                    // Handle camera rotation when we start riding
                    if (_settings.enableCameraRotation)
                    {
                        _currentPlatformApplyCamOffset = platformRigidbody.TryGetComponent<RigidbodyConfig>(out RigidbodyConfig rbConfig) && rbConfig.isPlatformRideable;
                    }

                    // Sampling now makes the first ride step keep the pawn's current placement
                    // relative to the platform instead of applying stale motion.
                    _platformPrevPos = platformRigidbody.position;
                    _platformPrevRot = platformRigidbody.rotation;

                    // The identity is looked up on the transform root, not on the rigidbody
                    // itself.
                    if (platformRigidbody.transform.root.TryGetComponent(out NetworkIdentity networkIdentity))
                    {
                        if (networkIdentity.TryGetComponent(out CompoundRigidbodySync compoundRigidbodySync))
                        {
                            // The result is -1 when the rigidbody is not in the compound list. It
                            // is then replaced by 0 with a warning.
                            int rigidbodyIndex = System.Array.FindIndex(compoundRigidbodySync.Rigidbodies, rb => rb == platformRigidbody);
                            if (rigidbodyIndex == -1)
                            {
                                Debug.LogWarning($"[{State.Pawn.PlayerName}] - No rigidbody found for compound physics prop {compoundRigidbodySync.name}, index {rigidbodyIndex}.");
                                rigidbodyIndex = 0;
                            }

                            Blackboard.PlatformIdentity = new PawnBlackboard.IdentityRigidbodySync(networkIdentity.netId, (byte)rigidbodyIndex);
                        }
                        else
                        {
                            Blackboard.PlatformIdentity = new PawnBlackboard.IdentityRigidbodySync(networkIdentity.netId, 0);
                        }
                    }
                    else
                    {
                        // A platform whose root has no NetworkIdentity is ridden locally but
                        // synced as None, so the server sees no platform.
                        Blackboard.PlatformIdentity = PawnBlackboard.IdentityRigidbodySync.None;
                    }
                }
                else
                {
                    Blackboard.PlatformIdentity = PawnBlackboard.IdentityRigidbodySync.None;
                    // A zero offset also makes HostPredictLateUpdate return early on the server.
                    Blackboard.PlatformOffsetPosition = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Example: the platform was at the origin with identity rotation and the pawn at (2,0,0).
        /// The platform is now at (0,0,1), yawed 90 degrees. localPosition is (2,0,0), rotated to
        /// (0,0,-2), so the pawn goes to (0,0,-1), and the camera pans 90.
        /// </summary>
        private void RidePlatform()
        {
            // The pawn's offset from the old platform pose is converted into the platform's old
            // local space.
            Vector3 samplePosition = Rigidbody.position - _platformPrevPos;
            Vector3 localPosition = Quaternion.Inverse(_platformPrevRot) * samplePosition;

            // The world-space rotation the platform made since the last sample.
            Quaternion rotationDelta = _platformRigidbody.rotation * Quaternion.Inverse(_platformPrevRot);

            // Overwritten before applying, so the next call measures only new motion.
            _platformPrevPos = _platformRigidbody.position;
            _platformPrevRot = _platformRigidbody.rotation;

            // Send platform position on server to other players
            Blackboard.PlatformOffsetPosition = localPosition;

            ApplyPlatformLocalOffsets(localPosition, rotationDelta);
        }

        private void ApplyPlatformLocalOffsets(Vector3 localPosition, Quaternion platformRotationDelta)
        {
            // Re-expresses the local offset at the platform's current pose.
            Vector3 applyPosition = _platformRigidbody.position + (_platformRigidbody.rotation * localPosition);
            Rigidbody.MovePosition(applyPosition);

            if (State.Pawn.isLocalPlayer)
            {
                if (_settings.enableCameraRotation && _currentPlatformApplyCamOffset)
                {
                    // eulerAngles.y lies in 0 to 360, so values over 180 wrap to negative. For
                    // example, 350 becomes -10, and a small turn pans -10 instead of +350.
                    float yPanAngle = platformRotationDelta.eulerAngles.y;
                    if (yPanAngle > 180)
                    {
                        yPanAngle -= 360;
                    }

                    CameraManager.Instance.AddPanRotation(yPanAngle);
                }
            }
        }

        /// <summary>
        /// Alters scale of prediction based on magnitude of movement.
        /// </summary>
        public void HostPredictLateUpdate()
        {
            // Server is authorative, and it gets position directly from client, dont predict
            if (State.Pawn.HasAuthority)
            {
                return;
            }

            if (!_settings.hostPredictionEnabled)
            {
                return;
            }

            // Smoothing runs before the platform checks, so the value stays current even while the
            // pawn is not riding.
            _lerpedMoveMagnitude = Mathf.Lerp(_lerpedMoveMagnitude, Blackboard.GoalVelocity.magnitude, Time.deltaTime * _settings.movementMagnitudeLerpSpeed);

            if (_platformRigidbody == null)
            {
                return;
            }

            // A zero offset is treated as nothing synced, and the method returns before applying
            // anything.
            if (Blackboard.PlatformOffsetPosition == Vector3.zero)
            {
                return;
            }

            Vector3 predictionPosition = Blackboard.PlatformOffsetPosition;
            // On this path _platformPrevRot is advanced here and resampled in OnEnterState.
            Quaternion rotationDelta = _platformRigidbody.rotation * Quaternion.Inverse(_platformPrevRot);

            _platformPrevRot = _platformRigidbody.rotation;

            ApplyPlatformLocalOffsets(predictionPosition, rotationDelta);

            // Lerp to rigidbody after we applied to pawn
            float predictScale = Mathf.Clamp01(1f - _lerpedMoveMagnitude);
            // Example: at a smoothed magnitude of 0 the transform moves fully to
            // Rigidbody.position, and at 0.25 it moves 75% of the way. At 1 or more it is left
            // where the offset placed it.
            State.Pawn.transform.position = Vector3.Lerp(State.Pawn.transform.position, Rigidbody.position, predictScale);
        }
    }
}
