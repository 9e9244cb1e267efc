/*
 * Network state machine for the pawn's movement controller, which starts in the move-jump state
 * and returns to it by default. Forced and default transitions run only where the pawn has
 * authority, and each machine update polls the input provider first. On a server without authority
 * over the pawn, OnStartServer builds the grounding and platform-ride components. Each fixed step
 * on the server then runs ground checks and platform riding, and pushes dynamic bodies lying along
 * the pawn's goal velocity. A grounded pawn also presses down on any rigidbody it stands on. The
 * class also handles crouch capsule resizing, collider and kinematic toggles, and capsule point
 * helpers.
 */
using UnityEngine;

namespace ZALVIFEN
{
	public class PawnControllerStateMachine : NetworkStateMachine<ControllerState>
	{
		/// <summary>
		/// A static buffer shared by all instances for non-allocating overlap queries. It grows
		/// when a query fills it.
		/// </summary>
		private static Collider[] _collidersCache = new Collider[32]; // Cache for overlap checks
		/// <summary>
		/// Reused on each call so that every rigidbody gets at most one push per tick, even when
		/// several of its colliders overlap the probe.
		/// </summary>
		private static System.Collections.Generic.HashSet<Rigidbody> _processedRigidbodiesCache = new System.Collections.Generic.HashSet<Rigidbody>(); // Track processed rigidbodies

		[SerializeField] private Pawn _pawn;
		[SerializeField] private PawnView _view;

		[Header("Remote Client Forces")]
		[Tooltip("Offset for moving velocity to detect facing objects")]
		[SerializeField] private float _moveVelOffset = 0.2f;
		[Tooltip("Slightly larger radius to detect nearby objects")]
		[SerializeField] private float _moveColliderRadiusExpand = 0.1f;

		[SerializeField] private bool _forceDebugDraw;

		/// <summary>
		/// The capsule size captured in Awake, before any crouch resize, and used as the baseline
		/// by SetCapsuleHeight and the crouch handler.
		/// </summary>
		private float _originalCapsuleHeight;
		private Vector3 _originalCapsuleCenter;

		public override bool Weaved() => true;

		public Rigidbody Rigidbody => _pawn.Rigidbody;
		public CapsuleCollider CapsuleCollider => _pawn.CapsuleCollider;
		public InputProvider InputProvider => Pawn.InputProvider;
		public PawnView View => _view;
		public Pawn Pawn => _pawn;
		public ControllerStateMoveJump MoveJumpState { get; private set; }
		public ControllerGroundingComponent GroundingComponent { get; set; }
		public ControllerPlatformRideComponent PlatformComponent { get; set; }
		public ControllerJumpComponent JumpComponent => MoveJumpState.JumpComponent;
		public PawnVisionComponent VisionComponent => MoveJumpState.VisionComponent;
		public float OriginalCapsuleHeight => _originalCapsuleHeight;
		public Vector3 OriginalCapsuleCenter => _originalCapsuleCenter;

		public Vector3 LastGroundedPosition
		{
			// Falls back to the current transform position when there is no grounding component,
			// and in that case the setter does nothing.
			get => GroundingComponent != null ? GroundingComponent.LastGroundedPosition : transform.position;
			set
			{
				if (GroundingComponent != null)
					GroundingComponent.LastGroundedPosition = value;
			}
		}

		protected override void Awake()
		{
			base.Awake();

			MoveJumpState = GetState<ControllerStateMoveJump>();

			_originalCapsuleHeight = CapsuleCollider.height;
			_originalCapsuleCenter = CapsuleCollider.center;

			Pawn.Blackboard.OnCrouchStateChangedEvent += OnCrouchStateChanged;
		}

		public override void OnStartServer()
		{
			base.OnStartServer();

			// Only a server without authority over the pawn builds these components here;
			// otherwise they stay null unless they are assigned elsewhere.
			if (isServer && !Pawn.HasAuthority)
			{
				GroundingComponent = new ControllerGroundingComponent();
				GroundingComponent.Initialize(MoveJumpState, MoveJumpState.GroundingSettings);

				PlatformComponent = new ControllerPlatformRideComponent();
				PlatformComponent.Initialize(MoveJumpState, MoveJumpState.PlatformComponentSettings, GroundingComponent);
			}
		}

