namespace ZALVIFEN {

	using System.Collections;
	using UnityEngine;
	using FMODUnity;
	using Mirror;

	public class HealFlySpell : Spell {
		[Header("Heal Fly Settings")]
		[SerializeField] private float maxDistance = 20f; // Maximum distance for the spell to target
		[SerializeField] private float sphereCastRadius = 0.5f; // Radius for spherecast to find valid targets
		[SerializeField] private LayerMask healLayer = ~0; // Layer mask for valid heal targets
		[SerializeField] private LayerMask wallLayer = ~0; // Layer mask for walls/obstacles
		[SerializeField] private int healAmount = 25; // Amount to heal when reaching target
		
		[Header("Parent Spell")]
		[SerializeField] private Spell parentSpell; // Reference to the spell that owns this spell
		
		[SerializeField] private AnimationCurve flySpeedCurve; // Curve for flight speed over time
		[SerializeField] private float flyHeightOffset = 2f; // Height offset to fly towards (above target)
		[SerializeField] private float distanceToStopFlight = 0.5f; // Distance to stop flying closer to target
		[SerializeField] private float maxFlyDuration = 1.5f; // Maximum time to spend flying towards target
		
		[SerializeField] private float lowGravityDuration = 5f; // Duration of low gravity effect
		[SerializeField] private float fallSlowMultiplier = 0.3f; // How slow the player falls (0.3 = 30% of normal fall speed)
		
		[SerializeField] private float velocityLerpDuration = 0.3f; // Duration to lerp velocity to zero after flight stops
		
		[SerializeField] private float healDistance = 1f; // Distance threshold to heal
		
		[Header("Sfx")]
		[SerializeField] private EventReference healSfx;
		[SerializeField] private EventReference fizzleSfx;
		[SerializeField] private EventReference flySfx;
		
		[Header("Visual Effects")]
		[SerializeField] private GameObject healVFX; // VFX to spawn on heal
		[SerializeField] private GameObject fizzleVFX; // VFX to spawn on fizzle
		
		// Override to make it an instant cast spell
		public override bool IsInstantCast => true;
		
		/// <summary>
		/// Override CanCast to also check parent spell's charge state.
		/// HealFlySpell can only cast if parent spell is initialized, has a caster and its charges are full.
		/// </summary>
		public override bool CanCast() {
			// Check parent spell state
			if (parentSpell != null) {
				// If parent spell is not initialized or has no caster identity, HealFly should not work
				if (!parentSpell.IsInitialized || parentSpell.CasterIdentity == null) {
					return false;
				}
				// If parent spell doesn't have infinite charges, its charges must be full
				if (!parentSpell.HasInfiniteCharges) {
					if (parentSpell.CurrentCharges < parentSpell.MaxCharges) {
						return false; // Parent spell charges are not full
					}
				}
			}
			
			// Own spell conditions: not casting, not on cooldown, initialized and owned
			if (isCasting || IsOnCooldown || !isInitialized || CasterIdentity == null) {
				return false;
			}
			
			// Charge checks (skipped for infinite charges)
			if (!HasInfiniteCharges) {
				int chargePerCast = spellData.chargePerCast;
				int chargeCostPerSecondCast = spellData.chargeCostPerSecondCast;
				if (currentCharges < chargePerCast) {
					return false;
				}
				if (chargeCostPerSecondCast > 0 && currentCharges < chargeCostPerSecondCast) {
					return false;
				}
			}
			
			return true;
		}

		public override void OnSpellActivate() {
			base.OnSpellActivate();
			
			// Use TargetRpc to execute on the caster's client (executing client)
			if (isServer && NetworkcasterIdentity != null) {
				TargetRpcSpellActivate(NetworkcasterIdentity.connectionToClient);
			}
		}
		
		[TargetRpc]
		private void TargetRpcSpellActivate(NetworkConnection target) {
			// This runs ONLY on the caster's client
			PerformHealFly();
		}

		public override void OnSpellDeactivate() {
			base.OnSpellDeactivate();
		}
		
