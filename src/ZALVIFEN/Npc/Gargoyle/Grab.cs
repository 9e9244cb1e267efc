/*
 * Drives the gargoyle on the server right after it seizes a target. Build registers one GrabState.
 * Its EnterState records the carried target, a fixed-length follow-through window and the starting
 * heading. Each UpdateState does one of two things: it sends the machine to Return when the target
 * reference is gone, or it runs PerformFollowThrough and queues Drop once the window ends.
 * PerformFollowThrough passes a climbing heading through a chain of probes that may bend or zero
 * it, then moves and yaws along a smoothed copy of it. Two static NPC events are subscribed on
 * entry and removed on exit, so shrinking or fishifying this gargoyle can drop the carried target.
 */
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

namespace ZALVIFEN.Npc.Gargoyle
{
    public static class Grab
    {
        public static void Build(GargoyleStateMachine sm, Settings settings)
        {
            sm.RegisterState(new GrabState(sm, settings));
        }

        /// <summary>
        /// The state stores this instance by reference, so values changed on it are read on every
        /// tick rather than fixed at Build.
        /// </summary>
        [System.Serializable]
        public class Settings
        {
            [Tooltip("Layer mask for collision avoidance")]
            public LayerMask collisionLayer;
            [Header("Follow-Through")]
            [Tooltip("Duration of the fly-through swoop after grabbing before transitioning to Drop")]
            public float flyGrabFollowThroughDuration = 0.5f;
            [Tooltip("Starting speed when flying forward (should match TryGrab flySpeed)")]
            public float flySpeed = 12f;
            [Tooltip("End speed to lerp toward (should match Drop flySpeed for smooth transition)")]
            public float endFlySpeed = 8f;
            [Tooltip("Upward speed during follow-through")]
            public float upwardSpeed = 4f;
            
            [Header("Target Grab")]
            [Tooltip("How quickly the grabbed target moves to the grab point position")]
            public float targetLerpSpeed = 10f;
            [Tooltip("How quickly the grabbed target rotates to match gargoyle Y rotation")]
            public float targetRotationSpeed = 10f;
            
            [Header("Collision Avoidance")]
            [Tooltip("Distance to raycast ahead for collision avoidance")]
            public float collisionCheckDistance = 3f;
            [Tooltip("Radius of the sphere cast for collision detection")]
            public float collisionCheckRadius = 1f;
            [Tooltip("How much to steer away from obstacles")]
            public float avoidanceStrength = 10f;
        }
        
        public class GrabState : NpcState
        {
            private GargoyleStateMachine _sm;
            private Settings _settings;
            /// <summary>
            /// Both times are stamped in EnterState, because the single registered instance is
            /// reused for every grab.
            /// </summary>
            private float _followThroughStartTime;
            private float _followThroughEndTime;
            /// <summary>
            /// This is the smoothed heading that both movement and yaw read; each tick it is
            /// slerped toward the steered direction rather than snapped to it.
            /// </summary>
            private Vector3 _flyDirection;
            
            public GrabState(GargoyleStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }
        
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // Clients run only the base logic, and all steering, event and target bookkeeping
                // happens on the server.
                if (!isServer)
                    return;

                // Suscribe to NPC events so we can release the target if this NPC is fishified or shrunk
                NpcBehaviour.OnFishifiedAction += OnFishified;
                NpcBehaviour.OnShrunk          += OnShrunk;
                
                // Play grab loop SFX
                _sm.RpcPlayGrabLoopSfx();

                // Start follow-through period
                _followThroughStartTime = Time.time;
                _followThroughEndTime = Time.time + _settings.flyGrabFollowThroughDuration;
                // The swoop starts along the body's current facing, which carries over the heading
                // the previous state left.
                _flyDirection = transform.forward;
                
                // Enable carrying animation, disable HasTarget
                _sm._npcBehaviour.RpcSetAnimationBool("Carrying", true);
                _sm._npcBehaviour.RpcSetAnimationBool("HasTarget", false);
                _sm.RpcPlayGrabSfx();

