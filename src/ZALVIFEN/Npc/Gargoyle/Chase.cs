/*
 * Drives a flying NPC's chase behaviour inside a hierarchical state machine. Build creates one
 * ChaseState and registers it with two components: a distance trigger that enqueues TryGrab when
 * the state's flags allow it, and a target-lost hook that calls OnTargetLost. On the server,
 * FixedUpdateState runs exactly one sub-mode per physics tick, checked in priority order: shrink
 * exit, stuck check, climbing, diving, flying to the last known position, then normal chasing. The
 * sub-modes share the mode flags, the last known position and a stuck-check baseline, which each
 * mode switch restarts. Movement writes transform.position directly after EnterState sets
 * IsKinematic when a Rigidbody exists.
 */
using System;
using BAP.HFSM;
using UnityEngine;
using UnityEngine.Serialization;
using Utilities;

namespace ZALVIFEN.Npc.Gargoyle
{
    public static class Chase
    {
        /// <summary>
        /// Called once per state machine, so a single ChaseState instance is reused every time the
        /// state is entered.
        /// </summary>
        public static void Build(GargoyleStateMachine sm, Settings settings)
        {
            // Created as a local before registration because the grab predicate and the
            // lost-target callback both capture it.
            ChaseState chaseState = new ChaseState(sm, settings);
            // The grab predicate is evaluated by the component, not stored, so it reads the
            // state's current flags: grabbing is blocked while heading to a last known position,
            // while line of sight is lost, or while the NPC is shrunk.
            sm.RegisterState(chaseState
                .AddComponent(new StateNpcOnTargetDistTriggerComponent(
                    sm._npcBehaviour.targeting,
                    settings.targetGrabTriggerSettings,
                    sm.EnqueueTransition<TryGrab.TryGrabState>,
                    () => !chaseState.IsGoingToLastPosition && chaseState.HasLineOfSight && !sm._npcBehaviour.IsShrunk
                ))
                .AddComponent(new StateNpcOnTargetLostComponent(
                    sm._npcBehaviour.targeting,
                    () => chaseState.OnTargetLost()
                ))
            );
        }

        /// <summary>
        /// Serializable so the nested settings show up and can be edited inside whatever component
        /// holds them.
        /// </summary>
        [Serializable]
        public class Settings
        {
            [Header("Line of Sight")]
            [Tooltip("Layer mask for obstacles that block line of sight")]
            public LayerMask lineOfSightObstacleLayer;
            [Space(5)]
            [BoxArea]
            public RangeFloat chaseDurationRange;
            [Space(5)]
            [BoxArea]
            public StateNpcOnTargetDistTriggerComponent.Settings targetGrabTriggerSettings;
            
            [Tooltip("Speed when chasing target")]
            public float flySpeed = 8f;
            
            [Tooltip("Rotation speed during flight")]
            public float rotationSpeed = 5f;
            
            [Tooltip("Offset from target position to fly toward (in world space)")]
            public Vector3 targetPositionOffset = new Vector3(0f, 1f, 0f);
            
            [Header("Flight")]
            [Tooltip("How quickly direction changes (higher = snappier, lower = smoother curves)")]
            public float directionSmoothSpeed = 5f;
            
            /// <summary>
            /// Stuck detection works in windows of stuckTimeout seconds; with the defaults the NPC
            /// must cover at least 0.5 × 1 = 0.5 units of straight-line distance in each 1 s
            /// window.
            /// </summary>
            [Header("Stuck Detection")]
            [Tooltip("Time without sufficient movement before considered stuck")]
            public float stuckTimeout = 1f;
            
            [Tooltip("Minimum distance to move per second to not be considered stuck")]
            public float stuckThreshold = 0.5f;
            
            [Header("Last Known Position")]
            [Tooltip("How close to last known position before transitioning to Return")]
            public float lastPositionArrivalThreshold = 2f;
            
