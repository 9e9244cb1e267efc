/*
 * Drives a networked fish body that a pawn can steer. The local player's input events go to the
 * server through commands. The server turns the fish and applies sprint and slope forces in
 * FixedUpdate, while every instance runs its own ground check. Initialize subscribes the local
 * pawn's InputProvider and tells the server who controls the fish, which turns the FishMover's
 * auto-jumping off for a non-NPC pawn and on otherwise; ClearController undoes both. Jumps are
 * validated on the server, then an RPC plays the animation and sound on clients, and while the
 * pawn is polymorphed LateUpdate pins it above the fish.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
	public class PlayerFishMove : NetworkBehaviour
	{
		#region Variables
		[SerializeField]
		private FishMover fishMover;
		[SerializeField]
		private Transform groundCheckPoint;

		[Header("Sfx")]
		[SerializeField]
		private FMODUnity.EventReference jumpSfx;

		[Header("Animation")]
		[SerializeField] private TransformScaleAnimation jumpAnim;
		[SerializeField] private TransformScaleAnimation landAnim;

		[Header("Movement Settings")]
		[SerializeField]
		private float rotationSpeed = 180f;

		[SerializeField]
		private Vector3 followOffset = Vector3.up * 0.5f;

		[Header("Jump Settings")]
		[SerializeField]
		private float jumpForceUp = 8f;

		[SerializeField]
		private float jumpForceForward = 5f;

		[SerializeField]
		private float jumpCooldown = 0.5f;

		[Header("Slide Settings")]
		[SerializeField]
		private float sprintForce = 1000f;

		[SerializeField]
		private float maxSprintVelocity = 15f;

		[SerializeField]
		private float slopeForce = 500f;

		[SerializeField]
		private float maxTotalVelocity = 30f;

		[Header("Ground Detection")]
		[SerializeField]
		private LayerMask groundLayer = 1;

		[SerializeField]
		private float groundCheckDistance = 0.2f;

		[SerializeField]
		private float sphereCastGroundRadius = 0.2f;

		[Header("Voice Effects")]
		[SerializeField]
		private float voicePitch = 2f;

		[SerializeField]
		private float voiceWobbleAmplitude = 1f;

		private Rigidbody _rigidBody;
		/// <summary>
		/// Starting true means a fish that is grounded on its first check does not play the landing
		/// animation.
		/// </summary>
		private bool isGrounded = true;
		private InputProvider inputProvider;

		[SyncVar]
		private Pawn controllingPawn;

		public Pawn ControllingPawn => controllingPawn;
		public bool HasController => controllingPawn != null;

		private bool isJumping;
		/// <summary>
		/// Far in the past so the first jump always passes the cooldown check.
		/// </summary>
		private float lastJumpTime = -999f;
		private Vector3 currentMoveInput;
		private bool jumpInputPressed;

		/// <summary>
		/// The fish's own colliders, gathered in Awake, so both ground casts can skip them and the
		/// fish never counts itself as ground.
		/// </summary>
		private Collider[] selfColliders;
		/// <summary>
		/// One buffer shared by both ground casts; it grows by doubling when a cast fills it and
		/// its used entries are cleared after each use.
		/// </summary>
		private RaycastHit[] cachedGroundHits = new RaycastHit[16];
		private bool isSprintPressed;
		#endregion

		#region Unity Core
		private void Awake()
		{
			_rigidBody = GetComponent<Rigidbody>();

			if (fishMover == null)
			{
				fishMover = GetComponent<FishMover>();
			}

			if (groundCheckPoint == null)
			{
				groundCheckPoint = transform;
			}

			selfColliders = GetComponentsInChildren<Collider>();
		}

		public void Initialize(Pawn pawn)
		{
			// Set locally at once so the isLocalPlayer check below can run; the command then sets
			// the SyncVar on the server, and that server value is the one that replicates.
			controllingPawn = pawn;
			CmdSetHasController(pawn);

			if (controllingPawn != null)
			{
				if (controllingPawn.isLocalPlayer)
				{
					inputProvider = controllingPawn.GetComponent<InputProvider>();
					if (inputProvider != null)
					{
						inputProvider.OnMoveE += HandleInputMove;
						inputProvider.OnJumpE += HandleJumpInput;
						inputProvider.OnSprintE += HandleSprintInput;
					}
				}
			}
		}

		/// <summary>
		/// 清除控制者并从InputProvider取消注册。
		/// </summary>
		public void ClearController()
		{
			if (inputProvider != null)
			{
				inputProvider.OnMoveE -= HandleInputMove;
				inputProvider.OnJumpE -= HandleJumpInput;
				inputProvider.OnSprintE -= HandleSprintInput;
				inputProvider = null;
			}

			currentMoveInput = Vector3.zero;
			// The server keeps turning with the last input it received, so zero input is sent
			// before the controller is dropped.
			CmdHandleMovement(currentMoveInput);
			controllingPawn = null;
			CmdSetHasController(null);
		}

		private void OnDestroy()
		{
			if (inputProvider != null)
			{
				inputProvider.OnMoveE -= HandleInputMove;
				inputProvider.OnJumpE -= HandleJumpInput;
				inputProvider.OnSprintE -= HandleSprintInput;
			}
		}

		private void FixedUpdate()
		{
			CheckGrounded();

			if (isServer)
			{
				HandleMovement();
				HandleSliding();
			}
		}

		private void Update()
		{
			if (isClient && controllingPawn != null)
			{
				if (controllingPawn.Voice != null && controllingPawn.IsPolymorphed)
				{
					controllingPawn.Voice.SetPitchEffect(voicePitch);
					controllingPawn.Voice.SetWobbleEffect(voiceWobbleAmplitude);
				}
			}
		}

		private void LateUpdate()
		{
			if (controllingPawn != null && controllingPawn.IsPolymorphed)
			{
				// With the default offset the pawn sits 0.5 units above the fish, and this runs
				// after physics moved it this frame.
				controllingPawn.transform.position = transform.position + followOffset;
			}
		}
		#endregion

		#region Input Handling
		private void HandleInputMove(Vector3 moveInput, InputProvider input)
		{
			currentMoveInput = moveInput;
			CmdHandleMovement(currentMoveInput);
		}

		private void HandleJumpInput(bool jumpInput, InputProvider input)
		{
			// Only the press edge sends a command; holding the button sends nothing more until a
			// release resets jumpInputPressed.
			if (jumpInput && !jumpInputPressed)
			{
				jumpInputPressed = true;
				CmdPerformJump();
			}
			else if (!jumpInput)
			{
				jumpInputPressed = false;
			}
		}

		private void HandleSprintInput(bool sprintInput, InputProvider input)
		{
			// Both the local flag and the server flag are set, but only the server copy is read,
			// in HandleSliding.
			isSprintPressed = sprintInput;
			CmdSetSprint(sprintInput);
		}
		#endregion

		#region Movement
		private void HandleMovement()
		{
			if (_rigidBody == null)
			{
				return;
			}

			if (fishMover != null && fishMover.isGrabbed)
			{
				return;
			}

			// Without turn input the angular velocity is cleared so collisions cannot leave the
			// fish spinning.
			if (Mathf.Abs(currentMoveInput.x) < 0.01f)
			{
				_rigidBody.angularVelocity = Vector3.zero;
				return;
			}

			float rotationMultiplier = 1f;
			if (currentMoveInput.z > 0.01f) rotationMultiplier = 1.25f;
			else if (currentMoveInput.z < -0.01f) rotationMultiplier = 0.75f;

			// Example with defaults: x = 1, z = 1 gives multiplier 1.25, and at a fixed step of
			// 0.02 s the fish turns 1 × 180 × 1.25 × 0.02 = 4.5 degrees.
			float rotationAmount = currentMoveInput.x * rotationSpeed * rotationMultiplier * Time.fixedDeltaTime;

			// Working from the flattened forward gives a yaw-only target, and LookRotation with
			// Vector3.up also levels any pitch or roll; a fish pointing straight up or down has no
			// usable horizontal forward, so the turn is skipped.
			Vector3 horizontalForward = transform.forward;
			horizontalForward.y = 0;
			if (horizontalForward.sqrMagnitude > 0.001f)
			{
				horizontalForward.Normalize();
				Quaternion targetRotation = Quaternion.LookRotation(Quaternion.Euler(0, rotationAmount, 0) * horizontalForward, Vector3.up);
				_rigidBody.MoveRotation(targetRotation);
			}

			_rigidBody.angularVelocity = Vector3.zero;
		}
		#endregion

		#region Commands
		[Command(requiresAuthority = false)]
		private void CmdSetHasController(Pawn pawn)
		{
			controllingPawn = pawn;

			// A missing pawn or an NPC pawn leaves the FishMover jumping on its own; only a
			// non-NPC controller takes over.
			if (pawn != null && !pawn.TryGetComponent<NpcBehaviour>(out _))
			{
				if (fishMover != null)
				{
					fishMover.DisableAutoJumping();
				}
			}
			else
			{
				if (fishMover != null)
				{
					fishMover.EnableAutoJumping();
				}
			}
		}

		[Command(requiresAuthority = false)]
		private void CmdHandleMovement(Vector3 moveInput)
		{
			currentMoveInput = moveInput;
		}

		[Command(requiresAuthority = false)]
		private void CmdSetSprint(bool sprint)
		{
			isSprintPressed = sprint;
		}

		[Command(requiresAuthority = false)]
		private void CmdPerformJump()
		{
			// Checks run in order: cooldown, grab, ground and jump state; lastJumpTime is only
			// stamped once all pass. With the 0.5 s default, a jump at 10.0 s blocks a command at
			// 10.3 s.
			if (Time.time - lastJumpTime < jumpCooldown)
			{
				return;
			}

			if (fishMover != null && fishMover.isGrabbed)
			{
				return;
			}

			if (!isGrounded || isJumping)
			{
				return;
			}

			lastJumpTime = Time.time;
			PerformJump();
		}

		private void PerformJump()
		{
			if (_rigidBody == null)
			{
				return;
			}

			// Stays set until CheckGrounded next detects ground, which blocks repeat jumps in the
			// meantime.
			isJumping = true;
			Vector3 jumpVector = Vector3.up * jumpForceUp;
			// The forward part follows the fish's full facing, so a tilted fish also jumps partly
			// along its tilt; defaults give 8 up plus 5 along forward as one impulse.
			jumpVector += transform.forward * jumpForceForward;
			_rigidBody.AddForce(jumpVector, ForceMode.Impulse);

			RpcOnPerformJump();
		}

		[ClientRpc]
		private void RpcOnPerformJump()
		{
			if (jumpAnim != null)
				jumpAnim.Play();

			// The sound plays only when an AudioManager can be obtained from Service.
			if (Service.Get<AudioManager>(out var audioManager))
				audioManager.PlayEvent(jumpSfx, transform.position, 1f, true);
		}
		#endregion

		#region Ground Detection
		private void CheckGrounded()
		{
			Vector3 baseCastPos = groundCheckPoint.position;

			bool wasGrounded = isGrounded;
			// A ground-layer hit above the check point within groundCheckDistance also counts as
			// grounded.
			isGrounded = CheckGroundInDirection(baseCastPos, Vector3.down);

			if (!isGrounded)
			{
				isGrounded = CheckGroundInDirection(baseCastPos, Vector3.up);
			}

			if (isGrounded && isJumping)
			{
				isJumping = false;
			}

			// Plays on the airborne-to-grounded transition on every instance, since CheckGrounded
			// runs before the isServer check.
			if (!wasGrounded && isGrounded && landAnim != null)
			{
				landAnim.Play();
			}
		}
		#endregion

		#region Sliding
		private void HandleSliding()
		{
			if (_rigidBody == null)
			{
				return;
			}

			if (!isGrounded)
			{
				return;
			}

			if (fishMover != null && fishMover.isGrabbed)
			{
				return;
			}

			Vector3 forwardDirection = transform.forward;
			// Speed along the facing direction; it is negative while the fish moves backwards.
			float currentForwardVelocity = Vector3.Dot(_rigidBody.linearVelocity, forwardDirection);

			Vector3 slopeDirection = Vector3.zero;
			bool isOnDownSlope = isGrounded && IsOnDownSlope(forwardDirection, out slopeDirection);
			if (HasController && isSprintPressed && isGrounded)
			{
				// Sprint pushes until forward speed reaches maxSprintVelocity, or maxTotalVelocity
				// downhill. With defaults, a fish at 20 gets no sprint force on flat ground but
				// keeps getting it on a down slope until 30.
				if (currentForwardVelocity < maxSprintVelocity || (isOnDownSlope && currentForwardVelocity < maxTotalVelocity))
				{
					_rigidBody.AddForce(forwardDirection * sprintForce, ForceMode.Force);
				}
			}

			// Applies with or without a controller, pushing downhill until speed along the slope
			// reaches maxTotalVelocity.
			if (isOnDownSlope && Vector3.Dot(_rigidBody.linearVelocity, slopeDirection) < maxTotalVelocity)
			{
				_rigidBody.AddForce(slopeDirection * slopeForce, ForceMode.Force);
			}
		}

		private bool IsOnDownSlope(Vector3 moveDirection, out Vector3 slopeDirection)
		{
			slopeDirection = Vector3.zero;

			Vector3 origin = groundCheckPoint.position;

			int hitCount = Physics.SphereCastNonAlloc(origin, sphereCastGroundRadius, Vector3.down, cachedGroundHits, groundCheckDistance, groundLayer);

			// A full buffer may have dropped hits, so it is doubled and the cast repeated, up to
			// 10 times (16 up to 16384 entries).
			for (int attempt = 0; hitCount == cachedGroundHits.Length && attempt < 10; attempt++)
			{
				System.Array.Resize(ref cachedGroundHits, cachedGroundHits.Length * 2);
				hitCount = Physics.SphereCastNonAlloc(origin, sphereCastGroundRadius, Vector3.down, cachedGroundHits, groundCheckDistance, groundLayer);
			}

			for (int i = 0; i < hitCount; i++)
			{
				RaycastHit hit = cachedGroundHits[i];

				if (hit.collider.isTrigger)
				{
					continue;
				}

				bool isSelfCollider = false;
				foreach (Collider col in selfColliders)
				{
					if (hit.collider == col)
					{
						isSelfCollider = true;
						break;
					}
				}

				if (isSelfCollider)
				{
					continue;
				}

				Vector3 hitNormal = hit.normal;
				// Projecting straight down onto the surface plane gives the downhill direction
				// along that surface.
				Vector3 projected = Vector3.ProjectOnPlane(Vector3.down, hitNormal).normalized;

				// The first non-trigger, non-self hit in the buffer decides: a normal tilted more
				// than 5 degrees from up is a slope, anything flatter is not.
				if (Vector3.Angle(hitNormal, Vector3.up) > 5f)
				{
					slopeDirection = projected;

					// Clearing the used entries releases the collider references held in the
					// shared buffer.
					System.Array.Clear(cachedGroundHits, 0, hitCount);

					return true;
				}
				else
				{
					System.Array.Clear(cachedGroundHits, 0, hitCount);
					return false;
				}
			}

			System.Array.Clear(cachedGroundHits, 0, hitCount);
			return false;
		}

		private bool CheckGroundInDirection(Vector3 origin, Vector3 direction)
		{
			int hitCount = Physics.SphereCastNonAlloc(origin, sphereCastGroundRadius, direction, cachedGroundHits, groundCheckDistance, groundLayer);

			for (int attempt = 0; hitCount == cachedGroundHits.Length && attempt < 10; attempt++)
			{
				System.Array.Resize(ref cachedGroundHits, cachedGroundHits.Length * 2);
				hitCount = Physics.SphereCastNonAlloc(origin, sphereCastGroundRadius, direction, cachedGroundHits, groundCheckDistance, groundLayer);
			}

			for (int i = 0; i < hitCount; i++)
			{
				RaycastHit hit = cachedGroundHits[i];

				if (hit.collider.isTrigger)
				{
					continue;
				}

				bool isSelfCollider = false;
				foreach (Collider col in selfColliders)
				{
					if (hit.collider == col)
					{
						isSelfCollider = true;
						break;
					}
				}

				if (isSelfCollider)
				{
					continue;
				}

				// Any one valid hit is enough to count as grounded.
				System.Array.Clear(cachedGroundHits, 0, hitCount);
				return true;
			}

			System.Array.Clear(cachedGroundHits, 0, hitCount);
			return false;
		}

		#endregion
	}
}
