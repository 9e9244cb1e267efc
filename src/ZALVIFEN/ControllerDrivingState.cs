/*
 * A controller state in which the pawn is carried by something else: on entry it stops the body,
 * makes the rigidbody kinematic and can turn the collider off, and on exit it stands the pawn
 * upright and restores physics.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Riding and steering something else (a fish): the pawn's own movement stops and its body goes along
    // as a passenger, placed by what it drives; the move input goes to that instead.
    public class ControllerDrivingState : ControllerState
    {
        [System.Serializable]
        public class Settings
        {
            [Tooltip("Turn the capsule's collider off while riding, so it does not push what it rides")]
            public bool disableCollider = true;
        }

        [SerializeField] private Settings _settings;

        private PawnVisionComponent _visionComponent;

        public override void EnterState(IState fromState)
        {
            ControllerStateMoveJump moveJumpState = Controller.MoveJumpState;
            if (moveJumpState != null)
            {
                // Only the vision component is borrowed from the move-jump state; no movement
                // component is added, so this state does not drive the body itself.
                moveJumpState.InitializeComponents();

                if (_visionComponent == null)
                {
                    _visionComponent = moveJumpState.VisionComponent;
                    AddComponent(_visionComponent);
                }
            }

            base.EnterState(fromState);

            // Velocities are cleared only while the body is still dynamic, that is before
            // SetKinematic below.
            if (Rigidbody != null && !Rigidbody.isKinematic)
            {
                Rigidbody.linearVelocity = Vector3.zero;
                Rigidbody.angularVelocity = Vector3.zero;
            }

            Controller.SetKinematic(true);
            if (_settings.disableCollider)
                Controller.ToggleCollider(false);

            Pawn.Blackboard.IsMoving = false;
            Pawn.Blackboard.GoalVelocity = Vector3.zero;
            Pawn.Blackboard.ApplyingForce = 0f;
        }

        public override void ExitState(IState toState)
        {
            base.ExitState(toState);

            // Keeping only yaw drops any tilt picked up while riding: euler (20, 90, -10) becomes
            // (0, 90, 0).
            Quaternion upright = Quaternion.Euler(0f, Pawn.transform.eulerAngles.y, 0f);
            Pawn.transform.rotation = upright;
            if (Rigidbody != null)
                Rigidbody.rotation = upright;

            Controller.SetKinematic(false);
            // The collider is turned back on only under the same setting that turned it off.
            if (_settings.disableCollider)
                Controller.ToggleCollider(true);
        }

        public override bool CheckEnterTransition(IState fromState)
        {
            if (Pawn.IsDead)
                return false;

            return !Pawn.Blackboard.IsRagdollMode;
        }
    }
}
