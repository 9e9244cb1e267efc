/*
 * Defines an asset and the status it builds, which keeps a pawn in the flying controller state.
 * Clients spawn an attached VFX, play a start sound, and play a looping sound whose move parameter
 * follows the pawn's speed each physics step. The peer with authority queues the flying state on
 * activation. It queues it again whenever the controller is back in move-jump, and on deactivation
 * returns to the default state if the pawn is still flying. The FMOD parameter id is resolved
 * once, in the constructor.
 */
using FMOD.Studio;
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenuAttribute(fileName = "StatusFlying", menuName = "ZALVIFEN/Status/StatusFlying")]
    public class StatusFlyingSO : StatusSO
    {
        #region FX
        [Header("FX")]
        [SerializeField] public GameObject vfxPrefab = null;
        [SerializeField] public FMODUnity.EventReference startSfx = default;
        [SerializeField] public FMODUnity.EventReference loopSfx = default;
        /// <summary>
        /// Name of a parameter on loopSfx. It receives the pawn's speed, clamped to the range 0 to
        /// 1.
        /// </summary>
        [SerializeField] public string loopMoveParameter = default;
        #endregion

        public override Status NewInstance(Pawn pawn)
        {
            return new StatusFlying(this, pawn);
        }
    }

    public class StatusFlying : Status
    {
        StatusFlyingSO _statusFlyingSO;
        GameObject _vfxInstance;

        EventInstance _loopInstance;
        /// <summary>
        /// This keeps its default value if the event or the named parameter cannot be found.
        /// </summary>
        PARAMETER_ID loopMoveParameterID;

        public StatusFlying(StatusFlyingSO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _pawn = pawn;

            _statusFlyingSO = statusSO;
            
            var eventDescription = FMODUnity.RuntimeManager.GetEventDescription(_statusFlyingSO.loopSfx);
            // The name is resolved once, so each physics step can set the parameter by id instead
            // of by string.
            if(eventDescription.isValid() && eventDescription.getParameterDescriptionByName(_statusFlyingSO.loopMoveParameter, out var parameterDescription) == FMOD.RESULT.OK)
            {
                loopMoveParameterID = parameterDescription.id;
            }
        }

        public override void OnActivated(float duration, float timeRemaining)
        {
            base.OnActivated(duration, timeRemaining);
            if (_pawn.isClient)
            {
                _vfxInstance = VfxManager.Instance.SpawnVfx(_statusFlyingSO.vfxPrefab, _pawn.transform.position, _pawn.transform.rotation, _pawn.transform);
                
                if (Service.Get<AudioManager>(out var audioManager))
                {
                    audioManager.PlayEvent(_statusFlyingSO.startSfx, _pawn.transform.position, 1, true, _pawn.transform);
                    if (!_loopInstance.isValid())
                    {
                        _loopInstance = audioManager.PlayLoopingEvent(_statusFlyingSO.loopSfx, _pawn.transform.position, 1, true, _pawn.transform);
                    }
                }

                // Controller transitions are queued only on the peer that has authority over the
                // pawn.
                if(_pawn.HasAuthority)
                {
                    _pawn.ControllerStateMachine.EnqueueTransition<ControllerStateFlying>();
                }
            }
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();
            if (_pawn.isClient)
            {
                VfxManager.Instance.DespawnVfx(_vfxInstance);
                if(_loopInstance.isValid())
                {
                    _loopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    _loopInstance.release();
                }

                // The current state is checked, so deactivation does not pull the pawn out of a
                // different state it has since entered.
                if(_pawn.HasAuthority && _pawn.ControllerStateMachine.CurrentState is ControllerStateFlying)
                {
                    _pawn.ControllerStateMachine.TransitionDefaultState();
                }
            }
        }

        public override void OnFixedUpdate()
        {
            base.OnFixedUpdate();
            if (_pawn.isClient)
            {
                // Flying is queued again each step the controller is found in move-jump while this
                // status is active.
                if(_pawn.HasAuthority && _pawn.ControllerStateMachine.CurrentState is ControllerStateMoveJump)
                {
                    _pawn.ControllerStateMachine.EnqueueTransition<ControllerStateFlying>();
                }

                if(_loopInstance.isValid())
                {
                    // Speed is in units per second, clamped to 0 to 1. A speed of 0.4 sets 0.4,
                    // and any speed of 1 or more sets 1.
                    float normalizedSpeed = Mathf.Clamp01(_pawn.Rigidbody.linearVelocity.magnitude);
                    _loopInstance.setParameterByID(loopMoveParameterID, normalizedSpeed);
                }
            }
        }
    }
}
