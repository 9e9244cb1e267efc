/*
 * Places and orients a networked channeled-spell object relative to its caster, using the
 * ChanneledData asset. On the server, Initialize sets the caster and spell SyncVars and caches the
 * caster's components. On clients, the OnCasterChanged and OnSpellChanged hooks rebuild the same
 * caches when those values arrive. The position is recomputed in FixedUpdate, in LateUpdate, and
 * whenever the caster's state machine raises OnPuppetWriteIK while the controller is active.
 * StopController starts a countdown that only the server ticks in Update, sending it to clients
 * every frame, and the object destroys itself when it reaches zero.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public abstract class BaseChanneledController : NetworkBehaviour, IChanneledSpellSpawnable
    {
        [Header("Channeled Controller Data")]
        [SerializeField]
        protected ChanneledData controllerData;

        [SerializeField] 
        protected SpellData spellData;
        
        [SerializeField]
        private bool overrideFollowLocation;
        [SerializeField]
        private ChanneledData.FollowLocation followLocationOverride;
        /// <summary>
        /// A value of -1 means no countdown is running, because Update only ticks values of zero or
        /// more. A lifetimeAfterStop of 0 therefore destroys the object on the next server frame.
        /// </summary>
        protected float stopTimer = -1f;


        #region Synced Properties

        [SyncVar(hook = nameof(OnCasterChanged))]
        protected NetworkIdentity caster;

        [SyncVar(hook = nameof(OnSpellChanged))]
        protected Spell spell;

        [SyncVar(hook = nameof(OnIsActiveChanged))]
        protected bool isActive;

        public NetworkIdentity Networkcaster { get => caster; set => caster = value; }
        public Spell Networkspell { get => spell; set => spell = value; }

        #endregion

        protected NetworkPuppetWandProp wandProp;
        protected PawnBlackboard casterBlackboard;
        protected PawnViewStateMachine casterStateMachine;
        [System.NonSerialized]
        public Pawn casterPawn;
        protected Collider[] cachedCasterColliders;

        protected Vector3 currentOffset = Vector3.zero;

        /// <summary>
        /// Every per-frame update is gated on this check, because UpdateControllerPosition and
        /// UpdateControllerRotation read casterBlackboard and controllerData without checking them
        /// for null.
        /// </summary>
        protected virtual bool IsInitialized()
        {
            return caster != null && casterBlackboard != null && controllerData != null;
        }

        /// <summary>
        /// Assigning the SyncVars here on the server sends them to clients, where OnCasterChanged
        /// and OnSpellChanged fill the same cached references.
        /// </summary>
        public virtual void Initialize(NetworkIdentity caster, Spell ownerSpell)
        {
            this.caster = caster;
            this.spell = ownerSpell;
            this.casterBlackboard = caster.GetComponent<PawnBlackboard>();
            this.casterPawn = caster.GetComponent<Pawn>();
            
            if (spell != null)
            {
                wandProp = spell.GetComponent<NetworkPuppetWandProp>();
            }

            if (caster != null)
            {
                // Dropping any earlier subscription first means that repeated Initialize calls
                // leave exactly one OnCasterPuppetWrite handler registered.
                if (casterStateMachine != null)
                {
                    casterStateMachine.OnPuppetWriteIK -= OnCasterPuppetWrite;
                    casterStateMachine = null;
                }

                casterStateMachine = caster.GetComponent<PawnViewStateMachine>();
                if (casterStateMachine != null)
                {
                    casterStateMachine.OnPuppetWriteIK += OnCasterPuppetWrite;
                }

                cachedCasterColliders = caster.GetComponentsInChildren<Collider>();
            }
        }

        /// <summary>
        /// The countdown runs only on the server, and each frame the remaining time is pushed to
        /// clients. For example, with a lifetime of 0.5 and frames of 0.2 the timer goes 0.3, then
        /// 0.1, and on the third frame it computes -0.1 and destroys the object.
        /// </summary>
        protected virtual void Update()
        {
            if (isServer && stopTimer >= 0f)
            {
                float nextTimer = stopTimer - Time.deltaTime;
                
                if (nextTimer <= 0f)
                {
                    DestroySelf();
                    return;
                }

                stopTimer = nextTimer;
                RpcSetStopTimer(nextTimer);
            }
        }

        /// <summary>
        /// Both this method and LateUpdate run the update, so the object is placed in the physics
        /// step and again after animation has moved the caster. Inside FixedUpdate, Time.deltaTime
        /// is the fixed step, which sets the size of the MoveTowards step.
        /// </summary>
        public virtual void FixedUpdate()
        {
            if (IsInitialized())
            {
                UpdateControllerPosition();
                UpdateControllerRotation();
            }
        }

        
        public virtual void LateUpdate()
        {
            if (IsInitialized())
            {
                UpdateControllerPosition();
                UpdateControllerRotation();
            }
        }

        /// <summary>
        /// Unlike FixedUpdate and LateUpdate, this IK callback also requires isActive, and it only
        /// moves the object without rotating it.
        /// </summary>
        private void OnCasterPuppetWrite()
        {
            if (isActive && IsInitialized())
            {
                UpdateControllerPosition();
            }
        }

        /// <summary>
        /// The anchor point is chosen first. The aim point is then placed aimDistance along the aim
        /// direction, shifted by both offsets along the caster's axes, clamped to
        /// maxDistanceFromAim around the anchor, and optionally approached gradually. For example,
        /// with anchor (0,1,0), aim (0,0,1), aimDistance 3, posOffsetFromAim (0,0.5,0) and a max of
        /// 2, the point (0,1.5,3) is about 3.04 from the anchor and is pulled back to about
        /// (0,1.33,1.97).
        /// </summary>
        protected virtual void UpdateControllerPosition()
        {
            if (caster == null)
            {
                return;
            }

            // If a wand case is chosen but no wand prop is cached, the anchor stays at the world
            // origin.
            Vector3 followPos = Vector3.zero;

            ChanneledData.FollowLocation useLocation;
            if (overrideFollowLocation)
                useLocation = followLocationOverride;
            else
                useLocation = controllerData.followLocation;

            switch (useLocation)
            {
                case ChanneledData.FollowLocation.OnCaster:
                    followPos = caster.transform.position;
                    break;
                case ChanneledData.FollowLocation.WandVFXTip:
                    if (wandProp != null)
                    {
                        followPos = wandProp.VFXTip.position;
                    }
                    break;
                case ChanneledData.FollowLocation.WandTip:
                    if (wandProp != null)
                    {
                        followPos = wandProp.WandTip.position;
                    }
                    break;
                case ChanneledData.FollowLocation.HeadBone:
                    if (casterPawn != null && casterPawn.HeadBone != null)
                    {
                        // The anchor sits 0.2 units above the head bone, and the caster's root is
                        // used when the pawn or its bone is missing.
                        followPos = casterPawn.HeadBone.position + Vector3.up * 0.2f;
                    }
                    else
                    {
                        followPos = caster.transform.position;
                    }
                    break;
            }

            Vector3 aimDir = casterBlackboard.AimDirection;
            // A zero aim vector would collapse the aim point onto the anchor, so the caster's
            // forward is used instead.
            if (aimDir == Vector3.zero) aimDir = caster.transform.forward;

            Vector3 aimPoint = followPos + aimDir * GetAimDistance();
            Vector3 forward = caster.transform.forward;
            Vector3 right = caster.transform.right;
            Vector3 up = caster.transform.up;

            // Both offsets follow the caster's right, up and forward axes rather than the aim
            // direction. currentOffset is the scroll-driven part set by AdjustOffset.
            aimPoint += right * controllerData.posOffsetFromAim.x + up * controllerData.posOffsetFromAim.y + forward * controllerData.posOffsetFromAim.z;
            aimPoint += right * currentOffset.x + up * currentOffset.y + forward * currentOffset.z;

            if (Vector3.Distance(aimPoint, followPos) > GetMaxDistanceFromAim())
            {
                Vector3 direction = (aimPoint - followPos).normalized;
                aimPoint = followPos + direction * GetMaxDistanceFromAim();
            }

            Vector3 destinationPos;
            if (controllerData.doFollowLerp)
            {
                // Each call moves at most followSpeed times deltaTime; for example, a speed of 10
                // with a 0.02 step gives 0.2 units. Because this method can run in FixedUpdate, in
                // LateUpdate and on IK writes, several steps may happen in one frame.
                destinationPos = Vector3.MoveTowards(transform.position, aimPoint, GetFollowSpeed() * Time.deltaTime);
            }
            else
            {
                destinationPos = aimPoint;
            }
            transform.position = destinationPos;
        }

        /// <summary>
        /// The rotation turns toward the blackboard aim direction, with the look offset added in
        /// local space. Each call covers deltaTime times aimRotationSpeed of the remaining angle;
        /// for example, 0.02 times 5 gives 10%. Slerp clamps that factor to 1.
        /// </summary>
        protected virtual void UpdateControllerRotation()
        {
            Quaternion targetRotation = Quaternion.LookRotation(casterBlackboard.AimDirection);

            if (controllerData.lookOffsetFromAim != Vector3.zero)
            {
                targetRotation *= Quaternion.Euler(controllerData.lookOffsetFromAim);
            }
            
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, Time.deltaTime * GetAimRotationSpeed());
        }

        /// <summary>
        /// Scroll input only changes the depth (z), but all three axes are re-clamped to plus or
        /// minus maxOffsetDistance. For example, with sensitivity 0.5, a scroll of 1 and a max of
        /// 2, z goes from 0 to 0.5, and after four such scrolls it stays at 2.
        /// </summary>
        protected virtual void AdjustOffset(float scrollValue)
        {
            Vector3 newOffset = currentOffset;
            newOffset.z += scrollValue * GetScrollSensitivity();
            newOffset.z = Mathf.Clamp(newOffset.z, -GetMaxOffsetDistance(), GetMaxOffsetDistance());
            newOffset.y = Mathf.Clamp(newOffset.y, -GetMaxOffsetDistance(), GetMaxOffsetDistance());
            newOffset.x = Mathf.Clamp(newOffset.x, -GetMaxOffsetDistance(), GetMaxOffsetDistance());

            currentOffset = newOffset;
        }

        /// <summary>
        /// These getters exist as override points, so derived controllers can replace individual
        /// tuning values without changing the shared ChanneledData asset.
        /// </summary>
        protected virtual float GetFollowSpeed() => controllerData.followSpeed;
        protected virtual float GetAimDistance() => controllerData.aimDistance;
        protected virtual float GetMaxDistanceFromAim() => controllerData.maxDistanceFromAim;
        protected virtual float GetAimRotationSpeed() => controllerData.aimRotationSpeed;
        protected virtual float GetMaxOffsetDistance() => controllerData.maxOffsetDistance;
        protected virtual float GetScrollSensitivity() => controllerData.scrollSensitivity;
        protected virtual float GetLifetimeAfterStop() => controllerData.lifetimeAfterStop;

        /// <summary>
        /// Mirror's Server attribute makes calls from a client return without running the body.
        /// </summary>
        [Server]
        public virtual void StartController()
        {
            isActive = true;
            RpcOnControllerActivated();
        }

        [Server]
        public virtual void StopController()
        {
            isActive = false;
            
            // Setting the countdown here hands destruction over to the server-side tick in Update.
            stopTimer = GetLifetimeAfterStop();
            
            // Announce deactivation to everyone
            RpcOnControllerDeactivated();
        }

        /// <summary>
        /// Clients only store the value they receive, since Update's countdown is limited to the
        /// server.
        /// </summary>
        [ClientRpc]
        protected virtual void RpcSetStopTimer(float timer)
        {
            stopTimer = timer;
            OnStopTimerChanged(stopTimer, timer);
        }

        [ClientRpc]
        protected virtual void RpcOnControllerActivated()
        {
  
        }
        
        [ClientRpc]
        protected virtual void RpcOnControllerDeactivated()
        {
        
        }

        protected virtual void OnStopTimerChanged(float oldTimer, float newTimer)
        {
            
        }

        /// <summary>
        /// This hook runs on clients when the caster SyncVar changes. It unsubscribes from the old
        /// caster's state machine and re-caches everything that Initialize caches on the server.
        /// </summary>
        protected virtual void OnCasterChanged(NetworkIdentity oldCaster, NetworkIdentity newCaster)
        {
            if (casterStateMachine != null)
            {
                casterStateMachine.OnPuppetWriteIK -= OnCasterPuppetWrite;
                casterStateMachine = null;
            }
            
            if (newCaster != null)
            {
                casterStateMachine = newCaster.GetComponent<PawnViewStateMachine>();
                if (casterStateMachine != null)
                {
                    casterStateMachine.OnPuppetWriteIK += OnCasterPuppetWrite;
                }

                cachedCasterColliders = newCaster.GetComponentsInChildren<Collider>();
                casterBlackboard = newCaster.GetComponent<PawnBlackboard>();
                casterPawn = newCaster.GetComponent<Pawn>();
            }
        }

        /// <summary>
        /// When the new spell is null, wandProp keeps its previous value.
        /// </summary>
        protected virtual void OnSpellChanged(Spell oldSpell, Spell newSpell)
        {
            if (newSpell != null)
            {
                wandProp = newSpell.GetComponent<NetworkPuppetWandProp>();
            }
        }
        
        protected virtual void OnIsActiveChanged(bool oldValue, bool newValue)
        {

        }
        
        /// <summary>
        /// The IK handler is removed before destruction, so the caster's state machine no longer
        /// holds a reference to this destroyed object.
        /// </summary>
        [Server]
        private void DestroySelf()
        {
            if (casterStateMachine != null)
            {
                casterStateMachine.OnPuppetWriteIK -= OnCasterPuppetWrite;
            }
            
            NetworkServer.Destroy(gameObject);
        }
    }
}