		private void OnDestroy()
		{
			Pawn.Blackboard.OnCrouchStateChangedEvent -= OnCrouchStateChanged;
		}

		protected override ControllerState GetInitialState()
		{
			return GetState<ControllerStateMoveJump>();
		}

		public void TransitionDefaultState()
		{
			// Copies without authority never queue transitions on their own.
			if (!Pawn.HasAuthority)
				return;

			EnqueueTransition<ControllerStateMoveJump>();
		}

		public void ForceTransitionDefaultState()
		{
			if (!Pawn.HasAuthority)
				return;

			ForceTransition<ControllerStateMoveJump>();
		}

		public override void ForceTransition(ControllerState newState)
		{
			if (!Pawn.HasAuthority)
				return;

			base.ForceTransition(newState);
		}

		public override void UpdateMachine()
		{
			// Input is polled before the base update so that states read this frame's input.
			if (InputProvider != null)
				InputProvider.UpdateInput();

			base.UpdateMachine();
		}

		private void FixedUpdate()
		{
			// The physics work in FixedUpdate and LateUpdate runs only on the server.
			if (!isServer)
				return;

			TickServerPhysics();
		}

		private void LateUpdate()
		{
			if (!isServer)
				return;

			if (PlatformComponent != null)
				PlatformComponent.HostPredictLateUpdate();
		}

		public void SetKinematic(bool isKinematic)
		{
			if (Rigidbody != null)
			{
				bool kinematicState = isKinematic;
				// The body and the hurtbox are touched only on a real change, so repeated calls
				// with the same value do nothing.
				if (Rigidbody.isKinematic != kinematicState)
				{
					Rigidbody.isKinematic = kinematicState;

					Pawn.Hurtbox.OnColliderEnabled();
				}
			}
		}
		/// <summary>
		/// The collider counts as enabled while it is solid, and disabling it turns it into a
		/// trigger rather than switching the component off.
		/// </summary>
		public bool IsColliderEnabled => !CapsuleCollider.isTrigger;

		public void ToggleCollider(bool isEnabled)
		{
			if (CapsuleCollider != null)
			{
				bool colliderState = !isEnabled;
				if (CapsuleCollider.isTrigger != colliderState)
				{
					CapsuleCollider.isTrigger = colliderState;

					Pawn.Hurtbox.OnColliderEnabled();
				}
			}
		}

		/// <summary>
		/// Resizes the capsule while keeping its bottom in place by lowering the centre by half the
		/// height lost. For example, with an original height of 2, a centre of (0,1,0) and a new
		/// height of 1.2, the difference is 0.8, the centre becomes (0,0.6,0), and the bottom stays
		/// at 0.
		/// </summary>
		public void SetCapsuleHeight(float newHeight)
		{
			float height = _originalCapsuleHeight - newHeight;

			CapsuleCollider.height = newHeight;

			Vector3 offset = _originalCapsuleCenter - new Vector3(0, (height * 0.5f), 0);
			CapsuleCollider.center = offset;
		}

		public CapsuleCollider GetActiveCapsuleCollider()
		{
			return CapsuleCollider;
		}

		public Vector3 GetCapsuleBottomPoint()
		{
			CapsuleCollider capsule = GetActiveCapsuleCollider();
			if (capsule == null)
				return Rigidbody.position;

			Vector3 localCenter = capsule.center;
			float localHeight = capsule.height;

			// The local bottom is the centre minus half the height along local up, and it is then
			// transformed to world space.
			Vector3 localBottom = localCenter - (Vector3.up * localHeight * 0.5f);

			return capsule.transform.TransformPoint(localBottom);
		}

		public Vector3 GetActiveCapsuleOrigin()
		{
			CapsuleCollider capsule = GetActiveCapsuleCollider();
			if (capsule == null)
				return Rigidbody.position;

			return capsule.transform.TransformPoint(capsule.center);
		}

