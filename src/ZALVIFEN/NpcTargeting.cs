/*
 * Picks and keeps a target for an NPC, and does this only on the server. Each physics step it
 * either checks the current target again or searches a sphere for the closest collider that
 * qualifies. A search goes through GetCollidersInRange, FindClosestPlayerInSight and
 * CheckLineOfSight, and any hit goes to SetTarget, which records the previous target, checks the
 * new one at once and raises OnTargetChanged. The working ranges start from the serialized values
 * in Awake and can be overridden at runtime. Gizmos show the lose range and line of sight, or the
 * search cone, while playing.
 */
using System;
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    public class NpcTargeting : NetworkBehaviour
    {
        [Header("Settings")]
        [Tooltip("Search radius range for target")]
        [SerializeField, Min(0.01f)] private float searchRange = 8;
        [Tooltip("If target is at less than this distance, ignore look angle check")]
        [SerializeField, Min(0)] private float minDistIgnoreAngle = 2;
        [Tooltip("Maximum angle from the target to this entity forward vector")]
        [Range(0, 180), SerializeField] protected float lookAngle = 90;
        [Tooltip("If there is a current target, lose it if distance towards it is greater than this")]
        [SerializeField, Min(0)] private float targetLoseRange = 12;
        [Tooltip("Always look for a best target, even if there is a current target assigned")]
        [SerializeField] public bool alwaysFindBestTarget = false;

        [Header("References")]
        [Tooltip("Transform for targeting distance checks")]
        [SerializeField] protected Transform targetingOriginTr;
        [Tooltip("Transform for line of sight origin")]
        [SerializeField] private Transform lineOfSightOriginTr;

        [Header("Layers")]
        [SerializeField] private LayerMask obstacleLayer;
        [SerializeField] protected LayerMask playerLayer;

        [Header("Pawn Detect Settings")]
        [SerializeField] protected bool onlyTargetPawns = true;
        [Tooltip("Multiplier for search radius when the pawn is not moving")]
        [SerializeField] protected float pawnNonMovingRangeMult = 0.7f;
        [Tooltip("Multiplier for search radius when the pawn is crouching")]
        [SerializeField] protected float pawnCrouchingRangeMult = 0.2f;

        /// <summary>
        /// Runtime state, shown in the inspector for inspection only.
        /// </summary>
        [Space(10), ReadOnly, SerializeField] private Pawn _pawnTarget;
        [ReadOnly, SerializeField] private Transform _target;
        [ReadOnly, SerializeField] private Transform _previousTarget;
        [ReadOnly, SerializeField] private Vector3 _targetPosition;

        [Space(10), SerializeField] private bool drawGizmos = true;

        /// <summary>
        /// Working copies used by all range checks; they are either the serialized defaults or
        /// values from SetOverrideRanges.
        /// </summary>
        protected float _searchRange;
        protected float _targetLoseRange;
        /// <summary>
        /// Cached by TickTarget and TargetCloseEnough, so they describe the last tick rather than
        /// the current frame.
        /// </summary>
        protected float distanceToTarget;
        protected Vector3 directionToTarget;
        protected float angleToTarget;
        private bool hasLineOfSight;
        /// <summary>
        /// Updated only when a newly set target has a Pawn component.
        /// </summary>
        private float lastTargetFoundTime;

        /// <summary>
        /// Arguments are the old target, then the new one. Clearing the target raises it with null
        /// as the new target.
        /// </summary>
        public Action<Transform, Transform> OnTargetChanged;

        public Pawn PawnTarget => _pawnTarget;
        public Transform Target => _target;
        public Transform PreviousTarget => _previousTarget;
        public Vector3 TargetPosition { get => _targetPosition; set => _targetPosition = value; }
        public LayerMask ObstacleLayer => obstacleLayer;
        public float TargetLoseRange => _targetLoseRange;
        public float LastTargetFoundTime => lastTargetFoundTime;
        public float DistanceToTarget => distanceToTarget;
        public float AngleToTarget => angleToTarget;
        public bool HasLineOfSight => hasLineOfSight;

        /// <summary>
        /// Shared hit buffer for OverlapSphereNonAlloc; it starts at 32 and grows in
        /// GetCollidersInRange.
        /// </summary>
        protected Collider[] playerColliders = new Collider[32];

        public virtual void Awake()
        {
            // Set first so the working ranges are valid before any FixedUpdate uses them.
            SetDefaultRanges();

            if (targetingOriginTr == null)
            {
                targetingOriginTr = transform;
            }
            if (lineOfSightOriginTr == null)
            {
                lineOfSightOriginTr = transform;
            }

            lastTargetFoundTime = Time.time;
        }

        protected virtual void FixedUpdate()
        {
            // On clients nothing here runs, so the target fields change only on the server.
            if (!isServer) return;

            if (Target != null)
            {
                // TickTarget may clear the target. The next step, or the search just below, then
                // looks for a new one.
                TickTarget();
                if (alwaysFindBestTarget)
                {
                    FindTarget();
                }
                return;
            }

            FindTarget();
        }

        protected virtual void TickTarget()
        {
            // Overwritten on every tick, so a value given through the TargetPosition setter lasts
            // only until then.
            _targetPosition = Target.position;
            directionToTarget = TargetPosition - targetingOriginTr.position;
            // The angle is taken from this object's forward, while direction and distance come
            // from targetingOriginTr.
            angleToTarget = Vector3.Angle(transform.forward, directionToTarget);
            distanceToTarget = directionToTarget.magnitude;
            hasLineOfSight = CheckLineOfSight(TargetPosition);

            // Relies on the distance and line of sight computed just above.
            if (!IsCurrentTargetValid())
            {
                SetTarget(null);
            }
        }

        protected virtual bool IsCurrentTargetValid()
        {
            if (_target == transform)
            {
                return false;
            }

            // Dead and hiding checks apply only to targets that have a Pawn; other targets skip
            // them.
            if (_pawnTarget != null)
            {
                // Is dead
                if (_pawnTarget.IsDead)
                {
                    return false;
                }
                // Is hiding
                if (_pawnTarget.Blackboard.IsHiding)
                {
                    return false;
                }
            }

            // Also refreshes _targetPosition, directionToTarget and distanceToTarget.
            if (!TargetCloseEnough())
            {
                return false;
            }

            // If no line of sight
            if (!hasLineOfSight)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Needs a non-null Target. With a lose range of 12, a distance of exactly 12 still counts
        /// as close enough; 12.01 does not.
        /// </summary>
        public virtual bool TargetCloseEnough()
        {
            _targetPosition = Target.position;
            directionToTarget = TargetPosition - targetingOriginTr.position;
            distanceToTarget = directionToTarget.magnitude;
            if (distanceToTarget > _targetLoseRange)
            {
                return false;
            }
            return true;
        }

        protected virtual void FindTarget()
        {
            // Uses the working search range and the serialized full look angle.
            Transform target = FindClosestPlayerInSight(_searchRange, lookAngle);

            // Reassigning the same target is skipped, so no event fires while the closest
            // candidate stays the same.
            if (target != null && target != Target)
            {
                SetTarget(target);
            }
        }

        public virtual void SetTarget(Transform newTarget)
        {
            // Self target exception
            if (newTarget == transform)
            {
                return;
            }
            Transform oldTarget = Target;
            // Only a real target becomes _previousTarget, so clearing twice keeps the earlier one.
            if (oldTarget != null)
            {
                _previousTarget = oldTarget;
            }

            if (newTarget == null)
            {
                _target = null;
                _pawnTarget = null;
            }
            else
            {
                _target = newTarget;
                // Only looks on the target transform's own GameObject.
                _pawnTarget = newTarget.GetComponent<Pawn>();

                if (_pawnTarget != null)
                {
                    lastTargetFoundTime = Time.time;
                }

                // Checks the new target at once. If the new target X is invalid, the nested
                // SetTarget(null) clears it and raises (X, null). The return below then stops the
                // outer (old, X) event, so listeners never see X kept.
                TickTarget();
                if (_target != newTarget)
                {
                    return;
                }
            }

            OnTargetChanged?.Invoke(oldTarget, newTarget);
        }

        public void SetOverrideRanges(float searchRange, float targetLoseRange)
        {
            // Stays in effect until SetDefaultRanges is called.
            _searchRange = searchRange;
            _targetLoseRange = targetLoseRange;
        }

        public void SetDefaultRanges()
        {
            _searchRange = searchRange;
            _targetLoseRange = targetLoseRange;
        }

        public void SetEnabled(bool enabled)
        {
            // When disabled, Unity stops calling FixedUpdate, so targeting pauses with the current
            // target left in place.
            this.enabled = enabled;
        }

        protected virtual Transform FindClosestPlayerInSight(float searchRadius, float lookAngle)
        {
            int collidersHit = GetCollidersInRange(searchRadius);
            Transform target = null;

            float currentBestDist = float.MaxValue;

            // Target the closest pawn if any
            for (int i = 0; i < collidersHit; i++)
            {
                // A child collider yields the child transform, and that transform becomes the
                // target.
                Transform currentTr = playerColliders[i].transform;

                // Skip self
                if (currentTr == transform || currentTr.root == transform)
                {
                    continue;
                }

                float searchRadiusMultiplier = 1;

                // If the transform is a pawn, apply the pawn search radius modifiers
                if (currentTr.TryGetComponent(out Pawn currentPawn))
                {
                    // Skip if pawn is dead or hiding
                    if (currentPawn.IsDead || currentPawn.Blackboard.IsHiding)
                    {
                        continue;
                    }

                    // Is the pawn crouching?
                    if (currentPawn.Blackboard.IsCrouching)
                    {
                        searchRadiusMultiplier = pawnCrouchingRangeMult;
                    }
                    // Is the pawn still?
                    else if (!currentPawn.Blackboard.IsMoving)
                    {
                        searchRadiusMultiplier = pawnNonMovingRangeMult;
                    }
                }
                // If not a pawn, but still only want to target pawns, skip
                else if (onlyTargetPawns)
                {
                    continue;
                }

                Vector3 directionToTarget = currentTr.position - targetingOriginTr.position;
                float directionSqrMagnitude = directionToTarget.sqrMagnitude;

                // Apply search radius modifier
                // Skip check if multiplier is the default 1 value
                if (searchRadiusMultiplier != 1 && directionSqrMagnitude > Mathf.Pow(searchRadius * searchRadiusMultiplier, 2))
                {
                    continue;
                }

                Vector3 directionToTargetNormalized = directionToTarget.normalized;

                // If closer than the min distance ignore angle requirement
                if (directionSqrMagnitude >= minDistIgnoreAngle * minDistIgnoreAngle)
                {
                    // Check angle
                    if (Vector3.Angle(transform.forward, directionToTargetNormalized) > lookAngle * 0.5f)
                    {
                        continue;
                    }
                }

                // Line of sight check
                // Skip if this collider is further away than the best one found so far
                if (CheckLineOfSight(currentTr.position) && directionSqrMagnitude < currentBestDist)
                {
                    currentBestDist = directionSqrMagnitude;
                    target = currentTr;
                }
            }

            return target;
        }

        public bool CheckLineOfSight(Vector3 targetPos)
        {
            // True when no collider on obstacleLayer, trigger colliders aside, lies between the
            // origin and the point.
            return !Physics.Linecast(lineOfSightOriginTr.position, targetPos, obstacleLayer, QueryTriggerInteraction.Ignore);
        }

        protected int GetCollidersInRange(float searchRadius)
        {
            // Returns at most the buffer length, even when more colliders overlap.
            int collidersHit = Physics.OverlapSphereNonAlloc(targetingOriginTr.position, searchRadius, playerColliders, playerLayer);

            // If at max capacity, double the array size and try again
            if (collidersHit == playerColliders.Length)
            {
                Debug.Log($"[NpcTargeting] Hit array capacity reached ({playerColliders.Length}), doubling array size");
                Collider[] newHitsArray = new Collider[playerColliders.Length * 2];
                Array.Copy(playerColliders, newHitsArray, playerColliders.Length);
                playerColliders = newHitsArray;
            }

            return collidersHit;
        }

        protected virtual void OnDrawGizmos()
        {
            if (!Application.isPlaying) return;
            if (!drawGizmos) return;

            if (Target != null)
            {
                // Draw target lose range
                Gizmos.color = Color.magenta.alpha(0.75f);
                Gizmos.DrawWireSphere(targetingOriginTr.position, _targetLoseRange);

                // Color based on line of sight status
                if (hasLineOfSight)
                {
                    Gizmos.color = Color.green;
                }
                else
                {
                    Gizmos.color = Color.red;
                }

                Gizmos.DrawLine(lineOfSightOriginTr.position, Target.position);
            }
            else
            {
                // Draw search range
                // If the local pawn, do so with the search range multiplier
                float _searchRange = this._searchRange;
                if (Pawn.LocalInstance != null)
                {
                    // Crouching?
                    if (Pawn.LocalInstance.Blackboard.IsCrouching)
                    {
                        _searchRange *= pawnCrouchingRangeMult;
                    }
                    // Standing still?
                    else if (!Pawn.LocalInstance.Blackboard.IsMoving)
                    {
                        _searchRange *= pawnNonMovingRangeMult;
                    }
                }

                // Check for distance ignore angle range
                DebugExtension.DebugCircle(targetingOriginTr.position, transform.up, Color.magenta, minDistIgnoreAngle, 0, true);

                Gizmos.color = Color.yellow.alpha(0.75f);
                // Yellow cone covering the scaled search range and the full look angle.
                Utility.DrawWireSemicircle(targetingOriginTr.position, transform.forward, _searchRange, lookAngle, 5);
            }
        }
    }
}
