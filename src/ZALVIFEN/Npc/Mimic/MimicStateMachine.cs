/*
 * Runs a networked mimic NPC that sits disguised as a prop, then reveals itself, chases a target,
 * grabs a pawn, damages it while holding it, throws it away and retreats. MimicStateMachine
 * connects NpcBehaviour and prop events to targeting and state transitions, and keeps three synced
 * values (isWaiting, isEating, grabbedPawn) whose hooks switch visuals, audio and the pawn's
 * grabbed controller state on clients. Alert.Build registers the reveal-to-retreat states, each
 * made of components that enqueue or force transitions on the machine. The three Alert components
 * run their logic only when isServer is true. The grabbed pawn is shared between them: GrabState
 * sets it, EatingState reads it and ReleaseState clears it.
 */
using Mirror;
using UnityEngine;
using BAP.HFSM;
using System;

using FMODUnity;
using FMOD.Studio;

using State = ZALVIFEN.IState;

namespace ZALVIFEN.Npc.Mimic
{
    /// <summary>
    /// An order of -1 makes Unity run this component's Awake and update callbacks before those of
    /// scripts at the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-1)]
    public class MimicStateMachine : NetworkStateMachine<State>
    {
        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;
        [SerializeField] public Collider _collider;
        [SerializeField] public Transform _grabCastPoint;
        [SerializeField] Transform _grabFollowTransform;

        [SerializeField] Transform _propHolderTransform;
        [SerializeField] Transform _tentacleRootTransform;
        [SerializeField] Renderer[] _mimicRenderers;
        [SerializeField] GameObject _astralEyesRevealObj;
        
        [Header("Prop Settings")]
        [SerializeField] PhysicsPropInteractable _propInteractable;
        [SerializeField] Vector3 _tentacleLocalPosition;

        [Header("FX References")]
        [SerializeField] ParticleSystem _alertParticles;
        [SerializeField] ParticleSystem _eatingVfx;
        [SerializeField] EventReference movingSfxEvent;

        [Header("Behaviour Config")]
        [SerializeField, BoxAreaContainer] [Space(12)] Waiting.Settings _waitingSettings;
        [SerializeField, BoxAreaContainer] [Space(12)] Alert.Settings _alertSettings;
        [SerializeField, BoxAreaContainer] [Space(12)] NpcStateStunned.Settings _stunnedSettings;
        /// <summary>
        /// NonSerialized keeps this out of the inspector, so it starts false. Awake applies the
        /// waiting visuals directly and does not change this flag.
        /// </summary>
        [NonSerialized, SyncVar(hook = nameof(OnWaitingChanged))] public bool isWaiting = false;
        [NonSerialized, SyncVar(hook = nameof(OnIsEatingChanged))] public bool isEating = false;
        /// <summary>
        /// Only the server writes this field, and only through GrabbedPawn so the lock counter
        /// stays balanced.
        /// </summary>
        [SyncVar(hook = nameof(OnGrabbedPawnChanged))] Pawn grabbedPawn = null;
        /// <summary>
        /// OnAggro and OnPropInteracted set this flag. Nothing in this class clears it.
        /// </summary>
        [NonSerialized] public bool alertedTrigger = false;

        /// <summary>
        /// Clients can read the value, but the setter does nothing off the server. Each pawn's
        /// GrabbedByNpcLocks goes up once when it becomes the grabbed pawn and down once when it
        /// stops being it. For example, switching from A to B gives A -1 and B +1. Assigning the
        /// current value returns early so a pawn is never counted twice.
        /// </summary>
        public Pawn GrabbedPawn
        {
            get => grabbedPawn;
            set
            {
                if (!isServer) return;
                if (grabbedPawn == value) return;

                if (grabbedPawn != null) grabbedPawn.GrabbedByNpcLocks -= 1;
                grabbedPawn = value;
                if (grabbedPawn != null) grabbedPawn.GrabbedByNpcLocks += 1;
            }
        }

        /// <summary>
        /// Both handles start as default structs, which are not valid. The isValid checks create
        /// each loop at most once until it is released.
        /// </summary>
        EventInstance _eatingLoopEvent;
        EventInstance _movingLoopEvent;

