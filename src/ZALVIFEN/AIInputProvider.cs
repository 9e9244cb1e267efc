/*
 * Drives a pawn's movement input from code instead of a player. Given a target transform, it
 * produces a flat unit direction each update, either straight at the target or along NavMesh
 * corners. Setting MoveTarget, or enabling UsePathfinding, computes a path at once. UpdateInput
 * then recomputes the path when the target has drifted far enough and the interval has passed,
 * advances through corners in CalculatePathMovement, and hands the result to SetMoveInput before
 * the base class clears one-shot inputs. The Set* methods let other code press jump, use,
 * interact, crouch or sprint, and all of them, like UpdateInput, act only while the pawn has
 * authority.
 */
using UnityEngine;
using UnityEngine.AI;

namespace ZALVIFEN
{
    public class AIInputProvider : InputProvider
    {
        [Header("AI Navigation")]
        [SerializeField] private float _stoppingDistance = 0.5f;
        /// <summary>
        /// Multiplier on _stoppingDistance giving the larger distance a stopped pawn must exceed
        /// before it moves again, so it does not flicker at the edge. With the defaults, a stopped
        /// pawn waits until the target is over 0.75 away, but a moving one keeps going until it is
        /// within 0.5.
        /// </summary>
        [SerializeField] private float _stoppingThreshold = 1.5f;
        /// <summary>
        /// UpdateInput recomputes a path only when both tests pass: the interval below has elapsed
        /// since the last calculation, and the target has moved more than this distance from where
        /// it was at that calculation.
        /// </summary>
        [SerializeField] private float _pathRecalculationDistance = 1.0f;
        [SerializeField] private float _pathRecalculationInterval = 0.5f;
        [SerializeField] private bool _usePathfinding = true;
        [SerializeField] private bool _debugMovement = false;

        /// <summary>
        /// Corners of the path being followed; an empty array means there is no path, and both
        /// CalculatePathMovement and the gizmo drawing then have nothing to follow.
        /// </summary>
        private Vector3[] _pathCorners = new Vector3[0];
        private Transform _moveTarget;
        private NavMeshPath _path;
        /// <summary>
        /// Target position given to the last path request, not the NavMesh-sampled fallback point;
        /// target drift is measured from here.
        /// </summary>
        private Vector3 _lastTargetPosition;
        /// <summary>
        /// Index into _pathCorners of the corner being steered toward; it may equal the array
        /// length once the last corner is passed.
        /// </summary>
        private int _currentCornerIndex = 0;
        private float _nextPathCalculationTime = 0f;
        /// <summary>
        /// When false, UpdateInput returns before setting move input or calling the base update, so
        /// the previous move input and the one-shot flags stay as they were.
        /// </summary>
        [SerializeField] private bool _updateMovement = true;

        public Transform MoveTarget
        {
            get => _moveTarget;
            // Every assignment of a non-null target, even the same one, recomputes the path at
            // once while pathfinding is on. Assigning null drops the corners, and the clearing
            // message is logged only when a target was set before.
            set
            {
                bool wasTargetNull = _moveTarget == null;
                _moveTarget = value;

                if (_moveTarget != null)
                {
                    if (_usePathfinding)
                    {
                        CalculatePath(_moveTarget.position);
                    }

                    if (_debugMovement)
                    {
                        Debug.Log($"[AI Input] Setting move target: {_moveTarget.name}");
                    }
                }
                else
                {
                    StopFollowingPath();

                    if (!wasTargetNull && _debugMovement)
                    {
                        Debug.Log($"[AI Input] Clearing move target");
                    }
                }
            }
        }
        public bool UsePathfinding
        {
            get => _usePathfinding;
            // Turning pathfinding on while a target is set computes a fresh path immediately;
            // turning it off keeps the old corners, which the direct branch of UpdateInput does
            // not read.
            set
            {
                _usePathfinding = value;
                if (_usePathfinding && _moveTarget != null)
                {
                    CalculatePath(_moveTarget.position);
                }
            }
        }
        public float StoppingDistance
        {
            get => _stoppingDistance;
            set { _stoppingDistance = value; }
        }

