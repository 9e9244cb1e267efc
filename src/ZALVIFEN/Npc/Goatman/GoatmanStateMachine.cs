/*
 * Networked goatman state machine. It builds every behaviour state from serialized settings groups
 * and starts in Roaming.IdleState. On the server, stun notifications force the stunned state,
 * whose action leads into the alerted state. Player control switches between the player-controlled
 * movement state and idle roaming. Client RPCs start and stop a looping charge run sound, holding
 * a single FMOD instance per object.
 */
using System;
using Mirror;
using UnityEngine;
using ZALVIFEN.Npc.Goatman;
using FMODUnity;
using FMOD.Studio;

namespace ZALVIFEN.Npc.Goatman
{
    public class GoatmanStateMachine : NetworkStateMachine<IState>, IPlayerControllableNpc
    {
        #region References

        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;
        
        #endregion
        
        #region State Configurations

        [Header("Behaviour Config")]
        [SerializeField, BoxAreaContainer(""), Space(12)] private Roaming.Settings _roamingSettings;
        [SerializeField, BoxAreaContainer(""), Space(12)] private Alert.Settings _alertSettings;
        [SerializeField, BoxAreaContainer(""), Space(12)] private Charge.Settings _chargeSettings;
        [SerializeField, BoxAreaContainer(""), Space(12)] private NpcStateStunned.Settings _stunnedSettings;
        [SerializeField, BoxAreaContainer(""), Space(12)] private GoatmanPlayerControlled.Settings _playerControlledSettings;
        
        #endregion

        /// <summary>
        /// Synced from server to clients; the hook is called on change but currently does nothing.
        /// </summary>
        [SyncVar(hook = nameof(OnIsPlayerControlledChanged))]
        [NonSerialized]
        public bool isPlayerControlled;
        
        /// <summary>
        /// The only handle to the looping run sound; every start, stop and OnDestroy path stops and
        /// releases it when valid.
        /// </summary>
        private EventInstance _runLoopInstance;

        /// <inheritdoc />
        public bool IsPlayerControlled => isPlayerControlled;

        /// <inheritdoc />
        public override void OnStartServer()
        {
            base.OnStartServer();
            // The stun subscription is made only on the server, so stun-driven transitions come
            // from the server alone.
            _npcBehaviour.OnStunnedEvent += OnStunned;
        }
        
        /// <inheritdoc />
        protected override IState GetInitialState()
        {
            return this.GetState<Roaming.IdleState>();
        }
        
        /// <inheritdoc />
        protected override void OnInitializeCustomStates()
        {
            // Call each config to build states
            Roaming.Build(this, _roamingSettings);
            Alert.Build(this, _alertSettings);
            Charge.Build(this, _chargeSettings);
            // The player-controlled build reuses the charge recovery sound rather than having its
            // own.
            GoatmanPlayerControlled.Build(this, _playerControlledSettings, _chargeSettings._recoverySettings.recoverySfx);
            
            // Stun has no Build helper; its action enqueues the alerted state, so the goatman's
            // path out of stun goes through AlertedState.
            RegisterState(new NpcStateStunned(_npcBehaviour, _stunnedSettings, EnqueueTransition<Alert.AlertedState>));
        }
        
        [Server]
        public void SetPlayerControlled(Pawn controllingPawn)
        {
             // A null pawn means control is released, so the same method handles both taking and
             // giving up control.
             isPlayerControlled = controllingPawn != null;
             
             if (isPlayerControlled)
             {
                 EnqueueTransition<GoatmanPlayerControlled.MovementState>();
             }
             else 
             {
                 // Releasing control during a stun leaves the stun running instead of cutting it
                 // short with a move to idle.
                 if (!(CurrentState is NpcStateStunned))
                    EnqueueTransition<Roaming.IdleState>();
             }

             // The pawn is assigned after the transition is enqueued; the movement state's entry
             // reads ControllingPawn.
             _npcBehaviour.ControllingPawn = controllingPawn;
        }
        
        private void OnStunned()
        {
            if (isServer)
            {
                // Forced rather than enqueued, so a stun overrides whatever state is current.
                ForceTransition<NpcStateStunned>();
            }
        }
        
        [ClientRpc]
        public void RpcStartChargeRunLoopSfx()
        {
           // With no AudioManager registered the RPC does nothing, leaving any earlier instance
           // untouched.
           if (!Service.Get<AudioManager>(out var audioManager)) return;

           // Stop previous if active (safety)
           if (_runLoopInstance.isValid())
           {
               _runLoopInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
               _runLoopInstance.release();
           }

           _runLoopInstance = audioManager.PlayEvent(_chargeSettings._chargingSettings.runLoopSfx, transform.position, 1f, true, transform);
           
           // Shrunk check
           if (_npcBehaviour != null && _npcBehaviour.IsShrunk)
           {
               // Shrunk goatmen set the shrunk parameter to 1 on the run loop before it starts.
               _runLoopInstance.setParameterByName(_npcBehaviour.shrunkSfxParameterName, 1f);
           }
           
           // Attaching the instance makes the 3D sound follow the goatman while it runs.
           FMODUnity.RuntimeManager.AttachInstanceToGameObject(_runLoopInstance, transform);
           _runLoopInstance.start();
        }
        
        [ClientRpc]
        public void RpcStopChargeRunLoopSfx()
        {
             if (_runLoopInstance.isValid())
             {
                 // A normal stop fades the loop out, while the destroy path stops it immediately.
                 _runLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                 _runLoopInstance.release();
             }
        }

        private void OnDestroy()
        {
             if (_runLoopInstance.isValid())
             {
                 _runLoopInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                 _runLoopInstance.release();
             }
        }

        private void OnIsPlayerControlledChanged(bool oldValue, bool newValue)
        {
        }
    }
}