            /// <summary>
            /// Counted from the moment OnTargetLost switches to last-position mode.
            /// </summary>
            [Tooltip("Max time to spend flying to last known position before giving up")]
            public float lastPositionTimeout = 5f;
            
            /// <summary>
            /// Inside this distance speed scales linearly down toward minSlowdownSpeedMultiplier,
            /// e.g. at 2.5 of 5 units the multiplier is Lerp(0.3, 1, 0.5) = 0.65, giving 8 × 0.65 =
            /// 5.2.
            /// </summary>
            [Tooltip("Distance at which to start slowing down when approaching last position")]
            public float slowdownDistance = 5f;
            
            [Tooltip("Minimum speed when slowing down (fraction of flySpeed)")]
            public float minSlowdownSpeedMultiplier = 0.3f;
            
            /// <summary>
            /// Also sets how high the NPC climbs before a dive and, plus 0.5, how far up the
            /// ceiling probe reaches.
            /// </summary>
            [Tooltip("Height offset for elevated line of sight check")]
            public float losHeightOffset = 1f;
            
            [Tooltip("Time without line of sight before giving up on target")]
            public float losLostTimeout = 3f;
        }
        
        public class ChaseState : NpcState
        {
            private GargoyleStateMachine _sm;
            private Settings _settings;
            /// <summary>
            /// Lerped toward the wanted direction each tick, so its length can drop below 1; it is
            /// normalized before being used as a velocity.
            /// </summary>
            private Vector3 _smoothedDirection;
            /// <summary>
            /// Start position and time of the current stuck-check window; every mode change resets
            /// both so a new mode is not judged on distance from the previous one.
            /// </summary>
            private Vector3 _stuckCheckStartPosition;
            private float _stuckCheckStartTime;
            /// <summary>
            /// Already includes targetPositionOffset, so it is an aim point rather than the
            /// target's pivot.
            /// </summary>
            private Vector3 _lastKnownTargetPosition;
            private bool _isGoingToLastPosition;
            private float _lastPositionStartTime;
            private bool _hasLineOfSight;
            private float _lastLosTime;
            /// <summary>
            /// Climb and dive take precedence over the last-position and chase modes in
            /// FixedUpdateState and are cleared only by their own update methods.
            /// </summary>
            private bool _isFlyingUpward;
            private bool _isDiving;
            private float _targetHeight;
            private Vector3 _diveTargetPosition;
            /// <summary>
            /// The previous target picked for a dive; when it becomes null the dive continues
            /// toward the last stored dive position.
            /// </summary>
            private Transform _diveTarget;
            
            /// <summary>
            /// Read by the grab predicate in Build.
            /// </summary>
            public bool IsGoingToLastPosition => _isGoingToLastPosition;
            public bool HasLineOfSight => _hasLineOfSight;

            public ChaseState(GargoyleStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }
            
            /// <summary>
            /// All per-chase fields are reset here because the same instance is re-entered; clients
            /// return early and keep no chase state.
            /// </summary>
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (!isServer) return;
                
                _sm.NetworkisFlying = true;
                
                _isGoingToLastPosition = false;
                _lastPositionStartTime = 0f;
                // Starting with sight assumed lets the grab trigger fire before the first linecast
                // and starts the sight-loss clock at entry.
                _hasLineOfSight = true;
                _lastLosTime = Time.time;
                _isFlyingUpward = false;
                _isDiving = false;
                _diveTarget = null;
                
                // Get initial target position with offset
                Transform target = _sm._npcBehaviour.CurrentTarget;
                // Without a target the NPC aims 5 units straight ahead so the direction below is
                // still defined.
                if (target != null)
                {
                    _lastKnownTargetPosition = target.position + _settings.targetPositionOffset;
                    Debug.Log($"[Gargoyle Chase] Entering chase, target at {_lastKnownTargetPosition}");
                }
                else
                {
                    // Fallback - fly forward if no target
                    _lastKnownTargetPosition = transform.position + transform.forward * 5f;
                    Debug.LogWarning("[Gargoyle Chase] Entering chase with NO TARGET - using forward position");
                }
                
