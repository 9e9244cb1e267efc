/*
 * Spawns networked copies of one enemy prefab on the server with Mirror and tracks them in a
 * single list shared by every spawn, cleanup and squad method. A batch of random size is spawned
 * on Start when enabled, or each time Trigger runs. Single spawns can come from server code or
 * from a client command. After each spawn a coroutine waits briefly, then gives the new enemies
 * skin indices and a back-reference to this spawner, and rebuilds every tracked enemy's squad
 * list. Removal, null cleanup and despawn keep that list in step with the scene.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using Utilities;
using ZALVIFEN.Npc.UsEnemy;

namespace ZALVIFEN
{
    public class UsEnemySpawner : NetworkBehaviour, ITriggereable
    {
        [Header("Us Enemy Spawn Settings")]
        [Tooltip("The us enemy prefab to spawn")]
        [SerializeField] private GameObject usEnemyPrefab;
        
        [Header("Spawn Configuration")]
        [Tooltip("Minimum number of us enemies to spawn")]
        [SerializeField] private int minUsEnemyCount = 3;
        [Tooltip("Maximum number of us enemies to spawn")]
        [SerializeField] private int maxUsEnemyCount = 6;

        [Header("Spawn Position Settings")]
        [SerializeField] private Vector3 randomPositionRange = Vector3.zero;
        
        [Header("Spawn Timing")]
        [SerializeField] private bool spawnOnStart = true;

        /// <summary>
        /// Tracking list for every enemy this spawner created, across all batches and single
        /// spawns. Destroyed enemies stay in it until RemoveDeadUsEnemy, CleanupDeadUsEnemies or
        /// DespawnAllUsEnemies removes them, so the counts below can include them.
        /// </summary>
        private List<GameObject> spawnedUsEnemies = new List<GameObject>();

        public bool HasSpawned => spawnedUsEnemies.Count > 0;
        public int SpawnedUsEnemyCount => spawnedUsEnemies.Count;

        private void Start()
        {   
            // isServer is checked because only the server spawns; on clients nothing is spawned at
            // start.
            if (isServer)
            {
                InitializeSpawner();
            }
        }

        public void Trigger()
        {
            // Client-side triggers are ignored here rather than forwarded to the server.
            if (!isServer) return;

            SpawnUsEnemies();
        }

        private void InitializeSpawner()
        {
            if (spawnOnStart)
            {
                SpawnUsEnemies();
            }
        }

        private bool CanSpawnMore()
        {
            // Strictly less than, so a count equal to maxUsEnemyCount refuses further requests.
            return spawnedUsEnemies.Count < maxUsEnemyCount;
        }

        /// <summary>
        /// Spawns a specific number of us enemies
        /// </summary>
        /// <param name="count">Number of us enemies to spawn</param>
        /// <returns>List of spawned us enemy GameObjects</returns>
        [Server]
        public List<GameObject> SpawnUsEnemies(int count)
        {
            // Returns null, not an empty list, when the component is disabled, so callers must
            // handle both.
            if (!enabled) return null;

            // The count is taken as given and is not checked against maxUsEnemyCount or the
            // current tracked total.
            List<GameObject> spawnedEnemies = new List<GameObject>();

            // Spawn us enemies
            for (int i = 0; i < count; i++)
            {
                // The loop index becomes the name suffix, so each call names its enemies starting
                // from NpcUsEnemy0.
                GameObject usEnemy = SpawnSingleUsEnemy(i);
                if (usEnemy != null)
                {
                    spawnedEnemies.Add(usEnemy);
                }
            }

            // Set up squad relationships after all us enemies are spawned
            if (spawnedEnemies.Count > 0)
            {
                // Only this call's enemies get skin indices, but the coroutine rebuilds squad
                // lists for everything tracked.
                StartCoroutine(SetupSquadRelationshipsDelayed(spawnedEnemies));
            }

            return spawnedEnemies;
        }

        /// <summary>
        /// Spawns us enemies within the configured count range
        /// </summary>
        [Server]
        public void SpawnUsEnemies()
        {
            if (!enabled) return;

            // Determine how many us enemies to spawn
            int targetCount = Random.Range(minUsEnemyCount, maxUsEnemyCount + 1);
            
            // Calculate how many to actually spawn (accounting for existing us enemies)
            int currentCount = spawnedUsEnemies.Count;
            // Because targetCount never exceeds maxUsEnemyCount, the first term is never the
            // larger one. For example, with min 3, max 6, 2 already tracked and target 5, min(3,
            // 4) gives 3 to spawn. With 6 tracked and target 4, min(-2, 0) gives -2, which the
            // check below rejects.
            int enemiesToSpawn = Mathf.Min(targetCount - currentCount, maxUsEnemyCount - currentCount);

            if (enemiesToSpawn <= 0)
            {
                Debug.Log($"[UsEnemySpawner] Already at target count ({currentCount}/{targetCount})");
                return;
            }

            Debug.Log($"[UsEnemySpawner] Spawning {enemiesToSpawn} us enemies (current: {currentCount}, target: {targetCount})");

            List<GameObject> spawnedEnemies = new List<GameObject>();

            // Spawn us enemies
            for (int i = 0; i < enemiesToSpawn; i++)
            {
                // A spawn that returns null is logged inside SpawnSingleUsEnemy and simply
                // skipped, so fewer than enemiesToSpawn may be created.
                GameObject usEnemy = SpawnSingleUsEnemy(i);
                if (usEnemy != null)
                {
                    spawnedEnemies.Add(usEnemy);
                }
            }

            // Set up squad relationships after all us enemies are spawned
            if (spawnedEnemies.Count > 0)
            {
                StartCoroutine(SetupSquadRelationshipsDelayed(spawnedEnemies));
            }
        }

        [Server]
        private GameObject SpawnSingleUsEnemy(int index)
        {
            if (usEnemyPrefab == null)
            {
                Debug.LogError("[UsEnemySpawner] Us enemy prefab is null!");
                return null;
            }

            Vector3 spawnPosition = GetSpawnPosition();
            Quaternion spawnRotation = GetSpawnRotation();

            // The prefab must carry a NetworkIdentity, since that component is what is passed to
            // GameManager.SpawnNetworkPrefab.
            GameObject usEnemy = GameManager.SpawnNetworkPrefab(usEnemyPrefab.GetComponent<NetworkIdentity>(), spawnPosition, spawnRotation, true);
            
            if (usEnemy != null)
            {
                usEnemy.name = $"NpcUsEnemy{index}";
                // The enemy is tracked as soon as the spawn returns it, before squad setup runs,
                // so counts and squad rebuilds include it immediately.
                spawnedUsEnemies.Add(usEnemy);
            }
            else
            {
                Debug.LogError($"[UsEnemySpawner] Failed to spawn us enemy at index {index}");
            }
            
            return usEnemy;
        }

        [Server]
        private GameObject SpawnSingleUsEnemyAtPosition(int index, Vector3 customSpawnPosition)
        {
            if (usEnemyPrefab == null)
            {
                Debug.LogError("[UsEnemySpawner] Us enemy prefab is null!");
                return null;
            }

            // Use the provided custom spawn position, adjusted to NavMesh
            Vector3 spawnPosition = Utility.FindPointNavMesh(customSpawnPosition, 5f);
            Quaternion spawnRotation = GetSpawnRotation();

            GameObject usEnemy = GameManager.SpawnNetworkPrefab(usEnemyPrefab.GetComponent<NetworkIdentity>(), spawnPosition, spawnRotation, true);
            
            if (usEnemy != null)
            {
                // The index comes from the caller, which passes the tracked count, so names
                // continue from the list size.
                usEnemy.name = $"NpcUsEnemy{index}";
                spawnedUsEnemies.Add(usEnemy);
                Debug.Log($"[UsEnemySpawner] Spawned {usEnemy.name} at custom position {spawnPosition}");
            }
            else
            {
                Debug.LogError($"[UsEnemySpawner] Failed to spawn us enemy at index {index} at custom position {spawnPosition}");
            }
            
            return usEnemy;
        }

        private Vector3 GetSpawnPosition()
        {
            Vector3 randomOffset = new Vector3(
                Random.Range(-randomPositionRange.x, randomPositionRange.x),
                Random.Range(-randomPositionRange.y, randomPositionRange.y),
                Random.Range(-randomPositionRange.z, randomPositionRange.z)
            );

            // The offset is applied in world axes around the spawner's position and is not rotated
            // by the spawner's rotation.
            return Utility.FindPointNavMesh(transform.position + randomOffset, 5f);
        }

        private Quaternion GetSpawnRotation()
        {
            // Every enemy faces the same way as the spawner.
            return transform.rotation;
        }

        /// <summary>
        /// Force spawn a single us enemy immediately (for testing or special cases)
        /// </summary>
        [Server]
        public void ForceSpawnUsEnemy()
        {
            if (usEnemyPrefab == null)
            {
                Debug.LogError("[UsEnemySpawner] Us enemy prefab is null!");
                return;
            }

            // The tracked count is used as the name index. No enabled or max-count check is done,
            // so this can go past maxUsEnemyCount.
            GameObject usEnemy = SpawnSingleUsEnemy(spawnedUsEnemies.Count);
            if (usEnemy != null)
            {
                Debug.Log($"[UsEnemySpawner] Force spawned {usEnemy.name}");
                
                // Set up squad relationship for the force-spawned us enemy
                List<GameObject> singleUsEnemy = new List<GameObject> { usEnemy };
                // The enemy is wrapped in a one-element list, so it always receives skin index 0
                // in the coroutine.
                StartCoroutine(SetupSquadRelationshipsDelayed(singleUsEnemy));
            }
        }

        /// <summary>
        /// Force spawn a single us enemy at a specific position (for testing or special cases)
        /// </summary>
        /// <param name="customSpawnPosition">Custom position to spawn the us enemy</param>
        /// <returns>The spawned us enemy GameObject</returns>
        [Server]
        public GameObject ForceSpawnUsEnemy(Vector3 customSpawnPosition)
        {
            if (usEnemyPrefab == null)
            {
                Debug.LogError("[UsEnemySpawner] Us enemy prefab is null!");
                return null;
            }

            // Like the overload above, this ignores enabled and maxUsEnemyCount.
            GameObject usEnemy = SpawnSingleUsEnemyAtPosition(spawnedUsEnemies.Count, customSpawnPosition);
            if (usEnemy != null)
            {
                Debug.Log($"[UsEnemySpawner] Force spawned {usEnemy.name} at custom position {customSpawnPosition}");
                
                // Set up squad relationship for the force-spawned us enemy
                List<GameObject> singleUsEnemy = new List<GameObject> { usEnemy };
                StartCoroutine(SetupSquadRelationshipsDelayed(singleUsEnemy));
            }
            
            return usEnemy;
        }

        /// <summary>
        /// Request to spawn a single us enemy (callable from non-server code)
        /// </summary>
        public void RequestSpawnUsEnemy()
        {
            // On the server this spawns directly without the cleanup and cap check that the client
            // path gets in CmdSpawnUsEnemy.
            if (isServer)
            {
                // If we're the server, spawn directly
                GameObject usEnemy = SpawnSingleUsEnemy(spawnedUsEnemies.Count);
                if (usEnemy != null)
                {
                    List<GameObject> singleUsEnemy = new List<GameObject> { usEnemy };
                    StartCoroutine(SetupSquadRelationshipsDelayed(singleUsEnemy));
                }
            }
            else
            {
                // If we're a client, request the server to spawn
                CmdSpawnUsEnemy();
            }
        }

        /// <summary>
        /// requiresAuthority = false lets any connected client invoke this, not only the owner of
        /// the spawner.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSpawnUsEnemy()
        {
            if (!enabled) return;

            // Destroyed enemies are pruned first so they do not count toward the cap. For example,
            // with max 6 and 6 tracked of which 2 are destroyed, the list drops to 4 and a spawn
            // is allowed.
            CleanupDeadUsEnemies();
            if (!CanSpawnMore())
            {
                Debug.Log($"[UsEnemySpawner] Spawn request ignored, already at max count ({spawnedUsEnemies.Count}/{maxUsEnemyCount})");
                return;
            }

            // The name index is taken after cleanup, so it reflects the pruned count.
            GameObject usEnemy = SpawnSingleUsEnemy(spawnedUsEnemies.Count);
            if (usEnemy != null)
            {
                List<GameObject> singleUsEnemy = new List<GameObject> { usEnemy };
                StartCoroutine(SetupSquadRelationshipsDelayed(singleUsEnemy));
            }
        }

        /// <summary>
        /// Despawns all currently spawned us enemies
        /// </summary>
        [Server]
        public void DespawnAllUsEnemies()
        {
            Debug.Log($"[UsEnemySpawner] Despawning {spawnedUsEnemies.Count} us enemies");

            // Tracked enemies that have a client connection, or no NetworkIdentity, are left in
            // the scene but are still dropped from tracking by the Clear below.
            foreach (GameObject usEnemy in spawnedUsEnemies)
            {
                if (usEnemy != null)
                {
                    NetworkIdentity identity = usEnemy.GetComponent<NetworkIdentity>();
                    if (identity != null && identity.connectionToClient == null)
                    {
                        // Don't destroy player-controlled us enemies
                        NetworkServer.Destroy(usEnemy);
                    }
                }
            }

            // Clearing without a squad rebuild leaves any surviving enemies holding their old
            // squad lists.
            spawnedUsEnemies.Clear();
        }

        /// <summary>
        /// Removes a dead us enemy from the tracking list
        /// </summary>
        /// <param name="usEnemy">The us enemy that died</param>
        [Server]
        public void RemoveDeadUsEnemy(GameObject usEnemy)
        {
            // Objects not in the list are ignored silently and trigger no squad rebuild.
            if (spawnedUsEnemies.Contains(usEnemy))
            {
                // Squad lists are rebuilt right after removal so no remaining enemy keeps a
                // reference to the removed one.
                spawnedUsEnemies.Remove(usEnemy);
                
                // Update squad lists for remaining us enemies
                UpdateAllUsEnemySquadLists();
                
                Debug.Log($"[UsEnemySpawner] Removed dead us enemy. Remaining: {spawnedUsEnemies.Count}");
            }
        }

        /// <summary>
        /// Cleans up null references in the spawned us enemies list
        /// </summary>
        [Server]
        public void CleanupDeadUsEnemies()
        {
            // Unity's overloaded == makes destroyed objects compare equal to null, so this removes
            // both true nulls and destroyed enemies.
            int removedCount = spawnedUsEnemies.RemoveAll(usEnemy => usEnemy == null);
            if (removedCount > 0)
            {
                Debug.Log($"[UsEnemySpawner] Cleaned up {removedCount} dead us enemy references");
                // Squads are only rebuilt when something was removed, which skips the nested loop
                // in the common case.
                UpdateAllUsEnemySquadLists();
            }
        }

        /// <summary>
        /// Validates that all spawned us enemies have proper squad references
        /// </summary>
        /// <returns>True if all us enemies have valid squad references</returns>
        [Server]
        public bool ValidateSquadIntegrity()
        {
            // Any single failure makes the result false, but the loop keeps going so every problem
            // is logged and counted.
            bool isValid = true;
            int totalUsEnemies = spawnedUsEnemies.Count;
            int usEnemiesWithSquads = 0;

            foreach (GameObject usEnemy in spawnedUsEnemies)
            {
                if (usEnemy == null)
                {
                    Debug.LogError("[UsEnemySpawner] Found null us enemy in spawned list!");
                    isValid = false;
                    continue;
                }

                UsEnemyStateMachine usEnemyStateMachine = usEnemy.GetComponent<UsEnemyStateMachine>();
                if (usEnemyStateMachine == null)
                {
                    Debug.LogError($"[UsEnemySpawner] Us enemy {usEnemy.name} missing UsEnemyStateMachine!");
                    isValid = false;
                    continue;
                }

                // Only the presence of a list is checked; its contents are not compared against
                // the tracked enemies.
                if (usEnemyStateMachine.SquadUsEnemies == null)
                {
                    Debug.LogError($"[UsEnemySpawner] Us enemy {usEnemy.name} has null squad list!");
                    isValid = false;
                    continue;
                }

                usEnemiesWithSquads++;
            }

            Debug.Log($"[UsEnemySpawner] Squad integrity check: {usEnemiesWithSquads}/{totalUsEnemies} valid squads");
            return isValid;
        }

        [Server]
        private IEnumerator SetupSquadRelationshipsDelayed(List<GameObject> newlySpawnedUsEnemies)
        {
            // The first yield waits one frame, and the 0.1 second wait follows. This gives the
            // newly spawned objects time to run their own startup before the spawner touches their
            // components.
            yield return null;

            // Wait for all us enemies to be fully spawned and initialized
            yield return new WaitForSeconds(0.1f);

            // Assign skin indices and set spawner references
            List<GameObject> validUsEnemies = new List<GameObject>();
            // Skin indices restart at 0 for each batch and only advance for enemies that have a
            // UsEnemyStateMachine. For example, a batch of A, B and C where B lacks the component
            // gives A skin 0 and C skin 1.
            int skinIndex = 0;

            foreach (GameObject usEnemy in newlySpawnedUsEnemies)
            {
                // Enemies destroyed during the wait are skipped here.
                if (usEnemy != null)
                {
                    UsEnemyStateMachine usEnemyStateMachine = usEnemy.GetComponent<UsEnemyStateMachine>();
                    if (usEnemyStateMachine != null)
                    {
                        validUsEnemies.Add(usEnemy);
                        // Set spawner reference and skin index before other initialization
                        usEnemyStateMachine.SetSkinId(skinIndex);
                        // This back-reference is set before the squad lists are rebuilt below.
                        usEnemyStateMachine.SetUsEnemySpawner(this);
                        skinIndex++;
                    }
                    else
                    {
                        Debug.LogWarning($"[UsEnemySpawner] Us enemy {usEnemy.name} doesn't have UsEnemyStateMachine component!");
                    }
                }
            }

            // Update all us enemy squad lists to include all spawned us enemies
            if (validUsEnemies.Count > 0)
            {
                // The rebuild covers every tracked enemy, not only this batch, so older enemies
                // gain the new ones as squad mates.
                UpdateAllUsEnemySquadLists();
                ValidateSquadSetup();
            }
        }

        [Server]
        private void SetUsEnemySquadList(UsEnemyStateMachine usEnemyStateMachine)
        {
            if (usEnemyStateMachine == null)
            {
                Debug.LogError("[UsEnemySpawner] Cannot set squad list for null UsEnemyStateMachine");
                return;
            }

            // Create list of all us enemies except this one
            List<UsEnemyStateMachine> squadList = new List<UsEnemyStateMachine>();
            
            // Each enemy's squad is every other tracked enemy that has a state machine, matched by
            // component reference. With A, B and C tracked, A gets [B, C] and B gets [A, C].
            foreach (GameObject usEnemy in spawnedUsEnemies)
            {
                if (usEnemy != null)
                {
                    UsEnemyStateMachine usEnemyStateMachineComponent = usEnemy.GetComponent<UsEnemyStateMachine>();
                    if (usEnemyStateMachineComponent != null && usEnemyStateMachineComponent != usEnemyStateMachine)
                    {
                        squadList.Add(usEnemyStateMachineComponent);
                    }
                }
            }

            // Set the squad list directly using server-side method
            usEnemyStateMachine.SetSquadUsEnemies(squadList);
        }

        [Server]
        private void UpdateAllUsEnemySquadLists()
        {
            int updatedCount = 0;
            // Calls SetUsEnemySquadList for each tracked enemy, and each call walks the whole list
            // again. The work therefore grows with the square of the tracked count.
            foreach (GameObject usEnemy in spawnedUsEnemies)
            {
                if (usEnemy != null)
                {
                    UsEnemyStateMachine usEnemyStateMachine = usEnemy.GetComponent<UsEnemyStateMachine>();
                    if (usEnemyStateMachine != null)
                    {
                        SetUsEnemySquadList(usEnemyStateMachine);
                        updatedCount++;
                    }
                }
            }

            Debug.Log($"[UsEnemySpawner] Updated squad lists for {updatedCount} us enemies");
        }

        [Server]
        private void ValidateSquadSetup()
        {
            int totalUsEnemies = 0;
            int validSquadMembers = 0;

            // Only logs an error for each tracked enemy that lacks a state machine or a squad
            // list. The totals it computes are not reported or returned.
            foreach (GameObject usEnemy in spawnedUsEnemies)
            {
                if (usEnemy != null)
                {
                    totalUsEnemies++;
                    UsEnemyStateMachine usEnemyStateMachine = usEnemy.GetComponent<UsEnemyStateMachine>();
                    if (usEnemyStateMachine != null && usEnemyStateMachine.SquadUsEnemies != null)
                    {
                        validSquadMembers++;
                    }
                    else
                    {
                        Debug.LogError($"[UsEnemySpawner] {usEnemy.name} has invalid squad setup!");
                    }
                }
            }
        }

        public List<GameObject> GetSpawnedUsEnemies()
        {
            // Returns a shallow copy, so callers can change the returned list without affecting
            // tracking. It may still contain destroyed enemies.
            return new List<GameObject>(spawnedUsEnemies);
        }
    }
}
