/*
 * Plays footstep sounds, surface loops and effects for a moving pawn. Steps come from a
 * velocity-scaled timer in UpdateComponent and from footstep events on the view's animation
 * events. Grounded and landed events from the blackboard prime the timer so a step can sound on
 * touchdown. Each step raycasts the surface, uses it to pick the FMOD material parameter, loop
 * event and VFX, and on the authority reports the position to the blackboard. Initialize must run
 * before OnEnterState, since both reach through Pawn.
 */
using UnityEngine;
using FMOD.Studio;
using FMODUnity;

namespace ZALVIFEN
{
    /// <summary>
    /// Handles footstep effects and audio
    /// </summary>
    public class ViewFootstepComponent : BaseViewComponent
    {

        [System.Serializable]
        public class Settings
        {
            [Header("Surface Settings")]

            [Header("Audio Settings")]
            public EventReference footstepEvent;
            public EventReference footstepEventRun;
            [Header("Volume Multipliers")]
            public float crouchingVolumeMult = 0.1f;
            public float runningVolumeMult = 1.5f;

            [Header("Footstep Timing")]
            [Tooltip("Footstep interval per second multiplied by current velocity")]
            public float footstepIntervalVel = 1f;
        }

        [SerializeField] private Settings _settings;
        private float timer;
        private bool _justLanded;
        private EventInstance surfaceLoopInstance;

        public void Initialize(IState state, Settings settings)
        {
            // Stops before storing settings or subscribing when the state is not a ViewState.
            if (!Initialize(state))
                return;

            _settings = settings;

            if (Blackboard == null)
            {
                Debug.LogError($"HandIKComponent: Could not find {nameof(PawnBlackboard)} component.");
            }

            // Subscribe to grounded state changes
            Pawn.Blackboard.OnGroundedStateChangedEvent += OnGroundedStateChanged;
            Pawn.Blackboard.OnLandedEvent += OnLanded;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            // Subscribe to Footstep Animation event handling
            Pawn.View.AnimationEvents.OnFootstep -= OnFootstep;
            Pawn.View.AnimationEvents.OnFootstep += OnFootstep;
        }

        public override void OnExitState(IState toState = null)
        {
            base.OnExitState(toState);

            // Unsubscribe from events
            Pawn.Blackboard.OnGroundedStateChangedEvent -= OnGroundedStateChanged;
            Pawn.Blackboard.OnLandedEvent -= OnLanded;
            Pawn.View.AnimationEvents.OnFootstep -= OnFootstep;

            // Stop sounds
            if (surfaceLoopInstance.isValid())
                surfaceLoopInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
        }

        private void OnLanded()
        {
            _justLanded = true;
        }

        private void OnGroundedStateChanged(bool oldValue, bool newValue)
        {
            // Setting the timer to the full interval makes the next grounded update play a step;
            // if OnLanded already set _justLanded, this early step is skipped.
            if (newValue && !_justLanded)
            {
                // Set timer so footstep plays next frame
                timer = _settings.footstepIntervalVel;
            }
        }

        public override void UpdateComponent()
        {
            // A stationary pawn stops the surface loop at once, and the timer keeps its value for
            // the next movement.
            if (!Pawn.Blackboard.IsMoving)
            {
                if (surfaceLoopInstance.isValid())
                    surfaceLoopInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                return;
            }

            // Handle stepped onto a footstep next animation
            if (!Pawn.Blackboard.IsGrounded)
            {
                _justLanded = false;
                return;
            }

            float velocity = Pawn.Blackboard.Velocity.magnitude;
            // The timer accumulates distance travelled, so a step plays every footstepIntervalVel
            // units: with an interval of 1 and speed 4 at 60 fps, each frame adds about 0.067,
            // giving four steps per second.
            timer += Time.deltaTime * velocity;
            if (timer >= _settings.footstepIntervalVel)
            {
                timer = 0f;
                CreateFootstep(Pawn.transform.position);
            }
            _justLanded = false; // reset even if we didn't take footstep this frame
        }

        private void OnFootstep(bool leftFoot)
        {
            CreateFootstep(Pawn.transform.position);
        }

        private void CreateFootstep(Vector3 position)
        {
            // The raycast result is passed on as the surface type that selects the material
            // parameter and surface config.
            var surfaceConfig = SurfaceManager.Instance.FindSurfaceRaycast(position);

            PlayFootstepFx(position, surfaceConfig);

            // Stem the flow of network information by only sending it from the authority
            if (HasAuthority)
            {
                Blackboard.OnFootstep(position); // Syncvar for AI Detection
            }
        }

        public const string PARAM_FOOTSTEP_MATERIAL_NAME = "Footstep Material";
        private void PlayFootstepFx(Vector3 position, SurfaceManager.SurfaceType surfaceType = SurfaceManager.SurfaceType.Stone)
        {
            // Without an AudioManager service the step plays no sound, loop or VFX, though
            // CreateFootstep still reports it to the blackboard.
            if (!Service.Get<AudioManager>(out var audioManager))
                return;

            float volumeMult = 1f;

            // Sprinting outranks crouching: with defaults a sprint step is 1.5, a crouched step
            // 0.1 and any other step 1.
            if (Pawn.Blackboard.IsSprinting)
            {
                volumeMult = _settings.runningVolumeMult;
            }
            else if (Pawn.Blackboard.IsCrouching)
            {
                volumeMult = _settings.crouchingVolumeMult;
            }

            EventReference footstepEvent = Pawn.Blackboard.IsSprinting
                ? _settings.footstepEventRun
                : _settings.footstepEvent;

            var instance = audioManager.PlayEvent(footstepEvent,
                position, volumeMult);
            // Set the start instance directly
            if (instance.isValid())
            {
                instance.setParameterByName(PARAM_FOOTSTEP_MATERIAL_NAME, (float)surfaceType);
            }

            SurfaceManager.SurfaceConfig config = SurfaceManager.Instance.GetSurfaceConfig(surfaceType);
            // Surface Loop sound
            if (!config.eventLoop.IsNull)
            {
                // The loop starts once, with this step's volume and position, and is not restarted
                // while valid; it stops on a loopless surface, when movement stops, or on exit.
                if (!surfaceLoopInstance.isValid())
                    surfaceLoopInstance = audioManager.PlayEvent(config.eventLoop,
                        position, volumeMult);
            }
            else
            {
                // Stop current loop
                if (surfaceLoopInstance.isValid())
                    surfaceLoopInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            }

            // Footstep effects
            if (config.footstepVfx != null)
            {
                VfxManager.Instance.SpawnVfx(config.footstepVfx, position);
            }
        }

    }
}
