/*
 * Decides on each physics step whether the pawn controller stands on walkable ground, and
 * publishes the result. FixedUpdateComponent first counts down any forced-airborne window, and
 * only when none is active does it cast down along the grounding layer from the capsule origin, or
 * from the puppet root in ragdoll mode. It casts a ray first and falls back to a sphere cast only
 * if the ray finds nothing valid. The nearest valid hit must also pass the slope limit and, for an
 * authoritative pawn, a height limit derived from SetGoalHeight. The grounded flag, normal, last
 * hit and a navmesh-backed last grounded position are kept for other controller components, and
 * the authoritative side pushes changes to the blackboard.
 */
using Utilities;
using UnityEngine;

namespace ZALVIFEN
{
    public class ControllerGroundingComponent : BaseControllerComponent
    {
        [System.Serializable]
        public class Settings
        {
            [Header("Ground Detection")]
            public float rayToGroundLength = 2f;
            public float sphereCastToGroundRadius = 0.25f;
            /// <summary>
            /// Selects layer index 7 only, so the casts ignore every other layer unless the asset
            /// overrides this mask.
            /// </summary>
            public LayerMask groundingLayer = 1 << 7;
            public float maxGroundAngle = 45f;
            /// <summary>
            /// Seconds that ForceUngrounded keeps the pawn reported as airborne before ground
            /// checks resume.
            /// </summary>
            public float groundStabilityDelay = 0.1f;
        }

        private Settings _settings;
        private bool _isGrounded;
        private Vector3 _groundNormal;
        private Ray _groundRay = new(Vector3.zero, Vector3.down);
        /// <summary>
        /// Shared by the ray and the sphere cast; the non-alloc queries drop any hits beyond the
        /// eighth.
        /// </summary>
        private readonly RaycastHit[] _groundHitBuffer = new RaycastHit[8];
        private RaycastHit _groundHit;
        private bool _didLastRayHit;
        /// <summary>
        /// Stays 0 until SetGoalHeight is called, and at 0 every authoritative hit with a positive
        /// distance fails the height test.
        /// </summary>
        private float _goalHeight;

        public bool DidLastRayHit => _didLastRayHit;
        public RaycastHit GroundHit => _groundHit;
        public Vector3 GroundNormal => _groundNormal;

        private bool _forceUngrounded;
        private float _forceUngroundedTimer;

        public Vector3 LastGroundedPosition { get; set; }

        public bool IsGrounded
        {
            // The force flag overrides the raw value, so readers see false for the whole forced
            // window.
            get => _isGrounded && !_forceUngrounded;
            private set
            {
                // Only real transitions go further, so LastUngroundedTime marks the moment the
                // pawn left the ground, and the blackboard is written once per change.
                if (_isGrounded == value) return;

                _isGrounded = value;
                if (!_isGrounded) LastUngroundedTime = Time.time;

                if (Controller.Pawn.HasAuthority)
                {
                    // Reads the public getter, so during a forced window the blackboard receives
                    // false.
                    Blackboard?.SetGroundedState(IsGrounded);
                }
            }
        }

        public float LastUngroundedTime { get; private set; }

        /// <summary>
        /// Registers itself on the controller so other components can reach it; settings must be
        /// set before the first physics step, since the casts read them.
        /// </summary>
        public void Initialize(IState state, Settings settings)
        {
            Initialize(state);
            _settings = settings;

            Controller.GroundingComponent = this;
        }

        public override void OnEnterState(IState fromState = null)
        {
            // Every entry starts airborne with an upward normal, so ground data from a previous
            // state is not reused.
            IsGrounded = false;
            _groundNormal = Vector3.up;
            _didLastRayHit = false;

            TrySnapToGround();
        }

        public override void FixedUpdateComponent()
        {
            UpdateForceUngroundedState();
            if (!_forceUngrounded)
            {
                HandleGroundCheck();
            }
        }

        private void UpdateForceUngroundedState()
        {
            if (!_forceUngrounded)
                return;

            // Counts down in fixed steps; with the default 0.1 s delay and a 0.02 s step, the pawn
            // is released after about five steps.
            _forceUngroundedTimer -= Time.fixedDeltaTime;

            if (_forceUngroundedTimer <= 0f)
            {
                ReleaseUngrounded();
                return;
            }

            // Keeps reporting airborne on every step of the window.
            UpdateGroundState(false, Vector3.up);
            _didLastRayHit = false;
        }

        public void ForceUngrounded()
        {
            // Only the local player's controller can force or release; calls on any other instance
            // are ignored.
            if (!Controller.isLocalPlayer) return;
            _forceUngrounded = true;
            _forceUngroundedTimer = _settings.groundStabilityDelay;
            UpdateGroundState(false, Vector3.up);
            _didLastRayHit = false;
        }

