/*
 * Drives the pawn's ladder-climbing presentation while this view state is active. On entry it
 * disables foot grounding IK, narrows the local player's look range, switches to third person and
 * snaps the animator into the ladder state; exit reverses these steps. Each frame the authority
 * copies the controller's climbing velocity into the animator's vertical parameter. Every instance
 * plays a climb sound whenever the pawn has moved far enough from where the last sound played.
 */
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN
{
    public class ViewStateLadderClimbing : ViewState
    {
        [System.Serializable]
        public class Settings
        {
            public EventReference climbSfx;
            [Header("Animation")] 
            public string ladderState = "Ladder";
            public string ladderBoolean = "OnLadder";
            public string verticalParameter = "Vertical";
            public float crossfadeTransitionDuration = 0.25f;
            public float horizontalClampAngle = 90f;
            public float verticalClampAngle = 45f;
            public float climbSfxPlayDistanceRate = 0.1f;
        }
        [SerializeField] private Settings _settings;
        /// <summary>
        /// Looked up again on every entry. Both per-frame updates do nothing while it is null.
        /// </summary>
        ControllerStateLadderClimbing controllerState;
        /// <summary>
        /// World position of the last climb sound. It is reset on entry, so the first sound waits
        /// for fresh movement.
        /// </summary>
        private Vector3 lastStepSfxPos;

        private Animator animator => View.NetworkAnimator.animator;

        public override void EnterState(IState fromState)
        {
            base.EnterState(fromState);

            controllerState = Pawn.ControllerStateMachine.GetState<ControllerStateLadderClimbing>();
            View.GrounderFBBIK.enabled = false;
            if (Pawn.isLocalPlayer)
            {
                CameraManager.Instance.SetClampLookRange(_settings.horizontalClampAngle, _settings.verticalClampAngle);
                Pawn.PawnCamera.SetThirdPersonViewMode();
            }

            // Locomotion parameters are forced to a grounded, idle pose so the ladder state does
            // not blend with leftover movement values.
            animator.SetBool("Grounded", true);
            animator.SetBool("Moving", false);
            animator.SetFloat("Speed", 0f);
            
            animator.SetBool(_settings.ladderBoolean, true);
            // A zero-length crossfade on layer 0 switches to the ladder state at once;
            // crossfadeTransitionDuration is not read here.
            animator.CrossFade(_settings.ladderState, 0f, 0);
           
            lastStepSfxPos = transform.position;
        }

        public override void ExitState(IState toState)
        {
            base.ExitState(toState);
            View.GrounderFBBIK.enabled = true;
            if (Pawn.isLocalPlayer)
            {
                CameraManager.Instance.SetDefaultLookRange();
                Pawn.PawnCamera.SetCurrentViewModeState(false);
            }
            
            animator.SetBool(_settings.ladderBoolean, false);
            // Vertical is zeroed so the next state does not inherit a climbing speed.
            animator.SetFloat(_settings.verticalParameter, 0);
        }

        public override void UpdateState()
        {
            base.UpdateState();
            // Only the authority writes the vertical parameter, while the sound check runs on
            // every instance.
            if(Pawn.HasAuthority)
                UpdateVerticalAnimation();
            UpdateClimbSfx();
        }

        private void UpdateVerticalAnimation()
        {
            if (controllerState == null) return;

            float YVelocity = controllerState.GetClimbingVelocity();
            
            animator.SetFloat(_settings.verticalParameter, YVelocity);
        }

        private void UpdateClimbSfx()
        {
            if (controllerState == null) return;
            
            // The squared distance is compared with the square root of the rate. With 0.1 the
            // threshold is about 0.316, so a sound plays once the pawn is more than roughly 0.56
            // units from the last sound position.
            if ((lastStepSfxPos - transform.position).sqrMagnitude > Mathf.Sqrt(_settings.climbSfxPlayDistanceRate))
            {
                // play sfx
                if (Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(_settings.climbSfx, transform.position);
                }
                
                // The position resets even when no audio manager is found, so a missed sound is
                // not played later.
                lastStepSfxPos = transform.position;
            }
        }
    }
}
