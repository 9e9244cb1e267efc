/*
 * Server-side roaming that walks an NPC through the interest points of dungeon rooms. A small
 * state machine runs in FixedUpdateComponent: it picks a target, requests a path from the NPC,
 * checks the path once it has been computed, and then follows it until the NPC is within the
 * proximity threshold. The next target is the closest unvisited interest point in the current
 * room, then one in the nearest room reachable through open connections, and last a random
 * reachable navmesh point. Reached and unreachable points pile up until nothing is left; then the
 * optional callback fires, or the visited sets are cleared and a new round begins. The Blocked
 * state retries on an interval.
 */
using DungeonGeneration;
using UnityEngine;
using UnityEngine.AI;
using System.Collections.Generic;
using Utilities;

namespace ZALVIFEN
{
    public class StateNpcVisitNodesComponent : StateComponentBase
    {
        private readonly NpcBehaviour _npc;
        private readonly Settings _settings;
        private readonly System.Action _onAllNodesVisited;
        
        private State _state;
        /// <summary>
        /// Points already reached or found unreachable; cleared on entry, on blocking, and whenever
        /// a round is exhausted.
        /// </summary>
        private readonly HashSet<RoomPoint> _visitedNodes = new();
        /// <summary>
        /// Rooms already left behind; the room-wide search skips them even if they still hold
        /// unvisited points.
        /// </summary>
        private readonly HashSet<GraphNode> _visitedRooms = new();
        /// <summary>
        /// Caches the room component looked up for each graph node; failed lookups are not cached
        /// and are tried again on each call.
        /// </summary>
        private readonly Dictionary<GraphNode, GameplayRoom> _roomCache = new();
        /// <summary>
        /// Scratch list refilled by GetInterestNodes, so each fill overwrites whatever an earlier
        /// call put there.
        /// </summary>
        private readonly List<RoomPoint> _nodeBuffer = new(32);

        /// <summary>
        /// Scratch structures for the breadth-first room search, reused from one search to the
        /// next.
        /// </summary>
        private readonly Queue<GraphNode> _bfsQueue = new();
        private readonly HashSet<GraphNode> _bfsVisited = new();
        private readonly NavMeshPath _pathBuffer = new();
        private Vector3 _targetPosition;
        
        private RoomPoint _targetNode;
        private GraphNode _currentRoom;
        private float _lastBlockedCheck;
        /// <summary>
        /// Squared once on entry so the per-step distance test needs no square root.
        /// </summary>
        private float _sqrProximityThreshold;

        private float _lastRoomCheck;
        private Vector3 _lastRoomCheckPos;
        /// <summary>
        /// Room lookups run at most once a second, unless the NPC has moved 4 units (16 squared)
        /// since the last lookup.
        /// </summary>
        private const float ROOM_CHECK_INTERVAL = 1f;
        private const float ROOM_CHECK_DIST_SQR = 16f;

        public bool IsBlocked => _state == State.Blocked;

        public StateNpcVisitNodesComponent(NpcBehaviour npcBehaviour, Settings settings, System.Action onAllNodesVisited = null)
        {
            _npc = npcBehaviour;
            _settings = settings;
            _onAllNodesVisited = onAllNodesVisited;
        }

        public override void OnEnterState(IState fromState = null)
        {
            // Only the server runs roaming; on clients the component keeps no state and never
            // moves the agent.
            if (!_npc.isServer) return;

            _sqrProximityThreshold = _settings.nodeProximityThreshold * _settings.nodeProximityThreshold;
            _state = State.Idle;
            _targetNode = null;
            _targetPosition = Vector3.zero;
            _visitedNodes.Clear();
            _visitedRooms.Clear();

            InitCurrentRoom();
            // Entry requests a path straight away, so the first fixed step is already waiting for
            // it.
            TrySelectNextTarget();
        }

        public override void OnExitState(IState toState = null)
        {
            if (!_npc.isServer) return;
            StopMovement();
            _state = State.Idle;
        }