		/// <summary>
		/// Performs the heal fly: raycast from camera to crosshair, find valid target, and start flying
		/// </summary>
		private void PerformHealFly() {
			if (casterPawn == null)
				return;
			
			// Get aim ray from caster's view
			Vector3 rayOrigin = casterPawn.LookOrigin;
			Vector3 rayDirection = casterPawn.AimDirection;
			
			// Find valid heal target along the aim ray
			NetworkIdentity hitIdentity = FindValidHealTarget(rayOrigin, rayDirection, casterPawn.netIdentity);
			
			if (hitIdentity != null) {
				// Check if target is a valid heal target (Pawn only)
				Pawn targetPawn;
				bool isValidTarget = hitIdentity.TryGetComponent(out targetPawn);
				
				if (isValidTarget) {
					// Valid target found - start flying (charge already consumed)
					CmdApplyHealFly(targetPawn.netId);
				} else {
					// Hit something but not a valid heal target
					// Refund charge and play fizzle effect
					CmdSetCurrentCharges(currentCharges + 1);
					CmdFizzled();
				}
			} else {
				// No valid target found
				// Refund charge and play fizzle effect
				CmdSetCurrentCharges(currentCharges + 1);
				CmdFizzled();
			}
		}
		
		/// <summary>
		/// Finds a valid heal target from raycast.
		/// Uses spherecast instead of raycast to detect even the slightest overlap of target by crosshair.
		/// Returns the first valid target from closest to farthest distance, limited by the first wall hit.
		/// </summary>
		private NetworkIdentity FindValidHealTarget(Vector3 rayOrigin, Vector3 rayDirection, NetworkIdentity casterIdentity) {
			// Raycast from camera to crosshair to determine wall distance limit
			// If wall is hit, use wall distance as maxDistance for spherecast
			float spherecastMaxDistance = maxDistance;
			RaycastHit wallHit;
			if (Physics.Raycast(rayOrigin, rayDirection, out wallHit, maxDistance, wallLayer)) {
				// Wall hit - limit spherecast to wall distance
				spherecastMaxDistance = wallHit.distance;
			}
			
			// Use spherecast to detect even the slightest overlap of target by crosshair
			// Spherecast checks a sphere along the ray, not just a single point
			RaycastHit[] hits = Physics.SphereCastAll(rayOrigin, sphereCastRadius, rayDirection, spherecastMaxDistance, healLayer);
			
			// Nothing hit
			if (hits.Length == 0) {
				return null;
			}
			
			// Sort hits by distance (closest first)
			System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
			
			// Find the first valid heal target (not ignoring collision, not the caster, is a Pawn only)
			foreach (RaycastHit hit in hits) {
				// Skip ignored collision targets (e.g., terrain)
				if (hit.collider.CompareTag("IgnoreCollision"))
					continue; // Skip this hit, try next
				
				// Find NetworkIdentity on the hit object (try on object first, then parents)
				NetworkIdentity hitIdentity = hit.collider.GetComponent<NetworkIdentity>();
				if (hitIdentity == null) {
					// Try to find NetworkIdentity on parent objects (e.g., Pawn root object)
					hitIdentity = hit.collider.GetComponentInParent<NetworkIdentity>();
					if (hitIdentity == null)
						continue; // Skip this hit, try next
				}
				
				// Check if hit is caster's own hitbox
				if (casterPawn != null && hit.collider.transform.IsChildOf(casterPawn.transform))
					continue; // Skip this hit, try next
				
				// Check if hit is the caster
				if (hitIdentity == casterIdentity)
					continue; // Skip this hit, try next
				
				// Check if hit is a valid heal target (Pawn only)
				Pawn hitPawn;
				if (hitIdentity.TryGetComponent(out hitPawn)) {
					return hitIdentity; // Return first valid target (closest to farthest)
				}
				// If not a valid target type, continue checking next furthest hit
			}
			
			return null; // No valid target found
		}
		
