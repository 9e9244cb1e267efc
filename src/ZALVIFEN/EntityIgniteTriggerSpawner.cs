/*
 * Spawns a networked prefab on the server once every entry in igniters reports lit. Beforehand it
 * plays a start sound on all clients, then spawn effects. Start subscribes TryTrigger to each
 * Igniter's change event, and TryTrigger re-checks the whole set and starts the timed coroutine.
 * hasSpawned then blocks further spawns, and nothing in this class clears it.
 */
using System.Collections;
using System.Linq;
using FMODUnity;
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN {
    /// <summary>
    /// A class that spawns a NetworkIdentity object when all its assigned igniters are lit
    /// Doesn't consider unassigned igniters, thus can be triggered multiple times or interrupted prematurely
    /// </summary>
    public class EntityIgniteTriggerSpawner : NetworkBehaviour {
        [Header("Settings")]
        [SerializeField, Min(0f)] private float spawnDelayDuration = 1.0f;
        [SerializeField, Min(0f)] private float spawnWaitDuration = 1.0f;

        [Header("References")]
        [SerializeField] private NetworkIdentity networkIdentityPrefab;
        [SerializeField] private Transform prefabSpawnPoint;
        [OverrideInstanceField]
        [SerializeField] private MonoBehaviour[] igniters;

        [Header("Fx")]
        [SerializeField] private ParticleSystem spawnVfxParticles;
        [SerializeField] private EventReference spawnStartSfx;
        [SerializeField] private EventReference spawnSfx;

        private bool hasSpawned;

        /// <summary>
        /// Defaults the spawn point to this object's own transform when it is left empty.
        /// </summary>
        protected override void OnValidate() {
            base.OnValidate();
            if (prefabSpawnPoint == null) {
                prefabSpawnPoint = transform;
            }
        }

        private void Start() {
            foreach (var igniterObj in igniters) {
                if (igniterObj == null) continue;
                if (igniterObj is Igniter igniter) {
                    igniter.OnIgnitedChanged += TryTrigger;
                }
            }
        }

        /// <summary>
        /// The ignited argument is ignored and the whole array is re-checked. A null entry, or one
        /// that is not an Igniter, counts as unlit and blocks the spawn; an empty array passes All
        /// at once.
        /// </summary>
        public void TryTrigger(bool ignited) {
            if (!isServer) return;
            if (hasSpawned) return;
            if (igniters.All(igniter => {
                if (igniter != null && igniter is Igniter igniterCast) {
                    return igniterCast.IsIgnited;
                }
                return false;
            })) {
                hasSpawned = true;
                DoSpawn();
            }
        }

        [ServerCallback]
        private void DoSpawn() {
            StopCoroutine(DoSpawnRoutine());
            StartCoroutine(DoSpawnRoutine());
        }

        /// <summary>
        /// Runs on every client, and plays only if an AudioManager service is registered.
        /// </summary>
        [ClientRpc]
        private void RpcOnSpawnStart() {
            if (Service.Get(out AudioManager am)) {
                am.PlayEvent(spawnStartSfx, transform.position);
            }
        }

        [ClientRpc]
        private void RpcOnSpawn() {
            if (Service.Get(out AudioManager am)) {
                am.PlayEvent(spawnSfx, transform.position);
            }
            if (spawnVfxParticles != null) {
                spawnVfxParticles.Play();
            }
        }

        private void OnDrawGizmos() {
            Gizmos.color = Color.yellow.alpha(0.25f);
            Gizmos.DrawSphere(transform.position, 0.5f);
        }

        /// <summary>
        /// With both durations at their default 1 s, the start sound plays at 0 s, effects at 1 s,
        /// and the object appears at 2 s.
        /// </summary>
        private IEnumerator DoSpawnRoutine() {
            RpcOnSpawnStart();
            yield return new WaitForSeconds(spawnWaitDuration);

            RpcOnSpawn();
            yield return new WaitForSeconds(spawnDelayDuration);

            GameManager.SpawnNetworkPrefab(networkIdentityPrefab, prefabSpawnPoint.position, prefabSpawnPoint.rotation);
        }
    }
}