		private void TickServerPhysics()
		{
			if (!isServer)
				return;

			// A pawn with no client connection gets no server physics tick.
			if (connectionToClient == null)
				return;

			if (GroundingComponent != null)
			{
				if (!Pawn.HasAuthority)
				{
					// for player pawns client does is handling this
					GroundingComponent.HandleGroundCheck();
				}

				// The downward push runs for any pawn that has a grounding component and is
				// grounded, whatever its authority.
				if (GroundingComponent.IsGrounded)
				{
					SvFixedUpdateGroundDownwardsForce();
				}
			}

			if (!Pawn.HasAuthority)
			{
				if (PlatformComponent != null)
					PlatformComponent.FixedUpdateComponent();

				TickRemoteMovementForces();
			}
		}

		private void SvFixedUpdateGroundDownwardsForce()
		{
			// Ragdolls and trigger capsules do not press on the ground.
			if (Pawn.Blackboard.IsRagdollMode)
				return;

			if (CapsuleCollider.isTrigger)
				return;

			RaycastHit groundHit = GroundingComponent.GroundHit;
			Rigidbody groundedBody = groundHit.rigidbody;
			if (groundedBody == null)
				return;

			float idealMass = Pawn.IdealMass;
			Vector3 downwardForce = Physics.gravity * idealMass;

			// Compares the body's speed against the force magnitude. With gravity (0,-9.81,0) and
			// an ideal mass of 80 the force magnitude is 784.8, so the push is applied unless the
			// body moves faster than that.
			if (groundedBody.linearVelocity.magnitude < downwardForce.magnitude)
			{
				// On the ridden platform, the force is applied at the stored platform offset,
				// taken in the platform's local space, instead of at the ray hit point.
				if (PlatformComponent != null && groundedBody == PlatformComponent.PlatformRigidbody)
				{
					Vector3 platformPoint = groundedBody.transform.TransformPoint(Pawn.Blackboard.PlatformOffsetPosition);
					groundedBody.AddForceAtPosition(downwardForce, platformPoint);
					return;
				}

				groundedBody.AddForceAtPosition(downwardForce, groundHit.point);
			}
		}

		private void TickRemoteMovementForces()
		{
			// Nothing is pushed unless the pawn is moving with an applying force of at least 0.01.
			if (!Pawn.Blackboard.IsMoving)
				return;

			if (Pawn.Blackboard.ApplyingForce < 0.01f)
				return;

			// Because values below 0.01 have already returned, the floor only raises forces
			// between 0.01 and 0.1. For example, 0.05 becomes 0.1.
			Vector3 velocity = Pawn.Blackboard.GoalVelocity * Mathf.Max(Pawn.Blackboard.ApplyingForce, 0.1f);
			
			Vector3 origin = CapsuleCollider.transform.TransformPoint(CapsuleCollider.center);
			float radius = CapsuleCollider.radius;
			float height = CapsuleCollider.height;
			Vector3 up = CapsuleCollider.transform.up;

			// The probe capsule is shifted along the velocity by at most _moveVelOffset and then
			// extended by half the connection's round-trip time, used as a distance. With an
			// offset of 0.2 and an rtt of 0.1, the shift is 0.25 along the velocity.
			Vector3 overlapVelocity = Vector3.ClampMagnitude(velocity, 1f) * _moveVelOffset;
			overlapVelocity += overlapVelocity.normalized * (float)connectionToClient.rtt * 0.5f;

			Vector3 offsetOrigin = origin + overlapVelocity;
			// The end points are the centres of the capsule's end spheres, which lie half the
			// height minus the radius from the middle.
			Vector3 top = offsetOrigin + (up * ((height * 0.5f) - radius));
			Vector3 bottom = offsetOrigin - (up * ((height * 0.5f) - radius));

			int size = Physics.OverlapCapsuleNonAlloc(top, bottom, radius + _moveColliderRadiusExpand, _collidersCache, MoveJumpState.GroundingSettings.groundingLayer, QueryTriggerInteraction.Ignore);
			// A full buffer may have dropped hits, so it is doubled for later queries, while this
			// query keeps only the hits that fit.
			if (size == _collidersCache.Length) // Check if array capacity reached
			{
				Debug.Log($"[PawnControllerStateMachine] colliders cache array capacity reached ({_collidersCache.Length}), doubling array size");
				System.Array.Resize(ref _collidersCache, _collidersCache.Length * 2);
			}

			for (int i = 0; i < size; i++)
			{
				Collider collider = _collidersCache[i];

				// Static and kinematic bodies are not pushed.
				if (collider.attachedRigidbody == null || collider.attachedRigidbody.isKinematic)
					continue;

				if (_processedRigidbodiesCache.Contains(collider.attachedRigidbody))
					continue;

				Vector3 closestPoint = collider.ClosestPoint(origin);
				Vector3 direction = (closestPoint - origin).normalized;

				// Only bodies in front of the movement are pushed, meaning a cosine above 0.1, or
				// within about 84 degrees of the velocity.
				bool directionMatches = Vector3.Dot(direction, velocity.normalized) > 0.1f;
				if (directionMatches)
				{
					// The push is the part of the velocity along the line to the closest point.
					Vector3 appliedForce = Vector3.Project(velocity, direction);

					float sqrVelocityMagnitude = collider.attachedRigidbody.linearVelocity.magnitude;
					float sqrForceMagnitude = appliedForce.magnitude;

					// Both values are plain magnitudes, not squared. The body is pushed only while
					// its speed is below the push magnitude.
					if (sqrVelocityMagnitude < sqrForceMagnitude)
						collider.attachedRigidbody.AddForceAtPosition(appliedForce, closestPoint);

					// The body is recorded even when no force was added, so its other colliders
					// are skipped for the rest of this tick.
					_processedRigidbodiesCache.Add(collider.attachedRigidbody);
				}
			}

			// Cleared at the end of the tick so that the next tick starts empty.
			if (size > 0 && _processedRigidbodiesCache.Count > 0)
				_processedRigidbodiesCache.Clear();
		}

