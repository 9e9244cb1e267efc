/*
 * Unity component describing a room prefab for the generator: its local voxel cells and doors,
 * plus generation and gameplay settings exposed through read-only properties. RoomTemplate copies
 * voxels, doors and flags from it, calls RecalculateBounds to fill bounds, and takes rotated voxel
 * offsets from GetVoxelDeltas once PrecomputeDeltas has filled them. On a spawned copy,
 * UpdateInstantiatedData clears the graph node and cached offsets and rebinds the doors to the
 * instance. After that, rotation, bounds and node describe that instance.
 */
using System.Collections.Generic;
using UnityEngine;
using ZALVIFEN;

namespace DungeonGeneration
{
    /// <summary>
    /// The shape of a room prefab for the generator: its voxels and doors in local voxel coordinates.
    /// On a spawned room it also holds the room's rotation, bounds and graph node.
    /// </summary>
    public class RoomData : MonoBehaviour
    {
        [Header("Room")]
        public string roomType = "Room";
        /// <summary>
        /// -1 by default; RoomTemplate copies this value into TemplateID unchanged.
        /// </summary>
        public int roomTemplateID = -1;
        public RoomTier roomTier;
        [Tooltip("Localisation key of the name shown when a player enters the room")]
        public string roomNameLocalisationKey;

        [Header("Voxels & Doors")]
        [SerializeField] private List<Voxel> localVoxels = new List<Voxel>();
        /// <summary>
        /// Each door's index in this list becomes its DoorTemplate index, which OpenDoor equality
        /// and loop connections key on, so reordering the list changes door identities.
        /// </summary>
        [SerializeField] private List<Door> doors = new List<Door>();

        [Header("Generation")]
        [Tooltip("Optional rules that make this a special room")]
        [SerializeField] private RoomRules roomRules;
        [Tooltip("Only the first door may connect the room to the dungeon")]
        [SerializeField] private bool enforcePrimaryDoor;
        [Tooltip("Log why the generator rejects placements of this room")]
        [SerializeField] private bool debugPlacements;
        [Tooltip("Prefabs with the same voxels and doors that a layout may use in place of this room")]
        [SerializeField] private List<GameObject> variants = new List<GameObject>();

        [Header("Gameplay")]
        [Tooltip("Tasks that can be given for this room")]
        [SerializeField] private GameplayTaskSO[] roomTasks = new GameplayTaskSO[0];
        [SerializeField] private bool preventNpcTeleport;
        [Tooltip("Transform used for culling distance checks. Empty = this transform")]
        [SerializeField] private Transform cullingTransform;

        /// <summary>
        /// Hidden, non-inspector state of a spawned instance; the node is also non-serialized, so
        /// it never carries over from the prefab.
        /// </summary>
        [HideInInspector] public float rotation;
        [HideInInspector] public Bounds bounds;
        [System.NonSerialized] public GraphNode node;

        /// <summary>
        /// Four arrays indexed by quarter-turn (0, 90, 180, 270 degrees), each holding one offset
        /// per local voxel in list order.
        /// </summary>
        [System.NonSerialized] private Vector3[][] _rotatedVoxelDeltas;

        public List<Voxel> LocalVoxels
        {
            get => localVoxels;
            set => localVoxels = value;
        }

        public List<Door> Doors
        {
            get => doors;
            set => doors = value;
        }

        public RoomRules RoomRules => roomRules;
        public bool EnforcePrimaryDoor => enforcePrimaryDoor;
        public bool DebugPlacements => debugPlacements;
        public List<GameObject> Variants => variants;
        public GameplayTaskSO[] RoomTasks => roomTasks;
        public bool PreventNpcTeleport => preventNpcTeleport;
        /// <summary>
        /// An empty field falls back to this object's own transform.
        /// </summary>
        public Transform CullingTransform => cullingTransform != null ? cullingTransform : transform;

        /// <summary>
        /// RoomTemplate reads EnforcePrimaryDoor only in its constructor, so templates built
        /// earlier keep the old value.
        /// </summary>
        public void SetEnforcePrimaryDoor(bool enforce)
        {
            enforcePrimaryDoor = enforce;
        }

        /// <summary>
        /// Computes the world offsets of the room's voxels for the four rotations, used by placement checks.
        /// </summary>
        public void PrecomputeDeltas()
        {
            // Rebuilds all four arrays on each call, so it must run again after the voxel list
            // changes.
            _rotatedVoxelDeltas = new Vector3[4][];
            for (int r = 0; r < 4; r++)
            {
                var deltas = new Vector3[localVoxels.Count];
                for (int i = 0; i < localVoxels.Count; i++)
                {
                    // r * 90 gives the exact quarter-turn angle for each slot.
                    deltas[i] = localVoxels[i].position.GetVoxelWorldPos(r * 90f);
                }
                _rotatedVoxelDeltas[r] = deltas;
            }
        }

        /// <summary>
        /// The precomputed voxel offsets for a rotation, or null when PrecomputeDeltas has not run or the voxels changed.
        /// </summary>
        public Vector3[] GetVoxelDeltas(float rotationDegrees)
        {
            // Null until PrecomputeDeltas runs, and again after UpdateInstantiatedData clears it.
            if (_rotatedVoxelDeltas == null)
            {
                return null;
            }

            int index = DungeonGeneratorUtils.RotationIndex(rotationDegrees);
            Vector3[] deltas = _rotatedVoxelDeltas[index];
            // A length mismatch means voxels were added or removed after precomputing, so stale
            // offsets are withheld and the caller computes its own.
            return deltas.Length == localVoxels.Count ? deltas : null;
        }

        /// <summary>
        /// Local bounds of the voxels in world units.
        /// </summary>
        public void RecalculateBounds()
        {
            // Each voxel is a cube of side VoxelScale centred at its position times that scale;
            // the box grows to enclose every cube. With scale s, voxels at (0,0,0) and (2,0,0)
            // give min (-s/2,-s/2,-s/2) and max (2.5s,s/2,s/2), so centre (s,0,0) and size
            // (3s,s,s).
            float scale = DungeonGeneratorUtils.VoxelScale;
            if (localVoxels == null || localVoxels.Count == 0)
            {
                // An empty room gets a zero-size box at the origin.
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }

            Vector3 half = Vector3.one * (scale * 0.5f);
            Vector3 first = localVoxels[0].position * scale;
            Vector3 min = first - half;
            Vector3 max = first + half;
            for (int i = 1; i < localVoxels.Count; i++)
            {
                Vector3 center = localVoxels[i].position * scale;
                min = Vector3.Min(min, center - half);
                max = Vector3.Max(max, center + half);
            }

            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Called on a freshly spawned room: its doors now belong to this instance and are not linked yet.
        /// </summary>
        public void UpdateInstantiatedData()
        {
            // A fresh instance must not inherit the prefab's graph node or cached offsets.
            node = null;
            _rotatedVoxelDeltas = null;
            // An empty list replaces null so later code can read Doors.Count, as RoomTemplate
            // does.
            if (doors == null)
            {
                doors = new List<Door>();
                return;
            }

            foreach (Door door in doors)
            {
                // Points each door at this instance and clears any link to a spawned door object.
                door.parent = this;
                door.spawnedDoor = null;
            }
        }

        public void RegisterWithCulling()
        {
            CullingManager.RegisterRoom(this);
        }
    }
}
