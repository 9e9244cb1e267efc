/*
 * Levitation controller for a channeled spell. On the server, non-kinematic rigidbodies that enter
 * its trigger during the pickup window are recorded with their offset and rotation relative to the
 * controller. Each physics tick the server pushes them toward those offsets at a shared height,
 * which can follow the caster's voice pitch. Held identities sit in a SyncList so every peer can
 * steer particle force fields onto them; the per-object LevitationData map and grace-period
 * entries are used only on the server. The controller follows the caster with its own position and
 * yaw-only rotation, plays FMOD audio on activation RPCs, stops when nothing valid is held after
 * the pickup window, and destroys itself when a stop timer is set.
 */
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Data structure to store levitation properties for each object
    /// </summary>
    [System.Serializable]
    public class LevitationData
    {
        public NetworkIdentity networkIdentity;
        public Rigidbody rigidbody;
        /// <summary>
        /// Captured at pickup; the force code in FixedUpdate reads rb.mass live instead.
        /// </summary>
        public float objectMass;
        public Vector3 localOffset; // Position relative to levitator
        public Quaternion localRotation; // Default rotation relative to levitator
        /// <summary>
        /// One object can touch the trigger with several colliders; each is added here under a
        /// single entry instead of creating a second one.
        /// </summary>
        public HashSet<Collider> activeColliders = new HashSet<Collider>();

        public LevitationData(NetworkIdentity identity, Rigidbody rb, float mass, Vector3 offset, Quaternion rotation)
        {
            networkIdentity = identity;
            rigidbody = rb;
            objectMass = mass;
            localOffset = offset;
            localRotation = rotation;
        }
    }

    public class ChanneledLevitator : BaseChanneledController
    {
        [Header("Visual Effects")]
        [SerializeField] private ParticleSystemForceField[] forceFields;
        /// <summary>
        /// Used as a per-second Lerp factor: at 10 and 60 frames per second a field covers about a
        /// sixth of the remaining gap each frame.
        /// </summary>
        [SerializeField] private float forceFieldLerpSpeed = 10f;
        [SerializeField] private GameObject activatedVfxPrefab;
        [SerializeField] private ParticleSystem loopVfxParticles;

        [Header("Levitation Physics")]
        [SerializeField] private float horizontalForce = 100f;
        [SerializeField] private float verticalForce = 50f;
        [SerializeField] private float dampingForce = 10f;
        [SerializeField] private float baseHeight = 0.3f;
        [SerializeField] private float minHeight = 0.1f;
        [SerializeField] private float maxHeight = 1f;
        [SerializeField] private int baselineMidi = 60; // Default at baseHeight
        /// <summary>
        /// Example: MIDI 72 is one octave above a baseline of 60, giving a target of 0.3 + 0.5 =
        /// 0.8 before clamping to minHeight and maxHeight.
        /// </summary>
        [SerializeField] private float heightPerOctave = 0.5f; // Height change per octave
        [SerializeField] private float pitchHeightLerpSpeed = 2f; // Smooth height transition
        /// <summary>
        /// Seconds after StartController during which new objects can be picked up; the same span
        /// delays the automatic stop when nothing is held.
        /// </summary>
        [SerializeField] private float pickupWindow = 0.1f;
        [SerializeField] private float reentryGracePeriod = 1f;
        [SerializeField] private LayerMask wallCollisionLayers;
        /// <summary>
        /// Scales both the horizontal and vertical push when a raycast finds a wall between the
        /// object and its target point.
        /// </summary>
        [SerializeField] private float blockedForceMultiplier = 0.1f;
        [SerializeField] private float horizontalDeadzone = 0.1f; // Ignore tiny horizontal forces near center
        [SerializeField] private float maxForceDistance = 2f; // Distance at which forces reach maximum

        /// <summary>
        /// Filled only by the server and read on every peer; entry i is the object force field i
        /// tracks.
        /// </summary>
        private readonly SyncList<NetworkIdentity> syncedLevitatedObjects = new SyncList<NetworkIdentity>();
        /// <summary>
        /// Server-side lookup from identity to pickup data; FixedUpdate iterates it to apply
        /// forces.
        /// </summary>
        private Dictionary<NetworkIdentity, LevitationData> levitationDataMap = new Dictionary<NetworkIdentity, LevitationData>();
        
        // Grace period tracking
        private Dictionary<NetworkIdentity, float> recentlyExitedObjects = new Dictionary<NetworkIdentity, float>();
        /// <summary>
        /// Reused each tick to collect expired keys, since a dictionary cannot be modified while it
        /// is being enumerated.
        /// </summary>
        private readonly List<NetworkIdentity> expiredGracePeriodEntriesCache = new List<NetworkIdentity>();

        [Header("Mass Settings")]
        [SerializeField] private float maxPickupMass = 50f;

        private InputProvider casterInputProvider;
        private GameObject activatedVfxInstance;
        private EventInstance sfxEventLoopInstance;
        private Vector3 lastPosition;
        private Vector3 fieldVelocity;
        private float startTime;
        /// <summary>
        /// Once set, OnTriggerEnter ignores all further contacts.
        /// </summary>
        private bool isBeingDestroyed = false;
        /// <summary>
        /// Persists across ticks, so without voice input the last reached height is kept.
        /// </summary>
        private float targetHeight;

        public override void StartController()
        {
            base.StartController();

            // Resetting lastPosition here keeps the first fieldVelocity from measuring a jump from
            // an old position.
            lastPosition = transform.position;
            fieldVelocity = Vector3.zero;
            startTime = Time.time;
            targetHeight = baseHeight;
        }

        public override void StopController()
        {
            base.StopController();

            // Only the server clears levitation state; input unsubscription below happens on every
            // peer.
            if (isServer)
            {
                isBeingDestroyed = true;
                OnRemove();
                CleanupLevitations();
            }
            
            CleanupEventSubscriptions();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            
            if (loopVfxParticles != null)
            {
                loopVfxParticles.Play(true);
            }
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            
            if (loopVfxParticles != null)
            {
                // Unparenting first keeps the effect from being destroyed with this object's
                // hierarchy when it is handed to VfxManager.
                loopVfxParticles.transform.parent = null;
                VfxManager.Instance.DespawnVfx(loopVfxParticles.gameObject);
            }

            if (activatedVfxInstance != null)
            {
                activatedVfxInstance.transform.parent = null;
                VfxManager.Instance.DespawnVfx(activatedVfxInstance);
            }
        }
        

        private void OnDestroy()
        {
            // Repeats StopController's cleanup; both clears and the null check on the input
            // provider make a repeated call a no-op.
            CleanupEventSubscriptions();
            
            if (isServer)
            {
                isBeingDestroyed = true;
                OnRemove();
                CleanupLevitations();
            }
        }

        private void OnRemove()
        {
        }

        private void CleanupEventSubscriptions()
        {
            // Clean up input provider subscriptions
            if (casterInputProvider != null)
            {
                casterInputProvider.OnScrollE -= OnCasterScrollInput;
                casterInputProvider = null;
            }
        }

        [ServerCallback]
        private void CleanupLevitations()
        {
            // Also returns when the server is no longer running, so the SyncList is not modified
            // without an active server.
            if (!NetworkServer.active)
            {
                return;
            }
            
            levitationDataMap.Clear();
            syncedLevitatedObjects.Clear();
        }
        
        protected override void OnCasterChanged(NetworkIdentity oldCaster, NetworkIdentity newCaster)
        {
            base.OnCasterChanged(oldCaster, newCaster);
            
            // Always clear subscriptions first
            CleanupEventSubscriptions();
            
            // Set up subscriptions for new caster
            if (newCaster != null)
            {
                casterInputProvider = newCaster.GetComponent<InputProvider>();
                if (casterInputProvider != null)
                {
                    casterInputProvider.OnScrollE += OnCasterScrollInput;
                }
            }
        }

        private void OnCasterScrollInput(float scrollValue, InputProvider inputProvider)
        {
        }

        protected override void Update()
        {
            base.Update();

            UpdateForceFields();
        }

        protected override void UpdateControllerPosition()
        {
            // Safety check: if we're being destroyed, don't update
            if (!this)
            {
                return;
            }
            
            Vector3 targetPosition = Vector3.zero;
            ChanneledData.FollowLocation followLocation;
            
            if (controllerData != null)
            {
                followLocation = controllerData.followLocation;
            }
            else
            {
                return;
            }
            
            switch (followLocation)
            {
                // When the wand or head bone is missing, WandVFXTip and WandTip leave
                // targetPosition at the world origin, while HeadBone falls back to the caster's
                // position.
                case ChanneledData.FollowLocation.OnCaster:
                    targetPosition = Networkcaster.transform.position;
                    break;
                case ChanneledData.FollowLocation.WandVFXTip:
                    if (wandProp != null)
                    {
                        targetPosition = wandProp.VFXTip.position;
                    }
                    break;
                case ChanneledData.FollowLocation.WandTip:
                    if (wandProp != null)
                    {
                        targetPosition = wandProp.WandTip.position;
                    }
                    break;
                case ChanneledData.FollowLocation.HeadBone:
                    if (casterPawn != null && casterPawn.HeadBone != null)
                    {
                        // Position above the caster's head (top of head + some clearance)
                        targetPosition = casterPawn.HeadBone.position + Vector3.up * 0.2f;
                    }
                    else
                    {
                        // Fallback to casting origin
                        targetPosition = Networkcaster.transform.position;
                    }
                    break;
            }
            
            // Flattens the caster's forward to the horizontal plane so looking up or down does not
            // tilt the placement. Looking straight up leaves a near-zero vector, which Normalize
            // sets to zero, so the aim distance then adds nothing.
            Vector3 horzRotation = Networkcaster.transform.forward;
            horzRotation.y = 0;
            horzRotation.Normalize();
            
            Vector3 controllerPosition = targetPosition + horzRotation * GetAimDistance();
            Vector3 horizontalDirection = horzRotation;
            Vector3 horizontalRight = Networkcaster.transform.right;
            Vector3 verticalUp = Vector3.up;
            
            // Offsets use caster-relative axes: x along the caster's right, y along world up, z
            // along the flattened forward.
            controllerPosition +=
                horizontalRight * controllerData.posOffsetFromAim.x +
                verticalUp * controllerData.posOffsetFromAim.y +
                horizontalDirection * controllerData.posOffsetFromAim.z;
            
            controllerPosition +=
                horizontalRight * currentOffset.x +
                verticalUp * currentOffset.y +
                horizontalDirection * currentOffset.z;
            
            // Example: a maximum of 3 with the computed point 5 units from the anchor pulls it
            // back to 3 units along the same direction.
            if (Vector3.Distance(controllerPosition, targetPosition) > GetMaxDistanceFromAim())
            {
                Vector3 direction = (controllerPosition - targetPosition).normalized;
                controllerPosition = targetPosition + direction * GetMaxDistanceFromAim();
            }
            
            Vector3 targetPos;
            if (controllerData.doFollowLerp)
            {
                // Example: follow speed 8 at a 0.016 s frame moves at most 0.128 units per frame
                // toward the goal.
                targetPos = Vector3.MoveTowards(transform.position, controllerPosition, GetFollowSpeed() * Time.deltaTime);
            }
            else
            {
                targetPos = controllerPosition;
            }
            
            transform.position = targetPos;
        }

        protected override void UpdateControllerRotation()
        {
            if (Networkcaster != null)
            {
                float casterYRotation = Networkcaster.transform.eulerAngles.y;
                // Uses yaw only, so the caster's pitch and roll never tilt the controller;
                // lookOffsetFromAim is then applied in that yawed frame.
                Quaternion casterYawOnly = Quaternion.Euler(0, casterYRotation, 0);

                Quaternion targetRotation = casterYawOnly;
                if (controllerData.lookOffsetFromAim != Vector3.zero)
                {
                    targetRotation *= Quaternion.Euler(controllerData.lookOffsetFromAim);
                }

                // Slerping by deltaTime times speed each frame closes a fixed fraction of the
                // remaining angle, easing in instead of snapping.
                transform.rotation = Quaternion.Slerp(
                    transform.rotation, 
                    targetRotation, 
                    Time.deltaTime * GetAimRotationSpeed()
                );
            }
        }

        private void UpdateForceFields()
        {
            if (forceFields == null || forceFields.Length == 0)
            {
                return;
            }

            // Update force field positions to match levitated objects
            for (int i = 0; i < forceFields.Length; i++)
            {
                // Fields beyond the number of held objects, or whose entry is null, are disabled.
                bool hasLevitatedObject = i < syncedLevitatedObjects.Count && syncedLevitatedObjects[i] != null;
                forceFields[i].enabled = hasLevitatedObject;
                
                if (hasLevitatedObject)
                {
                    forceFields[i].transform.position = Vector3.Lerp(forceFields[i].transform.position, 
                        syncedLevitatedObjects[i].transform.position, Time.deltaTime * forceFieldLerpSpeed);
                }
            }
        }
        
        protected override void RpcOnControllerActivated()
        {
            PlayStartAudio();

            if (activatedVfxPrefab != null)
            {
                // Spawned as a child of the controller and stored so OnStopClient can detach and
                // despawn it.
                activatedVfxInstance = VfxManager.Instance.SpawnVfx(activatedVfxPrefab, transform.position, transform.rotation, transform);
            }
        }

        protected override void RpcOnControllerDeactivated()
        {
            if (this == null || transform == null)
            {
                return;
            }
            
            PlayStopAudio();
        }

        private void PlayStartAudio()
        {
            if (this == null || transform == null)
            {
                return;
            }
            
            if (spellData != null)
            {
                if (!spellData.startEvent.IsNull)
                {
                    RuntimeManager.PlayOneShot(spellData.startEvent, transform.position);
                }
            
                if (!spellData.loopEvent.IsNull)
                {
                    // The loop instance is kept for PlayStopAudio; its 3D position is set only
                    // here, at creation.
                    sfxEventLoopInstance = RuntimeManager.CreateInstance(spellData.loopEvent);
                    sfxEventLoopInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                    sfxEventLoopInstance.start();
                }
            }
        }

        private void PlayStopAudio()
        {
            if (this == null || transform == null)
            {
                return;
            }

            // Skips stop and release when no loop instance was ever created.
            if (sfxEventLoopInstance.isValid())
            {
                sfxEventLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                sfxEventLoopInstance.release();
            }

            if (spellData != null && !spellData.endEvent.IsNull)
            {
                RuntimeManager.PlayOneShot(spellData.endEvent, transform.position);
            }
        }

        protected override void OnStopTimerChanged(float oldTimer, float newTimer)
        {
            base.OnStopTimerChanged(oldTimer, newTimer);
            
            // A timer of zero or less schedules nothing; a positive one destroys the levitator
            // that many seconds later.
            if (newTimer > 0)
            {
                Invoke(nameof(DestroyLevitator), newTimer);
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            // Server-only logic
            if (!isServer || !isActive || isBeingDestroyed)
            {
                return;
            }
            
            // Try to get NetworkIdentity from object or its parent
            NetworkIdentity identity = other.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                identity = other.GetComponentInParent<NetworkIdentity>();
            }
            
            // Check if object is in re-entry grace period
            bool isReEntry = false;
            // A matching grace-period entry is consumed, so a single re-entry bypasses the pickup
            // window once.
            if (identity != null && recentlyExitedObjects.TryGetValue(identity, out float exitTime))
            {
                if (Time.time - exitTime <= reentryGracePeriod)
                {
                    isReEntry = true;
                    recentlyExitedObjects.Remove(identity);
                }
            }
            
            // If not re-entry, check pickup window
            if (!isReEntry && Time.time - startTime > pickupWindow)
            {
                return;
            }

            if ((controllerData.collisionLayers & (1 << other.gameObject.layer)) == 0)
            {
                return;
            }

            if (identity == null)
            {
                return;
            }
            
            // The caster can never be levitated by their own controller.
            if (identity == Networkcaster)
            {
                return;
            }

            Rigidbody rb = other.attachedRigidbody;
            if (rb == null)
            {
                return;
            }

            // Kinematic bodies ignore forces, so they are not picked up.
            if (rb.isKinematic)
            {
                return;
            }
            
            // Check if object already has levitation data
            if (levitationDataMap.TryGetValue(identity, out LevitationData existingData))
            {
                // Add this collider to the active colliders set
                existingData.activeColliders.Add(other);
                return;
            }
            
            float objectMass = rb.mass;
            
            // Check if object exceeds maximum pickup mass
            if (objectMass > maxPickupMass)
            {
                return;
            }

            // Known identities already returned at the map check above, so this also keeps the
            // SyncList and the map in step.
            if (!syncedLevitatedObjects.Contains(identity))
            {
                // Calculate local offset and rotation based on current position relative to levitator
                Vector3 localOffset = transform.InverseTransformPoint(identity.transform.position);
                Quaternion localRotation = Quaternion.Inverse(transform.rotation) * identity.transform.rotation;

                syncedLevitatedObjects.Add(identity);
                
                // Store levitation data
                LevitationData levitationData = new LevitationData(identity, rb, objectMass, localOffset, localRotation);
                levitationData.activeColliders.Add(other);
                levitationDataMap[identity] = levitationData;

                if (identity.TryGetComponent<TaggableObject>(out TaggableObject obj))
                {
                    obj.AddTag(TagReferences.MovedTag);
                }
            }
        }

        private void DestroyLevitator()
        {
            if (isServer)
            {
                NetworkServer.Destroy(gameObject);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            
            // Safety check: if we're being destroyed, don't update
            if (!this)
            {
                return;
            }
            
            // All levitation physics runs only on the server while the controller is active.
            if (!isActive || !isServer)
            {
                return;
            }
            
            // First pass: stop levitating if no valid object is held
            bool hasValidLevitation = false;
            foreach (var kvp in levitationDataMap)
            {
                // Any single entry with a live rigidbody and an active identity is enough to keep
                // the controller running.
                if (kvp.Key != null && kvp.Value != null && kvp.Value.rigidbody != null && kvp.Value.networkIdentity.isActiveAndEnabled)
                {
                    hasValidLevitation = true;
                    break;
                }
            }

            // Example: with pickupWindow 0.1 and nothing grabbed, the first tick after 0.1 s stops
            // the controller.
            if (!hasValidLevitation && Time.time - startTime > pickupWindow)
            {
                StopController();
                return;
            }
            
            // Calculate field velocity for inertia
            fieldVelocity = (transform.position - lastPosition) / Time.fixedDeltaTime;
            lastPosition = transform.position;
            
            // Remove expired grace period entries
            expiredGracePeriodEntriesCache.Clear();
            foreach (var kvp in recentlyExitedObjects)
            {
                if (Time.time - kvp.Value > reentryGracePeriod)
                {
                    expiredGracePeriodEntriesCache.Add(kvp.Key);
                }
            }
            foreach (var identity in expiredGracePeriodEntriesCache)
            {
                recentlyExitedObjects.Remove(identity);
            }

            // Calculate target height based on voice pitch (if available)
            float newTargetHeight = baseHeight;
            bool hasVoiceInput = false;
            
            if (casterPawn != null && casterPawn.VoiceDSP.IsActive && casterPawn.VoiceDSP.Midi > 0)
            {
                hasVoiceInput = true;
                // Calculate semitone difference from baseline (octave = 12 semitones)
                float semitoneDifference = casterPawn.VoiceDSP.Midi - baselineMidi;
                float heightChange = (semitoneDifference / 12f) * heightPerOctave;
                
                // Apply height change to target height
                newTargetHeight = baseHeight + heightChange;
                // Clamp target height to min/max range
                newTargetHeight = Mathf.Clamp(newTargetHeight, minHeight, maxHeight);
            }
            
            // Only smoothly transition to new target height if voice input is available
            // When there's no voice input, keep the last height
            if (hasVoiceInput)
            {
                // Example: a speed of 2 with a 0.02 s tick moves the height at most 0.04 units per
                // tick.
                targetHeight = Mathf.MoveTowards(targetHeight, newTargetHeight, pitchHeightLerpSpeed * Time.fixedDeltaTime);
            }
            
            // Second pass: do physics and cleanup of invalid objects
            foreach (var kvp in levitationDataMap)
            {
                NetworkIdentity identity = kvp.Key;
                LevitationData data = kvp.Value;
                
                if (identity == null)
                {
                    continue;
                }
                
                // Check if this object is being controlled by FishMover with the caster as driver
                // If so, skip physics application to let FishMover handle it
                if (identity.TryGetComponent<FishMover>(out FishMover fishMover))
                {
                    // Check if the FishMover's driver is the caster
                    if (Networkcaster != null && fishMover.CurrentDriverNetId == Networkcaster.netId)
                    {
                        continue; // Skip physics - FishMover is controlling this object
                    }
                }
                
                Rigidbody rb = data.rigidbody;
                
                if (rb == null || rb.isKinematic)
                {
                    continue;
                }

                // Calculate target position based on levitator position + local offset + target height
                Vector3 rotatedOffset = transform.TransformPoint(data.localOffset);
                Vector3 worldTargetPosition = new Vector3(rotatedOffset.x, transform.position.y + targetHeight, rotatedOffset.z);
                Vector3 toTarget = worldTargetPosition - rb.position;
                float distance = toTarget.magnitude;
                
                // Check for wall collision between object and target position
                bool isBlocked = false;
                
                if (distance > 0.1f)
                {
                    // Use raycast with wallLayer to check for obstacles
                    if (Physics.Raycast(rb.position, toTarget.normalized, out RaycastHit hit, distance, wallCollisionLayers, QueryTriggerInteraction.Ignore))
                    {
                        isBlocked = true;
                    }
                }
                
                // Apply forces with wall collision check
                float appliedForceMultiplier = isBlocked ? blockedForceMultiplier : 1f;
                
                // Horizontal force (XZ plane)
                Vector3 horizontalToTarget = new Vector3(toTarget.x, 0f, toTarget.z);
                float verticalToTarget = toTarget.y;
                
                // Calculate horizontal force with deadzone and distance-based falloff
                float horizontalDistance = horizontalToTarget.magnitude;
                float horizontalForceMultiplier = 0f;
                
                if (horizontalDistance > horizontalDeadzone)
                {
                    // Calculate force based on distance, capped at maxForceDistance
                    horizontalForceMultiplier = Mathf.Clamp01((horizontalDistance - horizontalDeadzone) / (maxForceDistance - horizontalDeadzone));
                }
                
                if (horizontalToTarget.magnitude > 0.01f && horizontalForceMultiplier > 0f)
                {
                    // Direction towards target with distance-based force multiplier (ignore mass for consistent acceleration)
                    Vector3 horizontalDirection = horizontalToTarget.normalized;
                    // Multiplying by mass with ForceMode.Force yields an acceleration of
                    // horizontalForce times the multipliers, the same for light and heavy objects.
                    Vector3 horizontalLevitatingForce = horizontalDirection * horizontalForce * rb.mass * appliedForceMultiplier * horizontalForceMultiplier;
                    rb.AddForce(horizontalLevitatingForce, ForceMode.Force);
                }
                
                // Vertical force (Y axis) with deadzone
                if (Mathf.Abs(verticalToTarget) > 0.01f)
                {
                    // Apply vertical force based on height difference (ignore mass for consistent acceleration)
                    float verticalDirection = Mathf.Sign(verticalToTarget);
                    // Magnitude is constant and only the sign follows the height error, so the
                    // object is pushed at a fixed verticalForce acceleration up or down while
                    // damping settles it.
                    Vector3 verticalLevitatingForce = Vector3.up * verticalDirection * verticalForce * rb.mass * appliedForceMultiplier;
                    rb.AddForce(verticalLevitatingForce, ForceMode.Force);
                }
                
                // Apply gravity compensation
                rb.AddForce(-Physics.gravity * rb.mass, ForceMode.Force);
                
                // Apply damping to reduce velocity (including field velocity inertia - ignore mass for consistent damping)
                Vector3 dampingForceVector = -(rb.linearVelocity - fieldVelocity) * dampingForce * rb.mass;
                rb.AddForce(dampingForceVector, ForceMode.Force);

                // Apply rotation towards target rotation
                Quaternion targetRotation = transform.rotation * data.localRotation;
                Quaternion rotationDifference = targetRotation * Quaternion.Inverse(rb.rotation);
                // ToAngleAxis reports 0 to 360 degrees; wrapping values over 180 to negative turns
                // the object the short way round.
                rotationDifference.ToAngleAxis(out float angle, out Vector3 axis);

                if (angle > 180f) angle -= 360f;

                if (Mathf.Abs(angle) > 0.1f && axis.magnitude > 0.1f)
                {
                    // Torque grows with the angle in radians times mass times 10, so larger
                    // misalignments turn faster.
                    Vector3 rotationForce = axis.normalized * (angle * Mathf.Deg2Rad) * rb.mass * 10f;
                    rb.AddTorque(rotationForce, ForceMode.Force);
                }

                // Removes 10 percent of the spin each tick so the rotation pull settles instead of
                // oscillating.
                rb.angularVelocity *= 0.9f;
            }
        }
    }
}
