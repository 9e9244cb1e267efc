/*
 * Static object pool that reuses instances of registered prefabs instead of instantiating and
 * destroying them. Initialize clears the pool, registers each prefab once and prewarms it by
 * creating instances and releasing them straight away. Spawn pops an idle instance (or creates
 * one) and places it, while Despawn deactivates it, parks it under a lazily created root object
 * and pushes it back. The four collections and the root are shared static state; each release
 * bumps a per-instance generation so a delayed despawn started by DespawnAfter is dropped if the
 * instance was recycled meanwhile.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Pooling
{
    // Keeps despawned instances of the library's prefabs inactive and hands them out again instead of instantiating.
    public static class PrefabPool
    {
        /// <summary>
        /// Empty component whose GameObject parents idle instances and runs the delayed-despawn
        /// coroutines.
        /// </summary>
        private sealed class PoolRoot : MonoBehaviour
        {
        }

        /// <summary>
        /// Idle stack per registered prefab; having a key here is what makes a prefab pooled.
        /// </summary>
        private static readonly Dictionary<GameObject, Stack<GameObject>> Available = new Dictionary<GameObject, Stack<GameObject>>();
        /// <summary>
        /// Every instance the pool created, active or idle, mapped to its prefab; Release looks the
        /// prefab up here.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> InstanceToPrefab = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Instances currently on a stack, so a second Despawn of the same instance is ignored.
        /// </summary>
        private static readonly HashSet<GameObject> Idle = new HashSet<GameObject>();
        /// <summary>
        /// Release count per instance, compared before and after the wait in DespawnRoutine.
        /// </summary>
        private static readonly Dictionary<GameObject, int> Generation = new Dictionary<GameObject, int>();
        private static PoolRoot _root;

        public static void Initialize(IEnumerable<PrefabPoolLibrary.PooledPrefab> pooledPrefabs)
        {
            // Only idle instances are destroyed; spawned ones stay in the scene but are forgotten,
            // so a later Despawn on them does nothing.
            Clear();
            if (pooledPrefabs == null)
            {
                return;
            }

            foreach (PrefabPoolLibrary.PooledPrefab pooled in pooledPrefabs)
            {
                // A prefab listed twice keeps only its first entry and that entry's prewarm count.
                if (pooled == null || pooled.prefab == null || Available.ContainsKey(pooled.prefab))
                {
                    continue;
                }

                Available[pooled.prefab] = new Stack<GameObject>();
                for (int i = 0; i < pooled.prewarmCount; i++)
                {
                    // Prewarmed instances go through Release so they start idle, on the stack,
                    // with generation 1.
                    Release(CreateInstance(pooled.prefab));
                }
            }
        }

        public static bool IsPooled(GameObject prefab)
        {
            return prefab != null && Available.ContainsKey(prefab);
        }

        public static bool HasInstance(GameObject instance)
        {
            return instance != null && InstanceToPrefab.ContainsKey(instance);
        }

        public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent, bool activate)
        {
            if (!Available.TryGetValue(prefab, out Stack<GameObject> stack))
            {
                Debug.LogWarning($"[PrefabPool] {prefab.name} is not pooled; instantiating it");
                // Objects made here are not in InstanceToPrefab, so Despawn ignores them, and they
                // come out active whatever activate says.
                return Object.Instantiate(prefab, position, rotation, parent);
            }

            GameObject instance = null;
            while (stack.Count > 0 && instance == null)
            {
                GameObject candidate = stack.Pop();
                Idle.Remove(candidate);
                // Unity's == reports destroyed objects as null, yet the stale reference still
                // removes its key.
                if (candidate == null)
                {
                    // Destroyed while pooled, e.g. with its scene.
                    InstanceToPrefab.Remove(candidate);
                    continue;
                }

                instance = candidate;
            }

            if (instance == null)
            {
                instance = CreateInstance(prefab);
            }

            // Reparenting without keeping world position comes first, so the world position and
            // rotation set next are the final ones.
            instance.transform.SetParent(parent, false);
            instance.transform.SetPositionAndRotation(position, rotation);
            // With activate false the instance stays inactive, so the caller can configure it
            // before enabling.
            if (activate)
            {
                instance.SetActive(true);
            }

            return instance;
        }

        public static void Despawn(GameObject instance)
        {
            // Ignores null, objects the pool did not create, and instances already idle, so
            // nothing is pushed twice.
            if (instance == null || !InstanceToPrefab.ContainsKey(instance) || Idle.Contains(instance))
            {
                return;
            }

            Release(instance);
        }

        public static void DespawnAfter(GameObject instance, float delay)
        {
            // Zero or negative delay despawns at once without a coroutine.
            if (delay <= 0f)
            {
                Despawn(instance);
                return;
            }

            GetRoot().StartCoroutine(DespawnRoutine(instance, delay));
        }

        private static IEnumerator DespawnRoutine(GameObject instance, float delay)
        {
            // Generation is read before the wait; example: 2 at the call, despawned and respawned
            // during the wait makes it 3, so this despawn is skipped. Instances never released
            // read 0 both times.
            int generation;
            Generation.TryGetValue(instance, out generation);
            yield return new WaitForSeconds(delay);
            int current;
            Generation.TryGetValue(instance, out current);
            if (current == generation)
            {
                Despawn(instance);
            }
        }

        private static GameObject CreateInstance(GameObject prefab)
        {
            // Deactivation follows Instantiate, so a prefab saved active still runs Awake and
            // OnEnable once here; the name drops Unity's "(Clone)" suffix.
            GameObject instance = Object.Instantiate(prefab, GetRoot().transform);
            instance.name = prefab.name;
            instance.SetActive(false);
            InstanceToPrefab[instance] = prefab;
            return instance;
        }

        private static void Release(GameObject instance)
        {
            instance.SetActive(false);
            instance.transform.SetParent(GetRoot().transform, false);
            Available[InstanceToPrefab[instance]].Push(instance);
            Idle.Add(instance);
            // First release sets 1, later ones add 1.
            Generation[instance] = Generation.TryGetValue(instance, out int released) ? released + 1 : 1;
        }

        private static PoolRoot GetRoot()
        {
            // Also true after the root object has been destroyed, so a new root is made on demand.
            if (_root == null)
            {
                _root = new GameObject("[PrefabPool]").AddComponent<PoolRoot>();
            }

            return _root;
        }

        private static void Clear()
        {
            foreach (GameObject instance in Idle)
            {
                if (instance != null)
                {
                    Object.Destroy(instance);
                }
            }

            Available.Clear();
            InstanceToPrefab.Clear();
            Idle.Clear();
            Generation.Clear();
        }
    }
}
