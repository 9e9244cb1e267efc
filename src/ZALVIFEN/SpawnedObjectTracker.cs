/*
 * Keeps a process-wide set of live objects carrying this component: each registers on server start
 * and client start and is removed on destroy. OnSpawnedCountChanged is raised with the new count
 * whenever the set actually changes. On a host both start callbacks run, but the set drops the
 * duplicate, so the event fires once. CleanUpObjects lets the server destroy tracked objects in
 * bulk, and SelfDestruct destroys one from either side.
 */
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Simple utility class that registers the current NetworkObject on
    /// the server to the current tracked amount. Used for items that are single used or instantiated
    /// such as CCTV video boards, CCTV camera display screens, or spectator cameras
    /// </summary>
    public class SpawnedObjectTracker : NetworkBehaviour
    {
        /// <summary>
        /// Static, so subscribers hear about every instance; it is raised only on real additions or
        /// removals, and once after a cleanup.
        /// </summary>
        public static event Action<int> OnSpawnedCountChanged;

        // using HashSet for O(1) lookups and removals
        private static readonly HashSet<GameObject> spawnedObjects = new(); 

        public static int GetObjectCount()
        {
            return spawnedObjects.Count;
        }

        public static void CleanUpObjects()
        {
            if (!NetworkServer.active) return;
            // The set is emptied first and survivors are re-added, so the OnDestroy of a destroyed
            // object finds nothing to remove and raises no event of its own.
            var objectsCopy = new List<GameObject>(spawnedObjects);
            spawnedObjects.Clear();
            foreach (var obj in objectsCopy)
            {
                if (obj == null) continue;
                if (obj.TryGetComponent<NetworkPuppetProp>(out var prop))
                {
                    // Puppet props that are not idle, or that sit inside the hub, are kept and
                    // stay tracked.
                    if ((prop.CurrentState.state != PropState.Idle) || GameManager.Instance.IsPositionInHub(obj.transform.position))
                    {
                        spawnedObjects.Add(obj);
                        continue;
                    }
                }
                NetworkServer.Destroy(obj);
            }
            OnSpawnedCountChanged?.Invoke(spawnedObjects.Count);
        }

        public static void RegisterObject(GameObject spawnedObject)
        {
            if (spawnedObject == null) return;
            if (spawnedObjects.Add(spawnedObject))
            {
                OnSpawnedCountChanged?.Invoke(spawnedObjects.Count);
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            RegisterObject(gameObject);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            RegisterObject(gameObject);
        }

        private void OnDestroy()
        {
            if (spawnedObjects.Remove(gameObject))
            {
                OnSpawnedCountChanged?.Invoke(spawnedObjects.Count);
            }
        }

        public void SelfDestruct()
        {
            if (NetworkServer.active)
            {
                NetworkServer.Destroy(gameObject);
            }
            else  if (NetworkClient.active)
            {
                // A pure client asks the server to destroy the object through GameManager's
                // command, passing this object's identity.
                GameManager.Instance.CmdRequestDestroyNetworkObject(GetComponent<NetworkIdentity>());
            }
        }
    }
}