		/// <summary>
		/// Server command to apply heal fly and notify the executing client to start flying.
		/// Only validates the target exists - no validation of "closest target" since spell can only hit one target.
		/// </summary>
		[Command(requiresAuthority = false)]
		private void CmdApplyHealFly(uint pawnNetId, NetworkConnectionToClient sender = null) {
			if (!IsCasterConnection(sender)) return;
			// Don't validate charges here - charge was already consumed before cast
			
			// Verify the target exists
			if (!NetworkServer.spawned.TryGetValue(pawnNetId, out NetworkIdentity targetIdentity))
				return;
			
			Pawn targetPawn = targetIdentity.GetComponent<Pawn>();
			if (targetPawn == null)
				return;
			
			// Play HealFly start SFX
			// Client will start flight
			if (!flySfx.IsNull && casterPawn != null) {
				AudioManager audioManager;
				if (Service.Get<AudioManager>(out audioManager)) {
					int flyEventId = audioManager.GetEventId(flySfx);
					GameManager.Instance.RpcPlaySfxEvent(flyEventId, casterPawn.transform.position);
				}
			}
			
			if (NetworkcasterIdentity != null) {
				TargetRpcStartFlight(NetworkcasterIdentity.connectionToClient, pawnNetId);
			}
		}
		
		/// <summary>
		/// Target RPC to start flight on the executing client
		/// </summary>
		[TargetRpc]
		private void TargetRpcStartFlight(NetworkConnection target, uint targetPawnNetId) {
			// Find target pawn
			if (!NetworkClient.spawned.TryGetValue(targetPawnNetId, out NetworkIdentity targetIdentity))
				return;
			
			Pawn targetPawn = targetIdentity.GetComponent<Pawn>();
			if (targetPawn == null)
				return;
			
			StartCoroutine(FlyToTargetAndHeal(targetPawn));
		}
		
