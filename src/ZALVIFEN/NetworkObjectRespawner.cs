/*
 * Makes a server object replace itself. It stores the pose the object had when the server started
 * it. When the server stops it, a new copy of the same prefab, looked up by asset id through
 * GameManager, is spawned at that stored pose.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class NetworkObjectRespawner : NetworkBehaviour
    {
        Vector3 spawnPosition;
        Quaternion spawnRotation;

        public override void OnStartServer()
        {
            base.OnStartServer();
            spawnPosition = transform.position;
            spawnRotation = transform.rotation;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();

            if (netIdentity == null)
            {
                Debug.Log("[NetworkObjectRespawner] NetworkIdentity is null");
                return;
            }

            // Without a registered prefab for this asset id, nothing is respawned.
            if (!GameManager.Instance.TryGetNetworkPrefabFromAssetId(netIdentity.assetId, out NetworkIdentity prefab))
            {
                Debug.LogWarning($"[NetworkObjectRespawner] No prefab found with assetId {netIdentity.assetId}");
                return;
            }

            GameManager.SpawnNetworkPrefab(prefab, spawnPosition, spawnRotation);
        }
    }
}
