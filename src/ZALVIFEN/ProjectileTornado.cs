/*
 * Drives a networked tornado projectile along the ground and pulls rigidbodies caught in its
 * trigger toward its center and upward. On the server, FixedUpdate checks the lifetime and then
 * UpdateTornadoMovement sets the heading from timed random turns, wall prediction and avoidance,
 * and takes its height from the ground below. Trigger enter and exit keep draggedObjects, keyed by
 * rigidbody, with the set of that body's overlapping colliders. ApplyDragForces pushes every
 * tracked body each physics step on server and clients alike, while the NPC, valuable and tag
 * effects on entry happen only on the server. A client RPC removes the detached tornado visual
 * shortly before the tornado is destroyed.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class ProjectileTornado : BaseProjectile
    {
        [Header("Tornado Movement")]
        [SerializeField] private float moveSpeed = 3f;
        /// <summary>
        /// Each wait between random turns is drawn from this range; with 1 and 5, the next turn
        /// starts 1–5 s after the previous one started.
        /// </summary>
        [SerializeField] private float minDirectionChangeInterval = 1f;
        [SerializeField] private float maxDirectionChangeInterval = 5f;
        /// <summary>
        /// Ray length that FindSafeDirection uses for each candidate heading, and the distance
        /// below which a predicted wall starts bending the path.
        /// </summary>
        [SerializeField] private float wallAvoidanceDistance = 2f;
        /// <summary>
        /// Rate, in units per second each second, that MoveTowards uses both for slowing when
        /// blocked and for regaining moveSpeed.
        /// </summary>
        [SerializeField] private float decelerationSpeed = 2f;
        /// <summary>
        /// Speed the tornado eases to while blocked or near a predicted wall, and the speed used to
        /// step along a fallback safe direction.
        /// </summary>
        [SerializeField] private float stuckMoveSpeed = 1f;

        [SerializeField] private float groundCheckDistance = 2f;
        /// <summary>
        /// Used both as the per-second drop when no ground is close below and as the climb rate on
        /// upward slopes, so it acts as a linear speed rather than an acceleration.
        /// </summary>
        [SerializeField] private float fallSpeed = 9.81f; // 1g pullback
        /// <summary>
        /// Hover height kept above the ground hit point; it also sets the reach (this value + 0.2)
        /// of the short probe that checks for ground right below.
        /// </summary>
        [SerializeField] private float heightAboveGround = 0.5f;
        [SerializeField] private LayerMask groundLayer = -1;
        [Header("Ground Following")]
        [SerializeField] private Transform raycastTransform; // 레이캐스팅을 시작할 위치 (설정하지 않으면 본체 사용)
        
        [Header("Force Settings")]
        [SerializeField] private float dragForce = 15f;
        [SerializeField] private float upwardForce = 8f;
        [SerializeField] private float upwardForceAccelerateSpeed = 1f;
        /// <summary>
        /// Upward force grows by upwardForceAccelerateSpeed times the curve value at elapsed / this
        /// time; with the defaults, after 1 s the progress is 0.5, the curve gives 0.5 and the
        /// upward force is 8 + 0.5 = 8.5.
        /// </summary>
        [SerializeField] private float upwardForceAccelerateTime = 2f;
        [SerializeField] private AnimationCurve upwardForceAccelerationCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        /// <summary>
        /// Not serialized; non-heavy bodies lighter than this get their force scaled by mass / 5,
        /// and bodies of this mass or more are left unscaled (see ApplyTornadoForces).
        /// </summary>
        private float maxForceMassFactor = 5f; // Maximum mass factor for force clamping
        
        [SerializeField] private float playerDragForceMultiplier = 1f;
        [SerializeField] private float playerUpwardForceMultiplier = 1f;
        [SerializeField] private float playerAccelerateSpeedMultiplier = 1f;
        /// <summary>
        /// Cap on a player's upward speed, applied when the last of its colliders leaves the
        /// trigger.
        /// </summary>
        [SerializeField] private float maxPlayerEjectVelocityY = 150f;

        [SerializeField] private float heavyObjectDragForceMultiplier = 1f;
        [SerializeField] private float heavyObjectUpwardForceMultiplier = 1f;
        [SerializeField] private float heavyObjectAccelerateSpeedMultiplier = 1f;
        
        [SerializeField] private float npcDragForceMultiplier = 1f;
        [SerializeField] private float npcUpwardForceMultiplier = 1f;
        [SerializeField] private float npcAccelerateSpeedMultiplier = 1f;
        /// <summary>
        /// Sampled with the same progress value as the upward curve and read as degrees per second
        /// of spin around Y for NPCs.
        /// </summary>
        [SerializeField] private AnimationCurve npcRotationSpeedCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        
        [Header("Direction Change Angles")]
        [SerializeField] private float minTurnAngle = 10f;
        [SerializeField] private float maxTurnAngle = 60f;
        /// <summary>
        /// Seconds over which a random turn is blended in before baseDirection snaps to
        /// targetDirection.
        /// </summary>
        [SerializeField] private float smoothDirectionChangeTime = 0.3f;
        
        [Header("Wall Detection & Smoothing")]
        [SerializeField] private float predictionDistance = 3f;
        /// <summary>
        /// predictionDistance is split into this many equal probes; 3 and 5 give rays of 0.6, 1.2,
        /// … 3.0 units, so the reported wall distance is always one of those values.
        /// </summary>
        [SerializeField] private int predictionSteps = 5;
        [SerializeField] private float wallSmoothingTime = 0.5f;
        /// <summary>
        /// Multiplies the approach factor before lerping toward the rolloff direction; Vector3.Lerp
        /// clamps t, so values above 1 reach full rolloff sooner.
        /// </summary>
        [SerializeField] private float wallRolloffStrength = 2f;
        
        [Header("Visual Effects")]
        [SerializeField] private Transform tornadoVfx;
        [SerializeField] private ParticleSystem windVFX;
        [SerializeField] private TrailRenderer windTrail;
        [SerializeField] private Transform vfxParent;

        [Header("Lifetime")]
        [SerializeField] private float endVfxDelay = 1f;

        // Object dragging state tracking
        private class TornadoObjectData
        {
            /// <summary>
            /// Time the body first entered; it drives the upward-force and NPC-spin ramps and isn't
            /// reset when more colliders of the same body enter.
            /// </summary>
            public float entryTime;
            public Rigidbody rigidbody;
            public bool isHeavyObject;
            public NpcBehaviour npcBehaviour; // NPC 상태관리용
            /// <summary>
            /// The body stays tracked until this set is empty, so a body with several colliders is
            /// released only after all of them have left.
            /// </summary>
            public HashSet<Collider> activeColliders = new HashSet<Collider>(); // 활성 collider 추적

            public TornadoObjectData()
            {
            }
        }
        
        /// <summary>
        /// Filled by OnTriggerEnter and emptied by OnTriggerExit, the cleanup in ApplyDragForces
        /// and OnDestroy.
        /// </summary>
        private Dictionary<Rigidbody, TornadoObjectData> draggedObjects = new Dictionary<Rigidbody, TornadoObjectData>();
        /// <summary>
        /// Reused buffer of keys to drop, because the dictionary can't be modified while
        /// ApplyDragForces enumerates it.
        /// </summary>
        private List<Rigidbody> toRemove = new List<Rigidbody>();
        /// <summary>
        /// NPCs already reported through OnTargetHitNpcAction, so the event fires once per NPC.
        /// </summary>
        private List<NpcBehaviour> affectedNpcs = new List<NpcBehaviour>(); // 이벤트 추적용
        /// <summary>
        /// Headings relative to baseDirection, tried in order: small deflections alternating sides,
        /// then sideways, then backward diagonals, then straight back.
        /// </summary>
        private float[] testAngles = new float[] { -45f, -30f, -15f, 15f, 30f, 45f, -90f, 90f, -135f, 135f, 180f };
        /// <summary>
        /// Static, so subscribers receive NPC hits from every tornado instance together with the
        /// tornado that caused them.
        /// </summary>
        public static event Action<ProjectileTornado, NpcBehaviour> OnTargetHitNpcAction;
        
        // Movement state
        private Vector3 baseDirection;
        private Vector3 targetDirection;
        private Vector3 currentVelocity;
        private float currentSpeed;
        private float lastDirectionChange;
        private float nextDirectionChangeTime;
        private float directionChangeStartTime;
        private bool isChangingDirection;
        
        // Rotation direction (consistent per tornado)
        private float tornadoTurnDirection;
        
        // Wall avoidance state
        private Vector3 wallAvoidanceVector;
        private float wallSmoothingStartTime;
        private bool isSmoothingFromWall;
        
        // Timer
        private float timer;
        /// <summary>
        /// Makes the end-of-life RPC go out once.
        /// </summary>
        private bool hasTriggeredVFXCleanup;
        
        // Struct for wall prediction results
        private struct WallPredictionResult
        {
            public bool willHitWall;
            public Vector3 safeDirection;
            public Vector3 wallNormal;
            public float distanceToWall;
        }

        /// <summary>
        /// Seeds the heading, speed and avoidance state from the firing direction, restarts the
        /// lifetime clock that FixedUpdate compares with ttl, and picks a random turn sign of +1 or
        /// -1. Every later random turn and NPC spin uses that sign, so a tornado keeps curving to
        /// the same side. Rotation is reset to identity so the tornado stays upright instead of
        /// tilting toward the firing direction.
        /// </summary>
        public override void Fire(Vector3 direction)
        {
            base.Fire(direction);
            
            // Calculate spawn direction
            var actualDirection = Vector3.zero;
            
            if (spellData != null)
            {
                // The spell's spawn offset is rotated by the caster's rotation so it follows the
                // caster's facing; without a caster it stays in world axes.
                actualDirection = spellData.spawnOffset;

                if (Caster != null)
                {
                    // 주문 발사 시 원래 방향을 유지
                    actualDirection = Caster.transform.rotation * actualDirection;
                }
            }
            
            baseDirection = direction.normalized;
            targetDirection = baseDirection;
            currentSpeed = moveSpeed;
            currentVelocity = baseDirection * currentSpeed;
            lastDirectionChange = Time.time;
            // With the defaults, the first turn comes a random 1–5 s after firing.
            nextDirectionChangeTime = Time.time + UnityEngine.Random.Range(minDirectionChangeInterval, maxDirectionChangeInterval);
            
            // Set consistent rotation direction for this tornado
            tornadoTurnDirection = UnityEngine.Random.value > 0.5f ? 1f : -1f;

            // Initialize avoidance state
            wallAvoidanceVector = Vector3.zero;
            isSmoothingFromWall = false;
            timer = Time.time;

            // Set position (optional offset)
            if (actualDirection != Vector3.zero)
            {
                // The offset is added only when it is nonzero; otherwise the current position is
                // kept.
                transform.position = startPosition + actualDirection;
            }

            // Keep the tornado upright
            transform.rotation = Quaternion.identity;
        }

        /// <summary>
        /// Client-side start: starts the wind visuals and unparents tornadoVfx, so it is no longer
        /// moved with this transform until RpcOnVortexEnd despawns it.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();

            // Activate wind effects on client
            if (windVFX != null)
            {
                windVFX.Play();
            }

            if (windTrail != null)
            {
                windTrail.enabled = true;
            }
            
            if (tornadoVfx != null)
            {
                tornadoVfx.SetParent(null);
            }
        }

        protected override void FixedUpdate()
        {
            if (isServer)
            {
                // Handle timing
                if (Time.time - timer >= ttl)
                {
                    DestroySelf();
                    return;
                }
                
                // Example: with ttl 10 and endVfxDelay 1, the visual is removed at 9 s and the
                // tornado is destroyed at 10 s; the return after DestroySelf skips movement and
                // forces on that last step.
                if (!hasTriggeredVFXCleanup && Time.time - timer >= ttl - endVfxDelay)
                {
                    hasTriggeredVFXCleanup = true;
                    RpcOnVortexEnd();
                }

                UpdateTornadoMovement();
            }

            ApplyDragForces();
        }

        private void OnDisable()
        {
            // Clearing lets the once-per-NPC event fire again for an NPC after the component is
            // enabled again.
            affectedNpcs.Clear();
        }
        
        [ClientRpc]
        private void RpcOnVortexEnd()
        {
            if (tornadoVfx != null)
            {
                // Despawned with no delay; the lead time before ttl comes from when the server
                // sends this RPC.
                VfxManager.Instance.DespawnVfx(tornadoVfx.gameObject, 0f);
            }
        }

        /// <summary>
        /// Steps run in a fixed order: update the heading, predict walls, build the step with
        /// avoidance, check that step once more against walls, then set the height from the ground
        /// at the destination. Because the ground is probed at the new horizontal spot, the height
        /// follows the terrain where the tornado lands, not where it started.
        /// </summary>
        private void UpdateTornadoMovement()
        {
            // Handle smooth direction changes
            if (Time.time >= nextDirectionChangeTime && !isChangingDirection)
            {
                StartDirectionChange();
            }

            if (isChangingDirection)
            {
                UpdateDirectionSmoothing();
            }

            // Check for walls ahead
            var wallPrediction = PredictWallCollisions();
            
            // Calculate movement with wall avoidance
            var movement = CalculateMovementWithWallAvoidance(wallPrediction);
            
            // 벽 충돌 감지
            var newPosition = transform.position + movement;
            if (movement != Vector3.zero)
            {
                // This second ray checks the combined step from
                // CalculateMovementWithWallAvoidance, which smoothing may have bent sideways.
                if (Physics.Raycast(transform.position, movement.normalized, movement.magnitude, projectileData.wallLayer))
                {
                    // 벽에 막혔으면 이동하지 않음
                    newPosition = transform.position;
                    // Unlike the avoidance code, which eases toward stuckMoveSpeed, a block here
                    // eases speed toward zero.
                    movement = Vector3.zero;
                    
                    // 즉시 감속
                    currentSpeed = Mathf.MoveTowards(currentSpeed, 0f, decelerationSpeed * Time.fixedDeltaTime);
                }
            }

            // 수평 이동 제한 후 지면 추적
            var groundY = HandleGroundMovement(newPosition);
            
            // 최종 위치 설정
            var finalPosition = newPosition;
            finalPosition.y = groundY;
            transform.position = finalPosition;

            // Update velocity for physics calculations
            currentVelocity = baseDirection * currentSpeed;
        }

        /// <summary>
        /// Casts rays of growing length along baseDirection, and the first one that hits fills the
        /// result. If none hits, the result keeps baseDirection, a zero normal and float.MaxValue
        /// as the distance, and CalculateMovementWithWallAvoidance treats the path as clear.
        /// </summary>
        private WallPredictionResult PredictWallCollisions()
        {
            var result = new WallPredictionResult
            {
                willHitWall = false,
                safeDirection = baseDirection,
                wallNormal = Vector3.zero,
                distanceToWall = float.MaxValue
            };

            var startPos = transform.position;
            var dir = baseDirection;

            // Numerical ray marching for wall detection
            var stepSize = predictionDistance / predictionSteps;
            
            for (var step = 1; step <= predictionSteps; step++)
            {
                // The probe end point lies at or beyond the hit surface whenever this step's ray
                // hits, and FindSafeDirection starts its side rays from there.
                var checkPos = startPos + dir * (stepSize * step);
                
                // Check for collision
                if (Physics.Raycast(startPos, dir, stepSize * step, projectileData.wallLayer))
                {
                    result.willHitWall = true;
                    result.distanceToWall = stepSize * step;
                    
                    // Find safe direction using avoidance raycasts
                    var safeDir = FindSafeDirection(checkPos);
                    if (safeDir != Vector3.zero)
                    {
                        result.safeDirection = safeDir;
                    }

                    // Get wall normal for better rolloff calculation
                    if (Physics.Raycast(startPos, dir, out var hit, stepSize * step, projectileData.wallLayer))
                    {
                        // The repeat cast over the same ray returns the first hit, giving the
                        // normal that CalculateWallRolloff uses.
                        result.wallNormal = hit.normal;
                    }
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first horizontal heading whose ray of wallAvoidanceDistance from
        /// fromPosition hits no wall, or Vector3.zero if all fail; callers treat zero as "no safe
        /// direction".
        /// </summary>
        private Vector3 FindSafeDirection(Vector3 fromPosition)
        {
            // Test horizontal angles only
            foreach (var angle in testAngles)
            {
                // Rotation is only around world up, so each candidate keeps baseDirection's tilt.
                var testDir = Quaternion.AngleAxis(angle, Vector3.up) * baseDirection;
                testDir.Normalize();
                
                if (!Physics.Raycast(fromPosition, testDir, wallAvoidanceDistance, projectileData.wallLayer))
                {
                    return testDir;
                }
            }

            // If no safe direction found, try random horizontal direction
            for (var i = 0; i < 8; i++)
            {
                // After the fixed angles fail, up to 8 random headings are tried, each with y
                // zeroed so it stays horizontal.
                var randomDir = UnityEngine.Random.onUnitSphere;
                randomDir.y = 0f; // Force horizontal
                randomDir.Normalize();
                
                if (!Physics.Raycast(fromPosition, randomDir, wallAvoidanceDistance, projectileData.wallLayer))
                {
                    return randomDir;
                }
            }

            // No safe direction found - will just stop when hitting walls
            return Vector3.zero;
        }

        /// <summary>
        /// Returns this step's displacement, not a velocity. If a ray over the step's own length is
        /// blocked, forward motion stops, speed eases to stuckMoveSpeed and a safe direction is
        /// tried at that speed. If a wall is only predicted, the step is lerped toward the rolloff
        /// by ((wallAvoidanceDistance - distance) / wallAvoidanceDistance) × wallRolloffStrength.
        /// For example, (2 − 0.6) / 2 × 2 = 1.4, which clamps to full rolloff; at a distance of 2
        /// or more the factor is 0, so the prediction only slows the tornado and starts smoothing.
        /// Otherwise speed recovers and any smoothing fades out.
        /// </summary>
        private Vector3 CalculateMovementWithWallAvoidance(WallPredictionResult prediction)
        {
            var desiredMovement = baseDirection * currentSpeed * Time.fixedDeltaTime;
            
            // 안전한 raycast로 벽 체크
            if (Physics.Raycast(transform.position, desiredMovement.normalized, desiredMovement.magnitude, projectileData.wallLayer))
            {
                // 벽에 막혔으면 이동하지 않음
                desiredMovement = Vector3.zero;
                // Speed eases toward stuckMoveSpeed rather than zero, so the fallback direction
                // below still has speed to use.
                currentSpeed = Mathf.MoveTowards(currentSpeed, stuckMoveSpeed, decelerationSpeed * Time.fixedDeltaTime);
                
                // 안전한 방향으로 이동 시도
                var safeDirection = FindSafeDirection(transform.position);
                if (safeDirection != Vector3.zero)
                {
                    desiredMovement = safeDirection * stuckMoveSpeed * Time.fixedDeltaTime;
                    
                    // 안전한 방향도 검증
                    if (Physics.Raycast(transform.position, desiredMovement.normalized, desiredMovement.magnitude, projectileData.wallLayer))
                    {
                        desiredMovement = Vector3.zero; // 모든 방향이 막혀있으면 정지
                    }
                }
                
                return desiredMovement;
            }
            
            // Check if wall is predicted in path
            if (prediction.willHitWall)
            {
                // Calculate rolloff direction (perpendicular to wall normal when possible)
                var rolloffDirection = CalculateWallRolloff(prediction);
                
                // Gradually reduce movement as we approach wall
                var approachFactor = Mathf.Clamp01((wallAvoidanceDistance - prediction.distanceToWall) / wallAvoidanceDistance);
                
                // Apply rolloff with distance-based strength
                desiredMovement = Vector3.Lerp(desiredMovement, rolloffDirection, approachFactor * wallRolloffStrength);
                
                // 롤오프 방향에서도 벽 체크
                if (Physics.Raycast(transform.position, desiredMovement.normalized, desiredMovement.magnitude, projectileData.wallLayer))
                {
                    // 롤오프 방향도 막혀있으면 안전한 방향 찾기
                    var safeDirection = FindSafeDirection(transform.position);
                    // When the bent step is also blocked, the code falls back to a safe direction
                    // at stuckMoveSpeed, and stops if there is none or that one is blocked too.
                    if (safeDirection != Vector3.zero)
                    {
                        desiredMovement = safeDirection * stuckMoveSpeed * Time.fixedDeltaTime;
                        
                        // 최종 안전 방향도 체크
                        if (Physics.Raycast(transform.position, desiredMovement.normalized, desiredMovement.magnitude, projectileData.wallLayer))
                        {
                            desiredMovement = Vector3.zero;
                        }
                    }
                    else
                    {
                        desiredMovement = Vector3.zero;
                    }
                }
                
                // Start transition to safe direction if not already smoothing
                if (!isSmoothingFromWall)
                {
                    // Smoothing starts only once per approach; ApplyWallSmoothing, which runs only
                    // on clear steps, ends it.
                    StartWallSmoothing(prediction.safeDirection);
                }
                
                // Slow down when stuck
                currentSpeed = Mathf.MoveTowards(currentSpeed, stuckMoveSpeed, decelerationSpeed * Time.fixedDeltaTime);
            }
            else
            {
                // Accelerate back to normal speed
                currentSpeed = Mathf.MoveTowards(currentSpeed, moveSpeed, decelerationSpeed * Time.fixedDeltaTime);
                
                // Apply wall smoothing if active
                if (isSmoothingFromWall)
                {
                    // Smoothing is added only once the path is clear again, so the tornado keeps
                    // drifting toward the chosen side for a short time after leaving the wall.
                    desiredMovement = ApplyWallSmoothing(desiredMovement);
                }
            }

            return desiredMovement;
        }
        
        /// <summary>
        /// Builds a step along the wall: the cross product of the wall normal and world up gives a
        /// horizontal tangent, and the tangent pointing more along baseDirection is chosen. The
        /// step is then 70% of the way from baseDirection to that tangent, scaled to the current
        /// speed for one physics step.
        /// </summary>
        private Vector3 CalculateWallRolloff(WallPredictionResult prediction)
        {
            if (prediction.wallNormal == Vector3.zero)
            {
                // Fallback to current direction
                return baseDirection;
            }
            
            // Calculate perpendicular directions to wall normal
            var wallTangent1 = Vector3.Cross(prediction.wallNormal, Vector3.up).normalized;
            // The two tangents are opposite, so the choice below decides which way along the wall
            // the tornado slides.
            var wallTangent2 = -wallTangent1;
            
            // Choose the tangent that better aligns with our intended direction
            var rolloffDirection = Vector3.Dot(wallTangent1, baseDirection) >= 0 ? wallTangent1 : wallTangent2;
            
            // Blend between wall-following and original direction
            var blendedDirection = Vector3.Slerp(baseDirection, rolloffDirection, 0.7f);
            
            return blendedDirection.normalized * currentSpeed * Time.fixedDeltaTime;
        }

        /// <summary>
        /// Records the offset from the current heading to the safe heading and the time, which
        /// ApplyWallSmoothing fades out over wallSmoothingTime.
        /// </summary>
        private void StartWallSmoothing(Vector3 safeDirection)
        {
            isSmoothingFromWall = true;
            wallSmoothingStartTime = Time.time;
            // If no safe heading was found, safeDirection equals baseDirection, this becomes a
            // zero vector, and the smoothing adds nothing.
            wallAvoidanceVector = (safeDirection - baseDirection).normalized;
        }

        /// <summary>
        /// Adds the avoidance offset with a weight that falls linearly from 1 to 0; with
        /// wallSmoothingTime 0.5, after 0.25 s the weight is 0.5. At or after full progress it
        /// clears the state and returns the step unchanged.
        /// </summary>
        private Vector3 ApplyWallSmoothing(Vector3 movement)
        {
            var elapsedTime = Time.time - wallSmoothingStartTime;
            var smoothingProgress = elapsedTime / wallSmoothingTime;
            
            if (smoothingProgress >= 1f)
            {
                isSmoothingFromWall = false;
                wallAvoidanceVector = Vector3.zero;
                return movement;
            }

            // Gradually blend from wall avoidance to normal movement
            var blendFactor = 1f - smoothingProgress;
            // Scaled by speed and the fixed step so the offset has the same units as the forward
            // displacement.
            var avoidanceComponent = wallAvoidanceVector * blendFactor * currentSpeed * Time.fixedDeltaTime;
            
            return movement + avoidanceComponent;
        }
        
        /// <summary>
        /// Picks a target heading rotated around world up by a random angle in [minTurnAngle,
        /// maxTurnAngle], 10–60° with the defaults, on the tornado's fixed side.
        /// </summary>
        private void StartDirectionChange()
        {
            // Calculate turn angle using pre-computed tornado turn direction
            var turnAngle = UnityEngine.Random.Range(minTurnAngle, maxTurnAngle);
            turnAngle *= tornadoTurnDirection; // Apply tornado's consistent turn direction
            
            // Create target direction
            targetDirection = Quaternion.AngleAxis(turnAngle, Vector3.up) * baseDirection;
            targetDirection.Normalize();
            
            directionChangeStartTime = Time.time;
            isChangingDirection = true;
            // The next turn is timed from the start of this one, not from its end.
            nextDirectionChangeTime = Time.time + UnityEngine.Random.Range(minDirectionChangeInterval, maxDirectionChangeInterval);
        }
        
        /// <summary>
        /// Each call slerps from the current, already partly turned heading with a growing t, so
        /// the turn closes faster than linear. Once progress reaches 1, the heading is set exactly
        /// to the target and the turn ends.
        /// </summary>
        private void UpdateDirectionSmoothing()
        {
            var elapsedTime = Time.time - directionChangeStartTime;
            var smoothProgress = elapsedTime / smoothDirectionChangeTime;
            
            if (smoothProgress >= 1f)
            {
                // Direction change complete
                baseDirection = targetDirection;
                isChangingDirection = false;
                lastDirectionChange = Time.time;
            }
            else
            {
                // Smoothly interpolate between directions
                baseDirection = Vector3.Slerp(baseDirection, targetDirection, smoothProgress);
                // Re-normalized so later steps built from baseDirection keep the intended length.
                baseDirection.Normalize();
            }
        }

        /// <summary>
        /// Returns the new Y for the tornado from two downward rays at the destination. A short
        /// probe from just above the current height, with reach heightAboveGround + 0.2, decides
        /// whether ground is right below. A longer ray of groundCheckDistance from
        /// raycastTransform's height finds the ground point. Example with a hover height of 0.5 and
        /// a current height of 10: ground at 9.5 gives 10 directly; ground at 8 misses the short
        /// probe (it reaches 9.4), so the tornado drops by fallSpeed × step each tick instead of
        /// snapping.
        /// </summary>
        private float HandleGroundMovement(Vector3 horizontalPosition)
        {
            // 항상 바닥에서 가까운 높이를 따라감
            var currentHeight = transform.position.y;
            
            // horizontalPosition이 새로운 위치이므로 그 위치에서 바닥 체크
            var raycastOrigin = raycastTransform != null ? raycastTransform.position : transform.position;
            // Uses the destination's X/Z with the ray origin's Y, so the ray start can be placed
            // above the body through raycastTransform.
            var groundCheckOrigin = new Vector3(horizontalPosition.x, raycastOrigin.y, horizontalPosition.z);
            
            // 지면이 완전히 없는 경우만 체크 (큰 간격 고려)
            var hasAnyGround = Physics.Raycast(
                new Vector3(horizontalPosition.x, currentHeight + 0.1f, horizontalPosition.z), 
                Vector3.down, 
                heightAboveGround + 0.2f, // 약간 더 큰 범위 체크
                groundLayer
            );
            
            // 항상 바닥 체크
            if (Physics.Raycast(groundCheckOrigin, Vector3.down, out var hit, groundCheckDistance, groundLayer))
            {
                // Target height is the hit point plus the hover height.
                var targetHeight = hit.point.y + heightAboveGround;
                
                // 공중에 있으면 떨어짐 (1g 속도)
                if (!hasAnyGround)
                {
                    // Ground exists further down but not right below, so the tornado descends
                    // gradually.
                    return currentHeight - (fallSpeed * Time.fixedDeltaTime);
                }
                
                // 지면이 있으면 적절한 높이 유지
                if (targetHeight > currentHeight)
                {
                    // 오르막: 부드럽게 상승
                    return Mathf.MoveTowards(currentHeight, targetHeight, fallSpeed * Time.fixedDeltaTime);
                }
                else
                {
                    // 평지나 내리막: 바닥에 붙어서 이동
                    return targetHeight;
                }
            }
            else
            {
                // 앞쪽이 낭떠러지면 계속 떨어짐
                return currentHeight - (fallSpeed * Time.fixedDeltaTime);
            }
        }
        
        /// <summary>
        /// Runs on every peer; bodies that are destroyed or inactive in the hierarchy are queued in
        /// toRemove and removed after the loop instead of during enumeration.
        /// </summary>
        private void ApplyDragForces()
        {
            // 모든 드래그된 오브젝트들에 강제 적용
            foreach (var kvp in draggedObjects)
            {
                // Rigidbody가 파괴되었거나 비활성화되었는지 확인
                if (kvp.Key == null || !kvp.Key.gameObject.activeInHierarchy)
                {
                    // A destroyed Unity object compares equal to null, and the || stops before
                    // gameObject is read.
                    toRemove.Add(kvp.Key);
                    continue;
                }

                ApplyTornadoForces(kvp.Key, kvp.Value);

                if (kvp.Value.npcBehaviour != null && kvp.Value.npcBehaviour.npcToggler != null)
                {
                    // Navigation is disabled again every step while the NPC is tracked, not only
                    // on entry.
                    kvp.Value.npcBehaviour.npcToggler.SvDisableNavigation(true);
                }
            }

            // 파괴된 오브젝트들 제거
            if (toRemove.Count > 0)
            {
                foreach (var rb in toRemove)
                {
                    draggedObjects.Remove(rb);
                }
                toRemove.Clear();
            }
        }

        /// <summary>
        /// Pulls the body horizontally toward the tornado's position and lifts it with a force that
        /// ramps up over time. The multipliers come from the first matching category: a Pawn on the
        /// body, then an NPC, then a heavy object, then none. For a normal body the pull is 15 and
        /// the lift is 8 plus the ramp.
        /// </summary>
        private void ApplyTornadoForces(Rigidbody targetRigidbody, TornadoObjectData objectData)
        {
            // Calculate horizontal drag direction (towards vortex center)
            var horizontalDirection = transform.position - targetRigidbody.position;
            horizontalDirection.y = 0f; // 수평적으로만 이동
            
            // Determine force multipliers based on object type
            float currentDragForce, currentUpwardForce, accelerateSpeedMultiplier;

            // A Pawn on the rigidbody's object marks it as a player; the component itself isn't
            // used.
            var isPlayer = targetRigidbody.TryGetComponent(out Pawn casterPawn);
            
            currentDragForce = dragForce;
            currentUpwardForce = upwardForce;
            accelerateSpeedMultiplier = upwardForceAccelerateSpeed;
            
            // Apply multipliers based on object type priority: Player > NPC > HeavyObject > Normal
            if (isPlayer)
            {
                currentDragForce *= playerDragForceMultiplier;
                currentUpwardForce *= playerUpwardForceMultiplier;
                accelerateSpeedMultiplier *= playerAccelerateSpeedMultiplier;
            }
            else if (objectData.npcBehaviour != null)
            {
                currentDragForce *= npcDragForceMultiplier;
                currentUpwardForce *= npcUpwardForceMultiplier;
                accelerateSpeedMultiplier *= npcAccelerateSpeedMultiplier;
            }
            else if (objectData.isHeavyObject)
            {
                currentDragForce *= heavyObjectDragForceMultiplier;
                currentUpwardForce *= heavyObjectUpwardForceMultiplier;
                accelerateSpeedMultiplier *= heavyObjectAccelerateSpeedMultiplier;
            }
            
            // Apply horizontal pulling force
            var dragForceVector = horizontalDirection.normalized * currentDragForce;
            
            // Calculate upward force with acceleration
            float elapsedTime = Time.time - objectData.entryTime;
            // Progress isn't clamped here; beyond 1, the value the curve returns decides the ramp.
            float accelerationProgress = elapsedTime / upwardForceAccelerateTime;
            float curveValue = upwardForceAccelerationCurve.Evaluate(accelerationProgress);
            float currentUpwardForceValue = currentUpwardForce + (accelerateSpeedMultiplier * curveValue);
            
            // Calculate final up vector
            var upVector = Vector3.up * currentUpwardForceValue;
            var finalForceVector = dragForceVector + upVector;
            
            // Clamp force by mass if not heavy
            if (!objectData.isHeavyObject)
            {
                // With limit = mass × |F| / 5, a body of mass 1 gets one fifth of the force; for
                // example, 17.2 N becomes 3.44 N. Bodies of mass 5 or more keep the full force.
                // Heavy objects skip the clamp.
                finalForceVector = Vector3.ClampMagnitude(finalForceVector,
                    targetRigidbody.mass * (finalForceVector.magnitude / maxForceMassFactor));
            }
            
            // Apply force
            targetRigidbody.AddForce(finalForceVector, ForceMode.Force);

            // NPC 회전 (vortex 영역에 있는 동안)
            if (objectData.npcBehaviour != null)
            {
                // 회전 속도에 게인 적용 후 턴 방향 적용
                var rotationSpeed = npcRotationSpeedCurve.Evaluate(accelerationProgress);
                // The curve value is treated as degrees per second and converted to radians for
                // angularVelocity.
                var turnRotationSpeed = rotationSpeed * tornadoTurnDirection * Mathf.Deg2Rad;
                
                // NPC 회전 (angularVelocity 또는 직접 회전 적용)
                if (!targetRigidbody.isKinematic)
                {
                    var currentAngularVelocity = targetRigidbody.angularVelocity;
                    currentAngularVelocity.y = turnRotationSpeed;
                    // Only Y is overwritten, so spin around the other axes is kept.
                    targetRigidbody.angularVelocity = currentAngularVelocity;
                }
                else
                {
                    // kinematic rigidbody의 경우 직접 회전 적용
                    var rotationDeltaY = rotationSpeed * tornadoTurnDirection * Time.fixedDeltaTime;
                    // Kinematic bodies ignore angularVelocity, so they are rotated directly by
                    // degrees × fixed step.
                    targetRigidbody.transform.Rotate(0, rotationDeltaY, 0);
                }
            }
        }

        /// <summary>
        /// Server-only. The first contact with an NPC is recorded and reported through the static
        /// event. Aggro toward the caster is applied on every call, and calls come from each new
        /// entry of the NPC's rigidbody.
        /// </summary>
        private void HandleNpcAwareness(NpcBehaviour npcBehaviour)
        {
            if (!isServer || npcBehaviour == null)
            {
                return;
            }

            // 토네이도에 의해 영향을 받은 NPC 기록
            if (!affectedNpcs.Contains(npcBehaviour))
            {
                affectedNpcs.Add(npcBehaviour);
                OnTargetHitNpcAction?.Invoke(this, npcBehaviour);
            }

            if (Caster != null)
            {
                npcBehaviour.OnAggro(Caster);
            }
        }

        /// <summary>
        /// Left empty so the base hit handling doesn't change the velocity of bodies the tornado is
        /// dragging.
        /// </summary>
        protected override void OnTargetHit(Collider target, Rigidbody targetRigidbody,
            NetworkIdentity targetIdentity)
        {
            // Override base implementation - no velocity control for tornado
        }
        
        /// <summary>
        /// Tracks any rigidbody on the target layers. A further collider of a body already tracked
        /// only joins its collider set. A new body is tracked on every peer, and the server then
        /// sets up NPC, valuable and tag effects.
        /// </summary>
        protected override void OnTriggerEnter(Collider other)
        {
            base.OnTriggerEnter(other);
            
            // Only colliders that have a Rigidbody on their own object are tracked.
            var otherRb = other.GetComponent<Rigidbody>();
            if (otherRb == null) return;
            
            // Check if it's a valid target
            if (((1 << other.gameObject.layer) & projectileData.targetLayer) == 0)
                return;
            
            // 이미 추적 중인 Rigidbody인지 확인
            if (draggedObjects.ContainsKey(otherRb))
            {
                // 이미 추적 중이면 Collider만 추가
                draggedObjects[otherRb].activeColliders.Add(other);
                // Returning here means entry time and side effects aren't repeated for further
                // colliders of the same body.
                return;
            }
            
            // 새로운 오브젝트 추가
            var objectData = new TornadoObjectData
            {
                entryTime = Time.time,
                rigidbody = otherRb,
                isHeavyObject = otherRb.gameObject.TryGetComponent<HeavyTargetObject>(out _)
            };
            // The collider is added before storing so the first OnTriggerExit can empty the set.
            objectData.activeColliders.Add(other);
            
            draggedObjects[otherRb] = objectData;

            // Clients stop here, so they still apply drag forces but leave the NPC, interactor and
            // tag state to the server.
            if (!isServer)
            {
                return;
            }

            // NPC 상태관리 설정
            if (otherRb.TryGetComponent<NpcBehaviour>(out var npcBehaviour))
            {
                // Stored so ApplyTornadoForces can choose the NPC multipliers and spin, and
                // ApplyDragForces can keep navigation off.
                objectData.npcBehaviour = npcBehaviour;
                
                // NPC의 navigation 비활성화 (하늘을 날게 함)
                var npcToggler = npcBehaviour.npcToggler;
                if (npcToggler != null)
                {
                    npcToggler.SvDisableNavigation(true);
                }
                
                HandleNpcAwareness(objectData.npcBehaviour);
            }

            if (otherRb.TryGetComponent<ValuableObject>(out var valuableObject) 
                && Caster != null)
            {
                // Records the caster's network id as the object's recent interactor.
                valuableObject.SetRecentInteractor(Caster.netId);
            }
            
            // Mark as "moved" using TaggableObject and spell-specific tag
            if (otherRb.TryGetComponent<TaggableObject>(out var taggableObject))
            {
                // Both tags are added once, on first entry of the body.
                taggableObject.AddTag(TagReferences.MovedTag);
                
                // Add spell-specific tag
                if (spellTag != null)
                {
                    taggableObject.AddTag(spellTag);
                }
            }
        }
        
        /// <summary>
        /// Removes the leaving collider; when the body has no collider left inside, tracking ends.
        /// Players first have their upward speed capped; a body whose last collider leaves stops
        /// receiving forces from the next step on.
        /// </summary>
        private void OnTriggerExit(Collider other)
        {
            var otherRb = other.GetComponent<Rigidbody>();
            if (otherRb == null) return;
            
            if (!draggedObjects.TryGetValue(otherRb, out var objectData)) 
                return;
            
            // Colliders 목록에서 제거
            objectData.activeColliders.Remove(other);
            
            // 더 이상 활성 collider가 없으면 추적 종료
            if (objectData.activeColliders.Count == 0)
            {
                // Limit upward velocity only for players when they stop being affected
                if (otherRb.TryGetComponent<Pawn>(out _))
                {
                    if (!otherRb.isKinematic)
                    {
                        // Only Y is limited, and only downward: Mathf.Min leaves speeds below
                        // maxPlayerEjectVelocityY, or falling speeds, unchanged.
                        var velocity = otherRb.linearVelocity;
                        // Limit upward velocity
                        velocity.y = Mathf.Min(velocity.y, maxPlayerEjectVelocityY);
                        otherRb.linearVelocity = velocity;
                    }
                }
                
                draggedObjects.Remove(otherRb);
            }
        }

        /// <summary>
        /// Together with the empty OnWallHit, this keeps the tornado alive through contacts until
        /// ttl runs out.
        /// </summary>
        protected override bool ShouldDestroyOnTargetHit()
        {
            return false; // Tornado doesn't destroy on hit
        }
        
        protected override bool ShouldDestroyOnWallHit()
        {
            return false; // Tornado doesn't destroy on wall hit
        }

        protected override void OnWallHit(Collider wall)
        {
        }

        /// <summary>
        /// Drops the references to dragged bodies when the tornado is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            draggedObjects.Clear();
        }
    }
}