		/// <summary>
		/// Coroutine to fly caster to target pawn
		/// </summary>
		private IEnumerator FlyToTargetAndHeal(Pawn targetPawn) {
			if (casterPawn == null || targetPawn == null)
				yield break;
			
			Vector3 startPosition = casterPawn.transform.position;
			Vector3 targetPosition = targetPawn.transform.position + Vector3.up * flyHeightOffset;
			
			float totalDistance = Vector3.Distance(startPosition, targetPosition);
			
			// Get movement component and increase input lock to prevent player movement during flight
			var movementComponent = casterPawn.ControllerStateMachine?.MoveJumpState?.MovementComponent;
			if (movementComponent == null)
				yield break;
			
			movementComponent.InputLock++;
			
			// Check if caster is already close to target (within 1m) - heal immediately
			if (totalDistance < 1f) {
				// Already close enough - heal immediately
				CmdHealTargetAfterFlight(targetPawn.netId);
				// Still apply low gravity to caster even if close
				ApplyLowGravityToCaster();
				movementComponent.InputLock--;
				yield break;
			}
			
			// Send RPC to server to set Flying = true on all clients
			if (casterPawn != null && casterPawn.netIdentity != null) {
				CmdSetFlyingAnimatorParameter(casterPawn.netId, true);
			}
			
			// Grant vertical lift if target is above caster
			float targetHeight = targetPosition.y;
			if (casterPawn.Rigidbody != null && !casterPawn.Rigidbody.isKinematic) {
				float currentHeight = casterPawn.transform.position.y;
				if (currentHeight < targetHeight) {
					// Calculate required vertical velocity to reach target height
					float heightDifference = targetHeight - currentHeight;
					float requiredVerticalVelocity = Mathf.Sqrt(2f * Mathf.Abs(Physics.gravity.y) * heightDifference);
					
					// Set initial upward velocity to help reach target height quickly
					Vector3 currentVelocity = casterPawn.Rigidbody.linearVelocity;
					if (currentVelocity.y < requiredVerticalVelocity) {
						currentVelocity.y = requiredVerticalVelocity;
						casterPawn.Rigidbody.linearVelocity = currentVelocity;
					}
				}
			}
			
			// Fly to target until close enough or max duration reached
			float elapsedTime = 0f;
			bool flightComplete = false;
			Vector3 currentTargetPosition = Vector3.zero; // Declare before loop
			Vector3 lastSavedTargetPosition = targetPosition; // Save last target position in case target dies
			
			while (!flightComplete && casterPawn != null) {
				elapsedTime += Time.deltaTime;
				
				// Update target position each frame to track moving target
				// But if target dies, use last saved position
				if (targetPawn != null) {
					currentTargetPosition = targetPawn.transform.position + Vector3.up * flyHeightOffset;
					lastSavedTargetPosition = currentTargetPosition; // Update last known position
				} else {
					// Target is dead - use last saved position to continue flying closer
					currentTargetPosition = lastSavedTargetPosition;
				}
				
				// Calculate current distance to target
				float currentDistance = Vector3.Distance(casterPawn.transform.position, currentTargetPosition);
				
				// Stop flight early if caster is close enough
				if (currentDistance <= distanceToStopFlight) {
					flightComplete = true;
					break;
				}
				
				// Stop flight if max duration reached
				if (elapsedTime >= maxFlyDuration) {
					flightComplete = true;
					break;
				}
				
				// Calculate flight speed based on progress (0 to 1) using animation curve
				float progress = Mathf.Clamp01(elapsedTime / maxFlyDuration);
				float flyForce = flySpeedCurve != null ? flySpeedCurve.Evaluate(progress) : 15f;
				
				// Calculate flight direction towards the target
				Vector3 flightDirection = (currentTargetPosition - casterPawn.transform.position).normalized;
				
				// Orient flight primarily by target's height
				if (currentTargetPosition.y > casterPawn.transform.position.y) {
					// Target is higher - no downward movement
					// Clamp flightDirection.y to be between 0 and 1
					flightDirection.y = Mathf.Max(0f, flightDirection.y);
					// Ensure at least some non-zero direction vector
					if (flightDirection.magnitude > 0.01f) {
						flightDirection.Normalize();
					}
				} else if (currentTargetPosition.y <= casterPawn.transform.position.y) {
					// Target is lower or equal - orient primarily for downward movement
					// Only force into exactly 0 if caster's height exactly matches target's height
					if (Mathf.Approximately(currentTargetPosition.y, casterPawn.transform.position.y)) {
						// Exactly equal - force into exactly 0 vertical movement
						flightDirection.y = 0f;
					} else {
						// Caster is higher than target - push caster down
						// Clamp flightDirection.y to be between -1 and 0 (no positive y coordinates)
						flightDirection.y = Mathf.Min(0f, flightDirection.y);
					}
					// Ensure at least some non-zero direction vector
					if (flightDirection.magnitude > 0.01f) {
						flightDirection.Normalize();
					} else {
						// If direction becomes zero after clamping, apply no force
						flightDirection = Vector3.zero;
					}
				}
				
				// Apply force (horizontal and vertical) as constant external force
				Vector3 flightForce = flightDirection * flyForce;
				
				movementComponent.AddExternalForce(flightForce);
				
				// Also clamp vertical velocity based on target's height to ensure primary orientation
				// This prevents the force from reversing the primary orientation
				if (casterPawn.Rigidbody != null && !casterPawn.Rigidbody.isKinematic) {
					Vector3 currentVelocity = casterPawn.Rigidbody.linearVelocity;
					if (currentTargetPosition.y > casterPawn.transform.position.y && currentVelocity.y < 0f) {
						currentVelocity.y = 0f;
						casterPawn.Rigidbody.linearVelocity = currentVelocity;
					} else if (casterPawn.transform.position.y > currentTargetPosition.y && currentVelocity.y > 0f) {
						currentVelocity.y = 0f;
						casterPawn.Rigidbody.linearVelocity = currentVelocity;
					} else if (currentTargetPosition.y < casterPawn.transform.position.y && currentVelocity.y > 0f) {
						currentVelocity.y = 0f;
						casterPawn.Rigidbody.linearVelocity = currentVelocity;
					}
				}
				
				yield return new WaitForFixedUpdate();
			}
			
			// Heal if target still exists and caster is close enough to it - regardless of why flight stopped
			if (casterPawn != null && targetPawn != null) {
				float finalDistance = Vector3.Distance(casterPawn.transform.position, targetPawn.transform.position + Vector3.up * flyHeightOffset);
				
				if (finalDistance <= healDistance) {
					CmdHealTargetAfterFlight(targetPawn.netId);
				}
			}
			
			// Send RPC to server to set Flying = false on all clients
			if (casterPawn != null && casterPawn.netIdentity != null) {
				CmdSetFlyingAnimatorParameter(casterPawn.netId, false);
			}
			
			// Flight complete - apply low gravity effect to caster
			ApplyLowGravityToCaster();
			
			// Lerp velocity to zero over time (regardless of whether flight finished by target dying or not)
			if (casterPawn != null && casterPawn.Rigidbody != null && !casterPawn.Rigidbody.isKinematic) {
				float lerpElapsedTime = 0f;
				Vector3 startVelocity = casterPawn.Rigidbody.linearVelocity;
				
				while (lerpElapsedTime < velocityLerpDuration && casterPawn != null && casterPawn.Rigidbody != null) {
					lerpElapsedTime += Time.fixedDeltaTime;
					float lerpProgress = Mathf.Clamp01(lerpElapsedTime / velocityLerpDuration);
					Vector3 currentVelocity = Vector3.Lerp(startVelocity, Vector3.zero, lerpProgress);
					casterPawn.Rigidbody.linearVelocity = currentVelocity;
					yield return new WaitForFixedUpdate();
				}
			}
			
			// Decrease input lock to re-enable player movement
			if (movementComponent != null) {
				movementComponent.InputLock--;
			}
		}
		