                // Store the target reference from the npcBehaviour's CurrentTarget
                Transform target = _sm._npcBehaviour.CurrentTarget;
                // With no current target, grabbedTarget keeps whatever value it already had, so
                // UpdateState's null check decides between Return and the follow-through.
                if (target != null)
                {
                    _sm.grabbedTarget = target;
                    _sm.NetworkhasGrabbedTarget = true;
                    
                    // Check if it's a player and store for cooldown check on return
                    if (target.TryGetComponent<Pawn>(out Pawn pawn))
                    {
                        _sm.GrabbedPawn = pawn;
                        // Idle.EnterState consumes this flag: it turns it into the post-grab
                        // player cooldown and clears it.
                        _sm.pendingPlayerReturnCooldown = true;
                    }
                }
            }
            
            public override void UpdateState()
            {
                base.UpdateState();

                if (!isServer)
                    return;

                // Target was destroyed — fly back
                if (_sm.grabbedTarget == null)    
                {   
                    // This check also fires after OnFishified clears the reference, so a fishified
                    // gargoyle heads back instead of finishing the swoop.
                    _sm.EnqueueTransition<Return.ReturnState>();
                    return;
                }
                
                PerformFollowThrough();
                
                // This test comes after PerformFollowThrough, so the last movement step still runs
                // on the tick the window closes.
                if (Time.time >= _followThroughEndTime)
                {
                    _sm.EnqueueTransition<Drop.DropState>();
                }
            }
            
