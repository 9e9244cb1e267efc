using System;
using Mirror;
using UnityEngine;
using FMODUnity;

namespace ZALVIFEN
{
	[RequireComponent(typeof(Rigidbody))]
	public class SimpleRigidbodyController : NetworkBehaviour
	{
		[Header("Movement Settings")]
		[SerializeField] private float moveSpeed = 3.0f;
		[SerializeField] private float sprintSpeed = 5.0f; // Sprint speed
		[SerializeField] protected float rotationSpeed = 10.0f;
		[SerializeField] private float acceleration = 50f; // How fast player accelerates to full speed
		[SerializeField] private float deceleration = 60f; // How fast player stops
		[SerializeField] private float airControlMultiplier = 0.3f; // How much control in the air (0-1)

		[Header("Jump Settings")]
		[SerializeField] protected float jumpForce = 5.0f;
		[SerializeField] private float jumpDelay = 0.2f;
		[SerializeField] private float landDelay = 0.2f; // Delay after landing before player can move
		[SerializeField] private float jumpBufferTime = 0.15f; // Jump buffer time in seconds
		
		[Header("Ride Height (Floating Capsule)")]
		[SerializeField] private float rideHeight = 0.5f;
		[SerializeField] private float rayToGroundOffset = 0.1f;
		[SerializeField] private float rayToGroundLength = 1.5f;
		[SerializeField] private float sphereCastRadius = 0.25f;
		[SerializeField] private LayerMask groundLayer = ~0;
		[SerializeField] private float rideSpringStrength = 50f;
		[SerializeField] private float rideSpringDamper = 5f;
		
		[Header("References")]
		[SerializeField] private Animator animator; // Assigned in inspector

		[Header("Audio")]
		[SerializeField] private EventReference jumpSfx;
		[SerializeField] private EventReference landingSfx;
		
		[SerializeField] private float directionDotThreshold = 0.0f;

		protected Rigidbody _rigidbody;
		protected bool hasMovementInput;
		protected Vector3 currentMoveInput = Vector3.zero;
		private bool isSprinting;
		protected bool isGrounded;
		private RaycastHit rayHit;
		protected float landTime;
		protected Vector3 targetFacingDirection = Vector3.forward;
		protected Vector3 lookDirection = Vector3.forward;
		protected bool shouldMaintainHeight = true;
		protected Vector3 goalVelocity = Vector3.zero;
		private Coroutine jumpDelayCoroutine;
		private float jumpBufferedTime = -1f;
		private bool wasGroundedLastFrame;
		
		// Events
		public Action<bool> OnGroundedChanged;
		public Action<Vector3> OnJump;

		public bool IsGrounded => isGrounded;
		public Rigidbody Rigidbody => _rigidbody;
		public Vector3 Velocity => goalVelocity;
		
		public float MoveSpeed { get => moveSpeed; set => moveSpeed = value; }
		public float JumpForce { get => jumpForce; set => jumpForce = value; }
		public float Acceleration { get => acceleration; set => acceleration = value; }
		public float Deceleration { get => deceleration; set => deceleration = value; }
		public Animator Animator { get => animator; set => animator = value; }

		protected virtual void Awake()
		{
			_rigidbody = GetComponent<Rigidbody>();
		}
		
		public override void OnStartServer()
		{
			base.OnStartServer();
			
			// Initialize grounded state on server
			if (RaycastToGround())
			{
				isGrounded = rayHit.distance <= rideHeight * 1.3f;
			}
			wasGroundedLastFrame = isGrounded;
			
			// Sync initial state to all clients
			RpcSetGrounded(isGrounded);
		}
		
		public override void OnStartClient()
		{
			base.OnStartClient();
			
			UpdateAnimatorGrounded(isGrounded);
			UpdateAnimatorMoving(hasMovementInput);
			
			// Initialize animator speed
			float currentSpeed = isSprinting ? sprintSpeed : moveSpeed;
			if (animator != null)
			{
				animator.SetFloat("Speed", currentSpeed);
			}
		}
		
