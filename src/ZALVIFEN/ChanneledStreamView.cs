/*
 * Simulates a channeled stream as a chain of points. Each physics step a new point is born at the
 * emitter, and the older points fall under gravity and drag. FixedUpdate drives the whole cycle:
 * UpdateStream shifts and integrates the points, the points are pulled toward a stiffer ballistic
 * curve, and thicknesses are computed from speed and the caster's voice volume. A copy of the
 * points then goes to the controller for collision, and the drawn line is cut at the stored hit
 * point. The controller reports hits back through SetSplashing, SetHitPoint and the splash update
 * methods, which share the hitPoint field with the rendering step. Decals are requested from a
 * pooled manager on the server only, with a distance debounce.
 */
using Mirror;
using UnityEngine;
using System.Collections.Generic;

namespace ZALVIFEN
{
    /// <summary>
    ///     Base class for channeled stream visuals.
    ///     Simulates the stream trajectory and renders it with a line renderer,
    ///     passes collision points to the controller, and spawns decals on hit surfaces.
    /// </summary>
    public class ChanneledStreamView : NetworkBehaviour
    {
        /// <summary>
        /// Voice volume at or above this value counts as full strength, so volume 0.2 with the
        /// default 0.4 normalizes to 0.5. The Min attribute keeps the divisor above zero.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        private float voiceSensitivity = 0.4f;

        [Header("Stream Settings")]
        [SerializeField] protected float projectionVelocity = 15f;
        /// <summary>
        /// Launch speed reached at full voice; the base speed is used at silence.
        /// </summary>
        [SerializeField] protected float projectionVelocityVoiceMax = 20f;
        [SerializeField] private float dragCoefficient = 0.1f;
        [SerializeField] private float streamGravity = 1.5f;
        /// <summary>
        /// Weight of the pull toward the stiff ballistic curve in FixedUpdate; 0 leaves the
        /// free-falling points untouched.
        /// </summary>
        [SerializeField] [Range(0f, 1f)] private float stiffness = 0.5f;
        /// <summary>
        /// How much that pull fades along the stream: 0 applies it equally to every point, and 1
        /// scales it fully by the eased curve.
        /// </summary>
        [SerializeField] [Range(0f, 1f)] private float stiffnessFalloff = 1f;

        [Header("Trajectory Settings")]
        [SerializeField] private int trajectoryPointCount = 50;
        /// <summary>
        /// Both counts set the buffer size (trajectoryPointCount - 1) * pointsPerSegment + 1, so
        /// the defaults give 49 * 20 + 1 = 981 points.
        /// </summary>
        [SerializeField] private int pointsPerSegment = 20;
        /// <summary>
        /// Compared as a squared distance against the stream point nearest the hit.
        /// </summary>
        [SerializeField] private float truncateAtHitDistance = 1f;
        /// <summary>
        /// Number of leading drawn points pulled toward the renderer's local origin; the default -1
        /// makes that loop run zero times.
        /// </summary>
        [SerializeField] private int followPointCount = -1;
        [SerializeField] private float sizeMultiplier = 1f;
        [SerializeField] private float minThickness = 0.1f;
        [SerializeField] private float maxThickness = 2f;
        /// <summary>
        /// Voice scales both thickness bounds by 1 + this * normalized volume, so full voice with
        /// 2.4 multiplies them by 3.4.
        /// </summary>
        [SerializeField] private float maxThicknessVoiceMultiplier = 2.4f;

        [Header("Thickness Variation Settings")]
        [SerializeField] private bool enableThicknessVariation = true;
        [SerializeField] [Min(0f)] private float thicknessPulseStrength = 0.2f;
        [SerializeField] [Min(0.1f)] private float thicknessPulseFrequency = 1f;
        [SerializeField] [Min(0f)] private float thicknessDistanceStrength = 0.5f;
        /// <summary>
        /// Exponent on the 0..1 position along the stream; with 2, the midpoint gets 0.25 of
        /// thicknessDistanceStrength as its bonus.
        /// </summary>
        [SerializeField] [Min(0.1f)] private float thicknessDistanceFalloff = 2f;

