/*
 * Runs the server-side gameplay layer of a generated dungeon over Mirror networking. It picks
 * player start points from the dungeon graph, spawns frogs, NPCs, room objects and doors, pairs
 * teleporters, and finds guidance paths by counting room hops across open connections. Puzzle
 * progress is held in two SyncVars whose shared hook raises a static event with the solved and
 * total counts. ServerSetInitialPuzzleCount must fill the puzzle list before
 * InitializePuzzleTracking subscribes to it. ServerDespawnObjects later destroys the spawned doors
 * and resets the spawn and puzzle state.
 */
using Mirror;
using System.Collections.Generic;
using System;
using UnityEngine;
using Utilities;
using WorldSystem;
using System.Linq;
using DungeonGeneration;

namespace ZALVIFEN
{
	public class DungeonGameplay : NetworkBehaviour, INetworkObjectSpawner, IPreAwake
	{
		/// <summary>
		/// Set by PreAwake to the first instance. Any later instance destroys its own GameObject,
		/// and OnDestroy clears this only when it still points at the object being destroyed.
		/// </summary>
		public static DungeonGameplay Instance { get; private set; }

		[SerializeField]
		private DungeonGenerator generator;
		[SerializeField]
		private NetworkSpawner playerSpawner;
		[SerializeField]
		private DungeonNpcSpawner npcSpawner;
		[Header("Spawning")]
		[SerializeField] private bool spawnAI = true;
		[SerializeField]
		private IntRange frogMaxSpawns = new IntRange(1, 3);

		[Header("Other Spawnables")]
		[SerializeField]
		private NetworkIdentity frogNpcPrefab;

		[Space(12f)]
		public Transform[] validSpawnPoints = null;

		/// <summary>
		/// Position of the first chosen spawn point, set in SetupPlayerSpawner and reset to zero on
		/// despawn.
		/// </summary>
		public Vector3 localPlayerSpawnPosition;

		/// <summary>
		/// Both counters share one hook. Mirror only runs a hook when the assigned value differs
		/// from the current one, so writing the same value sends no progress update.
		/// </summary>
		[SyncVar(hook = nameof(OnPuzzleStateChanged))]
		private int networkSolvedPuzzles = 0;
		[SyncVar(hook = nameof(OnPuzzleStateChanged))]
		public int networkTotalPuzzles = 0;

		/// <summary>
		/// Server-only list. Completions from puzzles outside this list are ignored, and OnDestroy
		/// uses it to unsubscribe.
		/// </summary>
		private List<IPuzzle> serverAllPuzzles = new List<IPuzzle>();
		/// <summary>
		/// Records the doors network-spawned here so ServerDespawnObjects can tear down exactly
		/// those.
		/// </summary>
		private List<GameplayDoor> spawnedDoorObjects = new List<GameplayDoor>();

		public event Action<IPuzzle> OnPuzzleCompleted;
		public static event Action<int, int> OnNetworkPuzzleProgressUpdated;

		public List<IPuzzle> ServerAllPuzzles => serverAllPuzzles;

		/// <summary>
		/// A live DungeonManager's setting overrides the serialized spawnAI flag.
		/// </summary>
		public bool ShouldSpawnAI => DungeonManager.Instance != null ? DungeonManager.Instance.aiSpawningEnabled : spawnAI;

		/// <summary>
		/// roomType picks candidate rooms through FindRoomsOfType, and the optional roomFilter
		/// narrows them. Entries with a null or empty type add no rooms.
		/// </summary>
		public struct RoomGuidance
		{
			public string roomType;
			public Func<RoomData, bool> roomFilter;

			public RoomGuidance(string roomType, Func<RoomData, bool> roomFilter)
			{
				this.roomType = roomType;
				this.roomFilter = roomFilter;
			}
		}

		/// <summary>
		/// A duplicate still subscribes to the alert event here because Destroy is deferred to the
		/// end of the frame. Its OnDestroy then removes that subscription again.
		/// </summary>
		public void PreAwake()
		{
			if (Instance == null)
			{
				Instance = this;
			}
			else
			{
				Destroy(gameObject);
			}

			GameManager.SvOnAlertLevelChanged += OnAlertLevelChanged;
		}

		void OnDestroy()
		{
			// Handlers were only added on the server in InitializePuzzleTracking, so only the
			// server removes them.
			if (NetworkServer.active)
			{
				foreach (var puzzle in serverAllPuzzles)
				{
					puzzle.OnCompleted -= HandlePuzzleCompleted;
				}
			}

			if (Instance == this) Instance = null;
			GameManager.SvOnAlertLevelChanged -= OnAlertLevelChanged;
		}