            /// <summary>
            /// Runs one tick of follow-through: it builds a climbing heading, lets each steering
            /// and veto step reshape it in a fixed order, then moves and yaws along the smoothed
            /// _flyDirection. Avoidance only bends the heading, while the later slide, floor and
            /// path steps can zero it. A zero must stop motion, not fall back to the old heading.
            /// The early wall-overlap return skips the whole tick, so position, _flyDirection and
            /// rotation all stay unchanged.
            /// </summary>
            private void PerformFollowThrough()
            {
                // Middle-of-wall guard: if we are partly inside a wall, stay where we are for this tick.
                if (Physics.CheckSphere(transform.position, _sm.WallCheckRadius * 0.5f, _sm.WallAvoidanceLayer, QueryTriggerInteraction.Ignore))
                    return;

                // Calculate progress through follow-through
                float progress = Mathf.Clamp01((Time.time - _followThroughStartTime) / _settings.flyGrabFollowThroughDuration);
                
                // Lerp speed from TryGrab speed to Drop speed
                float currentSpeed = Mathf.Lerp(_settings.flySpeed, _settings.endFlySpeed, progress);
                
                // Calculate fly direction: forward-biased with upward bias
                Vector3 desiredDirection = _flyDirection + Vector3.up * (_settings.upwardSpeed / _settings.flySpeed);
                // Speed runs from flySpeed to endFlySpeed, e.g. 10 at 0.25 s into a 0.5 s window.
                // With the defaults, a level heading (1, 0, 0) plus the bias gives (1, 0.33, 0),
                // which normalizes to about (0.95, 0.32, 0), an 18° climb. Because _flyDirection
                // itself drifts upward, the bias stacks on any climb already taken.
                desiredDirection = desiredDirection.normalized;
                
                // Collision avoidance — pull-back from solid obstacles
                Vector3 steeredDirection = ApplyCollisionAvoidance(desiredDirection);
                
                // Wall avoidance — multi-angle feelers
                Vector3 wallNudge = GetWallAvoidanceDirection(steeredDirection);
                // GetWallAvoidanceDirection returns a unit vector or zero, so this test only tells
                // "some feeler hit" from "none"; the nudge is then weighted by
                // WallAvoidanceStrength against the unit heading.
                if (wallNudge.sqrMagnitude > 0.001f)
                    steeredDirection = (steeredDirection + wallNudge * _sm.WallAvoidanceStrength).normalized;
                
                // Veto stack: slide / floor / forward-probe. Each of these can zero `steeredDirection`;
                // once blocked, we must not move along the stale `_flyDirection`.
                bool blocked;
                // A head-on wall, where the projection vanishes, sets blocked and returns zero.
                steeredDirection = SlideAlongWall(steeredDirection, out blocked);
                
                bool floorBlocked;
                PreventFloorPenetration(ref steeredDirection, currentSpeed, out floorBlocked);
                // A floor hit blocks only when flattening left no horizontal part, as with a
                // straight-down heading; otherwise the flattened heading carries on.
                blocked |= floorBlocked && steeredDirection.sqrMagnitude <= 0.001f;
                
                Vector3 safeDirection;
                // This probes one tick of travel, e.g. 10 × 0.02 = 0.2 units with a 0.02 s fixed
                // step. A false return means no hit or a zero heading, and steeredDirection is
                // kept.
                if (EnsurePathClear(steeredDirection, currentSpeed * Time.fixedDeltaTime, out safeDirection))
                {
                    steeredDirection = safeDirection;
                    // A hit with no usable slide yields zero, which marks the tick as blocked.
                    blocked |= safeDirection.sqrMagnitude <= 0.001f;
                }
                
                bool canMove = steeredDirection.sqrMagnitude > 0.001f && !blocked;
                
                // Update fly direction for smooth rotation/transition
                Vector3 targetDirection = canMove ? steeredDirection : _flyDirection;
                // When blocked, the heading is slerped toward itself, so _flyDirection holds
                // steady instead of following the zeroed vector; with a 0.02 s fixed step the
                // blend factor is 0.1 per tick.
                _flyDirection = Vector3.Slerp(_flyDirection, targetDirection, 5f * Time.fixedDeltaTime).normalized;
                
                // Move only when not blocked; rotation below still runs.
                if (canMove)
                {
                    float travel = currentSpeed * Time.fixedDeltaTime;
                    // This final check runs along the smoothed _flyDirection, which lags the
                    // steered heading and was not probed above. Reaching travel plus one radius
                    // keeps a wall-radius gap ahead, and any hit skips the move for this tick.
                    if (!Physics.SphereCast(transform.position, _sm.WallCheckRadius,
                            _flyDirection, out _, travel + _sm.WallCheckRadius, _sm.WallAvoidanceLayer,
                            QueryTriggerInteraction.Ignore))
                    {
                        transform.position += _flyDirection * travel;
                    }
                }
                
                // Rotate to face horizontal direction only
                Vector3 horizontalDir = new Vector3(_flyDirection.x, 0, _flyDirection.z);
                // Only yaw follows the heading, and a nearly vertical heading leaves rotation
                // unchanged, since LookRotation needs a non-zero horizontal vector.
                if (horizontalDir.sqrMagnitude > 0.001f)
                {
                    Quaternion desiredRotation = Quaternion.LookRotation(horizontalDir.normalized);
                    transform.rotation = Quaternion.Slerp(transform.rotation, desiredRotation, 5f * Time.fixedDeltaTime);
                }
            }