        private void Awake()
        {
            // The one path object is reused by every CalculatePath call, so it must exist before a
            // target is assigned.
            _path = new NavMeshPath();
        }
        public override void UpdateInput()
        {
            // Reads _pawn without a null check, so Initialize must have supplied a pawn before the
            // first call.
            if (!_pawn.HasAuthority)
            {
                return;
            }

            if (!_updateMovement)
            {
                return;
            }

            // Clear existing inputs
            Vector3 newMoveInput = Vector3.zero;
            Vector3 targetDirection = Vector3.zero;

            if (MoveTarget != null)
            {
                targetDirection = MoveTarget.position - transform.position;
                targetDirection.y = 0;

                if (UsePathfinding)
                {
                    // Drift is measured from the position stored at the last calculation, so small
                    // target moves add up until together they pass _pathRecalculationDistance.
                    if (Time.time >= _nextPathCalculationTime &&
                        Vector3.Distance(_moveTarget.position, _lastTargetPosition) > _pathRecalculationDistance)
                    {
                        CalculatePath(_moveTarget.position);
                    }

                    newMoveInput = CalculatePathMovement();
                }
                else
                {
                    float distance = targetDirection.magnitude;
                    Vector3 forwardTargetDir = targetDirection.normalized;
                    Vector3 up = transform.up;
                    // OrthoNormalize makes the direction perpendicular to the pawn's up axis and
                    // unit length, so a tilted pawn still gets a direction in its own movement
                    // plane.
                    Vector3.OrthoNormalize(ref up, ref forwardTargetDir);

                    // _moveInput still holds the previous update's value here, which gives
                    // hysteresis. With stopping distance 0.5 and threshold 1.5, a target 0.6 away
                    // keeps a moving pawn moving, but does not start a stopped one, because 0.6 is
                    // below 0.75.
                    float threshold = _moveInput != Vector3.zero ? _stoppingDistance : _stoppingDistance * _stoppingThreshold;
                    newMoveInput = distance > threshold ? forwardTargetDir : Vector3.zero;
                }
            }

            // Goes through the authority-checked setter, which stores the value and raises the
            // move event only while the pawn is grounded.
            SetMoveInput(newMoveInput);

            if (_debugMovement && newMoveInput.sqrMagnitude > 0.01f)
            {
                Debug.DrawRay(transform.position, newMoveInput * 2f, Color.blue, 0.1f);
            }

            // Called last, so one-shot inputs set earlier survive this update and are cleared on
            // the following one.
            base.UpdateInput();
        }

        private void CalculatePath(Vector3 targetPosition)
        {
            // When no path to the exact point is found, the nearest NavMesh point within 5 units
            // of the target is tried instead.
            if (!NavMesh.CalculatePath(transform.position, targetPosition, NavMesh.AllAreas, _path))
            {
                if (NavMesh.SamplePosition(targetPosition, out NavMeshHit hit, 5.0f, NavMesh.AllAreas))
                {
                    NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, _path);
                }
            }

            // Runs whatever the outcome, so even a failed calculation resets the corner index and
            // delays the next attempt by _pathRecalculationInterval.
            _lastTargetPosition = targetPosition;
            _pathCorners = _path.corners;
            _currentCornerIndex = 0;
            _nextPathCalculationTime = Time.time + _pathRecalculationInterval;

            if (_debugMovement)
            {
                Debug.Log($"[AI Input] Calculated path with {_pathCorners.Length} corners, status: {_path.status}");

                if (_pathCorners.Length == 0 || _path.status != NavMeshPathStatus.PathComplete)
                {
                    Debug.LogWarning($"[AI Input] Path calculation failed or returned zero corners");
                }
            }
        }
        private Vector3 CalculatePathMovement()
        {
            // Any status other than complete, including a partial path, gives no movement, as does
            // an empty corner list.
            if (_path.status != NavMeshPathStatus.PathComplete || _pathCorners.Length == 0)
            {
                if (_debugMovement)
                {
                    Debug.LogWarning($"[AI Input] Path is invalid, returning zero movement");
                }
                return Vector3.zero;
            }

            if (_currentCornerIndex >= _pathCorners.Length)
            {
                if (_debugMovement)
                {
                    Debug.Log($"[AI Input] Reached end of path corners");
                }
                return Vector3.zero;
            }

            // Corner arrival is judged on the horizontal plane within 0.5 units, while the
            // stopping checks below use the full 3D distance to the target.
            Vector3 direction = _pathCorners[_currentCornerIndex] - transform.position;
            direction.y = 0;

            if (direction.magnitude < 0.5f)
            {
                if (_debugMovement)
                {
                    Debug.Log($"[AI Input] Reached corner {_currentCornerIndex}, moving to next");
                }

                _currentCornerIndex++;

                // Passing the last corner either stops the pawn, when it is within stopping
                // distance of the target, or replans from the current position, which resets the
                // index to 0.
                if (_currentCornerIndex >= _pathCorners.Length)
                {
                    if (Vector3.Distance(transform.position, _moveTarget.position) <= _stoppingDistance)
                    {
                        if (_debugMovement)
                        {
                            Debug.Log($"[AI Input] Reached final target, stopping");
                        }
                        return Vector3.zero;
                    }
                    else
                    {
                        if (_debugMovement)
                        {
                            Debug.Log($"[AI Input] End of path but not at target, recalculating");
                        }
                        CalculatePath(_moveTarget.position);
                    }
                }

                // After a replan the direction is taken from the new path's current corner; if the
                // index is still past the end, the earlier direction is kept.
                if (_currentCornerIndex < _pathCorners.Length)
                {
                    direction = _pathCorners[_currentCornerIndex] - transform.position;
                    direction.y = 0;
                }
            }

            // Stops early on the final corner. With corners A, B and C and the index on C, a
            // target 0.4 away with stopping distance 0.5 returns zero before C is reached.
            if (_currentCornerIndex == _pathCorners.Length - 1 &&
                Vector3.Distance(transform.position, _moveTarget.position) <= _stoppingDistance)
            {
                if (_debugMovement)
                {
                    Debug.Log($"[AI Input] At stopping distance from target, stopping");
                }
                return Vector3.zero;
            }

            // Horizontal unit vector; a direction too short to normalize comes back as zero.
            return direction.normalized;
        }

