/*
 * Runs a networked eye NPC as a state machine. Server-side states write synced flags (isWaiting,
 * isWatching, isAlerted, targetedPawn), and the SyncVar hooks then switch rendering, collision,
 * iris material, animation, looping sound and charge-up effects. Attack.Build chains three states
 * (spotted, charging, attack) through wait components, and falls back to Watching.LostTargetState
 * or Visibility.DisappearState when the target is interrupted, shrunk or lost. Alert level changes
 * from GameManager rescale the speed of the inactive wait component. That component must be
 * assigned before any alert level change arrives, because it is dereferenced without a check.
 */
using System;
using Mirror;
using UnityEngine;
using Utilities;
using ZALVIFEN.Npc.Eye;

// ReSharper disable InconsistentNaming

namespace ZALVIFEN.Npc.Eye
{
    public class EyeStateMachine : NetworkStateMachine<IState>
    {
        [Header("Config")] [SerializeField] public float worldHeight;

        /// <summary>
        /// When true, Awake records the spawn position, and the editor gizmo draws the player
        /// detect range around the eye.
        /// </summary>
        [OverrideInstanceField]
        [SerializeField]
        public bool boundToStartingPosition;

        /// <summary>
        /// Radius of the red wire sphere drawn by OnDrawGizmosSelected; defaults to 10.
        /// </summary>
        [OverrideInstanceField] [SerializeField] public float boundStartPosPlayerDetectRange = 10f;

        [Header("References")] [SerializeField]
        public NpcBehaviour _npcBehaviour;

        [SerializeField] private Collider _collider;

        [SerializeField] private GameObject _rootRenderer;

        [SerializeField] private Transform _eyeFiringPoint;

        [SerializeField] private Renderer _irisRenderer;

        [SerializeField] private Renderer[] _appearRenderers;

        [SerializeField] private FmodEventFader _watchingSfxLoopEvent;

        [Header("Behaviour Config")]
        [SerializeField]
        [BoxAreaContainer("")]
        [Space(12f)]
        private Visibility.Settings _visibilitySettings;

        [SerializeField]
        [BoxAreaContainer("")]
        [Space(12f)]
        private Watching.Settings _watchingSettings;

        [SerializeField]
        [BoxAreaContainer("")]
        [Space(12f)]
        private Attack.Settings _attackSettings;

        [Header("FX")] [SerializeField] private int _irisMaterialIndex;
        [SerializeField] private Material _irisMaterial;
        [SerializeField] private Material _irisAlertedMaterial;
        [SerializeField] private GameObject _appearVfxPrefab;
        [SerializeField] private ParticleSystem _preAppearVfxParticles;

        [SerializeField] private float _appearRendererDuration = 1f;
        [SerializeField] private float _disappearRendererDuration = 1f;

        /// <summary>
        /// Indexed by the mapped current alert level in OnAlertLevelChanged, so it must hold at
        /// least one entry.
        /// </summary>
        [Header("Alert Level Config")]
        [SerializeField, OverrideInstanceField]
        [Tooltip(
            "Per level additive multiplier for the inactive wait duration, remapped to game max level length")]
        private float[] inactiveWaitDurationAlertLevelMult;

        /// <summary>
        /// Kept out of Unity serialization so that only Mirror drives the value; each of these four
        /// synced fields has a hook that updates client-side presentation.
        /// </summary>
        [NonSerialized]
        [SyncVar(hook = nameof(OnIsWaitingChanged))]
        public bool isWaiting;
        public bool NetworkisWaiting { get => isWaiting; set => isWaiting = value; }

        [NonSerialized]
        [SyncVar(hook = nameof(OnWatchingChanged))]
        public bool isWatching;
        public bool NetworkisWatching { get => isWatching; set => isWatching = value; }

        [NonSerialized]
        [SyncVar(hook = nameof(OnAlertedChanged))]
        public bool isAlerted;
        public bool NetworkisAlerted { get => isAlerted; set => isAlerted = value; }

        [NonSerialized]
        [SyncVar(hook = nameof(OnTargetedPawnChanged))]
        public Pawn targetedPawn;
        public Pawn NetworktargetedPawn { get => targetedPawn; set => targetedPawn = value; }

        /// <summary>
        /// _animateAppear gates the per-frame fade, _isAppearing picks fade-in or fade-out, and
        /// _appearAnimationTimer counts seconds since the fade began.
        /// </summary>
        private bool _animateAppear;
        private bool _isAppearing;

