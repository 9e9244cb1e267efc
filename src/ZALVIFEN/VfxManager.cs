using System;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// This manager provides an easy to use api for
    /// spawning vfx, and managing its lifetime
    /// </summary>
    public class VfxManager : MonoBehaviour
    {
        [Header("Vfx Prefabs")]
        [SerializeField] public GameObject[] vfxById;

        public static VfxManager Instance;

        private void Awake()
        {
            // The newest manager wins, and the previous one's whole GameObject is destroyed.
            if (Instance != null)
            {
                Destroy(Instance.gameObject);
            }

            Instance = this;
        }

        public int GetVfxId(GameObject gameObject)
        {
            if (gameObject == null)
            {
                return -1;
            }

            // Returns -1 and logs an error when the prefab is not in vfxById. A null prefab
            // returns -1 without logging.
            int id = Array.IndexOf(vfxById, gameObject);
            if (id == -1)
            {
                Debug.LogError("[VfxManager] GameObject " + gameObject.name + " not found in vfxById");
            }

            return id;
        }

        /// <summary>
        /// Spawns a vfx instance at the specified position
        /// </summary>
        /// <param name="id">The vfx id</param>
        /// <param name="position">The position to spawn</param>
        /// <param name="parent">The parent transform of the vfx transform</param>
        /// <param name="destroyDelay">Automatically destroy after this time (set to -1 for default - the particle's lifetime time)</param>
        /// <returns></returns>
        public GameObject SpawnVfx(int id, Vector3 position, Quaternion rotation, Transform parent = null, float destroyDelay = 1)
        {
            // This overload's default destroyDelay is 1 second, not the automatic -1 used by the
            // prefab overload.
            if (id < 0 || id >= vfxById.Length)
            {
                Debug.LogError($"[VfxManager] Invalid vfx id: {id}");
                return null;
            }

            return SpawnVfx(vfxById[id], position, rotation, parent, destroyDelay);
        }

        public GameObject SpawnVfx(GameObject vfxPrefab, Vector3 position) => SpawnVfx(vfxPrefab, position, Quaternion.identity);

        /// <summary>
        /// Spawns a vfx instance at the specified position
        /// </summary>
        /// <param name="vfxPrefab">The vfx prefab</param>
        /// <param name="position">The position to spawn</param>
        /// <param name="parent">The parent transform of the vfx transform</param>
        /// <param name="destroyDelay">Automatically destroy after this time in seconds (set to -1 for default - the particle's lifetime time)</param>
        /// <returns></returns>
        public GameObject SpawnVfx(GameObject vfxPrefab, Vector3 position, Quaternion rotation, Transform parent = null, float destroyDelay = -1)
        {
            if (vfxPrefab == null)
            {
                Debug.LogError("[VfxManager] Invalid vfx prefab: null");
                return null;
            }

            GameObject vfxInstance = GameManager.SpawnPrefab(vfxPrefab, position, rotation, parent);

            // Automatically calculate lifetime of vfx instance and destroy
            if (destroyDelay == -1)
            {
                // Only a ParticleSystem on the root object is checked, not on its children.
                if (vfxInstance.TryGetComponent(out ParticleSystem particle))
                {
                    ParticleSystem.MainModule main = particle.main;
                    if (main.loop == false)
                    {
                        // A non-looping system despawns after main.duration seconds.
                        destroyDelay = main.duration;
                    }
                    else
                    {
                        // A looping system gets 0, so it is never despawned automatically and the
                        // caller must call DespawnVfx.
                        destroyDelay = 0;
                    }
                }
                else
                {
                    // With no ParticleSystem on the root, the instance is despawned after 1
                    // second.
                    destroyDelay = 1;
                }
            }

            if (destroyDelay > 0)
            {
                GameManager.DespawnPrefabInstance(vfxInstance, destroyDelay);
            }

            return vfxInstance;
        }

        /// <summary>
        /// This function will automatically handle the despawning
        /// of the vfx by stopping its particle system and destroying it
        /// after the delay.
        /// </summary>
        /// <param name="vfxInstance">The instance of the vfx to despawn</param>
        /// <param name="stopDestroyDelay">The amount of seconds to wait before destroying the specified vfx instance</param>
        public void DespawnVfx(GameObject vfxInstance, float stopDestroyDelay = 0)
        {
            if (vfxInstance == null)
            {
                return;
            }

            // Unlike SpawnVfx, this finds the first ParticleSystem anywhere in the children.
            ParticleSystem particle = vfxInstance.GetComponentInChildren<ParticleSystem>();
            if (particle != null)
            {
                // Passing true stops child systems as well.
                particle.Stop(true);

                // Zero means wait main.duration. Without a particle system, the instance is
                // despawned with a delay of 0.
                if (stopDestroyDelay == 0)
                {
                    // Use default stop duration
                    stopDestroyDelay = particle.main.duration;
                }
            }

            GameManager.DespawnPrefabInstance(vfxInstance, stopDestroyDelay);
        }
    }
}
