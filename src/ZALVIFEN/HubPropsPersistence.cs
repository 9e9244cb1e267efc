/*
 * Records the idle props lying in the hub area in the save manager, and later spawns them again on
 * the server. SaveHubProps walks every NetworkPuppetProp in the scene and filters each one through
 * ShouldSave. For each prop it keeps, it writes the asset id, position, rotation and custom data
 * under numbered keys, then writes the count last. RestoreHubProps runs at most once per
 * component, reads the count and respawns each entry through the GameManager; Start calls it only
 * while the server is active. The numbering and the count have to stay the same in both methods
 * for entries to load.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Saves the loose props lying in the hub (brought back from dungeons) and spawns them again next session.
    /// </summary>
    public class HubPropsPersistence : MonoBehaviour
    {
        /// <summary>
        /// Keys are built from this prefix, a dot and the entry index, for example HUB.PROPS.3.POS.
        /// The total is stored under HUB.PROPS.COUNT.
        /// </summary>
        private const string SAVE_KEY_PREFIX = "HUB.PROPS";

        [Header("Hub Area")]
        [Tooltip("Area of the hub, local to this transform")]
        [SerializeField] private Bounds hubArea = new Bounds(Vector3.zero, new Vector3(60f, 20f, 60f));
        /// <summary>
        /// Caps the entries written per save; props past the cap are not saved, and a cap of zero
        /// writes a count of 0.
        /// </summary>
        [SerializeField, Min(0)] private int maxSavedProps = 100;

        /// <summary>
        /// Set before any entry is read, so a second call never spawns the props twice.
        /// </summary>
        private bool _restored;

        private void Start()
        {
            if (NetworkServer.active)
            {
                RestoreHubProps();
            }
        }

        public bool IsInHub(Vector3 worldPosition)
        {
            // Converts the point to local space first, so the box test still holds when the hub
            // object is rotated or scaled.
            return hubArea.Contains(transform.InverseTransformPoint(worldPosition));
        }

        public void SaveHubProps()
        {
            if (!Service.Get(out SaveManager save))
            {
                return;
            }

            // Fetched once, outside the loop, so every prop is checked against the same list of
            // rooms.
            var roomPersistences = FindObjectsByType<RoomPersistence>(FindObjectsSortMode.None);
            int count = 0;
            foreach (NetworkPuppetProp prop in FindObjectsByType<NetworkPuppetProp>(FindObjectsSortMode.None))
            {
                if (count >= maxSavedProps)
                {
                    break;
                }

                if (!ShouldSave(prop, roomPersistences))
                {
                    continue;
                }

                // Uses count rather than a loop index, so saved entries are numbered 0 to count-1
                // with no gaps even when props are skipped.
                string prefix = $"{SAVE_KEY_PREFIX}.{count}";
                save.SetString(prefix + ".ASSET", PropPersistence.AssetIdToString(prop.netIdentity.assetId));
                save.SetString(prefix + ".POS", PropPersistence.VectorToString(prop.transform.position));
                save.SetString(prefix + ".ROT", PropPersistence.QuaternionToString(prop.transform.rotation));
                PropPersistence.TrySerializeCustomPropData(prefix, prop);
                count++;
            }

            // Written after the entries. Restore only reads indices below this count, so keys left
            // over from a larger earlier save are ignored.
            save.SetInt(SAVE_KEY_PREFIX + ".COUNT", count);
        }

        [Server]
        public void RestoreHubProps()
        {
            if (_restored || GameManager.Instance == null || !Service.Get(out SaveManager save))
            {
                return;
            }

            _restored = true;
            // With no count key there is nothing to load, and _restored stays true so restore does
            // not try again.
            if (!save.TryGetInt(SAVE_KEY_PREFIX + ".COUNT", out int count))
            {
                return;
            }

            for (int i = 0; i < count; i++)
            {
                string prefix = $"{SAVE_KEY_PREFIX}.{i}";
                // An entry is skipped if its asset id is missing, cannot be parsed, or is unknown
                // to the GameManager; the entries after it still load.
                if (!save.TryGetString(prefix + ".ASSET", out string assetText) || !PropPersistence.TryParseAssetId(assetText, out uint assetId)
                    || !GameManager.Instance.TryGetNetworkPrefabFromAssetId(assetId, out NetworkIdentity prefab))
                {
                    continue;
                }

                save.TryGetString(prefix + ".POS", out string positionText);
                save.TryGetString(prefix + ".ROT", out string rotationText);
                PropPersistence.TryParseVector(positionText, out Vector3 position);
                if (!PropPersistence.TryParseQuaternion(rotationText, out Quaternion rotation))
                {
                    rotation = Quaternion.identity;
                }

                GameObject spawned = GameManager.SpawnNetworkPrefab(prefab, position, rotation, false);
                if (spawned != null && spawned.TryGetComponent(out NetworkPuppetProp prop))
                {
                    // Custom data is read under the same prefix that SaveHubProps wrote it with.
                    PropPersistence.TryDeserializeCustomPropData(prefix, prop);
                }
            }
        }

        private bool ShouldSave(NetworkPuppetProp prop, RoomPersistence[] roomPersistences)
        {
            // A prop with no network asset id cannot be respawned from a prefab, so it is not
            // saved.
            if (prop == null || !prop.Persistable || prop.netIdentity == null || prop.netIdentity.assetId == 0)
            {
                return false;
            }

            // Held and stored props are saved with their owner; room and fixed objects save themselves.
            if (prop.CurrentState.state != PropState.Idle || !IsInHub(prop.transform.position) || prop.TryGetComponent(out PersistNetworkObject _))
            {
                return false;
            }

            // A prop tracked by any room's persistence is left to that room to save.
            foreach (RoomPersistence roomPersistence in roomPersistences)
            {
                if (roomPersistence.Tracks(prop.gameObject))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