        private float _appearAnimationTimer;

        private GameObject _targetedPawnVfx;
        private GameObject _targetedPawnLaserVfx;

        private FMOD.Studio.EventInstance _chargingAttackSfxEvent;

        /// <summary>
        /// Referenced here only to set its SpeedMultiplier when the alert level changes.
        /// </summary>
        internal StateWaitRangeComponent _inactiveWaitRangeComponent;
        internal StateWaitPersistentComponent _scanningWaitEndComp;

        /// <summary>
        /// Only written when boundToStartingPosition is set, so it stays at Vector3.zero otherwise.
        /// </summary>
        internal Vector3 _startingPosition;

        protected override void Awake()
        {
            base.Awake();

            // The subscription to this static event is paired with the removal in OnDestroy, so a
            // destroyed eye is not left receiving alert level callbacks.
            GameManager.SvOnAlertLevelChanged += OnAlertLevelChanged;

            if (boundToStartingPosition)
            {
                _startingPosition = transform.position;
            }
        }

        public override void OnStartServer()
        {
            // With no DungeonManager instance the null-conditional yields null, which is not
            // Waiting, so the current alert level is applied. The Normal old level passed here is
            // not read by the handler.
            if (DungeonManager.Instance?.CurrentDungeonState != DungeonManager.DungeonState.Waiting)
            {
                OnAlertLevelChanged(GameManager.AlertLevel.Normal, GameManager.Instance.CurrentAlertLevel);
            }
        }

        private void OnDestroy()
        {
            GameManager.SvOnAlertLevelChanged -= OnAlertLevelChanged;
        }

        private void OnAlertLevelChanged(GameManager.AlertLevel oldLevel, GameManager.AlertLevel newLevel)
        {
            // The level is remapped onto the array's index range against the game's max alert
            // level, so arrays shorter or longer than the level count both work.
            var index =
                Utility.MapToArrayIndex((int)newLevel, GameManager.MaxAlertLevel,
                    inactiveWaitDurationAlertLevelMult.Length);
            var mult = inactiveWaitDurationAlertLevelMult[index];
            _inactiveWaitRangeComponent.SpeedMultiplier = mult;
        }

        protected override IState GetInitialState()
        {
            // Every run starts in the visibility waiting state.
            return GetState<Visibility.WaitingState>();
        }

        protected override void OnInitializeCustomStates()
        {
            // All three builders must register their states before GetInitialState looks up
            // Visibility.WaitingState.
            Visibility.Build(this, _visibilitySettings);
            Watching.Build(this, _watchingSettings);
            Attack.Build(this, _attackSettings);
        }

        private void Update()
        {
            // Only clients fade renderers, and only while an appear or disappear RPC has started a
            // fade.
            if (!isClient || !_animateAppear) return;

            AnimateRendererAppear();
        }

        private void AnimateRendererAppear()
        {
            // Example: with appear duration 1 and 0.5 s elapsed, progress is 0.5 and alpha is 0.5.
            // With disappear duration 2 and 0.5 s elapsed, progress is 0.25 and alpha is 0.75.
            _appearAnimationTimer += Time.deltaTime;
            var targetDuration = _isAppearing ? _appearRendererDuration : _disappearRendererDuration;
            var progress = Mathf.Clamp01(_appearAnimationTimer / targetDuration);

            foreach (var appearRenderer in _appearRenderers)
            {
                var alpha = _isAppearing ? progress : 1 - progress;
                // Renderer.materials returns per-renderer material instances, so the alpha change
                // does not touch shared assets.
                foreach (var material in appearRenderer.materials)
                {
                    material.color = material.color.alpha(alpha);
                }
            }

            // Because progress is clamped, the last frame lands exactly on alpha 1 or 0 before the
            // fade stops and the timer resets.
            if (progress >= 1f)
            {
                _animateAppear = false;
                _appearAnimationTimer = 0f;
            }
        }

        [ClientRpc]
        public void RpcOnPreAppearBegin()
        {
            // Optional effect; a missing particle reference is skipped.
            if (_preAppearVfxParticles != null)
            {
                _preAppearVfxParticles.Play();
            }
        }

        [ClientRpc]
        public void RpcOnAppearBegin(Vector3 position)
        {
            // The root renderer is enabled before the fade starts so the fade-in is visible, and
            // the timer restarts even if a previous fade was still running.
            _animateAppear = true;
            _isAppearing = true;

            _appearAnimationTimer = 0f;
            _rootRenderer.SetActive(true);

            VfxManager.Instance.SpawnVfx(_appearVfxPrefab, position, transform.rotation);
        }

