/*
 * Networked state machine for the cursed couch that registers its idle, alert and
 * player-controlled states at startup and begins in Waiting.IdlingState. OnInitializeCustomStates
 * first creates the shared retreat timer, which ChaseState embeds and IdlingState resets, then has
 * each static builder register its states. On the server, SetPlayerControlled sets a synchronised
 * flag and queues either the player movement state or a return to idling. The couch's particle
 * effect follows whether the NPC is moving.
 */
using System;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;
using Utilities;
using ZALVIFEN.Npc.Eye;

namespace ZALVIFEN.Npc.CursedCouch
{
    /// <summary>
    /// State machine for the Cursed Couch prop humour NPC behaviour.
    ///
    /// Phases:
    ///   1. Waiting  — remains perfectly still, does nothing
    ///   2. Alert    — player comes near → emits grunt sounds, enters something like "chasing" phase
    ///   [OPTIONAL] 3. PlayerControlled — player claims NPC to become a playable character!
    /// </summary>
    public class CursedCouchStateMachine : NetworkStateMachine<IState>, IPlayerControllableNpc
    {
        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;
        [SerializeField] public ParticleSystem _alertParticles;
        
        [Header("Behaviour Config")]
        [SerializeField, BoxAreaContainer(""), Space(12f)] private Waiting.Settings    _waitingSettings;
        [SerializeField, BoxAreaContainer(""), Space(12f)] private Alert.Settings      _alertSettings;
        [SerializeField, BoxAreaContainer(""), Space(12f)] private CursedCouchPlayerControlled.Settings _playerControlledSettings;

        [NonSerialized, SyncVar(hook = nameof(OnAlertedChanged))]
        public bool isAlerted = false;

        [NonSerialized, SyncVar(hook = nameof(OnIsPlayerControlledChanged))]
        public bool isPlayerControlled = false;
        public bool NetworkisPlayerControlled { get => isPlayerControlled; set => isPlayerControlled = value; }

        public bool IsPlayerControlled => isPlayerControlled;
        
        /// <summary>
        /// Created in OnInitializeCustomStates from maxTimeRetreatDurationRange and queues
        /// RetreatState when it fires; it is null until the custom states are initialised.
        /// </summary>
        public StateWaitPersistentComponent waitRetreatComp;

        protected override void Awake()
        {
            base.Awake();
            // Subscribed from the start so the alert particles play while the NPC moves and stop
            // when it halts.
            _npcBehaviour.OnMovingChangedAction += OnMovingChanged;
        }

        protected override IState GetInitialState()
        {
            return GetState<Waiting.IdlingState>();
        }

        protected override void OnInitializeCustomStates()
        {
            // Must run before Alert.Build, which adds this component to ChaseState when that state
            // is registered.
            waitRetreatComp = new StateWaitPersistentComponent(_alertSettings.maxTimeRetreatDurationRange,
                    EnqueueTransition<Alert.RetreatState>);
            
            Waiting.Build(this, _waitingSettings);
            Alert.Build(this, _alertSettings);
            CursedCouchPlayerControlled.Build(this, _playerControlledSettings);
        }

        [Server]
        public void SetPlayerControlled(Pawn controllingPawn)
        {
            NetworkisPlayerControlled = controllingPawn != null;
            // A null pawn releases control; a stunned couch then stays in its stun state instead
            // of being sent to idling.
            if (isPlayerControlled)
                EnqueueTransition<CursedCouchPlayerControlled.MovementState>();
            else if (CurrentState is not NpcStateStunned) 
                EnqueueTransition<Waiting.IdlingState>();

            // Assigned after the transition is queued; MovementState.EnterState reads
            // ControllingPawn to subscribe to fire input.
            _npcBehaviour.ControllingPawn = controllingPawn;
        }
        
        private void OnMovingChanged()
        {
            if (_npcBehaviour.IsMoving)
                _alertParticles.Play();
            else
                _alertParticles.Stop();
        }
        
        private void OnAlertedChanged(bool oldValue, bool newValue)
        {
        }
        
        private void OnIsPlayerControlledChanged(bool oldValue, bool newValue)
        {
        }
    }
}
