/*
 * Moves a Rigidbody platform through waypoints stored as offsets from its placed position and
 * rotation, driven only on the server in FixedUpdate. Start caches that pose and the first
 * segment. Each physics step eases the body between the current segment's start and target points.
 * When a segment's time runs out, the index steps on, the list ends are handled by ping-pong, loop
 * or stopping, and an optional pause follows.
 */
namespace ZALVIFEN
{
    using System.Collections.Generic;
    using Mirror;
    using UnityEngine;
    [RequireComponent(typeof(Rigidbody))]
    public class MovingPlatform : NetworkBehaviour
    {
        [Header("Waypoints")]
        [OverrideInstanceField]
        [SerializeField]
        public List<Vector3> waypoints = new List<Vector3>();
        [Header("Movement Settings")]
        [Tooltip("Time in seconds to complete one full cycle of waypoints")]
        [OverrideInstanceField]
        [SerializeField]
        private float cycleDuration = 5.0f;
        [Tooltip("Whether the platform should loop back to the first waypoint")]
        [OverrideInstanceField]
        [SerializeField]
        public bool loop = true;
        [Tooltip("Whether the platform should ping-pong back and forth")]
        [OverrideInstanceField]
        [SerializeField]
        public bool pingPong = false;
        [Tooltip("Whether the platform should reverse its direction")]
        [OverrideInstanceField]
        [SerializeField]
        public bool reverse = false;
        [Tooltip("Whether the platform should pause at each waypoint")]
        [OverrideInstanceField]
        [SerializeField]
        private bool pauseAtWaypoints = false;
        [Tooltip("How long to pause at each waypoint in seconds")]
        [OverrideInstanceField]
        [SerializeField]
        private float waypointPauseDuration = 1.0f;
        private Rigidbody _rigidbody;
        private int _currentWaypointIndex = 0;
        private float _currentCycleTime = 0.0f;
        private float _pauseTimer = 0.0f;
        private bool _isPaused = false;
        /// <summary>
        /// Captured once in Start. Each waypoint is rotated by the cached rotation and added to
        /// this position, so the path stays fixed in the world while the body moves.
        /// </summary>
        private Vector3 _worldPosition;
        private Quaternion _initialRotation;
        private Vector3 _startPosition;
        private Vector3 _targetPosition;
        protected override void OnValidate()
        {
            base.OnValidate();
            // The first waypoint is pinned to a zero offset, so the first segment starts at the
            // platform's placed position.
            if (waypoints.Count == 0)
            {
                waypoints.Add(Vector3.zero);
            }
            else if (waypoints[0] != Vector3.zero)
            {
                waypoints[0] = Vector3.zero;
            }
            if (pingPong && loop)
            {
                Debug.LogWarning("MovingPlatform cannot have both pingPong and loop enabled. Defaulting to loop.");
                pingPong = false;
            }
        }
        private void Start()
        {
            _rigidbody = GetComponent<Rigidbody>();
            // With fewer than two waypoints there is no segment, and the per-segment time below
            // would divide by zero, so the component disables itself.
            if (waypoints.Count < 2)
            {
                Debug.LogError("MovingPlatform requires at least 2 waypoints");
                enabled = false;
                return;
            }
            _worldPosition = transform.position;
            _initialRotation = transform.rotation;
            _startPosition = _worldPosition + (_initialRotation * waypoints[0]);
            // The first target is index 1, or the last waypoint when reversed with loop on. For
            // example, with 4 waypoints reversed and looping, the first segment runs 0 to 3.
            _targetPosition = _worldPosition + (_initialRotation * waypoints[reverse && loop ? waypoints.Count - 1 : 1]);
        }
        /// <summary>
        /// Re-enabling restarts at index 0 with a fresh segment timer. The cached start and target
        /// points are not recomputed here.
        /// </summary>
        private void OnEnable()
        {
            _currentWaypointIndex = 0;
            _currentCycleTime = 0.0f;
            _isPaused = false;
        }
        private void FixedUpdate()
        {
            if (!isServer)
            {
                return;
            }
            // While paused the body is not moved, and the segment timer stays at zero until the
            // pause ends.
            if (_isPaused)
            {
                _pauseTimer += Time.fixedDeltaTime;
                if (_pauseTimer >= waypointPauseDuration)
                {
                    _isPaused = false;
                    _pauseTimer = 0.0f;
                }
                return;
            }
            _currentCycleTime += Time.fixedDeltaTime;
            // Every segment gets an equal share of the cycle regardless of distance. For example,
            // 5 s over 3 waypoints gives 2.5 s per segment, so longer segments run faster.
            float timePerSegment = cycleDuration / (waypoints.Count - 1);
            if (_currentCycleTime >= timePerSegment)
            {
                _currentWaypointIndex += reverse ? -1 : 1;
                int nextIndex;
                // In ping-pong mode, the direction flips and the index is clamped back onto the
                // end waypoint. Trace with 3 waypoints going forward: the index reaches 2, reverse
                // becomes true, the index stays 2, and the next segment runs 2 to 1. With neither
                // mode set, reaching the end disables the platform.
                if ((reverse && _currentWaypointIndex <= 0) || (!reverse && _currentWaypointIndex >= waypoints.Count - 1))
                {
                    if (pingPong)
                    {
                        reverse = !reverse;
                        _currentWaypointIndex = Mathf.Clamp(_currentWaypointIndex + (reverse ? 1 : -1), 0, waypoints.Count - 1);
                        nextIndex = Mathf.Clamp(_currentWaypointIndex + (reverse ? -1 : 1), 0, waypoints.Count - 1);
                    }
                    else if (loop)
                    {
                        // Trace a forward loop with 3 waypoints: index 2 stays 2 and the next
                        // index wraps to 0, giving the closing segment 2 to 0. Reversed, index -1
                        // wraps to 2 and the next index is 1.
                        _currentWaypointIndex = WrapIndex(_currentWaypointIndex);
                        nextIndex = WrapIndex(_currentWaypointIndex + (reverse ? -1 : 1));
                    }
                    else
                    {
                        enabled = false;
                        return;
                    }
                }
                else
                {
                    nextIndex = Mathf.Clamp(_currentWaypointIndex + (reverse ? -1 : 1), 0, waypoints.Count - 1);
                }
                _startPosition = _worldPosition + (_initialRotation * waypoints[_currentWaypointIndex]);
                _targetPosition = _worldPosition + (_initialRotation * waypoints[nextIndex]);
                _currentCycleTime = 0.0f;
                if (pauseAtWaypoints)
                {
                    _isPaused = true;
                }
            }
            else
            {
                // t runs from 0 to 1 across the segment and is eased, so the platform starts and
                // stops slowly. MovePosition moves the body through physics.
                float t = _currentCycleTime / timePerSegment;
                float easedT = EaseInOutSine(t);
                Vector3 targetPosition = Vector3.Lerp(_startPosition, _targetPosition, easedT);
                _rigidbody.MovePosition(targetPosition);
            }
        }
        private int WrapIndex(int index)
        {
            if (reverse)
            {
                if (index < 0)
                {
                    index = waypoints.Count - 1;
                }
            }
            else
            {
                if (index > waypoints.Count - 1)
                {
                    index = 0;
                }
            }
            return index;
        }
        private float EaseInOutSine(float x)
        {
            // Maps 0 to 0, 0.5 to 0.5 and 1 to 1. For 0.25 it gives (1 - cos(π/4)) / 2 ≈ 0.146.
            return -(Mathf.Cos(Mathf.PI * x) - 1.0f) / 2.0f;
        }
        private void OnDrawGizmosSelected()
        {
            Vector3 currentPosition = transform.position;
            Quaternion currentRotation = transform.rotation;
            // In play mode the transform moves, so the path is drawn from the pose cached in
            // Start.
            if (Application.isPlaying)
            {
                currentPosition = _worldPosition;
                currentRotation = _initialRotation;
            }
            if (waypoints == null || waypoints.Count < 2)
            {
                return;
            }
            Gizmos.color = Color.yellow;
            for (int i = 0; i < waypoints.Count; i++)
            {
                Vector3 worldPos = currentPosition + (currentRotation * waypoints[i]);
                Gizmos.DrawSphere(worldPos, 0.3f);
                if (i < waypoints.Count - 1)
                {
                    Gizmos.DrawLine(worldPos, currentPosition + (currentRotation * waypoints[i + 1]));
                }
                else if (loop)
                {
                    Gizmos.DrawLine(worldPos, currentPosition + (currentRotation * waypoints[0]));
                }
            }
        }
        public override bool Weaved() => true;
    }
}
