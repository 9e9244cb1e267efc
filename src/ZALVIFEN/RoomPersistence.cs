/*
 * ApplyPersistence maps each slot index of the room's networkSpawnables to the instance spawned
 * for it. On the server it then restores each instance from the save: those saved as gone are
 * destroyed, the rest are moved and given their prop data. SaveAll writes state back under keys of
 * the form ROOM.<key>.<index>.STATE, .POS and .ROT. Tracks answers whether an object is one of
 * this room's. Because keys use slot indices, the order of networkSpawnables must stay the same
 * between saving and loading.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Keeps a room's networked spawnables as the players left them: which are gone, where the rest lie and their prop data.
    /// Spawnables are keyed by their index in the room's GameplayRoom.networkSpawnables.
    /// </summary>
    [RequireComponent(typeof(GameplayRoom))]
    public class RoomPersistence : MonoBehaviour
    {
        [Header("Persistence")]
        [Tooltip("Save key of this room, unique among persistent rooms. Empty = the GameObject's name")]
        [SerializeField] private string roomKey;
        /// <summary>
        /// When false, positions and rotations are neither written nor read; only presence and prop
        /// data persist.
        /// </summary>
        [SerializeField] private bool persistTransforms = true;

        /// <summary>
        /// Filled by ApplyPersistence; Restore removes the entries whose instances it destroys.
        /// </summary>
        private readonly Dictionary<int, GameObject> _spawnedByIndex = new Dictionary<int, GameObject>();

        public string RoomKey => string.IsNullOrEmpty(roomKey) ? gameObject.name : roomKey;

        public bool Tracks(GameObject instance)
        {
            // ContainsValue scans every entry, so this is linear in the number of tracked
            // spawnables.
            return instance != null && _spawnedByIndex.ContainsValue(instance);
        }

        /// <summary>
        /// Called after the room spawned its objects: remembers them and restores their saved state.
        /// </summary>
        public void ApplyPersistence(Dictionary<GameObject, GameObject> sourceToInstance)
        {
            // Cleared first, so a repeated call forgets earlier instances even when it then
            // returns early.
            _spawnedByIndex.Clear();
            GameplayRoom room = GetComponent<GameplayRoom>();
            if (room == null || sourceToInstance == null)
            {
                return;
            }

            for (int i = 0; i < room.networkSpawnables.Length; i++)
            {
                // Slots with no spawned instance leave gaps in the keys, e.g. indices 0 and 2
                // tracked but not 1.
                GameObject source = room.networkSpawnables[i].instanceObj;
                if (source != null && sourceToInstance.TryGetValue(source, out GameObject instance) && instance != null)
                {
                    _spawnedByIndex[i] = instance;
                }
            }

            // The index map is built on every peer, but restoring runs only on the server with a
            // SaveManager registered.
            if (!NetworkServer.active || !Service.Get(out SaveManager save))
            {
                return;
            }

            // Iterates a copy because Restore may remove the current entry, and changing a
            // Dictionary while enumerating it throws.
            foreach (KeyValuePair<int, GameObject> pair in new List<KeyValuePair<int, GameObject>>(_spawnedByIndex))
            {
                Restore(save, pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Writes the state of every spawnable of the room to the save.
        /// </summary>
        public void SaveAll()
        {
            if (!Service.Get(out SaveManager save))
            {
                return;
            }

            foreach (KeyValuePair<int, GameObject> pair in _spawnedByIndex)
            {
                // Example: room key "Hall" and index 3 give "ROOM.Hall.3".
                string prefix = GetKeyPrefix(pair.Key);
                GameObject instance = pair.Value;
                NetworkPuppetProp prop = instance != null ? instance.GetComponent<NetworkPuppetProp>() : null;

                // A prop somebody carries away is saved with them, not with the room.
                bool present = instance != null && (prop == null || prop.CurrentState.state == PropState.Idle);
                // 1 means present and 0 means gone. A destroyed instance or a non-idle prop saves
                // 0, and the next ApplyPersistence on the server destroys that slot's instance.
                save.SetInt(prefix + ".STATE", present ? 1 : 0);
                if (!present)
                {
                    continue;
                }

                // When the object is absent, the earlier POS and ROT keys are left as they were;
                // only STATE marks it gone.
                if (persistTransforms)
                {
                    save.SetString(prefix + ".POS", PropPersistence.VectorToString(instance.transform.position));
                    save.SetString(prefix + ".ROT", PropPersistence.QuaternionToString(instance.transform.rotation));
                }

                if (prop != null)
                {
                    PropPersistence.TrySerializeCustomPropData(prefix, prop);
                }
            }
        }

        private void Restore(SaveManager save, int index, GameObject instance)
        {
            string prefix = GetKeyPrefix(index);
            // A missing STATE key means the slot was never saved, so the instance keeps its
            // spawned state.
            if (!save.TryGetInt(prefix + ".STATE", out int state))
            {
                return;
            }

            if (state == 0)
            {
                // Removed from the map before destroying, so Tracks and later SaveAll calls no
                // longer see this index and do not write it again.
                _spawnedByIndex.Remove(index);
                NetworkServer.Destroy(instance);
                return;
            }

            // The pose is applied only if both strings exist and both parse; otherwise the
            // instance keeps its spawn position and rotation.
            if (persistTransforms
                && save.TryGetString(prefix + ".POS", out string positionText) && PropPersistence.TryParseVector(positionText, out Vector3 position)
                && save.TryGetString(prefix + ".ROT", out string rotationText) && PropPersistence.TryParseQuaternion(rotationText, out Quaternion rotation))
            {
                instance.transform.SetPositionAndRotation(position, rotation);
            }

            if (instance.TryGetComponent(out NetworkPuppetProp prop))
            {
                PropPersistence.TryDeserializeCustomPropData(prefix, prop);
            }
        }

        private string GetKeyPrefix(int index)
        {
            // RoomKey falls back to the GameObject name, so two unnamed-key rooms with the same
            // object name share save entries.
            return $"ROOM.{RoomKey}.{index}";
        }
    }
}
