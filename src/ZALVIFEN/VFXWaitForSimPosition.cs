/*
 * Holds an effect at its spawn point for a set delay after Initialize, then moves it once to the
 * given destination and leaves it there. Initialize arms a countdown that Update runs down by
 * frame time, and a zero or negative wait moves the effect at once.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // An effect that starts at its spawn point and moves to a destination (a teleport's arrival), then stays there.
    public class VFXWaitForSimPosition : MonoBehaviour
    {
        [Tooltip("Seconds before moving to the destination.")]
        [SerializeField] private float waitDuration = 0.1f;

        private Vector3 _destination;
        /// <summary>
        /// A negative value means no countdown is running, so Update does nothing before Initialize
        /// and after the move.
        /// </summary>
        private float _timeLeft = -1f;

        public void Initialize(Vector3 destination)
        {
            _destination = destination;
            _timeLeft = waitDuration;
            if (_timeLeft <= 0f)
            {
                MoveToDestination();
            }
        }

        private void Update()
        {
            if (_timeLeft < 0f)
            {
                return;
            }

            _timeLeft -= Time.deltaTime;
            if (_timeLeft <= 0f)
            {
                MoveToDestination();
            }
        }

        private void MoveToDestination()
        {
            transform.position = _destination;
            _timeLeft = -1f;
        }
    }
}
