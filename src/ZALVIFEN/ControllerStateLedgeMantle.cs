using UnityEngine;

namespace ZALVIFEN
{
	/// <summary>
	/// Lifts the pawn from an airborne jump onto a detected ledge. For the whole move the body is
	/// kinematic and its collider is off. It hands back to the default state once _movementT
	/// reaches _movementTime.
	/// </summary>
	[LinkedState(typeof(ViewStateLedgeMantle))]
	public class ControllerStateLedgeMantle : ControllerState
	{
		[Header("Detection")]
		[SerializeField] private LayerMask _ledgeDetectionMask;

		[Header("Stamina")]
		[SerializeField, Range(0.0f, 1.0f)] private float _staminaDrainPercentage = 0.5f;

		[SerializeField, Tooltip("The height from the character's pivot to cast the wall detection ray.")]
		private float _wallCheckHeight = 1.0f;

		[SerializeField, Tooltip("The distance forward to check for a wall.")]
		private float _wallCheckDistance = 0.8f;

		[SerializeField, Tooltip("The distance downward to check for a ledge surface.")]
		private float _ledgeCheckDistance = 2.0f;

		[SerializeField, Tooltip("How far from the wall's edge to offset the character during the mantle.")]
		private float _ledgeEdgeOffset = 0.3f;

		[SerializeField, Tooltip("An offset applied to the clearance check capsule, allowing for manual adjustments.")]
		private Vector3 _clearanceCheckOffset = Vector3.zero;

		[SerializeField, Tooltip("The minimum dot product between movement direction and forward direction to be considered for a mantle. Prevents mantling while moving backwards.")]
		private float _minForwardAlignment = 0.1f;

		[Header("Movement")]
		[SerializeField, Tooltip("How far apart the hands should be on the ledge.")]
		private float _handSeparation = 0.4f;
		[SerializeField] private float _movementTime = 0.5f;
		[SerializeField] private AnimationCurve _interpCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
		[SerializeField] private AnimationCurve _movementFwd = AnimationCurve.Linear(0, 0, 1, 1);
		[SerializeField] private AnimationCurve _movementUp = AnimationCurve.Linear(0, 0, 1, 1);

		[Header("Debug")]
		private float _movementT = 0.0f;
		private Vector3 _startPos;
		private Vector3 _forwardDisplacement;
		private Vector3 _upwardDisplacement;
		private Rigidbody _targetRigidbody;
		private Vector3 _targetRigidbodyLastPosition;
		private Vector3 _ledgePoint;
		private Vector3 _ledgeForward;

		/// <summary>
		/// Turns true once the fixed-step time reaches _movementTime. The clamp in FixedUpdateState
		/// holds it there.
		/// </summary>
		public bool IsMantleComplete => _movementT >= _movementTime;

		/// <summary>
		/// Entry needs forward input, no crouch, a MoveJump source state that is not grounded, and
		/// a detected ledge. The ledge data is cached only when every check passes.
		/// </summary>
		public override bool CheckEnterTransition(IState fromState)
		{
			// Check stamina

			if (Controller.Pawn.Blackboard.Stamina <= 0.0f || Controller.Pawn.Blackboard.Stamina < _staminaDrainPercentage * Controller.Pawn.Blackboard.Stamina)
			{
				return false;
			}

			// Check forward input

			if (Controller.InputProvider.Get3DMoveInput().z < 0.1f)
			{
				return false;
			}

			// Check crouching state

			if (Controller.Pawn.Blackboard.IsCrouching)
			{
				return false;
			}

			// Check in air

			if (fromState is ControllerStateMoveJump moveJumpState
				&& !moveJumpState.GroundingComponent.IsGrounded
				&& DetectLedge(out LedgeDetectionResult result))
			{
				// Transition into ledge mantle

				_ledgePoint = result.LedgePoint;
				// EnterState reads these cached values, so they must be set before returning true.
				_ledgeForward = result.LedgeForward;
				_targetRigidbody = result.TargetRigidbody;

				return true;
			}

			return false;
		}

