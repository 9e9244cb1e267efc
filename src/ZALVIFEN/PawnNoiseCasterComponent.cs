/*
 * Turns pawn activity into noise interest events. On entering, it subscribes to landing and
 * footstep events, and on the server it spawns a persistent voice noise caster parented to the
 * pawn. Each update on the server sets that caster's radius from smoothed voice volume. Exiting
 * unsubscribes and despawns the caster. Footsteps raise noise only on the authoritative pawn, with
 * a radius chosen by movement mode, while landings raise noise on any instance that receives the
 * event.
 */
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Creates noise interest events from footsteps, landings and voice volume.
    /// </summary>
    public class PawnNoiseCasterComponent : IStateComponent
    {
        [System.Serializable]
        public class Settings
        {
            [Header("Noise Actions Settings")]
            public float footstepNoiseCrouchRadius = 0f;
            public float footstepNoiseWalkRadius = 2f;
            public float footstepNoiseSprintRadius = 5f;
            public float landedNoiseRadius = 5f; // landing from air
            /// <summary>
            /// Multiplies the smoothed voice volume to give the caster radius.
            /// </summary>
            public float voiceNoiseRadiusMultiplier = 10f; // scale noise based on voice amplitude
            /// <summary>
            /// Multiplied by deltaTime to form the Lerp factor for voice volume.
            /// </summary>
            public float volumeSmoothFactor = 5f;
        }

        private ControllerState _state;
        private Settings _settings;

        public bool IsActive { get => isActive; set => isActive = value; }

        private bool isActive;

        private InterestEventCaster _voiceNoiseCaster;
        private float _lerpedVoiceVolume = 0;

        /// <summary>
        /// A non-ControllerState state logs an error and returns before settings are stored.
        /// </summary>
        public void Initialize(IState state, Settings settings)
        {
            _state = state as ControllerState;
            if (_state == null)
            {
                Debug.LogError("VisionComponent: State is not of type ControllerState.");
                return;
            }

            _settings = settings;
        }

        public void OnEnterState(IState fromState = null)
        {
            // These subscriptions must be undone in OnExitState so handlers do not stack across
            // re-entries.
            _state.Pawn.Blackboard.OnLandedEvent += OnLanded;
            _state.Pawn.Blackboard.OnFootstepEvent += OnFootstepEvent;

            if (_state.Pawn.isServer)
            {
                // Slight delay so it doesnt trigger when we just spawn in on local player
                _voiceNoiseCaster = GameManager.Instance.SpawnInterestEvent(_state.transform.position, 0, InterestEventType.Noise, _state.Pawn.netId, 0.1f);
                // Parenting keeps the caster at the pawn's position as it moves.
                _voiceNoiseCaster.transform.parent = _state.Pawn.transform;
                // DoTtl is turned off on this caster, and OnExitState despawns it explicitly.
                _voiceNoiseCaster.DoTtl = false;

                // Smoothing restarts from silence on each entry.
                _lerpedVoiceVolume = 0;
            }
        }

        public void OnExitState(IState toState = null)
        {
            _state.Pawn.Blackboard.OnLandedEvent -= OnLanded;
            _state.Pawn.Blackboard.OnFootstepEvent -= OnFootstepEvent;

            if (_state.Pawn.isServer)
            {
                if (_voiceNoiseCaster != null)
                {
                    _voiceNoiseCaster.Despawn();
                }
            }
        }

        public void UpdateComponent()
        {
            if (_state.Pawn.isServer && _voiceNoiseCaster != null && _state.Pawn.VoiceDSP != null)
            {
                float newVolume = _state.Pawn.VoiceDSP.Volume;
                // Example: a factor of 5 at a 0.016 frame gives about 0.08 per frame. A steady
                // volume of 0.5 settles at radius 5 with the default multiplier of 10.
                _lerpedVoiceVolume = Mathf.Lerp(_lerpedVoiceVolume, newVolume, Time.deltaTime * _settings.volumeSmoothFactor);

                // Update noise radius based on newVolume
                _voiceNoiseCaster.Radius = _lerpedVoiceVolume * _settings.voiceNoiseRadiusMultiplier;
            }
        }

        public void FixedUpdateComponent()
        {
        }

        public void LateUpdateComponent()
        {
        }

        /// <summary>
        /// Creates local and synced noise events
        /// </summary>
        private void CreateInterestEvent(float noiseRadius, Vector3 position)
        {
            GameManager.Instance.CreateInterestEvent(position, noiseRadius, InterestEventType.Noise, 0, 0.1f);
        }

        private void OnLanded()
        {
            // No authority check here, so every instance that raises the landed event creates
            // noise.
            this.CreateInterestEvent(_settings.landedNoiseRadius, _state.transform.position);
        }

        private void OnFootstepEvent(Vector3 position)
        {
            // Only the authoritative pawn creates footstep noise
            if (!_state.Pawn.HasAuthority)
            {
                return;
            }

            float soundEventRadius;

            // Sprint is checked first, so sprinting while crouched uses the sprint radius.
            if (_state.Pawn.Blackboard.IsSprinting)
            {
                soundEventRadius = _settings.footstepNoiseSprintRadius;
            }
            else if (_state.Pawn.Blackboard.IsCrouching)
            {
                soundEventRadius = _settings.footstepNoiseCrouchRadius;
            }
            else
            {
                soundEventRadius = _settings.footstepNoiseWalkRadius;
            }

            this.CreateInterestEvent(soundEventRadius, position);
        }
    }
}
