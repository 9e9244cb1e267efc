/*
 * Moves this object along a NavMesh path without a NavMeshAgent, and only while a Mirror server is
 * active. SetDestination stores the target and computes corners through NavMesh.CalculatePath,
 * limited to one calculation per _pathCalculationInterval. FixedUpdate runs any scheduled
 * recalculation, advances _currentCornerIndex past reached corners, then moves and turns toward
 * SteeringTarget. All of these share _path, _pathCorners, _currentCornerIndex and
 * _nextPathCalculationTime, and _path exists only after Awake.
 */
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace ZALVIFEN
{
    public class NpcAIAgent : MonoBehaviour
    {
        [Header("Navigation Settings")]
        [Tooltip("Distance from the target position to the destination to stop navigating the path.")]
        [SerializeField, Min(0.1f)] private float _stoppingDistance = 0.5f;
        [Tooltip("Interval at which to limit path calculations to.\n" +
                 "Any direct path calculation calls will also be subject to this interval.\n" +
                 "Set to 0 to update every fixed update.")]
        [SerializeField, Min(0f)] private float _pathCalculationInterval = 0.5f;
        
        [Header("Automatic Movement")]
        [Tooltip("Whether to automatically update the transform position to follow the path. Disable to handle movement manually.")]
        [SerializeField] private bool _autoUpdatePosition = true;
        [Tooltip("Whether to automatically update the transform rotation to face the path. Disable to handle rotation manually.")]
        [SerializeField] private bool _autoUpdateRotation = true;

        [Header("Debug")]
        [SerializeField] private bool _debugEnabled = false;

        private Vector3 _destination;
        private NavMeshPath _path;
        /// <summary>
        /// Copied from _path after each successful calculation; an empty array means there is no
        /// usable path. _currentCornerIndex equals Length once the last corner has been passed.
        /// </summary>
        private Vector3[] _pathCorners = new Vector3[0];
        private int _currentCornerIndex = 0;
        private bool _isStopped = false;
        private bool _pathPending = false;
        
        /// <summary>
        /// -1 means no calculation has been scheduled yet, either on a fresh agent or after
        /// ResetPath. Otherwise it holds the Time.time before which new calculations are deferred.
        /// </summary>
        private float _nextPathCalculationTime = -1f;

        // Properties similar to NavMeshAgent
        public Vector3 Destination 
        { 
            get => _destination; 
            set => SetDestination(value); 
        }
        
        public bool IsStopped 
        { 
            get => _isStopped; 
            set => _isStopped = value; 
        }

        /// <summary>
        /// Falls back to _destination once every corner is passed or there are none.
        /// </summary>
        public Vector3 SteeringTarget => _pathCorners.Length > 0 && _currentCornerIndex < _pathCorners.Length 
            ? _pathCorners[_currentCornerIndex] 
            : _destination;
            
        public Vector3 PathEndPosition => _pathCorners.Length > 0 
            ? _pathCorners[_pathCorners.Length - 1] 
            : _destination;
            
        public float StoppingDistance 
        { 
            get => _stoppingDistance; 
            set => _stoppingDistance = value; 
        }
        
        public bool HasPath => _pathCorners.Length > 0 && _path.status != NavMeshPathStatus.PathInvalid;
        public bool HasPathPending => _pathPending;
        public NavMeshPathStatus PathStatus => _path.status;
        
        /// <summary>
        /// Straight line to the current corner plus the remaining segment lengths. Standing at
        /// (0,0,0) with corners (0,0,3),(4,0,3) and index 0 gives 3 + 4 = 7.
        /// </summary>
        public float RemainingDistance
        {
            get
            {
                if (_pathCorners.Length == 0 || _currentCornerIndex >= _pathCorners.Length)
                    return 0f;
                
                float distance = Vector3.Distance(transform.position, _pathCorners[_currentCornerIndex]);
                for (int i = _currentCornerIndex; i < _pathCorners.Length - 1; i++)
                {
                    distance += Vector3.Distance(_pathCorners[i], _pathCorners[i + 1]);
                }
                return distance;
            }
        }

        protected virtual void Awake()
        {
            _path = new NavMeshPath();
        }

        /// <summary>
        /// The recalculation is skipped when the agent is already within _stoppingDistance of
        /// _destination. It always targets the stored _destination, so a destination deferred by
        /// SetDestination is picked up here.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active) 
                return;
            
            if (_nextPathCalculationTime != -1 && Time.time >= _nextPathCalculationTime)
            {
                _nextPathCalculationTime = Time.time + _pathCalculationInterval;
                
                if (Vector3.Distance(_destination, transform.position) > _stoppingDistance)
                    CalculatePath(_destination);
            }
            
            UpdatePath();
            
            AutoUpdateMovement();
        }
        
        /// <summary>
        /// Moves the index past every corner that is within 0.5 units horizontally, and ignores
        /// height so that slopes do not block arrival. This fixed radius does not depend on
        /// _stoppingDistance. Example: standing at (0,0,0) with corners (0,2,0.3),(0,0,5), the
        /// first corner is 0.3 away and is passed, then the second is 5 away and the loop stops at
        /// index 1.
        /// </summary>
        private void UpdatePath()
        {
            if (_path.status == NavMeshPathStatus.PathInvalid || _pathCorners.Length == 0)
            {
                if (_debugEnabled) Debug.Log("[AI Input] Path is invalid");
                return;
            }

            if (_currentCornerIndex >= _pathCorners.Length)
            {
                if (_debugEnabled) Debug.Log("[AI Input] Reached end of path corners");
                return;
            }

            Vector3 currentCorner = _pathCorners[_currentCornerIndex];
            Vector3 toCorner = currentCorner - transform.position;
            toCorner.y = 0;
            float horizontalDistance = toCorner.magnitude;

            while (horizontalDistance < 0.5f && _currentCornerIndex < _pathCorners.Length)
            {
                if (_debugEnabled) Debug.Log($"[AI Input] Reached corner {_currentCornerIndex}, moving to next");
                _currentCornerIndex++;
                if (_currentCornerIndex >= _pathCorners.Length)
                {
                    if (Vector3.Distance(transform.position, _destination) <= _stoppingDistance)
                    {
                        if (_debugEnabled) Debug.Log("[AI Input] Reached final target, stopping");
                        return;
                    }
                    break;
                }
                
                toCorner = _pathCorners[_currentCornerIndex] - transform.position;
                toCorner.y = 0;
                horizontalDistance = toCorner.magnitude;
            }
        }
        
        private void AutoUpdateMovement()
        {
            if (_isStopped) return;
            
            if (_autoUpdatePosition)
            {
                Vector3 moveDirection = CalculateMoveDirection();
                // moveDirection is unit length or zero, so the speed is one unit per second.
                transform.position += moveDirection * Time.fixedDeltaTime;
            }

            if (_autoUpdateRotation)
                transform.rotation = Quaternion.LookRotation(SteeringTarget - transform.position);
        }

        /// <summary>
        /// Returns zero only when the corners are exhausted and the agent is within stopping
        /// distance. Otherwise it returns the flattened unit direction to SteeringTarget. With no
        /// corners, that target is _destination, so the agent heads straight at it.
        /// </summary>
        public Vector3 CalculateMoveDirection()
        {
            if (_currentCornerIndex >= _pathCorners.Length && 
                Vector3.Distance(transform.position, _destination) <= _stoppingDistance)
            {
                if (_debugEnabled)
                {
                    Debug.Log("[AI Input] At stopping distance from target, stopping");
                }
                return Vector3.zero;
            }

            Vector3 directionToTarget = SteeringTarget - transform.position;
            directionToTarget.y = 0;
            directionToTarget.Normalize();
            
            return directionToTarget;
        }

        /// <summary>
        /// Inside the throttle window, only the target is recorded and flagged as pending, and
        /// FixedUpdate's scheduled pass computes it later. Example: with a 0.5 interval and a
        /// calculation at t=1.0, a call at t=1.2 is deferred until t≥1.5.
        /// </summary>
        public void SetDestination(Vector3 destination)
        {
            _destination = destination;
            
            if (_pathCalculationInterval > 0f)
            {
                if (_nextPathCalculationTime != -1 && Time.time < _nextPathCalculationTime)
                {
                    _pathPending = true;
                    return;
                }
                _nextPathCalculationTime = Time.time + _pathCalculationInterval;
            }
            
            CalculatePath(_destination);
            UpdatePath();
        }

        public bool CalculatePath(Vector3 targetPosition)
        {
            _pathPending = false;
            bool success = false;
            
            // If no direct path is found, the target is snapped to the nearest NavMesh point
            // within 5 units and the calculation is retried once.
            if (!NavMesh.CalculatePath(transform.position, targetPosition, NavMesh.AllAreas, _path))
            {
                if (NavMesh.SamplePosition(targetPosition, out NavMeshHit hit, 5f, NavMesh.AllAreas))
                {
                    success = NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, _path);
                }
            }
            else
            {
                success = true;
            }

            if (success)
            {
                _pathCorners = _path.corners;
                _currentCornerIndex = 0;
                if (_debugEnabled)
                {
                    Debug.Log($"[NpcAIAgent] Calculated path with {_pathCorners.Length} corners, status: {_path.status}");
                    if (_pathCorners.Length == 0 || _path.status != NavMeshPathStatus.PathComplete)
                    {
                        Debug.LogWarning($"[NpcAIAgent] Path calculation failed or returned zero corners");
                    }
                }
            }
            else
            {
                // After a failure, the cleared corners make SteeringTarget fall back to
                // _destination.
                _pathCorners = new Vector3[0];
                _currentCornerIndex = 0;
                if (_debugEnabled)
                    Debug.LogWarning($"[NpcAIAgent] Failed to calculate path to {targetPosition}");
            }
            
            return success;
        }
        
        /// <summary>
        /// Setting _destination to the current position makes CalculateMoveDirection return zero.
        /// Clearing the schedule stops FixedUpdate from recalculating, and lets the next
        /// SetDestination calculate immediately.
        /// </summary>
        public void ResetPath()
        {
            _destination = transform.position;
            _nextPathCalculationTime = -1f;
            _pathPending = false;
            _path.ClearCorners();
            _pathCorners = new Vector3[0];
            _currentCornerIndex = 0;
        }
    }
}
