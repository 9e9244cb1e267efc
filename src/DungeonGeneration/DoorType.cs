/*
 * A ScriptableObject asset, created from the editor's asset menu, that marks a door as sitting in
 * the ceiling, floor or outer wall and lists the room prefabs allowed to cap it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DungeonGeneration
{
    [CreateAssetMenu(fileName = "DoorType", menuName = "DMDungeonGenerator/Create Door Type", order = 2)]
    public class DoorType : ScriptableObject
    {
        [Header("Orientation")]
        [Tooltip("The door sits in the ceiling and leads up")]
        public bool isTop;

        [Tooltip("The door sits in the floor and leads down")]
        public bool isBottom;

        [Tooltip("The door faces the outside of the dungeon, the door of the connected room is preferred for placing the door prefab")]
        public bool isExterior;

        /// <summary>
        /// Initialized so a newly created asset starts with an empty list rather than null.
        /// </summary>
        [Header("Capping")]
        [Tooltip("Rooms that may cap an unconnected door of this type. Empty = any room")]
        public List<GameObject> compatibleDeadEndRooms = new List<GameObject>();
    }
}