		/// <summary>
		/// Casts a forward wall ray, then a downward ledge ray. If the ledge ray misses, the wall
		/// collider's top is used instead. Two path rays and a capsule overlap come last, and true
		/// is returned only when both the path and the capsule are clear.
		/// </summary>
		private bool DetectLedge(out LedgeDetectionResult result)
		{
			result = default;

			Vector3 rayOrigin = Controller.transform.position;
			Vector3 forwardDir = Controller.transform.forward;
			result.WallRayOrigin = rayOrigin + Vector3.up * _wallCheckHeight;

			Vector3 horizontalMoveDir = new Vector3(Rigidbody.linearVelocity.x, 0, Rigidbody.linearVelocity.z);

			// A zero horizontal velocity normalizes to zero and gives a dot of 0, which fails the
			// default 0.1. With 0.1, movement more than about 84 degrees off facing is rejected.
			if (Vector3.Dot(horizontalMoveDir.normalized, forwardDir) < _minForwardAlignment)
			{
				// Guard against mantling while moving backwards
				return false;
			}

			result.DidHitWall = Physics.Raycast(result.WallRayOrigin, forwardDir, out result.WallHit, _wallCheckDistance, _ledgeDetectionMask, QueryTriggerInteraction.Ignore);

			if (result.DidHitWall)
			{
				// The origin is moved past the wall face into the ledge and raised by the check
				// distance. Example: hit (0,1,0.8), normal (0,0,-1), offset 0.3 and distance 2
				// give (0,3,1.1).
				result.LedgeRayOrigin =
					// Wall hit point with edge offset
					result.WallHit.point + (-result.WallHit.normal * _ledgeEdgeOffset)
					// Add the check height for the ledge check
					+ (Vector3.up * _ledgeCheckDistance);

				// The ray is twice the rise, so it reaches as far below the wall hit's height as
				// it starts above it. With 2, it spans y 3 down to -1.
				result.LedgeRayLength = _ledgeCheckDistance * 2.0f;

				result.DidHitLedge = Physics.Raycast(result.LedgeRayOrigin, Vector3.down, out result.LedgeHit, result.LedgeRayLength, _ledgeDetectionMask, QueryTriggerInteraction.Ignore);

				if (!result.DidHitLedge)
				{
					// If we didn't find a ledge, check if the wall itself is a ledge
					// Cache the Y position of the wall's top
					float wallTopY = result.WallHit.collider.bounds.max.y;

					// If the ledge is higher than the check ray origin then we know we
					// don't want to mantle
					if (wallTopY > result.LedgeRayOrigin.y)
					{
						return false;
					}

					result.LedgeHit.point = new Vector3(result.LedgeRayOrigin.x, wallTopY, result.LedgeRayOrigin.z);
					result.LedgeHit.normal = Vector3.up;
					result.DidHitLedge = true;
				}

				if (result.DidHitLedge)
				{
					// Check clearance above the ledge

					float playerCapsuleHeight = Controller.Pawn.CapsuleCollider.height;
					result.ClearanceCapsuleRadius = Controller.Pawn.CapsuleCollider.radius;

					Vector3 colliderLocalOffset = Controller.Pawn.CapsuleCollider.center;

					// The stand position is one capsule radius past the ledge point into the
					// ledge. The collider's local centre and the manual offset are also added.
					Vector3 ledgeStandPosition = result.LedgeHit.point
						+ (-result.WallHit.normal * result.ClearanceCapsuleRadius)
						+ colliderLocalOffset
						+ _clearanceCheckOffset;

					// The end points are sphere centres, half the height minus the radius from the
					// middle. Example: height 2 and radius 0.5 put them 0.5 above and below.
					result.ClearanceCapsuleStart = ledgeStandPosition
						+ Vector3.up * (playerCapsuleHeight * 0.5f - result.ClearanceCapsuleRadius);

					result.ClearanceCapsuleEnd = ledgeStandPosition
						- Vector3.up * (playerCapsuleHeight * 0.5f - result.ClearanceCapsuleRadius);

					float clearanceZ = result.ClearanceCapsuleEnd.y;

					// --- Connectivity path check ---
					// Two segments from player pos to ledge:
					//   Segment 1: vertical (player → clearance Z at current height)
					//   Segment 2: horizontal (vertical end → above the ledge landing point)

					Vector3 playerPos = rayOrigin; // same as Controller.transform.position

					// Segment 1: straight up from player to clearance Z
					Vector3 verticalStart = playerPos;
					// Rises from the pivot to the height of the capsule's lower sphere centre.
					Vector3 verticalEnd = new Vector3(playerPos.x, clearanceZ, playerPos.z);
					Vector3 verticalDir = verticalEnd - verticalStart;
					bool verticalClear = !Physics.Raycast(verticalStart, verticalDir.normalized, verticalDir.magnitude, _ledgeDetectionMask, QueryTriggerInteraction.Ignore);

					// Segment 2: horizontal at clearance Z over to the ledge landing point
					Vector3 horizontalStart = verticalEnd;
					Vector3 horizontalEnd = new Vector3(
						result.LedgeHit.point.x,
						clearanceZ,
						result.LedgeHit.point.z);
					Vector3 horizontalDir = horizontalEnd - horizontalStart;
					// Under 0.001 squared, about 0.03 units, the segment counts as clear. This
					// also avoids normalizing a near-zero vector.
					bool horizontalClear = horizontalDir.sqrMagnitude < 0.001f || !Physics.Raycast(horizontalStart, horizontalDir.normalized, horizontalDir.magnitude, _ledgeDetectionMask, QueryTriggerInteraction.Ignore);

					result.HasClearPath = verticalClear && horizontalClear;

					// HasClearance stays false when the path is blocked.
					if (result.HasClearPath)
					{
						// Use a non-rotating capsule because we are always aligning the character with the
						// ledge's forward vector
						result.HasClearance = !Physics.CheckCapsule(
							result.ClearanceCapsuleStart,
							result.ClearanceCapsuleEnd,
							result.ClearanceCapsuleRadius,
							_ledgeDetectionMask,
							QueryTriggerInteraction.Ignore);
					}
				}
			}

			if (result.HasClearPath && result.HasClearance)
			{
				result.LedgePoint = result.LedgeHit.point;
				// Points into the wall, away from the character.
				result.LedgeForward = -result.WallHit.normal;
				// Prefer wall's rigidbody; fall back to ledge surface's rigidbody (moving platforms)
				result.TargetRigidbody = result.WallHit.rigidbody ?? result.LedgeHit.rigidbody;
				result.FoundLedge = true;
			}

			return result.FoundLedge;
		}