		private void Update()
		{
			// Update Turn animator parameter based on angular velocity
			// Angular velocity for Y-axis determines turn direction and intensity
			if (animator != null && _rigidbody != null)
			{
				// Y-axis rotation is turning left/right
				float turnValue = _rigidbody.angularVelocity.y / rotationSpeed;
				// Clamp to -1 to 1 range for animator
				turnValue = Mathf.Clamp(turnValue, -1f, 1f);
				animator.SetFloat("Turn", turnValue);
			}
		}

		private void FixedUpdate()
		{
			// Only process physics on server - clients receive results via RPCs
			if (!isServer)
				return;
				
			if (_rigidbody == null) return;
			
			bool raycastHit = RaycastToGround();
			
			// Safety check: If raycast hit our own rigidbody, ignore it (prevents self-collision issues)
			if (raycastHit && rayHit.rigidbody == _rigidbody)
			{
				Debug.LogWarning("Raycast hitting itself");
				raycastHit = false; // Treat as not hitting ground
			}
			
			// Update grounded state
			// Using a distance threshold
			wasGroundedLastFrame = isGrounded;
			isGrounded = raycastHit && rayHit.distance <= rideHeight * 1.3f;
			
			// Sync grounded state to all clients when it changes
			if (wasGroundedLastFrame != isGrounded)
			{
				RpcSetGrounded(isGrounded);
				// Trigger local event for server
				OnGroundedChanged?.Invoke(isGrounded);
				
				// Check for landing
				if (isGrounded && !wasGroundedLastFrame)
				{
					landTime = Time.time;
					
					// Play landing sound
					if (!landingSfx.IsNull)
					{
						// Single RPC covers both server and clients (Mirror handles server too)
						RpcPlayLandingSound();
					}
					
					// Check jump buffer
					if (jumpBufferedTime > 0 && Time.time - jumpBufferedTime <= jumpBufferTime)
					{
						jumpBufferedTime = -1f;
						ExecuteJump();
					}
				}
			}

			// Maintain height logic
			// Height maintenance is disabled after a jump and re-enabled once falling
			if (_rigidbody.linearVelocity.y < 0)
			{
				shouldMaintainHeight = true;
			}

			if (raycastHit && shouldMaintainHeight)
			{
				MaintainHeight();
			}

			ApplyMovement();
		}

		// Virtual method to be overridden by subclasses for custom movement
		protected virtual void ApplyMovement()
		{
			Vector3 moveDirection = CalculateMoveDirection();
			
			if (hasMovementInput && moveDirection.sqrMagnitude > 0.01f)
			{
				targetFacingDirection = moveDirection.normalized;
			}
			
			// Check if recently landed (landing delay for player)
			bool inLandDelay = isGrounded && (Time.time - landTime < landDelay);
			
			// Determine target speed (don't overwrite the field!)
			float currentMoveSpeed = isSprinting ? sprintSpeed : moveSpeed;
			
			Vector3 goal;
			if (isGrounded && hasMovementInput && !inLandDelay)
			{
				// Check if dot between target direction and facing direction is greater than threshold
				if (Vector3.Dot(_rigidbody.rotation * Vector3.forward, targetFacingDirection) > directionDotThreshold)
				{
					goal = targetFacingDirection * currentMoveSpeed;
				}
				else
				{
					goal = Vector3.zero;
				}
			}
			else if (!isGrounded && hasMovementInput)
			{
				goal = moveDirection * currentMoveSpeed;
			}
			else
			{
				goal = Vector3.zero;
			}
			
			float accel = hasMovementInput ? acceleration : deceleration;
			if (!isGrounded)
			{
				accel *= airControlMultiplier;
			}
			
			goalVelocity = Vector3.MoveTowards(goalVelocity, goal, accel * Time.fixedDeltaTime);
			
			Vector3 unitVelocityVec = _rigidbody.linearVelocity;
			_rigidbody.linearVelocity = new Vector3(goalVelocity.x, unitVelocityVec.y, goalVelocity.z);
			
			// Handle Rotation
			if (targetFacingDirection.sqrMagnitude > 0.01f)
			{
				Quaternion targetRotation = Quaternion.LookRotation(targetFacingDirection);
				Quaternion norm = targetRotation * Quaternion.Inverse(_rigidbody.rotation);
				norm.ToAngleAxis(out float angle, out Vector3 axis);
				
				if (angle > 180f) angle -= 360f;
				
				_rigidbody.angularVelocity = axis * (angle * Mathf.Deg2Rad * rotationSpeed);
			}
		}
		