        [Header("Collision Settings")]
        [SerializeField] [Min(0.01f)] private float streamCollisionSegmentLength = 0.5f;

        [Header("Decal Painting Settings")]
        [SerializeField] private bool canPaintDecals = true;
        [SerializeField] private float decalLifetime = 60f;
        [SerializeField] private float minDecalDistance = 0.2f;
        [SerializeField] private float surfaceOffset = 0.01f;

        // Core components
        [SerializeField] protected ChanneledStream controller;
        [SerializeField] protected ParticleSystem streamParticles;
        [SerializeField] protected ParticleSystem splashParticles;
        [SerializeField] protected LineRenderer3DV2 lineRenderer;

        // Decal spawning
        [SerializeField] private LayerMask paintableLayers;
        [SerializeField] private GameObject decalPrefab;

        // Decal state
        private Vector3 lastDecalPosition;
        /// <summary>
        /// Last known hit position. Vector3.zero stands for no hit, and while it holds that value
        /// the line is not truncated.
        /// </summary>
        private Vector3 hitPoint;

        // Trajectory simulation state
        private Vector3 lastEmitterPosition;
        /// <summary>
        /// Emitter pose from the previous physics step, used to smooth the launch point and
        /// direction.
        /// </summary>
        private Vector3 lastEmitterForward;
        private Vector3[] rendererPointArray;
        private float[] thicknessesArray;
        private List<Vector3> collisionPointsList;
        /// <summary>
        /// Cleared by ResetStreamPhysics so the next FixedUpdate collapses every point onto the
        /// emitter.
        /// </summary>
        private bool isStreamInitialized;
        protected bool IsEmitting => controller.IsEmitting;
        protected bool IsSplashing => controller.IsSplashing;
        public float StreamCollisionSegmentLength => streamCollisionSegmentLength;
        private Vector3[] streamPositions;
        /// <summary>
        /// Parallel to streamPositions: index i holds the velocity of the point at the same index.
        /// </summary>
        private Vector3[] streamVelocities;

        // State flags
        private bool isDestroying = false;

        public virtual float GetProjectionVelocity()
        {
            return this.projectionVelocity;
        }

        protected virtual float GetVoiceProjectionVelocity()
        {
            // Without a caster there is no voice input, so the base field is returned directly.
            if (this.controller.casterPawn == null)
                return projectionVelocity;
            
            float voiceNormalized = Mathf.Min(this.controller.casterPawn.VoiceDSP.Volume, this.voiceSensitivity)
                / this.voiceSensitivity;
            // Worked with defaults: volume 0.2 over sensitivity 0.4 gives 0.5, and Lerp(15, 20,
            // 0.5) = 17.5.
            return Mathf.Lerp(this.GetProjectionVelocity(), this.projectionVelocityVoiceMax, voiceNormalized);
        }

        public void SetProjectionVelocity(float velocity)
        {
            projectionVelocity = velocity;
        }

        private void Awake()
        {
            // Compute total array size
            int arraySize = (trajectoryPointCount - 1) * pointsPerSegment + 1;
            
            // All five buffers share one length so indices line up across positions, velocities,
            // thicknesses, renderer points and collision points.
            rendererPointArray = new Vector3[arraySize];
            thicknessesArray = new float[arraySize];
            collisionPointsList = new List<Vector3>(arraySize);
            streamPositions = new Vector3[arraySize];
            streamVelocities = new Vector3[arraySize];

            // If no controller is assigned, look it up on this GameObject
            if (controller == null)
            {
                // Falls back to a controller on the same GameObject; IsEmitting and IsSplashing
                // read through it.
                controller = GetComponent<ChanneledStream>();
            }
        }

