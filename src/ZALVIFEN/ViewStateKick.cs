/*
 * EnterState cross-fades the animator into the kick, narrows the look range and plays the kick
 * sound once at the pawn's position. UpdateState fires a single camera kick timed from the entry
 * time, and ExitState restores the default look range. The look clamp and camera kick happen only
 * where the pawn has view authority.
 */
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN
{
    // The kick as seen: the body plays the kick, the owner's camera is held to the front and kicked
    // when the blow lands, and the swing is heard.
    public class ViewStateKick : ViewState
    {
        [System.Serializable]
        public class Settings
        {
            [Header("Animation")]
            public string kickState = "Kick";
            public float crossfadeDuration = 0.1f;

            [Header("Camera")]
            public float horizontalClampAngle = 30f;
            public float verticalClampAngle = 20f;
            [Tooltip("Seconds after entering when the camera kick happens, matching the controller's cast duration")]
            public float camKickDelay = 0.5f;
            public float camKickPower = 1f;

            [Header("Sfx")]
            public EventReference kickSfxEvent;
        }

        [SerializeField] private Settings _settings;

        private int _kickStateHash;
        private float _enterTime;
        private bool _didCamKick;

        protected override void Awake()
        {
            base.Awake();
            _kickStateHash = Animator.StringToHash(_settings.kickState);
        }

        public override void EnterState(IState fromState)
        {
            base.EnterState(fromState);

            // The entry time and flag are reset on each entry, so every kick gets its own camera
            // kick.
            _enterTime = Time.time;
            _didCamKick = false;

            if (NetworkAnimator != null && NetworkAnimator.animator != null)
                NetworkAnimator.animator.CrossFadeInFixedTime(_kickStateHash, _settings.crossfadeDuration);

            if (Pawn.HasViewAuthority && CameraManager.Instance != null)
                CameraManager.Instance.SetClampLookRange(_settings.horizontalClampAngle, _settings.verticalClampAngle);

            if (!_settings.kickSfxEvent.IsNull && Service.Get(out AudioManager audioManager))
                audioManager.PlayEvent(_settings.kickSfxEvent, Pawn.transform.position);
        }

        public override void UpdateState()
        {
            base.UpdateState();

            // With camKickDelay 0.5 and entry at 10.0 s, the kick fires on the first update at or
            // after 10.5 s. If the state exits sooner, it never fires.
            if (_didCamKick || Time.time - _enterTime < _settings.camKickDelay)
                return;

            // The flag is set before the authority check, so a pawn without view authority also
            // marks the kick done and stops re-testing.
            _didCamKick = true;
            if (Pawn.HasViewAuthority && CameraManager.Instance != null && CameraManager.Instance.screenShake != null)
                CameraManager.Instance.screenShake.DoKick(_settings.camKickPower, Vector3.right);
        }

        public override void ExitState(IState toState)
        {
            base.ExitState(toState);

            // Resets to the default range, whatever range was in use before entry.
            if (Pawn.HasViewAuthority && CameraManager.Instance != null)
                CameraManager.Instance.SetDefaultLookRange();
        }
    }
}