        #region Statemachine
        /// <summary>
        /// Subscribes to NpcBehaviour events, and to the prop's grab event only when a prop is
        /// assigned, then puts the body into its disguised configuration before the first state
        /// runs.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            _npcBehaviour.OnMovingChangedAction += OnMovingChanged;
            _npcBehaviour.OnStunnedEvent += OnStunned;
            _npcBehaviour.OnAggroAction += OnAggro;
            if (_propInteractable != null) _propInteractable.OnGrabEvent += OnPropInteracted;
            _npcBehaviour.OnMovingChangedAction += OnMovingChanged;
            _npcBehaviour.OnKilledEvent += OnKilled;
            SetWaitingState(true);
        }

        /// <summary>
        /// Creates the moving loop once per client, attached to this transform, if the AudioManager
        /// service is available. OnMovingChanged starts and stops it later.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();
            if (!_movingLoopEvent.isValid() && Service.Get<AudioManager>(out AudioManager audioManager))
                _movingLoopEvent = audioManager.PlayLoopingEvent(movingSfxEvent, transform.position, 1.0f, true, transform);
        }

        /// <summary>
        /// Stops both loops immediately and releases them, so the FMOD instances do not outlive
        /// this client object.
        /// </summary>
        public override void OnStopClient()
        {
            base.OnStopClient();
            if (_eatingLoopEvent.isValid())
            {
                _eatingLoopEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                _eatingLoopEvent.release();
            }
            if (_movingLoopEvent.isValid())
            {
                _movingLoopEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                _movingLoopEvent.release();
            }
        }

        protected override State GetInitialState()
        {
            return GetState<Waiting.WaitingState>();
        }

        /// <summary>
        /// The stun state is given EnqueueTransition&lt;ChaseState&gt; as its follow-up, so a
        /// stunned mimic resumes chasing afterwards.
        /// </summary>
        protected override void OnInitializeCustomStates()
        {
            Waiting.Build(this, _waitingSettings);
            Alert.Build(this, _alertSettings);
            RegisterState(new NpcStateStunned(_npcBehaviour, _stunnedSettings, EnqueueTransition<Alert.ChaseState>));
        }

        /// <summary>
        /// Reads the pawn before clearing it, because the setter sets the field to null. On the
        /// server, clearing it drops the pawn's lock. On every peer, a pawn whose controller is
        /// still in the grabbed state is force-released, so it is not left following a destroyed
        /// transform.
        /// </summary>
        private void OnDestroy()
        {
            _npcBehaviour.OnKilledEvent -= OnKilled;
            Pawn pawn = GrabbedPawn;
            if (pawn != null)
            {
                if (isServer) GrabbedPawn = null;
                ControllerGrabbedState state = pawn.ControllerStateMachine?.GetState<ControllerGrabbedState>();
                if (state != null && pawn.ControllerStateMachine.CurrentState == state) state.ForceRelease();
            }
        }
        #endregion


        #region Callbacks
        /// <summary>
        /// Ignores a null identity. Otherwise it marks the mimic as alerted and targets the
        /// aggressor's transform. OnPropInteracted does the same for whoever grabbed the disguise
        /// prop.
        /// </summary>
        private void OnAggro(NetworkIdentity identity)
        {
            if (identity == null) return;
            alertedTrigger = true;
            _npcBehaviour.targeting.SetTarget(identity.transform);
        }

        private void OnPropInteracted(NetworkIdentity identity)
        {
            if (identity == null) return;
            alertedTrigger = true;
            _npcBehaviour.targeting.SetTarget(identity.transform);
        }

        /// <summary>
        /// Only the server changes state here.
        /// </summary>
        private void OnStunned()
        {
            if (isServer) ForceTransition<NpcStateStunned>();
        }

        /// <summary>
        /// Going through the setter drops the pawn's lock. The change then reaches clients through
        /// the synced field.
        /// </summary>
        private void OnKilled()
        {
            if (isServer && GrabbedPawn != null)
                GrabbedPawn = null;
        }

        /// <summary>
        /// LateUpdate runs after the Animator has written its pose, so this pins the tentacle root
        /// over any animated offset while the mimic is revealed.
        /// </summary>
        void LateUpdate()
        {
            if (!isWaiting) _tentacleRootTransform.localPosition = _tentacleLocalPosition;
        }

        /// <summary>
        /// The parameter hides the field of the same name, and only the parameter is used. When
        /// waiting, the animator is off, the renderers are hidden, the eye-reveal object is shown,
        /// the prop holder is snapped to the mimic's world pose, the prop can be grabbed and the
        /// collider is a trigger. Each of these is reversed when not waiting.
        /// </summary>
        private void SetWaitingState(bool isWaiting)
        {
            _npcBehaviour.Animator.enabled = !isWaiting;
            foreach (Renderer renderer in _mimicRenderers) renderer.enabled = !isWaiting;
            _astralEyesRevealObj.SetActive(isWaiting);

            if (isWaiting)
            {
                _propHolderTransform.position = transform.position;
                _propHolderTransform.rotation = transform.rotation;
            }
            else
            {
                _propHolderTransform.localPosition = Vector3.zero;
                _propHolderTransform.localRotation = Quaternion.identity;
            }

            if (_propInteractable != null) _propInteractable.enabled = isWaiting;
            _collider.isTrigger = isWaiting;
        }

        /// <summary>
        /// Subscribed in OnGrabbedPawnChanged. The setter ignores this call on clients, so a
        /// teleport frees the pawn only through the server.
        /// </summary>
        private void HandleGrabbedPawnTeleported()
        {
            GrabbedPawn = null;
        }

        /// <summary>
        /// The particles follow IsMoving. The loop is created on demand if OnStartClient could not
        /// create it. When stopped it is not released, so the same instance can be started again
        /// the next time the mimic moves.
        /// </summary>
        void OnMovingChanged()
        {
            if (_npcBehaviour.IsMoving) _alertParticles.Play();
            else _alertParticles.Stop();
            
            if (!_movingLoopEvent.isValid() && Service.Get<AudioManager>(out AudioManager audioManager))
                _movingLoopEvent = audioManager.PlayLoopingEvent(movingSfxEvent, transform.position, 1.0f, true, transform);
            // The instance is re-attached to this transform before each start, so the sound
            // follows the mimic's current position.
            if (_movingLoopEvent.isValid())
            {
                if (_npcBehaviour.IsMoving)
                {
                    RuntimeManager.AttachInstanceToGameObject(_movingLoopEvent, transform, false);
                    _movingLoopEvent.start();
                }
                else _movingLoopEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            }
        }

        private void OnWaitingChanged(bool oldValue, bool newValue)
        {
            SetWaitingState(newValue);
        }

        /// <summary>
        /// A true value starts the eating VFX and creates a loop attached to the grab follow point.
        /// A false value stops the VFX, then stops and releases the loop, so the next meal creates
        /// a fresh instance.
        /// </summary>
        private void OnIsEatingChanged(bool oldValue, bool newValue)
        {
            if (newValue)
            {
                _eatingVfx.Play(true);
                if (!_eatingLoopEvent.isValid() && Service.Get<AudioManager>(out AudioManager audioManager))
                    _eatingLoopEvent = audioManager.PlayLoopingEvent(_alertSettings._eatingSettings.loopSfxEvent, _grabFollowTransform.position, 1.0f, true, _grabFollowTransform, true);
            }
            else
            {
                _eatingVfx.Stop(true);
                if (_eatingLoopEvent.isValid())
                {
                    _eatingLoopEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                    _eatingLoopEvent.release();
                }
            }
        }

        /// <summary>
        /// Old pawn: it is unsubscribed from teleports, and its controller is force-released if it
        /// is still in the grabbed state. New pawn: it is subscribed to teleports and put in the
        /// grabbed state, following _grabFollowTransform with the player grab animation.
        /// </summary>
        private void OnGrabbedPawnChanged(Pawn oldValue, Pawn newValue)
        {
            if (oldValue != null)
            {
                oldValue.OnTeleportedEvent -= HandleGrabbedPawnTeleported;
                ControllerGrabbedState state = oldValue.ControllerStateMachine?.GetState<ControllerGrabbedState>();
                if (state != null && oldValue.ControllerStateMachine.CurrentState == state) state.ForceRelease();
            }

            if (newValue != null)
            {
                newValue.OnTeleportedEvent += HandleGrabbedPawnTeleported;
                newValue.ControllerStateMachine.GetState<ControllerGrabbedState>().OnGrabbed(_grabFollowTransform, _alertSettings._grabSettings.playerGrabAnimName);
            }
        }
        
        /// <summary>
        /// Draws the sphere that TryGrabValidPawn uses, so the grab radius can be tuned in the
        /// editor.
        /// </summary>
        void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(_grabCastPoint.position, _alertSettings._grabSettings.grabRadius);
        }
        #endregion
    }

    public static class Alert
    {
        /// <summary>
        /// The flow through the states is as follows. Reveal goes to Chase after its duration.
        /// Chase goes to Grab when the target is in range and the mimic is not shrunk, or to
        /// StopChase when the target is lost. Grab goes to Eating if a pawn is held, or back to
        /// Chase. Eating and Release lead on to Retreat. StopChase and Retreat both lead back to
        /// Waiting.FindSpotState.
        /// </summary>
        public static void Build(MimicStateMachine sm, Settings settings)
        {
            // The spotted sounds are rate-limited by their own cooldowns; the hit sound plays only
            // for the target.
            sm.RegisterState(new RevealState()
                .AddComponent(new StateSfxEventCdOnTargetOnlyComponent(sm._npcBehaviour, sm._npcBehaviour.targeting, settings._spottedSettings.spottedHitSfx, settings._spottedSettings.spottedHitSfxCd))
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour, settings._spottedSettings.animationSettings))
                .AddComponent(new StateWaitComponent(settings._spottedSettings.duration, sm.EnqueueTransition<ChaseState>))
                .AddComponent(new StateSfxEventCdComponent(sm._npcBehaviour, settings._spottedSettings.spottedSfx, settings._spottedSettings.spottedSfxCd))
            );
            
            // The last argument is a condition that must hold before Grab is enqueued, so a shrunk
            // mimic keeps chasing without grabbing.
            sm.RegisterState(new ChaseState()
                .AddComponent(new StateNpcOnTargetDistTriggerComponent(sm._npcBehaviour.targeting, settings.distanceToTargetTransitionSettings, sm.EnqueueTransition<GrabState>, () => !sm._npcBehaviour.IsShrunk))
                .AddComponent(new StateNpcSprintComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcFollowTargetComponent(sm._npcBehaviour, settings.targetFollowSettings))
                .AddComponent(new StateNpcOnTargetLostComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<StopChaseState>))
            );

            // Two components race here: a random wait ends in FindSpotState, while the random
            // trigger may send the mimic to RetreatState first.
            sm.RegisterState(new StopChaseState()
                .AddComponent(new StateWaitRangeComponent(settings.stopChaseDurationRange, sm.EnqueueTransition<Waiting.FindSpotState>))
                .AddComponent(new StateRandomTriggerComponent(settings.triggerRetreatSettings, sm.EnqueueTransition<RetreatState>))
            );
            
            // An interruption forces Chase at once, and the grab component's exit then drops any
            // pawn it grabbed.
            sm.RegisterState(new GrabState()
                .AddComponent(new StateNpcGrabComponent(sm, settings._grabSettings, sm.EnqueueTransition<EatingState>, sm.EnqueueTransition<ChaseState>))
                .AddComponent(new StateNpcOnInterruptedComponent(sm._npcBehaviour, sm.ForceTransition<ChaseState>))
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._grabSettings.grabSfxEvent))
            );

            // Four separate exits lead to ReleaseState: the pawn is lost, the mimic is
            // interrupted, the mimic is shrunk, or the duration ends.
            sm.RegisterState(new EatingState()
                .AddComponent(new StateNpcEatingComponent(sm, settings._eatingSettings, sm.ForceTransition<ReleaseState>))
                .AddComponent(new StateNpcOnInterruptedComponent(sm._npcBehaviour, sm.ForceTransition<ReleaseState>))
                .AddComponent(new StateNpcOnShrunkComponent(sm._npcBehaviour, sm.ForceTransition<ReleaseState>))
                .AddComponent(new StateWaitComponent(settings._eatingSettings.duration, sm.EnqueueTransition<ReleaseState>))
            );
            
            // ReleaseState always moves on to RetreatState after its duration, whether or not a
            // pawn was thrown.
            sm.RegisterState(new ReleaseState()
                .AddComponent(new StateNpcReleaseComponent(sm, settings._releaseSettings))
                .AddComponent(new StateWaitComponent(settings._releaseSettings.duration, sm.EnqueueTransition<RetreatState>))
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._releaseSettings.releaseSfxEvent))
            );

            // The wandering duration range serves both as a hard time limit and as the wandering
            // settings. A target found after minTimeUntilTargetFound returns the mimic to Chase.
            sm.RegisterState(new RetreatState()
                .AddComponent(new StateWaitRangeComponent(settings._retreatSettings.wanderingSettings.maxDurationRange, sm.EnqueueTransition<Waiting.FindSpotState>))
                .AddComponent(new StateNpcWanderingComponent(sm._npcBehaviour, settings._retreatSettings.wanderingSettings, sm.EnqueueTransition<Waiting.FindSpotState>))
                .AddComponent(new StateNpcTargetingOverrideComponent(sm._npcBehaviour, settings._retreatSettings._targetingOverrideSettings))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<ChaseState>, settings._retreatSettings.minTimeUntilTargetFound))
            );
        }

        /// <summary>
        /// Holds the serialized configuration for every Alert state and component, edited on the
        /// MimicStateMachine inspector.
        /// </summary>
        [Serializable]
        public class Settings
        {
            [BoxArea, Space(5)] public RevealState.Settings _spottedSettings;
            [BoxArea, Space(5)] public StateNpcFollowTargetComponent.Settings targetFollowSettings;
            [BoxArea, Space(5)] public StateRandomTriggerComponent.Settings triggerRetreatSettings;
            [BoxArea, Space(5)] public global::Utilities.RangeFloat stopChaseDurationRange;
            [BoxArea, Space(5)] public StateNpcOnTargetDistTriggerComponent.Settings distanceToTargetTransitionSettings;
            [BoxArea, Space(5)] public StateNpcGrabComponent.Settings _grabSettings;
            [BoxArea, Space(5)] public StateNpcEatingComponent.Settings _eatingSettings;
            [BoxArea, Space(5)] public StateNpcReleaseComponent.Settings _releaseSettings;
            [BoxArea, Space(5)] public RetreatState.Settings _retreatSettings;
        }
        
        /// <summary>
        /// duration sets how long the reveal lasts before the chase. Each spotted sound has its own
        /// cooldown in the matching Cd field.
        /// </summary>
        public class RevealState : NpcState
        {
            [Serializable]
            public class Settings
            {
                public float duration;
                public EventReference spottedSfx;
                public float spottedSfxCd;
                public EventReference spottedHitSfx;
                public float spottedHitSfxCd;
                public StateNpcAnimationRpcComponent.Settings animationSettings;
            }
        }
        /// <summary>
        /// These empty subclasses exist only so GetState and the transition methods can find each
        /// state by type.
        /// </summary>
        public class ChaseState : NpcState { }
        public class StopChaseState : NpcState { }
        public class GrabState : NpcState { }
        public class EatingState : NpcState { }
        public class ReleaseState : NpcState { }
        public class RetreatState : NpcState
        {
            [Serializable]
            public class Settings
            {
                public StateNpcWanderingComponent.Settings wanderingSettings;
                public StateNpcTargetingOverrideComponent.Settings _targetingOverrideSettings;
                public float minTimeUntilTargetFound = 1.0f;
            }
        }
        
        /// <summary>
        /// Runs a timed grab on the server. The grab attempt happens on the first fixed tick where
        /// the timer reaches castTime. From the first tick where it reaches duration, the outcome
        /// callback fires on every tick until the state is left. With the defaults of 0.5 and 1.0,
        /// a pawn is grabbed about halfway through, and at 1.0 the state goes to Eating if the pawn
        /// is still held.
        /// </summary>
        public class StateNpcGrabComponent : StateComponentBase
        {
            MimicStateMachine _sm;
            Action _onGrab;
            Action _onRelease;
            Settings _settings;
            float timer;
            bool grabbed;

            public StateNpcGrabComponent(MimicStateMachine sm, Settings settings, Action onGrab, Action onRelease)
            {
                _sm = sm;
                _settings = settings;
                _onGrab = onGrab;
                _onRelease = onRelease;
            }

            /// <summary>
            /// The timer and the grabbed flag are reset on every entry, so each chase can grab
            /// again.
            /// </summary>
            public override void OnEnterState(IState fromState = null)
            {
                base.OnEnterState(fromState);
                if (!_sm.isServer) return;

                timer = 0.0f;
                grabbed = false;
                _sm._npcBehaviour.RpcPlayAnimation(_settings.grabAnimName);
            }

            public override void FixedUpdateComponent()
            {
                base.FixedUpdateComponent();
                if (!_sm.isServer) return;

                timer += Time.fixedDeltaTime;

                // The grabbed flag ensures only one grab attempt per entry, even if that attempt
                // finds no pawn.
                if (timer >= _settings.castTime && !grabbed)
                {
                    grabbed = true;
                    GrabPawn();
                }
                
                if (timer >= _settings.duration)
                {
                    if (_sm.GrabbedPawn != null) _onGrab();
                    else _onRelease();
                }
            }

            /// <summary>
            /// Only a move into EatingState keeps the pawn. Any other exit, such as an interruption
            /// or stun, clears it, which drops its lock and releases its controller.
            /// </summary>
            public override void OnExitState(IState toState = null)
            {
                base.OnExitState(toState);
                if (!_sm.isServer) return;
                
                if (!(toState is EatingState)) _sm.GrabbedPawn = null;
            }

            /// <summary>
            /// Clears any previous pawn before assigning the new one. If the caught pawn is not the
            /// current target, the mimic retargets onto it.
            /// </summary>
            private void GrabPawn()
            {
                Pawn pawn = TryGrabValidPawn();
                _sm.GrabbedPawn = null;
                if (pawn == null) return;
                
                if (_sm._npcBehaviour.targeting.Target != pawn.transform) _sm._npcBehaviour.targeting.SetTarget(pawn.transform);
                _sm.GrabbedPawn = pawn;
            }

            /// <summary>
            /// Returns the first collider, in OverlapSphere's order, that has a Pawn that is not
            /// dead, not extracted and not polymorphed. It returns null if no collider qualifies.
            /// </summary>
            private Pawn TryGrabValidPawn()
            {
                Collider[] colliders = Physics.OverlapSphere(_sm._grabCastPoint.position, _settings.grabRadius, TagLayerManager.EntityMask);
                foreach (Collider collider in colliders)
                {
                    if (collider.TryGetComponent(out Pawn pawn)
                        && !pawn.IsDead && !pawn.IsExtracted && !pawn.IsPolymorphed)
                    {
                        return pawn;
                    }
                }
                return null;
            }

            [Serializable]
            public class Settings
            {
                public EventReference grabSfxEvent;
                /// <summary>
                /// If castTime exceeds duration, the decision at duration runs before any grab
                /// attempt, sees no pawn, and goes back to Chase.
                /// </summary>
                public float castTime = 0.5f;
                public float duration = 1.0f;
                public float grabRadius = 2.0f;

                [Header("FX")]
                public string grabAnimName = "Grab";
                public string playerGrabAnimName = "MimicGrabbed";
            }
        }

        /// <summary>
        /// Holds the pawn on the server and damages it at a fixed interval. Setting isEating lets
        /// clients start the eating VFX and loop through its hook.
        /// </summary>
        public class StateNpcEatingComponent : StateComponentBase
        {
            MimicStateMachine _sm;
            Action _onRelease;
            Settings _settings;
            float timer;
            float lastHitTimer;

            public StateNpcEatingComponent(MimicStateMachine sm, Settings settings, Action onRelease)
            {
                _sm = sm;
                _settings = settings;
                _onRelease = onRelease;
            }

            /// <summary>
            /// lastHitTimer starts at zero, so the first hit lands only after one full hitRate, not
            /// on entry.
            /// </summary>
            public override void OnEnterState(IState fromState = null)
            {
                base.OnEnterState(fromState);
                if (!_sm.isServer) return;

                _sm.isEating = true;
                timer = 0.0f;
                lastHitTimer = 0.0f;
                _sm._npcBehaviour.RpcPlayAnimation(_settings.eatingAnimName);
                
                if (Service.Get<AudioManager>(out AudioManager audioManager))
                    _sm._npcBehaviour.RpcPlaySfxEvent(audioManager.GetEventId(_settings.beginSfxEvent));
            }

            public override void FixedUpdateComponent()
            {
                base.FixedUpdateComponent();
                if (!_sm.isServer) return;

                // If the pawn is lost to a teleport, a kill or a destroy, the component releases
                // at once rather than waiting out the duration.
                if (_sm.GrabbedPawn == null)
                {
                    _onRelease();
                    return;
                }

                timer += Time.fixedDeltaTime;
                // With the defaults (hitRate 0.5, damage 50, duration 5), hits land at about 0.5,
                // 1.0 and so on up to 5.0 seconds, roughly ten hits for about 500 damage if the
                // meal runs its full length. Each hit resets lastHitTimer to the current timer, so
                // leftover time is not carried over.
                if (timer - lastHitTimer >= _settings.hitRate)
                {
                    lastHitTimer = timer;
                    DealDamage();
                }
            }

            /// <summary>
            /// Clearing isEating on every exit stops the eating loop and VFX on clients, whichever
            /// transition ended the meal.
            /// </summary>
            public override void OnExitState(IState toState = null)
            {
                base.OnExitState(toState);
                if (!_sm.isServer) return;

                _sm.isEating = false;
            }

            private void DealDamage()
            {
                Pawn pawn = _sm.GrabbedPawn;
                if (pawn == null) return;

                pawn.Hurtbox.OnHit(_settings.damage, 0.0f, default, null);
                
                if (Service.Get<AudioManager>(out AudioManager audioManager))
                    _sm._npcBehaviour.RpcPlaySfxEvent(audioManager.GetEventId(_settings.hitDamageEvent));
            }

            [Serializable]
            public class Settings
            {
                public EventReference beginSfxEvent;
                public EventReference loopSfxEvent;
                public EventReference hitDamageEvent;
                public float duration = 5.0f;

                [Header("FX")]
                public string eatingAnimName = "Eating";
    
                [Header("Damage")]
                public int damage = 50;
                public float hitRate = 0.5f;
            }
        }

        /// <summary>
        /// Throws the held pawn once on the server, on the first tick where the timer reaches
        /// castDuration. If the state is left earlier, OnExitState throws it instead, so no pawn
        /// stays held after ReleaseState.
        /// </summary>
        public class StateNpcReleaseComponent : StateComponentBase
        {
            MimicStateMachine _sm;
            Settings _settings;
            float timer;
            bool released;

            public StateNpcReleaseComponent(MimicStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void OnEnterState(IState fromState = null)
            {
                base.OnEnterState(fromState);
                if (!_sm.isServer) return;

                timer = 0.0f;
                released = false;
                _sm._npcBehaviour.RpcPlayAnimation(_settings.releaseAnimName);
            }

            public override void FixedUpdateComponent()
            {
                base.FixedUpdateComponent();
                if (!_sm.isServer) return;

                timer += Time.fixedDeltaTime;
                if (timer < _settings.castDuration) return;

                if (!released)
                {
                    released = true;
                    ReleasePawn();
                }
            }

            public override void OnExitState(IState toState = null)
            {
                base.OnExitState(toState);
                if (!_sm.isServer) return;
                
                if (!released) ReleasePawn();
            }

            /// <summary>
            /// Clears the grab before applying forces, so the pawn's lock is dropped before it is
            /// thrown. For an upright mimic, forward + up normalises to a unit vector 45 degrees
            /// above forward. With releaseForce 25, the impulse is that vector times 25 times
            /// Pawn.MassCorrectedForce, and the same vector is passed to the ragdoll call.
            /// </summary>
            private void ReleasePawn()
            {
                Pawn pawn = _sm.GrabbedPawn;
                if (pawn == null) return;
                _sm.GrabbedPawn = null;

                Vector3 impulse = (_sm.transform.forward + _sm.transform.up).normalized * _settings.releaseForce * Pawn.MassCorrectedForce;
                pawn.SvAddExternalImpulse(impulse);
                pawn.SvSetRagdoll(impulse);
            }

            [Serializable]
            public class Settings
            {
                public EventReference releaseSfxEvent;
                public float castDuration = 0.5f;
                public float duration = 1.0f;
                public float releaseForce = 25.0f;
                public string releaseAnimName = "Release";
            }
        }
    }
}
