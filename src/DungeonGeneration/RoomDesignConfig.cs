using UnityEngine;

namespace DungeonGeneration
{
    [CreateAssetMenu(fileName = "RoomDesignConfig", menuName = "DMDungeonGenerator/Create Room Design Config", order = 3)]
    public class RoomDesignConfig : ScriptableObject
    {

        [Header("Floor Configurations")]
        [Tooltip("Floor-specific piece configurations. Floor 0 is ground floor, negative values are underground floors.")]
        public FloorPieceConfig[] floorConfigs = new FloorPieceConfig[1];

        
        [Header("Generation Settings")]
        public int randomSeed;
        public bool randomizePieces = true;
        
        public FloorPieceConfig GetFloorConfig(int floorLevel)
        {
            if (floorConfigs == null || floorConfigs.Length == 0)
            {
                return null;
            }
            
            foreach (FloorPieceConfig config in floorConfigs)
            {
                if (config != null && config.floorLevel == floorLevel)
                    return config;
            }
            
            // No config for this floor level: clamp to available floor range
            floorLevel = Mathf.Clamp(floorLevel, 0, floorConfigs.Length - 1);
            return floorConfigs[floorLevel];
        }
        
        // Helper methods to get pieces by type and floor
        public GameObject[] GetPieces(PieceType pieceType, int floorLevel)
        {
            var config = GetFloorConfig(floorLevel);
            return config?.GetPieces(pieceType);
        }
        
        // Helper methods to get offsets by type and floor
        public Vector3 GetOffset(PieceType pieceType, int floorLevel)
        {
            var config = GetFloorConfig(floorLevel);
            return config?.GetOffset(pieceType) ?? Vector3.zero;
        }
        
        // Helper methods to get rotations by type and floor
        public Vector3 GetRotation(PieceType pieceType, int floorLevel)
        {
            var config = GetFloorConfig(floorLevel);
            return config?.GetRotation(pieceType) ?? Vector3.zero;
        }
        
        // Helper methods to get ceiling quarter prefabs by floor
        public (GameObject ribPrefab, GameObject flatPrefab) GetCeilingPrefabs(int floorLevel)
        {
            var config = GetFloorConfig(floorLevel);
            if (config == null) return (null, null);
            
            return (config.ceilingRibPrefab, config.ceilingFlatPrefab);
        }
    }
}
