using RootMotion.Dynamics;
using UnityEngine;

namespace ZALVIFEN
{
    // Hands the body to the puppet's physics: the capsule goes kinematic and follows the ragdoll's root
    // until the pawn has come to rest and gets up (by input, or by itself for AI pawns).
    [LinkedState(typeof(ViewStateRagdoll))]
    public class ControllerStateRagdoll : ControllerState
    {
        [System.Serializable]
        public class Settings
        {
            [Header("Consciousness")]
            [Tooltip("Seconds after falling before the animator drives the puppet again")]
            public float unconsciousDuration = 1f;

            [Header("Get Up")]
            [Tooltip("Seconds in ragdoll before getting up is allowed")]
            public float minRagdollDuration = 1.5f;
            [Tooltip("The ragdoll's root must move slower than this to get up")]
            public float maxGetUpVelocity = 1f;
            [Tooltip("Seconds the get up animation takes before control returns")]
            public float getUpDuration = 1f;
            [Tooltip("AI pawns get up by themselves this long after they are able to")]
            public float aiGetUpDelay = 1f;

            [Header("Root Follow")]
            public LayerMask groundLayers = ~0;
            public float groundCheckDistance = 2f;
            [Tooltip("Height of the capsule's root above the ground under the ragdoll")]
            public float groundOffset = 0f;
        }

        [SerializeField] private Settings _settings;

        // Set by the view on remote pawns, which never enter this state themselves.
        [HideInInspector] public float startTime;

        private ControllerGroundingComponent _groundingComponent;
        private bool _isGettingUp;
        private float _getUpStartTime;
        /// <summary>
        /// Below zero means the AI pawn is not currently able to get up; UpdateState stamps the
        /// time when it first becomes able.
        /// </summary>
        private float _ableToGetUpTime = -1f;
        private bool _isDetached;
        /// <summary>
        /// Lets OnDestroy unsubscribe only when Initialize actually subscribed.
        /// </summary>
        private bool _subscribedRagdollInput;

        // The ragdoll is the pawn's body: its impacts count as the pawn's.
        public bool IsActive => Pawn != null && Pawn.Blackboard.IsRagdollMode && !_isDetached;
        public bool IsGettingUp => _isGettingUp;

        private PuppetMaster PuppetMaster => View != null ? View.PuppetMaster : null;

        public override bool Initialize<T>(T stateMachine)
        {
            if (!base.Initialize(stateMachine))
                return false;

            if (InputProvider != null)
            {
                // Subscribed once for the state's lifetime, not per entry, because this input is
                // also what enters the state from ControllerStateMoveJump.
                InputProvider.OnRagdollE += HandleRagdollInput;
                _subscribedRagdollInput = true;
            }

            return true;
        }

        protected override void OnDestroy()
        {
            if (_subscribedRagdollInput && InputProvider != null)
                InputProvider.OnRagdollE -= HandleRagdollInput;

            base.OnDestroy();
        }

        public override void EnterState(IState fromState)
        {
            // The grounding component is taken from the move/jump state so ExitState can reset its
            // last grounded position. InitializeComponents runs first so it is there even if that
            // state has not run yet.
            ControllerStateMoveJump moveJumpState = Controller.MoveJumpState;
            if (moveJumpState != null)
            {
                moveJumpState.InitializeComponents();
                _groundingComponent = moveJumpState.GroundingComponent;
            }

            // Read before base.EnterState, so nothing that call does to the rigidbody can change
            // the velocity handed to the ragdoll.
            Vector3 velocity = Rigidbody != null ? Rigidbody.linearVelocity : Vector3.zero;

            base.EnterState(fromState);

            startTime = Time.time;
            _isGettingUp = false;
            _ableToGetUpTime = -1f;

            Pawn.Blackboard.IsRagdollMode = true;
            Pawn.Blackboard.IsMoving = false;
            Pawn.Blackboard.GoalVelocity = Vector3.zero;
            Pawn.Blackboard.ApplyingForce = 0f;

            // Subscribed on every entry and removed in ExitState, so jump only means "get up"
            // while in this state.
            InputProvider.OnJumpE += HandleGetUpInput;

            // The body keeps the momentum the capsule had when it fell.
            if (velocity.sqrMagnitude > 0.0001f)
            {
                TransferVelocityToRagdoll(velocity);
                // Only clients send the velocity on to the server.
                if (!Pawn.isServer)
                    Pawn.CmdOnClientRagdoll(velocity);
            }
        }