                // Initialize smoothed direction toward target
                Vector3 dir = _lastKnownTargetPosition - transform.position;
                // Guards against normalizing a near-zero vector when the aim point coincides with
                // the NPC's position.
                if (dir.sqrMagnitude > 0.001f)
                {
                    _smoothedDirection = dir.normalized;
                }
                else
                {
                    _smoothedDirection = transform.forward;
                }
                
                _stuckCheckStartPosition = transform.position;
                _stuckCheckStartTime = Time.time;

                // Kinematic mode is requested only when a Rigidbody exists, since all motion here
                // is written to the transform.
                if (_sm._npcBehaviour.Rigidbody != null)
                {
                    _sm._npcBehaviour.IsKinematic = true;
                }
            }
            
            /// <summary>
            /// Repeated calls are ignored once last-position mode is active, so the timeout is not
            /// restarted by repeated loss events.
            /// </summary>
            public void OnTargetLost()
            {
                if (_isGoingToLastPosition) return;
                
                _sm._npcBehaviour.RpcSetAnimationBool("HasTarget", false);
                
                _isGoingToLastPosition = true;
                // Timeout and stuck window both start now, so the search is measured from the
                // moment the target was lost.
                _lastPositionStartTime = Time.time;
                _stuckCheckStartPosition = transform.position;
                _stuckCheckStartTime = Time.time;
            }
            
            /// <summary>
            /// Only the server simulates movement; the early returns make the sub-modes mutually
            /// exclusive within one tick.
            /// </summary>
            public override void FixedUpdateState()
            {
                base.FixedUpdateState();
                if (!isServer) return;
                
                Vector3 currentPos = transform.position;
                
                // Checked first so a shrunk NPC leaves the chase even mid-climb or mid-dive.
                if (_sm._npcBehaviour.IsShrunk)
                {
                    _sm._npcBehaviour.RpcSetAnimationBool("HasTarget", false);
                    _sm.EnqueueTransition<Return.ReturnState>();
                    return;
                }

                // Runs before every sub-mode, so climbing and diving can also end the chase when
                // progress stalls.
                if (CheckStuck(currentPos)) return;
                
                if (_isFlyingUpward)
                {
                    UpdateFlyingUpward(currentPos);
                    return;
                }
                
                if (_isDiving)
                {
                    UpdateDiving(currentPos);
                    return;
                }
                
                if (_isGoingToLastPosition)
                {
                    UpdateFlyingToLastPosition(currentPos);
                    return;
                }
                
                UpdateChasingTarget(currentPos);
            }
            
            /// <summary>
            /// While a target exists the aim point follows it each tick; if it becomes null the NPC
            /// keeps flying to the last aim point with sight marked lost, which also blocks
            /// grabbing.
            /// </summary>
            private void UpdateChasingTarget(Vector3 currentPos)
            {
                Transform target = _sm._npcBehaviour.CurrentTarget;
                
                if (target != null)
                {
                    _lastKnownTargetPosition = target.position + _settings.targetPositionOffset;
                    
                    // Both ends of the linecast are raised by losHeightOffset so low floor
                    // geometry between NPC and target does not block sight.
                    Vector3 losOrigin = currentPos + Vector3.up * _settings.losHeightOffset;
                    Vector3 targetPos = _lastKnownTargetPosition + Vector3.up * _settings.losHeightOffset;
                    _hasLineOfSight = !Physics.Linecast(
                        losOrigin,
                        targetPos,
                        _settings.lineOfSightObstacleLayer,
                        QueryTriggerInteraction.Ignore
                    );
                    
                    // Sight is allowed to drop briefly: with losLostTimeout 3 and last sight at t
                    // = 10 s, the transition to Return happens on the first tick at or after t =
                    // 13 s.
                    if (_hasLineOfSight)
                    {
                        _lastLosTime = Time.time;
                    }
                    else if (Time.time - _lastLosTime >= _settings.losLostTimeout)
                    {
                        Debug.Log("[Gargoyle Chase] Lost line of sight for too long, transitioning to Return");
                        _sm._npcBehaviour.RpcSetAnimationBool("HasTarget", false);
                        _sm.EnqueueTransition<Return.ReturnState>();
                        return;
                    }
                }
                else
                {
                    _hasLineOfSight = false;
                }
                
                FollowPath(currentPos, _settings.flySpeed);
                Vector3 toTarget = (_lastKnownTargetPosition - currentPos).normalized;
                RotateToward(toTarget);
            }
            
