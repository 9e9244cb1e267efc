/*
 * Spawns a networked hitbox at the pawn's position when the status ends, so the effect fires on
 * deactivation rather than on application. The hitbox is spawned on the server only.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class StatusExplode : Status
    {
        StatusExplodeSO _statusExplodeSO;

        public StatusExplode(StatusExplodeSO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _pawn = pawn;

            _statusExplodeSO = statusSO;
        }

        public override void OnActivated(float duration, float timeRemaining)
        {
            base.OnActivated(duration, timeRemaining);
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();
            if (_pawn.isServer)
            {
                HitboxBase vfxInstance = GameManager.SpawnNetworkPrefab(_statusExplodeSO.hitboxPrefab.GetComponent<NetworkIdentity>(), _pawn.transform.position, _pawn.transform.rotation, true).GetComponent<HitboxBase>();
                // The hitbox is owned by this pawn, and allowSelfHit lets it strike that same
                // pawn.
                vfxInstance.owner = _pawn.netIdentity;
                vfxInstance.allowSelfHit = true;
                // A damage of 0 in the asset leaves the prefab's own damage value in place.
                if (_statusExplodeSO.damage != 0)
                {
                    vfxInstance.Networkdamage = _statusExplodeSO.damage;
                }
            }
        }
    }
}
