/*
 * Moves a pawn along a ladder as a kinematic body and keeps its place as a 0 to 1 progress between
 * the ladder's bottom reference and its top position. StartClimbing records the ladder and queues
 * the transition, which CheckEnterTransition allows only while a ladder is set. EnterState hooks
 * the jump, crouch and interact events and projects the pawn onto the ladder. Each Update turns
 * forward input into progress, repositions and faces the pawn, and requests an exit when it pushes
 * past either end. Exits are requested through _forceExit and carried out in CheckExitTransition.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [LinkedState(typeof(ViewStateLadderClimbing))]
    public class ControllerStateLadderClimbing : ControllerState
    {
        [System.Serializable]
        public class Settings
        {
            [Header("Climbing")]
            [Min(0.1f)]
            public float climbSpeed = 2f;

            /// <summary>
            /// Distance the pawn is held back from the ladder line, opposite to the ladder's facing
            /// vector.
            /// </summary>
            [Min(0.1f)]
            public float snapToLadderDistance = 0.5f;
        }

        [SerializeField]
        private Settings _settings;

        public Ladder CurrentLadder => _currentLadder;
        public float ClimbProgress => _climbProgress;

        private Ladder _currentLadder;
        private bool _isAtBottom;
        private bool _isAtTop;
        private float _climbProgress;
        /// <summary>
        /// Set by exit requests and read in CheckExitTransition; ExitState clears it so the next
        /// climb starts fresh.
        /// </summary>
        private bool _forceExit;

        public override void EnterState(IState fromState)
        {
            base.EnterState(fromState);

            InputProvider.OnJumpE += HandleInputJump;
            InputProvider.OnCrouchE += HandleInputCrouch;
            InputProvider.OnInteractE += HandleInputInteract;
            Controller.SetKinematic(true);

            // Velocity is cleared only if the body is still dynamic after SetKinematic.
            if (Rigidbody != null && !Rigidbody.isKinematic)
            {
                Rigidbody.linearVelocity = Vector3.zero;
            }

            SnapToLadder();
        }

        public override void ExitState(IState toState)
        {
            base.ExitState(toState);

            InputProvider.OnJumpE -= HandleInputJump;
            InputProvider.OnCrouchE -= HandleInputCrouch;
            InputProvider.OnInteractE -= HandleInputInteract;

            // Clearing the ladder also makes CheckEnterTransition refuse re-entry until
            // StartClimbing is called again.
            _currentLadder = null;
            _forceExit = false;

            // Only keep y euler rotation
            Quaternion rotation = Quaternion.Euler(
                0f,
                Pawn.Rigidbody.rotation.eulerAngles.y,
                0f
            );
            Pawn.Rigidbody.rotation = rotation;

            Controller.SetKinematic(false);
        }

        public override void CheckExitTransition()
        {
            if (_forceExit)
            {
                Controller.TransitionDefaultState();
            }
        }

        public override bool CheckEnterTransition(IState fromState)
        {
            return _currentLadder != null;
        }

        public override void UpdateState()
        {
            base.UpdateState();

            if (_currentLadder == null)
            {
                return;
            }

            // Order matters: progress changes first, then the pawn is moved and the end flags are
            // refreshed, so the exit checks see this frame's position.
            HandleClimbingInput();
            UpdateClimbProgress();
            CheckExitConditions();
        }

        private void HandleInputJump(bool isDown, InputProvider input)
        {
            if (isDown)
            {
                ExitClimbing();
            }
        }

        private void HandleInputCrouch(bool isDown, InputProvider input)
        {
            if (isDown)
            {
                ExitClimbing();
            }
        }

        private void HandleInputInteract(bool interactInput, bool isHolding, InputProvider input)
        {
            if (interactInput)
            {
                ExitClimbing();
            }
        }

        private void HandleClimbingInput()
        {
            Vector3 moveInput = InputProvider.Get3DMoveInput();
            // Dividing by the ladder length makes climbSpeed a distance per second: length 4,
            // speed 2 and a 0.02 s frame add 0.01, so a full climb takes 2 s.
            float ladderLength = Vector3.Distance(
                _currentLadder.BottomReference.position,
                _currentLadder.TopPosition
            );

            // Input inside ±0.1 is a dead zone, and input toward an end the pawn is already at
            // adds nothing.
            if (Mathf.Abs(moveInput.z) > 0.1f)
            {
                if (moveInput.z > 0 && !_isAtTop)
                {
                    _climbProgress += _settings.climbSpeed * Time.deltaTime / ladderLength;
                }
                else if (moveInput.z < 0 && !_isAtBottom)
                {
                    _climbProgress -= _settings.climbSpeed * Time.deltaTime / ladderLength;
                }
            }
        }

        public float GetClimbingVelocity()
        {
            if (_currentLadder == null)
            {
                return 0f;
            }

            // Returns the raw forward axis as a signed climb rate, or zero when pushing past the
            // end the pawn is already at.
            Vector3 moveInput = InputProvider.Get3DMoveInput();

            // Don't climb beyond bounds
            if (
                (_isAtTop && moveInput.z > 0.1f)
                || (_isAtBottom && moveInput.z < -0.1f)
            )
            {
                return 0f;
            }

            return moveInput.z;
        }

        private void UpdateClimbProgress()
        {
            // Clamping keeps the interpolation on the segment when the last step overshot 0 or 1.
            _climbProgress = Mathf.Clamp01(_climbProgress);

            Vector3 positionOnLadder = Vector3.Lerp(
                _currentLadder.BottomReference.position,
                _currentLadder.TopPosition,
                _climbProgress
            );

            Vector3 facingDirection = _currentLadder.FacingDirectionVector;
            Vector3 snappedPosition =
                positionOnLadder - facingDirection * _settings.snapToLadderDistance;

            // Update pawn position along ladder
            Pawn.transform.position = snappedPosition;
            Pawn.transform.forward = facingDirection;

            // The ends use a 0.01 margin, so a progress of 0.995 already counts as the top.
            _isAtBottom = _climbProgress <= 0.01f;
            _isAtTop = _climbProgress >= 0.99f;
        }

        private void CheckExitConditions()
        {
            // Allow exiting at top/bottom of ladder
            if (
                _isAtTop
                && InputProvider.Get3DMoveInput().z > 0.1f
            )
            {
                ExitClimbing();
            }

            // Both checks can pass in the same frame; each only sets the same exit flag.
            if (
                _isAtBottom
                && InputProvider.Get3DMoveInput().z < -0.1f
            )
            {
                ExitClimbing();
            }
        }

        private void SnapToLadder()
        {
            if (_currentLadder == null)
            {
                return;
            }

            Vector3 ladderTopPosition = _currentLadder.TopPosition;
            Vector3 ladderBottomPosition =
                _currentLadder.BottomReference.position;
            Vector3 pawnPosition = Pawn.transform.position;

            Vector3 ladderDirection = ladderTopPosition - ladderBottomPosition;
            Vector3 pawnToBottom = pawnPosition - ladderBottomPosition;

            // Projects the pawn onto the ladder: bottom at height 0, top at 4 and the pawn at 1
            // give 4 / 16 = 0.25, and the clamp snaps pawns beyond either end to that end.
            float magnitudeSquared = Vector3.Dot(
                ladderDirection,
                ladderDirection
            );

            float progress = Mathf.Clamp01(
                Vector3.Dot(pawnToBottom, ladderDirection) / magnitudeSquared
            );

            _climbProgress = progress;
            _isAtBottom = _climbProgress <= 0.01f;
            _isAtTop = _climbProgress >= 0.99f;

            Vector3 snappedPointOnLadder =
                ladderBottomPosition + ladderDirection * progress;

            Vector3 facingDirection = _currentLadder.FacingDirectionVector;
            Vector3 snappedPosition =
                snappedPointOnLadder - facingDirection * _settings.snapToLadderDistance;

            Pawn.transform.position = snappedPosition;
            Pawn.transform.forward = facingDirection;

            // Snap camera to face new direction instantly on enter
            Pawn.PawnCamera.SnapCamFollowTargetDirection(facingDirection);
        }

        /// <summary>
        /// Only requests the exit; the transition happens in CheckExitTransition, so the input
        /// handlers never switch state directly.
        /// </summary>
        private void ExitClimbing()
        {
            _forceExit = true;
        }

        public void StartClimbing(Ladder ladder)
        {
            _currentLadder = ladder;

            // If the pawn is already climbing, the new ladder is used at once without a
            // transition, and the pawn is not re-snapped to it.
            if (Controller.CurrentState != this)
            {
                Controller.EnqueueTransition<ControllerStateLadderClimbing>();
            }
        }
    }
}