		/// <summary>
		/// Prefers graph node 0 as the spawn room. Otherwise it takes the first node whose
		/// GameplayRoom has any points at all, even if none of them are Entity points. Each Entity
		/// point gets a NetworkStartPosition so Mirror can use it as a start position. If the
		/// chosen room has no Entity points, the room's own transform becomes the single spawn
		/// point.
		/// </summary>
		public void SetupPlayerSpawner()
		{
			GraphNode first = null;
			GameplayRoom spawnRoom = null;
			if (generator.DungeonGraph.Count > 0)
			{
				first = generator.DungeonGraph[0];
				spawnRoom = first.data.gameObject.GetComponent<GameplayRoom>();
				if (spawnRoom != null && spawnRoom.points != null && spawnRoom.points.Length > 0)
				{
					Debug.Log($"[DungeonGameplay] Using first room '{first.data.name}' as spawn room with {spawnRoom.points.Length} spawn locations");
				}
				else
				{
					Debug.LogWarning($"[DungeonGameplay] First room '{first.data.name}' has no spawn locations, searching for alternative...");
					first = null;
				}
			}

			// If the first room doesn't have valid spawn points, find any room that does
			if (first == null)
			{
				foreach (GraphNode node in generator.DungeonGraph)
				{
					GameplayRoom room = node.data.gameObject.GetComponent<GameplayRoom>();
					if (room != null && room.points != null && room.points.Length > 0)
					{
						first = node;
						spawnRoom = room;
						Debug.Log($"[DungeonGameplay] Found alternative spawn room '{first.data.name}' with {spawnRoom.points.Length} spawn locations");
						break;
					}
				}
			}

			List<Transform> list = new List<Transform>();
			RoomPoint[] array = spawnRoom.points;
			foreach (RoomPoint roomPoint in array)
			{
				if (roomPoint != null && roomPoint.pointType == RoomPoint.PointType.Entity)
				{
					list.Add(roomPoint.transform);
					roomPoint.gameObject.AddComponent<NetworkStartPosition>();
				}
			}

			if (list.Count == 0)
			{
				Debug.LogWarning("[DungeonGameplay] No valid spawn points found, falling back to room transform");
				// Instead of using default spawn (0,0,0), use the room's transform as a fallback
				list.Add(spawnRoom.transform);
			}

			validSpawnPoints = list.ToArray();
			// At least one entry is in the list here, because of the room-transform fallback
			// above.
			localPlayerSpawnPosition = list[0].position;
			playerSpawner.SetSpawnPoints(list.ToArray());

			Debug.Log($"[DungeonGameplay] Setup complete: {list.Count} spawn points in room '{first?.data.name}'");
		}

		/// <summary>
		/// NPC spawning is started only on the server, and only when AI spawning is enabled.
		/// </summary>
		public void InitializeNPCSpawning()
		{
			if (!ShouldSpawnAI)
				return;

			if (isServer)
			{
				npcSpawner.Initialize(generator);
			}
		}

