using System;
using UnityEngine;
using UnityEngine.AI;
using Mirror;

namespace ZALVIFEN.Npc.UsEnemy
{
    /// <summary>
    /// Server-side follow state. It moves the agent toward CurrentTarget, sprints when the target
    /// is far, and stops inside minDistance or outside the facing angle. Every stop is followed by
    /// a hold period. When the agent stalls on its path, it is sent to sampled offset points around
    /// the obstacle.
    /// </summary>
    public class StateUsEnemyFollowTargetComponent : StateComponentBase
    {
        private NpcBehaviour _npcBehaviour;
        private Settings _settings;

        // Stuck handling
        private const float STUCK_POSITION_THRESHOLD = 0.1f;
        private const float STUCK_CHECK_INTERVAL = 0.5f;
        /// <summary>
        /// Stalls are counted in STUCK_CHECK_INTERVAL steps, so 1 s means two consecutive still
        /// checks, about 0.5 s to 1 s of real time.
        /// </summary>
        private const float STUCK_TIME_BEFORE_OFFSET = 1f;
        private const float STUCK_OFFSET_DISTANCE = 4f;
        private const float UNSTUCK_MOVE_TIME = 1f;

        private Vector3 _lastCheckedPosition;
        private float _lastCheckTime;
        private float _stuckDuration;
        private float _movingDuration;
        private bool _isStuck;
        private Vector3 _offsetTarget;
        private int _offsetAttempt;

        // Tracking while stopped
        private Vector3 _lastStoppedPosition; // Position recorded while stopped
        private float _lastStoppedCheckTime; // When we last recorded position while stopped
        private bool _isStopped;

        // Sprint to target behavior
        private bool _isSprintingToTarget;

        // Stopping distance cooldown - pause movement for 1.5s after reaching stopping distance
        // This prevents the npc from immediately toggling on/off movement when exactly at the stopping distance
        private float _stoppingDistanceCooldownEndTime;
        private bool _isInStoppingDistanceCooldown;
        private const float STOPPING_DISTANCE_COOLDOWN = 1.5f;

        public StateUsEnemyFollowTargetComponent(NpcBehaviour npcBehaviour, Settings settings)
        {
            _npcBehaviour = npcBehaviour;
            _settings = settings;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            _lastCheckedPosition = _npcBehaviour.transform.position;
            _lastCheckTime = Time.time;
            _stuckDuration = 0f;
            _movingDuration = 0f;
            _isStuck = false;
            _offsetTarget = Vector3.zero;
            _offsetAttempt = 0;

            _lastStoppedPosition = Vector3.zero;
            _lastStoppedCheckTime = 0f;
            _isStopped = false;
            _isSprintingToTarget = false;
            _stoppingDistanceCooldownEndTime = 0f;
            _isInStoppingDistanceCooldown = false;

            if (_npcBehaviour != null && _npcBehaviour.isServer)
            {
                // Start at walking speed - will sprint if target is far
                _npcBehaviour.Speed = _settings.followSpeed;
                _npcBehaviour.Agent.stoppingDistance = _settings.minDistance;
            }
        }

