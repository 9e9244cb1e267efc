/*
 * Only the server subscribes OnStunned to the npc's stun event, and a stun forces the stunned
 * state, which queues Alert's Chase when it ends. OnInitializeCustomStates first creates the
 * shared retreat timer and hideable-spot finder, since Alert.Build attaches waitRetreatComp. It
 * then registers every state group and the stunned state. The machine starts in Patroling's
 * SpawnInState, and the three synced flags carry suspicion, alert and chase to clients.
 */
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Jester
{
    // The Jester: spawns in and patrols, then roams between nodes; on noise it grows suspicious and
    // searches, checks the hiding spots it passes, and chases and attacks the players it spots.
    public class JesterStateMachine : NetworkStateMachine<IState>
    {
        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;
        [SerializeField] public RandomEventPlaySync _roamingEventPlay;

        [Header("Behaviour Config")]
        [SerializeField, BoxAreaContainer, Space(12f)] private Patroling.Settings _patrolSettings;
        [SerializeField, BoxAreaContainer, Space(12f)] private Roaming.Settings _roamingSettings;
        [SerializeField, BoxAreaContainer, Space(12f)] private Caution.Settings _cautionSettings;
        [SerializeField, BoxAreaContainer, Space(12f)] private OpenHideable.Settings _openHideableSettings;
        [SerializeField, BoxAreaContainer, Space(12f)] private Alert.Settings _alertSettings;
        [SerializeField, BoxAreaContainer, Space(5f)] private RangeFloat _maxTimeRetreatDurationRange;
        [SerializeField, BoxAreaContainer, Space(5f)] private NpcStateStunned.Settings _stunnedSettings;

        [SyncVar]
        [System.NonSerialized] public bool isSuspicious;
        /// <summary>
        /// These properties write the SyncVar fields directly, and the shown states set them only
        /// on the server.
        /// </summary>
        public bool NetworkisSuspicious { get => isSuspicious; set => isSuspicious = value; }

        [SyncVar]
        [System.NonSerialized] public bool isAlerted;
        public bool NetworkisAlerted { get => isAlerted; set => isAlerted = value; }

        [SyncVar]
        [System.NonSerialized] public bool isChasing;
        public bool NetworkisChasing { get => isChasing; set => isChasing = value; }

        public StateWaitPersistentComponent waitRetreatComp;
        public StateNpcFindHideableSpotComponent FindHideableSpotComponent { get; private set; }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // OnStunned checks isServer again before forcing the transition.
            _npcBehaviour.OnStunnedEvent += OnStunned;
        }

        protected override IState GetInitialState()
        {
            return GetState<Patroling.SpawnInState>();
        }

        protected override void OnInitializeCustomStates()
        {
            waitRetreatComp = new StateWaitPersistentComponent(_maxTimeRetreatDurationRange, EnqueueTransition<Caution.RetreatState>);
            // It is created before the builders run, and its callback queues OpenHideable's
            // NoticedState.
            FindHideableSpotComponent = new StateNpcFindHideableSpotComponent(_npcBehaviour,
                _openHideableSettings.findHideableSpotSettings, EnqueueTransition<OpenHideable.NoticedState>);

            Patroling.Build(this, _patrolSettings);
            Roaming.Build(this, _roamingSettings);
            Caution.Build(this, _cautionSettings);
            OpenHideable.Build(this, _openHideableSettings);
            Alert.Build(this, _alertSettings);

            // The only callback given to the stunned state queues Alert's Chase, whatever the stun
            // interrupted.
            RegisterState(new NpcStateStunned(_npcBehaviour, _stunnedSettings, EnqueueTransition<Alert.ChaseState>));
        }

        private void OnStunned()
        {
            if (isServer)
            {
                ForceTransition<NpcStateStunned>();
            }
        }
    }
}