            /// <summary>
            /// Entered only after OnTargetLost, which already cleared the HasTarget animation bool,
            /// so the Return transitions here do not clear it again.
            /// </summary>
            private void UpdateFlyingToLastPosition(Vector3 currentPos)
            {
                float distToLastPos = Vector3.Distance(currentPos, _lastKnownTargetPosition);
                
                // Arrived at last known position, check for target
                if (distToLastPos <= _settings.lastPositionArrivalThreshold)
                {
                    // The previous target gets one sight check per target: it is recorded via
                    // AddLosCheckedTarget whether or not it is visible, so later arrivals skip it
                    // and go straight to Return.
                    Transform prevTarget = _sm._npcBehaviour.targeting.PreviousTarget;
                    
                    if (prevTarget != null && !_sm.IsLosChecked(prevTarget))
                    {
                        Vector3 losOrigin = currentPos + Vector3.up * _settings.losHeightOffset;
                        Vector3 targetPos = prevTarget.position + _settings.targetPositionOffset;

                        bool hasLos = !Physics.Linecast(
                            losOrigin, 
                            targetPos, 
                            _settings.lineOfSightObstacleLayer, 
                            QueryTriggerInteraction.Ignore
                        );
                        Debug.Log($"[Gargoyle Chase LOS] losOrigin: {losOrigin}, targetPos: {targetPos}, hasLos: {hasLos}");
                        
                        _sm.AddLosCheckedTarget(prevTarget);
                        
                        if (hasLos)
                        {
                            Debug.Log("[Gargoyle Chase] Reached last known position and can see target - flying upward to dive");
                            
                            _isGoingToLastPosition = false;
                            _isFlyingUpward = true;
                            _diveTarget = prevTarget;
                            _diveTargetPosition = targetPos;
                            // The climb goal is measured from the height at arrival, one
                            // losHeightOffset above it.
                            _targetHeight = currentPos.y + _settings.losHeightOffset;
                            
                            _sm._npcBehaviour.RpcSetAnimationBool("HasTarget", true);
                            
                            _stuckCheckStartPosition = currentPos;
                            _stuckCheckStartTime = Time.time;
                            
                            return;
                        }
                    }
                    
                    Debug.Log("[Gargoyle Chase] No target or can't see target - transitioning to Return");
                    _sm.EnqueueTransition<Return.ReturnState>();
                    return;
                }
                
                // Timeout check
                if (Time.time >= _lastPositionStartTime + _settings.lastPositionTimeout)
                {
                    Debug.Log("[Gargoyle Chase] Last position timeout - transitioning to Return");
                    _sm.EnqueueTransition<Return.ReturnState>();
                    return;
                }
                
                // Full speed outside slowdownDistance; inside it the multiplier runs from 1 at the
                // edge down to minSlowdownSpeedMultiplier at zero distance.
                float speedMultiplier = 1f;
                if (distToLastPos < _settings.slowdownDistance)
                {
                    float t = distToLastPos / _settings.slowdownDistance;
                    speedMultiplier = Mathf.Lerp(_settings.minSlowdownSpeedMultiplier, 1f, t);
                }
                
                float speed = _settings.flySpeed * speedMultiplier;
                FollowPath(currentPos, speed);
                Vector3 toTarget = (_lastKnownTargetPosition - currentPos).normalized;
                RotateToward(toTarget);
            }
            
