/*
 * Runs a networked guard NPC through idle, patrol, caution, alert, player-controlled and stunned
 * states, starting in idle, with each state group built from its serialized settings when the
 * state machine initializes. On the server it listens for targeting changes, stuns and helmet
 * hits. A fast enough hit from a prop, pawn or ragdoll knocks the helmet off: it spawns the helmet
 * as a networked physics object, adds score and aggroes the guard at whoever caused the hit.
 * SyncVar hooks show suspicion, alert and helmet state on clients. Chase and target changes
 * schedule the local player's chase music, which FixedUpdate applies after a short delay.
 */
using System;
using FMODUnity;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using Utilities;

namespace ZALVIFEN.Npc.Guard
{
    public class GuardStateMachine : NetworkStateMachine<IState>, IPlayerControllableNpc {
        [Header("References")]
        [SerializeField]
        public NpcBehaviour _npcBehaviour;
        [SerializeField]
        public ParticleSystem _suspiciousParticles;
        [SerializeField]
        public ParticleSystem _alertParticles;
        [SerializeField]
        public EventReference _chasingMusicEvent;

        [Header("Helmet")]
        [SerializeField]
        protected GameObject helmetRendererObj;
        [SerializeField]
        protected NetworkIdentity helmetPrefab;
        [SerializeField]
        protected GameObject helmetRemoveTriggerObj;
        [SerializeField]
        protected PhysicsCollisionEvent helmetCollisionEvent;
        [SerializeField]
        protected UnstickTrigger helmetRemoveUnstickTrigger;
        [SerializeField]
        protected Transform helmetSpawnTransform;
        [SerializeField]
        protected EventReference helmetRemoveSfx;
        /// <summary>
        /// Compared squared against the hitting rigidbody's sqrMagnitude, so with the default 5 any
        /// hit slower than 5 units per second (sqrMagnitude below 25) is ignored.
        /// </summary>
        [SerializeField]
        protected float helmetRemoveImpactMinVelThreshold = 5f;
        [SerializeField]
        protected float helmetSpawnForce;
        [SerializeField]
        protected int helmetRemoveAddScore;

        [Header("Behaviour Config")]

        [SerializeField, BoxAreaContainer, Space(12f)]
        private Idle.Settings _idleSettings;

        [SerializeField, BoxAreaContainer, Space(12f), OverrideInstanceField]
        public Patroling.Settings _patrolSettings;

        [SerializeField, BoxAreaContainer, Space(12f)]
        public Caution.Settings _cautionSettings;

        [SerializeField, BoxAreaContainer, Space(12f)]
        private Alert.Settings _alertSettings;

        [SerializeField, BoxAreaContainer, Space(5f)]
        private RangeFloat _maxTimeRetreatDurationRange;

        [SerializeField, BoxAreaContainer, Space(12f)]
        private PlayerControlled.Settings _playerControlledSettings;

        [SerializeField, BoxAreaContainer, Space(5f)]
        private NpcStateStunned.Settings _stunnedSettings;

        [SyncVar(hook = nameof(OnIsSuspiciousChanged))]
        [NonSerialized] public bool isSuspicious;
        public bool NetworkisSuspicious { get => isSuspicious; set => isSuspicious = value; }

        [SyncVar(hook = nameof(OnAlertedChanged))]
        [NonSerialized] public bool isAlerted;
        public bool NetworkisAlerted { get => isAlerted; set => isAlerted = value; }

        [SyncVar(hook = nameof(OnIsChasingChanged))]
        [NonSerialized] public bool isChasing;
        public bool NetworkisChasing { get => isChasing; set => isChasing = value; }

        [SyncVar(hook = nameof(OnCurrentTargetNetIdChanged))]
        [NonSerialized] public uint currentTargetNetId;

        /// <summary>
        /// These two fields are not synced; OnHelmetTrigger reads them to ignore helmet hits once
        /// an attack has run longer than 0.2 seconds.
        /// </summary>
        [NonSerialized] public bool isAttacking;
        [NonSerialized] public float attackingStartTime;

