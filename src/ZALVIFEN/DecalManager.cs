/*
 * Keeps one scene-wide manager, reachable through Instance, that places and recycles decals.
 * RequestDecal gets an instance in this order: a pooled inactive one, then the oldest active one
 * of the same prefab once the cap is reached, and otherwise a new one. It then records the
 * instance in _active with an expiry time. Update hands expired decals back to the per-prefab
 * queues through Release. ServerResetAllDecals runs the same release on every client through an
 * RPC.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    // Places decals (stream splashes, graffiti) from per-prefab pools: each lives for its lifetime, and when a pool is
    // full the oldest decal of that prefab is reused. The server clears them all when the dungeon is cleaned up.
    public class DecalManager : NetworkBehaviour
    {
        /// <summary>
        /// Record of one placed decal. Prefab is the key of the inactive queue the instance goes
        /// back to.
        /// </summary>
        private class ActiveDecal
        {
            public GameObject Instance;
            public GameObject Prefab;
            /// <summary>
            /// Time.time at which Update releases the decal. It is float.MaxValue for a zero or
            /// negative lifetime, so such a decal only leaves through reuse or reset.
            /// </summary>
            public float ExpireTime;
        }

        public static DecalManager Instance { get; private set; }

        /// <summary>
        /// Counts only active decals of one prefab. Pooled inactive instances are not limited.
        /// </summary>
        [SerializeField] private int maxDecalsPerPrefab = 64;
        [SerializeField] private Transform decalParent;

        private readonly List<ActiveDecal> _active = new List<ActiveDecal>();
        private readonly Dictionary<GameObject, Queue<GameObject>> _inactiveByPrefab = new Dictionary<GameObject, Queue<GameObject>>();

        private void Awake()
        {
            // A second manager removes its whole GameObject and leaves the first one as Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public GameObject RequestDecal(GameObject prefab, Vector3 position, Quaternion rotation, float lifetime)
        {
            if (prefab == null)
            {
                return null;
            }

            GameObject decal = TakeFromPool(prefab);
            if (decal == null)
            {
                // New decals are parented to decalParent, or to this manager when it is unset.
                decal = Instantiate(prefab, position, rotation, decalParent != null ? decalParent : transform);
            }

            // Pooled and reused instances still sit where they were last used, so they are always
            // moved here.
            decal.transform.SetPositionAndRotation(position, rotation);
            decal.SetActive(true);
            // For example, a lifetime of 5 requested at Time.time 10 expires at 15.
            _active.Add(new ActiveDecal { Instance = decal, Prefab = prefab, ExpireTime = lifetime > 0f ? Time.time + lifetime : float.MaxValue });
            return decal;
        }

        [Server]
        public void ServerResetAllDecals()
        {
            RpcResetAllDecals();
        }

        [ClientRpc]
        private void RpcResetAllDecals()
        {
            // Runs backwards because Release removes the entry at i.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                Release(i);
            }
        }

        private void Update()
        {
            float now = Time.time;
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                // A decal destroyed elsewhere is only dropped, never pooled.
                if (_active[i].Instance == null)
                {
                    _active.RemoveAt(i);
                }
                else if (now >= _active[i].ExpireTime)
                {
                    Release(i);
                }
            }
        }

        private GameObject TakeFromPool(GameObject prefab)
        {
            // Destroyed instances are dequeued and skipped until a live one turns up or the queue
            // is empty.
            if (_inactiveByPrefab.TryGetValue(prefab, out Queue<GameObject> inactive))
            {
                while (inactive.Count > 0)
                {
                    GameObject pooled = inactive.Dequeue();
                    if (pooled != null)
                    {
                        return pooled;
                    }
                }
            }

            // Pool full: reuse the oldest decal of this prefab.
            int count = 0;
            int oldest = -1;
            // RequestDecal appends every decal, reused ones included, so the first match is the
            // oldest.
            for (int i = 0; i < _active.Count; i++)
            {
                if (_active[i].Prefab == prefab)
                {
                    count++;
                    if (oldest < 0)
                    {
                        oldest = i;
                    }
                }
            }

            // With a cap of 64 and 64 active decals, the first one is taken; with 63 it returns
            // null and the caller instantiates a new one.
            if (count >= maxDecalsPerPrefab && oldest >= 0)
            {
                GameObject reused = _active[oldest].Instance;
                _active.RemoveAt(oldest);
                return reused;
            }

            return null;
        }

        private void Release(int activeIndex)
        {
            ActiveDecal decal = _active[activeIndex];
            // The entry is removed before the null check, so destroyed instances also leave the
            // list.
            _active.RemoveAt(activeIndex);
            if (decal.Instance == null)
            {
                return;
            }

            decal.Instance.SetActive(false);
            if (!_inactiveByPrefab.TryGetValue(decal.Prefab, out Queue<GameObject> inactive))
            {
                inactive = new Queue<GameObject>();
                _inactiveByPrefab[decal.Prefab] = inactive;
            }
            inactive.Enqueue(decal.Instance);
        }
    }
}
