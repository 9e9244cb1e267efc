using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Controller state responsible for performing a monster-style kick attack.
    /// Consists of casting, kick execution, and recovery phases.
    /// </summary>
    [LinkedState(typeof(ViewStateKick))]
    public class ControllerStateKick : ControllerState
    {
        [System.Serializable]
        public class Settings
        {
            public Mirror.NetworkIdentity kickHitboxPrefab;

            [Header("Kick Settings")]
            public float castDuration = 0.5f;
            /// <summary>
            /// The whole kick lasts castDuration plus recoveryDuration, 1.5 s by default.
            /// </summary>
            public float recoveryDuration = 1.0f;
            public float kickUpwardOffset = 1.0f;
            public float kickForce = 15f;
            public int kickDamage = 10;
            public int propDamage = 10;
            public bool forceRagdoll = true;
        }

        [SerializeField]
        private Settings _settings;

        // Shared components that need to persist between states
        private ControllerGroundingComponent _groundingComponent;
        private ControllerRideHeightComponent _rideHeightComponent;
        private ControllerPlatformRideComponent _platformComponent;
        private ControllerMovementComponent _movementComponent;

        public override bool Initialize<T>(T stateMachine)
        {
            if (!base.Initialize(stateMachine))
                return false;

            // The handler is subscribed for the component's lifetime, not per entry, because the
            // kick input must be heard in other states to enqueue this one. It is removed in
            // OnDestroy.
            if (InputProvider != null)
                InputProvider.OnKickE += HandleInputKick;

            return true;
        }

        protected override void OnDestroy()
        {
            if (InputProvider != null)
                InputProvider.OnKickE -= HandleInputKick;

            base.OnDestroy();
        }

        /// <summary>
        /// Initializes shared components and kick state.
        /// Locks movement input and starts the kick cycle.
        /// </summary>
        /// <param name="fromState">The state we are transitioning from.</param>
        public override void EnterState(IState fromState)
        {
            // Initialize shared components
            ControllerStateMoveJump moveJumpState = Controller.MoveJumpState;
            if (moveJumpState == null)
            {
                Debug.LogError(
                    $"[ControllerStateKick] {Pawn.name} MoveJumpState is not initialized"
                );
            }
            else
            {
                moveJumpState.InitializeComponents();

                if (_groundingComponent == null)
                {
                    _groundingComponent = moveJumpState.GroundingComponent;
                    AddComponent(_groundingComponent);
                }
                if (_rideHeightComponent == null)
                {
                    _rideHeightComponent = moveJumpState.RideHeightComponent;
                    AddComponent(_rideHeightComponent);
                }
                if (_platformComponent == null)
                {
                    _platformComponent = moveJumpState.PlatformComponent;
                    AddComponent(_platformComponent);
                }
                if (_movementComponent == null)
                {
                    _movementComponent = moveJumpState.MovementComponent;
                    AddComponent(_movementComponent);
                }
            }

            // Lock movement input during kick
            if (_movementComponent != null)
            {
                // InputLock is a counter. This increment is matched by the decrement in ExitState
                // under the same null check.
                _movementComponent.InputLock++;
            }

            base.EnterState(fromState);

            // Initialize kick timing
            startTime = Time.time;
            // Timing starts after base.EnterState. The kick fires on the first fixed step after
            // castDuration.
            performedKick = false;
        }

        /// <summary>
        /// Cleans up kick state and resets the camera look range.
        /// </summary>
        /// <param name="toState">The target state being transitioned to.</param>
        public override void ExitState(IState toState)
        {
            base.ExitState(toState);

            // unlock movement input

            if (_movementComponent != null)
            {
                _movementComponent.InputLock--;
            }

            // Fallback: ensure kick is performed if the full kick duration passed without it
            if (!performedKick && Time.time - startTime > _settings.castDuration + _settings.recoveryDuration)
            {
                // Sends the kick when the state ran its full length without one.
                Pawn.CmdPerformKick();
            }


            CameraManager.Instance.SetDefaultLookRange();
        }

        /// <summary>
        /// Input handler for kick.
        /// Queues transition from the move/jump state into kick state.
        /// </summary>
        private void HandleInputKick(bool kickInput, InputProvider input)
        {
            if (!kickInput)
            {
                return;
            }

            // cannot kick when climbing a ladder
            if (Controller.CurrentState is not ControllerStateMoveJump)
            {
                // Every state other than move/jump rejects the kick, this kick state included.
                return;
            }

            // Only queue transition if we're not already in kick state
            if (Controller.CurrentState != this)
            {
                Controller.EnqueueTransition<ControllerStateKick>();
            }
        }

        private float startTime;
        private bool performedKick;

        /// <summary>
        /// Fixed update that advances through kick state phases.
        /// Transitions: Casting → Kick Execution → Recovery → Back to Default.
        /// </summary>
        public override void FixedUpdateState()
        {
            base.FixedUpdateState();

            // With the defaults, the kick fires just after 0.5 s and the state returns to default
            // just after 1.5 s.
            float elapsed = Time.time - startTime;

            // Check if we should perform the kick (trigger at the end of casting)
            if (!performedKick && elapsed > _settings.castDuration)
            {
                performedKick = true;

                // Clients ask the server to kick. The host spawns the hitbox directly.
                if (!Pawn.isServer)
                {
                    Pawn.CmdPerformKick();
                }
                else
                {
                    SvPerformKick();
                }
            }

            // Check if kick animation should end
            if (elapsed > _settings.castDuration + _settings.recoveryDuration)
            {
                Controller.TransitionDefaultState();
            }
        }

        /// <summary>
        /// Server-side execution of the kick.
        /// Spawns the hitbox and applies forces/damage.
        /// </summary>
        [Mirror.ServerCallback]
        public void SvPerformKick()
        {
            if (!Mirror.NetworkServer.active)
            {
                return;
            }

            GameObject kickHitboxInstance = GameManager.SpawnNetworkPrefab(
                _settings.kickHitboxPrefab,
                Pawn.transform.position,
                Pawn.transform.rotation
            );

            // Tilts the aim up by kickUpwardOffset. For example, a level aim of (0,0,1) with an
            // offset of 1 gives (0,1,1), about 45° upward.
            kickHitboxInstance.transform.forward =
                Pawn.AimDirection + (Pawn.transform.up * _settings.kickUpwardOffset);
            kickHitboxInstance.transform.forward = kickHitboxInstance.transform.forward.normalized;

            var hitboxBase = kickHitboxInstance.GetComponent<HitboxBase>();
            // The Network-prefixed members are Mirror SyncVar setters, so those values reach
            // clients. The other fields are only set on the server instance.
            hitboxBase.Networkdamage = _settings.kickDamage;
            hitboxBase.propDamage = _settings.propDamage;
            hitboxBase.NetworkpushForce = _settings.kickForce;
            hitboxBase.forceRagdoll = _settings.forceRagdoll;
            hitboxBase.owner = Pawn.netIdentity;
        }
    }
}
