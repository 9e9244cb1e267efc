/*
 * Spawns networked prefabs on the server from a list of configurable entries, placing each at the
 * spawner itself or at one of several spawn points. Entries can spawn once at start, repeatedly on
 * an interval in Update, all together through Trigger and SpawnAllAtPoints, or by chance roll
 * through ServerSpawnObjects. Every path goes through SpawnObject, which picks a point, applies
 * offsets, navmesh snapping and an impulse, then counts and records the spawn. Each caller passes
 * along the last point used so the next spawn avoids it. ServerDespawnObjects destroys unowned
 * spawned objects and resets the per-entry counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mirror;
using Utilities;

namespace ZALVIFEN
{
    public class NetworkSpawner : NetworkBehaviour, INetworkObjectSpawner, ITriggereable
    {
        public Transform[] SpawnPoints => spawnPoints;
        /// <summary>
        /// Destroyed objects stay in the list until ServerDespawnObjects clears it, so this stays
        /// true after they are gone.
        /// </summary>
        public bool HasSpawned => spawnedObjects.Count > 0;

        /// <summary>
        /// One spawnable entry; it is also the dictionary key for its own timer and count, so
        /// entries are tracked by reference.
        /// </summary>
        [System.Serializable]
        public class SpawnableObject
        {
            public GameObject prefab;
            [Tooltip("Set to 0 to disable interval spawning")]
            public float spawnInterval;
            [Tooltip("Maximum number of this object type to spawn locally by this spawner. Set to 0 for unlimited")]
            public int maxSpawnCount = 0;
            public bool spawnOnStart = true;
            [Tooltip("Will place on NavMesh if true")]
            public bool isAI;
            /// <summary>
            /// Added in world space, not rotated by the spawn point.
            /// </summary>
            public Vector3 positionOffset = Vector3.zero;
            /// <summary>
            /// Half-extents of a box: each axis gets a uniform value in [-x, x], so (2,0,2) spreads
            /// spawns over a 4 by 4 area.
            /// </summary>
            public Vector3 randomPositionRange = Vector3.zero;
            /// <summary>
            /// Given in the spawn point's local frame, and applied as an impulse only to
            /// non-kinematic rigidbodies.
            /// </summary>
            public Vector3 spawnForce = Vector3.zero;
            [Range(0, 1)]
            [Tooltip("Chance to spawn this object type. 1 = 100%")]
            public float spawnChance = 1f;
        }

        [Header("Spawn Settings")]
        [SerializeField] private List<SpawnableObject> spawnableObjects = new();
        [SerializeField] private bool randomizeEntriesOnSpawn = false;
        [SerializeField] private bool useSpawnerPosition = true;
        [SerializeField] private Transform[] spawnPoints;

        [SerializeField]
        [Range(0f, 100f)]
        private float minimumDistanceToPlayers = 20f;

        /// <summary>
        /// Both dictionaries must hold an entry before Update, CanSpawnMore or SpawnObject index
        /// it; InitializeSpawner fills them for the list as it stands at start.
        /// </summary>
        private readonly Dictionary<SpawnableObject, float> nextSpawnTimes = new();
        private readonly Dictionary<SpawnableObject, int> spawnCounts = new();
        private List<GameObject> spawnedObjects = new();
        /// <summary>
        /// Used by ServerSpawnObjects as a flag for whether this round's chance rolls spawned
        /// anything.
        /// </summary>
        private bool newSpawnRound = true;
        /// <summary>
        /// Turned off at start when no entry has an interval, so Update then does nothing.
        /// </summary>
        private bool updateSpawnInterval = true;

        private void Start()
        {
            // Only the server sets up timers and runs the spawn-on-start pass.
            if (isServer)
            {
                InitializeSpawner();
                if (!spawnableObjects.Any(obj => obj.spawnInterval > 0f))
                {
                    updateSpawnInterval = false;
                }
            }
        }

        public void Trigger()
        {
            if (!isServer) return;
            SpawnAllAtPoints();
        }

        private void InitializeSpawner()
        {
            Transform avoidTransform = null;
            foreach (var obj in spawnableObjects)
            {
                // A timer of 0 makes an interval entry eligible on the first Update.
                nextSpawnTimes[obj] = 0f;
                spawnCounts[obj] = 0;

                if (obj.spawnOnStart)
                {
                    Transform spawnTransform = SpawnObject(obj, avoidTransform);
                    if (spawnTransform != null)
                    {
                        avoidTransform = spawnTransform;
                    }
                }
            }
        }

        [ServerCallback]
        private void Update()
        {
            if (!NetworkServer.active) return;
            if (!updateSpawnInterval) return;

            float currentTime = Time.time;
            Transform avoidTransform = null;
            foreach (var obj in spawnableObjects)
            {
                if (obj.spawnInterval <= 0f) continue;

                // Each entry keeps its own timer: an entry with interval 5 spawned at t = 12 next
                // becomes eligible at t = 17. While the max count is reached the timer is not
                // advanced, so the check repeats every frame.
                if (currentTime >= nextSpawnTimes[obj] && CanSpawnMore(obj))
                {
                    var spawnTransform = SpawnObject(obj, avoidTransform);
                    if (spawnTransform != null)
                    {
                        avoidTransform = spawnTransform;
                    }
                    nextSpawnTimes[obj] = currentTime + obj.spawnInterval;
                }
            }
        }

        private bool CanSpawnMore(SpawnableObject spawnableObj)
        {
            // maxSpawnCount 0 means unlimited. With a max of 3 and a count of 3, no more spawn
            // until ServerDespawnObjects resets the counts.
            if (spawnableObj.maxSpawnCount > 0 && spawnCounts[spawnableObj] >= spawnableObj.maxSpawnCount)
            {
                Debug.Log($"[NetworkSpawner] Can't spawn more of {spawnableObj.prefab.name} because max spawn count is {spawnableObj.maxSpawnCount}");
                return false;
            }

            return true;
        }

        [Server]
        private Transform SpawnObject(SpawnableObject spawnableObj, Transform avoidTransform = null)
        {
            // Returns null without spawning when this component is disabled or the entry has no
            // prefab; callers then keep their previous avoid point.
            if (!enabled) return null;
            if (spawnableObj.prefab == null) return null;

            Transform spawnPoint;

            if (useSpawnerPosition)
            {
                spawnPoint = this.transform;
            }
            else
            {
                // Rules out every point within minimumDistanceToPlayers of any pawn that is
                // neither dead nor extracted, plus the previous point.
                if (minimumDistanceToPlayers > 0)
                {
                    // Filter living pawns
                    List<Pawn> nearbyPlayers = new();
                    foreach (var pawn in GameManager.Instance.playersByPlayerId.Values)
                    {
                        if (!pawn.IsDead && !pawn.IsExtracted)
                        {
                            nearbyPlayers.Add(pawn);
                        }
                    }

                    var invalidSpawns = new HashSet<Transform>();

                    if (avoidTransform != null)
                    {
                        invalidSpawns.Add(avoidTransform);
                    }

                    for (int i = 0; i < spawnPoints.Length; i++)
                    {
                        for (int j = 0; j < nearbyPlayers.Count; j++)
                        {
                            if (Vector3.Distance(nearbyPlayers[j].transform.position, spawnPoints[i].position) < minimumDistanceToPlayers)
                            {
                                invalidSpawns.Add(spawnPoints[i]);
                                break;
                            }
                        }
                    }

                    // When every point is ruled out, it picks the point whose nearest pawn's
                    // distance is closest to the minimum. With a minimum of 20, a point whose
                    // nearest pawn is 5 away scores 15, and one at 18 scores 2, so the second
                    // wins. With no living pawns the loop ends at once and a random point is used.
                    if (invalidSpawns.Count > 0 && invalidSpawns.Count == spawnPoints.Length)
                    {
                        Transform furthestValidSpawn = null;
                        float furthestDistance = float.MaxValue;
                        foreach (var candidate in spawnPoints)
                        {
                            if (nearbyPlayers.Count == 0) break;
                            float distance = Mathf.Abs(nearbyPlayers.Min(pawn => Vector3.Distance(pawn.transform.position, candidate.position)) - minimumDistanceToPlayers);
                            if (distance < furthestDistance)
                            {
                                furthestDistance = distance;
                                furthestValidSpawn = candidate;
                            }
                        }

                        if (furthestValidSpawn != null)
                        {
                            spawnPoint = furthestValidSpawn;
                        }
                        else
                        {
                            spawnPoint = spawnPoints[UnityEngine.Random.Range(0, spawnPoints.Length)];
                        }
                    }
                    else if (invalidSpawns.Count > 0)
                    {
                        // Otherwise a random point is chosen among those not ruled out.
                        var validSpawns = spawnPoints.Where(point => !invalidSpawns.Contains(point)).ToList();
                        spawnPoint = validSpawns[UnityEngine.Random.Range(0, validSpawns.Count)];
                    }
                    else
                    {
                        spawnPoint = spawnPoints[UnityEngine.Random.Range(0, spawnPoints.Length)];
                    }
                }
                else
                {
                    spawnPoint = spawnPoints[UnityEngine.Random.Range(0, spawnPoints.Length)];
                }
            }

            Vector3 spawnPosition = spawnPoint.position;
            spawnPosition += spawnableObj.positionOffset;
            spawnPosition += new Vector3(
                UnityEngine.Random.Range(-spawnableObj.randomPositionRange.x, spawnableObj.randomPositionRange.x),
                UnityEngine.Random.Range(-spawnableObj.randomPositionRange.y, spawnableObj.randomPositionRange.y),
                UnityEngine.Random.Range(-spawnableObj.randomPositionRange.z, spawnableObj.randomPositionRange.z)
            );

            // AI entries are moved onto the navmesh after the offsets are applied.
            if (spawnableObj.isAI)
            {
                spawnPosition = Utility.FindPointNavMesh(spawnPosition);
            }

            GameObject obj = GameManager.SpawnNetworkPrefab(
                spawnableObj.prefab.GetComponent<NetworkIdentity>(),
                spawnPosition,
                spawnPoint.rotation
                );

            var rb = obj.GetComponent<Rigidbody>();
            // The force direction is turned into the spawn point's frame and rescaled to its
            // original length. For example, force (0,0,10) at a point facing world +X becomes an
            // impulse of 10 along +X.
            if (rb != null && !rb.isKinematic && spawnableObj.spawnForce != Vector3.zero)
            {
                // rotate spawn force by spawn point rotation
                Vector3 rotatedSpawnForce = spawnPoint.TransformDirection(spawnableObj.spawnForce.normalized);
                rotatedSpawnForce *= spawnableObj.spawnForce.magnitude;
                rb.AddForce(rotatedSpawnForce, ForceMode.Impulse);
            }


            // Counted and recorded only after a spawn; the returned point becomes the next
            // caller's avoid point.
            spawnCounts[spawnableObj]++;
            spawnedObjects.Add(obj);

            return spawnPoint;
        }

        [Server]
        public void SpawnAllAtPoints()
        {
            if (spawnPoints == null || spawnPoints.Length == 0)
            {
                Debug.LogError("[NetworkSpawner] No spawn points set!", this);
                return;
            }

            if (spawnableObjects.Count == 0)
            {
                Debug.LogWarning("[NetworkSpawner] No spawnable objects to spawn.");
                return;
            }

            if (randomizeEntriesOnSpawn)
            {
                // Shuffling changes which entries the round-robin below hands out first.
                Utility.Shuffle(spawnableObjects);
            }

            Transform avoidTransform = null;
            // Makes one spawn per spawn point, taking entries round-robin: 5 points and entries A,
            // B give A, B, A, B, A. The index only picks the entry, while SpawnObject chooses the
            // location itself. Entries at their max count are skipped rather than replaced.
            for (int i = 0; i < spawnPoints.Length; i++)
            {
                SpawnableObject spawnableObject = spawnableObjects[i % spawnableObjects.Count];
                if (!CanSpawnMore(spawnableObject)) continue;
                var spawnTransform = SpawnObject(spawnableObject, avoidTransform);
                if (spawnTransform != null)
                {
                    avoidTransform = spawnTransform;
                }
            }
        }

        public void SetSpawnPoints(Transform[] points)
        {
            spawnPoints = points;
        }

        [Server]
        public void ServerSpawnObjects()
        {
            newSpawnRound = true;
            Transform avoidTransform = null;
            foreach (var spawnableObj in spawnableObjects)
            {
                // Each entry rolls independently against its spawnChance; max counts are not
                // checked on this path.
                if (UnityEngine.Random.Range(0f, 1f) < spawnableObj.spawnChance)
                {
                    var spawnTransform = SpawnObject(spawnableObj, avoidTransform);
                    if (spawnTransform != null)
                    {
                        avoidTransform = spawnTransform;
                    }
                    newSpawnRound = false;
                }
            }

            // If nothing has been spawned this spawn round, spawn one random object
            if (newSpawnRound && spawnableObjects.Count > 0)
            {
                // The fallback ignores spawnChance and the avoid point. With two entries at 0.5,
                // both miss a quarter of the time, and then one of them is picked uniformly.
                int randIndex = UnityEngine.Random.Range(0, spawnableObjects.Count);
                SpawnObject(spawnableObjects[randIndex]);
            }
        }

        [Server]
        public void ServerDespawnObjects()
        {
            foreach (var obj in spawnedObjects)
            {
                if (obj != null)
                {
                    var networkIdentity = obj.GetComponent<NetworkIdentity>();
                    // Objects owned by a client connection are left alive, but are still dropped
                    // from the list below.
                    if (networkIdentity != null && networkIdentity.connectionToClient == null)
                    {
                        NetworkServer.Destroy(obj);
                    }
                }
            }
            spawnedObjects.Clear();

            // Iterates over a copy of the keys so the dictionary is not enumerated while its
            // values are written. Resetting each count to 0 lets capped entries spawn again.
            foreach (SpawnableObject spawnableObject in new List<SpawnableObject>(spawnCounts.Keys))
            {
                spawnCounts[spawnableObject] = 0;
            }
        }
    }
}
