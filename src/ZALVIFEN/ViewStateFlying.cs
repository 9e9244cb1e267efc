/*
 * Drives the animator during flight. On entry it turns off the foot grounder and clears the
 * grounded and falling flags, each late update writes moving and clamped speed from the rigidbody
 * velocity, and on exit it restores the grounder if this state turned it off and zeroes the
 * movement parameters.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Free flight as seen: the body hangs in its airborne pose without foot IK, leaning with the flight speed.
    public class ViewStateFlying : ViewState
    {
        [System.Serializable]
        public class Settings
        {
            [Header("Animation Parameters")]
            public string isGroundedParam = "Grounded";
            public string isMovingParam = "Moving";
            public string fallingParam = "Falling";
            public string moveSpeedParam = "MoveSpeed";
            public float maxAnimatedSpeed = 5f;
        }

        [SerializeField] private Settings _settings;

        private int _isGroundedHash;
        private int _isMovingHash;
        private int _fallingHash;
        private int _moveSpeedHash;
        private bool _disabledGrounder;

        protected override void Awake()
        {
            base.Awake();
            // Names are hashed once here, so changing the settings strings after Awake has no
            // effect.
            _isGroundedHash = Animator.StringToHash(_settings.isGroundedParam);
            _isMovingHash = Animator.StringToHash(_settings.isMovingParam);
            _fallingHash = Animator.StringToHash(_settings.fallingParam);
            _moveSpeedHash = Animator.StringToHash(_settings.moveSpeedParam);
        }

        public override void EnterState(IState fromState)
        {
            base.EnterState(fromState);

            if (View.GrounderFBBIK != null && View.GrounderFBBIK.enabled)
            {
                // Only a grounder that this state turned off is turned back on at exit; one that
                // was already off stays off.
                View.GrounderFBBIK.enabled = false;
                _disabledGrounder = true;
            }

            Animator animator = NetworkAnimator != null ? NetworkAnimator.animator : null;
            if (animator == null)
                return;

            // These two are set once on entry, and nothing else in this state touches them again,
            // including ExitState.
            animator.SetBool(_isGroundedHash, false);
            animator.SetBool(_fallingHash, false);
        }

        public override void LateUpdateState()
        {
            base.LateUpdateState();

            // Only the pawn with authority writes these parameters; the Mirror NetworkAnimator
            // syncs animator parameters from it.
            if (!Pawn.HasAuthority || Rigidbody == null)
                return;

            Animator animator = NetworkAnimator != null ? NetworkAnimator.animator : null;
            if (animator == null)
                return;

            // At a speed of 8 with maxAnimatedSpeed 5, Moving is true and MoveSpeed is 5. Below
            // 0.1, Moving is false.
            float speed = Rigidbody.linearVelocity.magnitude;
            animator.SetBool(_isMovingHash, speed > 0.1f);
            animator.SetFloat(_moveSpeedHash, Mathf.Min(speed, _settings.maxAnimatedSpeed));
        }

        public override void ExitState(IState toState)
        {
            base.ExitState(toState);

            if (_disabledGrounder && View.GrounderFBBIK != null)
                View.GrounderFBBIK.enabled = true;
            _disabledGrounder = false;

            Animator animator = NetworkAnimator != null ? NetworkAnimator.animator : null;
            if (animator == null)
                return;

            animator.SetBool(_isMovingHash, false);
            animator.SetFloat(_moveSpeedHash, 0f);
        }
    }
}