		protected Vector3 CalculateMoveDirection()
		{
			Vector3 forward = lookDirection;
			forward.y = 0f;
			forward.Normalize();
			
			Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
			
			Vector3 moveDirection;
			if (currentMoveInput.magnitude > 0.1f)
			{
				moveDirection = (forward * currentMoveInput.z + right * currentMoveInput.x).normalized;
			}
			else
			{
				moveDirection = Vector3.zero;
			}
			return moveDirection;
		}
		
		private bool RaycastToGround()
		{
			// Sphere cast straight down from slightly above the player
			Vector3 raycastOrigin = _rigidbody.position + Vector3.up * rayToGroundOffset;
			return Physics.SphereCast(raycastOrigin, sphereCastRadius, Vector3.down, out rayHit, rayToGroundLength, groundLayer, QueryTriggerInteraction.Ignore);
		}
		
		private void MaintainHeight()
		{
			// Floating Capsule / Ride Height Logic
			Vector3 currentGravityDirection = Vector3.down;

			// World velocity
			Vector3 vel = _rigidbody.linearVelocity;
			
			// Ground velocity
			Vector3 otherVel = rayHit.rigidbody != null ? rayHit.rigidbody.linearVelocity : Vector3.zero;

			float currentVelocity = Vector3.Dot(currentGravityDirection, vel);
			float relativeVelocity = Vector3.Dot(currentGravityDirection, otherVel);

			float relativeVel = currentVelocity - relativeVelocity;

			float x = rayHit.distance - rideHeight;

			// Spring force: F = -k*x - c*v
			float force = (x * rideSpringStrength) - (relativeVel * rideSpringDamper);

			Vector3 rideSuspensionForce = -(Physics.gravity) * _rigidbody.mass + force * Vector3.down;
			
			_rigidbody.AddForce(rideSuspensionForce);
		}

		[Command]
		public void CmdSetMoveInput(Vector3 input)
		{
			SetMoveInput(input);
		}

		public void SetLookDirection(Vector3 direction)
		{
			lookDirection = direction;
		}
		
		public void Jump()
		{
			// Commands are accepted only from the client that owns this object
			CmdJump();
		}

		public void Use()
		{
			CmdUse();
		}

		[Command]
		private void CmdJump()
		{
			if (isGrounded)
			{
				ExecuteJump();
			}
			else
			{
				jumpBufferedTime = Time.time;
			}
		}

		[Command]
		private void CmdUse()
		{
			OnUse();
		}
		
		protected virtual void ExecuteJump()
		{
			RpcPlayJumpAnimation(transform.position);
			
			// Default implementation considers jumpDelay
			if (jumpDelay > 0)
			{
				if (jumpDelayCoroutine != null) StopCoroutine(jumpDelayCoroutine);
				jumpDelayCoroutine = StartCoroutine(JumpDelayCoroutine());
			}
			else
			{
				PerformJumpImmediate();
			}
		}

		private System.Collections.IEnumerator JumpDelayCoroutine()
		{
			yield return new WaitForSeconds(jumpDelay);
			PerformJumpImmediate();
		}

		private void PerformJumpImmediate()
		{
			if (_rigidbody != null && isGrounded)
			{
				shouldMaintainHeight = false;
				
				PerformJump();
				
				landTime = 0f;
				
				OnJump?.Invoke(transform.position);
			}
		}

		protected virtual void OnUse()
		{
			// Default no op
		}

		[Command]
		public void CmdSetSprinting(bool sprinting)
		{
			// The server has authority over movement,
			// so update the authoritative state on the server.
			SetSprinting(sprinting);
		}
		
		public bool TryJump()
		{
			// If on ground, execute immediately
			if (isGrounded)
			{
				ExecuteJump();
				return true;
			}
			
			// If not, buffer it
			jumpBufferedTime = Time.time;
			return false;
		}

