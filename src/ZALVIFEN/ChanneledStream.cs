using System;
using System.Collections.Generic;
using FMODUnity;
using FMOD.Studio;
using FMOD;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// A beam spell. The server casts along the stream's spine points, applies effects, and syncs
    /// splash and emitting state. Clients rebuild VFX and sound from the SyncVar hooks and RPCs.
    /// </summary>
    public class ChanneledStream : BaseChanneledController
    {
        [Header("Settings")]
        [SyncVar] public Quaternion localRotationOffset = Quaternion.identity;
        public Quaternion NetworklocalRotationOffset { get => localRotationOffset; set => localRotationOffset = value; }

        [Header("References")]
        [SerializeField] protected ChanneledStreamView streamVFX;
        [SerializeField] private GameplayTag spellTag;

        [Header("Collision Settings")]
        [SerializeField, Min(0f)] protected float sphereRadiusMultiplier = 1f;
        [SerializeField, Min(0f)] protected float applyForce = 1f;
        [SerializeField] protected float pawnForceMultiplier = 0.1f; // Use a custom multiplier for pawns since they are cleaner to move.
        [SerializeField] protected float pawnVoiceForceMultiplier = 100f;
        [SerializeField] protected float forceVoiceMultiplier = 5f;
        /// <summary>
        /// voiceScale is min(volume, sensitivity) / sensitivity, which runs from 0 to 1. A volume
        /// of 0.2 gives 0.5, and the 0.01 minimum keeps the divisor non-zero.
        /// </summary>
        [SerializeField, Min(0.01f)] protected float voiceSensitivity = 0.4f;

        [SyncVar(hook = nameof(OnIsEmittingChanged))] protected bool isEmitting = false;
        [SyncVar(hook = nameof(OnIsSplashingChanged))] protected bool isSplashing = false;
        [SyncVar(hook = nameof(OnDefaceTargetChanged))] protected DefaceStreamTarget defaceTarget;
        [SyncVar(hook = nameof(OnSplashPositionChanged))] protected Vector3 splashPosition;
        [SyncVar(hook = nameof(OnSplashNormalChanged))] protected Vector3 splashNormal;

        /// <summary>
        /// A value of -1 means no fade is running. From 0 upward it counts seconds since
        /// deactivation.
        /// </summary>
        private float velocityFadeTimer = -1f;
        private float initialVelocity = 15f; // Default to 15 to reset it.
        /// <summary>
        /// Shared scratch hit, overwritten by each cast in ProcessStreamCollision.
        /// </summary>
        private RaycastHit hit;

        [Header("Sfx")]
        [SerializeField] private EventReference targetFillLoopSfx;

        protected EventInstance sfxEventLoopInstance;
        protected EventInstance sfxEventStartInstance;
        protected EventInstance sfxEventImpactLoopInstance;
        protected EventInstance sfxEventTargetFillLoopInstance;
        protected PARAMETER_ID fillParameterId;
        protected PARAMETER_ID strParameterId;
        protected PARAMETER_ID strStartParameterId;

        [SerializeField] private string fillParameterName = "Fill";
        [SerializeField] private string strParameterName = "piss str";
        [SerializeField] private bool playEndEvent = true;

        public bool IsEmitting => isEmitting;
        public bool IsSplashing => isSplashing;

        /// <summary>
        /// Parameter IDs are looked up once so the per-frame updates can set them by ID. If an
        /// event description is invalid, its ID keeps its default.
        /// </summary>
        private void Awake()
        {
            if (!targetFillLoopSfx.IsNull)
            {
                EventDescription targetFillEventDescription = RuntimeManager.GetEventDescription(targetFillLoopSfx);
                if (targetFillEventDescription.isValid())
                {
                    targetFillEventDescription.getParameterDescriptionByName(fillParameterName, out PARAMETER_DESCRIPTION parameterDescription);
                    fillParameterId = parameterDescription.id;
                }
            }

            if (spellData != null && !spellData.loopEvent.IsNull)
            {
                EventDescription loopEventDescription = RuntimeManager.GetEventDescription(spellData.loopEvent);
                if (loopEventDescription.isValid())
                {
                    loopEventDescription.getParameterDescriptionByName(strParameterName, out PARAMETER_DESCRIPTION parameterDescription);
                    strParameterId = parameterDescription.id;
                }
            }

            if (spellData != null && !spellData.startEvent.IsNull)
            {
                EventDescription startEventDescription = RuntimeManager.GetEventDescription(spellData.startEvent);
                if (startEventDescription.isValid())
                {
                    startEventDescription.getParameterDescriptionByName(strParameterName, out PARAMETER_DESCRIPTION parameterDescription);
                    strStartParameterId = parameterDescription.id;
                }
            }
        }

        /// <summary>
        /// Loops are stopped immediately and released so none keep playing after the object is
        /// gone.
        /// </summary>
        private void OnDestroy()
        {
            // Clean up splash state on server
            if (isServer && isSplashing)
            {
                isSplashing = false;
            }

            if (sfxEventLoopInstance.isValid())
            {
                sfxEventLoopInstance.stop(STOP_MODE.IMMEDIATE);
                sfxEventLoopInstance.release();
            }

            if (sfxEventTargetFillLoopInstance.isValid())
            {
                sfxEventTargetFillLoopInstance.stop(STOP_MODE.IMMEDIATE);
                sfxEventTargetFillLoopInstance.release();
            }

            if (sfxEventImpactLoopInstance.isValid())
            {
                sfxEventImpactLoopInstance.stop(STOP_MODE.IMMEDIATE);
                sfxEventImpactLoopInstance.release();
            }
        }

        private void OnDisable()
        {
            // Clean up splash state when disabled
            if (isServer && isSplashing)
            {
                isSplashing = false;
            }
        }

        protected override void Update()
        {
            base.Update();

            // Clean up splash state on server when not emitting
            if (isServer && !isEmitting && isSplashing)
            {
                isSplashing = false;
            }

            if (isSplashing && defaceTarget != null && defaceTarget.IsFillable && sfxEventTargetFillLoopInstance.isValid())
            {
                sfxEventTargetFillLoopInstance.setParameterByID(fillParameterId, defaceTarget.FillProgress);
            }

            if (velocityFadeTimer >= 0f)
            {
                velocityFadeTimer += Time.deltaTime;
                // For example, halfway through a lifetime of 2 s, a start velocity of 15 gives
                // 7.5. A lifetime of 0 gives infinite progress, which ends the fade on the first
                // frame.
                float fadeProgress = velocityFadeTimer / GetLifetimeAfterStop();
                if (fadeProgress >= 1f)
                {
                    velocityFadeTimer = -1f;
                    streamVFX.SetProjectionVelocity(0f);
                }
                else
                {
                    // Interpolate from initial velocity to 0
                    float newVelocity = Mathf.Lerp(initialVelocity, 0f, fadeProgress);
                    streamVFX.SetProjectionVelocity(newVelocity);
                }
            }

            var voiceScale = 0f;
            if (casterPawn != null)
            {
                voiceScale = Mathf.Min(casterPawn.VoiceDSP.Volume, voiceSensitivity) / voiceSensitivity;
            }

            if (sfxEventStartInstance.isValid())
            {
                sfxEventStartInstance.setParameterByID(strStartParameterId, voiceScale);
            }

            if (sfxEventLoopInstance.isValid())
            {
                sfxEventLoopInstance.setParameterByID(strParameterId, voiceScale);
            }
        }

        protected override void UpdateControllerRotation()
        {
            // AimDirection sets the facing, and localRotationOffset and lookOffsetFromAim are
            // applied after it in that order.
            var targetRotation = Quaternion.LookRotation(casterBlackboard.AimDirection) * localRotationOffset;
            if (controllerData.lookOffsetFromAim != Vector3.zero)
            {
                targetRotation *= Quaternion.Euler(controllerData.lookOffsetFromAim);
            }
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, Time.deltaTime * GetAimRotationSpeed());
        }

        /// <summary>
        /// Server performs physical raycasts and shape casts to detect collisions along the stream length.
        /// This uses a SphereCast to account for the stream's visual cylinder radius.
        /// </summary>
        public virtual void ProcessStreamCollision(List<Vector3> spinePoints)
        {
            if (!isEmitting)
            {
                // Clean up splash state if we're no longer emitting
                if (isServer && isSplashing)
                {
                    isSplashing = false;
                    streamVFX.ClearHitPoint();
                }
                return;
            }

            // Cast from caster pawn's look origin for accurate aiming matching the camera direction
            // Fall back to controller position if caster is not a Pawn (e.g., Puppet)
            Vector3 rayOrigin = transform.position;
            if (casterPawn != null)
            {
                rayOrigin = casterPawn.LookOrigin;
            }

            // Calculate the sphere cast radius from the stream's collision segment length.
            float sphereRadius = streamVFX.StreamCollisionSegmentLength * sphereRadiusMultiplier;

            // Use Physics.OverlapSphere first to immediately detect targets already inside the sphere.
            Collider[] overlapColliders = Physics.OverlapSphere(rayOrigin, sphereRadius, controllerData.collisionLayers, QueryTriggerInteraction.Collide);
            foreach (var overlapCollider in overlapColliders)
            {
                // For overlap detection, create a hit that represents the contact point
                hit = default;
                hit.point = rayOrigin; // Use ray origin as fallback hit point
                // With hit.point set to rayOrigin this difference is zero, so the normal comes
                // from the fallback below.
                hit.normal = (rayOrigin - hit.point).normalized;
                if (hit.normal.sqrMagnitude < 0.001f)
                {
                    hit.normal = -transform.forward; // Fallback normal
                }
                Vector3 overlapApproachDirection = transform.forward;

                if (OnStreamHit(overlapCollider, hit, overlapApproachDirection))
                {
                    return;
                }
            }

            // Use SphereCast instead of Raycast to account for the stream's cylinder radius.
            // First check from ray origin (muzzle/throat) to first spine point
            if (spinePoints.Count > 0)
            {
                Vector3 firstSegment = spinePoints[0] - rayOrigin;
                float firstDistance = firstSegment.magnitude;
                // A first spine point on the origin returns here, before the segment loop and
                // before splash state is cleared.
                if (firstDistance < 0.001f)
                    return;

                if (Physics.SphereCast(rayOrigin, sphereRadius, firstSegment.normalized, out hit, firstDistance, controllerData.collisionLayers, QueryTriggerInteraction.Collide))
                {
                    // Early hit detection - return immediately on first successful hit
                    if (OnStreamHit(hit.collider, hit, firstSegment))
                    {
                        return; // Successfully hit valid target, stop checking further
                    }
                    // If we hit something invalid (self-collision), continue checking but this hit is ignored
                }
            }

            // With fewer than two spine points this loop doesn't run.
            for (int i = 0; i < spinePoints.Count - 1; i++)
            {
                Vector3 origin = spinePoints[i];
                Vector3 end = spinePoints[i + 1];
                Vector3 segment = end - origin;
                float distance = segment.magnitude;

                if (distance < 0.001f)
                    continue;

                // SphereCast from current spine point to next spine point.
                if (Physics.SphereCast(origin, sphereRadius, segment.normalized, out hit, distance, controllerData.collisionLayers, QueryTriggerInteraction.Collide))
                {
                    // Early hit detection - return immediately on first successful hit
                    if (OnStreamHit(hit.collider, hit, segment))
                    {
                        return; // Successfully hit valid target, stop checking further segments
                    }
                    // If we hit something invalid (self-collision), continue checking but this hit is ignored
                }
            }

            // No valid hit found - clean up splash state on server
            if (isServer && isSplashing)
            {
                isSplashing = false;
                streamVFX.ClearHitPoint();
            }
        }

        /// <summary>
        /// Validates if a collider represents a valid hit target, excluding self-hits and carryable spell objects.
        /// </summary>
        /// <param name="hitCollider">The collider to validate</param>
        /// <returns>True if this is a valid hit target that should trigger early return, false if it should be ignored</returns>
        protected virtual bool ValidHitTarget(Collider hitCollider)
        {
            // Self-hit detection - exclude our own colliders from triggering hits
            if (cachedCasterColliders != null)
            {
                foreach (var collider in cachedCasterColliders)
                {
                    if (hitCollider == collider)
                        return false;
                }
            }

            // Exclude carryable spell objects (spells that are objects instead of beams) from triggering hits
            if (Networkspell != null && hitCollider.transform.IsChildOf(Networkspell.transform))
            {
                return false;
            }

            // Only allow trigger collisions if the collider has an IStreamInteractable component.
            // This prevents the stream from deactivating when hitting Trigger colliders that don't interact with the stream.
            if (hitCollider.isTrigger && !hitCollider.TryGetComponent<IStreamInteractable<NetworkIdentity>>(out _))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only for a valid target, which stops further casting. Splash sync, decals,
        /// tags and interactables run on the server only. A plain rigidbody is pushed on every peer
        /// that runs this, while pawns and NPCs are pushed only on the server.
        /// </summary>
        protected virtual bool OnStreamHit(Collider hitCollider, RaycastHit hit, Vector3 hitDirection)
        {
            if (!ValidHitTarget(hitCollider))
                return false;

            var rootTransform = hitCollider.transform.root;

            // Roots like "DungeonManager" are not the parent of the collider, they are just a container for the world.
            // This is a bit of a hack to make it so we just interact with the actual hit object.
            if (rootTransform == DungeonManager.Instance.transform)
            {
                rootTransform = hitCollider.transform;
            }

            if (isServer)
            {
                // Synchronize splash state to clients
                splashPosition = hit.point;
                splashNormal = hit.normal;

                if (!isSplashing)
                {
                    isSplashing = true;
                }

                streamVFX.SetHitPoint(splashPosition, splashNormal);
                streamVFX.SpawnDecalAtHit(hit);

                // Hooks for server-owned, authoritative game state (e.g. tagging, items)
                if (rootTransform.TryGetComponent(out ValuableObject valuable))
                {
                    valuable.SetRecentInteractor(Networkcaster.netId);
                }

                // Process all server side stream interactions
                ServerProcessStreamInteractables(rootTransform, hitCollider, hit);

                // Process valid collisions for taggable objects
                if (rootTransform.TryGetComponent(out TaggableObject taggableObject))
                {
                    ApplyTagsToTarget(taggableObject);
                }

                // Extinguish torches unless they are held by the spell's caster.
                if (rootTransform.TryGetComponent(out NetworkPuppetTorchProp puppetTorch))
                {
                    // True unless the torch is currently held by this spell's caster.
                    bool isState = puppetTorch.CurrentState.InteractorIdentity != Networkcaster || puppetTorch.CurrentState.state != PropState.BeingHeld;
                    if (isState)
                        puppetTorch.ExtinguishTorch();
                }
            }

            // Push the hit object, scaled by the caster's voice volume.
            if (applyForce > 0f)
            {
                float voiceScale = casterPawn != null ? Mathf.Min(casterPawn.VoiceDSP.Volume, voiceSensitivity) / voiceSensitivity : 0f;
                // For example, applyForce 1, multiplier 5 and voiceScale 0.5 give a force of 3.5.
                float finalForce = applyForce + (forceVoiceMultiplier * voiceScale);

                var attachedRigidbody = hitCollider.attachedRigidbody;
                if (attachedRigidbody != null && !attachedRigidbody.isKinematic)
                {
                    if (rootTransform.TryGetComponent(out Pawn pawn) && pawn.netIdentity != Networkcaster)
                    {
                        // Only process pawn impulse on server for security and authority
                        if (isServer)
                        {
                            // Apply impulse to pawns instead of forces.
                            float pawnForce = applyForce + (pawnVoiceForceMultiplier * voiceScale);
                            pawn.SvAddExternalImpulse(hitDirection.normalized * pawnForce * pawnForceMultiplier);
                        }
                    }
                    else if (rootTransform.TryGetComponent(out NpcBehaviour npcBehaviour))
                    {
                        // Only process NPC force application on server for security and authority
                        if (isServer)
                        {
                            var forceVector = hitDirection.normalized * finalForce;
                            if (rootTransform.TryGetComponent(out Rigidbody rb))
                            {
                                // Clamp force for NPCs to prevent excessive pushback.
                                float maxForce = rb.mass * 2f;
                                forceVector = Vector3.ClampMagnitude(forceVector, maxForce);
                            }
                            npcBehaviour.AddForce(forceVector);
                        }
                    }
                    else
                    {
                        attachedRigidbody.AddForce(hitDirection.normalized * finalForce);
                    }
                }
            }

            // Successfully hit a valid, non-self target - return true to indicate early return should occur
            return true;
        }

        /// <summary>
        /// Hits every enabled stream interactable under the root. A deface target reacts only when
        /// its own collider was hit. The last incomplete deface target found becomes the synced
        /// defaceTarget, and it becomes null when none is incomplete.
        /// </summary>
        [Server]
        protected virtual void ServerProcessStreamInteractables(Transform rootTransform, Collider hitCollider, RaycastHit hit)
        {
            if (!NetworkServer.active)
            {
                UnityEngine.Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.ChanneledStream::ServerProcessStreamInteractables(UnityEngine.Transform,UnityEngine.Collider,UnityEngine.RaycastHit)' called when server was not active");
                return;
            }

            DefaceStreamTarget incompleteDefaceTarget = null;

            foreach (var streamInteractable in rootTransform.GetComponentsInChildren<IStreamInteractable<NetworkIdentity>>())
            {
                // We don't want to process disabled interactions.
                if (!streamInteractable.Enabled)
                    continue;

                if (streamInteractable is DefaceStreamTarget defaceTarget)
                {
                    // If the selected collider isn't the defacable, don't kick off the stream collision interaction.
                    if (defaceTarget.IsTargetCollider(hitCollider))
                    {
                        streamInteractable.OnStreamHit(Networkcaster, hit, streamVFX);
                        // If the defacing is not yet completed, we want to keep track of it so we can update the fill progress on clients.
                        if (!defaceTarget.IsDefaceComplete)
                            incompleteDefaceTarget = defaceTarget;
                    }
                }
                else
                {
                    streamInteractable.OnStreamHit(Networkcaster, hit, streamVFX);
                }
            }

            // Assigning only on change avoids marking the SyncVar dirty every frame.
            if (defaceTarget != incompleteDefaceTarget)
                defaceTarget = incompleteDefaceTarget;
        }

        protected virtual void ApplyTagsToTarget(TaggableObject taggableObject)
        {
            taggableObject.AddTag(TagReferences.DefacedTag);
            taggableObject.RemoveTag(TagReferences.BurningTag);

            if (spellTag != null)
                taggableObject.AddTag(spellTag);
        }

        protected override void RpcOnControllerActivated()
        {
            // Update server-side sync var
            if (isServer)
            {
                // Set on the server so late joiners receive the emitting state through the
                // SyncVar.
                isEmitting = true;
            }

            streamVFX.SetEmitting(true);

            if (!Service.Get(out AudioManager audioManager))
                return;

            if (spellData != null)
            {
                sfxEventStartInstance = audioManager.PlayEvent(spellData.startEvent, transform.position, 1f, true, transform);
                // The validity check stops a client that runs both this RPC and the isEmitting
                // hook from starting a second loop.
                if (!sfxEventLoopInstance.isValid())
                    sfxEventLoopInstance = audioManager.PlayLoopingEvent(spellData.loopEvent, transform.position, 1f, true, transform);
            }
        }

        protected override void RpcOnControllerDeactivated()
        {
            if (this == null || transform == null)
                return;

            // Server: Clean up splash state immediately when host releases spell
            if (isServer)
            {
                isEmitting = false;
                isSplashing = false;
            }

            streamVFX.SetEmitting(false);
            // Starts the fade in Update from the velocity the VFX had at release.
            velocityFadeTimer = 0f;
            initialVelocity = streamVFX.GetProjectionVelocity(); // Store the current velocity before reset

            if (!Service.Get(out AudioManager audioManager) || spellData == null)
                return;

            if (playEndEvent)
                audioManager.PlayEvent(spellData.endEvent, transform.position, 1f, true, transform);
            if (sfxEventLoopInstance.isValid())
            {
                sfxEventLoopInstance.stop(STOP_MODE.IMMEDIATE);
                sfxEventLoopInstance.release();
            }
        }

        protected override void OnStopTimerChanged(float oldTimer, float newTimer)
        {
            base.OnStopTimerChanged(oldTimer, newTimer);

            if (newTimer >= 0f) // Controller is in stop state
            {
                // VFX dissipates at 80% of lifetime on clients
                float vfxFadeThreshold = GetLifetimeAfterStop() * 0.8f;
                if (!isServer && newTimer >= vfxFadeThreshold)
                {
                    streamVFX.SetEmitting(false);
                    streamVFX.SetSplashing(false, Vector3.zero, Vector3.zero);
                }
            }
        }

        /// <summary>
        /// Initial remote calls is on server only so this function won't be called, but if there are late joiners or if clients slam call
        /// Purely for clients in combination with the rpc.
        /// </summary>
        protected virtual void OnIsEmittingChanged(bool oldState, bool newState)
        {
            isEmitting = newState;
            streamVFX.SetEmitting(newState);

            if (!Service.Get(out AudioManager audioManager))
                return;

            if (spellData != null)
            {
                if (newState == true)
                {
                    sfxEventStartInstance = audioManager.PlayEvent(spellData.startEvent, transform.position, 1f, true, transform);

                    if (!sfxEventLoopInstance.isValid())
                        sfxEventLoopInstance = audioManager.PlayLoopingEvent(spellData.loopEvent, transform.position, 1f, true, transform);
                }
                else
                {
                    if (playEndEvent)
                        audioManager.PlayEvent(spellData.endEvent, transform.position, 1f, true, transform);
                    if (sfxEventLoopInstance.isValid())
                    {
                        sfxEventLoopInstance.stop(STOP_MODE.IMMEDIATE);
                        sfxEventLoopInstance.release();
                    }
                }
            }
        }


        /// <summary>
        /// Initial remote calls is on server only so this function won't be called, but if there are late joiners or if clients slam call
        /// Purely for clients in combination with the rpc.
        /// </summary>
        protected virtual void OnIsSplashingChanged(bool oldState, bool newState)
        {
            isSplashing = newState;
            streamVFX.SetSplashing(newState, splashPosition, splashNormal);

            // Update hit point on clients
            if (newState)
            {
                streamVFX.SetHitPoint(splashPosition, splashNormal);
            }
            else
            {
                streamVFX.ClearHitPoint();
            }

            if (newState)
            {
                // Ensure the impact sound is playing while splashing
                if (!sfxEventImpactLoopInstance.isValid() && spellData != null)
                {
                    if (Service.Get(out AudioManager audioManager))
                    {
                        sfxEventImpactLoopInstance = audioManager.PlayLoopingEvent(spellData.impactEvent, splashPosition, 1f, true, null);
                    }
                }

                // Called with the current target so the fill loop starts if the target was synced
                // before splashing began.
                OnDefaceTargetChanged(defaceTarget, defaceTarget);
            }
            else
            {
                // Stop the impact sound when leaving splash state
                if (sfxEventImpactLoopInstance.isValid())
                {
                    sfxEventImpactLoopInstance.stop(STOP_MODE.IMMEDIATE);
                    sfxEventImpactLoopInstance.release();
                }

                if (sfxEventTargetFillLoopInstance.isValid())
                {
                    sfxEventTargetFillLoopInstance.stop(STOP_MODE.IMMEDIATE);
                    sfxEventTargetFillLoopInstance.release();
                }
            }
        }

        /// <summary>
        /// Reads the current field rather than the hook arguments. A fill loop starts only for a
        /// fillable target with no loop already playing.
        /// </summary>
        protected virtual void OnDefaceTargetChanged(DefaceStreamTarget oldValue, DefaceStreamTarget newValue)
        {
            if (defaceTarget != null && defaceTarget.IsFillable && !sfxEventTargetFillLoopInstance.isValid())
            {
                if (Service.Get(out AudioManager audioManager))
                    sfxEventTargetFillLoopInstance = audioManager.PlayLoopingEvent(targetFillLoopSfx, splashPosition, 1f, true, null);
            }
            else if (sfxEventTargetFillLoopInstance.isValid())
            {
                sfxEventTargetFillLoopInstance.stop(STOP_MODE.IMMEDIATE);
                sfxEventTargetFillLoopInstance.release();
            }
        }

        private void OnSplashPositionChanged(Vector3 oldValue, Vector3 newValue)
        {
            // Update VFX splash position on all clients when SyncVar changes
            streamVFX.UpdateSplashPosition(newValue);

            // Update sound position
            if (sfxEventImpactLoopInstance.isValid())
                sfxEventImpactLoopInstance.set3DAttributes(newValue.To3DAttributes());

            // The fill loop follows the splash point as well as the impact loop.
            if (sfxEventTargetFillLoopInstance.isValid())
                sfxEventTargetFillLoopInstance.set3DAttributes(newValue.To3DAttributes());
        }

        private void OnSplashNormalChanged(Vector3 oldValue, Vector3 newValue)
        {
            // Update VFX splash normal on all clients when SyncVar changes
            streamVFX.UpdateSplashNormal(newValue);
        }
    }
}
