/*
 * Runs on the server only: it flies the gargoyle, carrying a grabbed target, to a drop point near
 * its original position, waits a short countdown, releases the target and switches to the return
 * state. EnterState picks the drop point once, by sampling downward sphere casts in a ring around
 * the original position, and builds a first waypoint path to it. Each UpdateState then rebuilds
 * the path on an interval and steers along it, using cone-shaped wall avoidance, direction
 * smoothing, sliding along walls, and circling when the way stays blocked. Both arrival and the
 * stuck timeout go through EnsureDrop, whose countdown must finish before the transition is
 * queued. Shrink and fishify events, subscribed on entry and removed on exit, can clear the grab
 * at any time.
 */
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN.Npc.Gargoyle {
    /// <summary>
    /// Holds the tunable settings and the drop state; Build is the single entry point that
    /// registers the state with a gargoyle state machine.
    /// </summary>
    public static class Drop {

        /// <summary>
        /// Serializable so the values can be set in the inspector; one instance is shared by
        /// reference with the DropState built from it.
        /// </summary>
        [System.Serializable]
        public class Settings {
            /// <summary>
            /// Used only while searching for the drop point; flight collision checks use the state
            /// machine's WallAvoidanceLayer instead.
            /// </summary>
            [Tooltip("Wall layer to check for valid drop positions")]
            public LayerMask wallLayer;

            /// <summary>
            /// Played once by PlayPreDropSfx when EnsureDrop starts the countdown; an empty
            /// reference plays nothing.
            /// </summary>
            [Tooltip("SFX to play right when we begin the drop countdown")]
            public FMODUnity.EventReference preDropSfx;

            /// <summary>
            /// Samples fall in a ring between dropSearchMinRadius and this radius around
            /// OriginalPosition; with the defaults a sample lands 5 to 20 units away horizontally.
            /// </summary>
            [Header("Drop Position Search")]
            [Tooltip("Maximum radius around original position to search for drop locations")]
            public float dropSearchRadius = 20f;
            [Tooltip("Minimum radius from original position (to avoid dropping too close)")]
            public float dropSearchMinRadius = 5f;
            /// <summary>
            /// Length of the downward cast; a miss within this distance is what marks a sample as a
            /// drop spot with nothing on the wall layer below.
            /// </summary>
            [Tooltip("Distance to spherecast downward")]
            public float spherecastDistance = 200f;
            [Tooltip("Radius of spherecast")]
            public float spherecastRadius = 1f;
            /// <summary>
            /// Added to the gargoyle's current height, not its original height, to place each cast
            /// origin.
            /// </summary>
            [Tooltip("Height offset to add to the search position")]
            public float searchHeightOffset = 3f;
            /// <summary>
            /// The search stops at the first valid sample, so this is an upper bound on the number
            /// of sphere casts made on entry.
            /// </summary>
            [Tooltip("Maximum attempts to find valid drop position")]
            public int maxDropAttempts = 200;
            /// <summary>
            /// Used twice: it lifts a fallback point above the ground it hit, and it sets a floor
            /// of OriginalPosition.y plus this value for any chosen drop point.
            /// </summary>
            public float minHeightAboveGround = 10f;

            /// <summary>
            /// flySpeed is passed to FollowPath as units per second and scaled by Time.deltaTime
            /// each frame.
            /// </summary>
            [Header("Flight")]
            [Tooltip("Speed at which gargoyle flies to drop position (should match Grab endFlySpeed for smooth momentum)")]
            public float flySpeed = 8f;
            [Tooltip("How close to drop position before dropping target")]
            public float dropThreshold = 2f;
            /// <summary>
            /// Used as a Slerp fraction multiplied by Time.deltaTime, not as degrees per second; at
            /// 60 fps the default turns about 3% of the remaining angle per frame.
            /// </summary>
            [Tooltip("Rotation speed when flying to drop position (smooth turn rate)")]
            public float rotationSpeed = 2f;

            /// <summary>
            /// Each waypoint is one spacing step from the previous one, and a goal closer than this
            /// becomes a one-point path.
            /// </summary>
            [Header("Flight Path")]
            [Tooltip("Distance between waypoints in the flight path")]
            public float waypointSpacing = 2f;
            /// <summary>
            /// A waypoint counts as reached within this distance; FollowPath advances at most one
            /// waypoint per frame.
            /// </summary>
            [Tooltip("How close to waypoint before moving to next")]
            public float waypointArrivalDist = 0.5f;
            /// <summary>
            /// Caps the path length; with spacing 2 and 10 waypoints the path covers at most 20
            /// units, and past its end FollowPath steers straight at the goal.
            /// </summary>
            [Tooltip("Max waypoints in path")]
            public int maxWaypoints = 10;
            /// <summary>
            /// Rebuilding restarts from the current position and resets the waypoint index to zero.
            /// </summary>
            [Tooltip("How often to recalculate full path (seconds)")]
            public float pathRecalcInterval = 1f;
            /// <summary>
            /// Multiplied by Time.deltaTime as a Lerp factor; at 5 and 0.02 s per frame the
            /// direction moves 10% toward the target each frame.
            /// </summary>
            [Tooltip("How quickly direction changes (higher = snappier, lower = smoother curves)")]
            public float directionSmoothSpeed = 5f;

            /// <summary>
            /// Each index yields one yaw-rotated and one pitch-rotated candidate, so the default 8
            /// makes 16 scored casts after the first blocked check.
            /// </summary>
            [Header("Wall Avoidance")]
            [Tooltip("Number of rays to cast in a cone for obstacle detection")]
            public int avoidanceRayCount = 8;
            /// <summary>
            /// Split evenly either side of the desired direction; 120 gives angles from -60 to +60
            /// degrees.
            /// </summary>
            [Tooltip("Angle spread for avoidance rays (degrees)")]
            public float avoidanceRaySpread = 120f;
            /// <summary>
            /// Blocked time builds up only over consecutive blocked frames and is reset by any
            /// clear frame.
            /// </summary>
            [Tooltip("If blocked for this many seconds, start circling")]
            public float blockedCircleTimeout = 2f;
            /// <summary>
            /// Horizontal radius of the orbit around OriginalPosition, taken at the gargoyle's
            /// current height.
            /// </summary>
            [Tooltip("Circle radius when path is completely blocked")]
            public float circleRadius = 8f;
            /// <summary>
            /// Added to the orbit angle each frame, scaled by Time.deltaTime.
            /// </summary>
            [Tooltip("Circle speed in degrees per second")]
            public float circleSpeed = 45f;

            /// <summary>
            /// Counted from EnterState, not from when progress stalled, so a long but unblocked
            /// flight also triggers the drop after this time.
            /// </summary>
            [Header("Stuck Timeout")]
            [Tooltip("If stuck flying around for this long, drop target and transition to Return")]
            public float stuckTimeout = 10f;

            /// <summary>
            /// The gargoyle holds position during this delay because UpdateState returns before
            /// moving while EnsureDrop reports false.
            /// </summary>
            [Header("Drop Timing")]
            [Tooltip("Delay before dropping the target once we reach the drop point")]
            public float preDropTime = 1.5f;
        }

        /// <summary>
        /// Creates one DropState that keeps this settings instance.
        /// </summary>
        public static void Build(GargoyleStateMachine sm, Settings settings) {
            sm.RegisterState(new DropState(sm, settings));
        }

        /// <summary>
        /// Each gargoyle state machine gets its own instance, so the fields below are per-gargoyle
        /// and are reset on every entry.
        /// </summary>
        public class DropState : NpcState {

            GargoyleStateMachine _sm;
            Settings _settings;
            /// <summary>
            /// Gates UpdateState; it stays false when entry finds no target, so nothing runs until
            /// the queued transition happens.
            /// </summary>
            bool _hasFoundDropPosition;
            /// <summary>
            /// Once true, EnsureDrop returns true at once, so the release runs only once per entry.
            /// </summary>
            bool _hasDroppedTarget;
            /// <summary>
            /// True between StartPreDrop and the release; it stops the countdown from being
            /// restarted.
            /// </summary>
            bool _isPreDropping;
            /// <summary>
            /// Absolute Time.time at which the countdown ends.
            /// </summary>
            float _preDropEndTime;

            // Flight path
            List<Vector3> _path = new List<Vector3>();
            /// <summary>
            /// Index into _path of the waypoint being steered toward; it may equal _path.Count once
            /// the path is used up.
            /// </summary>
            int _currentWaypointIndex;
            /// <summary>
            /// Time of the last path rebuild, compared with pathRecalcInterval.
            /// </summary>
            float _lastPathCalcTime;

            // Smooth movement
            Vector3 _smoothedDirection;

            // Circling state
            float _blockedTime;
            /// <summary>
            /// Set by FollowPath after the blocked timeout; cleared there or in GetCircleDirection
            /// when the way opens.
            /// </summary>
            bool _isCircling;
            /// <summary>
            /// Orbit angle in degrees; it keeps growing across frames and is reset only on entry.
            /// </summary>
            float _circleAngle;

            // State timeout
            float _stateEnterTime;

            /// <summary>
            /// Only stores references; all per-flight state is set in EnterState.
            /// </summary>
            public DropState(GargoyleStateMachine sm, Settings settings) {
                _sm = sm;
                _settings = settings;
            }

            /// <summary>
            /// Client copies return right after the base call, so every field below is only
            /// meaningful on the server.
            /// </summary>
            public override void EnterState(IState fromState) {
                base.EnterState(fromState);

                if (!isServer) return;

                // Paired with RpcStopReturnLoopSfx in ExitState.
                _sm.RpcPlayReturnLoopSfx();
                _hasFoundDropPosition = false;
                _hasDroppedTarget = false;
                // Seeding with the current facing makes the first frames blend from the present
                // heading instead of from zero.
                _smoothedDirection = transform.forward;
                _blockedTime = 0f;
                _isCircling = false;
                _circleAngle = 0f;
                // Start point for the stuck timeout in UpdateState.
                _stateEnterTime = Time.time;
                _isPreDropping = false;
                _preDropEndTime = 0f;

                //if we have nothing to drop
                if (_sm.grabbedTarget == null) {
                    // The event subscriptions and path setup below are skipped; ExitState still
                    // removes the handlers, which is harmless for handlers never added.
                    _sm.EnqueueTransition<Return.ReturnState>();
                    return;
                }

                // These events are static, so each handler compares the sender with this gargoyle
                // before acting.
                NpcBehaviour.OnFishifiedAction += OnFishified;
                NpcBehaviour.OnShrunk += OnShrunk;

                // Must run before ComputePath, which reads targetDropPosition as its goal.
                FindDropPosition();
                ComputePath();
                _lastPathCalcTime = Time.time;
            }

            /// <summary>
            /// Picks a point over empty space when it can, otherwise a point above the last ground
            /// found, then raises it to the height floor.
            /// </summary>
            void FindDropPosition() {
                Vector3 validDropPosition = Vector3.zero;
                bool foundValidPosition = false;
                // Stays the current position only if no sample's cast hit the wall layer.
                Vector3 fallbackDrop = transform.position;

                for (int attempt = 0; attempt < _settings.maxDropAttempts; attempt++) {
                    // Normalizing keeps only a direction; the radius is chosen separately on the
                    // next line so samples spread across the ring.
                    Vector2 randomCircle = Random.insideUnitCircle.normalized;
                    float searchRadius = Random.Range(_settings.dropSearchMinRadius, _settings.dropSearchRadius);
                    Vector3 offset = new Vector3(randomCircle.x, 0f, randomCircle.y) * searchRadius;

                    // Samples are centred on the original position, not the gargoyle's current
                    // one.
                    Vector3 searchPoint = _sm.OriginalPosition + offset;
                    // Cast origin sits searchHeightOffset above the gargoyle's current height,
                    // directly over the sample point.
                    Vector3 spherecastOrigin = new Vector3(
                        searchPoint.x,
                        transform.position.y + _settings.searchHeightOffset,
                        searchPoint.z
                    );

                    // A miss means no wall-layer surface lies within spherecastDistance below this
                    // point.
                    bool didSpherecastHit = Physics.SphereCast(
                        spherecastOrigin,
                        _settings.spherecastRadius,
                        Vector3.down,
                        out RaycastHit hitInfo,
                        _settings.spherecastDistance,
                        _settings.wallLayer,
                        QueryTriggerInteraction.Ignore
                    );

                    if (!didSpherecastHit) {
                        Vector3 checkPosition = new Vector3(
                            searchPoint.x,
                            transform.position.y + _settings.searchHeightOffset,
                            searchPoint.z
                        );

                        // Sphere casts do not report colliders that already overlap the starting
                        // sphere, so an overlap check is made at the same point before accepting a
                        // miss.
                        Collider[] obstacles = Physics.OverlapSphere(
                            checkPosition,
                            _settings.spherecastRadius,
                            _settings.wallLayer,
                            QueryTriggerInteraction.Ignore
                        );

                        if (obstacles.Length == 0) {
                            // The accepted point is the cast origin itself, at the current height
                            // plus the offset.
                            validDropPosition = checkPosition;
                            foundValidPosition = true;
                            break;
                        } else {
                            continue;
                        }
                    } else {
                        // Each hit overwrites the fallback, so the last hit sample wins; it sits
                        // minHeightAboveGround above the hit point.
                        fallbackDrop = hitInfo.point + Vector3.up * _settings.minHeightAboveGround;
                    }
                }

                if (foundValidPosition) {
                    _sm.targetDropPosition = validDropPosition;
                    Debug.Log($"[Gargoyle] Found valid void drop position at {validDropPosition}");
                } else {
                    _sm.targetDropPosition = fallbackDrop;
                    Debug.Log($"[Gargoyle] Could not find void position, using fallback over ground at {fallbackDrop}");
                }

                // Example: OriginalPosition.y = 0 and minHeightAboveGround = 10; a fallback hit at
                // y = -5 gives 5, which is raised to 10 here.
                float minDropHeight = _sm.OriginalPosition.y + _settings.minHeightAboveGround;
                if (_sm.targetDropPosition.y < minDropHeight) {
                    _sm.targetDropPosition = new Vector3(
                        _sm.targetDropPosition.x,
                        minDropHeight,
                        _sm.targetDropPosition.z
                    );
                    Debug.Log($"[Gargoyle] Adjusted drop position Y to {minDropHeight} to avoid ground collision");
                }

                // Set on both branches, so UpdateState starts flying once the search has run,
                // whether or not a void point was found.
                _hasFoundDropPosition = true;
            }

            /// <summary>
            /// Order matters: the timeout and arrival checks come before movement, so a started
            /// countdown freezes the gargoyle in place.
            /// </summary>
            public override void UpdateState() {
                base.UpdateState();

                if (!isServer) return;
                // Skips updates when entry found no target and only queued a transition.
                if (!_hasFoundDropPosition) return;

                // Check stuck timeout
                if (Time.time - _stateEnterTime >= _settings.stuckTimeout) {
                    // During the countdown EnsureDrop returns false, so this returns without
                    // moving or turning until the release happens.
                    if (!EnsureDrop()) {
                        return;
                    }
                    // Queued only after the release, so Return is never entered while the target
                    // is still held by this path.
                    _sm.EnqueueTransition<Return.ReturnState>();
                    return;
                }

                Vector3 currentPosition = transform.position;
                // Full 3D distance, so height differences also count toward the arrival threshold.
                float distanceToDrop = Vector3.Distance(currentPosition, _sm.targetDropPosition);

                // Check if we've arrived
                if (distanceToDrop <= _settings.dropThreshold) {
                    // Same countdown as the timeout branch; a countdown already started by either
                    // branch is continued, not restarted.
                    if (!EnsureDrop()) {
                        return;
                    }
                    _sm.EnqueueTransition<Return.ReturnState>();
                    return;
                }

                // Periodically recalculate path (prevents entering new collider chains)
                if (Time.time >= _lastPathCalcTime + _settings.pathRecalcInterval) {
                    // Rebuilds from the current position and resets to the first new waypoint.
                    ComputePath();
                    _lastPathCalcTime = Time.time;
                }

                // Follow path toward drop position
                FollowPath(currentPosition, _settings.flySpeed);

                // Always smoothly rotate to face movement direction (ignore Y component)
                Vector3 flatDirection = new Vector3(_smoothedDirection.x, 0f, _smoothedDirection.z);
                // Only yaw follows the smoothed direction; the threshold avoids LookRotation on a
                // near-zero vector when moving nearly straight up or down.
                if (flatDirection.sqrMagnitude > 0.001f) {
                    Quaternion targetRotation = Quaternion.LookRotation(flatDirection.normalized);
                    // A Slerp fraction, so turning slows as the facing nears the target.
                    transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, _settings.rotationSpeed * Time.deltaTime);
                }
            }

            // Waypoint-based pathfinding

            void ComputePath() {
                // Any earlier path is dropped and following restarts at index 0.
                _path.Clear();
                _currentWaypointIndex = 0;

                Vector3 start = transform.position;
                Vector3 goal = _sm.targetDropPosition;

                // Direct path if close enough
                float distance = (goal - start).magnitude;
                // A goal closer than one spacing step becomes a one-point path.
                if (distance < _settings.waypointSpacing) {
                    _path.Add(goal);
                    return;
                }

                // Generate waypoints toward target
                Vector3 current = start;
                // Example: goal 30 units away, spacing 2, max 10: the loop adds ten waypoints
                // covering at most 20 units, and the path ends short of the goal.
                for (int i = 0; i < _settings.maxWaypoints; i++) {
                    // Ends the path on the exact goal once the remaining gap is under one step.
                    if (Vector3.Distance(current, goal) < _settings.waypointSpacing) {
                        _path.Add(goal);
                        break;
                    }

                    // Try direct waypoint first
                    Vector3 toGoal = (goal - current).normalized;
                    // Default waypoint is one step straight toward the goal, replaced below if a
                    // cast shows it is blocked.
                    Vector3 desiredWaypoint = current + toGoal * _settings.waypointSpacing;

                    // Check if direct path to this waypoint is blocked
                    if (Physics.SphereCast(
                        current + Vector3.up * 0.5f,
                        _sm.WallCheckRadius,
                        toGoal,
                        out RaycastHit blockHit,
                        _settings.waypointSpacing,
                        _sm.WallAvoidanceLayer,
                        QueryTriggerInteraction.Ignore
                    )) {
                        // Blocked - find alternative direction
                        Vector3 avoidDir = FindAvoidanceDirection(current, toGoal, blockHit.normal);
                        // The replacement waypoint is not cast-checked again; later waypoints
                        // start from it.
                        desiredWaypoint = current + avoidDir * _settings.waypointSpacing;
                    }

                    // Each later step is planned from this waypoint, not from the gargoyle.
                    _path.Add(desiredWaypoint);
                    current = desiredWaypoint;
                }
            }

            // Finds a good avoidance direction around a blocking surface
            Vector3 FindAvoidanceDirection(Vector3 origin, Vector3 forward, Vector3 hitNormal) {
                // Project the desired direction onto the tangent plane of the hit surface
                Vector3 slideDir = Vector3.ProjectOnPlane(forward, hitNormal).normalized;

                // If slide direction is degenerate, bias the direction upward
                if (slideDir.sqrMagnitude < 0.1f) {
                    // When flying straight into a surface the projection is near zero, so an
                    // upward-tilted direction is used; the return blends 30% of the original
                    // direction with 70% of the slide, which for a wall at 45 degrees still keeps
                    // a forward component.
                    slideDir = (forward + Vector3.up).normalized;
                }

                // Blend between original direction and slide direction
                return (forward * 0.3f + slideDir * 0.7f).normalized;
            }

            /// <summary>
            /// Picks a waypoint direction, adjusts it for walls or circling, smooths it, and moves
            /// at most speed times deltaTime, sliding or standing still if the move would hit a
            /// wall.
            /// </summary>
            void FollowPath(Vector3 currentPos, float speed) {
                Vector3 desiredDirection;
                // The goal stays the fixed drop point chosen on entry.
                Vector3 goalPos = _sm.targetDropPosition;

                // Get direction to current waypoint
                // If path is empty or index is out of bounds, go directly toward goalPos
                if (_path.Count == 0 || _currentWaypointIndex >= _path.Count) {
                    // Used when the path is empty or every waypoint has been passed.
                    Vector3 toGoal = goalPos - currentPos;
                    desiredDirection = toGoal.normalized;
                } else {
                    // The waypoint at the current index is the steering target until it is
                    // reached.
                    Vector3 targetWaypoint = _path[_currentWaypointIndex];

                    // Check if we've arrived at current waypoint
                    if (Vector3.Distance(currentPos, targetWaypoint) <= _settings.waypointArrivalDist) {
                        // Advancing only one per frame means a move that passes several waypoints
                        // at once still steps through them over the following frames.
                        _currentWaypointIndex++;

                        // If that was the last waypoint, go directly to goalPos instead of replanning
                        if (_currentWaypointIndex >= _path.Count) {
                            // Path exhausted - go directly to goal
                            Vector3 toGoal = goalPos - currentPos;
                            // Reached the last waypoint this frame, so steer straight at the goal
                            // until the next rebuild.
                            desiredDirection = toGoal.normalized;
                        } else {
                            // More waypoints exist, continue with path
                            targetWaypoint = _path[_currentWaypointIndex];
                            // Steer at the next waypoint in the same frame that the previous one
                            // was reached.
                            Vector3 toTarget = targetWaypoint - currentPos;
                            desiredDirection = toTarget.normalized;
                        }
                    } else {
                        Vector3 toTarget = targetWaypoint - currentPos;
                        // Not yet within arrival distance, so keep heading at the current
                        // waypoint.
                        desiredDirection = toTarget.normalized;
                    }
                }

                // Apply wall avoidance to the desired direction
                Vector3 avoidedDirection = GetWallAvoidanceDirection(currentPos, desiredDirection);

                // Check if blocked for circling logic
                bool isBlocked = IsDirectionBlocked(currentPos, desiredDirection);

                // Handle circling state
                if (isBlocked) {
                    // The blocked test uses the desired direction before wall avoidance, over half
                    // the wall check distance.
                    _blockedTime += Time.deltaTime;
                    // With the default 2 s, circling starts after about 2 s of consecutive blocked
                    // frames.
                    if (_blockedTime >= _settings.blockedCircleTimeout) {
                        _isCircling = true;
                    }
                } else {
                    // Any clear frame both resets the timer and ends circling.
                    _blockedTime = 0f;
                    _isCircling = false;
                }

                // If circling, use circle direction
                Vector3 targetDirection;
                // While circling, the avoidance result computed above is not used.
                if (_isCircling) {
                    Vector3 circleDir = GetCircleDirection(currentPos);
                    targetDirection = circleDir;
                } else {
                    // Normal case: the cone-avoided direction.
                    targetDirection = avoidedDirection;
                }

                // Smooth direction changes to avoid snapping between blocker normals
                _smoothedDirection = Vector3.Lerp(_smoothedDirection, targetDirection, _settings.directionSmoothSpeed * Time.deltaTime);

                // Safety: if smooth direction is degenerate, fall back to target direction
                if (_smoothedDirection.sqrMagnitude < 0.001f) {
                    // Lerping between nearly opposite directions can pass through zero, which
                    // would give no usable direction to normalize.
                    _smoothedDirection = targetDirection;
                }

                // Calculate ideal movement
                Vector3 idealMovement = _smoothedDirection.normalized * speed * Time.deltaTime;

                // Safety: if entering a new collider chain, try to slide along it
                if (WouldHitWall(currentPos, idealMovement)) {
                    // The slide is taken against the wall that blocked the full move.
                    Vector3 slideDirection = GetSlideDirection(currentPos, idealMovement);
                    if (slideDirection.sqrMagnitude > 0.001f) {
                        Vector3 slideMovement = slideDirection * speed * Time.deltaTime;
                        // The slide is also checked; if it would hit too, the gargoyle stays put
                        // this frame.
                        if (!WouldHitWall(currentPos, slideMovement)) {
                            transform.position = currentPos + slideMovement;
                        }
                    }
                    // Otherwise, don't move - path recalculation should help next frame
                } else {
                    // Unblocked move; position is set directly rather than through physics.
                    transform.position = currentPos + idealMovement;
                }
            }

            // Checks if moving in a direction would hit a wall
            bool WouldHitWall(Vector3 pos, Vector3 movement) {
                // The cast reaches 0.1 past the move so a wall just beyond the step also counts.
                float moveDist = movement.magnitude;
                // A zero-length move, such as with a zero deltaTime, counts as never hitting.
                if (moveDist < 0.001f) return false;

                // Uses the same radius and layer as the other flight checks, so anything the
                // avoidance ignores is also ignored here.
                return Physics.SphereCast(
                    pos,
                    _sm.WallCheckRadius,
                    movement.normalized,
                    out _,
                    moveDist + 0.1f,
                    _sm.WallAvoidanceLayer,
                    QueryTriggerInteraction.Ignore
                );
            }

            // Gets a direction to slide along a wall surface
            Vector3 GetSlideDirection(Vector3 pos, Vector3 intendedMovement) {
                // Cast to find wall collision and surface normal
                if (Physics.SphereCast(
                    pos,
                    _sm.WallCheckRadius,
                    intendedMovement.normalized,
                    out RaycastHit hit,
                    _sm.WallCheckDistance,
                    _sm.WallAvoidanceLayer,
                    QueryTriggerInteraction.Ignore
                )) {
                    // Project movement onto the wall plane to slide along it
                    Vector3 slideDir = Vector3.ProjectOnPlane(intendedMovement, hit.normal).normalized;
                    // Projecting the move onto the wall plane removes the component into the wall;
                    // the cast uses WallCheckDistance rather than the move length.
                    return slideDir;
                }

                // A zero result makes FollowPath skip moving this frame.
                return Vector3.zero;
            }

            /// <summary>
            /// Half the check distance, so only close walls count as blocked for the circling
            /// timer.
            /// </summary>
            bool IsDirectionBlocked(Vector3 pos, Vector3 direction) {
                return Physics.SphereCast(
                    pos,
                    _sm.WallCheckRadius,
                    direction,
                    out _,
                    _sm.WallCheckDistance * 0.5f,
                    _sm.WallAvoidanceLayer,
                    QueryTriggerInteraction.Ignore
                );
            }

            // Cone-based wall avoidance - detects narrow gaps
            Vector3 GetWallAvoidanceDirection(Vector3 pos, Vector3 desiredDirection) {
                // First check if desired direction is clear
                if (!Physics.SphereCast(
                    pos,
                    _sm.WallCheckRadius,
                    desiredDirection,
                    out _,
                    _sm.WallCheckDistance,
                    _sm.WallAvoidanceLayer,
                    QueryTriggerInteraction.Ignore
                )) {
                    // Clear ahead, so the direction is returned as given.
                    return desiredDirection; // Clear path ahead
                }

                // Cast rays in a cone and find the best clear direction
                Vector3 bestDirection = desiredDirection;
                // Starting at the lowest float means the first candidate always becomes the best;
                // later ones must score strictly higher, so earlier ones win ties.
                float bestScore = float.MinValue;

                // Calculate perpendicular axes
                Vector3 up = Vector3.up;
                // Axis for pitching candidates up and down; a straight up or down direction makes
                // the cross product zero, so world right is used then.
                Vector3 right = Vector3.Cross(up, desiredDirection).normalized;
                if (right.sqrMagnitude < 0.001f) right = Vector3.right;

                // Half the spread on each side of the desired direction.
                float halfSpread = _settings.avoidanceRaySpread * 0.5f;

                // Scores every candidate and keeps the single best one.
                for (int i = 0; i < _settings.avoidanceRayCount; i++) {
                    // Create rays in a fan pattern
                    float t = (float)i / (_settings.avoidanceRayCount - 1);
                    // Example: 8 rays and 120 degrees gives t = i/7 and angles -60, about -42.9,
                    // and so on up to +60.
                    float angle = Mathf.Lerp(-halfSpread, halfSpread, t);

                    // Test direction rotated around up axis
                    Vector3 testDir1 = Quaternion.AngleAxis(angle, Vector3.up) * desiredDirection;
                    // Yaw candidate rotated about world up.
                    float score1 = EvaluateDirection(pos, testDir1, desiredDirection);
                    if (score1 > bestScore) {
                        bestScore = score1;
                        bestDirection = testDir1;
                    }

                    // Also test vertical variations for more coverage
                    Vector3 testDir2 = Quaternion.AngleAxis(angle, right) * desiredDirection;
                    // Pitch candidate rotated about the horizontal right axis.
                    float score2 = EvaluateDirection(pos, testDir2, desiredDirection);
                    if (score2 > bestScore) {
                        bestScore = score2;
                        bestDirection = testDir2;
                    }
                }

                // Falls back to the desired direction only if no candidate scored above the lowest
                // float.
                return bestDirection.normalized;
            }

            // Scores a direction - higher is better (clear path, closer to desired)
            float EvaluateDirection(Vector3 pos, Vector3 dir, Vector3 desiredDirection) {
                // A miss keeps full clearance, giving a clearance score of 1.
                float hitDistance = _sm.WallCheckDistance;

                if (Physics.SphereCast(
                    pos,
                    _sm.WallCheckRadius,
                    dir,
                    out RaycastHit hit,
                    _sm.WallCheckDistance,
                    _sm.WallAvoidanceLayer,
                    QueryTriggerInteraction.Ignore
                )) {
                    hitDistance = hit.distance;
                }

                // Score based on clearance and alignment to desired direction
                float clearanceScore = hitDistance / _sm.WallCheckDistance;
                // Alignment runs from -1 for opposite to 1 for the same direction.
                float alignmentScore = Vector3.Dot(dir, desiredDirection);

                // Clearance counts double: a clear candidate 60 degrees off scores 2 + 0.5 = 2.5,
                // beating a straight one blocked halfway, which scores 1 + 1 = 2.
                return clearanceScore * 2f + alignmentScore;
            }

            // Returns a circling direction when completely blocked
            Vector3 GetCircleDirection(Vector3 pos) {
                // Advance circle angle (orbit around original position)
                _circleAngle += _settings.circleSpeed * Time.deltaTime;
                // The angle only increases here unless the reverse branch below steps it back.
                float angleRad = _circleAngle * Mathf.Deg2Rad;

                // Orbit around original position at current Y
                Vector3 orbitCenter = _sm.OriginalPosition + Vector3.up * (pos.y - _sm.OriginalPosition.y);

                // Direction toward orbit point on circle
                Vector3 targetOnCircle = orbitCenter + new Vector3(
                    Mathf.Cos(angleRad) * _settings.circleRadius,
                    0f, // Y stays constant
                    Mathf.Sin(angleRad) * _settings.circleRadius
                );

                // Points at the next spot on the circle, not along a tangent, so the gargoyle is
                // pulled onto the orbit from wherever it is.
                Vector3 circleDir = (targetOnCircle - pos).normalized;

                // Check if circle direction is clear
                if (Physics.SphereCast(
                    pos,
                    _sm.WallCheckRadius,
                    circleDir,
                    out _,
                    _sm.WallCheckDistance,
                    _sm.WallAvoidanceLayer,
                    QueryTriggerInteraction.Ignore
                )) {
                    // Try reversing circle direction
                    _circleAngle -= _settings.circleSpeed * Time.deltaTime * 2f;
                    // Subtracting two steps leaves the angle one step behind where it began this
                    // frame, turning the orbit the other way.
                    angleRad = _circleAngle * Mathf.Deg2Rad;

                    // The reversed point is not cast-checked again.
                    targetOnCircle = orbitCenter + new Vector3(
                        Mathf.Cos(angleRad) * _settings.circleRadius,
                        0f,
                        Mathf.Sin(angleRad) * _settings.circleRadius
                    );

                    // This reversed direction is used even if it is also blocked.
                    circleDir = (targetOnCircle - pos).normalized;
                }

                // Check if any path toward target is now clear - if so, stop circling
                Vector3 checkPos = pos;
                // Tests the straight line to the drop point, not the current waypoint.
                Vector3 toDrop = _sm.targetDropPosition - pos;
                // Ends circling for the next frame; the orbit direction is still returned for this
                // one.
                if (!IsDirectionBlocked(checkPos, toDrop.normalized)) {
                    _isCircling = false;
                    _blockedTime = 0f;
                }

                // FollowPath passes this through the same smoothing and wall checks as normal
                // movement.
                return circleDir;
            }

            /// <summary>
            /// Skips everything when no target is held, such as after a shrink or fishify handler
            /// has cleared the grab.
            /// </summary>
            void DropTarget() {
                // Can happen if target gets shrunk out from underneath us
                if (_sm.grabbedTarget == null) return;

                // grabbedTarget is read for AddIgnoredTarget before the release call.
                _sm.AddIgnoredTarget(_sm.grabbedTarget);
                _sm.ReleaseGrabbedTarget();
                // Clears the carrying animation flag through the behaviour's RPC.
                _sm._npcBehaviour.RpcSetAnimationBool("Carrying", false);
            }

            /// <summary>
            /// Example with preDropTime 1.5: the first call at t = 10 starts the countdown and
            /// returns false, calls before 11.5 return false, the first call at or after 11.5
            /// releases and returns true, and every later call returns true.
            /// </summary>
            bool EnsureDrop() {
                if (_hasDroppedTarget) {
                    return true;
                }

                // The first call only starts the countdown.
                if (!_isPreDropping) {
                    StartPreDrop();
                    return false;
                }

                // Countdown still running.
                if (Time.time < _preDropEndTime) {
                    return false;
                }

                // DropTarget runs once here; the flag below keeps later calls from repeating it.
                DropTarget();
                // Marks the release done, including when DropTarget found no target.
                _hasDroppedTarget = true;
                // Cleared so the state reads as dropped rather than counting down.
                _isPreDropping = false;
                return true;
            }

            /// <summary>
            /// Starts the countdown and plays its sound at the moment it begins.
            /// </summary>
            void StartPreDrop() {
                _isPreDropping = true;
                // Absolute end time checked by EnsureDrop.
                _preDropEndTime = Time.time + _settings.preDropTime;
                PlayPreDropSfx();
            }

            /// <summary>
            /// Plays the one-shot at the gargoyle's position when a sound is set.
            /// </summary>
            void PlayPreDropSfx() {
                // An unset reference plays nothing.
                if (_settings.preDropSfx.IsNull) {
                    return;
                }

                // Skipped when no AudioManager service is registered.
                if (Service.Get<AudioManager>(out var audioManager)) {
                    audioManager.PlayEvent(_settings.preDropSfx, transform.position);
                }
            }

            /// <summary>
            /// Runs for every exit, including the early transition when entry found no target.
            /// </summary>
            public override void ExitState(IState toState) {
                base.ExitState(toState);

                // Stops the loop started in EnterState.
                _sm.RpcStopReturnLoopSfx();
                NpcBehaviour.OnFishifiedAction -= OnFishified;
                // Removes both static handlers so events from later states no longer reach this
                // one.
                NpcBehaviour.OnShrunk -= OnShrunk;
            }

            /// <summary>
            /// Only this gargoyle's own shrink event matters, since the event is shared by every
            /// NPC.
            /// </summary>
            void OnShrunk(NpcBehaviour npc) {
                if (npc != _sm._npcBehaviour) return;
                // Release happens immediately; flight continues, and the later drop skips its
                // release when grabbedTarget is null.
                _sm.ReleaseGrabbedTarget();
                _sm._npcBehaviour.RpcSetAnimationBool("Carrying", false);
            }

            /// <summary>
            /// Only this gargoyle's own fishify event is handled.
            /// </summary>
            void OnFishified(NpcBehaviour npc) {
                if (npc != _sm._npcBehaviour) return;
                // Clears the grab fields directly instead of calling ReleaseGrabbedTarget, and
                // leaves the carrying animation flag unchanged.
                _sm.GrabbedPawn = null;
                _sm.grabbedTarget = null;
                _sm.NetworkhasGrabbedTarget = false;
            }
        }
    }
}
