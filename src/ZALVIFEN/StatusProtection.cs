/*
 * Defines an asset and the status it builds, which shields a pawn. While active, the server raises
 * a protected lock count on the pawn's hurtbox and lowers it on deactivation. Clients, including a
 * host, show an attached VFX and play a sound. OnConsumed lets server code end the status early:
 * it notifies clients through the hurtbox, then removes the status.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenuAttribute(fileName = "StatusProtection", menuName = "ZALVIFEN/Status/StatusProtection")]
    public class StatusProtectionSO : StatusSO
    {
        #region FX
        [Header("FX")]
        [SerializeField] public GameObject protectionVFX = null;
        [SerializeField] public FMODUnity.EventReference protectionSfx = default;
        #endregion

        public override Status NewInstance(Pawn pawn)
        {
            return new StatusProtection(this, pawn);
        }
    }

    public class StatusProtection : Status
    {
        StatusProtectionSO _statusSO;
        GameObject _vfxInstance;

        public StatusProtection(StatusProtectionSO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _statusSO = statusSO;
            // This writes to the shared asset each time an instance is built, so the change holds
            // for every later use of that asset.
            statusSO.singleInstance = false;
        }

        public override void OnActivated(float duration, float timeRemaining)
        {
            base.OnActivated(duration, timeRemaining);

            if (_pawn.isServer)
            {
                // The lock is counter-based. Each activation is matched by one decrease in
                // OnDeactivated.
                _pawn.Hurtbox.SvIncreaseProtectedLocks();
            }

            // We want to display vfx and sfx on both the client AND the host
            if (_pawn.isClient)
            {
                _vfxInstance = VfxManager.Instance.SpawnVfx(_statusSO.protectionVFX, _pawn.transform.position, _pawn.transform.rotation, _pawn.transform);
                if (Service.Get<AudioManager>(out var audioManager))
                {
                    audioManager.PlayEvent(_statusSO.protectionSfx, _pawn.transform.position);
                }
            }
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();
            if (_pawn.isServer)
            {
                _pawn.Hurtbox.SvDecreaseProtectedLocks();
            }

            if (_pawn.isClient)
            {
                if (_vfxInstance != null)
                {
                    VfxManager.Instance.DespawnVfx(_vfxInstance);
                }
            }
        }

        public void OnConsumed()
        {
            if (_pawn.isServer)
            {
                // The client notification goes out before removal, while the status is still
                // registered.
                _pawn.Hurtbox.RpcOnProtectionConsumed();

                // Removal goes through PawnStatus instead of calling OnDeactivated directly.
                _pawn.PawnStatus.RemoveStatus(this);
            }
        }
    }
}