		[Server]
		public void SpawnFrogs(DungeonGenerator generator)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonGameplay::SpawnFrogs(DungeonGeneration.DungeonGenerator)' called when server was not active");
				return;
			}
			if (frogNpcPrefab == null)
			{
				return;
			}
			List<Transform> entitySpawnPoints = GetEntitySpawnPoints(generator);
			if (entitySpawnPoints.Count == 0)
			{
				return;
			}
			// The list is reordered with generator.randomSeed. The frog count, however, comes from
			// the unseeded UnityEngine.Random. Example: 5 points with range (1, 3) spawn 1 or 2
			// frogs on the first points after the shuffle.
			entitySpawnPoints.Shuffle(generator.randomSeed);
			int spawned = 0;
			int frogCount = Mathf.Min(UnityEngine.Random.Range(frogMaxSpawns.min, frogMaxSpawns.max), entitySpawnPoints.Count);
			for (int i = 0; i < frogCount; i++)
			{
				Transform spawnPoint = entitySpawnPoints[i];
				GameManager.SpawnNetworkPrefab(frogNpcPrefab, spawnPoint.position, spawnPoint.rotation, true);
				spawned++;
			}
			Debug.Log(string.Format("[DungeonGameplay] Spawned {0} frogs", spawned));
		}

		/// <summary>
		/// Starts at index 1, so node 0 never contributes. A node counts only if its data has a
		/// RoomData component. Then the Entity-type points of its GameplayRoom are collected in
		/// array order.
		/// </summary>
		private List<Transform> GetEntitySpawnPoints(DungeonGenerator generator)
		{
			List<Transform> list = new List<Transform>();
			for (int i = 1; i < generator.DungeonGraph.Count; i++)
			{
				if (generator.DungeonGraph[i] != null && generator.DungeonGraph[i].data != null && !(generator.DungeonGraph[i].data.GetComponent<RoomData>() == null))
				{
					GameplayRoom component = generator.DungeonGraph[i].data.GetComponent<GameplayRoom>();
					if(component != null && component.points != null)
					{
						foreach(RoomPoint point in component.points)
						{
							if(point != null && point.pointType == RoomPoint.PointType.Entity)
							{
								list.Add(point.transform);
							}
						}
					}
				}

			}
			return list;
		}

		[Server]
		public void ServerSetInitialPuzzleCount()
		{
			if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonGameplay::ServerSetInitialPuzzleCount()' called when server was not active");
                return;
            }
			
			serverAllPuzzles.Clear();
			var puzzles = FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
               .Where(component => component is IPuzzle)
               .Cast<IPuzzle>()
               .ToList();
            serverAllPuzzles.AddRange(puzzles);
			networkTotalPuzzles = serverAllPuzzles.Count;
			networkSolvedPuzzles = 0;
			// With zero puzzles both SyncVars may keep their old value of 0, so no hook runs. This
			// direct call makes sure listeners still receive 0/0.
			if(networkTotalPuzzles == 0)
			{
				OnNetworkPuzzleProgressUpdated?.Invoke(0, 0);
			}

			Debug.Log($"[DungeonGameplay] Server has set initial puzzle count: {networkTotalPuzzles}");
		}

		/// <summary>
		/// Must run after ServerSetInitialPuzzleCount, since it subscribes only to the puzzles
		/// already in serverAllPuzzles.
		/// </summary>
		public void InitializePuzzleTracking()
		{
			if (!NetworkServer.active) return;
			Debug.Log($"[DungeonGameplay] Server activating puzzle progress tracking for {serverAllPuzzles.Count} puzzles.");
			foreach (var puzzle in serverAllPuzzles)
			{
				puzzle.OnCompleted += HandlePuzzleCompleted;
			}
		}
		
		[Server]
		private void HandlePuzzleCompleted(IPuzzle puzzle)
		{
			if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonGameplay::HandlePuzzleCompleted(ZALVIFEN.IPuzzle)' called when server was not active");
                return;
            }
			// After ServerDespawnObjects clears the list, completions from puzzles that are still
			// subscribed fall through here and change no counts.
			if (!serverAllPuzzles.Contains(puzzle)) 
			{
                return;
            }
			// Changing the SyncVar runs OnPuzzleStateChanged, which publishes the new pair to the
			// static event.
			networkSolvedPuzzles++;
			OnPuzzleCompleted?.Invoke(puzzle);
            Debug.Log($"[DungeonGameplay] Server: {puzzle.PuzzleType} puzzle completed! Progress: {networkSolvedPuzzles}/{networkTotalPuzzles}");
		}

		/// <summary>
		/// Reads both fields instead of oldVal and newVal, so listeners always get a solved/total
		/// pair, whichever counter changed.
		/// </summary>
		private void OnPuzzleStateChanged(int oldVal, int newVal)
		{
			Debug.Log($"[DungeonGameplay] {(NetworkServer.active ? "SERVER" : "CLIENT")}: OnPuzzleStateChanged hook. Current state - Solved: {networkSolvedPuzzles}, Total: {networkTotalPuzzles}. Invoking OnNetworkPuzzleProgressUpdated.");
			OnNetworkPuzzleProgressUpdated?.Invoke(networkSolvedPuzzles, networkTotalPuzzles);
		}

		[Server]
		public void ServerSpawnObjects()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonGameplay::ServerSpawnObjects()' called when server was not active");
				return;
			}
			Debug.Log($"[DungeonGameplay] ServerSpawnObjects");

			// Rooms spawn their contents first. Doors found under the generator are then
			// network-spawned before their own objects are spawned.
			foreach (GameObject roomObject in generator.AllRooms)
			{
				GameplayRoom room = roomObject.GetComponent<GameplayRoom>();
				if (room != null)
				{
					room.ServerSpawnObjects();
				}
			}
			
			GameplayDoor[] doors = generator.GetComponentsInChildren<GameplayDoor>();
			Debug.Log($"Found {doors.Length} doors in generator");
			foreach (GameplayDoor door in doors)
			{
				NetworkServer.Spawn(door.gameObject);
				spawnedDoorObjects.Add(door);
				door.ServerSpawnObjects();
			}
			// FindObjectsByType returns an array, empty when none are found. With two or more
			// dead-end teleporters, they are paired among themselves and the method returns
			// without linking any extraction circle. With exactly one, it is linked to the first
			// extraction circle found.
			TeleportDeadEndCircle[] teleporters = FindObjectsByType<TeleportDeadEndCircle>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            if (teleporters != null)
            {
                if (teleporters.Length > 1)
                {
                    PairTeleporters(teleporters);
                    return;
                }
                TeleportExtractionCircle teleportCircle = FindObjectsByType<TeleportExtractionCircle>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault();
                if (teleportCircle != null && teleporters.Length > 0 && teleporters[0] != null)
                {
                    teleporters[0].OnExtractionStarted(teleportCircle);
                    Debug.Log($"[DungeonGameplay] Teleporter {teleporters[0].name} paired with extraction circle {teleportCircle.name}");
                }
            }
        }

		/// <summary>
		/// Greedy pairing. On each round, the two unpaired circles farthest apart are linked to
		/// each other and removed. When exactly three remain, they are linked in a cycle 1→2→3→1. A
		/// single leftover stays unpaired. Example: five circles give one far pair, then a
		/// three-way cycle; four circles give two pairs.
		/// </summary>
		private static void PairTeleporters(TeleportDeadEndCircle[] teleporters)
		{
			List<TeleportDeadEndCircle> unpaired = new List<TeleportDeadEndCircle>(teleporters);
			while (unpaired.Count > 0)
			{
				if (unpaired.Count == 3)
				{
					var teleporter1 = unpaired[0];
					var teleporter2 = unpaired[1];
					var teleporter3 = unpaired[2];
					teleporter1.SetPairedCircle(teleporter2);
					teleporter2.SetPairedCircle(teleporter3);
					teleporter3.SetPairedCircle(teleporter1);
					break;
				}
				else if (unpaired.Count < 2)
				{
					break;
				}
				TeleportDeadEndCircle teleporterPair = null;
				TeleportDeadEndCircle teleporterPartner = null;
				float maxDist = 0f;
				for (int i = 0; i < unpaired.Count; i++)
				{
					for (int j = i + 1; j < unpaired.Count; j++)
					{
						float distance = Vector3.Distance(unpaired[i].transform.position, unpaired[j].transform.position);
						if (distance > maxDist)
						{
							maxDist = distance;
							teleporterPair = unpaired[i];
							teleporterPartner = unpaired[j];
						}
					}
				}
				// Both stay null when every remaining distance is zero, because maxDist starts at
				// 0 and needs a strictly greater distance. The loop stops instead of repeating
				// forever.
				if (!(teleporterPair != null) || !(teleporterPartner != null))
				{
					break;
				}
				teleporterPair.SetPairedCircle(teleporterPartner);
				teleporterPartner.SetPairedCircle(teleporterPair);
				unpaired.Remove(teleporterPair);
				unpaired.Remove(teleporterPartner);
			}
		}

		[Server]
		public void ServerDespawnObjects()
		{
			if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonGameplay::ServerDespawnObjects()' called when server was not active");
                return;
            }
			
			SpawnedObjectTracker.CleanUpObjects();
			// Only doors that still exist and are active are despawned and destroyed. The list is
			// cleared either way.
			foreach (GameplayDoor spawnedDoorObject in spawnedDoorObjects)
			{
				if (spawnedDoorObject != null && spawnedDoorObject.gameObject.activeInHierarchy)
				{
					spawnedDoorObject.ServerDespawnObjects();
					NetworkServer.Destroy(spawnedDoorObject.gameObject);
				}
			}
			spawnedDoorObjects.Clear();
			if (ShouldSpawnAI && npcSpawner != null)
            {
                npcSpawner.Cleanup();
            }
			validSpawnPoints = null;
			localPlayerSpawnPosition = Vector3.zero;
			// Resetting the SyncVars runs the hook, so clients see 0/0 whenever the counts were
			// non-zero.
			networkSolvedPuzzles = 0;
			networkTotalPuzzles = 0;
			serverAllPuzzles.Clear();
			if (playerSpawner != null)
			{
				playerSpawner.SetSpawnPoints(null);
			}

			Debug.Log("[DungeonGameplay] Server gameplay cleanup complete.");
		}

		[Server]
		public void OnAlertLevelChanged(GameManager.AlertLevel oldLevel, GameManager.AlertLevel newLevel)
		{
			if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.DungeonGameplay::OnAlertLevelChanged(ZALVIFEN.GameManager/AlertLevel,ZALVIFEN.GameManager/AlertLevel)' called when server was not active");
                return;
            }
		}

		[Server]
		public bool TryGetGuidancePath(Transform forTransform, RoomGuidance[] roomGuidances, out Vector3[] pathPoints, float verticalOffset = 1.5f)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Boolean ZALVIFEN.DungeonGameplay::TryGetGuidancePath(UnityEngine.Transform,ZALVIFEN.DungeonGameplay/RoomGuidance[],UnityEngine.Vector3[]&,System.Single)' called when server was not active");
				pathPoints = null;
				return default(bool);
			}
			pathPoints = null;

			if (forTransform == null)
			{
				Debug.LogWarning("[DungeonGameplay.TryGetGuidancePath] For transform is null");
				return false;
			}

			if (roomGuidances == null || roomGuidances.Length == 0)
			{
				Debug.LogWarning("[DungeonGameplay.TryGetGuidancePath] Room guidances is null or empty");
				return false;
			}

			RoomData startRoom = generator.GetRoomAtPosition(forTransform.position);
			if (startRoom == null)
			{
				Debug.LogWarning($"[DungeonGameplay.TryGetGuidancePath] Start room is null");
				return false;
			}

			List<RoomData> roomsToEvaluate = new List<RoomData>();
			foreach (RoomGuidance guidance in roomGuidances)
			{
				if (!string.IsNullOrEmpty(guidance.roomType))
				{
					List<RoomData> foundRooms = generator.FindRoomsOfType(guidance.roomType);
					if(guidance.roomFilter != null)
					{
						foundRooms = foundRooms.Where(guidance.roomFilter).ToList();
					}
					roomsToEvaluate.AddRange(foundRooms);
				}
			}

			if (roomsToEvaluate.Count == 0)
			{
				Debug.LogWarning("[DungeonGameplay.TryGetGuidancePath] No valid rooms found matching any guidance criteria.");
				return false;
			}

			CalculateGraphDistancesFromNode(startRoom.node);
			// A weight of -1 marks rooms the search never reached through open connections. The
			// start room has weight 0, so it wins whenever it matches a guidance.
			RoomData bestTargetRoom = roomsToEvaluate
				.Where(room => room.node != null && room.node.pathfindingWeight > -1f)
				.OrderBy(room => room.node.pathfindingWeight)
				.ThenBy(room => Vector3.Distance(forTransform.position, room.transform.position))
				.FirstOrDefault();

			if (bestTargetRoom != null)
			{
				List<Vector3> detailedPath = DungeonPathing.GetDetailedGuidancePath(generator, forTransform.position, startRoom, bestTargetRoom, 150, verticalOffset);
				// A usable path needs at least two points.
				if (detailedPath != null && detailedPath.Count > 1)
				{
					pathPoints = detailedPath.ToArray();
					return true;
				}
				else
				{
					Debug.LogWarning($"[DungeonGameplay.TryGetGuidancePath] Could not find a detailed path between {startRoom.name} and {bestTargetRoom.name}.");
				}
			}
			else
			{
				Debug.LogWarning("[DungeonGameplay.TryGetGuidancePath] Could not find a suitable target room after filtering.");
			}

			return false;
		}

		/// <summary>
		/// Breadth-first search that writes hop counts into the shared graph nodes. First it resets
		/// every node to -1 and unprocessed, then it walks only open connections. Results stay
		/// valid only until the next call. Example: start, A, B in a chain get 0, 1, 2.
		/// </summary>
		private void CalculateGraphDistancesFromNode(GraphNode startNode)
		{
			if (startNode == null) return;

			List<GraphNode> allNodes = generator.DungeonGraph;
			if (allNodes == null) return;

			// Reset all distances to -1 (unvisited)
			foreach (GraphNode node in allNodes)
			{
				if (node != null)
				{
					node.pathfindingWeight = -1;
					node.pathfindingProcessed = false;
				}
			}

			Queue<GraphNode> queue = new Queue<GraphNode>();

			// Start BFS from the start node
			startNode.pathfindingWeight = 0;
			startNode.pathfindingProcessed = true;
			queue.Enqueue(startNode);

			while (queue.Count > 0)
			{
				GraphNode current = queue.Dequeue();

				foreach (GraphConnection connection in current.connections)
				{
					if (!connection.open) continue;

					// A connection stores both endpoints, so the neighbour is whichever end is not
					// the current node.
					GraphNode neighbor = (connection.a == current) ? connection.b : connection.a;
					if (neighbor == null) continue;

					// If the neighbor hasn't been processed, give it a distance and add to queue
					if (!neighbor.pathfindingProcessed)
					{
						neighbor.pathfindingWeight = current.pathfindingWeight + 1;
						neighbor.pathfindingProcessed = true;
						queue.Enqueue(neighbor);
					}
				}
			}
		}
	}
}
