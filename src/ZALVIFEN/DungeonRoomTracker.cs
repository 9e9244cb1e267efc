using UnityEngine;
using System;
using System.Linq;
using DungeonGeneration;
using Mirror;

namespace ZALVIFEN
{
    /// <summary>
    /// Tracks which dungeon room a GameObject is currently in.
    /// Works for players, enemies, items, or any other gameplay objects.
    /// Provides events for enter/exit and exposes current room reference.
    /// </summary>
    public class DungeonRoomTracker : MonoBehaviour
    {
        /// <summary>
        /// Checks run at most once per roomCheckInterval seconds, e.g. every 0.1 s. An interval of
        /// zero or less checks every frame.
        /// </summary>
        [Header("Room Tracking")]
        [SerializeField] private float roomCheckInterval = 0.1f; // How often to check position (for performance)
        [SerializeField] private bool enableDebugLogging = false;

        [Header("Current State")]
        [SerializeField, ReadOnly] private RoomData currentRoom = null;

        // Public properties
        public RoomData CurrentRoom => currentRoom;

        // Events for room transitions
        public event Action<RoomData> OnRoomEntered;
        public event Action<RoomData> OnRoomExited;
        public event Action<bool> OnIsOutsideChanged;

        // Internal tracking
        private float lastRoomCheckTime = 0f;
        private bool isOutside = false;

        private void Update()
        {
            // Throttle room checks for performance
            if (Time.time - lastRoomCheckTime >= roomCheckInterval)
            {
                // The timestamp moves on even when the check returns early, so a skipped check
                // still waits a full interval.
                CheckRoomAtCurrentPosition();
                lastRoomCheckTime = Time.time;
            }
        }

        /// <summary>
        /// Checks which room this object is currently in and fires events if it changed
        /// </summary>
        private void CheckRoomAtCurrentPosition()
        {
            // Only track while a dungeon is being played
            if (DungeonManager.Instance == null || DungeonManager.Instance.CurrentDungeonState != DungeonManager.DungeonState.Playing)
            {
                // While not Playing, currentRoom and isOutside keep their last values and no exit
                // event fires.
                return;
            }

            // Get current room at this position
            RoomData newRoom = DungeonManager.Instance.Generator.GetRoomAtPosition(transform.position);

            // Check if room changed
            if (newRoom != currentRoom)
            {
                // Store old room for exit event
                RoomData previousRoom = currentRoom;

                // Update current room
                currentRoom = newRoom;

                if (enableDebugLogging)
                {
                    Debug.Log($"[DungeonRoomTracking] {gameObject.name}: Room changed from " +
                             $"{(previousRoom != null ? previousRoom.name : "none")} to " +
                             $"{(newRoom != null ? newRoom.name : "none")}");
                }

                // Fire exit event for previous room
                if (previousRoom != null)
                {
                    // Exit fires before enter, so handlers see the old room left before the new
                    // one is entered.
                    OnRoomExited?.Invoke(previousRoom);
                }

                // Fire enter event for new room
                if (newRoom != null)
                {
                    OnRoomEntered?.Invoke(newRoom);
                }

                // Fire outdoor/indoor boolean events
                if (newRoom == null && !isOutside)
                {
                    // Just went outdoors
                    isOutside = true;
                    // isOutside starts false and currentRoom starts null, so an object that starts
                    // outside every room sees no change and gets no true here until it has entered
                    // a room and left it.
                    OnIsOutsideChanged?.Invoke(true);
                }
                else if (newRoom != null && isOutside)
                {
                    // Just entered a room
                    isOutside = false;
                    OnIsOutsideChanged?.Invoke(false);
                }
            }
        }

        private void OnDestroy()
        {
            // Clean up events
            OnRoomEntered = null;
            OnRoomExited = null;
        }

        /// <summary>
        /// Draws the current room bounds for debugging in the scene view
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            // Shows only the room from the last check, which can be up to one interval old.
            if (currentRoom != null)
            {
                // Draw room bounds
                Gizmos.color = Color.green;
                Gizmos.DrawWireCube(currentRoom.bounds.center, currentRoom.bounds.size);

                // Draw line from object to room center
                Gizmos.color = Color.yellow;
                Gizmos.DrawLine(transform.position, currentRoom.bounds.center);
            }
        }
    }
}
