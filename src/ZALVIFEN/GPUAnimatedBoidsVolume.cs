/*
 * Simulates a flock of boids inside a sphere around this object and draws them through a
 * GPUAnimationRenderer each frame. Awake allocates persistent native buffers and places the boids
 * in random clusters through SetCount. Update then gathers nearby collider bounds, grows each
 * boid's spawn scale, snapshots positions and velocities, runs BoidsJob in parallel and completes
 * it at once, and fills the render buffer from the results. The job reads neighbours only from the
 * snapshot and writes only to its own index. OnDestroy releases the native buffers that Awake and
 * SetCount created.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace ZALVIFEN
{
    public class GPUAnimatedBoidsVolume : MonoBehaviour
    {
        [SerializeField, Min(0.01f)] private float _animSpeed = 1f;

        [SerializeField, Min(0.1f)] private float _radius = 5f;
        [SerializeField] private Vector3 _targetOffset = Vector3.zero;
        [SerializeField] private Vector3 _spawnOffset = Vector3.zero;

        [SerializeField, Min(1)] private int _count = 100;
        [SerializeField] private GPUAnimationRenderer _renderer;
        [SerializeField, Range(0, 15)] private int _animClipIndex;

        [SerializeField, Min(1)] private int _minGrouping = 1;
        [SerializeField, Min(1)] private int _maxGrouping = 1;
        [SerializeField, Range(0.1f, 5)] private float _groupingRadius = 1;

        [SerializeField, Min(0f)] private float _minScale = 1f;
        [SerializeField, Min(0f)] private float _maxScale = 1f;

        [SerializeField, Min(0f)] private float _spawnDuration = 1f;
        [SerializeField, Min(1)] private int _spawnRate = 10;

        [SerializeField, Min(0)] private float _maxSpeed = 5f;
        [SerializeField, Min(0)] private float _acceleration = 100;
        [SerializeField, Range(0, 5)] private float _separationRadius = 0.5f;
        [SerializeField, Range(0, 5)] private float _separationWeight = 0.10f;
        [SerializeField, Range(0, 5)] private float _cohesionRadius = 1;
        [SerializeField, Range(0, 5)] private float _cohesionWeight = 0.10f;
        [SerializeField, Range(0, 5)] private float _alignmentRadius = 1;
        [SerializeField, Range(0, 5)] private float _alignmentWeight = 0.10f;
        [SerializeField, Range(0, 1)] private float _repulsionRadius = 0.5f;
        [SerializeField, Range(0, 5)] private float _repulsionWeight = 0.10f;

        [SerializeField, Range(0, 1)] private float _targetWeight = 0.05f;
        [SerializeField, Range(0, 5)] private float _horizontalWeight = 0.05f;
        [SerializeField, Range(0, 1)] private float _radiusWeight = 0.05f;
        [SerializeField, Range(0, 10)] private float _reluctanceWeight = 0.05f;

        [SerializeField] private LayerMask _colliderMask;
        [SerializeField, Range(0, 5)] private float _collisionRadius = 1.5f;
        [SerializeField, Range(0, 10)] private float _collisionWeight = 3;
        [SerializeField, Range(10, 100)] private int _colliderBufferSize = 20;
        [SerializeField] private bool _warnColliderBufferOverflow = true;

        [SerializeField, Range(0f, 100f)] private float _mainCameraOcclusionDistance;

        /// <summary>
        /// Live per-boid state that the job reads and writes at its own index; all three arrays
        /// have length _cachedCount.
        /// </summary>
        private NativeArray<Vector3> _positions;
        private NativeArray<Vector3> _velocities;
        private NativeArray<Quaternion> _rotations;

        /// <summary>
        /// Copies taken from _positions and _velocities before each job run, so every boid sees the
        /// same neighbour state no matter which parallel index runs first.
        /// </summary>
        private NativeArray<Vector3> _readOnlyPositions;
        private NativeArray<Vector3> _readOnlyVelocities;

        /// <summary>
        /// Holds the bounds of the colliders found this frame; only the first _colliderCount
        /// entries are valid.
        /// </summary>
        private NativeArray<Bounds> _boundsBuffer;
        private Vector3[] _scales;
        private float[] _animOffsets;
        /// <summary>
        /// Per-boid growth from 0 to 1; the rendered scale is _scales times this value, so new
        /// boids grow in from nothing.
        /// </summary>
        private float[] _spawns;

        private Collider[] _colliderBuffer;
        private int _colliderCount;

        private GPUAnimationRenderer.EntityData[] _renderBuffer;

        /// <summary>
        /// The count that the buffers were last sized for; Update compares it with _count to notice
        /// inspector changes.
        /// </summary>
        private int _cachedCount;

        private Camera _mainCamera;
        private Transform _mainCameraTransform;

        /// <summary>
        /// Disposes any existing native arrays before allocating new ones, because persistent
        /// allocations are never freed on their own. Every managed array is also replaced, so
        /// _spawns resets to zero and the whole flock grows in again.
        /// </summary>
        public void SetCount(int count)
        {
            _cachedCount = count;

            if (_positions.IsCreated) _positions.Dispose();
            if (_velocities.IsCreated) _velocities.Dispose();
            if (_rotations.IsCreated) _rotations.Dispose();
            
            if (_readOnlyPositions.IsCreated) _readOnlyPositions.Dispose();
            if (_readOnlyVelocities.IsCreated) _readOnlyVelocities.Dispose();

            _positions = new NativeArray<Vector3>(count, Allocator.Persistent);
            _velocities = new NativeArray<Vector3>(count, Allocator.Persistent);
            _rotations = new NativeArray<Quaternion>(count, Allocator.Persistent);

            _readOnlyPositions = new NativeArray<Vector3>(count, Allocator.Persistent);
            _readOnlyVelocities = new NativeArray<Vector3>(count, Allocator.Persistent);

            _scales = new Vector3[count];
            _animOffsets = new float[count];
            _spawns = new float[count];

            _renderBuffer = new GPUAnimationRenderer.EntityData[count];

            // Raises the maximum to the minimum so Random.Range never gets an inverted range.
            if (_maxGrouping < _minGrouping) _maxGrouping = _minGrouping;

            int groupSize = 0;
            Vector3 groupPosition = Vector3.zero;
            Vector3 groupVelocity = Vector3.zero;

            for (int i = 0; i < count; i++)
            {
                if (groupSize <= 0)
                {
                    // The integer Random.Range excludes its maximum, so min 2 and max 4 gives
                    // groups of 2 or 3; when min equals max it returns min.
                    groupSize = Random.Range(_minGrouping, _maxGrouping);
                    // Each new group gets a centre somewhere in the volume sphere (plus the spawn
                    // offset) and a tiny shared starting velocity.
                    groupPosition = Random.insideUnitSphere * _radius + transform.position + _spawnOffset;
                    groupVelocity = Random.insideUnitSphere * 0.001f;
                }

                groupSize -= 1;

                // Members scatter within _groupingRadius of the group centre and all start with
                // the group velocity.
                _positions[i] = Random.insideUnitSphere * _groupingRadius + groupPosition;
                _velocities[i] = groupVelocity;
                _scales[i] = Vector3.one * Random.Range(_minScale, _maxScale);
                // A random phase in [0,1) keeps boids from flapping in step.
                _animOffsets[i] = Random.value;
            }
        }

        void Awake()
        {
            // Allocated before SetCount, because Update reads the bounds buffer size from the
            // inspector value.
            _colliderBuffer = new Collider[_colliderBufferSize];
            _boundsBuffer = new NativeArray<Bounds>(_colliderBufferSize, Allocator.Persistent);

            SetCount(_count);

            _mainCamera = Camera.main;
            // _mainCamera is null when no camera is tagged main; Update then skips the distance
            // test.
            _mainCameraTransform = _mainCamera?.transform;
        }

        void Update()
        {
            //* Test if its culled in main camera
            if (_mainCameraOcclusionDistance > 0 && _mainCameraTransform != null)
            {
                // Past the distance limit the whole simulation and render are skipped, so the
                // boids stay frozen until the camera comes closer; a limit of 0 disables this
                // test.
                float dist = Vector3.Distance(transform.position, _mainCameraTransform.position);
                bool occluded = dist > _mainCameraOcclusionDistance;
                if (occluded) return;
            }

            //* Overlap collisions with world geometry
            Vector3 centre = transform.position;
            // Finds colliders that touch the volume sphere. The call fills at most the buffer
            // length, so a count equal to that length may mean some colliders were left out.
            _colliderCount = Physics.OverlapSphereNonAlloc(centre, _radius, _colliderBuffer, _colliderMask);
            if (_colliderCount == _colliderBuffer.Length && _warnColliderBufferOverflow) Debug.LogWarning("BoidsVolume: Collider buffer overflow, consider increasing");

            // Rebuilds both collider buffers when the inspector size changes at runtime; the
            // native bounds buffer is disposed before it is replaced.
            if (_colliderBufferSize != _colliderBuffer.Length)
            {
                _colliderBuffer = new Collider[_colliderBufferSize];

                _boundsBuffer.Dispose();
                _boundsBuffer = new NativeArray<Bounds>(_colliderBufferSize, Allocator.Persistent);
            }

            for (int i = 0; i < _colliderCount; i++)
            {
                _boundsBuffer[i] = _colliderBuffer[i].bounds;
            }

            // A count change made in the inspector reallocates the buffers and respawns every
            // boid.
            if (_cachedCount != _count) SetCount(_count);

            //* Spawning
            int spawnRate = _spawnRate;
            // Each frame at most _spawnRate unfinished boids grow, each by deltaTime /
            // _spawnDuration. For example, a duration of 1 s at 0.02 s per frame takes 50 frames
            // to reach full size. A duration of 0 makes this value infinite, so a growing boid
            // reaches full size in one frame.
            float deltaSpawn = 1f / _spawnDuration;
            for (int i = 0; i < _count; i++)
            {
                if (spawnRate == 0)
                    break;

                if (_spawns[i] >= 1)
                    continue;

                spawnRate--;
                _spawns[i] = Mathf.Clamp01(_spawns[i] + deltaSpawn * Time.deltaTime);
            }

            // The snapshot has to be taken before scheduling, because the job overwrites
            // _positions and _velocities.
            _positions.CopyTo(_readOnlyPositions);
            _velocities.CopyTo(_readOnlyVelocities);

            var job = new BoidsJob
            {
                Positions = _positions,
                Velocities = _velocities,
                Rotations = _rotations,

                ReadOnlyPositions = _readOnlyPositions.AsReadOnly(),
                ReadOnlyVelocities = _readOnlyVelocities.AsReadOnly(),
                BoundsBuffer = _boundsBuffer.AsReadOnly(),

                ColliderCount = _colliderCount,
                DeltaTime = Time.deltaTime,

                Centre = centre,
                Target = centre + _targetOffset,

                MaxSpeed = _maxSpeed,
                Acceleration = _acceleration,

                Radius = _radius,

                SeparationRadius = _separationRadius,
                SeparationWeight = _separationWeight,

                CohesionRadius = _cohesionRadius,
                CohesionWeight = _cohesionWeight,

                AlignmentRadius = _alignmentRadius,
                AlignmentWeight = _alignmentWeight,

                RepulsionRadius = _repulsionRadius,
                RepulsionWeight = _repulsionWeight,

                TargetWeight = _targetWeight,
                HorizontalWeight = _horizontalWeight,
                RadiusWeight = _radiusWeight,
                ReluctanceWeight = _reluctanceWeight,

                CollisionRadius = _collisionRadius,
                CollisionWeight = _collisionWeight,
            };

            // Runs in batches of 32 indices and blocks until the job is done, so the results are
            // ready for the render buffer in this same frame.
            JobHandle handle = job.Schedule(_count, 32);
            handle.Complete();

            for (int i = 0; i < _count; i++)
            {
                // Wraps the phase to [0,1). For example, offset 0.3, time 2.5 and speed 1 give 2.8
                // % 1 = 0.8.
                float t = (_animOffsets[i] + Time.time * _animSpeed) % 1f;
                _renderBuffer[i] = new GPUAnimationRenderer.EntityData
                {
                    Position = _positions[i],
                    Rotation = _rotations[i],

                    Scale = _scales[i] * _spawns[i],

                    AnimTime = new Vector4(t, 0, 0, 0),
                    AnimIndex = new Vector4(_animClipIndex, 0, 0, 0),
                    AnimWeight = new Vector4(1f, 0, 0, 0),
                };
            }
            
            // Only the first _count entries are drawn, in the main camera's view.
            _renderer.Render(_renderBuffer, _count, _mainCamera);
        }

        /// <summary>
        /// Frees the persistent native arrays; managed arrays need no release.
        /// </summary>
        void OnDestroy()
        {
            _positions.Dispose();
            _velocities.Dispose();
            _rotations.Dispose();

            _readOnlyPositions.Dispose();
            _readOnlyVelocities.Dispose();

            _boundsBuffer.Dispose();
        }

        /// <summary>
        /// Green wire sphere shows the flock volume; red dot shows where the target offset places
        /// the target.
        /// </summary>
        void OnDrawGizmos()
        {
            Vector3 centre = transform.position;

            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(centre, _radius);

            Gizmos.color = Color.red;
            Gizmos.DrawSphere(centre + _targetOffset, 0.2f);
        }

        #region Job

        /// <summary>
        /// Computes one boid per index. It reads every neighbour from the read-only snapshot, sums
        /// weighted steering forces, then writes the new velocity, position and facing for that
        /// index only.
        /// </summary>
        [BurstCompile]
        struct BoidsJob : IJobParallelFor
        {
            public NativeArray<Vector3> Positions;
            public NativeArray<Vector3> Velocities;
            public NativeArray<Quaternion> Rotations;

            public NativeArray<Vector3>.ReadOnly ReadOnlyPositions;
            public NativeArray<Vector3>.ReadOnly ReadOnlyVelocities;
            public NativeArray<Bounds>.ReadOnly BoundsBuffer;
            public int ColliderCount;
            public float DeltaTime;
            public float Radius;
            public Vector3 Centre;
            public Vector3 Target;

            public float MaxSpeed;
            public float Acceleration;

            public float SeparationRadius;
            public float SeparationWeight;

            public float CohesionRadius;
            public float CohesionWeight;

            public float AlignmentRadius;
            public float AlignmentWeight;

            public float RepulsionRadius;
            public float RepulsionWeight;

            public float TargetWeight;
            public float HorizontalWeight;
            public float RadiusWeight;
            public float ReluctanceWeight;

            public float CollisionRadius;
            public float CollisionWeight;

            public void Execute(int index)
            {
                Vector3 collisionAvoidance = Vector3.zero;
                Vector3 separation = Vector3.zero;
                Vector3 cohesion = Vector3.zero;
                Vector3 alignment = Vector3.zero;
                Vector3 repulsion = Vector3.zero;
                Vector3 radiusMaintenance = Vector3.zero;
                int count = 0;
                int separationCount = 0;
                int cohesionCount = 0;
                int alignmentCount = 0;

                Vector3 position = ReadOnlyPositions[index];
                Vector3 velocity = ReadOnlyVelocities[index];

                //* Collisions
                for (int i = 0; i < ColliderCount; i++)
                {
                    Bounds colliderBounds = BoundsBuffer[i];
                    // Bounds.ClosestPoint returns the position itself when the boid is inside the
                    // box, so the distance is 0 and the check below skips that collider.
                    Vector3 closestPoint = colliderBounds.ClosestPoint(position);
                    // This is the plain distance, not its square, and it is compared directly with
                    // CollisionRadius.
                    float sqrDist = math.distance(position, closestPoint);

                    if (sqrDist < CollisionRadius && sqrDist != 0)
                    {
                        // Pushes away from the box with a linear falloff; at 0.75 from the box
                        // with radius 1.5 the factor is 0.5.
                        collisionAvoidance += (position - closestPoint) * (1 - (sqrDist / CollisionRadius));
                        count += 1;
                    }
                }

                // Averages the push over the colliders that are in range, so many nearby boxes do
                // not add up to a huge push.
                if (count > 0) collisionAvoidance /= count;

                //* Flocking
                float separationRadiusSqr = SeparationRadius * SeparationRadius;
                float cohesionRadiusSqr = CohesionRadius * CohesionRadius;
                float alignmentRadiusSqr = AlignmentRadius * AlignmentRadius;
                float repulsionRadiusSqr = RepulsionRadius * RepulsionRadius;

                // Checks every other boid, so the cost grows with the square of the count.
                for (int i = 0; i < Positions.Length; i++)
                {
                    if (i == index)
                        continue;

                    Vector3 otherPosition = ReadOnlyPositions[i];
                    Vector3 otherVelocity = ReadOnlyVelocities[i];

                    Vector3 delta = otherPosition - position;
                    float sqrDist = math.lengthsq(delta);

                    // Boids at exactly the same position are ignored, so no zero-length delta
                    // reaches the falloff.
                    if (sqrDist > 0)
                    {
                        if (sqrDist < separationRadiusSqr)
                        {
                            // Points away from the neighbour, and more strongly the farther away
                            // it is inside the radius; the sum is averaged below.
                            separation += -delta;
                            separationCount += 1;
                        }

                        if (sqrDist < cohesionRadiusSqr)
                        {
                            cohesion += otherPosition;
                            cohesionCount += 1;
                        }

                        if (sqrDist < alignmentRadiusSqr)
                        {
                            alignment += otherVelocity;
                            alignmentCount += 1;
                        }

                        if (sqrDist < repulsionRadiusSqr && sqrDist > 0)
                        {
                            float dist = math.sqrt(sqrDist);
                            // Unlike separation, repulsion is not averaged and fades linearly to
                            // zero at RepulsionRadius.
                            repulsion += -delta * (1 - (dist / RepulsionRadius));
                        }
                    }
                }

                if (separationCount > 0) separation /= separationCount;
                if (cohesionCount > 0)
                {
                    cohesion /= cohesionCount;

                    Vector3 offset = cohesion - position;
                    // Normalizing and then scaling by the length gives back the offset itself, or
                    // zero when the boid sits exactly at the average neighbour position.
                    cohesion = (Vector3)(math.normalizesafe(offset) * math.length(offset));
                }

                if (alignmentCount > 0) alignment /= alignmentCount;

                //* Horizontal 
                Vector3 groundVelocity = velocity;
                groundVelocity.y = 0;

                // HorizontalWeight is applied here and again in the steering sum, so its effect is
                // the weight squared (0.05 gives 0.0025).
                Vector3 horizonDelta = groundVelocity.normalized * HorizontalWeight;

                //* Radius Correction
                Vector3 radiusCorrection = Vector3.zero;
                {
                    float radiusDist = math.length(position - Centre);
                    // Only boids outside the sphere are pulled back, and the pull grows with the
                    // overshoot. At distance 7 with radius 5, the vector is twice the offset to
                    // the centre, so its length is 14.
                    if (radiusDist > Radius && radiusDist != 0)
                        radiusCorrection = (Centre - position) * (radiusDist - Radius);
                }

                //* Target
                Vector3 targetDelta = Target - position;
                // The pull toward the target scales with the distance from the centre divided by
                // Radius, so a boid at the centre feels none of it and one on the sphere edge
                // feels all of it.
                targetDelta = targetDelta * math.distance(position, Centre) / Radius;

                //* Reluctance
                Vector3 reluctance = velocity.normalized;

                // The weighted sum only sets a direction: after normalizesafe the steering length
                // is always Acceleration, or zero if the sum is zero.
                Vector3 steering = math.normalizesafe(
                    Velocities[index] +
                    collisionAvoidance * CollisionWeight +
                    separation * SeparationWeight +
                    cohesion * CohesionWeight +
                    alignment * AlignmentWeight +
                    repulsion * RepulsionWeight +
                    horizonDelta * HorizontalWeight +
                    radiusCorrection * RadiusWeight +
                    reluctance * ReluctanceWeight +
                    targetDelta * TargetWeight
                ) * Acceleration;

                // At an acceleration of 100 and a deltaTime of 0.02 s, speed changes by up to 2
                // per frame before the clamp to MaxSpeed.
                Velocities[index] += steering * DeltaTime;
                Velocities[index] = Vector3.ClampMagnitude(Velocities[index], MaxSpeed);
                Positions[index] += Velocities[index] * DeltaTime;
                // Below a speed of 0.01 the heading is unreliable, so the boid falls back to the
                // identity rotation.
                if (math.lengthsq(Velocities[index]) > 0.0001f)
                {
                    Rotations[index] = quaternion.LookRotationSafe(math.normalizesafe(Velocities[index]), math.up());
                }
                else
                {
                    Rotations[index] = quaternion.identity;
                }
            }
        }

        #endregion
    }
}
