/*
 * Rolls once on the server: a chance check, a weighted pick among entries that have a prefab, then
 * a random point, and spawns the pick through GameManager. _hasRolled turns later calls into
 * no-ops, even when the chance check or the pick failed.
 */
using System;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ZALVIFEN
{
    /// <summary>
    /// Spawns one networked entity picked by weight at one of its points, once, when the server runs.
    /// </summary>
    public class RandomEntitySpawner : MonoBehaviour
    {
        [Serializable]
        public class Entry
        {
            public NetworkIdentity prefab;
            [Min(0f)] public float weight = 1f;
        }

        [Header("Entities")]
        [SerializeField] private Entry[] entries = new Entry[0];
        [SerializeField, Range(0f, 1f)] private float spawnChance = 1f;

        [Header("Placement")]
        [Tooltip("Points to spawn at. Empty = this transform")]
        [SerializeField] private Transform[] spawnPoints = new Transform[0];

        private bool _hasRolled;
        private GameObject _spawned;

        public GameObject Spawned => _spawned;

        // Unity calls this before the server may be running; GameManager calls it again once it is.
        public void Start()
        {
            if (!NetworkServer.active || _hasRolled)
            {
                return;
            }

            _hasRolled = true;
            // With spawnChance 0.25, the spawn goes ahead only when the roll is at most 0.25.
            if (Random.value > spawnChance)
            {
                return;
            }

            Entry entry = PickEntry();
            if (entry == null)
            {
                return;
            }

            // A null entry in spawnPoints falls back to this transform.
            Transform point = spawnPoints.Length > 0 ? spawnPoints[Random.Range(0, spawnPoints.Length)] : transform;
            if (point == null)
            {
                point = transform;
            }
            _spawned = GameManager.SpawnNetworkPrefab(entry.prefab, point.position, point.rotation, false);
        }

        private Entry PickEntry()
        {
            // Entries without a prefab are left out of the total, and negative weights add
            // nothing.
            float total = 0f;
            foreach (Entry entry in entries)
            {
                if (entry?.prefab != null)
                {
                    total += Mathf.Max(0f, entry.weight);
                }
            }

            if (total <= 0f)
            {
                return null;
            }

            // Example: weights 1 and 3 give a total of 4. A roll of 2.5 drops to 1.5 after the
            // first entry and below zero after the second, which is picked.
            float roll = Random.Range(0f, total);
            foreach (Entry entry in entries)
            {
                if (entry?.prefab == null || entry.weight <= 0f)
                {
                    continue;
                }

                roll -= entry.weight;
                if (roll <= 0f)
                {
                    return entry;
                }
            }

            return null;
        }
    }
}
