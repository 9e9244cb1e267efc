/*
 * Drives a networked shopkeeper NPC through the states built by Idle.Build, starting in Idle. On
 * the server it turns shop sales, purchases and stock-outs, target changes, aggro, damage, stream
 * hits, collisions and game-wide round and teleport events into a React transition or ClientRpc
 * calls. On clients those RPCs play sounds and animations. Every voice line goes through one FMOD
 * instance, currentVoiceSfx. Normal lines wait until that instance is within 500 ms of its end,
 * while urgent lines stop it first. SetCrouch swaps the capsule collider between a crouch shape
 * and the idle shape that Awake records.
 */
using Mirror;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using FMODUnity;
using ZALVIFEN.Npc;

namespace ZALVIFEN.Npc.Shopkeeper
{
    public class ShopkeeperStateMachine : NetworkStateMachine<IState>, IStreamInteractable<NetworkIdentity>
    {
        [Header("Config")]
        [SerializeField] private string purchaseAnim = "Purchase";
        [SerializeField] private int purchaseAnimLayer = 1;
        /// <summary>
        /// A collision reacts only when its impulse magnitude is above this value; with 1, an
        /// impulse of 0.8 is ignored and one of 1.5 reacts.
        /// </summary>
        [SerializeField] private float reactImpactThreshold = 1;
        /// <summary>
        /// Seconds added to Time.time after a greeting before another greeting may play.
        /// </summary>
        [SerializeField] private float newTargetSfxCooldown = 10;

        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;
        [SerializeField] private CapsuleCollider _collider;

        [Header("External")]
        [OverrideInstanceField][SerializeField] private Shop _shop;

        /// <summary>
        /// Crouch shape that SetCrouch applies; the idle shape it restores is read from the
        /// collider in Awake.
        /// </summary>
        [SerializeField] private float colliderCrouchHeight;
        [SerializeField] private Vector3 colliderCrouchCenter;

        [Header("Sfx")]
        [SerializeField] private EventReference purchaseSfx;

        [SerializeField] private EventReference crouchSfx;
        [SerializeField] private EventReference uncrouchSfx;
        
        [SerializeField] private EventReference newTargetVoSfx;
        [SerializeField] private EventReference purchaseDefaultVoiceSfx;
        [SerializeField] private EventReference sellVoSfx;
        [SerializeField] private EventReference teleportDungeonCircleBeginVoSfx;
        [SerializeField] private EventReference outOfStockVoSfx;
        [SerializeField] private EventReference reactVoSfx;
        [SerializeField] private EventReference reactVeggieSfx;

        [Header("State Config")]
        [SerializeField][BoxAreaContainer("")][Space(12)]
        private Idle.Settings _idleSettings;

        private Vector3 colliderIdleCenter;
        private float colliderIdleHeight;

        /// <summary>
        /// Despite the name, this holds the earliest Time.time at which the new-target greeting may
        /// play again.
        /// </summary>
        private float _newTargetSfxLastTime;
        /// <summary>
        /// Default until a voice line plays, and invalid then, which CanPlayVoiceSfx treats as free
        /// to play.
        /// </summary>
        private FMOD.Studio.EventInstance currentVoiceSfx;

        protected override void Awake()
        {
            base.Awake();

            // Recorded before any crouch can change the collider, so SetCrouch(false) restores the
            // authored shape.
            colliderIdleCenter = _collider.center;
            colliderIdleHeight = _collider.height;

            _npcBehaviour.targeting.OnTargetChanged += OnTargetChanged;
            _npcBehaviour.OnAggroAction += OnAggro;
            _npcBehaviour.OnHitAction += OnHit;
            GameManager.OnRoundFinishedAction += OnRoundFinished;
            TeleportDungeonCircle.OnBeginTimerSequenceEvent += OnTeleportDungeonCircleBegin;
        }

        /// <summary>
        /// The static GameManager and TeleportDungeonCircle events are removed here, so they stop
        /// calling into this object once it is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            GameManager.OnRoundFinishedAction -= OnRoundFinished;
            TeleportDungeonCircle.OnBeginTimerSequenceEvent -= OnTeleportDungeonCircleBegin;
        }

        #region Event Handling
        private void OnRoundFinished()
        {
            // Overwrites the gate even if it was later: a round ending at t=100 blocks greetings
            // until t=110.
            _newTargetSfxLastTime = Time.time + 10;
        }

        #endregion

        protected override IState GetInitialState()
        {
            return GetState<Idle.IdleState>();
        }

        protected override void OnInitializeCustomStates()
        {
            Idle.Build(this, _idleSettings);
        }

        /// <summary>
        /// Shop events are handled only on the server, whose handlers forward them to clients;
        /// OnStopServer removes the same three handlers.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();