        private void StopFollowingPath()
        {
            // Only the corners and index are cleared and _path keeps its status; the empty corner
            // array alone makes CalculatePathMovement return zero.
            _pathCorners = new Vector3[0];
            _currentCornerIndex = 0;

            if (_debugMovement)
            {
                Debug.Log($"[AI Input] Stopped following path");
            }
        }

        /// <summary>
        /// The new-input flag keeps the jump value through one base UpdateInput call, and it reads
        /// false after the next one. A true value also raises a ground-state change reporting
        /// jumped, not landed and not grounded.
        /// </summary>
        public void SetJumpInput(bool value)
        {
            if (_pawn != null && _pawn.HasAuthority)
            {
                _jumpInput = value;
                _hasNewJumpInput = value;
                RaiseOnJump(value);

                if (value)
                {
                    RaiseOnGroundStateChanged(true, false, false);
                }
            }
        }

        public void SetInteractInput(bool value)
        {
            if (_pawn != null && _pawn.HasAuthority)
            {
                _interactInput = value;
                _hasNewInteractInput = value;
                RaiseOnInteract(value, false);
            }
        }

        public void SetUseInput(bool value)
        {
            if (_pawn != null && _pawn.HasAuthority)
            {
                _useInput = value;
                _hasNewUseInput = value;
                RaiseOnUse(value);
            }
        }

        /// <summary>
        /// The value is stored while airborne too, so Get3DMoveInput reflects it, but move-event
        /// listeners only hear about changes made while the blackboard reports the pawn grounded.
        /// </summary>
        public void SetMoveInput(Vector3 input)
        {
            if (_pawn != null && _pawn.HasAuthority)
            {
                _moveInput = input;
                if (_pawn.Blackboard.IsGrounded)
                {
                    RaiseOnMove(input);
                }
            }
        }

        /// <summary>
        /// Crouch and sprint have no new-input flag, so unlike jump, use and interact they stay set
        /// until changed again.
        /// </summary>
        public void SetCrouchInput(bool value)
        {
            if (_pawn != null && _pawn.HasAuthority)
            {
                _crouchInput = value;
                RaiseOnCrouch(value);
            }
        }

        public void SetSprintInput(bool value)
        {
            if (_pawn != null && _pawn.HasAuthority)
            {
                _sprintInput = value;
                RaiseOnSprint(value);
            }
        }

        /// <summary>
        /// In play mode, draws the path as green lines with small spheres at the corners, and a
        /// larger red sphere on the corner being steered toward.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (!Application.isPlaying || _pathCorners.Length == 0) return;

            Gizmos.color = Color.green;
            for (int i = 0; i < _pathCorners.Length - 1; i++)
            {
                Gizmos.DrawLine(_pathCorners[i], _pathCorners[i + 1]);
                Gizmos.DrawSphere(_pathCorners[i], 0.1f);
            }

            if (_pathCorners.Length > 0)
                Gizmos.DrawSphere(_pathCorners[_pathCorners.Length - 1], 0.1f);

            if (_currentCornerIndex < _pathCorners.Length)
            {
                Gizmos.color = Color.red;
                Gizmos.DrawSphere(_pathCorners[_currentCornerIndex], 0.2f);
            }
        }
    }
}
