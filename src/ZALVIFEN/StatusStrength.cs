/*
 * Defines an asset and the status it builds, which raises a pawn's grab force. Activation passes
 * additiveStrength to GrabInteractions.ModifyForce, and deactivation passes the negated value: 20,
 * then -20. Clients also show an attached VFX while the status is active.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenuAttribute(fileName = "StatusStrength", menuName = "ZALVIFEN/Status/StatusStrength")]
    public class StatusStrengthSO : StatusSO
    {
        #region Properties
        [Space(10)]
        [SerializeField] public float additiveStrength = 20;
        #endregion

        #region FX
        [Header("FX")]
        [SerializeField] public GameObject vfxPrefab = null;
        #endregion

        public override Status NewInstance(Pawn pawn)
        {
            return new StatusStrength(this, pawn);
        }
    }

    public class StatusStrength : Status
    {
        StatusStrengthSO _statusStrengthSO;
        /// <summary>
        /// Set only on clients. It is despawned in OnDeactivated under the same isClient test.
        /// </summary>
        GameObject _vfxInstance;

        public StatusStrength(StatusStrengthSO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _pawn = pawn;

            _statusStrengthSO = statusSO;
        }

        public override void OnActivated(float duration, float timeRemaining)
        {
            base.OnActivated(duration, timeRemaining);
            // There is no network-role check here, so every peer that activates the status applies
            // the change. The VFX below is limited to clients.
            _pawn.GrabInteractions.ModifyForce(_statusStrengthSO.additiveStrength);
            if (_pawn.isClient)
            {
                _vfxInstance = VfxManager.Instance.SpawnVfx(_statusStrengthSO.vfxPrefab, _pawn.transform.position, _pawn.transform.rotation, _pawn.transform);
            }
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();
            _pawn.GrabInteractions.ModifyForce(-_statusStrengthSO.additiveStrength);
            if (_pawn.isClient)
            {
                VfxManager.Instance.DespawnVfx(_vfxInstance);
            }
        }
    }
}
