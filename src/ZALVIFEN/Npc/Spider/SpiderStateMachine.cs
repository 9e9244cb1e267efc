/*
 * Runs the spider's behaviour as a networked state machine. On initialization it first creates the
 * shared retreat timer, then has Roaming and Alert register their states, and then adds a stunned
 * state that ends in chase. The machine starts in Roaming.IdleState. On the server, the npc's stun
 * event forces the stunned state. Every peer picks which model to show from the UISettings it
 * finds.
 */
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Spider
{
    // The spider: idles and wanders, and chases and bites the players it spots. With the
    // arachnophobia setting on, it shows a stand-in model instead of the spider.
    public class SpiderStateMachine : NetworkStateMachine<IState>
    {
        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;

        [Header("Arachnophobia")]
        [SerializeField] private GameObject _spiderModel;
        [SerializeField] private GameObject _arachnophobiaModel;

        [Header("Behaviour Config")]
        [SerializeField, BoxAreaContainer, Space(12f)] private Roaming.Settings _roamingSettings;
        [SerializeField, BoxAreaContainer, Space(12f)] private Alert.Settings _alertSettings;
        /// <summary>
        /// Time range for the retreat timer that chase carries; when it fires, RetreatState is
        /// enqueued.
        /// </summary>
        [SerializeField, BoxAreaContainer, Space(5f)] private RangeFloat _maxTimeRetreatDurationRange;
        [SerializeField, BoxAreaContainer, Space(5f)] private NpcStateStunned.Settings _stunnedSettings;

        [SyncVar]
        [System.NonSerialized] public bool isAlerted;
        public bool NetworkisAlerted { get => isAlerted; set => isAlerted = value; }

        public StateWaitPersistentComponent waitRetreatComp;

        public bool ArachnophobiaMode { get; private set; }

        private void Start()
        {
            UISettings settings = FindFirstObjectByType<UISettings>(FindObjectsInactive.Include);
            // With no UISettings in the scene, the setting counts as off and the spider model
            // stays visible.
            SetArachnophobiaMode(settings != null && settings.ArachnophobiaMode);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Subscribed only on the server; OnStunned checks isServer again because a host is
            // both server and client.
            _npcBehaviour.OnStunnedEvent += OnStunned;
        }

        public void SetArachnophobiaMode(bool enabled)
        {
            ArachnophobiaMode = enabled;

            // Either model may be left unset; only the assigned one is toggled.
            if (_spiderModel != null)
            {
                _spiderModel.SetActive(!enabled);
            }

            if (_arachnophobiaModel != null)
            {
                _arachnophobiaModel.SetActive(enabled);
            }
        }

        protected override IState GetInitialState()
        {
            return GetState<Roaming.IdleState>();
        }

        protected override void OnInitializeCustomStates()
        {
            // Must come before Alert.Build, which adds this instance to ChaseState. Built later,
            // the field would still be null at that point.
            waitRetreatComp = new StateWaitPersistentComponent(_maxTimeRetreatDurationRange, EnqueueTransition<Alert.RetreatState>);

            Roaming.Build(this, _roamingSettings);
            Alert.Build(this, _alertSettings);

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
