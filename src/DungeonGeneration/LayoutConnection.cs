/*
 * Stores one meeting of two doors as indices into a layout's room list and into each room's doors,
 * together with lock, key and approach-side flags. Clone copies all seven fields into a new
 * object, and Involves tests either end.
 */
using ZALVIFEN;

namespace DungeonGeneration
{
    /// <summary>
    /// Two doors of a layout's rooms that meet, by room and door index.
    /// </summary>
    [System.Serializable]
    public class LayoutConnection
    {
        public int roomAIndex;
        public int doorAIndex;
        public int roomBIndex;
        public int doorBIndex;

        public bool isLocked;
        public bool needsKey;
        public ApproachSide approachSide = ApproachSide.Both;

        public LayoutConnection()
        {
        }

        public LayoutConnection(int roomAIndex, int doorAIndex, int roomBIndex, int doorBIndex)
        {
            this.roomAIndex = roomAIndex;
            this.doorAIndex = doorAIndex;
            this.roomBIndex = roomBIndex;
            this.doorBIndex = doorBIndex;
        }

        public LayoutConnection Clone()
        {
            return new LayoutConnection(roomAIndex, doorAIndex, roomBIndex, doorBIndex)
            {
                isLocked = isLocked,
                needsKey = needsKey,
                approachSide = approachSide
            };
        }

        /// <summary>
        /// Either end can match, so (1, 3, 2, 0) involves room 2 door 0 as well as room 1 door 3.
        /// </summary>
        public bool Involves(int roomIndex, int doorIndex)
        {
            return (roomAIndex == roomIndex && doorAIndex == doorIndex) || (roomBIndex == roomIndex && doorBIndex == doorIndex);
        }
    }
}
