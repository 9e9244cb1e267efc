/*
 * Records the GameObjects spawned for one voxel so they can be destroyed together: AddPiece files
 * them by PieceType, AddCeilingPiece keeps ceiling quarters in a separate list, ClearPieces
 * destroys and empties both, and HasPieces reports whether either still holds anything.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// Tracks prefabs that belong to a specific voxel position and handles cleanup
    /// </summary>
    public class VoxelPieceTracker
    {
        public Vector3Int voxelPosition;
        public Dictionary<PieceType, List<GameObject>> pieces = new Dictionary<PieceType, List<GameObject>>();
        public List<GameObject> ceilingPieces = new List<GameObject>(); // Separate list for 4 ceiling quarters
        /// <summary>
        /// Starts at -1 and is not changed inside this class.
        /// </summary>
        public int lastModificationVersion = -1;
        
        public VoxelPieceTracker(Vector3Int position)
        {
            voxelPosition = position;
        }
        
        public void AddPiece(PieceType type, GameObject piece)
        {
            // A type's list is created on its first piece.
            if (!pieces.ContainsKey(type))
            {
                pieces[type] = new List<GameObject>();
            }
            pieces[type].Add(piece);
        }
        
        public void AddCeilingPiece(GameObject piece)
        {
            ceilingPieces.Add(piece);
        }
        
        public void ClearPieces()
        {
            // Destroy all existing pieces
            foreach (var pieceList in pieces.Values)
            {
                foreach (var piece in pieceList)
                {
                    // Unity's == makes already-destroyed objects compare equal to null, so they
                    // are skipped.
                    if (piece != null)
                    {
                        // Destruction takes effect at the end of the frame, after the lists below
                        // are already cleared.
                        Object.Destroy(piece);
                    }
                }
                // Lists are emptied but their keys stay, which is why HasPieces checks each list's
                // Count.
                pieceList.Clear();
            }
            
            foreach (var piece in ceilingPieces)
            {
                if (piece != null)
                {
                    Object.Destroy(piece);
                }
            }
            ceilingPieces.Clear();
        }
        
        public bool HasPieces()
        {
            foreach (var pieceList in pieces.Values)
            {
                if (pieceList.Count > 0) return true;
            }
            return ceilingPieces.Count > 0;
        }
    }
}
