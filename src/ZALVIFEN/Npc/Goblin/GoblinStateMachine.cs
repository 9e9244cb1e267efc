/*
 * Runs a networked goblin NPC: picking its starting state, handling stuns and player control, and
 * giving its behaviour states queries about squadmates, items, players' gaze and far-off
 * destinations. Server code sets the synced skin and control flags and queues state changes, and
 * client RPCs show the knife and move picked-up item meshes to the hand. Goblins find each other
 * through the NpcManager registry, which they join in Start and leave in OnDestroy, so the squad
 * queries see only registered goblins. GoblinTargeting adds pawn-specific target checks and a way
 * to switch to a closer pawn.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using RootMotion.Dynamics;
using UnityEngine;
using UnityEngine.AI;
using Utilities;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace ZALVIFEN.Npc.Goblin
{
    /// <summary>
    /// State machine for one goblin; it also meets IPlayerControllableNpc so a pawn can take it
    /// over through SetPlayerControlled.
    /// </summary>
    public class GoblinStateMachine : NetworkStateMachine<IState>, IPlayerControllableNpc
    {
        /// <summary>
        /// Holds the agent, targeting and controlling pawn used throughout; its stun event is what
        /// sends the goblin into NpcStateStunned.
        /// </summary>
        [Header("References")] [SerializeField]
        public NpcBehaviour _npcBehaviour;

        /// <summary>
        /// Held items' meshes are parented here on pickup, and dropped items take this pose before
        /// they are shown again.
        /// </summary>
        [SerializeField] public Transform handReference;
        [SerializeField] public GameObject knifeObject;

        /// <summary>
        /// ApplySkinMaterial puts one entry of skinMaterials on every renderer here; skinId indexes
        /// skinMaterials.
        /// </summary>
        [SerializeField] public SkinnedMeshRenderer[] skinnedMeshRenderers;
        [SerializeField] public Material[] skinMaterials;

        [Header("Behaviour Config")]
        [SerializeField] [BoxAreaContainer("")]
        [Space(12)]
        private GoblinBehaviour.Settings _goblinSettings;

        [SerializeField] [BoxAreaContainer("")]
        [Space(12)]
        private NpcStateStunned.Settings _stunnedSettings;

        [SerializeField] [BoxAreaContainer("")]
        [Space(12)]
        private GoblinPlayerControlled.Settings _playerControlledSettings;

        /// <summary>
        /// Radius of the sphere FindNearbyDroppedItem searches around the goblin itself.
        /// </summary>
        [Header("Item Detection")] [SerializeField]
        private float itemDetectionRadius = 3f;

        [SerializeField] public float itemPickupDistance = 1.5f;

        /// <summary>
        /// With minGoblinsForRobbing, CanStartRobbing requires at least that many other goblins
        /// within this radius of the target.
        /// </summary>
        [Header("Squad Settings")] [SerializeField]
        private float robbingGroupRadius = 5f;

        [SerializeField] private int minGoblinsForRobbing = 2;
        /// <summary>
        /// Search radius around a player in HasNearbyGoblinWithCollectedItem.
        /// </summary>
        [SerializeField] private float friendGoblinItemFoundDistance = 20f;

        [HideInInspector] public int surroundIndex = -1;
        [HideInInspector] public int surroundTotalCount = 2;
        [HideInInspector] public Vector3 surroundPosition = Vector3.zero;

        /// <summary>
        /// Kept per goblin; nothing in this class reads or clears it.
        /// </summary>
        [HideInInspector] public HashSet<Transform> attackedPlayers = new();

        /// <summary>
        /// Reused line-of-sight hit buffer for IsPlayerLookingAtMe, grown by doubling whenever a
        /// cast fills it.
        /// </summary>
        private RaycastHit[] _losRaycastHits = new RaycastHit[32];

        [HideInInspector] public float lastStalkingCooldownEndTime = -999f;
        [HideInInspector] public float lastStalkingSfxTime = -999f;
        [HideInInspector] public float lastFleeSfxTime = -999f;
        [HideInInspector] public float lastRobbingSfxTime = -999f;
        [HideInInspector] public float lastRetreatSfxTime = -999f;


        /// <summary>
        /// Set on the server by SetSkinId; the hook puts the matching material on clients as the
        /// value arrives.
        /// </summary>
        [SyncVar(hook = nameof(OnSkinIdChanged))]
        public int skinId;

        /// <summary>
        /// Synced so IsPlayerControlled reads the same on clients; SetPlayerControlled is its only
        /// writer here.
        /// </summary>
        [SyncVar(hook = nameof(OnIsPlayerControlledChanged))]
        public bool isPlayerControlled;

        [HideInInspector] public GameObject targetDroppedItem;

        [HideInInspector] public GameObject collectedItem;

        [HideInInspector] public bool gotItemFromPlayer;

        [HideInInspector] public bool isFirstGoblin;

        [HideInInspector] public bool hasKnife;

        /// <summary>
        /// Written by OnStunned and cleared by OnStunFinished, so it is non-null only while a stun
        /// is running.
        /// </summary>
        [HideInInspector] public IState preStunState;

        private bool _cachedNearbyGoblinHasItem;

        public bool IsPlayerControlled => isPlayerControlled;

        /// <summary>
        /// Every goblin starts in roaming.
        /// </summary>
        protected override IState GetInitialState()
        {
            return GetState<GoblinBehaviour.RoamingState>();
        }

        /// <summary>
        /// The stun event is subscribed only on the server, so stuns drive state changes only where
        /// the state machine is authoritative.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();

            _npcBehaviour.OnStunnedEvent += OnStunned;
        }

        /// <summary>
        /// Builds the behaviour and player-controlled states from their settings, and registers the
        /// stun state with OnStunFinished as its end callback.
        /// </summary>
        protected override void OnInitializeCustomStates()
        {
            GoblinBehaviour.Build(this, _goblinSettings);
            GoblinPlayerControlled.Build(this, _playerControlledSettings);
            RegisterState(new NpcStateStunned(_npcBehaviour, _stunnedSettings, OnStunFinished));
        }

        /// <summary>
        /// A non-null pawn hands control to it; null gives control back to the AI. The synced flag
        /// is set first so the state chosen, the pawn assignment and the knife RPC all follow the
        /// same value.
        /// </summary>
        [Server]
        public void SetPlayerControlled(Pawn controllingPawn)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void ZALVIFEN.Npc.Goblin.GoblinStateMachine::SetPlayerControlled(ZALVIFEN.Pawn)' called when server was not active");
                return;
            }

            isPlayerControlled = controllingPawn != null;

            // When control is released during a stun, no roaming transition is queued;
            // OnStunFinished then picks the next state.
            if (isPlayerControlled)
                EnqueueTransition<GoblinPlayerControlled.MovementState>();
            else if (CurrentState is not NpcStateStunned)
                EnqueueTransition<GoblinBehaviour.RoamingState>();

            _npcBehaviour.ControllingPawn = controllingPawn;

            if (isPlayerControlled)
                RpcActivateKnife();
            else
                RpcDeactivateKnife();
        }

        /// <summary>
        /// Records the current state before forcing the stun, so OnStunFinished knows where to go
        /// back to.
        /// </summary>
        private void OnStunned()
        {
            if (!isServer) return;
            preStunState = CurrentState;
            ForceTransition<NpcStateStunned>();
        }

        /// <summary>
        /// Maps the state that was cut off to the one to resume: stalking drops back to roaming,
        /// while surround, robbing, fleeing and retreat resume as they were. Any other state,
        /// including the player-controlled ones and a null preStunState, falls through to roaming.
        /// </summary>
        private void OnStunFinished()
        {
            if (preStunState is GoblinBehaviour.StalkingState)
                EnqueueTransition<GoblinBehaviour.RoamingState>();
            else if (preStunState is GoblinBehaviour.SurroundState)
                EnqueueTransition<GoblinBehaviour.SurroundState>();
            else if (preStunState is GoblinBehaviour.RobbingState)
                EnqueueTransition<GoblinBehaviour.RobbingState>();
            else if (preStunState is GoblinBehaviour.FleeingState)
                EnqueueTransition<GoblinBehaviour.FleeingState>();
            else if (preStunState is GoblinBehaviour.RetreatState)
                EnqueueTransition<GoblinBehaviour.RetreatState>();
            else
                EnqueueTransition<GoblinBehaviour.RoamingState>();

            // Cleared so a later stun cannot reuse an old state.
            preStunState = null;
        }

        private void OnSkinIdChanged(int oldValue, int newValue)
        {
            ApplySkinMaterial(newValue);
        }

        /// <summary>
        /// Does nothing when the arrays are missing, the index is outside 0..Length-1, or the
        /// chosen material is null; null renderers are skipped.
        /// </summary>
        public void ApplySkinMaterial(int skinIndex)
        {
            if (skinnedMeshRenderers == null || skinMaterials == null) return;
            if (skinIndex < 0 || skinIndex >= skinMaterials.Length) return;

            var mat = skinMaterials[skinIndex];
            if (mat == null) return;

            foreach (var renderer in skinnedMeshRenderers)
            {
                if (renderer != null)
                    renderer.material = mat;
            }
        }

        /// <summary>
        /// Works only on the server; clients get the skin through the skinId hook.
        /// </summary>
        public void SetSkinId(int newSkinId)
        {
            if (isServer)
            {
                skinId = newSkinId;
                ApplySkinMaterial(newSkinId);
                // Raises the NavMeshAgent avoidance priority by the skin index, so goblins with
                // different skins get different priorities; skin 2 adds 2. Each call adds again.
                _npcBehaviour.Agent.avoidancePriority += skinId;
            }
        }

        /// <summary>
        /// Server-only start-up: picks a random skin and joins the NpcManager registry the squad
        /// queries read.
        /// </summary>
        [ServerCallback]
        private void Start()
        {
            if (!NetworkServer.active) return;

            if (isServer && skinMaterials != null && skinMaterials.Length > 0)
            {
                // The integer Random.Range excludes its upper bound, so with 4 materials this
                // gives 0 to 3, always a valid index.
                int randomSkin = Random.Range(0, skinMaterials.Length);
                SetSkinId(randomSkin);
            }

            if (isServer && NpcManager.Instance != null)
            {
                NpcManager.Instance.RegisterGoblin(this);
            }
        }

        /// <summary>
        /// Leaves the registry on destroy, pairing the RegisterGoblin call in Start.
        /// </summary>
        private void OnDestroy()
        {
            if (isServer && NpcManager.Instance != null)
            {
                NpcManager.Instance.UnregisterGoblin(this);
            }
        }

        /// <summary>
        /// Returns false when no NpcManager exists. With minGoblinsForRobbing at 2, the count from
        /// the manager around the target must be 2 or more.
        /// </summary>
        public bool CanStartRobbing(Vector3 targetPosition)
        {
            if (NpcManager.Instance == null) return false;

            int count = NpcManager.Instance.GetGoblinCountNearPosition(
                0,
                targetPosition,
                robbingGroupRadius,
                this);

            return count >= minGoblinsForRobbing;
        }

        /// <summary>
        /// Counts other registered goblins within radius of the target, skipping null entries and
        /// this goblin, and compares the count with minGoblins; with minGoblins 3 and two goblins
        /// in range it returns false.
        /// </summary>
        public bool CanStartSurrounding(Vector3 targetPosition, float radius, int minGoblins)
        {
            if (NpcManager.Instance == null) return false;

            var allGoblins = NpcManager.Instance.GetGoblins(0);
            int count = 0;

            foreach (var goblin in allGoblins)
            {
                if (goblin == null || goblin == this) continue;

                if (Vector3.Distance(goblin.transform.position, targetPosition) <= radius)
                    count++;
            }

            return count >= minGoblins;
        }

        /// <summary>
        /// Gives an empty list when no NpcManager exists, so callers can loop over the result
        /// without a null check.
        /// </summary>
        public List<GoblinStateMachine> GetNearbySquadMembers(Vector3 position, float radius)
        {
            if (NpcManager.Instance == null)
                return new List<GoblinStateMachine>();

            return NpcManager.Instance.GetGoblinsNearPosition(
                0,
                position,
                radius,
                this);
        }

        /// <summary>
        /// True when a goblin near the player holds an item taken from a player and is not in
        /// RetreatState. The cache field is reset first and set only on a match.
        /// </summary>
        public bool HasNearbyGoblinWithCollectedItem(Vector3 playerPosition)
        {
            _cachedNearbyGoblinHasItem = false;
            if (NpcManager.Instance == null) return false;

            var nearbyGoblins = NpcManager.Instance.GetGoblinsNearPosition(
                0,
                playerPosition,
                friendGoblinItemFoundDistance,
                this);

            foreach (var goblin in nearbyGoblins)
            {
                if (goblin == null) continue;
                if (goblin.gotItemFromPlayer && goblin.CurrentState is not GoblinBehaviour.RetreatState)
                {
                    _cachedNearbyGoblinHasItem = true;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Server-only gaze test. A player counts as looking when alive, not hiding, within 15
        /// units, aiming near the goblin, with no obstacle in between, and facing it on the
        /// horizontal plane; the first player to pass returns true.
        /// </summary>
        public bool IsPlayerLookingAtMe()
        {
            if (!isServer) return false;

            foreach (var player in GameManager.Instance.playersByPlayerId.Values)
            {
                if (player == null || player.IsDead || player.Blackboard.IsHiding) continue;

                const float maxSeenDistance = 15f;
                if (Vector3.Distance(transform.position, player.transform.position) > maxSeenDistance)
                    continue;

                // The head bone is used as the eye when present, otherwise the player's root
                // transform.
                var eyeTransform = player.HeadBone != null ? player.HeadBone : player.transform;
                // Aims at a point half a unit above the goblin's pivot, not at its feet.
                var goblinCenterPosition = transform.position + (Vector3.up * 0.5f);
                var eyePosition = eyeTransform.position;

                var directionToGoblin = (goblinCenterPosition - eyePosition).normalized;
                var distanceToGoblin = Vector3.Distance(eyePosition, goblinCenterPosition);

                var playerForward = eyeTransform.forward;
                // Flattening the forward vector means looking up or down does not change the angle
                // much; the vector to the goblin keeps its height, so a large height gap still
                // raises the angle.
                playerForward.y = 0;

                float angle = Vector3.Angle(playerForward.normalized, directionToGoblin);
                const float visionHalfAngle = 15f;

                // Gives a 30 degree cone in total; a goblin 20 degrees to one side is skipped.
                if (angle > visionHalfAngle)
                    continue;

                // The ray checks only the targeting component's obstacle layers, and trigger
                // colliders are ignored.
                var obstacleMask = _npcBehaviour.targeting.ObstacleLayer;

                int hitCount = Physics.RaycastNonAlloc(
                    eyePosition,
                    directionToGoblin,
                    _losRaycastHits,
                    distanceToGoblin,
                    obstacleMask,
                    QueryTriggerInteraction.Ignore);

                // If every slot was filled, the buffer is doubled for later casts; this cast still
                // checks only the hits it received.
                if (hitCount >= _losRaycastHits.Length)
                    Array.Resize(ref _losRaycastHits, _losRaycastHits.Length * 2);

                bool hasLOS = true;
                for (int i = 0; i < hitCount; i++)
                {
                    var hit = _losRaycastHits[i];

                    if (hit.collider == null) continue;

                    // Ignore hits against the goblin itself or the player's own colliders
                    bool isGoblinOrSelf = hit.collider.transform.root == transform.root;
                    // Hits on the goblin's or the player's own hierarchy do not block sight; any
                    // other hit does.
                    bool isPlayerColliderHit = hit.collider.transform.root == player.transform.root;

                    if (!isGoblinOrSelf && !isPlayerColliderHit)
                    {
                        hasLOS = false;
                        break;
                    }
                }

                if (hasLOS)
                {
                    // A second, horizontal-only facing test from the root positions, not the eye.
                    var toGoblinForDot = (transform.position - player.transform.position).normalized;
                    toGoblinForDot.y = 0;

                    var playerForwardHorizontal = eyeTransform.forward;
                    playerForwardHorizontal.y = 0;

                    // A dot product above 0.7 means within about 45.6 degrees horizontally;
                    // straight ahead gives 1.
                    const float toleranceDot = 0.7f;
                    if (Vector3.Dot(playerForwardHorizontal.normalized, toGoblinForDot.normalized) > toleranceDot)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the root of the first unpicked, active PuppetMasterProp touching the detection
        /// sphere, in the order OverlapSphere lists them, not the closest one; null when none is
        /// found.
        /// </summary>
        public GameObject FindNearbyDroppedItem()
        {
            var playerColliders = Physics.OverlapSphere(transform.position, itemDetectionRadius);

            foreach (var col in playerColliders)
            {
                // Props are found through their root, so a hit on any child collider counts for
                // the whole item.
                if (col.transform.root.TryGetComponent(out PuppetMasterProp prop) && !prop.isPickedUp &&
                    prop.gameObject.activeInHierarchy)
                {
                    return col.transform.root.gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks for free props around the player but ranks them by distance from this goblin;
        /// props already chosen or held by another goblin are left out. With props 3 and 6 units
        /// from the goblin, the 3-unit one is returned.
        /// </summary>
        public GameObject FindNearestItemToPlayer(Vector3 playerPosition, float radius)
        {
            // Find items around the player within search radius
            var playerColliders = Physics.OverlapSphere(playerPosition, radius);

            GameObject nearestItem = null;
            float nearestDistanceToPlayer = float.MaxValue;

            foreach (var col in playerColliders)
            {
                if (col.transform.root.TryGetComponent(out PuppetMasterProp prop) && !prop.isPickedUp &&
                    prop.gameObject.activeInHierarchy && !IsItemTargetedByAnotherGoblin(col.transform.root.gameObject))
                {
                    // Distance is measured to the hit collider, not the prop root, so a large prop
                    // can rank by whichever of its colliders was hit.
                    float distanceToPlayer = Vector3.Distance(transform.position, col.transform.position);
                    if (distanceToPlayer < nearestDistanceToPlayer)
                    {
                        nearestDistanceToPlayer = distanceToPlayer;
                        nearestItem = col.transform.root.gameObject;
                    }
                }
            }

            return nearestItem;
        }

        /// <summary>
        /// An item counts as taken if any other registered goblin has it as its target or collected
        /// item; false when no NpcManager exists.
        /// </summary>
        private bool IsItemTargetedByAnotherGoblin(GameObject item)
        {
            if (NpcManager.Instance == null) return false;

            var allGoblins = NpcManager.Instance.GetGoblins(0);
            foreach (var goblin in allGoblins)
            {
                if (goblin == null || goblin == this) continue;

                if (goblin.targetDroppedItem == item || goblin.collectedItem == item)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Inclusive check: an item exactly itemPickupDistance away (1.5 by default) is in range.
        /// Null gives false.
        /// </summary>
        public bool IsWithinPickupRange(GameObject item)
        {
            if (item == null) return false;

            float distance = Vector3.Distance(transform.position, item.transform.position);
            return distance <= itemPickupDistance;
        }

        /// <summary>
        /// Picks the farthest interest node in nearby rooms that has a full NavMesh path and is at
        /// least minDistanceFromCurrent away. Without a dungeon, a current room, a candidate or a
        /// reachable node, it returns a random NavMesh point 15 to 25 units away.
        /// </summary>
        public Vector3 FindFarAwayNode(float minDistanceFromCurrent = 0f)
        {
            if (DungeonManager.Instance == null || DungeonManager.Instance.Generator == null)
                return Utility.GetRandomNavMeshPointInRadiusRange(transform.position, 15f, 25f);

            // 1. Find current room
            var currentRoom = DungeonManager.Instance.Generator.GetRoomAtPosition(transform.position);
            if (currentRoom == null || currentRoom.node == null)
                return Utility.GetRandomNavMeshPointInRadiusRange(transform.position, 15f, 25f);

            // 2. Collect adjacent rooms recursively up to 3 rooms away
            var adjacentRooms = new List<DungeonGeneration.GraphNode>();
            var visitedRooms = new HashSet<DungeonGeneration.GraphNode>();
            // Depth 3 covers the current room and rooms up to two open connections away: depth 3
            // adds the current room, 2 its neighbours, 1 theirs, and 0 stops.
            CollectAdjacentRooms(currentRoom.node, adjacentRooms, visitedRooms, 3);

            // 3. Collect all interest nodes from these rooms
            var allInterestNodes = new List<RoomPoint>();
            foreach (var room in adjacentRooms)
            {
                GetInterestNodesForRoom(room, allInterestNodes);
            }

            if (allInterestNodes.Count == 0)
                return Utility.GetRandomNavMeshPointInRadiusRange(transform.position, 15f, 25f);

            // 4. Find the interest node with the furthest distance and valid NavMesh path
            RoomPoint bestNode = null;
            // Starting the running maximum at the minimum means a node must be strictly farther
            // than minDistanceFromCurrent to be chosen.
            float maxFoundDistance = minDistanceFromCurrent;
            var navMeshPath = new NavMeshPath();

            foreach (var interestNode in allInterestNodes)
            {
                if (interestNode == null) continue;

                float dist = Vector3.Distance(transform.position, interestNode.transform.position);
                // Filter candidates strictly by the minimum distance first
                if (dist < minDistanceFromCurrent) continue;

                // Check if valid path exists
                if (_npcBehaviour.Agent.CalculatePath(interestNode.transform.position, navMeshPath) &&
                    navMeshPath.status == NavMeshPathStatus.PathComplete)
                {
                    // Of nodes with a complete path, the largest straight-line distance wins; path
                    // length is not compared.
                    if (dist > maxFoundDistance)
                    {
                        maxFoundDistance = dist;
                        bestNode = interestNode;
                    }
                }
            }

            if (bestNode != null)
            {
                return bestNode.transform.position;
            }

            // Fallback to random point if no valid interest node path found
            return Utility.GetRandomNavMeshPointInRadiusRange(transform.position, 15f, 25f);
        }

        /// <summary>
        /// Depth-first walk over open connections that adds each room once. Because visited is
        /// shared, a room is expanded only from the first path that reaches it, at that path's
        /// remaining depth.
        /// </summary>
        private void CollectAdjacentRooms(DungeonGeneration.GraphNode currentRoom, List<DungeonGeneration.GraphNode> outputList, HashSet<DungeonGeneration.GraphNode> visited, int depth)
        {
            if (currentRoom == null || depth <= 0 || visited.Contains(currentRoom)) return;

            visited.Add(currentRoom);
            outputList.Add(currentRoom);

            if (currentRoom.connections == null) return;

            foreach (var conn in currentRoom.connections)
            {
                if (!conn.open) continue;

                // A connection stores its two ends, so the neighbour is whichever end is not the
                // current room.
                var neighbor = conn.a == currentRoom ? conn.b : conn.a;
                if (neighbor != null && !visited.Contains(neighbor))
                {
                    CollectAdjacentRooms(neighbor, outputList, visited, depth - 1);
                }
            }
        }

        /// <summary>
        /// Appends the InterestNode points of the room's GameplayRoom, skipping nulls and points
        /// already in the list, so rooms sharing a point do not add it twice.
        /// </summary>
        private void GetInterestNodesForRoom(DungeonGeneration.GraphNode roomNode, List<RoomPoint> outputList)
        {
            if (roomNode == null || roomNode.data == null) return;

            var gameplayRoom = roomNode.data.gameObject.GetComponent<GameplayRoom>();
            if (gameplayRoom == null || gameplayRoom.points == null) return;

            foreach (var point in gameplayRoom.points)
            {
                if (point != null && point.pointType == RoomPoint.PointType.InterestNode && !outputList.Contains(point))
                {
                    outputList.Add(point);
                }
            }
        }

        /// <summary>
        /// Runs on clients. Hides the item and moves its mesh root onto the hand at zero local
        /// offset, so the mesh shows as held while the item object stays inactive.
        /// </summary>
        [ClientRpc]
        public void RpcPickupItem(GameObject item)
        {
            if (item == null) return;

            item.SetActive(false);

            // The mesh is moved only if the prop has a mesh root and the hand exists; otherwise
            // the item is just hidden.
            if (item.TryGetComponent(out PuppetMasterProp prop) && prop.meshRoot != null && handReference != null)
            {
                prop.meshRoot.SetParent(handReference);
                prop.meshRoot.localPosition = Vector3.zero;
                prop.meshRoot.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Reverses RpcPickupItem for collectedItem on each client and then clears that client's
        /// field; nothing happens if it is already null.
        /// </summary>
        [ClientRpc]
        public void RpcDropItem()
        {
            if (collectedItem == null) return;

            if (collectedItem.TryGetComponent(out PuppetMasterProp prop) && prop.meshRoot != null)
            {
                if (handReference != null)
                {
                    // The item takes the hand's pose first so that, once shown, it appears where
                    // it was held.
                    collectedItem.transform.position = handReference.position;
                    collectedItem.transform.rotation = handReference.rotation;
                }

                // The mesh root goes back under the item with a zero local offset, undoing the
                // hand parenting.
                prop.meshRoot.SetParent(collectedItem.transform);
                prop.meshRoot.localPosition = Vector3.zero;
                prop.meshRoot.localRotation = Quaternion.identity;
            }

            // Reactivated only after the mesh is back in place.
            collectedItem.SetActive(true);
            collectedItem = null;
        }

        /// <summary>
        /// Called from SetPlayerControlled, so the knife is shown on every client while a player
        /// controls the goblin and hidden when control ends.
        /// </summary>
        [ClientRpc]
        public void RpcActivateKnife()
        {
            if (knifeObject != null)
                knifeObject.SetActive(true);
        }

        [ClientRpc]
        public void RpcDeactivateKnife()
        {
            if (knifeObject != null)
                knifeObject.SetActive(false);
        }

        private void OnIsPlayerControlledChanged(bool oldValue, bool newValue)
        {
        }
    }

    /// <summary>
    /// Targeting that drops dead or hiding pawns and can switch to a nearer pawn.
    /// </summary>
    public class GoblinTargeting : NpcTargeting
    {
        /// <summary>
        /// A pawn target becomes invalid when dead or hiding; any target, pawn or not, becomes
        /// invalid past _targetLoseRange.
        /// </summary>
        protected override bool IsCurrentTargetValid()
        {
            if (PawnTarget != null)
            {
                if (PawnTarget.IsDead)
                    return false;

                if (PawnTarget.Blackboard.IsHiding)
                    return false;
            }

            if (distanceToTarget > _targetLoseRange)
                return false;

            return true;
        }

        /// <summary>
        /// Picks the nearest live, non-hiding Pawn among the colliders the base class collects in
        /// range. Squared distances keep the order without square roots: 4 beats 9, just as 2 beats
        /// 3.
        /// </summary>
        public Transform FindClosestPawnInRange(float searchRadius)
        {
            int count = GetCollidersInRange(searchRadius);
            Transform closest = null;
            float closestDistSqr = float.MaxValue;

            for (int i = 0; i < count; i++)
            {
                var col = playerColliders[i];

                // Skips the goblin's own colliders, both on this object and under the same root.
                if (col.gameObject == gameObject || col.transform.root.gameObject == gameObject)
                    continue;

                if (col.TryGetComponent<Pawn>(out var pawn))
                {
                    if (pawn.IsDead || pawn.Blackboard.IsHiding)
                        continue;

                    float distSqr = (col.transform.position - transform.position).sqrMagnitude;
                    if (distSqr < closestDistSqr)
                    {
                        closestDistSqr = distSqr;
                        closest = col.transform;
                    }
                }
            }

            return closest;
        }

        /// <summary>
        /// Switches only with a current target and only to a strictly closer pawn; an equally
        /// distant one keeps the current target. At squared distances 16 and 9, the pawn at 9 is
        /// taken and true is returned.
        /// </summary>
        public bool TrySwitchToCloserTarget(float searchRadius)
        {
            if (Target == null)
                return false;

            var potentialNewTarget = FindClosestPawnInRange(searchRadius);
            if (potentialNewTarget == null || potentialNewTarget == Target)
                return false;

            float currentDistSqr = (Target.position - transform.position).sqrMagnitude;
            float newDistSqr = (potentialNewTarget.position - transform.position).sqrMagnitude;

            if (newDistSqr < currentDistSqr)
            {
                SetTarget(potentialNewTarget);
                return true;
            }

            return false;
        }
    }
}