		/// <summary>
		/// Server command to heal target after flight completes
		/// </summary>
		[Command(requiresAuthority = false)]
		private void CmdHealTargetAfterFlight(uint pawnNetId, NetworkConnectionToClient sender = null) {
			if (!IsCasterConnection(sender)) return;
			if (!NetworkServer.spawned.TryGetValue(pawnNetId, out NetworkIdentity targetIdentity))
				return;
			
			Pawn targetPawn = targetIdentity.GetComponent<Pawn>();
			if (targetPawn == null)
				return;
			
			HealTarget(targetPawn, pawnNetId);
		}
		
		/// <summary>
		/// Heals the target pawn
		/// </summary>
		private void HealTarget(Pawn targetPawn, uint pawnNetId) {
			if (targetPawn == null || targetPawn.Hurtbox == null)
				return;
			
			// Apply heal
			targetPawn.Hurtbox.SvApplyHeal(healAmount);
			
			// Spawn VFX on heal
			RpcOnHeal(pawnNetId);
			
			// Check if charges are depleted and deactivate parent spell
			if (isServer && parentSpell != null) {
				// Only reset parent charges if HealFlySpell doesn't have infinite charges
				if (currentCharges <= 0 && !HasInfiniteCharges) {
					// Reset parent charges before deactivating so empty spell doesn't look full
					// Only reset if parent spell doesn't have infinite charges
					if (!parentSpell.HasInfiniteCharges) {
						parentSpell.SetCurrentCharges(0);
					}
					parentSpell.OnSpellDeactivate();
				}
			}
		}
		
		/// <summary>
		/// Applies low gravity effect to the caster - makes them fall slower (only slowing down falling, not upward motion)
		/// </summary>
		private void ApplyLowGravityToCaster() {
			if (casterPawn == null || casterPawn.Rigidbody == null)
				return;
			
			// Start coroutine to gradually reduce falling speed
			StartCoroutine(ApplyLowGravityEffect(casterPawn.Rigidbody));
		}
		
