/*
 * Builds and owns the grounding, ride height, platform ride, movement, stamina, jump, vision, prop
 * interaction and noise caster components that on-foot movement runs on. Each is created once and
 * registered with AddComponent, and later components receive earlier ones through Initialize, so
 * creation order matters. Entering the state turns physics and collision back on before the base
 * entry runs. Each fixed step keeps the pawn upright, and every exit check asks the controller to
 * queue a transition to the ledge mantle state.
 */
using UnityEngine;

namespace ZALVIFEN
{
	[LinkedState(typeof(ViewStateMoveJump))]
	public class ControllerStateMoveJump : ControllerState
	{
		[SerializeField] private ControllerGroundingComponent.Settings _groundingSettings;
		[SerializeField] private ControllerRideHeightComponent.Settings _rideHeightSettings;
		[SerializeField] private ControllerPlatformRideComponent.Settings _platformComponentSettings;
		[SerializeField] private ControllerMovementComponent.Settings _movementSettings;
		[SerializeField] private ControllerJumpComponent.Settings _jumpSettings;
		[SerializeField] private PawnVisionComponent.Settings _visionSettings;
		[SerializeField] private PawnPropInteractionComponent.Settings _propInteractionSettings;
		[SerializeField] private PawnNoiseCasterComponent.Settings _noiseCasterSettings;
		[SerializeField] private ControllerStaminaComponent.Settings _staminaSettings;

		private ControllerMovementComponent _movementComponent;
		private ControllerStaminaComponent _staminaComponent;
		private ControllerGroundingComponent _groundingComponent;
		private ControllerRideHeightComponent _rideHeightComponent;
		private ControllerPlatformRideComponent _platformComponent;
		private ControllerJumpComponent _jumpComponent;
		private PawnVisionComponent _visionComponent;
		private PawnPropInteractionComponent _propInteractionComponent;
		private PawnNoiseCasterComponent _noiseCasterComponent;

		public ControllerMovementComponent MovementComponent => _movementComponent;
		public ControllerStaminaComponent StaminaComponent => _staminaComponent;
		public ControllerGroundingComponent GroundingComponent => _groundingComponent;
		public ControllerRideHeightComponent RideHeightComponent => _rideHeightComponent;
		public ControllerPlatformRideComponent PlatformComponent => _platformComponent;
		public ControllerJumpComponent JumpComponent => _jumpComponent;
		public PawnVisionComponent VisionComponent => _visionComponent;
		public PawnPropInteractionComponent PropInteractionComponent => _propInteractionComponent;
		public PawnNoiseCasterComponent NoiseCasterComponent => _noiseCasterComponent;

		public ControllerGroundingComponent.Settings GroundingSettings => _groundingSettings;
		public ControllerRideHeightComponent.Settings RideHeightSettings => _rideHeightSettings;
		public ControllerPlatformRideComponent.Settings PlatformComponentSettings => _platformComponentSettings;

		/// <summary>
		/// Unity calls this when inspector values change. For example, with rideHeight 1.0 and
		/// rayToGroundLength 0.8, the length becomes 1.01; a length already at 1.5 is kept.
		/// </summary>
		protected virtual void OnValidate()
		{
			// Ensure rayToGroundLength is always at least rideHeight + 0.01f
			_groundingSettings.rayToGroundLength = Mathf.Max(
				_groundingSettings.rayToGroundLength,
				_rideHeightSettings.rideHeight + 0.01f);
		}

		/// <summary>
		/// Public and safe to call repeatedly: the null checks make later calls no-ops, so the same
		/// instances persist. The polymorph state also calls this and reuses these instances.
		/// </summary>
		public void InitializeComponents()
		{
			// Grounding comes first because ride height, platform ride, movement and jump all take
			// it in Initialize.
			if (_groundingComponent == null)
			{
				// Grounding
				_groundingComponent = new ControllerGroundingComponent();
				_groundingComponent.Initialize(this, _groundingSettings);
				AddComponent(_groundingComponent);
			}

			if (_rideHeightComponent == null)
			{
				// Ride Height
				_rideHeightComponent = new ControllerRideHeightComponent();
				_rideHeightComponent.Initialize(this, _rideHeightSettings, _groundingComponent);
				AddComponent(_rideHeightComponent);
			}

			if (_platformComponent == null)
			{
				// Platform Ride
				_platformComponent = new ControllerPlatformRideComponent();
				_platformComponent.Initialize(this, _platformComponentSettings, _groundingComponent);
				AddComponent(_platformComponent);
			}

			// Must follow ride height, which it receives as a dependency.
			if (_movementComponent == null)
			{
				// Movement
				_movementComponent = new ControllerMovementComponent();
				_movementComponent.Initialize(this, _movementSettings, _groundingComponent, _rideHeightComponent);
				AddComponent(_movementComponent);
			}

			if (_staminaComponent == null)
			{
				// Stamina
				_staminaComponent = new ControllerStaminaComponent();
				_staminaComponent.Initialize(this, _staminaSettings);
				AddComponent(_staminaComponent);
			}

			// Jump depends on grounding, ride height and movement, so it is created after all
			// three.
			if (_jumpComponent == null)
			{
				// Jump
				_jumpComponent = new ControllerJumpComponent();
				_jumpComponent.Initialize(this, _jumpSettings, _groundingComponent, _rideHeightComponent, _movementComponent);
				AddComponent(_jumpComponent);
			}

			if (_visionComponent == null)
			{
				// Vision
				_visionComponent = new PawnVisionComponent();
				_visionComponent.Initialize(this, _visionSettings);
				AddComponent(_visionComponent);
			}

			// Takes the vision component, so vision must already exist.
			if (_propInteractionComponent == null)
			{
				// Prop Interaction
				_propInteractionComponent = new PawnPropInteractionComponent();
				_propInteractionComponent.Initialize(this, _visionComponent, _propInteractionSettings);
				AddComponent(_propInteractionComponent);
			}

			if (_noiseCasterComponent == null)
			{
				// Noise Caster
				_noiseCasterComponent = new PawnNoiseCasterComponent();
				_noiseCasterComponent.Initialize(this, _noiseCasterSettings);
				AddComponent(_noiseCasterComponent);
			}
		}

		public override void EnterState(IState fromState)
		{
			// Runs on every entry. After the first call it only confirms the components exist, so
			// their state carries over between entries.
			InitializeComponents();

			// The previous state may have disabled collision so ensure we turn it back on when entering this state
			Controller.SetKinematic(false);
			Controller.ToggleCollider(true);

			base.EnterState(fromState);
		}

		public override void ExitState(IState toState)
		{
			base.ExitState(toState);
		}

		public override void FixedUpdateState()
		{
			base.FixedUpdateState();

			// A dot product below 0.999 means up is tilted more than about 2.6 degrees from world
			// up.
			if (Vector3.Dot(transform.up, Vector3.up) < 0.999f)
			{
				// Keeps only the heading. A rotation of (10, 90, 5) becomes (0, 90, 0).
				Quaternion rot = Quaternion.Euler(0, Pawn.transform.rotation.eulerAngles.y, 0);
				Pawn.transform.rotation = rot;
			}
		}

		public override bool CheckEnterTransition(IState fromState)
		{
			// Dead pawns are refused; in every other case entry is accepted.
			if (Pawn.IsDead) return false;

			return true;
		}

		public override void CheckExitTransition()
		{
			// The request is queued on every exit check, regardless of the current situation.
			Controller.EnqueueTransition<ControllerStateLedgeMantle>();
		}
	}
}
