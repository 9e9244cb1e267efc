using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Spawner for the gargoyle NPC that appears from the celestial statue at a certain round
    /// </summary>
    public class GargoyleSpawner : NetworkBehaviour, ITriggereable
    {
        [Header("Gargoyle Spawn Settings")]
        [Tooltip("The gargoyle NPC prefab to spawn")]
        [SerializeField] private GameObject gargoylePrefab;

        [Tooltip("Static gargoyle prefab to spawn when statue mode is enabled")]
        [SerializeField] private GameObject staticGargoylePrefab;

        [Header("Statue Mode Settings")]
        [Tooltip("If enabled, the gargoyle will spawn as a static statue instead of an NPC")]
        [SerializeField] private bool enableStatueMode = true;
        
        [Tooltip("Chance (0-1) that a gargoyle will spawn as a statue after minimum rounds")]
        [SerializeField] private float statueChance = 0.5f;
        
        [Tooltip("Minimum rounds played before gargoyle can spawn as NPC (before this, always spawns as statue)")]
        [SerializeField] private int minRoundsForStatueMode = 4;

        // References to spawned objects
        private GameObject spawnedGargoyle;
        private GameObject spawnedStatue;

        // Per-client visuals: synchronized so every client can react
        [SyncVar(hook = nameof(OnStaticGargoyleSpawnedChanged))]
        private bool _staticGargoyleSpawned = false;

        [SerializeField] private bool spawnOnStart = true;

        /// <summary>
        /// Check if a gargoyle has been spawned
        /// </summary>
        public bool HasSpawned => spawnedGargoyle != null || spawnedStatue != null;

        // Start is called before the first frame update
        private void Start()
        {
            // Start runs on every peer, but only the server decides and spawns. Clients follow
            // through the SyncVar.
            if (isServer && spawnOnStart)
            {
                SpawnGargoyle();
            }
        }

        /// <summary>
        /// External trigger hook that spawns the gargoyle (server only)
        /// </summary>
        public void Trigger()
        {
            if (isServer)
            {
                SpawnGargoyle();
            }
        }

        /// <summary>
        /// Spawn a gargoyle — decides between NPC or static statue
        /// </summary>
        [Server]
        public void SpawnGargoyle()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GargoyleSpawner::SpawnGargoyle()' called when server was not active");
                return;
            }
            // A disabled spawner ignores both Start and Trigger calls.
            if (!enabled)
            {
                return;
            }

            // Clean up any existing gargoyle
            DespawnCurrent();

            // Decide whether to spawn as statue or NPC
            bool shouldSpawnAsStatue = ShouldSpawnAsStatue();

            // Update the SyncVar before spawning so every client runs its
            // OnStaticGargoyleSpawnedChanged hook
            if (_staticGargoyleSpawned != shouldSpawnAsStatue)
            {
                // Mirror runs the hook on clients only when the value actually changes. If two
                // statue rolls come in a row, clients keep the statue they already show.
                _staticGargoyleSpawned = shouldSpawnAsStatue;
            }

            if (shouldSpawnAsStatue)
            {
                SpawnStaticGargoyle();
            }
            else
            {
                SpawnNpcGargoyle();
            }
        }

        /// <summary>
        /// Determine if the gargoyle should spawn as a static statue
        /// </summary>
        [Server]
        private bool ShouldSpawnAsStatue()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Boolean ZALVIFEN.GargoyleSpawner::ShouldSpawnAsStatue()' called when server was not active");
                // Returning false here means an NPC would be chosen.
                return default;
            }
            // If statue mode is disabled, always spawn as NPC
            if (!enableStatueMode)
            {
                return false;
            }

            // If GameManager exists, check round count
            if (GameManager.Instance != null)
            {
                // Before minimum rounds, always spawn as statue
                if (GameManager.Instance.TotalRoundsPlayed < minRoundsForStatueMode)
                {
                    return true;
                }

                // After minimum rounds, use chance-based randomness
                // Compare random value [0, 1) against statueChance threshold
                // e.g., 0.5 chance = 50% of range triggers statue mode
                return UnityEngine.Random.value < statueChance;
            }

            // Fallback: if GameManager doesn't exist, always spawn as statue
            return true;
        }

        /// <summary>
        /// Spawn the gargoyle as an NPC
        /// </summary>
        [Server]
        private GameObject SpawnNpcGargoyle()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'UnityEngine.GameObject ZALVIFEN.GargoyleSpawner::SpawnNpcGargoyle()' called when server was not active");
                return default;
            }
            if (gargoylePrefab == null)
            {
                Debug.LogError("[GargoyleSpawner] Gargoyle prefab is null!");
                return null;
            }

            spawnedGargoyle = GameManager.SpawnNetworkPrefab(
                gargoylePrefab.GetComponent<NetworkIdentity>(),
                transform.position,
                transform.rotation,
                true
            );

            // On failure the field stays null, so HasSpawned reports false for the NPC.
            if (spawnedGargoyle == null)
            {
                Debug.LogError("[GargoyleSpawner] Failed to spawn NPC gargoyle");
            }

            return spawnedGargoyle;
        }

        /// <summary>
        /// Spawn the gargoyle as a static statue
        /// </summary>
        private void SpawnStaticGargoyle()
        {
            if (staticGargoylePrefab == null)
            {
                Debug.LogError("[GargoyleSpawner] Static gargoyle prefab is null!");
                return;
            }

            // Instantiate as a child — the statue inherits the spawner's network
            // position and is visible on every client via the SyncVar hook.
            if (spawnedStatue != null)
            {
                // Dropping the old copy first keeps at most one statue under this spawner.
                Destroy(spawnedStatue);
            }

            // This is a plain local Instantiate, not a network spawn. Each peer that reaches this
            // line creates its own copy, parented to the spawner so it follows its pose.
            spawnedStatue = Instantiate(staticGargoylePrefab, transform);
        }

        /// <summary>
        /// Despawn the current NPC gargoyle
        /// </summary>
        [Server]
        public void DespawnCurrent()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void ZALVIFEN.GargoyleSpawner::DespawnCurrent()' called when server was not active");
                return;
            }
            if (spawnedGargoyle != null)
            {
                var networkIdentity = spawnedGargoyle.GetComponent<NetworkIdentity>();
                // Only objects not owned by a client connection are destroyed here. The reference
                // is cleared either way, so an owned NPC is no longer tracked.
                if (networkIdentity != null && networkIdentity.connectionToClient == null)
                {
                    NetworkServer.Destroy(spawnedGargoyle);
                }
                spawnedGargoyle = null;
            }
        }

        /// <summary>
        /// SyncVar hook — called on clients (and the host) whenever
        /// _staticGargoyleSpawned changes, so the statue is shown to all players.
        /// </summary>
        private void OnStaticGargoyleSpawnedChanged(bool oldValue, bool newValue)
        {
            // When the hook runs, the field already holds newValue, so reading the field gives the
            // same result.
            if (_staticGargoyleSpawned)
            {
                // Only spawn if not already showing (guards against duplicate spawns)
                if (spawnedStatue == null)
                {
                    SpawnStaticGargoyle();
                }
            }
            else
            {
                // Remove the statue when reset (next round: re-rolled as NPC)
                if (spawnedStatue != null)
                {
                    Destroy(spawnedStatue);
                    spawnedStatue = null;
                }
            }
        }
    }
}
