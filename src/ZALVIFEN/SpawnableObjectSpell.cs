using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Spawns the prefab from SpellData on the server when the spell is cast, fires or starts each
    /// spawned object, and plays End effects on them when the spell is deactivated.
    /// </summary>
    public abstract class SpawnableObjectSpell<T> : Spell where T : NetworkBehaviour, ISpellSpawnable
    {
        /// <summary>
        /// Convenience property to get the first active spawned object of type T
        /// </summary>
        protected T activeSpawnedObject => activeSpawnedObjects.Count > 0 ? activeSpawnedObjects[0] : null;

        /// <summary>
        /// Cleared at the start of every SpawnObject, so it only holds objects from the latest
        /// cast. Entries can be destroyed Unity objects, which compare equal to null.
        /// </summary>
        protected List<T> activeSpawnedObjects = new List<T>();

        /// <summary>
        /// Pitch picked in SpawnSingleObject and used by OnObjectInitialized. The single path fires
        /// along the aim direction rather than the spawn rotation, so the pitch has to be carried
        /// over.
        /// </summary>
        private float pendingVerticalAngle;

        /// <summary>
        /// Spawns the spell's prefab on the server
        /// </summary>
        public override void OnSpellActivate()
        {
            // Base runs first: it marks the spell as casting, spends charges and plays the Cast
            // effect before anything is spawned.
            base.OnSpellActivate();
        
            if (isServer)
            {
                SpawnObject();
            }
        }

        [Server]
        public override void OnSpellDeactivate()
        {
            if (activeSpawnedObjects.Count > 0)
            {
                foreach (T spawnedObject in activeSpawnedObjects)
                {
                    // Spawned objects may already have been destroyed; those get no End effect.
                    if (spawnedObject != null)
                    {
                        RpcPlayEffect(SpellEffectType.End, spawnedObject.transform.position, spawnedObject.transform.rotation);

                        if (spawnedObject is IChanneledSpellSpawnable channeledObject)
                        {
                            channeledObject.StopController();
                        }
                    }
                }
            }
            
            // Base runs last, so the End effects on spawned objects play before the one at the
            // caster and before casting is cleared.
            base.OnSpellDeactivate();
        }

        [Server]
        protected virtual void SpawnObject()
        {
            if (spellData.objectToSpawnPrefab == null)
            {
                Debug.LogError($"[{GetType().Name}] Prefab is not assigned in SpellData!");
                return;
            }

            // Objects from an earlier cast are only dropped from tracking, not destroyed.
            activeSpawnedObjects.Clear();

            // Check if the prefab is a BaseProjectile to get multiShot info
            if (spellData.objectToSpawnPrefab.TryGetComponent<BaseProjectile>(out var baseProjectile))
            {
                var projectileData = baseProjectile.ProjectileData;
                
                // Calculate multiple projectiles based on ProjectileData
                int numProjectiles = 1;
                
                // First, determine if we should fire multiple projectiles
                if (projectileData.chanceForMultiShot > 0f && Random.value <= projectileData.chanceForMultiShot)
                {
                    // Determine the number of projectiles to spawn
                    if (projectileData.maxProjectileCount > 0)
                    {
                        // Randomly generate between projectileCount and maxProjectileCount
                        numProjectiles = Random.Range(projectileData.projectileCount, projectileData.maxProjectileCount + 1);
                    }
                    else
                    {
                        // Use the exact projectileCount value
                        numProjectiles = projectileData.projectileCount;
                    }
                }
                
                // If there's a spawn delay, spawn after the delay
                if (spellData.spawnDelay > 0f)
                {
                    // The count is rolled now, but the spawn pose is read after the delay, so it
                    // follows the caster's movement during the wait.
                    StartCoroutine(DelayedSpawn(numProjectiles));
                    return;
                }
                
                // Spawn immediately
                GetSpawnPositionRotation(out Vector3 position, out Quaternion rotation);
                PerformSpawn(position, rotation, numProjectiles);
            }
            else
            {
                // Non-projectile spawning
                if (spellData.spawnDelay > 0f)
                {
                    // A delayed non-projectile spawn goes through PerformSpawn with a count of 1,
                    // so it still ends in SpawnSingleObject.
                    StartCoroutine(DelayedSpawn(1));
                    return;
                }
                
                // Spawn immediately
                GetSpawnPositionRotation(out Vector3 position, out Quaternion rotation);
                SpawnSingleObject(position, rotation);
            }
        }

        [Server]
        private IEnumerator DelayedSpawn(int numProjectiles)
        {
            yield return new WaitForSeconds(spellData.spawnDelay);
            GetSpawnPositionRotation(out Vector3 position, out Quaternion rotation);
            PerformSpawn(position, rotation, numProjectiles);
        }

        [Server]
        protected virtual void PerformSpawn(Vector3 position, Quaternion rotation, int numProjectiles = 1)
        {
            // If only 1 projectile, spawn it normally
            if (numProjectiles == 1)
            {
                // A single projectile fires along the caster's aim; a volley fires along each
                // spawn rotation. A count of 0 spawns nothing but still plays the Spawn effect.
                SpawnSingleObject(position, rotation);
                return;
            }

            // For multiple projectiles, we need to handle spreading them out
            StartCoroutine(SpawnMultipleProjectiles(position, rotation, numProjectiles));
        }

        /// <summary>
        /// Helper method to calculate spread angles for multiple projectiles
        /// </summary>
        [Server]
        private float[] CalculateSpreadAngles(int numProjectiles, float totalSpreadAngle, bool useRandomSpread = false)
        {
            float[] spreadAngles = new float[numProjectiles];
            
            if (numProjectiles == 1)
            {
                spreadAngles[0] = 0f;
                return spreadAngles;
            }
            
            if (useRandomSpread)
            {
                // Generate random spread angles within the total spread range
                float halfSpread = totalSpreadAngle * 0.5f;
                for (int i = 0; i < numProjectiles; i++)
                {
                    spreadAngles[i] = Random.Range(-halfSpread, halfSpread);
                }
            }
            else
            {
                // Even spread distribution
                float halfSpread = totalSpreadAngle * 0.5f;
                // Dividing by count minus one puts the outer projectiles exactly on the spread
                // edges. For example, 30 degrees over 4 projectiles gives a step of 10: -15, -5,
                // 5, 15. A count of 1 returns earlier, which avoids dividing by zero.
                float angleStep = totalSpreadAngle / (numProjectiles - 1);
                
                for (int i = 0; i < numProjectiles; i++)
                {
                    spreadAngles[i] = -halfSpread + (angleStep * i);
                }
            }
            
            return spreadAngles;
        }
        
        /// <summary>
        /// Apply horizontal spread to a rotation (yaw rotation)
        /// </summary>
        [Server]
        private Quaternion ApplySpreadToRotation(Quaternion baseRotation, float spreadAngle)
        {
            // Create a rotation around the Y-axis (up) for horizontal spread
            Quaternion spreadRotation = Quaternion.AngleAxis(spreadAngle, Vector3.up);
            // Multiplying on the right turns around the base rotation's own up axis, so the spread
            // follows the aim's pitch.
            return baseRotation * spreadRotation;
        }
        
        /// <summary>
        /// Apply vertical randomness to a rotation (pitch rotation)
        /// </summary>
        [Server]
        private Quaternion ApplyVerticalRandomness(Quaternion baseRotation, float verticalAngle)
        {
            // Create a rotation around the X-axis (right) for vertical spread
            Quaternion verticalRotation = Quaternion.AngleAxis(verticalAngle, Vector3.right);
            // Pitches around the rotation's local right axis, relative to the current aim.
            return baseRotation * verticalRotation;
        }

        /// <summary>
        /// Spawns a single object at the specified position and rotation
        /// </summary>
        [Server]
        protected virtual void SpawnSingleObject(Vector3 position, Quaternion rotation)
        {
            // Apply vertical randomness for single projectiles too
            pendingVerticalAngle = 0f;
            // Null when the prefab has no BaseProjectile; then no pitch is applied.
            var projectileData = spellData.objectToSpawnPrefab.GetComponent<BaseProjectile>()?.ProjectileData;
            if (projectileData != null && projectileData.verticalDegreeRandomness > 0f)
            {
                float verticalRandomness = Random.Range(-projectileData.verticalDegreeRandomness, projectileData.verticalDegreeRandomness);
                rotation = ApplyVerticalRandomness(rotation, verticalRandomness);
                // Kept because OnObjectInitialized discards this rotation and rebuilds the
                // direction from the aim.
                pendingVerticalAngle = verticalRandomness;
            }

            GameObject spawnedObject = Instantiate(spellData.objectToSpawnPrefab, position, rotation);
            
            // Initialize the spawnable after spawning
            var spawnable = spawnedObject.GetComponent<T>();
            if (spawnable == null)
            {
                Debug.LogWarning($"[{GetType().Name}] Spawned prefab is missing a {typeof(T).Name} component. Spawned object will not be initialized.");
                // Still networked so clients see it, but it is not tracked, initialized or fired.
                NetworkServer.Spawn(spawnedObject);
                return;
            }
            
            NetworkServer.Spawn(spawnedObject);
            
            spawnable.Initialize(NetworkcasterIdentity, this);
            
            // Tracked so deactivation can play its End effect and stop a channeled controller.
            activeSpawnedObjects.Add(spawnable);
            OnObjectInitialized(spawnable);
            
            RpcPlayEffect(SpellEffectType.Spawn, position, rotation);
        }

        
        /// <summary>
        /// Spawns multiple projectiles with spread angles over time
        /// </summary>
        [Server]
        private IEnumerator SpawnMultipleProjectiles(Vector3 basePosition, Quaternion baseRotation, int numProjectiles)
        {
            // Without projectile data the volley has no spread, no fire delay and no pitch.
            var projectileData = spellData.objectToSpawnPrefab.GetComponent<BaseProjectile>()?.ProjectileData;
            
            float spreadAngle = 0f;
            float fireDelay = 0f;
            bool useRandomSpread = false;
            float verticalRandomness = 0f;
            
            if (projectileData != null)
            {
                spreadAngle = projectileData.spreadAngle;
                fireDelay = projectileData.projectileFireDelay;
                useRandomSpread = projectileData.useRandomSpread;
                verticalRandomness = projectileData.verticalDegreeRandomness;
            }
            
            // Calculate spread angles for all projectiles
            float[] spreadAngles = CalculateSpreadAngles(numProjectiles, spreadAngle, useRandomSpread);
            
            // Play spawn effect on clients
            RpcPlayEffect(SpellEffectType.Spawn, basePosition, baseRotation);
            
            // Spawn projectiles with spread angles and fire delay
            for (int i = 0; i < numProjectiles; i++)
            {
                // Apply spread angles for positions (horizontal spread)
                Vector3 position = basePosition;
                Quaternion rotation = baseRotation;

                // With zero spread, every projectile shares the base position and rotation.
                if (numProjectiles > 1 && spreadAngle > 0f)
                {
                    rotation = ApplySpreadToRotation(baseRotation, spreadAngles[i]);
                    
                    // Calculate offset position based on spread angle
                    Vector3 offsetDirection = (rotation * Vector3.forward) * 0.1f; // Small forward offset to avoid self-collision
                    // Each projectile moves 0.1 units along its own direction, so the projectiles
                    // in a spread start apart.
                    position += offsetDirection;
                }
                
                // Apply vertical randomness (pitch rotation)
                if (verticalRandomness > 0f)
                {
                    // A fresh pitch is rolled for each projectile.
                    float randomVerticalAngle = Random.Range(-verticalRandomness, verticalRandomness);
                    rotation = ApplyVerticalRandomness(rotation, randomVerticalAngle);
                }

                GameObject spawnedObject = Instantiate(spellData.objectToSpawnPrefab, position, rotation);
                
                var spawnable = spawnedObject.GetComponent<T>();
                if (spawnable == null)
                {
                    Debug.LogWarning($"[{GetType().Name}] Spawned prefab is missing a {typeof(T).Name} component. Spawned object will not be initialized.");
                    NetworkServer.Spawn(spawnedObject);
                    continue;
                }
                
                // Here Initialize runs before NetworkServer.Spawn, unlike in SpawnSingleObject.
                spawnable.Initialize(NetworkcasterIdentity, this);

                NetworkServer.Spawn(spawnedObject);
                activeSpawnedObjects.Add(spawnable);

                if(spawnable is IInstantSpellSpawnable instantSpawnable)
                {
                    // Fires along the projectile's own rotation, so spread and pitch both show in
                    // flight.
                    Vector3 direction = rotation * Vector3.forward;
                    instantSpawnable.Fire(direction);
                }
                else if(spawnable is IChanneledSpellSpawnable channeledSpawnable)
                {
                    channeledSpawnable.StartController();
                }
                else
                {
                    Debug.LogWarning($"[SpawnableObjectSpell] Spawnable is neither IChanneledSpellSpawnable nor IInstantSpellSpawnable. Type: {spawnable.GetType()}", this);
                }
                
                // Apply fire delay for firing a group of projectiles as opposed to a single volley
                if (fireDelay > 0f && i < numProjectiles - 1)
                {
                    yield return new WaitForSeconds(fireDelay);
                }
            }
        }

        [Server]
        protected virtual void OnObjectInitialized(T spawnable)
        {
            // Channeled is checked first, so a type that implements both interfaces is started
            // rather than fired.
            if (spawnable is IChanneledSpellSpawnable channeledSpawnable)
            {
                channeledSpawnable.StartController();
                return;
            }
            
            if (spawnable is IInstantSpellSpawnable instantSpawnable)
            {
                GetFireDirection(spawnable.transform.position, out Vector3 direction);
                if (pendingVerticalAngle != 0f)
                {
                    // Pitches around the horizontal axis perpendicular to the aim. For example, a
                    // pitch of 5 with a level aim tilts the shot 5 degrees off the horizon.
                    direction = Quaternion.AngleAxis(pendingVerticalAngle, Vector3.Cross(Vector3.up, direction)) * direction;
                    // Reset so a later spawn without pitch does not reuse it.
                    pendingVerticalAngle = 0f;
                }
                instantSpawnable.Fire(direction);
                return;
            }

            Debug.LogWarning($"[SpawnableObjectSpell] Spawnable is neither IChanneledSpellSpawnable nor IInstantSpellSpawnable. Type: {spawnable.GetType()}", this);
        }
        
        /// <summary>
        /// Gets the fire direction from the player's aim direction
        /// </summary>
        /// <param name="spawnPosition">Position where the projectile will be spawned</param>
        /// <param name="direction">Aim direction of the caster</param>
        [Server]
        protected void GetFireDirection(Vector3 spawnPosition, out Vector3 direction)
        {
            // Use player's look direction from HFSM blackboard
            direction = casterPawn.Blackboard.AimDirection;
        }
        
    }
}
