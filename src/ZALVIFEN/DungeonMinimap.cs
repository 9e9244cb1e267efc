/*
 * Builds a voxel-based 3D minimap of the generated dungeon and drives a camera that orbits the
 * local player's marker. GenerateMinimapMeshes reads rooms and doors from the DungeonGenerator
 * (set through Initialize or the inspector) and creates one mesh object per room and per door
 * under minimapContainer. It then caches the combined bounds of the rooms. Once the local player
 * spawns, its room tracker's enter and exit events decide which room shows an outline. Update
 * moves the marker, and LateUpdate places the camera from the marker, the cached bounds and the
 * orbit and zoom state, which any noticeable player movement resets to defaults.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZALVIFEN
{
    using DungeonGeneration;

    public class DungeonMinimap : MonoBehaviour
    {
        /// <summary>
        /// Camera that UpdateMinimapCameraTransform repositions each LateUpdate; if it is
        /// unassigned, the camera logic does nothing.
        /// </summary>
        [Header("Minimap Rendering")]
        [SerializeField] private Camera minimapCamera;
        [SerializeField] private RenderTexture minimapRenderTexture;
        /// <summary>
        /// Layer assigned to every room, door and marker object this class creates.
        /// </summary>
        [SerializeField] private int minimapLayer;

        /// <summary>
        /// Distance in world units the player may move between two Update calls before the manual
        /// orbit and zoom are reset; a player moving faster than this every frame keeps the view
        /// pinned to the defaults.
        /// </summary>
        [SerializeField] private float movementResetThreshold = 0.1f;

        [Header("Minimap Camera Controls")]
        [SerializeField] private float cameraDefaultPitch = 45f;
        [SerializeField] private float cameraDefaultDistance = 15f;
        [SerializeField] private float minPitch = 10f;
        [SerializeField] private float maxPitch = 89f;
        [SerializeField] private float minDistance = 3f;
        [SerializeField] private float maxDistance = 50f;
        /// <summary>
        /// Added to the player's yaw, so the map turns with the player and this value only offsets
        /// that heading; kept in (-360, 360) by the modulo in OrbitMinimap and SetMinimapOrbit.
        /// </summary>
        private float manualMinimapYawOffset = 0f;
        // Runtime values that can be modified via orbit/zoom operations
        [SerializeField] private float currentCameraPitch;
        /// <summary>
        /// Zoom distance chosen by the player or by the reset; the camera uses
        /// targetCameraDistance, which is derived from this value.
        /// </summary>
        [SerializeField] private float currentCameraDistance;
        /// <summary>
        /// Player position from the previous Update, used to measure per-frame movement.
        /// </summary>
        private Vector3 lastPlayerPosition;

        // Map bounds and caching settings
        [Header("Map Bounds Caching")]
        [SerializeField] private bool useMapBoundsWeighting = true;
        /// <summary>
        /// Used as the Lerp factor for both the focus point and the fitted distance: 0 keeps the
        /// player-only view, 1 uses the bounds fully, and values outside 0..1 are clamped by
        /// Vector3.Lerp and Mathf.Lerp.
        /// </summary>
        [SerializeField] private float boundsWeight = 0.3f; // How much to weight towards map bounds vs player position
        /// <summary>
        /// Passed to Bounds.Expand, which adds the whole amount to each axis size, so every extent
        /// grows by half of it (2 gives 1 unit per side).
        /// </summary>
        [SerializeField] private float boundsPadding = 2.0f; // Extra padding around map bounds
        [SerializeField] private float transitionSpeed = 5f;
        [SerializeField] private bool autoAdjustDistanceToFitBounds = true;
        [SerializeField] private float boundsFitDistanceMultiplier = 1.2f; // Multiplier for distance to ensure map fits

        /// <summary>
        /// Multiplied by DungeonGeneratorUtils.VoxelScale before the arrow mesh is built; a change
        /// only takes effect when CreatePlayerMarker runs again.
        /// </summary>
        public float playerMarkerSize = 0.1f;
        public bool rotatePlayerMarker = true;

        // Cached bounds calculations
        private Bounds cachedMapBounds;
        /// <summary>
        /// True only after CacheMapBounds has filled in the bounds; clearing or regenerating resets
        /// it, and while it is false the camera ignores bounds weighting.
        /// </summary>
        private bool boundsCached = false;
        private Vector3 cachedBoundsCenter;
        /// <summary>
        /// Largest horizontal extent (x or z) of the padded bounds; height is ignored because the
        /// camera framing only needs the ground footprint.
        /// </summary>
        private float cachedBoundsRadius;

        private Vector3 targetCameraPosition;
        private float targetCameraDistance;
        /// <summary>
        /// Once set, smoothing continues every frame until the camera is within 0.01 of its target,
        /// even if the target is closer than the 0.1 start threshold.
        /// </summary>
        private bool isTransitioning = false;

        /// <summary>
        /// Unit axis directions that serve both as grid offsets to a voxel's neighbour and as the
        /// normal of the face emitted toward that neighbour.
        /// </summary>
        private static readonly Vector3[] StandardFaceNormals = new Vector3[]
        {
            Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.left, Vector3.right
        };

        /// <summary>
        /// Corner order matches the vertex order from GetSingleFaceVerticesLocal, so each quad maps
        /// the full texture from (0,0) to (1,1).
        /// </summary>
        private static readonly Vector2[] FaceUVs = new Vector2[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
        };

        [Header("Core Setup")]
        [SerializeField] private DungeonGenerator generator;
        /// <summary>
        /// Parent of all generated minimap objects, including the player marker, so clearing its
        /// children also removes the marker.
        /// </summary>
        public Transform minimapContainer;

        public Material roomMaterial;

        public Material doorMaterial;

        public Material playerMarkerMaterial;

        /// <summary>
        /// Takes priority over both the puzzle and default materials in UpdateRoomRendering.
        /// </summary>
        public Material pathRoomMaterial;

        public Material puzzleRoomMaterial;

        /// <summary>
        /// One minimap object per RoomData; rooms missing from this map are ignored by
        /// UpdateRoomRendering, and the values are the source for CacheMapBounds.
        /// </summary>
        private Dictionary<RoomData, GameObject> roomToMinimapMap = new();


        /// <summary>
        /// Room whose minimap object has its outline enabled; null when the player is in no tracked
        /// room.
        /// </summary>
        private RoomData currentPlayerRoom;
        /// <summary>
        /// Rooms drawn with pathRoomMaterial; membership is checked by UpdateRoomRendering on every
        /// re-render.
        /// </summary>
        private List<RoomData> currentVisualizedPath = new();


        /// <summary>
        /// First local player reported by GameManager; later spawns are ignored while this is
        /// non-null.
        /// </summary>
        private Pawn localPlayer;

        private GameObject playerMarker;
        /// <summary>
        /// Source of the room enter and exit events; kept so OnDestroy can unsubscribe from it.
        /// </summary>
        private DungeonRoomTracker playerRoomTracking;


        #region Initialization & Cleanup

        private void Awake()
        {
            // Subscribes to a static event, so the handler must be removed in OnDestroy or the
            // static event would keep calling this destroyed component.
            GameManager.OnPlayerSpawned += OnPlayerSpawned;
        }

        private void OnDestroy()
        {
            GameManager.OnPlayerSpawned -= OnPlayerSpawned;
            if (playerRoomTracking != null)
            {
                playerRoomTracking.OnRoomEntered -= HandlePlayerRoomEntered;
                playerRoomTracking.OnRoomExited -= HandlePlayerRoomExited;
            }
        }

        /// <summary>
        /// Returns a new material copy with the shader's "_Cull" property set to the given mode, or
        /// null for a null source; the copy is separate from the source and is owned by the caller.
        /// </summary>
        private Material CreateMaterialVariant(Material source, UnityEngine.Rendering.CullMode cullMode, string instanceName)
        {
            if (source == null) return null;
            Material newMat = Instantiate(source);
            newMat.name = instanceName;
            newMat.SetInt("_Cull", (int)cullMode);
            return newMat;
        }

        private void OnPlayerSpawned(Pawn player)
        {
            // Only the first local player is captured; remote pawns and any later local spawns
            // leave the existing subscriptions untouched.
            if (localPlayer == null && player.isLocalPlayer)
            {
                localPlayer = player;

                playerRoomTracking = localPlayer.DungeonRoomTracker;
                playerRoomTracking.OnRoomEntered += HandlePlayerRoomEntered;
                playerRoomTracking.OnRoomExited += HandlePlayerRoomExited;

                // The marker needs localPlayer to be set first, because CreatePlayerMarker returns
                // early without it.
                CreatePlayerMarker();
                // Seeding the last position here keeps the first Update from treating the spawn
                // location as a large jump.
                lastPlayerPosition = localPlayer.transform.position;

                // Sets defaults and turns on transition smoothing, so the camera glides to its
                // first position rather than snapping.
                ResetMinimapViewToDefaults(); 
            }
        }
        #endregion

        #region Update Loop
        private void Update()
        {
            // Runs before the LateUpdate camera pass, so the camera follows the marker's position
            // for this frame.
            UpdatePlayerMarker(); 
            if (localPlayer != null)
            {
                // Any orbit or zoom the player applied only lasts while the player stands nearly
                // still; movement above the threshold restores the default pitch, distance and yaw
                // offset.
                if (Vector3.Distance(localPlayer.transform.position, lastPlayerPosition) > movementResetThreshold)
                {
                    ResetMinimapViewToDefaults();
                }
                lastPlayerPosition = localPlayer.transform.position;
            }
        }
        #endregion

        #region Minimap Generation & Setup
        /// <summary>
        /// Uses deferred Destroy, so the removed objects stay in the hierarchy until the end of the
        /// frame; indexing from the last child keeps the remaining indices stable.
        /// </summary>
        public void ClearMinimap()
        {
            if (minimapContainer != null)
            {
                for (int i = minimapContainer.childCount - 1; i >= 0; i--)
                {
                    Destroy(minimapContainer.GetChild(i).gameObject);
                }
            }
            if (playerMarker != null)
            {
                Destroy(playerMarker);
                playerMarker = null;
            }
            // Dropping the map entries first means ClearPathVisualization's re-render calls find
            // no minimap object and return without touching destroyed renderers.
            roomToMinimapMap.Clear();
            currentPlayerRoom = null;
            ClearPathVisualization();
            boundsCached = false; // Reset bounds cache when clearing minimap
            Debug.Log("[DungeonMinimap] Minimap cleared.");
        }

        /// <summary>
        /// Only stores the generator; GenerateMinimapMeshes must be called afterwards to build
        /// anything.
        /// </summary>
        public void Initialize(DungeonGenerator gen)
        {
            generator = gen;
        }

        /// <summary>
        /// Requires minimapContainer to be assigned. Destroying its children also destroys the
        /// player marker, so CreatePlayerMarker has to run again afterwards for the marker and
        /// camera to reappear.
        /// </summary>
        public void GenerateMinimapMeshes()
        {
            if (generator == null)
            {
                Debug.LogWarning("[DungeonMinimap] Generator not initialized, cannot generate minimap meshes.");
                return;
            }

            // Clear existing minimap objects
            for (int i = minimapContainer.childCount - 1; i >= 0; i--)
            {
                // DestroyImmediate removes the old objects at once, before the new ones are
                // parented to the same container in this call.
                DestroyImmediate(minimapContainer.GetChild(i).gameObject);
            }
            roomToMinimapMap.Clear();
            boundsCached = false; // Reset bounds cache

            // Room objects without a RoomData component are skipped; if a RoomData appears twice,
            // the later minimap object replaces the earlier map entry.
            foreach (GameObject roomObject in generator.AllRooms)
            {
                RoomData roomData = roomObject.GetComponent<RoomData>();
                if (roomData != null)
                {
                    GameObject minimapRoom = CreateMinimapRoomMesh(roomData);
                    roomToMinimapMap[roomData] = minimapRoom;
                    // Applies the starting material and outline state at once, so the room is
                    // correct before any enter event arrives.
                    UpdateRoomRendering(roomData); // Initial rendering
                }
            }

            // Add door indicators
            foreach(Door doorEntry in generator.AllDoorsData) {
                 // Door entries whose door was never spawned get no indicator.
                 if (doorEntry.spawnedDoor != null)
                 {
                     CreateMinimapDoorIndicator(doorEntry);
                 }
            }

            // Calculate and cache map bounds after all minimap objects are created
            CacheMapBounds();
        }

        /// <summary>
        /// Calculates and caches the map bounds based on all minimap room meshes.
        /// </summary>
        private void CacheMapBounds()
        {
            // Without rooms there is nothing to frame, so boundsCached stays false and the camera
            // stays focused on the player.
            if (minimapContainer == null || roomToMinimapMap.Count == 0)
            {
                return;
            }

            cachedMapBounds = new Bounds();
            bool boundsInitialized = false;

            // Calculate bounds from all minimap room meshes
            foreach (var kvp in roomToMinimapMap)
            {
                GameObject minimapRoomObj = kvp.Value;
                if (minimapRoomObj != null)
                {
                    MeshRenderer renderer = minimapRoomObj.GetComponent<MeshRenderer>();
                    if (renderer != null)
                    {
                        if (!boundsInitialized)
                        {
                            // Seeding from the first renderer avoids Encapsulate growing from a
                            // default zero-size box at the world origin.
                            cachedMapBounds = renderer.bounds;
                            boundsInitialized = true;
                        }
                        else
                        {
                            // Renderer bounds are world-space, so the cached centre can be
                            // compared directly with the marker's world position in the camera
                            // code.
                            cachedMapBounds.Encapsulate(renderer.bounds);
                        }
                    }
                }
            }

            // Add padding to ensure the entire map fits comfortably in view
            cachedMapBounds.Expand(boundsPadding);

            // Cache computed values for performance
            cachedBoundsCenter = cachedMapBounds.center;
            // Example: padded extents (10, 3, 6) give a radius of 10, which the default multiplier
            // 1.2 turns into a fit distance of 12.
            cachedBoundsRadius = Mathf.Max(cachedMapBounds.extents.x, cachedMapBounds.extents.z);
            boundsCached = true;

            Debug.Log($"[DungeonMinimap] Cached map bounds: center={cachedBoundsCenter}, radius={cachedBoundsRadius}");
        }

        private GameObject CreateMinimapRoomMesh(RoomData roomData)
        {
            // Geometry is built in the room's local voxel grid and placed by copying the room
            // transform relative to the generator.
            GameObject minimapRoomObj = new GameObject("Minimap_" + roomData.gameObject.name);
            minimapRoomObj.transform.SetParent(minimapContainer);
            minimapRoomObj.layer = minimapLayer;

            // Position relative to minimapContainer (which is local to DungeonGenerator)
            minimapRoomObj.transform.localPosition = generator.transform.InverseTransformPoint(roomData.transform.position);
            // Removing the generator's rotation gives the room's rotation relative to the
            // generator, which becomes the local rotation under the container.
            minimapRoomObj.transform.localRotation = Quaternion.Inverse(generator.transform.rotation) * roomData.transform.rotation;
            minimapRoomObj.transform.localScale = roomData.transform.localScale;

            MeshFilter mf = minimapRoomObj.AddComponent<MeshFilter>();
            MeshRenderer mr = minimapRoomObj.AddComponent<MeshRenderer>();
            if (roomMaterial != null) mr.material = roomMaterial;

            // --- Simple, Exterior-Only Mesh Generation in Local Space ---
            Mesh roomMesh = new Mesh { name = "MinimapMesh_" + roomData.gameObject.name };

            // Rooms without voxels still get an object and a map entry, so bounds and material
            // updates treat them like other rooms.
            if (roomData.LocalVoxels == null || roomData.LocalVoxels.Count == 0)
            {
                // No voxels: leave the mesh empty
                roomMesh.RecalculateBounds();
                mf.mesh = roomMesh;
                return minimapRoomObj;
            }

            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();

            float fullVoxelScale = DungeonGeneratorUtils.VoxelScale;

            // Lookup set for neighbour tests; it compares exact Vector3 values, so voxel positions
            // and the axis offsets must land on the same whole-number grid.
            HashSet<Vector3> voxelPositionsSet = new HashSet<Vector3>(roomData.LocalVoxels.Select(v => v.position));

            foreach (Voxel voxel in roomData.LocalVoxels)
            {
                Vector3 voxelCenterScaledLocal = (Vector3)voxel.position * fullVoxelScale;
                foreach (Vector3 localNormalOfExteriorFace in StandardFaceNormals)
                {
                    Vector3 neighborVoxelPosLocalGrid = voxel.position + localNormalOfExteriorFace;
                    // Only faces with no neighbouring voxel are emitted, so inner walls between
                    // voxels are skipped. Example: two voxels side by side along x give 12 faces
                    // minus the 2 shared ones, which is 10 quads, 40 vertices and 60 triangle
                    // indices.
                    if (!voxelPositionsSet.Contains(neighborVoxelPosLocalGrid))
                    {
                        // Index of this quad's first vertex, since every face appends exactly four
                        // vertices.
                        int baseIdx = vertices.Count;
                        Vector3[] faceVertsLocal = GetSingleFaceVerticesLocal(voxelCenterScaledLocal, localNormalOfExteriorFace, fullVoxelScale);

                        for (int k = 0; k < 4; k++)
                        {
                            vertices.Add(faceVertsLocal[k]);
                            normals.Add(localNormalOfExteriorFace);
                            uvs.Add(FaceUVs[k]);
                        }
                        // Splits the quad along the diagonal from corner 0 to corner 2 into two
                        // triangles with the same winding.
                        triangles.Add(baseIdx + 0); triangles.Add(baseIdx + 1); triangles.Add(baseIdx + 2);
                        triangles.Add(baseIdx + 0); triangles.Add(baseIdx + 2); triangles.Add(baseIdx + 3);
                    }
                }
            }

            roomMesh.SetVertices(vertices);
            roomMesh.SetTriangles(triangles, 0);
            roomMesh.SetNormals(normals);
            roomMesh.SetUVs(0, uvs);
            roomMesh.RecalculateBounds();
            mf.mesh = roomMesh;

            // Added disabled; UpdateRoomRendering enables it only on the room the player is in.
            Outline outlineComp = minimapRoomObj.AddComponent<Outline>();
            outlineComp.OutlineWidth = 10f;
            outlineComp.enabled = false;

            return minimapRoomObj;
        }

        // Builds the four corners of a single voxel face in local space
        private static Vector3[] GetSingleFaceVerticesLocal(Vector3 voxelCenterScaledLocal, Vector3 localFaceNormal, float voxelFullScale)
        {
            // Corners sit half a voxel from the voxel centre along the normal and half a voxel
            // either way along two axes spanning the face.
            float halfScale = voxelFullScale / 2f;
            Vector3 localFaceCenter = voxelCenterScaledLocal + localFaceNormal * halfScale;
            Vector3[] currentFaceLocalVerts = new Vector3[4];
            // For up or down faces, Vector3.up would be parallel to the normal and the cross
            // product would be zero, so forward is used as the reference axis.
            Vector3 worldUp = Mathf.Abs(localFaceNormal.y) > 0.99f ? Vector3.forward : Vector3.up;
            // Example: normal forward (0,0,1) with reference up gives axisU = right (1,0,0) and
            // axisV = up (0,1,0), so corner 0 is bottom-left and corner 2 is top-right as seen
            // from outside.
            Vector3 axisU = Vector3.Cross(worldUp, localFaceNormal).normalized;
            Vector3 axisV = Vector3.Cross(localFaceNormal, axisU).normalized;
            currentFaceLocalVerts[0] = localFaceCenter - axisU * halfScale - axisV * halfScale;
            currentFaceLocalVerts[1] = localFaceCenter + axisU * halfScale - axisV * halfScale;
            currentFaceLocalVerts[2] = localFaceCenter + axisU * halfScale + axisV * halfScale;
            currentFaceLocalVerts[3] = localFaceCenter - axisU * halfScale + axisV * halfScale;
            return currentFaceLocalVerts;
        }

        private void CreateMinimapDoorIndicator(Door doorEntry)
        {
            // The indicator needs both a parent entry and a spawned door, since its placement is
            // copied from the spawned door's transform.
            if (doorEntry.parent == null || doorEntry.spawnedDoor == null) return;

            GameObject doorIndicator = new GameObject("Minimap_Door");
            doorIndicator.transform.SetParent(minimapContainer);
            doorIndicator.layer = minimapLayer;

            doorIndicator.transform.localPosition = generator.transform.InverseTransformPoint(doorEntry.spawnedDoor.transform.position);
            doorIndicator.transform.localRotation = Quaternion.Inverse(generator.transform.rotation) * doorEntry.spawnedDoor.transform.rotation;
            doorIndicator.transform.localScale = doorEntry.spawnedDoor.transform.localScale;


            MeshFilter mf = doorIndicator.AddComponent<MeshFilter>();
            MeshRenderer mr = doorIndicator.AddComponent<MeshRenderer>();
            mr.material = doorMaterial;

            Mesh doorMesh = new Mesh();
            // Size passed to MeshUtility.AddCubeFaces, half of one voxel scale and centred on the
            // indicator's origin.
            float doorSize = DungeonGeneratorUtils.VoxelScale * 0.5f;

            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            Vector3 cubeOffset = Vector3.zero;

            MeshUtility.AddCubeFaces(vertices, triangles, cubeOffset, doorSize);

            doorMesh.vertices = vertices.ToArray();
            doorMesh.triangles = triangles.ToArray();
            // Only positions and indices are filled, so normals have to be computed from the
            // triangles for lighting.
            doorMesh.RecalculateNormals();

            mf.mesh = doorMesh;
        }

        public void CreatePlayerMarker()
        {
            // Exits quietly until a local player, a container and a generator all exist;
            // OnPlayerSpawned calls this again once the player is known.
            if (localPlayer == null || minimapContainer == null || generator == null) return;

            if (playerMarker != null)
                Destroy(playerMarker);

            playerMarker = new GameObject("PlayerMarker");
            playerMarker.transform.SetParent(minimapContainer); // Parent to minimap container
            playerMarker.layer = minimapLayer;

            MeshFilter mf = playerMarker.AddComponent<MeshFilter>();
            MeshRenderer mr = playerMarker.AddComponent<MeshRenderer>();
            mr.material = playerMarkerMaterial;

            Mesh markerMesh = MeshUtility.CreateArrowMesh(playerMarkerSize * DungeonGeneratorUtils.VoxelScale);
            mf.mesh = markerMesh;

            // Places the marker at the player's position right away, so the camera code does not
            // see it at the container origin for a frame.
            UpdatePlayerMarker();

            Outline outline = playerMarker.AddComponent<Outline>();
            outline.OutlineWidth = 10f;
        }
        #endregion

        #region Player Marker & Room Tracking
        private void UpdatePlayerMarker()
        {
            // The marker's position is recomputed from the player every frame rather than moved by
            // deltas, so it cannot drift.
            if (playerMarker == null || localPlayer == null || generator == null) return;
            // Position marker in the local space of its parent (minimapContainer)
            // which is itself local to the DungeonGenerator.
            playerMarker.transform.localPosition = generator.transform.InverseTransformPoint(localPlayer.transform.position);

            if (rotatePlayerMarker)
            {
                Vector3 playerForward = localPlayer.transform.forward;
                // Flattening to the horizontal plane keeps the arrow level when the player looks
                // up or down.
                playerForward.y = 0;
                // A player looking almost straight up or down leaves a near-zero horizontal
                // vector, which LookRotation cannot turn into a heading, so the last rotation is
                // kept.
                if (playerForward.magnitude > 0.01f)
                {
                    // Sets the world rotation, giving the arrow the player's world heading
                    // whatever the container's orientation.
                    playerMarker.transform.rotation = Quaternion.LookRotation(playerForward);
                }
            }
        }

        private void HandlePlayerRoomEntered(RoomData room)
        {
            // Entering the same room again does nothing. The current room is swapped before both
            // rooms are re-rendered, so the old room loses its outline and the new one gains it.
            if (room != currentPlayerRoom)
            {
                RoomData oldRoom = currentPlayerRoom;
                currentPlayerRoom = room;
                if (oldRoom != null)
                    UpdateRoomRendering(oldRoom);
                UpdateRoomRendering(room);
            }
        }

        private void HandlePlayerRoomExited(RoomData room)
        {
            // Exits from a room other than the current one are ignored, so an exit reported after
            // entering the next room does not clear the new room.
            if (currentPlayerRoom == room)
            {
                currentPlayerRoom = null;
                UpdateRoomRendering(room);
            }
        }

        private void ClearPathVisualization()
        {
            // The old path is copied and the list cleared first, so each re-rendered room no
            // longer counts as a path room and falls back to its puzzle or default material.
            List<RoomData> oldPath = new(currentVisualizedPath);
            currentVisualizedPath.Clear();
            foreach (RoomData room in oldPath)
            {
                UpdateRoomRendering(room);
            }
        }

        private void UpdateRoomRendering(RoomData room)
        {
            if (room == null || !roomToMinimapMap.TryGetValue(room, out GameObject minimapRoomObj)) return;
            MeshRenderer renderer = minimapRoomObj.GetComponent<MeshRenderer>();

            bool isPathRoom = currentVisualizedPath.Contains(room);
            Material targetMaterial = null;

            // Priority is path, then the "PuzzleRoom" type, then the default room material.
            if (isPathRoom)
            {
                targetMaterial = pathRoomMaterial;
            } else if(room.roomType == "PuzzleRoom")
            {
                targetMaterial = puzzleRoomMaterial;
            }
            else
            {
                targetMaterial = roomMaterial; // Default standard
            }

            // With no material for the chosen case, the method returns before the outline update
            // as well, so such rooms keep their previous outline state.
            if(targetMaterial == null) return;

            // Assigning sharedMaterial avoids creating a per-renderer copy, and the comparison
            // skips assignments that would change nothing.
            if (renderer.sharedMaterial != targetMaterial)
                renderer.sharedMaterial = targetMaterial;

            Outline outline = minimapRoomObj.GetComponent<Outline>();
            if (outline != null)
                outline.enabled = currentPlayerRoom == room;
        }
        #endregion

        #region Debugging & Gizmos
        /// <summary>
        /// Runs only in the editor while this object is selected; it outlines the room at the
        /// player's position in red and the cached map bounds in yellow.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (localPlayer != null && generator != null && minimapContainer != null)
            {
                 RoomData currentRoomGizmo = generator.GetRoomAtPosition(localPlayer.transform.position);
                 if (currentRoomGizmo != null)
                 {
                    // Drawing in the room's local space lets its local bounds be drawn without
                    // converting them to world space.
                    Gizmos.matrix = currentRoomGizmo.transform.localToWorldMatrix;
                    Gizmos.color = Color.red;
                    Bounds localVoxelBasedBounds = currentRoomGizmo.bounds;
                    Gizmos.DrawWireCube(localVoxelBasedBounds.center, localVoxelBasedBounds.size);
                 }
            }

            // Visualize cached map bounds
            if (boundsCached)
            {
                // Gizmos.matrix stays set after the room cube, so it is reset here; the cached
                // bounds are already world-space.
                Gizmos.matrix = Matrix4x4.identity;
                Gizmos.color = Color.yellow;
                Gizmos.DrawWireCube(cachedBoundsCenter, cachedMapBounds.size);
            }
        }
        #endregion


        #region Minimap Camera Control
        /// <summary>
        /// Keeps the minimap camera positioned correctly as the player moves.
        /// </summary>
        void LateUpdate()
        {
            // LateUpdate runs after every Update, so the marker has already moved this frame when
            // the camera is placed.
            UpdateMinimapCameraTransform();
        }

        /// <summary>
        /// Recalculates the position, rotation, and projection for the minimap camera 
        /// based on the player's marker position and current (cached or default) 
        /// orbit/zoom parameters.
        /// </summary>
        void UpdateMinimapCameraTransform()
        {
            // An inactive or missing marker leaves the camera where it was.
            if (minimapCamera == null || playerMarker == null || !playerMarker.activeInHierarchy) return;

            // Calculate the final camera world orbit basis
            float finalCameraOrbitYawAboutWorldY = manualMinimapYawOffset;
            if (localPlayer != null)
            {
                // Adding the player's yaw makes the map turn with the player, with the manual
                // offset applied on top.
                finalCameraOrbitYawAboutWorldY += localPlayer.transform.eulerAngles.y;
            }
            Quaternion cameraOrbitRotation = Quaternion.Euler(currentCameraPitch, finalCameraOrbitYawAboutWorldY, 0f);

            // The camera's forward direction; moving back along it by the distance puts the camera
            // at a point from which it looks straight at the focus point.
            Vector3 backwardDirAlongCameraLens = cameraOrbitRotation * Vector3.forward;

            // Calculate target position with map bounds weighting
            Vector3 playerPosition = playerMarker.transform.position;
            Vector3 targetFocusPoint = playerPosition;

            // Example with boundsWeight 0.3: player at (10,0,0) and bounds centre at the origin
            // give a focus of (7,0,0).
            if (useMapBoundsWeighting && boundsCached)
            {
                // Weight between player position and map bounds center
                targetFocusPoint = Vector3.Lerp(playerPosition, cachedBoundsCenter, boundsWeight);

                // Auto-adjust distance to fit map bounds if enabled
                if (autoAdjustDistanceToFitBounds)
                {
                    float fitDistance = cachedBoundsRadius * boundsFitDistanceMultiplier;
                    // Example: radius 20 with multiplier 1.2 gives a fit distance of 24; with a
                    // current distance of 15 and weight 0.3 the result is 15 + 0.3 × 9 = 17.7.
                    // Zooming still has an effect, but only 70% of it.
                    float adjustedDistance = Mathf.Lerp(currentCameraDistance, fitDistance, boundsWeight);
                    targetCameraDistance = adjustedDistance;
                }
                else
                {
                    targetCameraDistance = currentCameraDistance;
                }
            }
            else
            {
                // Use standard player-focused approach
                targetCameraDistance = currentCameraDistance;
            }

            Vector3 targetPosition = targetFocusPoint - backwardDirAlongCameraLens * targetCameraDistance;

            // Apply transition smoothing
            if (isTransitioning || Vector3.Distance(minimapCamera.transform.position, targetPosition) > 0.1f)
            {
                isTransitioning = true;
                // Moves a fixed share of the remaining gap each frame; at 60 fps with speed 5 that
                // share is about 0.083, so the approach slows as the gap closes. If deltaTime ×
                // speed reaches 1, Lerp clamps and the camera jumps to the target.
                Vector3 smoothedPosition = Vector3.Lerp(minimapCamera.transform.position, targetPosition, Time.deltaTime * transitionSpeed);
                minimapCamera.transform.position = smoothedPosition;

                // Check if transition is complete
                if (Vector3.Distance(minimapCamera.transform.position, targetPosition) < 0.01f)
                {
                    isTransitioning = false;
                }
            }
            else
            {
                // Within 0.1 units, with no transition running, the camera follows the target
                // exactly, so small per-frame marker moves do not lag.
                minimapCamera.transform.position = targetPosition;
            }

            // Rotation is applied immediately without smoothing, so yaw and pitch changes show at
            // once while the position catches up.
            minimapCamera.transform.rotation = cameraOrbitRotation;

            // Also update the orthographic size if the minimap camera is orthographic
            if (minimapCamera.orthographic)
            {
                // Orthographic size is half the visible height in world units, so the zoom
                // distance sets the framing here as well.
                minimapCamera.orthographicSize = targetCameraDistance;
            }
        }

        /// <summary>
        /// Resets the minimap offset view back to the dungeon defaults when the player moves.
        /// </summary>
        public void ResetMinimapViewToDefaults()
        {
            // The defaults are assigned without clamping, so the inspector defaults should lie
            // within the pitch and distance limits.
            manualMinimapYawOffset = 0f;
            currentCameraPitch = cameraDefaultPitch;
            currentCameraDistance = cameraDefaultDistance;
            // Forces the smoothing path on the next LateUpdate even if the new target is closer
            // than 0.1.
            isTransitioning = true;
        }

        /// <summary>
        /// Rotates the minimap camera around the player.
        /// </summary>
        public void OrbitMinimap(float yawDelta, float pitchDelta)
        {
            manualMinimapYawOffset += yawDelta;
            // The C# remainder keeps the sign, so -370 becomes -10 and the offset stays within
            // (-360, 360).
            manualMinimapYawOffset %= 360f;

            currentCameraPitch += pitchDelta;
            // With the default limits the pitch stays between 10 and 89 degrees.
            currentCameraPitch = Mathf.Clamp(currentCameraPitch, minPitch, maxPitch);
        }

        /// <summary>
        /// Explicitly sets the minimap camera orbit offset.
        /// </summary>
        public void SetMinimapOrbit(float targetYawOffset, float targetPitch)
        {
            // The offset is replaced rather than added to, and the same sign-preserving modulo and
            // pitch clamp apply as in OrbitMinimap.
            manualMinimapYawOffset = targetYawOffset % 360f;
            currentCameraPitch = Mathf.Clamp(targetPitch, minPitch, maxPitch);
        }

        /// <summary>
        /// Adjusts camera distance for minimap overlays.
        /// </summary>
        public void ZoomMinimap(float distanceDelta)
        {
            currentCameraDistance += distanceDelta;
            // With the defaults the distance stays between 3 and 50. It is the value blended with
            // the bounds fit distance in UpdateMinimapCameraTransform, and the next noticeable
            // player movement resets it.
            currentCameraDistance = Mathf.Clamp(currentCameraDistance, minDistance, maxDistance);
        }

        #endregion
    }
}
