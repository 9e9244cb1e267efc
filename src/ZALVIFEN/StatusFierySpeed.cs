/*
 * Defines an asset and the status it builds, which raises movement speed for a while. On
 * activation, the local player's movement component gets the walk and sprint bonuses added. Every
 * client also spawns an attached VFX and plays a start sound and a looping sound. Deactivation
 * subtracts the same bonuses under the same conditions and tears down the VFX and the loop.
 * Because changes are added and later subtracted, the bonus combines with other additive modifiers
 * instead of overwriting them.
 */
using FMOD.Studio;
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "StatusFierySpeed", menuName = "ZALVIFEN/Status/StatusFierySpeed")]
    public class StatusFierySpeedSO : StatusSO
    {
        #region Properties
        [Space(10)]
        [SerializeField] public float additiveWalkSpeed = 1;
        [SerializeField] public float additiveSprintSpeed = 2;
        #endregion

        #region Fx Properties
        [Header("FX")]
        [SerializeField] public GameObject vfxPrefab = null;
        #endregion

        #region Sfx Properties
        [Header("SFX")]
        [SerializeField] public FMODUnity.EventReference sfxStart = default;
        [SerializeField] public FMODUnity.EventReference sfxLoop = default;
        #endregion


        /// <summary>
        /// Each call builds a new runtime instance bound to one pawn. The asset keeps the shared
        /// settings.
        /// </summary>
        public override Status NewInstance(Pawn pawn)
        {
            return new StatusFierySpeed(this, pawn);
        }
    }

    public class StatusFierySpeed : Status
    {
        StatusFierySpeedSO _statusFierySpeedSO;

        GameObject _vfxInstance;
        /// <summary>
        /// A default FMOD handle is invalid. The isValid checks rely on this to tell whether a loop
        /// is playing.
        /// </summary>
        EventInstance _sfxLoopInstance;
        public StatusFierySpeed(StatusFierySpeedSO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _pawn = pawn;

            _statusFierySpeedSO = statusSO;
        }

        public override void OnActivated(float duration, float timeRemaining)
        {
            base.OnActivated(duration, timeRemaining);
            // The bonus is applied only on the local player's peer. OnDeactivated uses the
            // identical condition, so each addition is paired with one subtraction.
            if (_pawn.isClient && _pawn.isLocalPlayer)
            {
                var controllerStateMachine = _pawn.ControllerStateMachine;
                var moveJumpState = controllerStateMachine?.MoveJumpState;
                // If the state machine or the move-jump state is missing, the bonus is skipped.
                // The same null check then skips the later subtraction.
                if (moveJumpState != null)
                {
                    moveJumpState.MovementComponent.AdditiveWalkSpeed += _statusFierySpeedSO.additiveWalkSpeed;
                    moveJumpState.MovementComponent.AdditiveSprintSpeed += _statusFierySpeedSO.additiveSprintSpeed;
                }
            }

            if (_pawn.isClient)
            {
                _vfxInstance = VfxManager.Instance.SpawnVfx(_statusFierySpeedSO.vfxPrefab, _pawn.transform.position, _pawn.transform.rotation, _pawn.transform);

                if (Service.Get<AudioManager>(out var audioManager))
                {
                    audioManager.PlayEvent(_statusFierySpeedSO.sfxStart, _pawn.transform.position, 1, true, _pawn.transform);
                    // Prevents a second loop if the instance is activated again while its loop
                    // handle is still valid.
                    if (!_sfxLoopInstance.isValid())
                    {
                        _sfxLoopInstance = audioManager.PlayLoopingEvent(_statusFierySpeedSO.sfxLoop, _pawn.transform.position, 1, true, _pawn.transform);
                    }
                }
            }
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();
            if (_pawn.isClient && _pawn.isLocalPlayer)
            {
                var controllerStateMachine = _pawn.ControllerStateMachine;
                var moveJumpState = controllerStateMachine?.MoveJumpState;
                if (moveJumpState != null)
                {
                    moveJumpState.MovementComponent.AdditiveWalkSpeed -= _statusFierySpeedSO.additiveWalkSpeed;
                    moveJumpState.MovementComponent.AdditiveSprintSpeed -= _statusFierySpeedSO.additiveSprintSpeed;
                }
            }

            if (_pawn.isClient)
            {
                VfxManager.Instance.DespawnVfx(_vfxInstance);

                // The loop is stopped with a fade-out and then released, so FMOD frees the
                // instance once playback ends.
                if (_sfxLoopInstance.isValid())
                {
                    _sfxLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    _sfxLoopInstance.release();
                }
            }
        }
    }
}