            /// <summary>
            /// Casts five spheres against collisionLayer: ahead, 30° either way about world Y, and
            /// 20° either way about world X. Each hit pushes away from its contact, weighted
            /// linearly by nearness; a hit 1.5 units along a 3-unit probe weighs 0.5. The summed
            /// push is normalized, scaled by avoidanceStrength and Time.deltaTime, then added, so
            /// the heading bends over several ticks. With no hits the input is returned unchanged.
            /// </summary>
            private Vector3 ApplyCollisionAvoidance(Vector3 currentDirection)
            {
                Vector3 avoidance = Vector3.zero;
                Vector3 origin = transform.position;
                
                // Check for obstacles using multiple raycasts
                for (int i = 0; i < 5; i++)
                {
                    Vector3 offsetDir = i == 0 ? currentDirection : 
                        (i == 1 ? Quaternion.Euler(0, 30, 0) * currentDirection :
                        (i == 2 ? Quaternion.Euler(0, -30, 0) * currentDirection :
                        (i == 3 ? Quaternion.Euler(20, 0, 0) * currentDirection : 
                                  Quaternion.Euler(-20, 0, 0) * currentDirection)));

                    // No QueryTriggerInteraction is passed here, so whether triggers count follows
                    // the physics default, unlike the other probes, which ignore triggers.
                    if (Physics.SphereCast(origin, _settings.collisionCheckRadius, offsetDir, out RaycastHit hit, 
                        _settings.collisionCheckDistance, _settings.collisionLayer))
                    {
                        float weight = 1f - (hit.distance / _settings.collisionCheckDistance);
                        // This points from the contact back to the gargoyle, so a hit straight
                        // ahead pushes the heading backward rather than sideways.
                        Vector3 safeDir = (origin - hit.point).normalized;
                        avoidance += safeDir * weight;
                    }
                }
                
                if (avoidance.sqrMagnitude > 0.001f)
                {
                    return (currentDirection + avoidance.normalized * _settings.avoidanceStrength * Time.deltaTime).normalized;
                }
                
                return currentDirection;
            }
            
            /// <summary>
            /// Seven feelers probe WallAvoidanceLayer: ahead, 45° and 90° either way about world Y,
            /// and 30° either way about world X. Each hit pushes away from its contact with a
            /// squared weight, so near walls dominate: a hit at half the probe distance weighs
            /// 0.25, and one at a quarter weighs 0.5625. Returns the unit sum, or zero when nothing
            /// was hit.
            /// </summary>
            private Vector3 GetWallAvoidanceDirection(Vector3 currentDirection)
            {
                Vector3 wallNudge = Vector3.zero;
                Vector3 origin = transform.position;

                for (int i = 0; i < 7; i++)
                {
                    Vector3 feelerDir = i switch
                    {
                        0 => currentDirection,
                        1 => Quaternion.Euler(0, 45, 0) * currentDirection,
                        2 => Quaternion.Euler(0, -45, 0) * currentDirection,
                        3 => Quaternion.Euler(0, 90, 0) * currentDirection,
                        4 => Quaternion.Euler(0, -90, 0) * currentDirection,
                        5 => Quaternion.Euler(30, 0, 0) * currentDirection,
                        _ => Quaternion.Euler(-30, 0, 0) * currentDirection,
                    };

                    if (Physics.SphereCast(origin, _sm.WallCheckRadius, feelerDir, out RaycastHit hit,
                            _sm.WallCheckDistance, _sm.WallAvoidanceLayer, QueryTriggerInteraction.Ignore))
                    {
                        float weight = 1f - (hit.distance / _sm.WallCheckDistance);
                        weight *= weight;
                        Vector3 safeDir = (origin - hit.point).normalized;
                        wallNudge += safeDir * weight;
                    }
                }

                return wallNudge.normalized;
            }

            // Slides the direction along a wall ahead. If the projection onto the wall
            // degenerates, the gargoyle is treated as fully blocked.
            private Vector3 SlideAlongWall(Vector3 direction, out bool blocked)
            {
                blocked = false;
                // A zero heading from the earlier steps passes through without being marked
                // blocked.
                if (direction.sqrMagnitude < 0.001f)
                    return direction;

                // The probe reaches the longer of the two distances, e.g. 3 with the default
                // collisionCheckDistance when WallCheckDistance is shorter.
                float probeDist = Mathf.Max(_settings.collisionCheckDistance, _sm.WallCheckDistance);
                if (Physics.SphereCast(transform.position, _sm.WallCheckRadius, direction,
                        out RaycastHit hit, probeDist, _sm.WallAvoidanceLayer, QueryTriggerInteraction.Ignore))
                {
                    if (hit.normal.sqrMagnitude > 0f)
                    {
                        // Removing the normal component keeps motion along the wall; a square-on
                        // hit leaves almost nothing, which falls through to blocked.
                        Vector3 slide = Vector3.ProjectOnPlane(direction, hit.normal).normalized;
                        if (slide.sqrMagnitude > 0.001f)
                            return slide;
                    }
                    blocked = true;
                    return Vector3.zero;
                }
                return direction;
            }

