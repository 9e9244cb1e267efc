/*
 * Pooled motes that burst from a point and steer toward a target Transform. Pool builds PoolSize
 * inactive copies of the prefab up front, hands one out per Spawn and makes a new one when none
 * are left, and each copy keeps a link back to its pool and the shared Configuration. Launch
 * places and fires a mote, Update steers it every frame, and Finish deactivates it and queues it
 * again when it arrives, loses its target or outlives MaxLifetime.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    // A mote of chaos released where score is made: it bursts out, then homes in on the nearest living player and
    // goes back to its pool when it arrives.
    public class ChaosVFX : MonoBehaviour
    {
        [Serializable]
        public class Configuration
        {
            public ChaosVFX Prefab;
            [Min(0)] public int PoolSize = 32;
            public float BurstSpeed = 4f;
            public float HomingAcceleration = 30f;
            public float MaxSpeed = 18f;
            public float ArriveDistance = 0.5f;
            public float MaxLifetime = 5f;
        }

        // Keeps the inactive motes ready to spawn, growing when all are in flight.
        public class Pool
        {
            private readonly Configuration _config;
            private readonly Transform _parent;
            private readonly Queue<ChaosVFX> _inactive = new Queue<ChaosVFX>();

            public Pool(Configuration config, Transform parent)
            {
                _config = config;
                _parent = parent;

                // Without a config or prefab the queue stays empty and every Spawn returns null.
                if (_config == null || _config.Prefab == null)
                {
                    return;
                }

                for (int i = 0; i < _config.PoolSize; i++)
                {
                    _inactive.Enqueue(Create());
                }
            }

            public ChaosVFX[] GetAllInactiveQueueEntriesInArray()
            {
                return _inactive.ToArray();
            }

            public ChaosVFX Spawn(Vector3 origin, Transform target)
            {
                if (_config == null || _config.Prefab == null)
                {
                    return null;
                }

                ChaosVFX vfx = null;
                // Unity's overloaded == treats a destroyed mote as null, so destroyed entries are
                // dropped here until a live one turns up or the queue runs out.
                while (_inactive.Count > 0 && vfx == null)
                {
                    vfx = _inactive.Dequeue();
                }
                // When every mote is in flight the pool grows by one, and that mote joins the same
                // queue when it finishes, so the pool keeps it.
                if (vfx == null)
                {
                    vfx = Create();
                }

                vfx.Launch(origin, target);
                return vfx;
            }

            internal void Return(ChaosVFX vfx)
            {
                vfx.gameObject.SetActive(false);
                _inactive.Enqueue(vfx);
            }

            private ChaosVFX Create()
            {
                ChaosVFX vfx = UnityEngine.Object.Instantiate(_config.Prefab, _parent);
                // Launch and Update read _config and Finish needs _pool, so both are set before
                // the mote is ever handed out.
                vfx._pool = this;
                vfx._config = _config;
                vfx.gameObject.SetActive(false);
                return vfx;
            }
        }

        private Pool _pool;
        private Configuration _config;
        private Transform _target;
        private Vector3 _velocity;
        private float _age;

        private void Launch(Vector3 origin, Transform target)
        {
            _target = target;
            _age = 0f;
            transform.position = origin;
            Vector3 burst = UnityEngine.Random.onUnitSphere;
            // Folding y to its absolute value keeps the burst on the upper half of the sphere:
            // (0.6, -0.8, 0) becomes (0.6, 0.8, 0), and at BurstSpeed 4 the velocity is (2.4, 3.2,
            // 0).
            burst.y = Mathf.Abs(burst.y);
            _velocity = burst * _config.BurstSpeed;
            gameObject.SetActive(true);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_target == null || _age >= _config.MaxLifetime)
            {
                Finish();
                return;
            }

            Vector3 toTarget = _target.position - transform.position;
            if (toTarget.magnitude <= _config.ArriveDistance)
            {
                Finish();
                return;
            }

            // Acceleration is scaled by frame time: at 30 and 0.02 s a frame the velocity changes
            // by at most 0.6 per frame, and ClampMagnitude then caps its length at MaxSpeed.
            _velocity += toTarget.normalized * (_config.HomingAcceleration * Time.deltaTime);
            _velocity = Vector3.ClampMagnitude(_velocity, _config.MaxSpeed);
            transform.position += _velocity * Time.deltaTime;
        }

        private void Finish()
        {
            _target = null;
            if (_pool != null)
            {
                _pool.Return(this);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }
}
