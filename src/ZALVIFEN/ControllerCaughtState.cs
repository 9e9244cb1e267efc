/*
 * A controller state for a pawn held by an enemy's catch. OnCaught records the enemy by its
 * network id on every peer but forces the state only where the pawn has authority, and
 * ForceRelease clears the enemy and leaves the state. On entry the state borrows the move-jump
 * state's components and, with view authority, aims the camera at the enemy and narrows the look
 * range, which exit restores. It leaves when the enemy reference is gone or maxCaughtDuration has
 * passed.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    // Caught by an enemy's attack: the owner's view is turned onto the enemy and held there while the pawn
    // can still move and run, to break away before the hit lands. The enemy releases it, or the catch runs out.
    public class ControllerCaughtState : ControllerState
    {
        [System.Serializable]
        public class Settings
        {
            [Header("Camera")]
            public bool lookAtEnemy = true;
            [Tooltip("Height above the enemy's root the camera is turned to")]
            public float lookAtHeight = 1.5f;
            public float horizontalClampAngle = 45f;
            public float verticalClampAngle = 30f;

            [Header("Release")]
            [Tooltip("Seconds after which the pawn is let go if the enemy never releases it")]
            public float maxCaughtDuration = 5f;
        }

        [SerializeField] private Settings _settings;

        private ControllerMovementComponent _movementComponent;
        private ControllerStaminaComponent _staminaComponent;
        private ControllerGroundingComponent _groundingComponent;
        private ControllerRideHeightComponent _rideHeightComponent;
        private ControllerPlatformRideComponent _platformComponent;
        private PawnVisionComponent _visionComponent;
        private PawnNoiseCasterComponent _noiseCasterComponent;

        private uint _enemyNetId;
        private Transform _enemy;
        private float _enterTime;
        private bool _clampedLook;

        public uint EnemyNetId => _enemyNetId;
        public Transform Enemy => _enemy;

        public void OnCaught(uint enemyNetId)
        {
            _enemyNetId = enemyNetId;
            // If the id is not found the enemy stays null: the owner still enters the state, and
            // CheckExitTransition sends it to the default state on its next check.
            _enemy = GameManager.TryGetNetworkIdentityByNetId(enemyNetId, out NetworkIdentity identity) ? identity.transform : null;

            if (Pawn.HasAuthority)
                Controller.ForceTransition(this);
        }

        public void ForceRelease()
        {
            _enemyNetId = 0;
            _enemy = null;

            if (Controller.CurrentState == this)
                Controller.ForceTransitionDefaultState();
        }

        public override void EnterState(IState fromState)
        {
            ControllerStateMoveJump moveJumpState = Controller.MoveJumpState;
            if (moveJumpState == null)
            {
                Debug.LogError($"[ControllerCaughtState] {Pawn.name} MoveJumpState is not initialized");
            }
            else
            {
                // The components belong to the move-jump state, which must set them up first; the
                // null checks add each one to this state only on the first entry, not again on
                // later catches.
                moveJumpState.InitializeComponents();

                if (_movementComponent == null)
                {
                    _movementComponent = moveJumpState.MovementComponent;
                    AddComponent(_movementComponent);
                }

                if (_staminaComponent == null)
                {
                    _staminaComponent = moveJumpState.StaminaComponent;
                    AddComponent(_staminaComponent);
                }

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

                if (_visionComponent == null)
                {
                    _visionComponent = moveJumpState.VisionComponent;
                    AddComponent(_visionComponent);
                }

                if (_noiseCasterComponent == null)
                {
                    _noiseCasterComponent = moveJumpState.NoiseCasterComponent;
                    AddComponent(_noiseCasterComponent);
                }
            }

            base.EnterState(fromState);

            _enterTime = Time.time;

            // The camera is moved only for a pawn with view authority, and only when there is a
            // live enemy to look at.
            if (_settings.lookAtEnemy && _enemy != null && Pawn.HasViewAuthority && CameraManager.Instance != null)
            {
                // The target is lookAtHeight above the enemy's root, taken as a direction from the
                // pawn's look origin; _clampedLook records that the range was narrowed so
                // ExitState restores only what this state changed.
                Vector3 lookPoint = _enemy.position + Vector3.up * _settings.lookAtHeight;
                CameraManager.Instance.ForceLookAtDirection(lookPoint - Pawn.LookOrigin);
                CameraManager.Instance.SetClampLookRange(_settings.horizontalClampAngle, _settings.verticalClampAngle);
                _clampedLook = true;
            }
        }

        public override void ExitState(IState toState)
        {
            base.ExitState(toState);

            if (_clampedLook && CameraManager.Instance != null)
                CameraManager.Instance.SetDefaultLookRange();
            _clampedLook = false;

            _enemyNetId = 0;
            _enemy = null;
        }

        public override void CheckExitTransition()
        {
            // Unity's == also makes a destroyed enemy null. Example: entered at 10 s with the
            // default 5 s limit, the pawn is let go at 15 s even if the enemy never releases it.
            if (_enemy == null || Time.time - _enterTime >= _settings.maxCaughtDuration)
                Controller.TransitionDefaultState();
        }

        public override bool CheckEnterTransition(IState fromState)
        {
            // A dead, polymorphed or ragdolled pawn can't be caught.
            if (Pawn.IsDead || Pawn.IsPolymorphed)
                return false;

            return !Pawn.Blackboard.IsRagdollMode;
        }
    }
}
