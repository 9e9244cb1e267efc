using System.Collections.Generic;
using UnityEngine;
using System.Linq; // Added for GetDoors

namespace DungeonGeneration
{
    /// <summary>
    /// Template-derived properties read RoomTemplate on every access, so roomTemplate must not be
    /// null.
    /// </summary>
    public class PlacedRoom : IRoom
    {
        public RoomTemplate RoomTemplate { get; private set; }
        public int TemplateID => RoomTemplate.TemplateID;      // Template-ID aus dem RoomTemplate
        public string RoomType => RoomTemplate.RoomType;       // Raumtyp aus dem RoomTemplate
        public Vector3 Position { get; private set; } // Weltposition (Gitterausgerichtet)
        public float Rotation { get; private set; } // Rotation um die Y-Achse in Grad
        public int RoomId { get; private set; } // Eindeutige ID für diesen Raum im generierten Layout
        public bool IsLoopRoom { get; private set; } = false; // Ist dies ein Schleifenraum?
        public bool IsSpecialRoom { get; private set; } = false; // Ist dies ein Spezialraum?
        public string SpecialRoomType { get; private set; } = ""; // Typ des Spezialraums
        public Bounds LocalBounds => RoomTemplate.LocalBounds; // Lokale Bounds aus dem RoomTemplate
        public RoomTier RoomTier => RoomTemplate.RoomTier; // Raumstufe aus dem RoomTemplate
        // Konstruktor
        public PlacedRoom(RoomTemplate roomTemplate, Vector3 position, float rotation, int roomId, bool isSpecialRoom = false, string specialRoomType = "")
        {
            this.RoomTemplate = roomTemplate;
            this.Position = position;
            this.Rotation = rotation;
            this.RoomId = roomId;
            this.IsSpecialRoom = isSpecialRoom;
            this.SpecialRoomType = specialRoomType;
        }

        /// <summary>
        /// Gibt die Voxel-Positionen des Raums in der Welt basierend auf Position und Rotation zurück
        /// </summary>
        public List<Vector3> GetWorldVoxels()
        {
            // A new list is built on each call, so callers may modify it without affecting the
            // room.
            List<Vector3> worldVoxels = new List<Vector3>();
            
            // LocalVoxels aus dem Template verwenden
            foreach (var localVoxel in RoomTemplate.LocalVoxels)
            {
                // Rotiere den lokalen Voxel entsprechend der Raumrotation
                Vector3 rotatedVoxel = DungeonGeneratorUtils.GetVoxelWorldPos(localVoxel, Rotation);
                
                // Verschiebe den rotierten Voxel an die Position des Raums
                rotatedVoxel += Position;
                
                worldVoxels.Add(rotatedVoxel);
            }
            
            return worldVoxels;
        }

        public override string ToString()
        {
            return $"PlacedRoom: {RoomTemplate.RoomType} at {Position}, rotation={Rotation}, id={RoomId}";
        }
        
        // Methoden der IRoom-Schnittstelle
        public IEnumerable<IDoor> GetDoors()
        {
            // Uses 'as', so any door that is not an IDoor comes out as null instead of throwing.
            // The sequence is lazy and re-reads the template's doors on each enumeration.
            return RoomTemplate.Doors.Select(door => door as IDoor);
        }
        
        public IEnumerable<Vector3> GetLocalVoxels()
        {
            return RoomTemplate.LocalVoxels;
        }
    }
}
