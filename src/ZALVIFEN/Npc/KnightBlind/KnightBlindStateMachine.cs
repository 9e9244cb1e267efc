/*
 * A Mirror networked state machine that drives a KnightBlind NPC. During initialization it first
 * creates the shared retreat timer, then the Roaming, Caution, Alert and Escalated builders
 * register their states, and finally a stunned state that returns to Alert.AlertedState. The
 * machine starts in Roaming.IdleState. On the server, a stun event forces the stunned state, and
 * two synced flags drive the alert and escalated particle systems through their change hooks.
 */
using System;
using Mirror;
using UnityEngine;

namespace ZALVIFEN.Npc.KnightBlind
{
    /// <summary>
    /// KnightBlind state machine (network version).
    /// </summary>
    public class KnightBlindStateMachine : NetworkStateMachine<IState>
    {
        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;
        [SerializeField] public ParticleSystem _alertParticles;
        [SerializeField] public ParticleSystem _escalatedParticles;

        [Header("Behaviour Config")]
        [SerializeField] [BoxAreaContainer("")] [Space(12)]
        private Roaming.Settings _roamingSettings;
        [SerializeField] [BoxAreaContainer("")] [Space(12)]
        private Caution.Settings _cautionSettings;
        [SerializeField] [BoxAreaContainer("")] [Space(12)]
        private Alert.Settings _alertSettings;
        [SerializeField] [BoxAreaContainer("")] [Space(12)]
        private Escalated.Settings _escalatedSettings;
        [SerializeField] [BoxAreaContainer("")] [Space(12)]
        private global::Utilities.RangeFloat _maxTimeRetreatDurationRange;
        [SerializeField] [BoxAreaContainer("")] [Space(12)]
        private NpcStateStunned.Settings _stunnedSettings;

        /// <summary>
        /// Mirror passes old and new values to OnAlertedChanged when this synced value changes.
        /// NonSerialized keeps it out of the inspector settings.
        /// </summary>
        [NonSerialized] [SyncVar(hook = nameof(OnAlertedChanged))]
        public bool isAlerted;
        public bool NetworkisAlerted { get => isAlerted; set => isAlerted = value; }
        /// <summary>
        /// The escalated flag drives _escalatedParticles through OnEscalatedChanged in the same
        /// way. Caution.RetreatState clears it.
        /// </summary>
        [NonSerialized] [SyncVar(hook = nameof(OnEscalatedChanged))]
        public bool isEscalated;
        public bool NetworkisEscalated { get => isEscalated; set => isEscalated = value; }

        /// <summary>
        /// Shared by several states, so it is public for the builders. When it completes it
        /// enqueues Caution.RetreatState.
        /// </summary>
        public StateWaitPersistentComponent waitRetreatComp;

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Subscribes only when the server starts, so stun events change state only on the
            // server.
            _npcBehaviour.OnStunnedEvent += OnStunned;
        }

        protected override IState GetInitialState()
        {
            return GetState<Roaming.IdleState>();
        }

        protected override void OnInitializeCustomStates()
        {
            // Alert.Build attaches this instance to SearchState, so it has to be created before
            // the builders run or SearchState would receive null.
            waitRetreatComp = new StateWaitPersistentComponent(_maxTimeRetreatDurationRange, EnqueueTransition<Caution.RetreatState>);

            Roaming.Build(this, _roamingSettings);
            Caution.Build(this, _cautionSettings);
            Alert.Build(this, _alertSettings);
            Escalated.Build(this, _escalatedSettings);

            // Once the stun ends, this state enqueues Alert.AlertedState, so a stunned NPC always
            // comes back alerted.
            RegisterState(new NpcStateStunned(_npcBehaviour, _stunnedSettings, EnqueueTransition<Alert.AlertedState>));
        }

        private void OnStunned()
        {
            // ForceTransition is used here rather than the enqueue used elsewhere, and the
            // isServer check keeps clients from switching states.
            if (isServer) ForceTransition<NpcStateStunned>();
        }

        private void OnAlertedChanged(bool oldValue, bool newValue)
        {
            // Plays the particles while the flag is true and stops them when it is false. The old
            // value is not used.
            if (newValue) _alertParticles.Play();
            else          _alertParticles.Stop();
        }

        private void OnEscalatedChanged(bool oldValue, bool newValue)
        {
            if (newValue) _escalatedParticles.Play();
            else          _escalatedParticles.Stop();
        }
    }
}