        public override void ExitState(IState toState)
        {
            InputProvider.OnJumpE -= HandleGetUpInput;

            // Must run before IsRagdollMode is cleared below; FollowRagdollRoot returns early once
            // it is false.
            FollowRagdollRoot();

            base.ExitState(toState);

            _isGettingUp = false;
            _isDetached = false;
            Pawn.Blackboard.IsRagdollMode = false;

            // Only the yaw is kept, so the capsule stands upright whatever tilt it picked up while
            // following the ragdoll.
            Quaternion upright = Quaternion.Euler(0f, Pawn.transform.eulerAngles.y, 0f);
            Pawn.transform.rotation = upright;

            // Velocities are only zeroed if the body is already dynamic again at this point.
            if (Rigidbody != null && !Rigidbody.isKinematic)
            {
                Rigidbody.linearVelocity = Vector3.zero;
                Rigidbody.angularVelocity = Vector3.zero;
            }

            // Grounding then measures from where the pawn stood up, not from where it fell.
            if (_groundingComponent != null)
                _groundingComponent.LastGroundedPosition = Pawn.transform.position;
        }

        public override void FixedUpdateState()
        {
            base.FixedUpdateState();

            // Runs in the physics step so the capsule tracks the ragdoll's simulated root.
            FollowRagdollRoot();
        }

        public override void UpdateState()
        {
            base.UpdateState();

            if (_isGettingUp)
            {
                // Control returns only after the full get-up animation time, even if the pawn is
                // ready sooner.
                if (Time.time - _getUpStartTime >= _settings.getUpDuration)
                    Controller.TransitionDefaultState();

                return;
            }

            // Pawns that are not AI get up only through jump or ragdoll input.
            if (!Pawn.IsAI)
                return;

            if (!CanGetUp())
            {
                // Resetting here means aiGetUpDelay counts continuous time able to get up. For
                // example, able from 2.0s with a delay of 1 gives a get-up at 3.0s, unless it
                // becomes unable in between.
                _ableToGetUpTime = -1f;
                return;
            }

            if (_ableToGetUpTime < 0f)
                _ableToGetUpTime = Time.time;

            if (Time.time - _ableToGetUpTime >= _settings.aiGetUpDelay)
                StartGetUp();
        }

        public override bool CheckEnterTransition(IState fromState)
        {
            // Polymorphed pawns never ragdoll.
            return !Pawn.IsPolymorphed;
        }

        #region Ragdoll
        // The animator drives the puppet's targets again once the fall has worn off, and never while dead.
        public bool IsConscious()
        {
            if (Pawn == null || Pawn.IsDead || _isDetached)
                return false;

            // Getting up counts as conscious even inside unconsciousDuration. With startTime 10
            // and a duration of 1, the pawn is conscious from 11.
            return _isGettingUp || Time.time - startTime >= _settings.unconsciousDuration;
        }

        public bool CanGetUp()
        {
            if (Pawn == null || _isGettingUp || _isDetached)
                return false;

            if (Pawn.IsDead || Pawn.IsExtracted || Pawn.IsSkeleton || Pawn.GrabbedByNpcLocks > 0)
                return false;

            if (Time.time - startTime < _settings.minRagdollDuration)
                return false;

            // With no muscles or no root rigidbody, the speed check is skipped and getting up is
            // allowed.
            Rigidbody root = View != null && PuppetMaster != null && PuppetMaster.muscles.Length > 0 ? View.PuppetRootRigidbody : null;
            return root == null || root.linearVelocity.magnitude <= _settings.maxGetUpVelocity;
        }

        public void TransferVelocityToRagdoll(Vector3 velocity)
        {
            if (PuppetMaster == null)
                return;

            foreach (Muscle muscle in PuppetMaster.muscles)
            {
                // Kinematic muscles are skipped; forces have no effect on them.
                if (muscle?.rigidbody == null || muscle.rigidbody.isKinematic)
                    continue;

                // VelocityChange ignores mass, so every muscle gets the same velocity added
                // however heavy it is.
                muscle.rigidbody.AddForce(velocity, ForceMode.VelocityChange);
            }
        }