		public override void EnterState(IState fromState)
		{
			base.EnterState(fromState);

			// Kinematic with no collider, so MovePosition can carry the pawn over the edge without
			// contacts.
			Controller.SetKinematic(true);
			Controller.ToggleCollider(false);

			if (fromState is ControllerStateMoveJump)
			{
				// Stamina is drained only on entry from MoveJump.
				controller.MoveJumpState.StaminaComponent?.ConsumeStaminaPercent(_staminaDrainPercentage);
			}

			// Ledge hand IK logic
			Vector3 ledgeRightDir = Vector3.Cross(Vector3.up, _ledgeForward).normalized;
			Vector3 rightIKPos = _ledgePoint + (ledgeRightDir * (_handSeparation / 2f));
			Vector3 leftIKPos = _ledgePoint - (ledgeRightDir * (_handSeparation / 2f));

			// Direct write to blackboard
			Controller.Pawn.Blackboard.LedgeRightHandIKPosition = rightIKPos;
			Controller.Pawn.Blackboard.LedgeLeftHandIKPosition = leftIKPos;

			float characterRadius = Controller.Pawn.CapsuleCollider.radius;

			// Sets the target one capsule radius past the ledge point, plus the manual offset.
			Vector3 targetOffset = (_ledgePoint + (_ledgeForward * characterRadius)) + _clearanceCheckOffset;

			// Setup mantle position with the offset applied
			Setup(targetOffset);
		}