        public override void FixedUpdateComponent()
        {
            if (_npcBehaviour.CurrentTarget == null)
            {
                return;
            }

            Vector3 targetPosition = _npcBehaviour.CurrentTarget.position;
            Vector3 npcPosition = _npcBehaviour.transform.position;

            // Check if cooldown has expired
            if (_isInStoppingDistanceCooldown && Time.time >= _stoppingDistanceCooldownEndTime)
            {
                _isInStoppingDistanceCooldown = false;
                _stoppingDistanceCooldownEndTime = 0f;
            }

            // Stuck handling: check position periodically
            if (Time.time - _lastCheckTime >= STUCK_CHECK_INTERVAL)
            {
                float distanceFromLastChecked = Vector3.Distance(npcPosition, _lastCheckedPosition);

                // Moving less than 0.1 units per 0.5 s check, under 0.2 units/s, counts as not
                // moving.
                if (distanceFromLastChecked > STUCK_POSITION_THRESHOLD)
                {
                    // Moving, reset stuck counter and track moving time for recovery
                    _movingDuration += STUCK_CHECK_INTERVAL;
                    _stuckDuration = 0f;

                    // If moving for enough time after being stuck, try to resume original path

                    if (_isStuck && _movingDuration >= UNSTUCK_MOVE_TIME)
                    {
                        _isStuck = false;
                        _offsetAttempt = 0;
                    }
                }
                else
                {
                    _movingDuration = 0f;

                    // A stall only counts while the agent is meant to move. A stopped agent or one
                    // without a path never builds up stuck time.
                    if (!_npcBehaviour.Agent.isStopped && _npcBehaviour.Agent.hasPath)
                    {
                        _stuckDuration += STUCK_CHECK_INTERVAL;

                        if (_stuckDuration >= STUCK_TIME_BEFORE_OFFSET)
                        {
                            // Stuck, calculate offset target and prioritize it
                            if (!_isStuck)
                            {
                                _isStuck = true;
                            }

                            // Incremented before sampling, so the first offset uses attempt 1. The
                            // cycle runs -perpendicular, back-diagonal, back-diagonal,
                            // perpendicular, then repeats.
                            _offsetAttempt++;
                            _offsetTarget = CalculateOffsetOnNavMesh(targetPosition);
                            // Resetting here means a still-blocked agent picks the next offset
                            // direction every further 1 s.
                            _stuckDuration = 0f;
                        }
                    }
                }

                _lastCheckedPosition = npcPosition;
                _lastCheckTime = Time.time;
            }

            // Following during cooldown: stop immediately and hold position
            if (_isInStoppingDistanceCooldown)
            {
                // Always stop immediately when in cooldown to prevent movement
                if (!_isStopped)
                {
                    _isStopped = true;

                    if (_npcBehaviour.Agent.isOnNavMesh)
                    {
                        // Warping to its own position halts the agent where it stands instead of
                        // letting it coast.
                        _npcBehaviour.Agent.Warp(npcPosition);
                    }
                }

                // Hold position during cooldown - keep everything stopped
                _npcBehaviour.Agent.isStopped = true;
                _npcBehaviour.Agent.ResetPath();

                if (_npcBehaviour.Agent.isOnNavMesh)
                {
                    // Warp again only if the agent still drifts faster than the stall threshold.
                    if (_npcBehaviour.Agent.velocity.magnitude > STUCK_POSITION_THRESHOLD)
                    {
                        _npcBehaviour.Agent.Warp(npcPosition);
                    }
                }

                _npcBehaviour.IsMoving = false;
                _npcBehaviour.IsSprinting = false;
                _npcBehaviour.Speed = 0f;

                // Return early to prevent any movement logic from resuming the path
                _npcBehaviour.SetDirectionLookAt(targetPosition);

                return;
            }

            // Retreat if target gets too close
            if (_settings.retreatUnderMinDistance &&
                _npcBehaviour.targeting.DistanceToTarget <= _settings.minDistance - _settings.retreatBuffer)
            {
                Vector3 directionFromTarget = (npcPosition - targetPosition).normalized;
                float retreatDistance = _settings.minDistance + (_settings.retreatBuffer * 0.5f);
                Vector3 retreatPosition = targetPosition + (directionFromTarget * retreatDistance);

                _npcBehaviour.Agent.SetDestination(retreatPosition);
                _npcBehaviour.SetDirectionFacing();
                _npcBehaviour.Agent.isStopped = false;
                _npcBehaviour.IsMoving = true;
                _npcBehaviour.IsSprinting = false;
                _npcBehaviour.Speed = _settings.followSpeed;
                return;
            }
            // Move towards target or stop if close enough or angle doesn't meet the threshold
            // isSprintingToTarget and isStopped prevent stopping from toggling on every fixed update on the threshold
            else if (_npcBehaviour.targeting.DistanceToTarget <= _settings.minDistance ||
                        (_settings.minAngleFromTarget > 0f &&
                        _npcBehaviour.AngleTowardsDirection > _settings.minAngleFromTarget))
            {
                // The hold is armed only on the transition into the stopped state. Remaining
                // stopped after it expires does not re-arm it.
                if (!_isStopped)
                {
                    _isStopped = true;

                    // Activate cooldown to prevent immediate toggling
                    if (!_isInStoppingDistanceCooldown)
                    {
                        _stoppingDistanceCooldownEndTime = Time.time + STOPPING_DISTANCE_COOLDOWN;
                        _isInStoppingDistanceCooldown = true;
                    }

                    if (_npcBehaviour.Agent.isOnNavMesh)
                    {
                        _npcBehaviour.Agent.Warp(npcPosition);
                    }
                }

                // Stop the agent completely
                _npcBehaviour.Agent.isStopped = true;
                _npcBehaviour.Agent.ResetPath();

                if (_npcBehaviour.Agent.isOnNavMesh)
                {
                    if (_npcBehaviour.Agent.velocity.magnitude > STUCK_POSITION_THRESHOLD)
                    {
                        _npcBehaviour.Agent.Warp(npcPosition);
                    }
                }

                _npcBehaviour.IsMoving = false;
                _npcBehaviour.IsSprinting = false;
                _npcBehaviour.Speed = 0f;

                // Reset sprint-to-target state when stopping (will need to sprint again later)
                _isSprintingToTarget = false;

                // Re-records the stopped position at most once every 0.1 s.
                if (Time.time - _lastStoppedCheckTime >= STUCK_POSITION_THRESHOLD)
                {
                    _lastStoppedPosition = npcPosition;
                    _lastStoppedCheckTime = Time.time;
                }
                else if (_lastStoppedPosition == Vector3.zero)
                {
                    _lastStoppedPosition = npcPosition;
                    _lastStoppedCheckTime = Time.time;
                }

                // Reaching the target ends any stuck recovery, so the next approach starts on the
                // direct path.
                if (_isStuck)
                {
                    _isStuck = false;
                    _offsetAttempt = 0;
                }

                _npcBehaviour.SetDirectionLookAt(targetPosition);
                return;
            }

            // Leaving the stopped state means the next stop will arm a fresh hold.
            _isStopped = false;
            _lastStoppedPosition = Vector3.zero;
            _lastStoppedCheckTime = 0f;

            Vector3 destination = _isStuck ? _offsetTarget : targetPosition;
            _npcBehaviour.Agent.SetDestination(destination);
            _npcBehaviour.Agent.isStopped = false;
            _npcBehaviour.IsMoving = true;

            // Determine if we should sprint or walk
            float distanceToTarget = _npcBehaviour.targeting.DistanceToTarget;

            // Start sprinting when target is beyond sprint distance
            // Once started sprinting, continue until closer to target
            if (!_isSprintingToTarget && distanceToTarget > _settings.sprintDistance)
            {
                _isSprintingToTarget = true;
            }

            // Sprint if we've started sprinting, otherwise walk
            // Once started sprinting, continue sprinting until closer to target
            if (_isSprintingToTarget)
            {
                _npcBehaviour.IsSprinting = true;
                _npcBehaviour.Speed = _settings.followSprintSpeed;
            }
            else
            {
                _npcBehaviour.IsSprinting = false;
                _npcBehaviour.Speed = _settings.followSpeed;
            }
            _npcBehaviour.SetDirectionLookAt(targetPosition);
        }