        // Keeps the capsule's root on the ground under the ragdoll, without dragging the ragdoll along with it.
        public void FollowRagdollRootHeight()
        {
            if (!Pawn.Blackboard.IsRagdollMode || PuppetMaster == null || PuppetMaster.muscles.Length == 0)
                return;

            Rigidbody root = View.PuppetRootRigidbody;
            if (root == null)
                return;

            // Only the height changes here; the capsule keeps its own x and z.
            Vector3 target = Pawn.transform.position;
            target.y = GroundHeightBelow(root.position);
            MovePawnKeepingRagdoll(target);
        }

        // The skeleton stays lying where the pawn died: it is no longer the pawn's body.
        public void OnSkeletonEnabled()
        {
            _isDetached = true;
            _isGettingUp = false;
        }

        private void FollowRagdollRoot()
        {
            if (!Pawn.Blackboard.IsRagdollMode || _isDetached || PuppetMaster == null || PuppetMaster.muscles.Length == 0)
                return;

            Rigidbody root = View.PuppetRootRigidbody;
            if (root == null)
                return;

            Vector3 rootPosition = root.position;
            MovePawnKeepingRagdoll(new Vector3(rootPosition.x, GroundHeightBelow(rootPosition), rootPosition.z));
        }

        private void MovePawnKeepingRagdoll(Vector3 target)
        {
            // Moves shorter than 0.001 units (0.000001 squared) are skipped.
            if ((Pawn.transform.position - target).sqrMagnitude < 0.000001f)
                return;

            // When the PuppetMaster sits on the pawn's own transform, moving the pawn would move
            // that transform too, so the root rigidbody's transform is the one preserved instead.
            Transform puppetRoot = PuppetMaster.transform != Pawn.transform ? PuppetMaster.transform : View.PuppetRootRigidbody.transform;
            Vector3 puppetPosition = puppetRoot.position;
            Quaternion puppetRotation = puppetRoot.rotation;

            Pawn.transform.position = target;
            if (Rigidbody != null)
                Rigidbody.position = target;

            // Only a child of the pawn moves with it, so only then does its world pose need
            // restoring.
            if (puppetRoot.IsChildOf(Pawn.transform))
                puppetRoot.SetPositionAndRotation(puppetPosition, puppetRotation);
        }

        private float GroundHeightBelow(Vector3 position)
        {
            // The ray starts 0.5 above the root so ground level with or just above it is still
            // found. The extra 0.5 of length keeps the reach below the root at
            // groundCheckDistance; a distance of 2 casts 2.5.
            Vector3 origin = position + Vector3.up * 0.5f;
            float nearest = float.PositiveInfinity;
            float height = position.y;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, _settings.groundCheckDistance + 0.5f, _settings.groundLayers, QueryTriggerInteraction.Ignore))
            {
                // RaycastAll returns hits in no set order, so the nearest is picked here. The
                // pawn's own colliders, including the ragdoll under it, are excluded. With no hit
                // the height stays at position.y.
                if (hit.distance < nearest && !hit.collider.transform.IsChildOf(Pawn.transform))
                {
                    nearest = hit.distance;
                    height = hit.point.y + _settings.groundOffset;
                }
            }

            return height;
        }

        private void StartGetUp()
        {
            if (!CanGetUp())
                return;

            _isGettingUp = true;
            _getUpStartTime = Time.time;

            // Snaps the capsule under the ragdoll once more before the get-up animation starts.
            FollowRagdollRoot();

            ViewStateRagdoll viewState = View.StateMachine.GetState<ViewStateRagdoll>();
            if (viewState != null)
                viewState.OnStartGetUp();

            Pawn.CmdOnRagdollGetUp();
        }
        #endregion

        #region Input
        private void HandleGetUpInput(bool pressed, InputProvider input)
        {
            if (pressed)
                StartGetUp();
        }

        private void HandleRagdollInput(bool pressed, InputProvider input)
        {
            // Only the pawn with authority acts on this input.
            if (!pressed || !Pawn.HasAuthority)
                return;

            // In this state the same input means get up, and it is ignored until CanGetUp allows
            // it.
            if (Controller.CurrentState == this)
            {
                StartGetUp();
                return;
            }

            // Ragdoll can be entered by input only from move/jump, while alive and not
            // input-locked.
            if (Controller.CurrentState is ControllerStateMoveJump && !Pawn.IsDead && Pawn.InputLock <= 0)
                Controller.EnqueueTransition<ControllerStateRagdoll>();
        }
        #endregion
    }
}
