using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    // A span of network time started at the same NetworkTime on every peer. A timer that was never started counts as complete.
    public struct NetworkTimer
    {
        private readonly double _startTime;
        private readonly float _duration;

        public NetworkTimer(double startTime, float duration)
        {
            _startTime = startTime;
            _duration = duration;
        }

        public float GetProgress()
        {
            // A zero or negative duration counts as complete. This includes a default-constructed
            // timer.
            if (_duration <= 0f)
            {
                return 1f;
            }

            // For example, start 10.0 with duration 4 gives 0.25 at time 11. Times before the
            // start clamp to 0.
            return Mathf.Clamp01((float)((NetworkTime.time - _startTime) / _duration));
        }

        public static bool IsComplete(ref NetworkTimer timer)
        {
            return timer.GetProgress() >= 1f;
        }
    }
}