            /// <summary>
            /// Acts only on a descending heading. It casts down by one tick of travel, at least
            /// 0.1, plus the probe radius, e.g. 10 × 0.02 + 1 = 1.2 units. A hit whose normal has y
            /// above 0.5 (a surface tilted less than 60° from level) counts as floor and flattens
            /// the heading to its horizontal part, or to zero if it has none. Steeper hits change
            /// nothing.
            /// </summary>
            private void PreventFloorPenetration(ref Vector3 direction, float currentSpeed, out bool floorBlocked)
            {
                floorBlocked = false;
                if (direction.y >= 0f) return;
                
                float dist = Mathf.Max(currentSpeed * Time.fixedDeltaTime, 0.1f) + _settings.collisionCheckRadius;
                Vector3 origin = transform.position;
                int mask = _settings.collisionLayer.value | _sm.WallAvoidanceLayer.value;
                
                if (Physics.SphereCast(origin, _settings.collisionCheckRadius, Vector3.down, out RaycastHit hit, dist, mask, QueryTriggerInteraction.Ignore))
                {
                    if (hit.normal.y > 0.5f)
                    {
                        Vector3 horizDir = new Vector3(direction.x, 0f, direction.z);
                        if (horizDir.sqrMagnitude > 0.001f)
                            direction = horizDir.normalized; 
                        else
                            direction = Vector3.zero;

                        floorBlocked = true;
                    }
                }
            }
            
            // Forward probe along the actual velocity; slides along or stops at anything in the way.
            private bool EnsurePathClear(Vector3 direction, float distance, out Vector3 safeDirection)
            {
                safeDirection = direction;
                if (direction.sqrMagnitude < 0.001f || distance <= 0f)
                    return false;

                int mask = _settings.collisionLayer.value | _sm.WallAvoidanceLayer.value;
                // Uses the combined mask and collisionCheckRadius rather than WallCheckRadius. A
                // true return means something was hit, with safeDirection set to the slide along
                // it, or zero when no slide exists.
                if (Physics.SphereCast(transform.position, _settings.collisionCheckRadius, direction,
                        out RaycastHit hit, distance, mask, QueryTriggerInteraction.Ignore))
                {
                    if (hit.normal.sqrMagnitude > 0f)
                    {
                        Vector3 safe = Vector3.ProjectOnPlane(direction, hit.normal).normalized;
                        if (safe.sqrMagnitude > 0.001f)
                        {
                            safeDirection = safe;
                            return true;
                        }
                    }
                    safeDirection = Vector3.zero;
                    return true;
                }

                return false;
            }
            
            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                
                // Stop the sounds when leaving
                _sm.RpcStopGrabLoopSfx();
                
                // Unsubscribe event handlers
                NpcBehaviour.OnFishifiedAction -= OnFishified;
                NpcBehaviour.OnShrunk          -= OnShrunk;
            }
            
            /// <summary>Called when any NPC is shrunk — releases the target if this NPC was carrying it.</summary>
            private void OnShrunk(NpcBehaviour npc)
            {
                // The events are static and fire for every NPC, so each handler ignores all but
                // this gargoyle's own behaviour.
                if (npc != _sm._npcBehaviour)
                    return;

                _sm.ReleaseGrabbedTarget();
                _sm._npcBehaviour.RpcSetAnimationBool("Carrying", false);
            }

            /// <summary>Called when any NPC is fishified — clears the target reference without releasing it.</summary>
            private void OnFishified(NpcBehaviour npc)
            {
                if (npc != _sm._npcBehaviour)
                    return;

                // The references are dropped without ReleaseGrabbedTarget, and the next
                // UpdateState finds grabbedTarget null and queues Return;
                // pendingPlayerReturnCooldown is not cleared here.
                _sm.GrabbedPawn = null;
                _sm.grabbedTarget = null;
                _sm.NetworkhasGrabbedTarget = false;
            }
        }
    }
}