        [SyncVar(hook = nameof(OnHelmetRemovedChanged))]
        [NonSerialized] public bool helmetRemoved;

        [SyncVar(hook = nameof(OnIsPlayerControlledChanged))]
        [NonSerialized] public bool isPlayerControlled;

        public bool IsPlayerControlled => isPlayerControlled;
        public StateWaitPersistentComponent waitRetreatComp;
        public StateNpcPathPointComponent patrolComponent;

        /// <summary>
        /// The home pose is captured from the transform in OnStartServer, so it is only filled in
        /// on the server.
        /// </summary>
        private Vector3 originalGuardingPosition;
        private Vector3 originalGuardingForward;
        public Vector3 OriginalGuardPosition { get => originalGuardingPosition; set => originalGuardingPosition = value; }
        public Vector3 OriginalGuardForward { get => originalGuardingForward; set => originalGuardingForward = value; }

        // Client Only
        private float timeSinceLastChasingChange = 0;
        /// <summary>
        /// playingChaseMusic is what has been applied to the AudioManager and
        /// scheduledPlayingChaseMusic is what the hooks last requested. Despite its name,
        /// timeSinceLastChasingChange holds the time of the request, and 0 means no request is
        /// pending.
        /// </summary>
        private bool playingChaseMusic;
        private bool scheduledPlayingChaseMusic;

        /// <summary>
        /// Static, so any listener hears about every guard; it is raised on the server once per
        /// helmet removal.
        /// </summary>
        public static event Action<GuardStateMachine> OnHelmetRemovedEvent;

        protected override void OnValidate()
        {
            base.OnValidate();

            // Path settings are only validated for guards marked as patrolling.
            if (_patrolSettings.isPatrollingNpc)
                _patrolSettings.pathSettings.OnValidate();
        }

        public override void OnStartServer()
        {
            originalGuardingPosition = transform.position;
            originalGuardingForward = transform.forward;

            helmetCollisionEvent.OnTriggerAction += OnHelmetTrigger;
            helmetRemoveUnstickTrigger.onUnstick.AddListener(OnHelmetUnstick);
            helmetRemoveUnstickTrigger.TryStick(null);

            _npcBehaviour.targeting.OnTargetChanged += OnTargetChanged;
            _npcBehaviour.OnStunnedEvent += OnStunned;
        }

        void Start()
        {
            // Patrol states are only registered on the server, and only for patrolling guards.
            if (isServer && _patrolSettings.isPatrollingNpc)
                Patroling.Build(this, _patrolSettings);
        }

        private void OnDisable()
        {
            // Music is removed only if this guard had turned it on, so a guard that never started
            // the chase music leaves it alone.
            if (playingChaseMusic && Service.Get(out AudioManager am))
                am.RemoveDynamicMusic(_chasingMusicEvent);
        }

        protected override IState GetInitialState()
        {
            return GetState<Idle.IdleState>();
        }

        protected override void OnInitializeCustomStates()
        {
            // The retreat wait component is created before the state groups are built; when its
            // randomized duration from the range runs out, it queues a switch to
            // Caution.RetreatState.
            waitRetreatComp = new(_maxTimeRetreatDurationRange, () => EnqueueTransition<Caution.RetreatState>());

            Idle.Build(this, _idleSettings);
            Caution.Build(this, _cautionSettings);
            Alert.Build(this, _alertSettings);
            PlayerControlled.Build(this, _playerControlledSettings);

            // The callback given to the stunned state queues a chase, so a guard that recovers
            // from a stun goes straight to chasing.
            RegisterState<NpcStateStunned>(new NpcStateStunned(_npcBehaviour, _stunnedSettings, () => EnqueueTransition<Alert.ChaseState>()));
        }

        void OnStunned()
        {
            // A forced transition rather than a queued one, so a stun interrupts whatever state is
            // running.
            if (isServer)
                ForceTransition<NpcStateStunned>();
        }

