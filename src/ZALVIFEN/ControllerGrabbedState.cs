/*
 * A controller state that pins the pawn to a grabber's follow Transform. OnGrabbed runs on every
 * peer and starts the grab animation, but only the pawn with authority enters the state, and
 * ForceRelease either leaves the state or, on other peers, plays the idle animation. While in the
 * state the rigidbody is kinematic with its collider off, and FollowHold copies the hold's
 * position and yaw onto the pawn in both FixedUpdate and LateUpdate. Leaving stands the pawn
 * upright, restores physics, zeroes velocity and undoes the third-person override.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Held by something that grabbed the pawn (a mimic, a gargoyle): the body goes limp in the grab pose
    // and rides along with the grabber's hold until it lets go.
    public class ControllerGrabbedState : ControllerState
    {
        [System.Serializable]
        public class Settings
        {
            [Header("Follow")]
            [Tooltip("Offset from the hold, in the hold's space")]
            public Vector3 followOffset = Vector3.zero;
            [Tooltip("Turn the pawn with the hold")]
            public bool followRotation = true;

            [Header("Animation")]
            public float crossfadeDuration = 0.2f;

            [Header("Camera")]
            [Tooltip("Show the owner the pawn from outside while held")]
            public bool forceThirdPerson = true;
        }

        [SerializeField] private Settings _settings;

        private Transform _followTransform;
        private string _grabAnimState;
        private bool _overrodeViewMode;

        public Transform FollowTransform => _followTransform;
        public bool IsHeld => _followTransform != null;

        // Called on every peer when the grabber takes this pawn; the pawn's owner moves into the state.
        public void OnGrabbed(Transform followTransform, string grabAnimState)
        {
            _followTransform = followTransform;
            _grabAnimState = grabAnimState;

            PlayAnimation(_grabAnimState);

            if (Pawn.HasAuthority && followTransform != null)
                Controller.ForceTransition(this);
        }

        public void ForceRelease()
        {
            _followTransform = null;

            if (Controller.CurrentState == this)
            {
                Controller.ForceTransitionDefaultState();
            }
            else if (!Pawn.HasAuthority && Pawn.Emotes != null)
            {
                // Peers without authority never entered the state, so the grab pose they played in
                // OnGrabbed is ended here directly.
                PlayAnimation(Pawn.Emotes.idleAnimState);
            }
        }

        public override void EnterState(IState fromState)
        {
            base.EnterState(fromState);

            Controller.SetKinematic(true);
            Controller.ToggleCollider(false);

            Pawn.Blackboard.IsMoving = false;
            Pawn.Blackboard.GoalVelocity = Vector3.zero;
            Pawn.Blackboard.ApplyingForce = 0f;

            if (_settings.forceThirdPerson && Pawn.HasViewAuthority)
            {
                Pawn.PawnCamera.SetOverrideForceViewMode(PawnCamera.ViewMode.ThirdPerson);
                _overrodeViewMode = true;
            }

            // Snapping at entry places the pawn on the hold before the first fixed or late update.
            FollowHold();
        }

        public override void ExitState(IState toState)
        {
            base.ExitState(toState);

            _followTransform = null;

            Quaternion upright = Quaternion.Euler(0f, Pawn.transform.eulerAngles.y, 0f);
            Pawn.transform.rotation = upright;
            if (Rigidbody != null)
                Rigidbody.rotation = upright;

            Controller.SetKinematic(false);
            Controller.ToggleCollider(true);

            if (Rigidbody != null)
            {
                // Velocities are zeroed after the body turns dynamic again, so it starts from rest
                // at the release point.
                Rigidbody.linearVelocity = Vector3.zero;
                Rigidbody.angularVelocity = Vector3.zero;
            }

            // The view override is cleared only if this state set it and no override locks are
            // held.
            if (_overrodeViewMode && Pawn.PawnCamera.ViewModeOverrideLocks <= 0)
                Pawn.PawnCamera.SetOverrideForceViewMode(null);
            _overrodeViewMode = false;

            if (Pawn.Emotes != null)
                PlayAnimation(Pawn.Emotes.idleAnimState);
        }

        public override void FixedUpdateState()
        {
            base.FixedUpdateState();
            // Following in both the physics step and late update keeps the transform and the
            // rigidbody on the hold, the latter after every Update of the frame has run.
            FollowHold();
        }

        public override void LateUpdateState()
        {
            base.LateUpdateState();
            FollowHold();
        }

        public override void CheckExitTransition()
        {
            if (_followTransform == null)
                Controller.TransitionDefaultState();
        }

        public override bool CheckEnterTransition(IState fromState)
        {
            return _followTransform != null && !Pawn.IsPolymorphed;
        }

        private void FollowHold()
        {
            if (_followTransform == null)
                return;

            // TransformPoint applies the hold's position, rotation and scale to the offset: with
            // an offset of (0, 0, 1) and a unit-scale hold at (5, 0, 0) turned 90 degrees in yaw,
            // the pawn lands at (6, 0, 0). Only yaw is copied, so the pawn stays upright.
            Vector3 position = _followTransform.TransformPoint(_settings.followOffset);
            Quaternion rotation = _settings.followRotation
                ? Quaternion.Euler(0f, _followTransform.eulerAngles.y, 0f)
                : Pawn.transform.rotation;

            Pawn.transform.SetPositionAndRotation(position, rotation);
            if (Rigidbody != null)
            {
                Rigidbody.position = position;
                Rigidbody.rotation = rotation;
            }
        }

        private void PlayAnimation(string stateName)
        {
            if (string.IsNullOrEmpty(stateName) || View == null || View.NetworkAnimator == null || View.NetworkAnimator.animator == null)
                return;

            View.NetworkAnimator.animator.CrossFadeInFixedTime(stateName, _settings.crossfadeDuration);
        }
    }
}
