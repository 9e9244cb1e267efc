/*
 * Runs only on the server: Initialize removes earlier NPCs, takes limits from the current level
 * config or the serialized defaults, and draws a power budget from the generator's seeded random.
 * It gathers and shuffles entity points from deep enough rooms, then repeatedly picks an
 * affordable weighted prefab, possibly as a group, which takes one point from the end of the list.
 * Spent power is recomputed from the live NPCs each time, and the loop stops when points, the NPC
 * cap or affordable prefabs run out.
 */
using System.Collections.Generic;
using System.Linq;
using DungeonGeneration;
using Mirror;
using UnityEngine;
using ZALVIFEN;

namespace WorldSystem
{
    /// <summary>
    /// Spawns the dungeon's NPCs on the entity points of its rooms, within the level's NPC count, power and tier limits.
    /// Each NPC prefab's NpcBehaviour says what it costs (powerLevel), from which tier it may appear, how many may exist,
    /// its weight and whether it comes in groups.
    /// </summary>
    public class DungeonNpcSpawner : MonoBehaviour
    {
        /// <summary>
        /// Candidate prefabs for PickNpc; null entries are skipped.
        /// </summary>
        [Header("NPCs")]
        [SerializeField] private NpcBehaviour[] npcPrefabs = new NpcBehaviour[0];

        [Header("Placement")]
        [Tooltip("Rooms closer to the spawn room than this (in rooms) get no NPCs")]
        [SerializeField, Min(0)] private int minRoomDepth = 2;

        /// <summary>
        /// Used only when DungeonManager has no current level config.
        /// </summary>
        [Header("Limits without a level config")]
        [SerializeField, Min(1)] private int defaultMaxActiveNpcs = 5;
        [SerializeField, Min(1)] private int defaultMinPowerLevel = 5;
        [SerializeField, Min(1)] private int defaultMaxPowerLevel = 10;
        [SerializeField, Range(1, 3)] private int defaultMaxNpcTier = 1;

        /// <summary>
        /// NPCs from the last Initialize; also the source SpentPower sums over.
        /// </summary>
        private readonly List<GameObject> _spawnedNpcs = new List<GameObject>();

        public IReadOnlyList<GameObject> SpawnedNpcs => _spawnedNpcs;

        public void Initialize(DungeonGenerator generator)
        {
            // Clients and a null generator do nothing, leaving earlier NPCs in place.
            if (!NetworkServer.active || generator == null)
            {
                return;
            }

            Cleanup();

            DungeonManager.LevelConfig level = DungeonManager.Instance != null ? DungeonManager.Instance.CurrentLevelConfig : null;
            int maxActive = level?.maxActiveNpcs ?? defaultMaxActiveNpcs;
            int minPower = level?.minPowerLevel ?? defaultMinPowerLevel;
            // maxPower is raised to minPower so the range stays valid; min 5, max 10 gives a
            // budget of 5 to 10 inclusive.
            int maxPower = Mathf.Max(minPower, level?.maxPowerLevel ?? defaultMaxPowerLevel);
            int maxTier = level?.maxNpcTier ?? defaultMaxNpcTier;

            // Drawing from the generator's random ties the picks to the dungeon seed.
            System.Random random = generator.Rand;
            int powerBudget = random.Next(minPower, maxPower + 1);
            List<Transform> points = CollectSpawnPoints(generator, random);
            var spawnedPerPrefab = new Dictionary<NpcBehaviour, int>();

            while (points.Count > 0 && _spawnedNpcs.Count < maxActive)
            {
                // Recomputed from live NPCs, so destroyed ones no longer count.
                int remainingPower = powerBudget - SpentPower();
                NpcBehaviour prefab = PickNpc(random, remainingPower, maxTier, spawnedPerPrefab);
                if (prefab == null)
                {
                    // Stops once nothing fits, even with points left.
                    break;
                }

                int groupSize = 1;
                if (prefab.multiSpawn && random.NextDouble() < prefab.chanceToMultiSpawn)
                {
                    groupSize = random.Next(Mathf.Max(1, prefab.multiMinSpawn), Mathf.Max(1, prefab.multiMaxSpawn) + 1);
                }

                // One point per pick; a whole group shares it.
                Transform point = points[points.Count - 1];
                points.RemoveAt(points.Count - 1);
                // Example: budget 10, spent 4, power 3, group of 4 spawns two (7, then 10) and
                // stops at 13.
                for (int i = 0; i < groupSize && _spawnedNpcs.Count < maxActive && SpentPower() + prefab.powerLevel <= powerBudget; i++)
                {
                    if (!CanSpawnMore(prefab, spawnedPerPrefab))
                    {
                        break;
                    }

                    // The first member stands on the point; others are offset up to one unit in X
                    // and Z.
                    Vector3 position = point.position + (i == 0 ? Vector3.zero : new Vector3((float)random.NextDouble() - 0.5f, 0f, (float)random.NextDouble() - 0.5f) * 2f);
                    GameObject npc = GameManager.SpawnNetworkPrefab(prefab.GetComponent<NetworkIdentity>(), position, point.rotation, false);
                    if (npc == null)
                    {
                        // A failed spawn ends only this group; the outer loop moves to the next
                        // point.
                        break;
                    }

                    _spawnedNpcs.Add(npc);
                    // Per-prefab count checked against maxSpawnedAmount.
                    spawnedPerPrefab[prefab] = spawnedPerPrefab.TryGetValue(prefab, out int count) ? count + 1 : 1;
                }
            }

            Debug.Log($"[DungeonNpcSpawner] Spawned {_spawnedNpcs.Count} NPCs using {SpentPower()}/{powerBudget} power (max {maxActive}, tier {maxTier})");
        }

