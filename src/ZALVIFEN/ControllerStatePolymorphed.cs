/*
 * Runs the pawn while polymorphed using the same component instances that the move/jump state
 * builds. It does not create its own components. On entry it makes sure those components exist,
 * adopts each one once, and stops interactable detection. It also makes the body kinematic,
 * disables the collider and switches off hand IK; exit reverses the physics and IK changes.
 */
namespace ZALVIFEN
{
	[LinkedState(typeof(ViewStatePolymorphed))]
	public class ControllerStatePolymorphed : ControllerState
	{
		private ControllerMovementComponent _movementComponent;
		private ControllerStaminaComponent _staminaComponent;
		private ControllerGroundingComponent _groundingComponent;
		private ControllerRideHeightComponent _rideHeightComponent;
		private ControllerPlatformRideComponent _platformComponent;
		private PawnVisionComponent _visionComponent;
		private PawnNoiseCasterComponent _noiseCasterComponent;

		public override void EnterState(IState fromState)
		{
			ControllerStateMoveJump moveJumpState = Controller.MoveJumpState;

			// Without the move/jump state this only logs an error and enters with no components.
			// The vision null check below covers that case.
			if (moveJumpState == null)
			{
				UnityEngine.Debug.LogError("[ControllerStatePolymorphed] " + Pawn.name + " MoveJumpState is not initialized");
			}
			else
			{
				// Ensure the shared sub-components are initialized on the controller
				moveJumpState.InitializeComponents();

				// Each field is set only once, so later entries do not register the same component
				// again.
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

			// Null only when the move/jump state was missing on the first entry.
			if (_visionComponent != null)
			{
				_visionComponent.CanFindInteractable = false;
			}

			Controller.SetKinematic(true);
			Controller.ToggleCollider(false);

			// Disable IK for the morph since we don't want to grab onto objects
			// while in polymorph
			View.StateMachine.HandIKComponent?.OnExitState(null);
		}

		public override void ExitState(IState toState)
		{
			Controller.SetKinematic(false);
			Controller.ToggleCollider(true);

			// Hand IK is re-enabled only after the base exit has run.
			base.ExitState(toState);

			// Re-enable IK when exiting polymorph
			View.StateMachine.HandIKComponent?.OnEnterState(null);
		}

		public override bool CheckEnterTransition(IState fromState)
		{
			// Same gate as the move/jump state: only a dead pawn is refused.
			if (Pawn.IsDead) return false;

			return true;
		}
	}
}
