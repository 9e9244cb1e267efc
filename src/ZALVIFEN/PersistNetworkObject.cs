/*
 * Saves and restores the object on the server through the SaveManager service, under keys starting
 * with PERSIST.<key>. It stores an active flag, position and rotation strings when
 * persistTransform is set, and prop data when a NetworkPuppetProp is present. Restore runs in
 * OnStartServer, and SaveState has to be called from elsewhere. The ACTIVE entry acts as the
 * marker: without it, nothing is restored.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// A networked object of the hub that keeps its place, whether it is still there, and its prop data across sessions.
    /// </summary>
    public class PersistNetworkObject : NetworkBehaviour
    {
        [Header("Persistence")]
        [Tooltip("Save key, unique among persistent objects. Empty = the GameObject's name")]
        [SerializeField] private string persistenceKey;
        [SerializeField] private bool persistTransform = true;

        /// <summary>
        /// With no key set, objects sharing a name share all of their save entries.
        /// </summary>
        public string PersistenceKey => string.IsNullOrEmpty(persistenceKey) ? gameObject.name : persistenceKey;

        /// <summary>
        /// Example: key Chest gives PERSIST.Chest.ACTIVE, PERSIST.Chest.POS and PERSIST.Chest.ROT.
        /// </summary>
        private string KeyPrefix => $"PERSIST.{PersistenceKey}";

        public override void OnStartServer()
        {
            base.OnStartServer();
            RestoreState();
        }

        [Server]
        public void SaveState()
        {
            if (!Service.Get(out SaveManager save))
            {
                return;
            }

            // Uses activeSelf, so an object hidden only by an inactive parent is still saved as
            // active.
            save.SetInt(KeyPrefix + ".ACTIVE", gameObject.activeSelf ? 1 : 0);
            if (persistTransform)
            {
                save.SetString(KeyPrefix + ".POS", PropPersistence.VectorToString(transform.position));
                save.SetString(KeyPrefix + ".ROT", PropPersistence.QuaternionToString(transform.rotation));
            }

            if (TryGetComponent(out NetworkPuppetProp prop))
            {
                PropPersistence.TrySerializeCustomPropData(KeyPrefix, prop);
            }
        }

        [Server]
        public void RestoreState()
        {
            // An object that was never saved keeps its scene placement and state.
            if (!Service.Get(out SaveManager save) || !save.TryGetInt(KeyPrefix + ".ACTIVE", out int active))
            {
                return;
            }

            // The transform is applied only if both strings are present and parse; if either
            // fails, position and rotation both stay as they are.
            if (persistTransform
                && save.TryGetString(KeyPrefix + ".POS", out string positionText) && PropPersistence.TryParseVector(positionText, out Vector3 position)
                && save.TryGetString(KeyPrefix + ".ROT", out string rotationText) && PropPersistence.TryParseQuaternion(rotationText, out Quaternion rotation))
            {
                transform.SetPositionAndRotation(position, rotation);
            }

            if (TryGetComponent(out NetworkPuppetProp prop))
            {
                PropPersistence.TryDeserializeCustomPropData(KeyPrefix, prop);
            }

            // Runs last, after the transform and prop data are applied. Restore only ever
            // deactivates; it never activates the object.
            if (active == 0)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