		protected virtual void PerformJump()
		{
			_rigidbody.AddForce(Vector3.up * jumpForce, ForceMode.Impulse);
		}

		public void SetMoveInput(Vector3 input)
		{
			currentMoveInput = input;
			hasMovementInput = input.sqrMagnitude > 0.01f;
			
			// Sync animation state to all clients
			RpcSetAnimatorMoving(hasMovementInput);
		}

		public void SetSprinting(bool sprinting)
		{
			isSprinting = sprinting;
			
			// Sync to all clients
			RpcSetSprinting(sprinting);
			
			// Update animator immediately
			RpcUpdateAnimatorSpeed();
		}

		public void SetGrounded(bool grounded)
		{
			// Update grounded state and notify listeners when it changes
			if (isGrounded != grounded)
			{
				isGrounded = grounded;
				OnGroundedChanged?.Invoke(isGrounded);
			}
		}

		[ClientRpc]
		private void RpcSetSprinting(bool sprinting)
		{
			isSprinting = sprinting;
			
			// Update animator speed immediately
			float currentSpeed = isSprinting ? sprintSpeed : moveSpeed;
			if (animator != null)
			{
				animator.SetFloat("Speed", currentSpeed);
			}
		}

		[ClientRpc]
		private void RpcUpdateAnimatorSpeed()
		{
			UpdateAnimatorSpeed();
		}

		[ClientRpc]
		private void RpcSetGrounded(bool grounded)
		{
			// Sync grounded state from server to clients
			isGrounded = grounded;
			UpdateAnimatorGrounded(grounded);
		}
		
		[ClientRpc]
		private void RpcSetAnimatorMoving(bool isMoving)
		{
			// Sync animation state from server to clients
			UpdateAnimatorMoving(isMoving);
		}

		[ClientRpc]
		private void RpcPlayJumpAnimation(Vector3 position)
		{
			// Play jump animation on all clients
			if (animator != null)
			{
				animator.CrossFadeInFixedTime("Jump", 0.1f);
			}

			// Delay the sound to sync with animation
			StartCoroutine(PlayJumpSoundDelayed(position));
		}
		
		private System.Collections.IEnumerator PlayJumpSoundDelayed(Vector3 position)
		{
			yield return new WaitForSeconds(jumpDelay);
			
			if (!jumpSfx.IsNull && Service.Get<AudioManager>(out AudioManager audioManager))
			{
				audioManager.PlayEvent(jumpSfx, position, 1f, true, null, true);
			}
		}

		[ClientRpc]
		private void RpcPlayLandingSound()
		{
			if (Service.Get<AudioManager>(out AudioManager audioManager))
			{
				audioManager.PlayEvent(landingSfx, transform.position, 1f, true, null, true);
			}
		}
		
		private void UpdateAnimatorGrounded(bool grounded)
		{
			if (animator != null)
			{
				animator.SetBool("Ungrounded", !grounded);
			}
		}

		protected virtual void UpdateAnimatorMoving(bool isMoving)
		{
			if (animator != null)
			{
				animator.SetBool("Moving", isMoving);
				// Also update speed when moving state changes to ensure correct speed
				UpdateAnimatorSpeed();
			}
		}

		private void UpdateAnimatorSpeed()
		{
			float currentSpeed = isSprinting ? sprintSpeed : moveSpeed;
			if (animator != null)
			{
				animator.SetFloat("Speed", currentSpeed);
			}
		}

		private void OnDrawGizmosSelected()
		{
			Vector3 raycastOrigin = transform.position + Vector3.up * rayToGroundOffset;
			
			// Draw the sphere cast origin
			Gizmos.color = Color.red;
			Gizmos.DrawWireSphere(raycastOrigin, sphereCastRadius);

			// Draw the ground line with capsule radius
			DebugExtension.DrawCapsule(raycastOrigin, raycastOrigin + Vector3.down * rayToGroundLength, Color.yellow, sphereCastRadius);
			
			if (isGrounded)
			{
				Gizmos.color = Color.green;
				Gizmos.DrawWireSphere(rayHit.point, sphereCastRadius);
			}
		}
	}
}