        [ClientRpc]
        public void RpcOnDisappearBegin()
        {
            // The root renderer is not deactivated here. In this class only OnIsWaitingChanged
            // hides it.
            _animateAppear = true;
            _isAppearing = false;

            _appearAnimationTimer = 0f;
        }

        [ClientRpc]
        public void RpcPlayAppearVfx(Vector3 position)
        {
            VfxManager.Instance.SpawnVfx(_appearVfxPrefab, position, transform.rotation);
        }

        private void OnIsWaitingChanged(bool oldValue, bool newValue)
        {
            // While waiting, the eye is both hidden and non-collidable; leaving the waiting state
            // restores both.
            _rootRenderer.SetActive(!isWaiting);
            _collider.enabled = !isWaiting;
        }

        private void OnWatchingChanged(bool oldValue, bool newValue)
        {
            // Fades the watching loop in when watching starts and out when it stops.
            _watchingSfxLoopEvent.Fade(newValue);
        }

        private void OnAlertedChanged(bool oldValue, bool newValue)
        {
            if (newValue)
            {
                // Alerted plays the spotted animation and swaps in the alert iris. sharedMaterials
                // returns an array copy, so the slot is edited and the array assigned back.
                _npcBehaviour.Animator.Play(_attackSettings.spottedSettings.animationSettings.animState);

                var materials = _irisRenderer.sharedMaterials;
                materials[_irisMaterialIndex] = _irisAlertedMaterial;
                _irisRenderer.sharedMaterials = materials;
            }
            else
            {
                // Clearing the alert returns to the scanning animation and the normal iris.
                _npcBehaviour.Animator.Play(_watchingSettings.scanningSettings.animState);

                var materials = _irisRenderer.sharedMaterials;
                materials[_irisMaterialIndex] = _irisMaterial;
                _irisRenderer.sharedMaterials = materials;
            }
        }

        private void OnTargetedPawnChanged(Pawn oldValue, Pawn newValue)
        {
            // Retargeting from one pawn to another first despawns the old target's effects and
            // fades out its charging sound.
            if (oldValue != null)
            {
                VfxManager.Instance.DespawnVfx(_targetedPawnVfx);
                VfxManager.Instance.DespawnVfx(_targetedPawnLaserVfx);

                if (_chargingAttackSfxEvent.isValid())
                {
                    _chargingAttackSfxEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                }
            }

            if (newValue != null)
            {
                // Example: spotted duration 1.5 plus charging duration 2 gives 3.5 s, so both
                // effects expire around the time AttackState is reached.
                var vfxDuration = _attackSettings.spottedSettings.duration + _attackSettings.chargingAttackDuration;
                // Parented to the target's transform so the charge marker follows the pawn.
                _targetedPawnVfx =
                    VfxManager.Instance.SpawnVfx(_attackSettings.chargingAttackVfx, newValue.transform.position,
                        newValue.transform.rotation, newValue.transform, vfxDuration);
                _targetedPawnLaserVfx =
                    VfxManager.Instance.SpawnVfx(_attackSettings.chargingAttackLaserVfx, _eyeFiringPoint.position,
                        _eyeFiringPoint.rotation, destroyDelay: vfxDuration);
                // The tether spans from the eye's firing point to the target, with both transforms
                // passed so it can track them.
                _targetedPawnLaserVfx.GetComponent<VFXTether>().Initialize(_eyeFiringPoint, newValue.transform,
                    _eyeFiringPoint.position, newValue.transform.position);

                // A charging sound can still be valid here when the old target was null, so it is
                // stopped before a new one starts.
                if (_chargingAttackSfxEvent.isValid())
                {
                    _chargingAttackSfxEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                }

                // Without a registered AudioManager, no sound plays and the old handle is kept.
                if (Service.Get<AudioManager>(out var audioManager))
                {
                    _chargingAttackSfxEvent = audioManager
                        .PlayEvent(_attackSettings.spottedSettings.sfxEvent,
                            position: newValue.transform.position);
                }
            }
        }

        private void OnDrawGizmosSelected()
        {
            // The range sphere is drawn only for eyes bound to their starting position.
            if (boundToStartingPosition)
            {
                Gizmos.color = Color.red;
                Gizmos.DrawWireSphere(transform.position, boundStartPosPlayerDetectRange);
            }
        }
    }