        /// <summary>
        /// Runs every physics step so changed point counts take effect. It grows buffers that are
        /// missing or too short, and longer ones are kept, so lengths never shrink here.
        /// </summary>
        private void ValidateArraySizes()
        {
            int arraySize = (trajectoryPointCount - 1) * pointsPerSegment + 1;
            
            if (streamPositions == null || streamPositions.Length < arraySize)
            {
                streamPositions = new Vector3[arraySize];
            }
            if (rendererPointArray == null || rendererPointArray.Length < arraySize)
            {
                rendererPointArray = new Vector3[arraySize];
            }
            if (thicknessesArray == null || thicknessesArray.Length < arraySize)
            {
                thicknessesArray = new float[arraySize];
            }
            if (collisionPointsList == null)
            {
                collisionPointsList = new List<Vector3>(arraySize);
            }
            else if (collisionPointsList.Capacity < arraySize)
            {
                // Increase capacity of the existing list
                collisionPointsList.Capacity = arraySize;
            }

            if (streamPositions == null || streamPositions.Length < arraySize)
            {
                streamPositions = new Vector3[arraySize];
            }
            if (streamVelocities == null || streamVelocities.Length < arraySize)
            {
                streamVelocities = new Vector3[arraySize];
            }
        }

        public virtual void HideMesh()
        {
            if (lineRenderer != null && lineRenderer.meshRenderer != null)
            {
                lineRenderer.meshRenderer.enabled = false;
            }
        }

        public virtual void ShowMesh()
        {
            if (lineRenderer != null && lineRenderer.meshRenderer != null)
            {
                lineRenderer.meshRenderer.enabled = true;
            }
        }

        // ========= STREAM PROJECTION ========= //

        public virtual void SetEmitting(bool emitting)
        {
            // Starting emission clears the initialized flag, so the old trail is discarded and
            // rebuilt at the emitter on the next step.
            if (emitting)
            {
                streamParticles.Play();
                ResetStreamPhysics();
            }
            else
            {
                // Stopping also stops splashes and clears the hit point, so the next stream is
                // drawn untruncated.
                streamParticles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                SetSplashing(false, Vector3.zero, Vector3.zero);
                ClearHitPoint();
            }
        }

        private void ResetStreamPhysics()
        {
            isStreamInitialized = false;
        }

