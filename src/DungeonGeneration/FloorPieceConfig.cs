/*
 * Holds the prefab pools and placement tweaks for one dungeon floor, serialized so it can be
 * edited inline as an element of RoomDesignConfig.floorConfigs. RoomDesignConfig.GetFloorConfig
 * picks an instance by floorLevel, then GetPieces, GetOffset or GetRotation map a PieceType to the
 * matching field through a switch. The two ceiling quarter prefabs sit outside those lookups and
 * are read through GetCeilingPrefabs.
 */
using UnityEngine;

namespace DungeonGeneration
{
    [System.Serializable]
    public class FloorPieceConfig
    {
        /// <summary>
        /// RoomDesignConfig.GetFloorConfig matches on this value first; when no entry matches, it
        /// clamps the requested level to an array index instead, so with three entries level -2
        /// returns floorConfigs[0] and level 7 returns floorConfigs[2], whatever their own
        /// floorLevel.
        /// </summary>
        [Header("Floor Level")]
        [Tooltip("The floor level this configuration applies to (0 = ground floor)")]
        public int floorLevel = 0;
        
        /// <summary>
        /// Each array is the candidate pool GetPieces returns for one PieceType; nothing here
        /// checks that an array is non-empty.
        /// </summary>
        [Header("Room Pieces")]
        public GameObject[] wallPieces;
        public GameObject[] floorPieces;
        public GameObject[] ceilingPieces;
        public GameObject[] doorPieces;
        public GameObject[] pillarPieces;
        public GameObject[] windowPieces;
        
        /// <summary>
        /// GetPieces(PieceType.Ceiling) returns ceilingPieces, not these;
        /// RoomDesignConfig.GetCeilingPrefabs returns this pair.
        /// </summary>
        [Header("Ceiling Quarter Prefabs")]
        public GameObject ceilingRibPrefab;
        public GameObject ceilingFlatPrefab;
        
        /// <summary>
        /// Offsets and rotations default to zero, the same value GetOffset and GetRotation return
        /// for an unlisted PieceType.
        /// </summary>
        [Header("Position Offsets")]
        [Tooltip("Manual offset for wall pieces on this floor")]
        public Vector3 wallOffset = Vector3.zero;
        [Tooltip("Manual offset for floor pieces on this floor")]
        public Vector3 floorOffset = Vector3.zero;
        [Tooltip("Manual offset for ceiling pieces on this floor")]
        public Vector3 ceilingOffset = Vector3.zero;
        [Tooltip("Manual offset for door pieces on this floor")]
        public Vector3 doorOffset = Vector3.zero;
        [Tooltip("Manual offset for pillar pieces on this floor")]
        public Vector3 pillarOffset = Vector3.zero;
        [Tooltip("Manual offset for window pieces on this floor")]
        public Vector3 windowOffset = Vector3.zero;
        
        [Header("Rotation Offsets")]
        [Tooltip("Additional rotation for wall pieces on this floor (in degrees)")]
        public Vector3 wallRotation = Vector3.zero;
        [Tooltip("Additional rotation for floor pieces on this floor (in degrees)")]
        public Vector3 floorRotation = Vector3.zero;
        [Tooltip("Additional rotation for ceiling pieces on this floor (in degrees)")]
        public Vector3 ceilingRotation = Vector3.zero;
        [Tooltip("Additional rotation for door pieces on this floor (in degrees)")]
        public Vector3 doorRotation = Vector3.zero;
        [Tooltip("Additional rotation for pillar pieces on this floor (in degrees)")]
        public Vector3 pillarRotation = Vector3.zero;
        [Tooltip("Additional rotation for window pieces on this floor (in degrees)")]
        public Vector3 windowRotation = Vector3.zero;
        
        // Helper methods to get pieces by type for this floor
        public GameObject[] GetPieces(PieceType pieceType)
        {
            // Returns the array reference itself, so element changes made by a caller change this
            // configuration; a PieceType value without a case yields null.
            switch (pieceType)
            {
                case PieceType.Wall: return wallPieces;
                case PieceType.Floor: return floorPieces;
                case PieceType.Ceiling: return ceilingPieces;
                case PieceType.Door: return doorPieces;
                case PieceType.Pillar: return pillarPieces;
                case PieceType.Window: return windowPieces;
                default: return null;
            }
        }
        
        // Helper methods to get offsets by type for this floor
        public Vector3 GetOffset(PieceType pieceType)
        {
            // Vector3 is a struct, so the caller receives a copy and cannot alter the stored
            // offset through it.
            switch (pieceType)
            {
                case PieceType.Wall: return wallOffset;
                case PieceType.Floor: return floorOffset;
                case PieceType.Ceiling: return ceilingOffset;
                case PieceType.Door: return doorOffset;
                case PieceType.Pillar: return pillarOffset;
                case PieceType.Window: return windowOffset;
                default: return Vector3.zero;
            }
        }
        
        // Helper methods to get rotations by type for this floor
        public Vector3 GetRotation(PieceType pieceType)
        {
            switch (pieceType)
            {
                case PieceType.Wall: return wallRotation;
                case PieceType.Floor: return floorRotation;
                case PieceType.Ceiling: return ceilingRotation;
                case PieceType.Door: return doorRotation;
                case PieceType.Pillar: return pillarRotation;
                case PieceType.Window: return windowRotation;
                default: return Vector3.zero;
            }
        }
    }
}
