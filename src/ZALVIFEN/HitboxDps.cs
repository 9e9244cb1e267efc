/*
 * On the server, keeps a list of the colliders that entered the trigger. Every tickInterval of
 * fixed time, it clears the base hit record and runs TryHit again on each listed collider that is
 * still enabled and active.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    // Damage over time: everything inside is hit when it enters and again every tick while it stays.
    public class HitboxDps : HitboxBase
    {
        [Header("Damage Over Time")]
        [Tooltip("Seconds between hits on everything inside")]
        [SerializeField, Min(0.01f)]
        public float tickInterval = 0.5f;

        private readonly List<Collider> _inside = new List<Collider>();
        private float _tickTimer;

        /// <summary>
        /// Unity calls this FixedUpdate instead of the base class's one, so the lifetime is
        /// advanced here.
        /// </summary>
        private void FixedUpdate()
        {
            if (!isServer)
                return;

            UpdateTtl(Time.fixedDeltaTime);

            _tickTimer += Time.fixedDeltaTime;
            if (_tickTimer < tickInterval)
                return;

            // Subtracting keeps the overshoot, so the ticks do not drift from the interval.
            _tickTimer -= tickInterval;
            ClearHitTargets();

            _inside.RemoveAll(c => c == null || !c.enabled || !c.gameObject.activeInHierarchy);
            foreach (Collider other in _inside.ToArray())
                TryHit(other);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!isServer)
                return;

            if (!_inside.Contains(other))
                _inside.Add(other);

            TryHit(other);
        }

        private void OnTriggerExit(Collider other)
        {
            _inside.Remove(other);
        }
    }
}
