/*
 * Picks where a prop spawns by raycasting along the caster's aim, then spawns it once or as
 * several projectiles, with an optional delay. On the server, OnSpellActivate computes the
 * position and rotation through GetSpawnPositionRotation and caches them. SpawnObject and the
 * delayed coroutine read only that cache, so a delayed spawn lands where the caster aimed at cast
 * time, not where they aim when the delay ends. When raycasting is off or the caster has no Pawn,
 * the base placement is used instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
	public class SpawnPropOnPositionSpell : SpawnableObjectSpell<PropSpawnable>
	{
		[Header("Raycast Spawn Settings")]
		[SerializeField] private bool useRaycastSpawning = true;
		[SerializeField] private float forwardRaycastDistance = 50f;
		[SerializeField] private float downwardRaycastDistance = 100f;
		[SerializeField] private Vector3 hitPositionOffset = new Vector3(0, 0.5f, 0);
		/// <summary>
		/// ~0 sets every bit, so by default both raycasts can hit all layers.
		/// </summary>
		[SerializeField] private LayerMask raycastLayerMask = ~0;
		
		// Store cached spawn data for delayed spawning
		private Vector3 cachedSpawnPosition;
		/// <summary>
		/// Written only on the server in OnSpellActivate, and read by SpawnObject and
		/// DelayedSpawnCached.
		/// </summary>
		private Quaternion cachedSpawnRotation;

		public override void OnSpellActivate()
		{
			// Calculate and cache spawn position at cast time
			if (isServer)
			{
				// Filled before base.OnSpellActivate runs, so the cache already holds this cast's
				// values when the base activation goes on. Clients skip this and keep whatever the
				// cache held.
				GetSpawnPositionRotation(out cachedSpawnPosition, out cachedSpawnRotation);
			}
			
			base.OnSpellActivate();
		}

		[Server]
		protected override void GetSpawnPositionRotation(out Vector3 position, out Quaternion rotation)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.SpawnPropOnPositionSpell::GetSpawnPositionRotation(UnityEngine.Vector3&,UnityEngine.Quaternion&)' called when server was not active");
				position = default;
				rotation = default;
				return;
			}
			
			// Either raycasting is disabled or the caster has no Pawn to give an aim origin, and
			// both cases fall back to the base placement.
			if (!useRaycastSpawning || !NetworkcasterIdentity.TryGetComponent(out Pawn pawn))
			{
				base.GetSpawnPositionRotation(out position, out rotation);
				return;
			}

			// Get player's look position and direction
			Vector3 lookOrigin = pawn.LookOrigin;
			// A zero aim vector cannot define a direction, so the caster's transform forward is
			// used instead.
			Vector3 lookDirection = pawn.Blackboard.AimDirection != Vector3.zero 
				? pawn.Blackboard.AimDirection 
				: NetworkcasterIdentity.transform.forward;

			// Set the rotation to face the player's look direction
			rotation = Quaternion.LookRotation(lookDirection);

			// Forward raycast to find where player is looking
			if (Physics.Raycast(lookOrigin, lookDirection, out RaycastHit forwardHit, forwardRaycastDistance, raycastLayerMask))
			{
				// Example: a hit at (3, 0, 7) with the default offset gives (3, 0.5, 7), which
				// lifts the prop off the surface.
				position = forwardHit.point + hitPositionOffset;
			}
			else
			{
				// If no forward hit, use default spawn position
				base.GetSpawnPositionRotation(out position, out rotation);
				
				// Still try downward raycast for solid ground
				if (Physics.Raycast(position, Vector3.down, out RaycastHit downwardHit, downwardRaycastDistance, raycastLayerMask))
				{
					// Snaps the base position down to ground within downwardRaycastDistance, and
					// on a miss the base position stays as it is. The base call above has also
					// replaced the look-based rotation with its own.
					position = downwardHit.point + hitPositionOffset;
				}
			}
		}

		[Server]
		protected override void SpawnObject()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.SpawnPropOnPositionSpell::SpawnObject()' called when server was not active");
				return;
			}
			
			if (spellData.objectToSpawnPrefab == null)
			{
				Debug.LogError($"[{GetType().Name}] Prefab is not assigned in SpellData!");
				return;
			}

			activeSpawnedObjects.Clear();

			// Handle multi-shot projectiles
			if (spellData.objectToSpawnPrefab.TryGetComponent(out BaseProjectile baseProjectile))
			{
				ProjectileData projectileData = baseProjectile.ProjectileData;

				// Determine projectile count based on chance
				int projectileCount = 1;
				// Random.value lies in [0, 1], so a chance of 1 always rolls multi-shot and a
				// chance of 0 is skipped entirely.
				if (projectileData.chanceForMultiShot > 0f && UnityEngine.Random.value <= projectileData.chanceForMultiShot)
				{
					// The int overload of Random.Range excludes its upper bound, hence the + 1.
					// With projectileCount 2 and maxProjectileCount 4, the result is 2, 3 or 4. A
					// max of zero or less uses projectileCount as a fixed count.
					projectileCount = projectileData.maxProjectileCount > 0
						? UnityEngine.Random.Range(projectileData.projectileCount, projectileData.maxProjectileCount + 1)
						: projectileData.projectileCount;
				}

				// Spawn projectiles with delay if specified
				if (spellData.spawnDelay > 0f)
				{
					// Only the count is passed here, and position and rotation are read from the
					// cache once the delay ends.
					StartCoroutine(DelayedSpawnCached(projectileCount));
				}
				else
				{
					PerformSpawn(cachedSpawnPosition, cachedSpawnRotation, projectileCount);
				}

				return;
			}

			// Spawn with delay if specified
			if (spellData.spawnDelay > 0f)
			{
				// The delayed non-projectile path goes through PerformSpawn with a count of 1
				// rather than through SpawnSingleObject.
				StartCoroutine(DelayedSpawnCached(1));
				return;
			}

			// Single spawn with default behavior using cached position
			SpawnSingleObject(cachedSpawnPosition, cachedSpawnRotation);
		}

		[Server]
		private IEnumerator DelayedSpawnCached(int numProjectiles)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Collections.IEnumerator ZALVIFEN.SpawnPropOnPositionSpell::DelayedSpawnCached(System.Int32)' called when server was not active");
				yield break;
			}
			yield return new WaitForSeconds(spellData.spawnDelay);
			PerformSpawn(cachedSpawnPosition, cachedSpawnRotation, numProjectiles);
		}

		public override bool Weaved()
		{
			return true;
		}
	}
}