        void FixedUpdate()
        {
            // Chase music is handled only on clients; a dedicated server returns here.
            if (!isClient)
                return;

            // A value of 0 means no music change is pending.
            if (timeSinceLastChasingChange != 0)
            {
                // Waits 0.5 s if the guard is chasing and 1 s otherwise; for example, a request at
                // time 10.0 while chasing takes effect on the first fixed step at or after 10.5.
                if (Time.fixedTime - timeSinceLastChasingChange >= (isChasing ? 0.5f : 1f))
                {
                    // If the requests flipped back to the current state within the delay, nothing
                    // is sent to the audio manager.
                    if (scheduledPlayingChaseMusic != playingChaseMusic)
                    {
                        playingChaseMusic = scheduledPlayingChaseMusic;

                        if (Service.Get(out AudioManager am))
                        {
                            if (playingChaseMusic)
                                am.AddDynamicMusic(_chasingMusicEvent, 100);
                            else
                                am.RemoveDynamicMusic(_chasingMusicEvent);
                        }
                    }

                    // The pending request is cleared even when no AudioManager was found, and
                    // playingChaseMusic still records the new state.
                    timeSinceLastChasingChange = 0;
                }
            }
        }

        void OnTargetChanged(Transform oldTarget, Transform newTarget)
        {
            // A target without a NetworkIdentity, or no target at all, syncs as 0.
            if (newTarget != null && newTarget.TryGetComponent(out NetworkIdentity ident))
                currentTargetNetId = ident.netId;
            else
                currentTargetNetId = 0;
        }

        [Server]
        public void SetPlayerControlled(Pawn controllingPawn)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.Npc.Guard.GuardStateMachine::SetPlayerControlled(ZALVIFEN.Pawn)' called when server was not active");
                return;
            }

            isPlayerControlled = controllingPawn != null;

            // When control is released the guard returns to idle, unless it is stunned; in that
            // case the stun ends by itself and queues a chase.
            if (isPlayerControlled)
                EnqueueTransition<PlayerControlled.MovementState>();
            else if (CurrentState is not NpcStateStunned)
                EnqueueTransition<Idle.IdleState>();