        public override void FixedUpdateComponent()
        {
            if (!_npc.isServer) return;

            switch (_state)
            {
                case State.Idle:
                    TrySelectNextTarget();
                    break;

                // The path is judged only once the NPC has finished computing it; a bad path marks
                // its point visited and the search moves on.
                case State.WaitingForPath:
                    if (!_npc.HasPathPending)
                    {
                        if (IsPathValid())
                        {
                            _state = State.Navigating;
                            _npc.ResumeNavigation();
                            _npc.IsMoving = true;
                        }
                        else
                        {
                            OnInvalidPath();
                        }
                    }
                    break;

                case State.Navigating:
                    UpdateCurrentRoom();
                    if (HasReachedTarget())
                    {
                        OnTargetReached();
                    }
                    else
                    {
                        UpdateMovement();
                    }
                    break;

                // While blocked the NPC is held still on every step; each blockedCheckInterval, 2
                // s by default, the visited sets are cleared and a fresh search runs.
                case State.Blocked:
                    _npc.PauseNavigation();
                    _npc.IsMoving = false;
                    _npc.Speed = 0f;

                    if (Time.time - _lastBlockedCheck >= _settings.blockedCheckInterval)
                    {
                        _lastBlockedCheck = Time.time;
                        _visitedNodes.Clear();
                        _visitedRooms.Clear();
                        if (TryFindValidTarget())
                        {
                            SetTarget(_targetPosition);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Publishes the target on the NPC and switches to waiting, so the next steps check the
        /// path once it is ready.
        /// </summary>
        private void SetTarget(Vector3 position)
        {
            _targetPosition = position;
            _npc.CurrentTargetPosition = position;
            _npc.SetDestination(position);
            _state = State.WaitingForPath;
        }

        private void StopMovement()
        {
            _npc.ResetPath();
            _npc.PauseNavigation();
            _npc.IsMoving = false;
            _npc.Speed = 0f;
        }

        private void UpdateMovement()
        {
            _npc.SetDirectionFacing();

            // The NPC turns toward its path first and advances only within minAngleFromTarget;
            // with 45, a 60 degree offset pauses it while it turns, and 0 turns the check off.
            if (_settings.minAngleFromTarget <= 0f || _npc.AngleTowardsDirection <= _settings.minAngleFromTarget)
            {
                _npc.ResumeNavigation();
                _npc.IsMoving = true;
            }
            else
            {
                _npc.PauseNavigation();
                _npc.IsMoving = false;
            }
        }

        private bool IsPathValid()
        {
            // A path counts only when it is complete and ends within the threshold plus one unit
            // of the target; a threshold of 1.5 accepts ends up to 2.5 away.
            if (!_npc.HasPath || _npc.PathStatus != NavMeshPathStatus.PathComplete)
                return false;

            return Vector3.Distance(_npc.PathEndPosition, _targetPosition) <= _settings.nodeProximityThreshold + 1f;
        }

        private bool HasReachedTarget()
        {
            return (_npc.transform.position - _targetPosition).sqrMagnitude <= _sqrProximityThreshold;
        }

        private void OnInvalidPath()
        {
            // Marks the failed point so the search does not pick it again; fallback targets have
            // no point to mark.
            if (_targetNode != null)
                _visitedNodes.Add(_targetNode);

            StopMovement();

            if (TryFindValidTarget())
            {
                SetTarget(_targetPosition);
            }
            else
            {
                EnterBlocked();
            }
        }

        private void OnTargetReached()
        {
            if (_targetNode != null)
                _visitedNodes.Add(_targetNode);

            _targetNode = null;
            _targetPosition = Vector3.zero;
            TrySelectNextTarget();
        }

        /// <summary>
        /// With no target left, a supplied callback decides what happens next; without one, a new
        /// round starts over all points, and the NPC blocks only if that also finds nothing.
        /// </summary>
        private void TrySelectNextTarget()
        {
            if (TryFindValidTarget())
            {
                SetTarget(_targetPosition);
            }
            else if (_onAllNodesVisited != null)
            {
                _onAllNodesVisited();
            }
            else
            {
                _visitedNodes.Clear();
                _visitedRooms.Clear();
                if (TryFindValidTarget())
                {
                    SetTarget(_targetPosition);
                }
                else
                {
                    EnterBlocked();
                }
            }
        }

        /// <summary>
        /// Tries up to maxPathAttempts candidates, each checked with a full navmesh path; an
        /// unreachable candidate is marked visited so the next attempt moves on. Running out of
        /// candidates or attempts falls back to a random nearby point.
        /// </summary>
        private bool TryFindValidTarget()
        {
            for (int i = 0; i < _settings.maxPathAttempts; i++)
            {
                RoomPoint node = FindNextUnvisitedNode();
                if (node == null)
                    return TryFallbackPosition();

                if (CanReachPosition(node.transform.position))
                {
                    _targetNode = node;
                    _targetPosition = node.transform.position;
                    return true;
                }

                _visitedNodes.Add(node);
            }

            return TryFallbackPosition();
        }

        private RoomPoint FindNextUnvisitedNode()
        {
            // The current room comes first; only when it has nothing left does the search move on,
            // marking the room it leaves as visited.
            RoomPoint node = FindClosestUnvisitedNode(_currentRoom);
            if (node != null)
                return node;

            GraphNode nextRoom = FindNearestRoomWithNodes();
            if (nextRoom != null)
            {
                if (_currentRoom != null)
                    _visitedRooms.Add(_currentRoom);
                _currentRoom = nextRoom;
                // The room search returns only rooms that still have unvisited points, so this
                // yields one of them.
                return FindClosestUnvisitedNode(nextRoom);
            }

            return null;
        }

        private RoomPoint FindClosestUnvisitedNode(GraphNode room)
        {
            if (room == null) return null;
            GetInterestNodes(room, _nodeBuffer);

            RoomPoint closest = null;
            float minDistSqr = float.MaxValue;
            Vector3 npcPos = _npc.transform.position;

            for (int i = 0; i < _nodeBuffer.Count; i++)
            {
                RoomPoint node = _nodeBuffer[i];
                // The pick is the closest in a straight line, not the shortest path.
                if (node == null || _visitedNodes.Contains(node)) continue;

                float distSqr = (node.transform.position - npcPos).sqrMagnitude;
                if (distSqr < minDistSqr)
                {
                    minDistSqr = distSqr;
                    closest = node;
                }
            }

            return closest;
        }

        // W/ BFS algorithm
        private GraphNode FindNearestRoomWithNodes()
        {
            // With no known current room the search has no starting point, so only the random
            // fallback can supply targets.
            if (_currentRoom == null) return null;

            _bfsQueue.Clear();
            _bfsVisited.Clear();

            _bfsQueue.Enqueue(_currentRoom);
            _bfsVisited.Add(_currentRoom);

            while (_bfsQueue.Count > 0)
            {
                GraphNode room = _bfsQueue.Dequeue();

                // Rooms are tested in order of connection hops, starting with the current room
                // itself, so the first match is the fewest hops away.
                if (!_visitedRooms.Contains(room) && HasUnvisitedNodes(room))
                    return room;

                EnqueueAdjacent(room);
            }

            return null;
        }

        private void EnqueueAdjacent(GraphNode room)
        {
            if (room?.connections == null) return;

            for (int i = 0; i < room.connections.Count; i++)
            {
                GraphConnection conn = room.connections[i];
                // Closed connections are never crossed, so rooms behind them stay out of the
                // search.
                if (!conn.open) continue;

                // A connection stores both ends; the neighbour is whichever end is not this room.
                GraphNode adjacent = conn.a == room ? conn.b : conn.a;
                // Add returns false for a room already seen, so each room is queued at most once,
                // even where the graph has cycles.
                if (adjacent != null && _bfsVisited.Add(adjacent))
                    _bfsQueue.Enqueue(adjacent);
            }
        }

        private bool HasUnvisitedNodes(GraphNode room)
        {
            GetInterestNodes(room, _nodeBuffer);
            for (int i = 0; i < _nodeBuffer.Count; i++)
            {
                if (_nodeBuffer[i] != null && !_visitedNodes.Contains(_nodeBuffer[i]))
                    return true;
            }
            return false;
        }

        private bool TryFallbackPosition()
        {
            // Takes a random navmesh point 5 to 30 units away and accepts it only if a complete
            // path reaches it.
            Vector3 fallback = Utility.GetRandomNavMeshPointInRadiusRange(_npc.transform.position, 5f, 30f, 30);
            if (CanReachPosition(fallback))
            {
                _targetNode = null;
                _targetPosition = fallback;
                return true;
            }
            return false;
        }

        private bool CanReachPosition(Vector3 position)
        {
            // Partial or failed paths count as unreachable; the result goes into the shared path
            // buffer.
            bool result = NavMesh.CalculatePath(_npc.transform.position, position, NavMesh.AllAreas, _pathBuffer);
            return result && _pathBuffer.status == NavMeshPathStatus.PathComplete;
        }

        private void InitCurrentRoom()
        {
            RoomData room = DungeonManager.Instance?.Generator?.GetRoomAtPosition(_npc.transform.position);
            _currentRoom = room?.node;
            _lastRoomCheckPos = _npc.transform.position;
            _lastRoomCheck = Time.time;
        }

        private void UpdateCurrentRoom()
        {
            Vector3 npcPos = _npc.transform.position;

            if (Time.time - _lastRoomCheck < ROOM_CHECK_INTERVAL)
            {
                // The lookup is skipped only while both under a second has passed and the NPC has
                // moved less than 4 units.
                if ((npcPos - _lastRoomCheckPos).sqrMagnitude < ROOM_CHECK_DIST_SQR)
                    return;
            }

            _lastRoomCheck = Time.time;
            _lastRoomCheckPos = npcPos;

            RoomData currentRoom = DungeonManager.Instance?.Generator?.GetRoomAtPosition(npcPos);
            // A position outside every room keeps the last known room rather than clearing it.
            if (currentRoom?.node != null && currentRoom.node != _currentRoom)
            {
                _currentRoom = currentRoom.node;
            }
        }

        private void GetInterestNodes(GraphNode room, List<RoomPoint> output)
        {
            output.Clear();
            // A room without data or a room component yields an empty list; otherwise only
            // interest-type points are kept.
            if (room?.data == null) return;

            if (!_roomCache.TryGetValue(room, out GameplayRoom gameplayRoom))
            {
                gameplayRoom = room.data.gameObject.GetComponent<GameplayRoom>();
                if (gameplayRoom != null)
                    _roomCache[room] = gameplayRoom;
            }

            if (gameplayRoom?.points == null) return;

            RoomPoint[] points = gameplayRoom.points;
            for (int i = 0; i < points.Length; i++)
            {
                if (points[i] != null && points[i].pointType == RoomPoint.PointType.InterestNode)
                    output.Add(points[i]);
            }
        }

        private void EnterBlocked()
        {
            // Clears the visited sets so the first retry considers every point again, then stops
            // the agent and its sprint.
            _visitedNodes.Clear();
            _visitedRooms.Clear();
            _state = State.Blocked;
            _lastBlockedCheck = Time.time;
            StopMovement();
            _npc.IsSprinting = false;
        }

        /// <summary>
        /// Starts a new round of visits; while blocked it leaves the retry timer to choose the next
        /// target.
        /// </summary>
        public void ResetRoamingState()
        {
            _visitedNodes.Clear();
            _visitedRooms.Clear();
            _targetNode = null;
            _targetPosition = Vector3.zero;
            if (_state != State.Blocked)
                TrySelectNextTarget();
        }

        [System.Serializable]
        public class Settings
        {
            [Tooltip("Distance to consider a node as reached")]
            [Min(0.01f)]
            public float nodeProximityThreshold = 1.5f;

            [Tooltip("Minimum angle from target before moving (0 = disabled)")]
            [Range(0f, 180f)]
            public float minAngleFromTarget = 45f;

            [Tooltip("Interval between blocked state path checks")]
            [Min(0.5f)]
            public float blockedCheckInterval = 2f;

            [Tooltip("Maximum path validation attempts before blocking")]
            [Min(1)]
            public int maxPathAttempts = 10;
        }

        private enum State
        {
            Idle,
            WaitingForPath,
            Navigating,
            Blocked
        }
    }
}