        public void Cleanup()
        {
            foreach (GameObject npc in _spawnedNpcs)
            {
                // Destroys only on the server; the list is cleared either way.
                if (npc != null && NetworkServer.active)
                {
                    NetworkServer.Destroy(npc);
                }
            }
            _spawnedNpcs.Clear();
        }

        private int SpentPower()
        {
            int spent = 0;
            foreach (GameObject npc in _spawnedNpcs)
            {
                // Destroyed NPCs, or ones without NpcBehaviour, cost nothing.
                if (npc != null && npc.TryGetComponent(out NpcBehaviour behaviour))
                {
                    spent += behaviour.powerLevel;
                }
            }
            return spent;
        }

        private NpcBehaviour PickNpc(System.Random random, int remainingPower, int maxTier, Dictionary<NpcBehaviour, int> spawnedPerPrefab)
        {
            List<NpcBehaviour> candidates = npcPrefabs
                .Where(p => p != null && p.tier <= maxTier && p.powerLevel <= remainingPower && CanSpawnMore(p, spawnedPerPrefab))
                .ToList();

            // Weights are floored at 0.01, so a zero or negative weight still keeps a small
            // chance.
            float total = candidates.Sum(p => Mathf.Max(0.01f, p.spawnWeight));
            if (candidates.Count == 0 || total <= 0f)
            {
                return null;
            }

            // Subtracts weights until the roll is used up; rounding fall-through returns the last
            // candidate.
            double roll = random.NextDouble() * total;
            foreach (NpcBehaviour candidate in candidates)
            {
                roll -= Mathf.Max(0.01f, candidate.spawnWeight);
                if (roll <= 0)
                {
                    return candidate;
                }
            }
            return candidates[candidates.Count - 1];
        }

        private static bool CanSpawnMore(NpcBehaviour prefab, Dictionary<NpcBehaviour, int> spawnedPerPrefab)
        {
            // A negative limit means unlimited; limit 2 with 2 already spawned returns false.
            return prefab.maxSpawnedAmount < 0 || !spawnedPerPrefab.TryGetValue(prefab, out int count) || count < prefab.maxSpawnedAmount;
        }

        /// <summary>
        /// Entity points of the rooms far enough from the spawn room, shuffled.
        /// </summary>
        private List<Transform> CollectSpawnPoints(DungeonGenerator generator, System.Random random)
        {
            var points = new List<Transform>();
            foreach (GraphNode node in generator.DungeonGraph)
            {
                // Skips null nodes, rooms without data and rooms shallower than minRoomDepth.
                if (node?.data == null || node.depth < minRoomDepth)
                {
                    continue;
                }

                GameplayRoom room = node.data.GetComponent<GameplayRoom>();
                if (room?.points == null)
                {
                    continue;
                }

                foreach (RoomPoint point in room.points)
                {
                    if (point != null && point.pointType == RoomPoint.PointType.Entity)
                    {
                        points.Add(point.transform);
                    }
                }
            }

            // Fisher–Yates shuffle with the seeded random, so the order follows the dungeon seed.
            for (int i = points.Count - 1; i > 0; i--)
            {
                int j = random.Next(0, i + 1);
                (points[i], points[j]) = (points[j], points[i]);
            }
            return points;
        }
    }
}