            /// <summary>
            /// Climbs straight up at flySpeed while turning horizontally toward the dive target,
            /// then hands over to diving.
            /// </summary>
            private void UpdateFlyingUpward(Vector3 currentPos)
            {
                float remainingHeight = _targetHeight - currentPos.y;
                
                // The probe reaches 0.5 beyond the climb height, so an overhead obstacle ends the
                // climb early instead of the NPC pressing into it.
                bool hitCeiling = Physics.Raycast(
                    currentPos, 
                    Vector3.up, 
                    out RaycastHit ceilingHit, 
                    _settings.losHeightOffset + 0.5f, 
                    _settings.lineOfSightObstacleLayer, 
                    QueryTriggerInteraction.Ignore
                );
                
                // A 0.2 tolerance avoids overshooting on the final tick, since each tick climbs
                // flySpeed × fixedDeltaTime (8 × 0.02 = 0.16 with defaults).
                if (remainingHeight <= 0.2f || hitCeiling)
                {
                    Debug.Log($"[Gargoyle Chase] Finished flying upward (hitCeiling: {hitCeiling}), now diving toward target");
                    
                    _isFlyingUpward = false;
                    _isDiving = true;
                    
                    if (_diveTarget != null)
                    {
                        // Refreshed at the top of the climb because the target may have moved
                        // while the NPC was rising.
                        _diveTargetPosition = _diveTarget.position + _settings.targetPositionOffset;
                    }
                    
                    _stuckCheckStartPosition = currentPos;
                    _stuckCheckStartTime = Time.time;
                    
                    return;
                }
                
                Vector3 movement = Vector3.up * _settings.flySpeed * Time.fixedDeltaTime;
                transform.position = currentPos + movement;
                
                if (_diveTarget != null)
                {
                    Vector3 toTarget = (_diveTarget.position - currentPos).normalized;
                    RotateToward(toTarget);
                }
            }
            
            /// <summary>
            /// Each tick the dive re-aims at the live target, keeps the last known position in step
            /// and passes the target to targeting.SetTarget.
            /// </summary>
            private void UpdateDiving(Vector3 currentPos)
            {
                if (_diveTarget != null)
                {
                    _diveTargetPosition = _diveTarget.position + _settings.targetPositionOffset;
                    _lastKnownTargetPosition = _diveTargetPosition;
                    _sm._npcBehaviour.targeting.SetTarget(_diveTarget);
                }
                
                float distToTarget = Vector3.Distance(currentPos, _diveTargetPosition);
                
                // Reuses the last-position arrival distance; on arrival sight is assumed and its
                // clock restarted, so the next tick resumes normal chasing without an immediate
                // sight-loss exit.
                if (distToTarget <= _settings.lastPositionArrivalThreshold)
                {
                    Debug.Log("[Gargoyle Chase] Finished diving, resuming normal chase");
                    
                    _isDiving = false;
                    _hasLineOfSight = true;
                    _lastLosTime = Time.time;
                    _diveTarget = null;
                    
                    _stuckCheckStartPosition = currentPos;
                    _stuckCheckStartTime = Time.time;
                    
                    return;
                }
                
                Vector3 dirToTarget = _diveTargetPosition - currentPos;
                Vector3 directionToTarget = dirToTarget.normalized;
                
                // The lerp factor is directionSmoothSpeed × fixedDeltaTime, e.g. 5 × 0.02 = 0.1,
                // so the heading moves 10% of the way toward the target each tick.
                _smoothedDirection = Vector3.Lerp(_smoothedDirection, directionToTarget, _settings.directionSmoothSpeed * Time.fixedDeltaTime);
                
                Vector3 moveVelocity = _smoothedDirection.normalized * _settings.flySpeed * Time.fixedDeltaTime;
                transform.position = currentPos + moveVelocity;
                RotateToward(directionToTarget);
            }
            
