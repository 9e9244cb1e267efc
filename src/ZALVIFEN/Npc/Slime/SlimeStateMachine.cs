/*
 * State machine for a slime NPC. Its initial state is the roaming idle state. It builds the
 * roaming, alert and player-controlled state groups from inspector settings, and sets up a wait
 * component that sends the slime into retreat. The server switches between the player-controlled
 * and idle states, and sync vars carry the alert and control flags to clients.
 */
using UnityEngine;
using Mirror;
using ZALVIFEN.Npc;
using ZALVIFEN.Npc.Slime;

namespace ZALVIFEN.Npc.Slime
{
    public class SlimeStateMachine : NetworkStateMachine<IState>, IPlayerControllableNpc
    {
        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;

        [Header("Behaviour Config")]

        [SerializeField, BoxAreaContainer("IDLE"), Space(12)]
        private Roaming.Settings _roamingSettings;

        [SerializeField, BoxAreaContainer("ALERT/CHASE"), Space(12)]
        private Alert.Settings _alertSettings;

        [SerializeField, BoxAreaContainer("RETREAT"), Space(5)]
        private global::Utilities.RangeFloat _maxTimeRetreatDurationRange;
        
        [SerializeField, BoxAreaContainer("CONTROLLED BY PLAYER"), Space(12)]
        private NpcPlayerControlled.Settings _playerControlledSettings;

        [System.NonSerialized]
        [SyncVar(hook = nameof(OnAlertedChanged))]
        public bool isAlerted;
        public bool NetworkisAlerted { get => isAlerted; set => isAlerted = value; }

        [System.NonSerialized]
        [SyncVar(hook = nameof(OnIsPlayerControlledChanged))]
        public bool isPlayerControlled;

        public StateWaitPersistentComponent waitRetreatComp;

        public bool IsPlayerControlled => isPlayerControlled;

        [Server]
        public void SetPlayerControlled(Pawn controllingPawn)
        {
            // A null pawn means control is being released.
            isPlayerControlled = controllingPawn != null;

            if (isPlayerControlled)
            {
                this.EnqueueTransition<NpcPlayerControlled.MovementState<SlimeStateMachine>>();
            }
            else
            {
                // If we were previously stunned, wait for stun to end before going to idle
                if (CurrentState is not NpcStateStunned)
                {
                    this.EnqueueTransition<Roaming.IdleState>();
                }
            }

            // Set after the transitions are queued, and also set when the pawn is null.
            _npcBehaviour.ControllingPawn = controllingPawn;
        }

        protected override IState GetInitialState()
        {
            return this.GetState<Roaming.IdleState>();
        }

        protected override void OnInitializeCustomStates()
        {
            // Initialize components
            waitRetreatComp = new StateWaitPersistentComponent(_maxTimeRetreatDurationRange, () => this.EnqueueTransition<Alert.RetreatState>());

            Roaming.Build(this, _roamingSettings);
            Alert.Build(this, _alertSettings);
            NpcPlayerControlled.Build<SlimeStateMachine>(this, _playerControlledSettings, _npcBehaviour);
        }

        private void OnAlertedChanged(bool oldValue, bool newValue)
        {

        }

        private void OnIsPlayerControlledChanged(bool oldValue, bool newValue)
        {

        }
    }
}