            if (_shop != null) {
                _shop.OnSellItem += OnSellItem;
                _shop.OnPurchaseMade += OnPurchaseMade;
                _shop.OnOutOfStock += OnOutOfStock;
            }
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            if (_shop != null) {
                _shop.OnSellItem -= OnSellItem;
                _shop.OnPurchaseMade -= OnPurchaseMade;
                _shop.OnOutOfStock -= OnOutOfStock;
            }
        }

        private void OnPurchaseMade(NetworkPuppetProp networkPuppetProp)
        {
            if (isServer) {
                // A null prop sends a null identity, and the client then uses the default purchase
                // voice.
                RpcOnPurchaseMade(networkPuppetProp?.NetworkIdentity);
            }
        }

        private void OnSellItem(NetworkPuppetProp networkPuppetProp)
        {
            if (isServer) {
                RpcOnSellItem();
            }
        }

        private void OnTeleportDungeonCircleBegin()
        {
            if (isServer) {
                RpcOnTeleportDungeonCircleBegin();
            }
        }

        private void OnOutOfStock()
        {
            if (isServer) {
                RpcOnOutOfStock();
            }
        }

        private void OnTargetChanged(Transform oldTarget, Transform newTarget)
        {
            if (isServer) {
                // Only a change from no target to a target gets past this point; switching between
                // targets or losing one returns here, so the inner null check below always holds.
                if (oldTarget != null || newTarget == null) return;

                RpcOnTargetChanged();

                if (oldTarget == null) {
                    // Example with a cooldown of 10: a greeting at t=50 sets the gate to 60, so a
                    // new target at t=55 still gets RpcOnTargetChanged but no greeting.
                    if (Time.time >= _newTargetSfxLastTime) {
                        _newTargetSfxLastTime = Time.time + newTargetSfxCooldown;
                        RpcOnTargetChangedSfx();
                    }
                }
            }
        }

        #region Customer Interaction
        public bool Enabled => enabled;
        /// <summary>
        /// A stream hit passes no source, so it always gets the plain react voice.
        /// </summary>
        public void OnStreamHit(NetworkIdentity casterIdentity, RaycastHit hit, ChanneledStreamView streamVFX)
        {
            DoReact();
        }
        #endregion

        #region Detection Event Handling
        private void OnAggro(NetworkIdentity identity)
        {
            if (identity == null) return;
            // Null identities and AI pawns are ignored; aggro from anything else triggers a
            // reaction.
            if (identity.TryGetComponent(out Pawn pawn) && pawn.IsAI) return;
            DoReact();
        }
        private void OnHit(int damage, Vector3 forceDir, NetworkIdentity source = null)
        {
            // Zero or negative damage does not trigger a reaction.
            if (damage > 0)
            {
                DoReact();
            }
        }
        private void OnCollisionEnter(Collision collision)
        {
            if(collision.transform.CompareTag("IgnoreCollision")) return;
            // Pawns are found by checking the root object, and that root is also what the veggie
            // check in DoReact inspects.
            if (collision.transform.root.TryGetComponent(out Pawn _)) return;
            if (collision.impulse.magnitude > reactImpactThreshold)
            {
                DoReact(collision.transform.root.gameObject);
            }
        }

        private void DoReact(GameObject sourceGameObject = null)
        {
            // Clients return here; while already in React a new hit does nothing, so neither the
            // state nor the voice line restarts.
            if (!isServer) return;
            if (currentState is Idle.ReactState) return;
            EnqueueTransition<Idle.ReactState>();

            // A source carrying PropIngredient gets the veggie voice, anything else the plain
            // react voice; both RPCs cut the current voice.
            if (sourceGameObject != null && sourceGameObject.TryGetComponent(out PropIngredient _)) {
                RpcOnReactVeggieVoiceSfx();
            } else {
                RpcOnReactVoiceSfx();
            }
        }
        #endregion

        public void SetCrouch(bool isCrouch)
        {
            // The collider change runs locally wherever this is called; only the server sends the
            // crouch sounds to clients.
            _collider.height = isCrouch ? colliderCrouchHeight : colliderIdleHeight;
            _collider.center = isCrouch ? colliderCrouchCenter : colliderIdleCenter;

            if(isServer)
            {
                if (isCrouch)
                    RpcOnCrouch();
                else
                    RpcOnUncrouch();
            }
        }

        private bool CanPlayVoiceSfx()
        {
            if (!currentVoiceSfx.isValid()) return true;
            
            currentVoiceSfx.getTimelinePosition(out var position);
            currentVoiceSfx.getDescription(out var description);
            description.getLength(out var length);
            
            // FMOD reports both values in milliseconds: a 3000 ms line at 2600 has 400 left and
            // returns true, but at 2000 it returns false.
            return (length - position) < 500; // 500ms remaining
        }

        #region Rpcs

        [ClientRpc]
        private void RpcOnPurchaseMade(NetworkIdentity propIdentity)
        {
            // The purchase sound plays without checks, and the voice line plays only if the
            // current one is nearly done; the animation below plays even without an AudioManager.
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(purchaseSfx, transform.position);

                if (CanPlayVoiceSfx()) {
                    EventReference reference = purchaseDefaultVoiceSfx;
                    if (propIdentity != null && _shop != null)
                    {
                        // The first pool whose prop has the same asset id ends the search; if that
                        // pool has no purchase sound, the default voice is kept.
                        foreach (var section in _shop.Sections) {
                            var pool = section.propPool.FirstOrDefault(x => x.prop.NetworkIdentity.assetId == propIdentity.assetId);
                            if (pool != null)
                            {
                                if (pool.purchaseSfx.IsNull)
                                    break;

                                reference = pool.purchaseSfx;
                                break;
                            }
                        }
                    }
                    
                    currentVoiceSfx = audioManager.PlayEvent(reference, transform.position);
                }
            }

            // Restarts the purchase animation from normalized time 0 on its layer, so back-to-back
            // purchases replay it.
            _npcBehaviour.Animator.Play(purchaseAnim, purchaseAnimLayer, 0);
        }

        [ClientRpc]
        private void RpcOnSellItem()
        {
            if (Service.Get(out AudioManager audioManager))
            {
                // A sale uses the same sound and animation as a purchase, but the sell voice line.
                audioManager.PlayEvent(purchaseSfx, transform.position);

                if (CanPlayVoiceSfx()) {
                    currentVoiceSfx = audioManager.PlayEvent(sellVoSfx, transform.position);
                }
            }

            _npcBehaviour.Animator.Play(purchaseAnim, purchaseAnimLayer, 0);
        }

        [ClientRpc]
        private void RpcOnTargetChanged() {}

        [ClientRpc]
        private void RpcOnTargetChangedSfx()
        {
            // The cooldown is checked on the server; here the greeting only waits for the current
            // voice to be nearly over.
            if (CanPlayVoiceSfx() && Service.Get(out AudioManager audioManager)) {
                currentVoiceSfx = audioManager.PlayEvent(newTargetVoSfx, transform.position);
            }
        }

        [ClientRpc]
        private void RpcOnOutOfStock()
        {
            // Out-of-stock cuts the current voice at once instead of waiting, so this line plays
            // whenever an AudioManager is found.
            if (currentVoiceSfx.isValid()) currentVoiceSfx.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);

            if (Service.Get(out AudioManager audioManager)) {
                currentVoiceSfx = audioManager.PlayEvent(outOfStockVoSfx, transform.position);
            }
        }

        [ClientRpc]
        private void RpcOnTeleportDungeonCircleBegin()
        {
            // The teleport announcement also cuts the current voice line at once.
            if (currentVoiceSfx.isValid()) currentVoiceSfx.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);

            if (Service.Get(out AudioManager audioManager)) {
                currentVoiceSfx = audioManager.PlayEvent(teleportDungeonCircleBeginVoSfx, transform.position);
            }
        }

        [ClientRpc]
        private void RpcOnCrouch()
        {
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(crouchSfx, transform.position);
            }
        }

        [ClientRpc]
        private void RpcOnUncrouch()
        {
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(uncrouchSfx, transform.position);
            }
        }

        [ClientRpc]
        public void RpcReactStart()
        {
            _npcBehaviour.Animator.ResetTrigger(_idleSettings._reactSettings.exitAnimationTrigger);

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(_idleSettings._reactSettings.sfxEvent, transform.position);
            }
        }

        [ClientRpc]
        public void RpcReactEnd()
        {
            _npcBehaviour.Animator.SetTrigger(_idleSettings._reactSettings.exitAnimationTrigger);

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(_idleSettings._reactSettings.endSfxEvent, transform.position);
            }
        }

        [ClientRpc]
        private void RpcOnReactVoiceSfx()
        {
            // A reaction cuts any voice line at once, so the react voice takes over
            // currentVoiceSfx.
            if (currentVoiceSfx.isValid()) currentVoiceSfx.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);

            if (Service.Get(out AudioManager audioManager)) {
                currentVoiceSfx = audioManager.PlayEvent(reactVoSfx, transform.position);
            }
        }

        [ClientRpc]
        private void RpcOnReactVeggieVoiceSfx()
        {
            if (currentVoiceSfx.isValid()) currentVoiceSfx.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);

            if (Service.Get(out AudioManager audioManager)) {
                currentVoiceSfx = audioManager.PlayEvent(reactVeggieSfx, transform.position);
            }
        }
        #endregion
    }
}
