using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Spawner for goblin NPCs that spawn at the Ritual Scroll
    /// </summary>
    public class GoblinSpawner : NetworkBehaviour, ITriggereable
    {
        [Header("Goblin Spawn Settings")]
        [Tooltip("The goblin prefab to spawn")][SerializeField]
        private GameObject goblinPrefab;

        [Header("Spawn Configuration")]
        [Tooltip("Minimum number of goblins to spawn")][SerializeField]
        private int minGoblinCount = 3;

        [Tooltip("Maximum number of goblins to spawn")][SerializeField]
        private int maxGoblinCount = 6;

        [Header("Spawn Position Settings")] [SerializeField]
        private Vector3 randomPositionRange = Vector3.zero;

        [Header("Spawn Timing")] [SerializeField]
        private bool spawnOnStart = true;

        // References to spawned goblins
        private List<GameObject> spawnedGoblins = new List<GameObject>();

        // Start is called before the first frame update
        void Start()
        {
            // Spawning runs only on the server instance. Clients receive goblins through network
            // spawning.
            if (isServer)
            {
                InitializeSpawner();
            }
        }

        /// <summary>
        /// External trigger hook that forwards to the existing server-side spawn logic
        /// </summary>
        public void Trigger()
        {
            // A call on a client does nothing. It does not forward to the server the way
            // RequestSpawnGoblin does.
            if (isServer)
            {
                SpawnGoblins();
            }
        }

        private void InitializeSpawner()
        {
            // When spawnOnStart is false, goblins appear only through Trigger, SpawnGoblins or the
            // single-spawn methods.
            if (spawnOnStart)
            {
                SpawnGoblins();
            }
        }

        // Check if more goblins can be spawned
        private bool CanSpawnMore()
        {
            // This cap is checked only on the client command path. SpawnGoblins and the server
            // branch of RequestSpawnGoblin spawn regardless of how many are tracked.
            return spawnedGoblins.Count < maxGoblinCount;
        }

        /// <summary>
        /// Spawn a random number of goblins between min and max
        /// </summary>
        [Server]
        public void SpawnGoblins()
        {
            // Returns with a warning instead of throwing, so calls made while no server is running
            // are harmless.
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void ZALVIFEN.GoblinSpawner::SpawnGoblins()' called when server was not active");
                return;
            }
            // A disabled spawner ignores every batch spawn, including those from Trigger and
            // Start.
            if (!enabled)
            {
                return;
            }

            // The int overload of Random.Range excludes its upper bound, hence +1. With the
            // defaults 3 and 6 this yields 3, 4, 5 or 6.
            int numberToSpawn = Random.Range(minGoblinCount, maxGoblinCount + 1);
            Debug.Log($"[GoblinSpawner] Spawning {numberToSpawn} goblins");

            for (int i = 0; i < numberToSpawn; i++)
            {
                // The loop index restarts at 0 on every batch, so goblin names repeat across
                // batches.
                SpawnSingleGoblin(i);
            }
        }

        /// <summary>
        /// Spawn a single goblin at a random position
        /// </summary>
        [Server]
        private GameObject SpawnSingleGoblin(int index)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'UnityEngine.GameObject ZALVIFEN.GoblinSpawner::SpawnSingleGoblin(System.Int32)' called when server was not active");
                return default;
            }
            // A missing prefab logs and returns null, so a batch logs this once per intended
            // goblin.
            if (goblinPrefab == null)
            {
                Debug.LogError("[GoblinSpawner] Goblin prefab is null!");
                return null;
            }

            // Calculate spawn position
            Vector3 spawnPosition = GetSpawnPosition();
            Quaternion spawnRotation = GetSpawnRotation();

            // Spawn the goblin
            GameObject goblin = GameManager.SpawnNetworkPrefab(
                goblinPrefab.GetComponent<NetworkIdentity>(),
                spawnPosition,
                spawnRotation,
                true
            );

            if (goblin != null)
            {
                goblin.name = $"NpcGoblin{index}";
                // Only successful spawns are tracked, so the count reflects goblins that actually
                // exist.
                spawnedGoblins.Add(goblin);
                Debug.Log($"[GoblinSpawner] Spawned {goblin.name} at {spawnPosition}");
            }
            else
            {
                Debug.LogError($"[GoblinSpawner] Failed to spawn goblin at index {index}");
            }

            return goblin;
        }

        /// <summary>
        /// Get a random spawn position based on spawn area settings
        /// </summary>
        private Vector3 GetSpawnPosition()
        {
            // Each axis is offset independently within plus or minus the range. A zero range uses
            // the spawner position itself before FindPointNavMesh adjusts it.
            return global::Utilities.Utility.FindPointNavMesh(transform.position + new Vector3(
                Random.Range(-randomPositionRange.x, randomPositionRange.x),
                Random.Range(-randomPositionRange.y, randomPositionRange.y),
                Random.Range(-randomPositionRange.z, randomPositionRange.z)
            ), 5);
        }

        /// <summary>
        /// Get spawn rotation (currently uses spawner's rotation)
        /// </summary>
        private Quaternion GetSpawnRotation()
        {
            return transform.rotation; // Currently using spawner's rotation
        }

        /// <summary>
        /// Force spawn a single goblin (useful for debugging or scripted events)
        /// </summary>
        [Server]
        public void ForceSpawnGoblin()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GoblinSpawner::ForceSpawnGoblin()' called when server was not active");
                return;
            }
            if (goblinPrefab == null)
            {
                Debug.LogError("[GoblinSpawner] Goblin prefab is null!");
                return;
            }

            // The current tracked count is used as the index, so the name continues after existing
            // goblins.
            GameObject goblin = SpawnSingleGoblin(spawnedGoblins.Count);
            if (goblin != null)
            {
                Debug.Log($"[GoblinSpawner] Force spawned {goblin.name}");
            }
        }

        /// <summary>
        /// Server-side safe API to request a goblin spawn
        /// </summary>
        public void RequestSpawnGoblin()
        {
            if (isServer)
            {
                SpawnSingleGoblin(spawnedGoblins.Count);
            }
            else
            {
                // Clients go through a command. With requiresAuthority false, any client may
                // request a spawn, and it is limited only by CanSpawnMore.
                CmdSpawnGoblin();
            }
        }

        /// <summary>
        /// Command to request goblin spawn from client
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSpawnGoblin()
        {
            if (!CanSpawnMore())
            {
                return;
            }

            SpawnSingleGoblin(spawnedGoblins.Count);
        }

        /// <summary>
        /// Despawn all goblins when the round ends
        /// </summary>
        [Server]
        public void DespawnAllGoblins()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void ZALVIFEN.GoblinSpawner::DespawnAllGoblins()' called when server was not active");
                return;
            }
            Debug.Log($"[GoblinSpawner] Despawning {spawnedGoblins.Count} goblins");

            foreach (GameObject goblin in spawnedGoblins)
            {
                if (goblin != null)
                {
                    // Get NetworkIdentity and despawn on all clients
                    NetworkIdentity networkIdentity = goblin.GetComponent<NetworkIdentity>();
                    // Only goblins without an owning client connection are destroyed. Skipped
                    // entries still lose tracking at the Clear below.
                    if (networkIdentity != null && networkIdentity.connectionToClient == null)
                    {
                        NetworkServer.Destroy(goblin);
                    }
                }
            }

            // The list is cleared after the loop because modifying it inside the foreach would
            // throw.
            spawnedGoblins.Clear();
        }

        /// <summary>
        /// Remove a specific goblin from tracking (called when goblin dies)
        /// </summary>
        [Server]
        public void RemoveDeadGoblin(GameObject goblin)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void ZALVIFEN.GoblinSpawner::RemoveDeadGoblin(UnityEngine.GameObject)' called when server was not active");
                return;
            }
            // A null or untracked goblin is ignored without logging.
            if (spawnedGoblins.Contains(goblin))
            {
                spawnedGoblins.Remove(goblin);
                Debug.Log($"[GoblinSpawner] Removed dead goblin. Remaining: {spawnedGoblins.Count}");
            }
        }
    }
}