            /// <summary>
            /// Simple direct movement toward target
            /// </summary>
            private void FollowPath(Vector3 currentPos, float speed)
            {
                Vector3 targetDirection = (_lastKnownTargetPosition - currentPos);
                
                // If close to target, stop moving
                if (targetDirection.sqrMagnitude < 0.001f)
                {
                    return;
                }
                
                Vector3 directionToTarget = targetDirection.normalized;
                
                _smoothedDirection = Vector3.Lerp(_smoothedDirection, directionToTarget, _settings.directionSmoothSpeed * Time.fixedDeltaTime);
                
                // Opposite directions can cancel in the lerp, e.g. (1,0,0) and (−1,0,0) at t = 0.5
                // give zero, so the heading snaps to the raw direction instead of normalizing a
                // near-zero vector.
                if (_smoothedDirection.sqrMagnitude < 0.001f)
                {
                    _smoothedDirection = directionToTarget;
                }
                
                Vector3 moveVelocity = _smoothedDirection.normalized * speed * Time.fixedDeltaTime;
                transform.position = currentPos + moveVelocity;
            }
            
            /// <summary>
            /// Returns true after enqueuing Return, which tells FixedUpdateState to skip movement
            /// this tick.
            /// </summary>
            private bool CheckStuck(Vector3 currentPos)
            {
                // Nothing is judged until a full window has elapsed; a passing window simply
                // starts a new one from the current position.
                float elapsed = Time.time - _stuckCheckStartTime;
                // Straight-line distance from the window start, so circling in place counts as
                // stuck even at full speed.
                float distanceMoved = Vector3.Distance(currentPos, _stuckCheckStartPosition);
                
                if (elapsed >= _settings.stuckTimeout)
                {
                    float requiredDistance = _settings.stuckThreshold * _settings.stuckTimeout;
                    
                    if (distanceMoved < requiredDistance)
                    {
                        Debug.Log($"[Gargoyle Chase] Stuck for {_settings.stuckTimeout}s (moved {distanceMoved:F2}, expected {requiredDistance:F2}), marking target as dropped and returning");
                        
                        Transform target = _sm._npcBehaviour.CurrentTarget;
                        if (target != null)
                        {
                            // The current target is added to the ignored list before leaving, so
                            // getting stuck also gives up that target.
                            _sm.AddIgnoredTarget(target);
                        }
                        
                        _sm._npcBehaviour.RpcSetAnimationBool("HasTarget", false);
                        _sm.EnqueueTransition<Return.ReturnState>();
                        return true;
                    }
                    else
                    {
                        _stuckCheckStartPosition = currentPos;
                        _stuckCheckStartTime = Time.time;
                    }
                }
                
                return false;
            }
            
            /// <summary>
            /// Turns only around the vertical axis; purely vertical directions flatten to near zero
            /// and leave rotation unchanged.
            /// </summary>
            private void RotateToward(Vector3 direction)
            {
                Vector3 flat = new Vector3(direction.x, 0, direction.z);
                if (flat.sqrMagnitude > 0.001f)
                {
                    Quaternion targetRot = Quaternion.LookRotation(flat.normalized);
                    // Slerp factor is rotationSpeed × fixedDeltaTime, e.g. 5 × 0.02 = 0.1 of the
                    // remaining turn per tick.
                    transform.rotation = Quaternion.Slerp(
                        transform.rotation, 
                        targetRot, 
                        _settings.rotationSpeed * Time.fixedDeltaTime
                    );
                }
            }
            
            /// <summary>
            /// Adds nothing to the base exit; the per-chase fields are reset on the next EnterState
            /// instead.
            /// </summary>
            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
            }
        }
    }
}
