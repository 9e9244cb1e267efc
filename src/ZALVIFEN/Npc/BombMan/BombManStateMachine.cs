/*
 * Networked state machine for the bomb-throwing NPC that assembles all of its states once: first
 * the shared retreat wait, then the roaming, caution, alert and player-controlled states, and last
 * a stunned state that resumes the chase when it ends. It starts in Roaming.IdleState. On the
 * server, stun events from NpcBehaviour force the stunned state, and SetPlayerControlled switches
 * between player-driven movement and roaming idle. Three SyncVars replicate the suspicious,
 * alerted and player-controlled flags set by the states, and their hooks do nothing.
 */
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.BombMan {
    public class BombManStateMachine : NetworkStateMachine<IState>, IPlayerControllableNpc {
        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;
        [SerializeField] public RandomEventPlaySync _roamingEventPlay;
    
        [Header("State Config")]
        [SerializeField] [Space(12f)] [BoxAreaContainer] private Roaming.Settings _roamingSettings;
        [SerializeField] [Space(12f)] [BoxAreaContainer] private Caution.Settings _cautionSettings;
        [SerializeField] [Space(12f)] [BoxAreaContainer] private Alert.Settings _alertSettings;
    
        [SerializeField] [Space(5f)] [BoxAreaContainer] private RangeFloat _maxTimeRetreatDurationRange;
        [SerializeField] [Space(12f)] [BoxAreaContainer] private NpcStateStunned.Settings _stunnedSettings;
        [SerializeField] [Space(12f)] [BoxAreaContainer] private BombManPlayerControlled.Settings _playerControlledSettings;
    
        [SyncVar(hook = nameof(OnIsSuspiciousChanged))]
        public bool isSuspicious;

        [SyncVar(hook = nameof(OnIsAlertedChanged))]
        public bool isAlerted;
    
        [SyncVar(hook = nameof(OnIsPlayerControlledChanged))]
        public bool isPlayerControlled;
        public bool IsPlayerControlled => isPlayerControlled;
    
        /// <summary>
        /// A single component instance shared by reference; Alert.Build adds it to FollowState, so
        /// it has to exist before the Build calls run.
        /// </summary>
        public StateWaitPersistentComponent waitRetreatComp;

        #region Unity entry points

        public override void OnStartServer() {
            base.OnStartServer();
            // Only the server subscribes, so stun-driven transitions happen only there.
            _npcBehaviour.OnStunnedEvent += OnStunned;
        }

        protected override IState GetInitialState() {
            return GetState<Roaming.IdleState>();
        }

        protected override void OnInitializeCustomStates() {
            // Created ahead of the Build calls, which read it.
            waitRetreatComp = new StateWaitPersistentComponent(_maxTimeRetreatDurationRange,
                EnqueueTransition<Caution.RetreatState>);
        
            Roaming.Build(this, _roamingSettings);
            Caution.Build(this, _cautionSettings);
            Alert.Build(this, _alertSettings);
        
            // The player-controlled states reuse the alert bomb-throw settings, so tuning a throw
            // affects both AI and player use.
            BombManPlayerControlled.Build(this, _playerControlledSettings, _alertSettings._bombThrowSettings);
        
            // When the stun ends, the NPC goes back to chasing rather than roaming.
            RegisterState(new NpcStateStunned(_npcBehaviour, _stunnedSettings, 
                EnqueueTransition<Alert.FollowState>));
        }
    
        [Server]
        public void SetPlayerControlled(Pawn controllingPawn) {
            // A null pawn means control is released.
            isPlayerControlled = controllingPawn != null;
            
            if (isPlayerControlled) {
                EnqueueTransition<BombManPlayerControlled.MovementState>();
            }
            else if (CurrentState is not NpcStateStunned) {
                EnqueueTransition<Roaming.IdleState>();
            }

            _npcBehaviour.ControllingPawn = controllingPawn;
        }
    
        #endregion

        #region Handlers
    
        private void OnStunned() {
            if (isServer) ForceTransition<NpcStateStunned>();
        }
    
        private void OnIsSuspiciousChanged(bool oldValue, bool newValue) {
        }

        private void OnIsAlertedChanged(bool oldValue, bool newValue) {
        }

        private void OnIsPlayerControlledChanged(bool oldValue, bool newValue) {
        }
    
        #endregion
    }
}