		/// <summary>
		/// Splits the move into parts along the ledge forward and the pawn's up, so each can follow
		/// its own curve. Any sideways part is dropped. Example: delta (0.5,1.5,1), forward z and
		/// up y give 1 forward and 1.5 up, and the 0.5 on x is lost.
		/// </summary>
		private void Setup(Vector3 targetPos)
		{
			_movementT = 0.0f;
			_startPos = Controller.transform.position;

			Vector3 delta = targetPos - _startPos;

			_forwardDisplacement = _ledgeForward * Vector3.Dot(_ledgeForward, delta);
			_upwardDisplacement = Controller.transform.up * Vector3.Dot(Controller.transform.up, delta);

			// Cache the rigidbody's initial position so we can calculate the offset before moving begins
			if (_targetRigidbody != null)
			{
				// This is the baseline for the first platform delta.
				_targetRigidbodyLastPosition = _targetRigidbody.position;
			}
		}

		public override void FixedUpdateState()
		{
			base.FixedUpdateState();

			// Time advances only here. LateUpdateState re-applies the same t.
			_movementT = Mathf.Clamp(_movementT + Time.fixedDeltaTime, 0.0f, _movementTime);
			UpdateMantlePosition();
		}

		public override void LateUpdateState()
		{
			base.LateUpdateState();

			UpdateMantlePosition();
		}

		private void UpdateMantlePosition()
		{
			// If we have a target moving platform, apply its displacement to our start point
			// so the math remains relative to the platform
			if (_targetRigidbody != null && _targetRigidbody.gameObject.activeInHierarchy)
			{
				Vector3 currentPlatformPos = _targetRigidbody.position;

				// Calculate how far the platform moved this frame
				Vector3 platformDelta = currentPlatformPos - _targetRigidbodyLastPosition;

				// Apply that displacement to our start point
				_startPos += platformDelta;

				_targetRigidbodyLastPosition = currentPlatformPos;
			}

			float normalizedT = Mathf.Clamp01(_movementT / _movementTime);
			// The time curve remaps progress first. The forward and up curves then shape each axis
			// from that remapped value.
			float mappedKeyframeT = _interpCurve.Evaluate(normalizedT);

			float fwdProgress = _movementFwd.Evaluate(mappedKeyframeT);
			float upProgress = _movementUp.Evaluate(mappedKeyframeT);

			Vector3 newPos = _startPos
				+ (_forwardDisplacement * fwdProgress)
				+ (_upwardDisplacement * upProgress);

			Rigidbody.MovePosition(newPos);

			if (IsMantleComplete)
			{
				Controller.TransitionDefaultState();
			}
		}

		public override void ExitState(IState toState)
		{
			// Clears the hand targets so stale ledge positions are not left on the blackboard.
			Controller.Pawn.Blackboard.LedgeRightHandIKPosition = Vector3.zero;
			Controller.Pawn.Blackboard.LedgeLeftHandIKPosition = Vector3.zero;

			Controller.SetKinematic(false);
			Controller.ToggleCollider(true);

			_targetRigidbody = null;

			base.ExitState(toState);
		}

		/// <summary>
		/// Fields stay at their defaults past the step where detection stopped.
		/// </summary>
		private struct LedgeDetectionResult
		{
			public bool FoundLedge;
			public Vector3 LedgePoint;
			public Vector3 LedgeForward;
			public Rigidbody TargetRigidbody;
			public Vector3 WallRayOrigin;
			public bool DidHitWall;
			public RaycastHit WallHit;
			public bool HasClearance;
			public Vector3 ClearanceCapsuleStart;
			public Vector3 ClearanceCapsuleEnd;
			public float ClearanceCapsuleRadius;
			public Vector3 LedgeRayOrigin;
			public float LedgeRayLength;
			public bool DidHitLedge;
			public RaycastHit LedgeHit;
			public bool HasClearPath;
		}
	}
}