        private Vector3 CalculateOffsetOnNavMesh(Vector3 targetPosition)
        {
            Vector3 npcPosition = _npcBehaviour.transform.position;
            Vector3 directionToTarget = (targetPosition - npcPosition).normalized;
            // Crossing with up gives a horizontal side direction. If the target is at the NPC's
            // position or straight above or below it, this is zero, and the side offsets collapse
            // to the NPC's own position.
            Vector3 perpendicular = Vector3.Cross(directionToTarget, Vector3.up).normalized;

            // Alternate between left and right of the original path
            Vector3 offsetDirection;
            switch (_offsetAttempt % 4)
            {
                case 0: offsetDirection = perpendicular; break;
                case 1: offsetDirection = -perpendicular; break;
                // Backing off diagonally has length √2 before Normalize, so every candidate ends
                // up exactly STUCK_OFFSET_DISTANCE away.
                case 2: offsetDirection = -directionToTarget + perpendicular; break;
                case 3: offsetDirection = -directionToTarget - perpendicular; break;
                default: offsetDirection = perpendicular; break;
            }

            offsetDirection.Normalize();
            Vector3 candidatePosition = npcPosition + offsetDirection * STUCK_OFFSET_DISTANCE;

            // Validate and sample position on navmesh
            if (NavMesh.SamplePosition(candidatePosition, out NavMeshHit hit, STUCK_OFFSET_DISTANCE, NavMesh.AllAreas))
            {
                return hit.position;
            }

            // Fallback is to sample position closer to target if no valid offset found
            if (NavMesh.SamplePosition(Vector3.Lerp(npcPosition, targetPosition, 0.5f), out NavMeshHit halfWayHit, STUCK_OFFSET_DISTANCE, NavMesh.AllAreas))
            {
                return halfWayHit.position;
            }

            // Last resort is the raw target position, not checked against the NavMesh.
            return targetPosition;
        }

        public override void OnExitState(IState toState = null)
        {
            _npcBehaviour.Agent.isStopped = true;
            _npcBehaviour.IsMoving = false;
            _npcBehaviour.IsSprinting = false;
        }

        [Serializable]
        public class Settings
        {
            [Tooltip("If distance to target is under this distance, stop moving.")]
            [Min(0f)]
            public float minDistance = 1f;

            public bool retreatUnderMinDistance = false;

            [Tooltip("Buffer distance added to minDistance when retreating")]
            [Min(0.1f)]
            public float retreatBuffer = 1f;

            /// <summary>
            /// 0 turns the facing check off entirely.
            /// </summary>
            [Tooltip("Minimum angle from the target to move towards it. 0 = disabled.")]
            [Range(0f, 180f)]
            public float minAngleFromTarget = 45f;

            [Tooltip("Speed to use when following a target (walking speed).")]
            [Min(0f)]
            public float followSpeed = 3.0f;

            [Tooltip("Speed to use when sprinting to catch up to target.")]
            [Min(0f)]
            public float followSprintSpeed = 5.0f;

            [Tooltip("Distance threshold - sprint if target is further than this, walk if closer.")]
            [Min(0f)]
            public float sprintDistance = 8f;
        }
    }
}
