/*
 * Defines an asset and the status it builds, which hides a pawn. The server adds a hiding lock on
 * the pawn's blackboard and triggers a poof effect. Each client swaps in a private copy of the
 * asset's material, and the owning client also shows an overlay. Deactivation reverses each of
 * these steps.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenuAttribute(fileName = "StatusInvisibiliy", menuName = "ZALVIFEN/Status/StatusInvisibiliy")]
    public class StatusInvisibiliySO : StatusSO
    {
        #region FX
        [Header("FX")]
        [SerializeField] public Material _invisibiliyMaterial;
        #endregion

        public override Status NewInstance(Pawn pawn)
        {
            return new StatusInvisibiliy(this, pawn);
        }
    }

    public class StatusInvisibiliy : Status
    {
        StatusInvisibiliySO _statusSO;
        Material _matInst;
        public StatusInvisibiliy(StatusInvisibiliySO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _pawn = pawn;

            _statusSO = statusSO;

        }

        public override void OnActivated(float duration, float timeRemaining)
        {
            base.OnActivated(duration, timeRemaining);
            if (_pawn.isServer)
            {
                // This is a counter, not a flag, so every activation adds one lock and its
                // deactivation removes exactly one.
                _pawn.Blackboard.IsHidingLocks++;
                _pawn.View.RpcSpawnMagicPoof();
            }
            if (_pawn.isClient)
            {
                // A new copy is made per activation and destroyed in OnDeactivated. Changes to it
                // never reach the shared asset material.
                _matInst = new Material(_statusSO._invisibiliyMaterial);
                _pawn.PawnMaterial.SetOverrideMaterial(_matInst);
                
                if (_pawn.isOwned)
                {
                    UIManager.Instance.uiGame.uiOverlayEffects.OnInvisibilityChanged(true);
                }
            }
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();
            if (_pawn.isServer)
            {
                _pawn.Blackboard.IsHidingLocks--;
                _pawn.View.RpcSpawnMagicPoof();
            }
            if (_pawn.isClient)
            {
                _pawn.PawnMaterial.RevertOverrideMaterial(_matInst);
                Object.Destroy(_matInst);

                if (_pawn.isOwned)
                {
                    UIManager.Instance.uiGame.uiOverlayEffects.OnInvisibilityChanged(false);
                }
            }
        }
    }
}
