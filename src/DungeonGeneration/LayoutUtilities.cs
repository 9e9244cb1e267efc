using System.Collections.Generic;
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// Conversions between world and grid positions, and checks for layout rooms and doors. The
    /// scale here is DungeonGenerator.voxelScale; both directions of a conversion must use the same
    /// value.
    /// </summary>
    public static class LayoutUtilities
    {
        /// <summary>
        /// Konvertiert eine Weltposition in eine Voxel-Gittposition
        /// </summary>
        public static Vector3 WorldToVoxelGrid(Vector3 worldPosition)
        {
            // Mathf.RoundToInt rounds halves to even. Example: with scale 4, world (6, 0, -10)
            // gives (1.5, 0, -2.5), which rounds to (2, 0, -2).
            return new Vector3(
                Mathf.RoundToInt(worldPosition.x / DungeonGenerator.voxelScale),
                Mathf.RoundToInt(worldPosition.y / DungeonGenerator.voxelScale),
                Mathf.RoundToInt(worldPosition.z / DungeonGenerator.voxelScale)
            );
        }

        /// <summary>
        /// Konvertiert eine Voxel-Gittposition in eine Weltposition
        /// </summary>
        public static Vector3 VoxelGridToWorld(Vector3 voxelPosition)
        {
            // Not rounded. A voxel position is its centre.
            return voxelPosition * DungeonGenerator.voxelScale;
        }

        /// <summary>
        /// Konvertiert eine Voxel-Gittergröße in eine Weltgröße
        /// </summary>
        public static Vector3 VoxelGridSizeToWorld(Vector3 voxelSize)
        {
            return voxelSize * DungeonGenerator.voxelScale;
        }

        /// <summary>
        /// Gibt die Grenzen eines Raums im Voxel-Gitter zurück
        /// </summary>
        public static Bounds GetVoxelGridBounds(RoomData roomData, Vector3 worldPosition, Quaternion rotation)
        {
            // A null room gives zero-size bounds at the origin.
            if (roomData == null) return new Bounds();

            Bounds worldBounds = roomData.bounds;
            Vector3 rotatedSize = rotation * worldBounds.center;

            Vector3 voxelCenter = WorldToVoxelGrid(worldPosition + rotatedSize);
            Vector3 rotatedExtent = rotation * worldBounds.size;
            // A rotation can flip the sign of size components, hence Abs. Example: size (4, 4, 8)
            // turned 90 degrees is (8, 4, -4), which becomes (2, 1, 1) voxels.
            Vector3 voxelSize = new Vector3(Mathf.Abs(rotatedExtent.x), Mathf.Abs(rotatedExtent.y), Mathf.Abs(rotatedExtent.z)) / DungeonGenerator.voxelScale;

            return new Bounds(voxelCenter, voxelSize);
        }

        /// <summary>
        /// Gibt alle Voxel-Positionen eines Raums im Gitter zurück
        /// </summary>
        public static List<Vector3> GetRoomVoxelPositions(RoomData roomData, Vector3 worldPosition, Quaternion rotation)
        {
            List<Vector3> voxelPositions = new List<Vector3>();

            if (roomData == null || roomData.LocalVoxels == null)
                return voxelPositions;

            // Quaternion math leaves small float errors, which WorldToVoxelGrid rounds away below.
            Matrix4x4 rotationMatrix = Matrix4x4.Rotate(rotation);

            foreach (var voxel in roomData.LocalVoxels)
            {
                // Rotiere den Offset basierend auf der Rotation des Raums
                Vector3 rotatedOffset = rotationMatrix.MultiplyPoint(voxel.position * DungeonGenerator.voxelScale);

                // Berechne die Weltposition des Voxels
                Vector3 worldVoxelPos = worldPosition + rotatedOffset;

                // Konvertiere zu Gitterposition
                Vector3 gridPos = WorldToVoxelGrid(worldVoxelPos);
                // Grid positions, so voxels of different rooms compare equal in sets.
                voxelPositions.Add(gridPos);
            }

            return voxelPositions;
        }

        /// <summary>
        /// Prüft, ob sich zwei Räume im Weltraum überlappen
        /// </summary>
        public static bool DoRoomsOverlap(RoomData roomA, Vector3 positionA, Quaternion rotationA,
                                        RoomData roomB, Vector3 positionB, Quaternion rotationB)
        {
            // Hole die Voxel-Positionen beider Räume
            List<Vector3> voxelsA = GetRoomVoxelPositions(roomA, positionA, rotationA);
            List<Vector3> voxelsB = GetRoomVoxelPositions(roomB, positionB, rotationB);

            // Prüfe auf Überschneidungen
            HashSet<Vector3> intersection = new HashSet<Vector3>(voxelsA);
            // Only a shared grid cell counts; rooms that just touch do not overlap.
            intersection.IntersectWith(voxelsB);

            return intersection.Count > 0;
        }

        /// <summary>
        /// Prüft, ob sich zwei Räume exakt an benachbarten Voxeln befinden
        /// </summary>
        public static bool AreRoomsAdjacent(RoomData roomA, Vector3 positionA, Quaternion rotationA,
                                          RoomData roomB, Vector3 positionB, Quaternion rotationB)
        {
            // Hole die Voxel-Positionen beider Räume
            List<Vector3> voxelsA = GetRoomVoxelPositions(roomA, positionA, rotationA);
            List<Vector3> voxelsB = GetRoomVoxelPositions(roomB, positionB, rotationB);

            // Finde tatsächlich benachbarte Voxel
            HashSet<Vector3> setA = new HashSet<Vector3>(voxelsA);
            HashSet<Vector3> setB = new HashSet<Vector3>(voxelsB);

            // Checks every pair, n times m. A distance of at most 1 matches face neighbours and
            // the same cell, but not diagonal ones (about 1.41), so overlapping rooms also count
            // as adjacent.
            foreach (Vector3 voxelA in setA)
            {
                foreach (Vector3 voxelB in setB)
                {
                    // Überprüfe, ob diese Voxel höchstens eine Einheit voneinander entfernt sind
                    if (Vector3.Distance(voxelA, voxelB) <= 1.0f)
                    {
                        return true; // Räume sind benachbart
                    }
                }
            }

            return false; // Keine direkte Nachbarschaft gefunden
        }

        /// <summary>
        /// Normalisiert eine Rotation auf 0, 90, 180 oder 270 Grad
        /// </summary>
        public static int NormalizeRotation(int rotation)
        {
            // Normalisiere auf 0-360 Grad
            rotation %= 360;
            // C# % keeps the sign, so negatives are shifted into 0..359 before rounding. Example:
            // -100 becomes 260, then 2.89 quarters, then 270. 350 rounds to 360, which becomes 0.
            if (rotation < 0) rotation += 360;

            // Runde auf das nächste Vielfache von 90
            return (Mathf.RoundToInt(rotation / 90.0f) * 90) % 360;
        }

        /// <summary>
        /// Gibt die nächsthöhere Rotation zurück (0→90→180→270→0)
        /// </summary>
        public static int GetNextRotation(int currentRotation)
        {
            // Expects a normalized input: 270 gives 0, and 450 gives 180.
            return (currentRotation + 90) % 360;
        }

        /// <summary>
        /// Rotiert einen Vektor um die Y-Achse
        /// </summary>
        public static Vector3 GetRotatedDirection(Vector3 direction, int rotation)
        {
            // Same turn as DungeonGeneratorUtils.RotateY, but computed with floats, so results are
            // close to whole numbers rather than exact.
            return Matrix4x4.Rotate(Quaternion.Euler(0, rotation, 0)).MultiplyVector(direction);
        }

        /// <summary>
        /// Rotiert eine Position um die Y-Achse
        /// </summary>
        public static Vector3 GetRotatedPosition(Vector3 position, int rotation)
        {
            return Matrix4x4.Rotate(Quaternion.Euler(0, rotation, 0)).MultiplyPoint(position);
        }

        /// <summary>
        /// Gibt die Weltposition des Zentrums eines Voxels zurück
        /// </summary>
        public static Vector3 GetVoxelCenter(Vector3 voxelPosition)
        {
            // A voxel position is its centre, so no half-voxel shift is added.
            return VoxelGridToWorld(voxelPosition);
        }

        /// <summary>
        /// Prüft, ob zwei Türen perfekt ausgerichtet sind
        /// </summary>
        public static bool AreDoorsAligned((Vector3 position, Vector3 direction) doorA,
                                         (Vector3 position, Vector3 direction) doorB)
        {
            // Prüfe, ob die Türen in entgegengesetzte Richtungen zeigen
            if (!Mathf.Approximately(Vector3.Dot(doorA.direction.normalized, doorB.direction.normalized), -1f))
            {
                // Only directions that are opposite within float tolerance pass.
                return false;
            }

            // Prüfe, ob der Endpunkt von Tür A dem Startpunkt von Tür B entspricht (und umgekehrt)
            Vector3 endA = doorA.position + doorA.direction * DungeonGenerator.voxelScale;
            // One voxel step along each door must land on the other door. Example: A at (0, 0, 0)
            // facing +X and B at (4, 0, 0) facing -X align with a scale of 4.
            Vector3 endB = doorB.position + doorB.direction * DungeonGenerator.voxelScale;

            // Compared as squared distance, so the limit is 0.0001.
            float epsilon = 0.01f; // Kleine Toleranz für Rundungsfehler

            bool sideAConnected = Mathf.Approximately((endA - doorB.position).sqrMagnitude, 0f) ||
                                 (endA - doorB.position).sqrMagnitude <= epsilon * epsilon;

            bool sideBConnected = Mathf.Approximately((endB - doorA.position).sqrMagnitude, 0f) ||
                                 (endB - doorA.position).sqrMagnitude <= epsilon * epsilon;

            return sideAConnected && sideBConnected;
        }

        /// <summary>
        /// Berechnet die korrekte Position und Rotation für einen neuen Raum basierend auf einer dokumentierten Zieltür.
        /// </summary>
        public static (bool success, Vector3 position, int rotation) CalculateRoomPlacementForDoorConnection(
            RoomData newRoomData,
            int newDoorIndex,
            Vector3 targetDoorWorldPos,
            Vector3 targetDoorWorldDir)
        {
            // On failure, success is false and position and rotation are zero; callers must check
            // success first.
            if (newRoomData == null || newDoorIndex < 0 || newDoorIndex >= newRoomData.Doors.Count)
            {
                return (false, Vector3.zero, 0);
            }

            // The door index refers to RoomData.Doors order.
            Door doorToAlign = newRoomData.Doors[newDoorIndex];

            // Bestimme die benötigte Rotation für die neue Raumtür, damit sie der Zieltür entgegengesetzt ist
            int requiredRoomRotation = CalculateRoomRotation(targetDoorWorldDir, doorToAlign);

            // Berechne die Weltposition des Voxels, der als Tür fungiert (mit der neuen Rotation)
            Vector3 newDoorVoxelRotatedPos = DungeonGeneratorUtils.GetVoxelWorldPos(doorToAlign.position, requiredRoomRotation);

            // Berechne die nötige Position des gesamten neuen Raums, damit die Türen verbunden sind
            // Raumposition = Zieltür-Position - Neue rotierte Raumtür-Position
            Vector3 newRoomPosition = WorldToVoxelGrid(targetDoorWorldPos - newDoorVoxelRotatedPos);

            // The position is in grid units (world divided by the scale and rounded), not world
            // units.
            return (true, newRoomPosition, requiredRoomRotation);
        }

        /// <summary>
        /// Berechnet die benötigte Rotation für einen neuen Raum, damit seine Tür
        /// exakt auf die Zieltür-Richtung passt.
        /// </summary>
        /// <param name="targetDirection">Die Richtung, zu der die neuen Raumtür zeigen soll (Richtung der existierenden Tür).</param>
        /// <param name="doorToRotate">Die Tür am neuen Raum, die ausgerichtet werden soll.</param>
        /// <returns>Die benötigte Rotation in Grad (0, 90, 180 oder 270)</returns>
        public static int CalculateRoomRotation(Vector3 targetDirection, Door doorToRotate)
        {
            // Direkter Aufruf der Implementierung in DungeonGeneratorUtils
            return (int)DungeonGeneratorUtils.GetRoomRotation(targetDirection, doorToRotate);
        }
    }
}