        // ========= SPLASHING ========= //
        public void SetSplashing(bool splashing, Vector3 position, Vector3 normal)
        {
            if (splashing)
            {
                splashParticles.transform.position = position;
                splashParticles.transform.rotation = Quaternion.LookRotation(normal);
                splashParticles.Play();
                // Storing the position here lets FixedUpdate cut the drawn line at the splash.
                hitPoint = position;
            }
            else
            {
                splashParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        public void SetHitPoint(Vector3 position, Vector3 normal = default)
        {
            hitPoint = position;
        }

        public void ClearHitPoint()
        {
            hitPoint = Vector3.zero;
        }

        public void UpdateSplashPosition(Vector3 position)
        {
            // Moves the splash only while the controller reports splashing and the particles are
            // playing.
            if (IsSplashing == false)
                return;

            if (splashParticles.isPlaying)
            {
                splashParticles.transform.position = position;
            }
        }

        public void UpdateSplashNormal(Vector3 normal)
        {
            if (IsSplashing == false)
                return;
            
            if (splashParticles.isPlaying)
            {
                splashParticles.transform.rotation = Quaternion.LookRotation(normal);
            }
        }

        /// <summary>
        /// Override to hide the line; when this returns false, FixedUpdate still simulates and
        /// reports collisions.
        /// </summary>
        protected virtual bool ShouldRenderStream()
        {
            return true;
        }

        private void FixedUpdate()
        {
            if (isDestroying) return;

            ValidateArraySizes();

            Vector3 handPosition;
            Vector3 initialVelocityVector;
                
            // Initialize stream positions to emitter position and velocities to emitter forward
            if (!isStreamInitialized)
            {
                // Every point starts at the emitter with a unit-length forward velocity.
                lastEmitterPosition = transform.position;
                lastEmitterForward = transform.forward;

                for (int i = 0; i < streamPositions.Length; i++)
                {
                    streamPositions[i] = lastEmitterPosition;
                    streamVelocities[i] = lastEmitterForward;
                }

                isStreamInitialized = true;
            }

            // Hand position and velocity calculation with position lerp
            handPosition = Vector3.Lerp(lastEmitterPosition, transform.position, Time.fixedDeltaTime * 5);
            // With a 0.02 s fixed step the factor is 0.1, so the launch pose sits one tenth of the
            // way from the previous step's pose to the current one.
            Vector3 handForward = Vector3.Lerp(lastEmitterForward, transform.forward, Time.fixedDeltaTime * 5);
            lastEmitterPosition = transform.position;
            lastEmitterForward = transform.forward;
            initialVelocityVector = handForward * GetVoiceProjectionVelocity();

            // Calculate projected trajectory with stiffness
            Vector3 simulatedPos = handPosition;
            Vector3 simulatedVel = initialVelocityVector;
            // Shifts and integrates the free trail before it is blended toward the curve traced by
            // simulatedPos below.
            UpdateStream(handPosition, initialVelocityVector);
            
            // Traces one ballistic path from the launch pose and pulls each existing point toward
            // the matching step on it. This keeps the trail from lagging far behind when the
            // emitter moves. Index 0 stays at the emitter.
            for (int i = 1; i < streamPositions.Length; i++)
            {
                // Compute forces manually for stiff body
                Vector3 force = Physics.gravity - simulatedVel * dragCoefficient;
                simulatedVel += force * Time.deltaTime;
                simulatedPos += simulatedVel * Time.deltaTime;

                // With stiffnessFalloff 0 the factor is 1 for every point; with 1 it is the eased
                // value of 1 - i / Length, so the pull depends on how far along the point sits.
                float skeletonFalloff = Mathf.Lerp(1f, Easing.Cubic.In(1f - (float)i / streamPositions.Length), stiffnessFalloff);

                // Blend weight is factor * stiffness, so with a factor of 1 and the default 0.5, a
                // point moves halfway toward the curve each step.
                streamPositions[i] = Vector3.Lerp(streamPositions[i], simulatedPos, skeletonFalloff * stiffness); 
            }
            
            for (int i = 0; i < streamPositions.Length; i++)
            {
                // Apply thickness to array, changing across trajectory and optionally varying
                float voiceMultiplier = 1;
                if (this.controller.casterPawn != null)
                {
                    float voiceNormalized = Mathf.Min(this.controller.casterPawn.VoiceDSP.Volume, this.voiceSensitivity) 
                        / this.voiceSensitivity;
                    voiceMultiplier = 1 + this.maxThicknessVoiceMultiplier * voiceNormalized;
                }

                // Points moving at the current launch speed get the thickest value; slower points
                // thin toward the minimum.
                float speed = Mathf.Clamp01(streamVelocities[i].magnitude / GetVoiceProjectionVelocity());
                float thickness = Mathf.Lerp(minThickness * voiceMultiplier, maxThickness * voiceMultiplier, speed) * sizeMultiplier;

                // Optional thickness variation
                if (enableThicknessVariation)
                {
                    // Runs from 0 at the emitter to 1 at the last point; the guard avoids dividing
                    // by zero for a single point.
                    float distFactor = streamPositions.Length > 1 ? i / (float)(streamPositions.Length - 1) : 0;
                    float distBonus = Mathf.Lerp(0f, thicknessDistanceStrength, Mathf.Pow(distFactor, thicknessDistanceFalloff));

                    // Gentle pulsing
                    float pulse = Mathf.Sin(Time.time * thicknessPulseFrequency + i * 0.1f);
                    float pulseMultiplier = 1f + pulse * thicknessPulseStrength;

                    thickness += distBonus;
                    thickness *= pulseMultiplier;
                }

                // First value always uses minimum thickness
                if (i == 0)
                {
                    thickness = minThickness * voiceMultiplier;
                }

                // The final clamp keeps the distance bonus and pulse within the voice-scaled
                // bounds; at half voice the bounds are 0.1 * 2.2 = 0.22 and 2 * 2.2 = 4.4.
                thicknessesArray[i] = Mathf.Clamp(thickness, minThickness * voiceMultiplier, maxThickness * voiceMultiplier);
            }

            // Stream collision detection
            if (IsEmitting && controller != null && !isDestroying)
            {
                // Reuses one list and refills it, so the controller gets this step's world-space
                // positions without a new allocation.
                collisionPointsList.Clear();
                for (int i = 0; i < streamPositions.Length; i++)
                {
                    collisionPointsList.Add(streamPositions[i]);
                }

                controller.ProcessStreamCollision(collisionPointsList);
            }

            // Calculate truncated point count if we have a hit point
            if (ShouldRenderStream())
            {
                int truncatedPointCount = streamPositions.Length;
                // A zero vector means no hit has been set.
                if (hitPoint != Vector3.zero)
                {
                    truncatedPointCount = GetTruncatedPointCount(streamPositions, hitPoint);
                }

                if (truncatedPointCount > 1 && lineRenderer != null
                    && lineRenderer.gameObject != null && lineRenderer.gameObject.activeInHierarchy)
                {
                    // Transform rendered points
                    for (int i = 0; i < truncatedPointCount; i++)
                    {
                        // Points are converted into the renderer's local space, which is where the
                        // follow target Vector3.zero lies.
                        rendererPointArray[i] = lineRenderer.transform.InverseTransformPoint(streamPositions[i]);
                    }

                    // Pad array to full size with last truncated point to prevent old positions from showing
                    if (truncatedPointCount < rendererPointArray.Length)
                    {
                        for (int i = truncatedPointCount; i < rendererPointArray.Length; i++)
                        {
                            rendererPointArray[i] = rendererPointArray[truncatedPointCount - 1];
                        }
                    }

                    // Follow points - pull the first points towards the line renderer origin
                    int followIterations = Mathf.Min(followPointCount, truncatedPointCount);
                    Vector3 followTarget = Vector3.zero;
                    
                    for (int i = 0; i < followIterations; i++)
                    {
                        // t rises from 0, so point 0 lands exactly on the local origin; with 4
                        // iterations, points 0 to 3 keep 0, 25, 50 and 75 percent of their offset.
                        float t = (float)i / followIterations;                    
                        rendererPointArray[i] = Vector3.Lerp(followTarget, rendererPointArray[i], t);
                    }
                    
                    // apply the array
                    lineRenderer.SetPoints(rendererPointArray, thicknessesArray);
                }
            }
            else
            {
                // Hide the line renderer mesh when stream shouldn't render
                if (lineRenderer != null && lineRenderer.gameObject != null && lineRenderer.gameObject.activeInHierarchy)
                {
                    lineRenderer.SetPositions(0);
                }
            }
        }

        private void UpdateStream(Vector3 emitterPosition, Vector3 initialVelocityVector)
        {
            float dt = Time.fixedDeltaTime;
            
            // Shift all points down by 1 index to make room for new emitter point
            for (int i = streamPositions.Length - 1; i > 0; i--)
            {
                // Walks from the end so each slot copies its predecessor before that predecessor
                // is overwritten. The last point is dropped, so a point's index equals its age in
                // physics steps.
                streamPositions[i] = streamPositions[i - 1];
                streamVelocities[i] = streamVelocities[i - 1];
            }

            // Set new emitter point at index 0
            streamPositions[0] = emitterPosition;
            streamVelocities[0] = initialVelocityVector;

            // Simulate the rest of the array (index 1 onwards)
            for (int i = 1; i < streamPositions.Length; i++)
            {
                // Explicit Euler step: gravity scaled by streamGravity plus drag against velocity,
                // applied to velocity first and then to position. For example, a speed of 10 with
                // drag 0.1 loses 1 unit per second squared.
                Vector3 force = Vector3.zero;

                // Gravity as acceleration
                force += Physics.gravity * streamGravity;

                // Linear drag
                force -= streamVelocities[i] * dragCoefficient;

                // Update velocity
                streamVelocities[i] += force * dt;

                // Update position
                streamPositions[i] += streamVelocities[i] * dt;
            }
        }

        /// <summary>
        /// Finds the stream point nearest the hit by squared distance. It returns the count of
        /// points up to and including that point, or the full length when none is close enough. If
        /// index 10 is 0.5 away with truncateAtHitDistance 1, then 0.25 &lt; 1 and 11 points are
        /// drawn.
        /// </summary>
        private int GetTruncatedPointCount(Vector3[] points, Vector3 targetHitPoint)
        {
            if (points == null || points.Length == 0)
                return 0;

            // Find closest point to hit target
            int bestIndex = 0;
            float bestDistance = float.MaxValue;
            
            for (int i = 0; i < points.Length; i++)
            {
                float d = (points[i] - targetHitPoint).sqrMagnitude;
                // Strict less-than keeps the earliest index on ties.
                if (d < bestDistance)
                {
                    bestDistance = d;
                    bestIndex = i;
                }
            }

            // If the closest found point is within truncateAtHitDistance, truncate to that index
            if (bestDistance < truncateAtHitDistance * truncateAtHitDistance)
            {
                return bestIndex + 1;
            }

            // No meaningful truncation, return all points
            return points.Length;
        }

        // ========= DECAL SPAWNING ========= //

        public void SpawnDecalAtHit(RaycastHit hit)
        {
            // isServer comes from Mirror's NetworkBehaviour, so decals are only requested where
            // this object runs as server.
            if (!isServer || !canPaintDecals)
                return;
            
            if (decalPrefab == null)
            {
                return;
            }

            // Check if hit surface is on a paintable layer
            if (hit.collider != null)
            {
                int hitLayer = hit.collider.gameObject.layer;
                // A layer mask holds one bit per layer, so layer 8 is tested against bit value
                // 256. A hit without a collider skips this check.
                if ((paintableLayers.value & (1 << hitLayer)) == 0)
                {
                    return; // Surface is not on paintable layers, skip decal spawn
                }
            }

            // Distance-based debounce to prevent spawning decals too close together
            if (Vector3.Distance(hit.point, lastDecalPosition) < minDecalDistance)
            {
                return; // Too close to last decal, skip spawning
            }

            // Calculate position with surface normal offset
            Vector3 position = hit.point + hit.normal * surfaceOffset;
            
            // Create rotation aligned to surface normal
            Vector3 forward = -hit.normal;
            // A near-vertical normal would make forward parallel to world up, which is unusable as
            // LookRotation's up hint, so world forward is used instead.
            Vector3 up = Mathf.Abs(Vector3.Dot(hit.normal, Vector3.up)) > 0.99f ? Vector3.forward : Vector3.up;
            Quaternion rotation = Quaternion.LookRotation(forward, up);
            // A random spin about the normal varies each decal's orientation on the surface.
            Quaternion spinRotation = Quaternion.AngleAxis(Random.Range(0f, 360f), hit.normal);
            rotation = spinRotation * rotation;

            // Request decal spawn using pooling system
            if (DecalManager.Instance != null)
            {
                // lastDecalPosition changes only when a request is made, so calls skipped by the
                // checks above do not move the debounce point.
                DecalManager.Instance.RequestDecal(decalPrefab, position, rotation, decalLifetime);
                
                // Update last decal position for debounce (use hit point, not offset position)
                lastDecalPosition = hit.point;
            }
        }

        private void OnDisable()
        {
            // Makes FixedUpdate return immediately while the component is disabled.
            isDestroying = true;
        }

        private void OnDestroy()
        {
            // Set guard flag FIRST to prevent processing during destruction
            isDestroying = true;
            
            // Release simulation buffers
            streamPositions = null;
            // isDestroying is set before the buffers are nulled, so FixedUpdate returns before
            // touching them.
            rendererPointArray = null;
            thicknessesArray = null;

            if (collisionPointsList != null)
            {
                collisionPointsList.Clear();
                collisionPointsList = null;
            }
            streamPositions = null;
            streamVelocities = null;
        }

        // ========= GIZMOS ========= //

        private void OnDrawGizmos()
        {
            if (!Application.isPlaying)
                return;

            // Ensure streamPositions is initialized
            if (streamPositions == null)
                return;

            if (streamPositions.Length > 1)
            {
                Gizmos.color = Color.yellow;
                // Draws the simulated world-space points, not the truncated or followed renderer
                // points.
                Vector3 prev = streamPositions[0];
                for (int i = 1; i < streamPositions.Length; i++)
                {
                    Vector3 curr = streamPositions[i];
                    Gizmos.DrawLine(prev, curr);
                    prev = curr;
                }
            }
        }
    }
}