		/// <summary>
		/// Coroutine to apply low gravity effect - only slows down falling, not upward motion
		/// </summary>
		private IEnumerator ApplyLowGravityEffect(Rigidbody rb) {
			float startTime = Time.time;
			
			while (Time.time - startTime < lowGravityDuration) {
				if (rb != null && !rb.isKinematic) {
					Vector3 velocity = rb.linearVelocity;
					
					// Only slow down falling (negative y velocity), not upward motion
					if (velocity.y < 0f) {
						// Apply multiplier only to downward velocity
						velocity.y *= fallSlowMultiplier;
						rb.linearVelocity = velocity;
					}
				}
				
				yield return null; // Check every frame
			}
		}
		
		/// <summary>
		/// RPC to spawn heal VFX and play heal SFX on all clients when healing
		/// </summary>
		[ClientRpc]
		private void RpcOnHeal(uint pawnNetId) {
			// Find target pawn
			if (NetworkClient.spawned.TryGetValue(pawnNetId, out NetworkIdentity pawnIdentity)) {
				Pawn targetPawn = pawnIdentity.GetComponent<Pawn>();
				if (targetPawn != null) {
					// Spawn visual effect attached to the target
					if (healVFX != null) {
						VfxManager.Instance.SpawnVfx(healVFX, targetPawn.transform.position, Quaternion.identity, targetPawn.transform, 2f);
					}
					
					// Play SFX via AudioManager (world sound)
					AudioManager audioManager;
					if (Service.Get<AudioManager>(out audioManager)) {
						audioManager.PlayEvent(healSfx, targetPawn.transform.position);
					}
				}
			}
		}
		
		/// <summary>
		/// RPC to spawn fizzle VFX and play fizzle SFX on all clients when no valid target was found
		/// </summary>
		[ClientRpc]
		private void RpcFizzled() {
			if (casterPawn == null)
				return;
			
			// Spawn fizzle VFX one unit ahead of the caster's view along the aim direction
			Vector3 rayOrigin = casterPawn.LookOrigin;
			Vector3 rayDirection = casterPawn.AimDirection;
			Vector3 targetPosition = rayOrigin + rayDirection.normalized;
			
			if (fizzleVFX != null) {
				VfxManager.Instance.SpawnVfx(fizzleVFX, targetPosition, Quaternion.identity, null, 2f);
			}
			
			// Play SFX via AudioManager (world sound)
			AudioManager audioManager;
			if (Service.Get<AudioManager>(out audioManager)) {
				audioManager.PlayEvent(fizzleSfx, targetPosition);
			}
		}
		
		/// <summary>
		/// Server command to handle fizzle - resets parent spell charges and notifies all clients.
		/// </summary>
		[Command(requiresAuthority = false)]
		private void CmdFizzled(NetworkConnectionToClient sender = null) {
			if (!IsCasterConnection(sender)) return;
			// Reset parent spell charges on server
			if (parentSpell != null && !parentSpell.HasInfiniteCharges) {
				parentSpell.SetCurrentCharges(parentSpell.MaxCharges);
			}
			
			RpcFizzled();
		}
		
		/// <summary>
		/// Command to set Flying animator parameter on server (for network synchronization)
		/// </summary>
		[Command(requiresAuthority = false)]
		private void CmdSetFlyingAnimatorParameter(uint pawnNetId, bool isFlying, NetworkConnectionToClient sender = null) {
			if (!IsCasterConnection(sender)) return;
			RpcSetFlyingAnimatorParameter(pawnNetId, isFlying);
		}
		
		/// <summary>
		/// RPC to sync Flying animator parameter to all clients
		/// </summary>
		[ClientRpc]
		private void RpcSetFlyingAnimatorParameter(uint pawnNetId, bool isFlying) {
			if (NetworkClient.spawned.TryGetValue(pawnNetId, out NetworkIdentity pawnIdentity)) {
				Pawn targetPawn = pawnIdentity.GetComponent<Pawn>();
				if (targetPawn != null && targetPawn.View != null && targetPawn.View.NetworkAnimator != null && targetPawn.View.NetworkAnimator.animator != null) {
					int flyingHash = Animator.StringToHash("Flying");
					targetPawn.View.NetworkAnimator.animator.SetBool(flyingHash, isFlying);
				}
			}
		}
	}
}