		private void OnCrouchStateChanged(bool oldState, bool newState)
		{
			// The local player is skipped, while other copies resize from the synced crouch state.
			// For example, a height of 2 with a multiplier of 0.5 becomes 1.
			if (isLocalPlayer)
				return;

			SetCapsuleHeight(newState ? OriginalCapsuleHeight * MoveJumpState.RideHeightSettings.crouchColliderHeightMultiplier : OriginalCapsuleHeight);
		}

		private void OnDrawGizmos()
		{
			// Draws the push probe for debugging, but without the round-trip extension and with
			// the capsule ends at the full half height. The drawn shape can therefore differ from
			// the one the server tests.
			if (!_forceDebugDraw || !Application.isPlaying)
				return;

			if (!isLocalPlayer && !isServer)
				return;

			if (Pawn.Blackboard.ApplyingForce < 0.01f)
				return;

			Vector3 velocity = Pawn.Blackboard.GoalVelocity * Mathf.Max(Pawn.Blackboard.ApplyingForce, 0.1f);
			Vector3 origin = CapsuleCollider.transform.TransformPoint(CapsuleCollider.center);

			float radius = CapsuleCollider.radius;
			float height = CapsuleCollider.height;
			Vector3 up = CapsuleCollider.transform.up;

			DebugExtension.DrawArrow(origin, velocity, Color.yellow);

			Vector3 overlapVelocity = Vector3.ClampMagnitude(velocity, 1f) * _moveVelOffset;

			Vector3 offsetOrigin = origin + overlapVelocity;

			Vector3 top = offsetOrigin + (up * (height * 0.5f));
			Vector3 bottom = offsetOrigin - (up * (height * 0.5f));

			DebugExtension.DrawCapsule(top, bottom, Color.yellow, radius + _moveColliderRadiusExpand);

			int size = Physics.OverlapCapsuleNonAlloc(top, bottom, radius + _moveColliderRadiusExpand, _collidersCache, MoveJumpState.GroundingSettings.groundingLayer, QueryTriggerInteraction.Ignore);
			for (int i = 0; i < size; i++)
			{
				Collider collider = _collidersCache[i];

				if (collider.attachedRigidbody == null || collider.attachedRigidbody.isKinematic)
					continue;

				Vector3 closestPoint = collider.ClosestPoint(origin);
				Vector3 direction = (closestPoint - origin).normalized;

				Gizmos.color = Color.red;
				Gizmos.DrawWireSphere(closestPoint, 0.1f);

				Gizmos.color = Color.green;
				Gizmos.DrawLine(origin, closestPoint);

				DebugExtension.DrawArrow(closestPoint, direction * 0.5f);
			}
		}
	}
}
