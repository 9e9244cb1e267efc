/*
 * Defines an asset and the status it builds, which silences a pawn. The server raises the pawn's
 * silenced lock count. On the local player's peer, walking and sprinting slow down, an overlay
 * appears, and a looping sound plus an optional FMOD snapshot start. Deactivation undoes each part
 * under the same conditions.
 */
using FMOD.Studio;
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenuAttribute(fileName = "StatusSilenced", menuName = "ZALVIFEN/Status/StatusSilenced")]
    public class StatusSilencedSO : StatusSO
    {
        #region Properties

        [Header("Config")]
        [SerializeField] public float slowAmount = 0.5f;
        #endregion

        #region Fx
        [Header("Fx")]
        [SerializeField] public FMODUnity.EventReference loopSfxEvent = default;
        [SerializeField] public FMODUnity.EventReference snapshotEvent = default;
        #endregion

        public override Status NewInstance(Pawn pawn)
        {
            return new StatusSilenced(this, pawn);
        }
    }

    public class StatusSilenced : Status
    {
        StatusSilencedSO _statusSO;
        EventInstance _loopInstance;
        /// <summary>
        /// Stays invalid when the asset leaves snapshotEvent unset.
        /// </summary>
        EventInstance _snapshotInstance;
        public StatusSilenced(StatusSilencedSO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _pawn = pawn;

            _statusSO = statusSO;
        }

        public override void OnActivated(float duration, float timeRemaining)
        {
            base.OnActivated(duration, timeRemaining);
            if (_pawn.isServer)
            {
                // This counter is matched by the decrement in OnDeactivated.
                _pawn.SilencedLocks++;
            }
            if (_pawn.isClient && _pawn.isLocalPlayer)
            {
                // The null-conditional chain yields null if any link is missing. The slow is then
                // skipped here and in OnDeactivated.
                var movementComponent = _pawn.ControllerStateMachine?.MoveJumpState?.MovementComponent;
                if (movementComponent != null)
                {
                    movementComponent.AdditiveSprintSpeed -= _statusSO.slowAmount;
                    movementComponent.AdditiveWalkSpeed -= _statusSO.slowAmount;
                }

                UIManager.Instance.uiGame.uiOverlayEffects.OnSilencedChanged(true);

                if (!_loopInstance.isValid())
                {
                    // Created and started through the runtime manager, with no position or parent
                    // transform passed.
                    _loopInstance = FMODUnity.RuntimeManager.CreateInstance(_statusSO.loopSfxEvent);
                    _loopInstance.start();
                }
                // An unset snapshot reference is skipped, which makes the snapshot optional for
                // each asset.
                if(!_snapshotInstance.isValid() && !_statusSO.snapshotEvent.IsNull)
                {
                    _snapshotInstance = FMODUnity.RuntimeManager.CreateInstance(_statusSO.snapshotEvent);
                    _snapshotInstance.start();
                }
            }
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();
            if (_pawn.isServer)
            {
                _pawn.SilencedLocks--;
            }
            if (_pawn.isClient && _pawn.isLocalPlayer)
            {
                var movementComponent = _pawn.ControllerStateMachine?.MoveJumpState?.MovementComponent;
                if (movementComponent != null)
                {
                    movementComponent.AdditiveSprintSpeed += _statusSO.slowAmount;
                    movementComponent.AdditiveWalkSpeed += _statusSO.slowAmount;
                }

                UIManager.Instance.uiGame.uiOverlayEffects.OnSilencedChanged(false);

                if (_loopInstance.isValid())
                {
                    _loopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    _loopInstance.release();
                }
                if (_snapshotInstance.isValid())
                {
                    _snapshotInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    _snapshotInstance.release();
                }
            }
        }
    }
}