            _npcBehaviour.ControllingPawn = controllingPawn;
        }

        void OnHelmetUnstick(NetworkIdentity identity)
        {
            RemoveHelmet(identity);
        }

        /// <summary>
        /// Passes the collision's collider through the same checks as a trigger contact.
        /// </summary>
        void OnHelmetImpact(Collision collision)
        {
            OnHelmetTrigger(collision.collider);
        }

        void OnHelmetTrigger(Collider collider)
        {
            // Hits during the first 0.2 s of an attack still count; later hits in the same attack
            // do not.
            if (helmetRemoved)
                return;

            if (isAttacking && Time.time - attackingStartTime > 0.2f)
                return;

            // A collider without a rigidbody has no velocity to test, so it cannot knock the
            // helmet off.
            if (collider.attachedRigidbody == null)
                return;

            if (collider.attachedRigidbody.linearVelocity.sqrMagnitude < helmetRemoveImpactMinVelThreshold * helmetRemoveImpactMinVelThreshold)
                return;

            // Finds who caused the hit. For a prop, it is the valuable object's most recent
            // interactor. For an entity, it is the entity itself if it has both a NetworkIdentity
            // and a Pawn. For a ragdoll, it is the identity on the root of the puppet's target.
            // Any other layer leaves this null, and RemoveHelmet then does nothing.
            NetworkIdentity interactorIdentity = null;
            GameObject colliderRoot = collider.transform.root.gameObject;

            if (colliderRoot.layer == TagLayerManager.PropLayer)
            {
                if (colliderRoot.TryGetComponent(out ValuableObject valObj) && valObj.RecentInteractorNetId != 0)
                    interactorIdentity = NetworkServer.spawned[valObj.RecentInteractorNetId];
            }
            else if (colliderRoot.layer == TagLayerManager.EntityLayer)
            {
                if (colliderRoot.TryGetComponent(out NetworkIdentity identity) && colliderRoot.TryGetComponent(out Pawn pawn))
                    interactorIdentity = identity;
            }
            else if (colliderRoot.layer == TagLayerManager.RagdollLayer && colliderRoot.TryGetComponent(out RootMotion.Dynamics.PuppetMaster puppetMaster))
            {
                if (puppetMaster.targetRoot.root.TryGetComponent(out NetworkIdentity identity))
                    interactorIdentity = identity;
            }

            RemoveHelmet(interactorIdentity);
        }

        [Server]
        void RemoveHelmet(NetworkIdentity interactorNetIdentity)
        {
            // Also called from the unstick trigger, so it repeats the already-removed check and
            // refuses a null interactor or the guard itself.
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.Npc.Guard.GuardStateMachine::RemoveHelmet(Mirror.NetworkIdentity)' called when server was not active");
                return;
            }

            if (helmetRemoved)
                return;

            if (interactorNetIdentity == null)
                return;

            if (interactorNetIdentity == netIdentity)
                return;

            helmetRemoved = true;

            // On a host, the hook is called directly so the local helmet visuals update at once.
            if (isClient)
                OnHelmetRemovedChanged(false, helmetRemoved);

            helmetRemoveTriggerObj.SetActive(false);

            // The spawned helmet prefab gets an impulse along the spawn transform's forward
            // direction, scaled by helmetSpawnForce.
            GameObject spawnedIceCube = GameManager.SpawnNetworkPrefab(helmetPrefab, helmetSpawnTransform.position, helmetSpawnTransform.rotation);
            spawnedIceCube.GetComponent<Rigidbody>().AddForce(helmetSpawnTransform.forward * helmetSpawnForce, ForceMode.Impulse);

            // Score is changed only for a nonzero amount, and the score event is sent to clients
            // at the removal trigger's position.
            if (helmetRemoveAddScore != 0)
            {
                GameManager.Instance.ModifyRoundScore(helmetRemoveAddScore);
                GameManager.Instance.RpcOnScoreEvent(helmetRemoveAddScore, helmetRemoveTriggerObj.transform.position);
            }

            // After the static event and the sound RPC, the guard aggroes toward whoever knocked
            // the helmet off.
            OnHelmetRemovedEvent?.Invoke(this);
            
            RpcOnHelmetRemove();

            _npcBehaviour.OnAggro(interactorNetIdentity);
        }

        [ClientRpc]
        void RpcOnHelmetRemove()
        {
            if (Service.Get(out AudioManager audioManager))
                audioManager.PlayEvent(helmetRemoveSfx, transform.position);
        }

        /// <summary>
        /// Suspicion particles follow the synced flag on every client.
        /// </summary>
        void OnIsSuspiciousChanged(bool oldValue, bool newValue)
        {
            if (newValue)
                _suspiciousParticles.Play();
            else
                _suspiciousParticles.Stop();
        }

        void OnAlertedChanged(bool oldValue, bool newValue)
        {
            if (newValue)
                _alertParticles.Play();
            else
                _alertParticles.Stop();
        }

        void OnIsChasingChanged(bool oldValue, bool newValue)
        {
            // Runs the target hook again with an unchanged id, so a change in chase state alone
            // updates the music request.
            OnCurrentTargetNetIdChanged(currentTargetNetId, currentTargetNetId);
        }

        void OnCurrentTargetNetIdChanged(uint oldValue, uint newValue)
        {
            // Only acts when the local pawn is the old or new target. For example, if the target
            // moves from the local pawn (id 7) to another player (id 9), the request becomes off;
            // if it becomes 7 while chasing, the request becomes on.
            if (Pawn.LocalInstance != null && (Pawn.LocalInstance.netId == oldValue || Pawn.LocalInstance.netId == newValue))
            {
                scheduledPlayingChaseMusic = isChasing && newValue == Pawn.LocalInstance.netId;
                timeSinceLastChasingChange = Time.time;
            }
        }

        /// <summary>
        /// When the helmet is removed, its renderer is hidden and the removal trigger object is set
        /// active; when the helmet is present, the reverse applies.
        /// </summary>
        void OnHelmetRemovedChanged(bool oldValue, bool newValue)
        {
            helmetRendererObj.SetActive(!newValue);
            helmetRemoveTriggerObj.SetActive(newValue);
        }

        void OnIsPlayerControlledChanged(bool oldValue, bool newValue)
        {

        }
    }
}