        public void ReleaseUngrounded()
        {
            if (!Controller.isLocalPlayer) return;
            _forceUngrounded = false;
            _forceUngroundedTimer = 0f;
        }

        public void SetGoalHeight(float height) => _goalHeight = height;

        public void HandleGroundCheck()
        {
            bool hitGround = ComputeGroundHit();
            _didLastRayHit = hitGround;
            // A miss stores an upward normal, so readers always get a usable direction.
            UpdateGroundState(hitGround, hitGround ? _groundHit.normal : Vector3.up);
        }

        private bool ComputeGroundHit()
        {
            // Validates hits, ignoring the grabbed rigidbody when it's in the air
            bool ValidateGroundHit(RaycastHit hit)
            {
                // This filter runs only on client instances; elsewhere the held body counts as
                // ground like any other hit.
                if (State.Pawn.isClient && State.Pawn.GrabInteractions.GrabbedRb != null &&
                    State.Pawn.GrabInteractions.GrabbedRb == hit.rigidbody &&
                    State.Pawn.GrabInteractions.IsCurrentGrabbedObjectInAir)
                {
                    return false;
                }

                return true;
            }

            // A pawn that is itself being held never reports ground.
            if (State.Pawn.IsGrabbed) return false;

            // In ragdoll mode the cast starts from the puppet root body instead of the capsule
            // origin.
            _groundRay.origin = Blackboard.IsRagdollMode ? Controller.View.PuppetRootRigidbody.transform.position : Controller.GetActiveCapsuleOrigin();
            bool hit = false;

            // First, try regular raycast
            int hitCount = Physics.RaycastNonAlloc(_groundRay.origin, _groundRay.direction,
                _groundHitBuffer, _settings.rayToGroundLength, _settings.groundingLayer,
                QueryTriggerInteraction.Ignore);

            // The non-alloc results come in no guaranteed order, so the loop keeps the closest
            // valid hit.
            float minDistance = float.MaxValue;
            if (hitCount > 0)
            {
                for (int i = 0; i < hitCount; i++)
                {
                    RaycastHit candidateHit = _groundHitBuffer[i];
                    if (ValidateGroundHit(candidateHit) && candidateHit.distance < minDistance)
                    {
                        minDistance = candidateHit.distance;
                        _groundHit = candidateHit;
                        hit = true;
                    }
                }
            }

            // If nothing hit, try spherecast
            if (!hit)
            {
                // The wider sphere finds ground the thin ray misses, for example an edge just
                // beside the origin.
                hitCount = Physics.SphereCastNonAlloc(_groundRay.origin,
                    _settings.sphereCastToGroundRadius, _groundRay.direction, _groundHitBuffer,
                    _settings.rayToGroundLength, _settings.groundingLayer, QueryTriggerInteraction.Ignore);

                minDistance = float.MaxValue;
                if (hitCount > 0)
                {
                    for (int i = 0; i < hitCount; i++)
                    {
                        RaycastHit candidateHit = _groundHitBuffer[i];
                        if (ValidateGroundHit(candidateHit) && candidateHit.distance < minDistance)
                        {
                            minDistance = candidateHit.distance;
                            _groundHit = candidateHit;
                            hit = true;
                        }
                    }
                }

                if (hit)
                {
                    // Adds the radius so the distance is measured to the contact rather than to
                    // the sphere centre; a hit at 0.9 with radius 0.25 becomes 1.15.
                    _groundHit.distance += _settings.sphereCastToGroundRadius;
                }
            }

            if (hit)
            {
                // Slope test against world up: with the default 45 degrees, a 30 degree ramp
                // passes and a 50 degree face fails.
                bool angleCheck = Vector3.Angle(Vector3.up, _groundHit.normal) <= _settings.maxGroundAngle;

                // Authoritative pawns also reject ground farther than 1.3 times the goal height; a
                // goal height of 1.0 allows up to 1.3.
                if (State.Pawn.HasAuthority && _groundHit.distance > _goalHeight * 1.3f)
                {
                    angleCheck = false;
                }

                hit = angleCheck;
            }

            // Update LastGroundedPosition (it has more leniency due to the larger Y range)
            if (hit && Utility.IsPositionOnNavMesh(_groundHit.point, 1f))
            {
                // Updated only for hits within 1 unit of the navmesh, and left unchanged
                // otherwise.
                LastGroundedPosition = _groundHit.point;
            }

            return hit;
        }

        private void UpdateGroundState(bool isGrounded, Vector3 normal)
        {
            IsGrounded = isGrounded;
            _groundNormal = normal;
        }

        public void TrySnapToGround()
        {
        }
    }
}
