/*
 * While enabled, Update waits until the next play time, schedules the one after from the interval,
 * and plays one event through AudioManager, keeping the returned instance. Disabling stops that
 * instance with fade-out and releases it.
 */
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    // Plays a random one of its events at random intervals while enabled (idle mutters of NPCs).
    // The choice comes from a generator seeded by the object's network id, so every client hears the same sequence.
    public class RandomEventPlaySync : MonoBehaviour
    {
        [SerializeField] private EventReference[] events = new EventReference[0];
        [SerializeField] private RangeFloat interval = new RangeFloat(4f, 10f);
        [SerializeField] private bool followTransform = true;

        public EventInstance currentEventInstance;

        private System.Random _random;
        private float _nextPlayTime;

        private void OnEnable()
        {
            // The generator is created once and kept across disable and enable, so the sequence
            // continues instead of restarting.
            if (_random == null)
            {
                NetworkIdentity identity = GetComponentInParent<NetworkIdentity>();
                // Without a NetworkIdentity in the parents, the seed comes from the object's name.
                int seed = identity != null ? (int)identity.netId : gameObject.name.GetHashCode();
                _random = new System.Random(seed);
            }

            _nextPlayTime = Time.time + NextInterval();
        }

        private void OnDisable()
        {
            if (currentEventInstance.isValid())
            {
                currentEventInstance.stop(STOP_MODE.ALLOWFADEOUT);
                currentEventInstance.release();
            }
            currentEventInstance = default;
        }

        private void Update()
        {
            if (Time.time < _nextPlayTime)
            {
                return;
            }

            // The next time is set before playing, so a missing AudioManager or an empty list
            // still waits a full interval before the next try.
            _nextPlayTime = Time.time + NextInterval();
            PlayRandom();
        }

        private void PlayRandom()
        {
            if (events == null || events.Length == 0 || !Service.Get(out AudioManager audioManager))
            {
                return;
            }

            EventReference chosen = events[_random.Next(events.Length)];
            // Replaces the stored handle without stopping the previous instance; only the latest
            // one is stopped on disable.
            currentEventInstance = audioManager.PlayEvent(chosen, transform.position, 1f, true, followTransform ? transform : null);
        }

        private float NextInterval()
        {
            // Sorting the bounds makes a reversed range like (10, 4) still give 4 to 10 seconds.
            // NextDouble stays below 1, so max itself is never returned.
            float min = Mathf.Min(interval.min, interval.max);
            float max = Mathf.Max(interval.min, interval.max);
            return min + (float)_random.NextDouble() * (max - min);
        }
    }
}
