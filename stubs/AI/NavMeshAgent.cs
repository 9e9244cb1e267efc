// Stand-in for Unity's NavMeshAgent (UnityEngine.AI): each frame, after Update, it moves its transform straight toward its destination at its speed;
// a destination is brought to the nearest point of the NavMesh, as Unity's agent does.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        private const float ArriveEpsilon = 0.001f;

        // How far from a destination the nearest point of the NavMesh is looked for.
        private const float DestinationReach = 5f;

        private static readonly List<NavMeshAgent> s_Active = new List<NavMeshAgent>();

        static NavMeshAgent()
        {
            PlayerLoop.PreLateUpdate += StepAll;
            PlayerLoop.Resetting += s_Active.Clear;
        }

        private readonly NavMeshPath _path = new NavMeshPath();
        private Vector3 _destination;
        private Vector3 _velocity;
        private bool _hasPath;
        private bool _isStopped;

        public float speed { get; set; } = 3.5f;

        public float stoppingDistance { get; set; }

        public int avoidancePriority { get; set; } = 50;

        public bool updateRotation { get; set; } = true;

        public bool isOnNavMesh => enabled && gameObject != null && gameObject.activeInHierarchy;

        /// <summary>
        /// Always false because paths are set at once. In Unity it is true while a requested path
        /// is still being computed.
        /// </summary>
        public bool pathPending => false;

        public bool hasPath => _hasPath;

        public NavMeshPathStatus pathStatus => _hasPath ? _path.status : NavMeshPathStatus.PathInvalid;

        public Vector3 destination
        {
            get { return _hasPath ? _destination : transform.position; }
            set { SetDestination(value); }
        }

        public Vector3 pathEndPosition => _hasPath ? _destination : transform.position;

        public Vector3 steeringTarget => _hasPath ? _destination : transform.position;

        public Vector3 nextPosition
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public float remainingDistance => _hasPath ? Vector3.Distance(transform.position, _destination) : 0f;

        /// <summary>
        /// Step overwrites this every frame, so setting it does not move the agent as it does in
        /// Unity.
        /// </summary>
        public Vector3 velocity
        {
            get { return _velocity; }
            set { _velocity = value; }
        }

        public bool isStopped
        {
            get { return _isStopped; }
            set
            {
                _isStopped = value;
                if (value)
                {
                    _velocity = Vector3.zero;
                }
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }

            if (!NavMesh.SamplePosition(target, out NavMeshHit hit, DestinationReach, NavMesh.AllAreas))
            {
                return false;
            }

            _destination = hit.position;
            _path.SetStraight(transform.position, _destination);
            _hasPath = true;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            if (!isOnNavMesh)
            {
                return false;
            }

            return NavMesh.CalculatePath(transform.position, targetPosition, NavMesh.AllAreas, path);
        }

        public void ResetPath()
        {
            _hasPath = false;
            _path.ClearCorners();
            _velocity = Vector3.zero;
        }

        /// <summary>
        /// Always succeeds without checking the mesh, whereas Unity's Warp returns false when the
        /// position cannot be placed on the NavMesh.
        /// </summary>
        public bool Warp(Vector3 newPosition)
        {
            ResetPath();
            transform.position = newPosition;
            return true;
        }

        /// <summary>
        /// Adds the offset freely, while Unity's Move keeps the agent on the NavMesh.
        /// </summary>
        public void Move(Vector3 offset)
        {
            if (!isOnNavMesh)
            {
                return;
            }

            transform.position = transform.position + offset;
        }

        internal override void OnStandInEnable()
        {
            if (!s_Active.Contains(this))
            {
                s_Active.Add(this);
            }
        }

        internal override void OnStandInDisable()
        {
            s_Active.Remove(this);
            _velocity = Vector3.zero;
        }

        private static void StepAll()
        {
            float deltaTime = Time.deltaTime;
            foreach (NavMeshAgent agent in s_Active.ToArray())
            {
                if (agent != null)
                {
                    agent.Step(deltaTime);
                }
            }
        }

        private void Step(float deltaTime)
        {
            if (!isOnNavMesh || !_hasPath || _isStopped || deltaTime <= 0f)
            {
                _velocity = Vector3.zero;
                return;
            }

            Vector3 position = transform.position;
            Vector3 toTarget = _destination - position;
            float distance = toTarget.magnitude;
            if (distance <= ArriveEpsilon)
            {
                _velocity = Vector3.zero;
                _hasPath = false;
                return;
            }

            if (distance <= stoppingDistance)
            {
                _velocity = Vector3.zero;
                return;
            }

            // Moves at full speed from the first frame, with none of the acceleration or avoidance
            // that Unity's agent has.
            float travel = speed * deltaTime;
            if (travel > distance - stoppingDistance && stoppingDistance > 0f)
            {
                travel = distance - stoppingDistance;
            }

            Vector3 next = Vector3.MoveTowards(position, _destination, travel);
            _velocity = (next - position) / deltaTime;
            transform.position = next;

            Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
            if (updateRotation && flat.sqrMagnitude > 1e-8f)
            {
                transform.rotation = Quaternion.LookRotation(flat);
            }

            if (Vector3.Distance(next, _destination) <= ArriveEpsilon)
            {
                _hasPath = false;
            }
        }
    }
}