    /// <summary>
    /// Holds the attack sequence: its inspector settings, the state builder, and the three attack
    /// states.
    /// </summary>
    public static class Attack
    {
        [Serializable]
        public class Settings
        {
            [BoxArea] [Space(5f)]
            public SpottedState.Settings spottedSettings;

            [BoxArea] [Space(5f)] public float chargingAttackDuration;
            [BoxArea] [Space(5f)] public GameObject chargingAttackVfx;
            [BoxArea] [Space(5f)] public GameObject chargingAttackLaserVfx;

            [BoxArea] [Space(5f)]
            public StateNpcHitTargetComponent.Settings attackSettings;

            [BoxArea] [Space(5f)] public string attackLookingAnimState;
        }

        /// <summary>
        /// Registers the spotted, charging and attack states on the given machine using values from
        /// settings.
        /// </summary>
        public static void Build(EyeStateMachine sm, Settings settings)
        {
            // While spotted, the eye faces the target, plays the spotted animation and raises the
            // alert meter, then moves to charging after the duration. Interruption or shrinking
            // use ForceTransition to LostTargetState, while target loss uses EnqueueTransition.
            sm.RegisterState(new SpottedState(sm)
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour, settings.spottedSettings.animationSettings))
                .AddComponent(new StateNpcActivityAlertLevelComponent(sm._npcBehaviour, settings.spottedSettings.alertLevelMeterIncrease))
                .AddComponent(new StateWaitComponent(settings.spottedSettings.duration, sm.EnqueueTransition<ChargingAttackState>))
                .AddComponent(new StateNpcOnInterruptedComponent(sm._npcBehaviour, sm.ForceTransition<Watching.LostTargetState>))
                .AddComponent(new StateNpcOnShrunkComponent(sm._npcBehaviour, sm.ForceTransition<Watching.LostTargetState>))
                .AddComponent(new StateNpcOnTargetLostComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Watching.LostTargetState>)));

            // Charging has the same fallbacks as spotted and, after chargingAttackDuration, moves
            // to AttackState.
            sm.RegisterState(new ChargingAttackState()
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcOnInterruptedComponent(sm._npcBehaviour, sm.ForceTransition<Watching.LostTargetState>))
                .AddComponent(new StateNpcOnShrunkComponent(sm._npcBehaviour, sm.ForceTransition<Watching.LostTargetState>))
                .AddComponent(new StateNpcOnTargetLostComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Watching.LostTargetState>))
                .AddComponent(new StateWaitComponent(settings.chargingAttackDuration, sm.EnqueueTransition<AttackState>)));

            // The attack has no target-lost handler, so it leads to DisappearState either after
            // attackDuration or on interruption.
            sm.RegisterState(new AttackState(sm)
                .AddComponent(new StateWaitComponent(settings.attackSettings.attackDuration, sm.EnqueueTransition<Visibility.DisappearState>))
                .AddComponent(new StateNpcOnInterruptedComponent(sm._npcBehaviour, sm.ForceTransition<Visibility.DisappearState>))
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings.attackSettings.attackSfxEvent))
                .AddComponent(new StateNpcHitTargetComponent(sm._npcBehaviour, settings.attackSettings)));
        }

        public class SpottedState : NpcState
        {
            private EyeStateMachine _sm;

            public SpottedState(EyeStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // Both writes are synced fields. Clients swap the iris and spawn the charge
                // effects and sound from their hooks.
                _sm.isAlerted = true;
                _sm.targetedPawn = _sm._npcBehaviour.CurrentTargetPawn;
            }

            [Serializable]
            public class Settings
            {
                public float duration;
                public FMODUnity.EventReference sfxEvent;
                public StateNpcAnimationRpcComponent.Settings animationSettings;
                public float alertLevelMeterIncrease;
            }
        }

        /// <summary>
        /// Has no behaviour of its own; everything comes from the components added in Build.
        /// </summary>
        public class ChargingAttackState : NpcState
        {
        }

        public class AttackState : NpcState
        {
            private EyeStateMachine _sm;

            public AttackState(EyeStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // Clearing the target on attack entry makes clients despawn the charge effects and
                // fade out the charging sound.
                _sm.targetedPawn = null;
            }

            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);

                // Resetting the alert on every exit from the attack restores the scanning
                // animation and normal iris for the next cycle.
                _sm.isAlerted = false;
            }
        }
    }
}
