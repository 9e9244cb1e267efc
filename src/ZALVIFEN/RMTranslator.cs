/*
 * Activate snaps the object to start, and FixedUpdate then eases it toward end over duration
 * seconds. Movement goes through the Rigidbody when there is one.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Moves this object back and forth between two world points once activated (the treasure-room orbs drift this way).
    public class RMTranslator : MonoBehaviour
    {
        [SerializeField] private Vector3 start;
        [SerializeField] private Vector3 end = Vector3.up;
        [Tooltip("Seconds to go from start to end.")]
        [SerializeField, Min(0.01f)] private float duration = 2f;
        [SerializeField] private bool pingPong = true;

        private Rigidbody _rigidbody;
        private bool _active;
        private float _elapsed;

        public Vector3 Start
        {
            get => start;
            set => start = value;
        }

        public Vector3 End
        {
            get => end;
            set => end = value;
        }

        private void Awake()
        {
            _rigidbody = GetComponent<Rigidbody>();
        }

        public void Activate()
        {
            _active = true;
            // Resetting the time makes a second Activate restart from start.
            _elapsed = 0f;
            MoveTo(start);
        }

        private void FixedUpdate()
        {
            if (!_active)
            {
                return;
            }

            _elapsed += Time.fixedDeltaTime;
            float progress = _elapsed / duration;
            // Without ping-pong, motion stops after this step, which still lands exactly on end
            // because t clamps to 1.
            if (!pingPong && progress >= 1f)
            {
                _active = false;
            }

            // Example with ping-pong and duration 2: at 3 seconds progress is 1.5, so t is 0.5,
            // halfway back toward start. SmoothStep eases both ends.
            float t = pingPong ? Mathf.PingPong(progress, 1f) : Mathf.Clamp01(progress);
            MoveTo(Vector3.Lerp(start, end, Mathf.SmoothStep(0f, 1f, t)));
        }

        private void MoveTo(Vector3 position)
        {
            if (_rigidbody != null)
            {
                _rigidbody.MovePosition(position);
            }
            else
            {
                transform.position = position;
            }
        }
    }
}
