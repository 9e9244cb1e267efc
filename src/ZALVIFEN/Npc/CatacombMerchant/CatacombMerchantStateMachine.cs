/*
 * Runs a networked merchant NPC. It hides, appears when a target comes close or a valuable lies
 * nearby, searches for the nearest acceptable item, and swaps it for a randomly chosen prefab that
 * it holds in its hand and then drops. Server-side states from Idle.Build and Trade.Build call
 * UpdateFindItem, EvaluateTrade, OnTradeComplete, DropTradeResult and OnTradeReject. Three
 * SyncVars (isHidden, currentItem, grabingItem) carry the results to clients, whose hooks toggle
 * the view and attach or release the item. LateUpdate then moves a held item with the animated
 * hand, or aims the IK target at an item it is reaching for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using Utilities;
using Random = System.Random;

namespace ZALVIFEN.Npc.CatacombMerchant
{
    /// <summary>
    /// Starts in Idle.HiddenState and registers the states built by Idle and Trade.
    /// </summary>
    public class CatacombMerchantStateMachine: NetworkStateMachine<IState>
    {
        //References
        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;
        [SerializeField] private Animator _animator;
        [SerializeField] private GameObject viewRootObj;
        [SerializeField] private RandomEventPlaySync hiddenSfxEventPlay;
        [SerializeField] private Transform itemSearchOrigin;
        [SerializeField] private Transform itemDropTr;
        [SerializeField] private Transform pickupAnimatedHandOffset;
        [SerializeField] private Transform pickupHandIKTarget;
        [SerializeField] private TwoBoneIKConstraint pickupHandIKTargetRig;
        //Params
        [Header("Search Items")]
        [SerializeField] private float itemSearchInterval = 1f;
        [SerializeField] private float itemSearchRadius = 2f;
        [SerializeField] private LayerMask itemSearchLayerMask;
        [SerializeField] private float itemSpawnPhysForce = 5f;
        [SerializeField] private string ikWeightAnimatorParameterName = "IKWeight";
        [Header("Trade Config")]
        [Tooltip("By default, all valuable objects are accepted, but these specific objects will also be accepted to trade."),
         SerializeField] private NetworkIdentity[] whitelistedItems;
        /// <summary>
        /// Items that IsItemValidForTrade refuses even if they are whitelisted. SpawnTradeResult
        /// adds each spawned result so the merchant does not buy back its own output, and
        /// OnTradeReject adds each rejected item.
        /// </summary>
        private List<NetworkIdentity> _ignoredItems = new();
        [System.Serializable]
        public class TradeTier
        {
            [Tooltip("The receiving item value threshold for this tier")]
            public int valueThreshold;
            [PrefabChanceProperty("item")] public TradeItem[] items;
        }
        [System.Serializable]
        public class TradeItem
        {
            public NetworkIdentity item;
            [Range(0f, 1f)] public float chance;
        }
        /// <summary>
        /// Weighted table read by SpawnTradeResult, where each entry's chance acts as its weight;
        /// OnValidate keeps at least one entry so the fallback index 0 exists.
        /// </summary>
        [SerializeField, PrefabChanceProperty("item")] private TradeItem[] tradeItems;

        //States
        [Header("State Config")]
        [SerializeField, BoxAreaContainer(""), Space(12)] private Idle.Settings _idleSettings;
        [SerializeField, BoxAreaContainer(""), Space(12)] private Trade.Settings _tradeSettings;

        //Synced state var
        [SyncVar(hook = nameof(OnIsHiddenChanged))] private bool isHidden;
        public bool IsHidden { get => isHidden; set => isHidden = value; }
        [SyncVar(hook = nameof(OnCurrentItemChanged))] private NetworkIdentity currentItem;
        public NetworkIdentity CurrentItem { get => currentItem; set => currentItem = value; }
        [SyncVar(hook = nameof(OnGrabbedItemChanged))] private bool grabingItem;

        /// <summary>
        /// These two values are captured in Awake, before any grab changes the transforms;
        /// StartGrabItem rebuilds the hand offset from defaultHandTransformOffset on every grab.
        /// </summary>
        private Quaternion defaultIkTargetRotation;
        private Quaternion itemGrabRotOffset;
        private Vector3 defaultHandTransformOffset;

        protected override void OnValidate()
        {
            base.OnValidate();

            _tradeSettings._pickUpSettings.OnValidate();

            // An empty or missing table would leave SpawnTradeResult with no index 0 to fall back
            // to.
            if (tradeItems == null || tradeItems.Length == 0)
            {
                tradeItems = new TradeItem[1];
            }
        }

        protected override void Awake()
        {
            base.Awake();

            // Read before any grab, so later centre-of-mass corrections start from the authored
            // position and do not build up.
            defaultHandTransformOffset = pickupAnimatedHandOffset.localPosition;
            defaultIkTargetRotation = pickupHandIKTarget.localRotation;
        }

        void Start()
        {
            // The hook is called directly so the view object and hidden-sound object match the
            // starting isHidden value even when no change arrives.
            OnIsHiddenChanged(isHidden, isHidden);
        }
        
        public override void OnStartServer()
        {
            base.OnStartServer();

            // The overlap buffer starts at 32 slots and exists only after server start, so item
            // searching depends on the server.
            _findColliders = new Collider[32];
        }

        protected override IState GetInitialState() => GetState<Idle.HiddenState>();

        protected override void OnInitializeCustomStates()
        {
            Idle.Build(this, _idleSettings);
            Trade.Build(this, _tradeSettings);
        }

        void Update()
        {
            // The IK weight comes from an animator curve on each client rather than being synced,
            // matching the note above ReleaseGrabItem.
            if (isClient)
            {
                float targetWeight = _animator.GetFloat(ikWeightAnimatorParameterName);
                if (pickupHandIKTargetRig.weight != targetWeight)
                {
                    pickupHandIKTargetRig.weight = targetWeight;
                }
            }
        }

        void LateUpdate()
        {
            // Runs after animation. While grabbing, the item follows the hand; otherwise the IK
            // target is placed on the item so the hand reaches toward it.
            if (currentItem != null)
            {
                if (grabingItem)
                {
                    UpdateGrabbingItem();
                }
                else
                {
                    pickupHandIKTarget.position = currentItem.transform.position;
                }
            }
        }

        public void UpdateFindItem()
        { 
            // _lastItemSearchTime holds the next allowed search time, so the first call searches
            // at once. With an interval of 1, a call at t=0.0 searches and the next search waits
            // until t≥1.0.
            if (Time.time >= _lastItemSearchTime) 
            {
                ProcessNearbyValuables(); 
                _lastItemSearchTime = Time.time + itemSearchInterval; 
            } 
        }
        
        private Collider[] _findColliders;
        private float _lastItemSearchTime;
        private void ProcessNearbyValuables()
        { 
            int count = Physics.OverlapSphereNonAlloc(itemSearchOrigin.position, itemSearchRadius, _findColliders, itemSearchLayerMask); 
            // A full buffer means some colliders may have been missed. The buffer doubles (32→64)
            // for later searches, but this search still uses only the first count results.
            if (count == _findColliders.Length) 
            { 
                Debug.Log($"[CatacombMerchantStateMachine] ProcessNearbyValuables hit array capacity reached ({_findColliders.Length}), doubling array size"); 
                Array.Resize(ref _findColliders, _findColliders.Length * 2);
            } 
 
            float minDsq = float.MaxValue;
            NetworkIdentity closestItem = null;
            for (int i = 0; i < count; i++) 
            { 
                Collider collider = _findColliders[i]; 
                if (collider == null) 
                    continue; 
 
                Transform t = collider.transform; 
                // The item is taken from the root NetworkIdentity, so colliders on child objects
                // count as the whole item; several colliders on one item just test it more than
                // once.
                NetworkIdentity ni = t.root.GetComponent<NetworkIdentity>(); 
                if (ni == null)
                    continue;
                
                if (!IsItemValidForTrade(ni)) 
                    continue; 
                
                //get distance to itemSearch.position
                float dsq = (t.position - itemSearchOrigin.position).sqrMagnitude;
                if (dsq < minDsq) 
                { 
                    minDsq = dsq; 
                    closestItem = ni; 
                }
            } 
 
            // Assigned on every search, so when nothing valid is in range this clears any previous
            // item.
            CurrentItem = closestItem;
        }

        /// <summary>
        /// The order of checks matters. The ignore list beats the whitelist. The whitelist matches
        /// by assetId, so any instance of a listed prefab passes. Anything else needs both
        /// NetworkPuppetProp and ValuableObject, an Idle prop state, and no invincible flag.
        /// </summary>
        public bool IsItemValidForTrade(NetworkIdentity item)
        {
            if (_ignoredItems.Contains(item)) // skip item if we don't want to accept it for whatever reason
                return false;
            if (Array.Exists(whitelistedItems, x => x.assetId == item.assetId)) // If this is a whitelisted item, accept it no matter what
                return true;
            if (!item.TryGetComponent<NetworkPuppetProp>(out var puppetProp) ||
                !item.TryGetComponent<ValuableObject>(out var valuable)) // General rejection case. Only accept puppet props. May remove in the future
                return false;
            if (puppetProp != null && puppetProp.CurrentState.state != PropState.Idle) // Reject weaponized puppet prop
                return false;
            if (item.TryGetComponent<NetworkPhysicsPropDestroy>(out var propDestroy) && propDestroy.invincible) // Reject item that we need to wait to accept
                return false;
            return true;
        }
        
        /// <summary>
        /// Re-runs the validity checks on the chosen item, because it may have changed since the
        /// search, for example by leaving the Idle state.
        /// </summary>
        public bool EvaluateTrade()
        {
            if (CurrentItem == null)
            {
                return false;
            }
            if (!IsItemValidForTrade(CurrentItem))
            {
                return false;
            }
            return true;
        }

        [Server]
        public void OnTradeComplete()
        {
            if (CurrentItem == null)
                return;
            
            // The result is spawned at the received item's position and rotation, so it must be
            // created before that item is destroyed.
            NetworkIdentity spawnedItem = SpawnTradeResult(CurrentItem);
            
            NetworkServer.Destroy(CurrentItem.gameObject);

            // The destroyed item is cleared first. StartGrabItem then makes the spawned item
            // kinematic, fits the hand offset and sets grabingItem. Only then does the spawned
            // item become CurrentItem, which LateUpdate moves with the hand.
            CurrentItem = null;
            StartGrabItem(spawnedItem);
            CurrentItem = spawnedItem;
        }

        NetworkIdentity SpawnTradeResult(NetworkIdentity receivedItem)
        {
            if (receivedItem == null)
            {
                return null;
            }
            // Entries of the same prefab as the received item get weight 0, so an item is not
            // traded for its own kind; others use their chance. If no index is chosen (-1), the
            // first entry is used, even if it is the received item's kind.
            int targetIndex = Utility.GetRandomIndex(tradeItems, x => x.item != null && x.item.assetId == receivedItem.assetId ? 0f : x.chance);
            if (targetIndex == -1)
            {
                targetIndex = 0;
            }
            // Marked as ignored so the search does not pick the merchant's own result up as a new
            // trade.
            NetworkIdentity spawned = GameManager.SpawnNetworkPrefab(tradeItems[targetIndex].item, receivedItem.transform.position, receivedItem.transform.rotation, true).GetComponent<NetworkIdentity>();
            if(!_ignoredItems.Contains(spawned))
                _ignoredItems.Add(spawned);
            return spawned;
        }
        
        [Server]
        public void DropTradeResult()
        {
            if (CurrentItem == null)
            {
                return;
            }
            // The item is moved to the drop point, then given an impulse along its forward axis.
            // With a force of 5 and a mass of 2, the velocity change is 2.5 along
            // itemDropTr.forward.
            CurrentItem.transform.position = itemDropTr.position;
            CurrentItem.transform.rotation = itemDropTr.rotation;
            if (itemSpawnPhysForce > 0f && CurrentItem.TryGetComponent<Rigidbody>(out var rb))
            {
                rb.AddForce(itemDropTr.forward * itemSpawnPhysForce, ForceMode.Impulse);
            }
            // Physics is restored before CurrentItem is cleared, since ReleaseGrabItem needs the
            // item.
            ReleaseGrabItem(CurrentItem);
            CurrentItem = null;
            // Static event, so listeners hear about trades from every merchant.
            OnTradeCompleted?.Invoke(this);
        }

        [Server]
        public void OnTradeReject()
        {
            if (CurrentItem == null)
                return;

            // Guarded so a repeated rejection does not add duplicates.
            if(!_ignoredItems.Contains(CurrentItem))
                _ignoredItems.Add(CurrentItem);
            
            if (CurrentItem.TryGetComponent<NetworkPhysicsPropDestroy>(out var propDestroy))
                propDestroy.TrySetInvulnerableTime(); //hack: forces to refresh in the checks from "IsItemValidForTrade"
        }

        [ClientRpc]
        public void RpcOnAppear()
        {
            if (!viewRootObj.activeSelf)
            {
                viewRootObj.SetActive(true);
            }
        }

        /// <summary>
        /// Called on the server by OnTradeComplete and on clients by the SyncVar hooks, so the
        /// rigidbody and hand offset are set up on each peer.
        /// </summary>
        public void StartGrabItem(NetworkIdentity item)
        {
            grabingItem = true;

            if (item != null)
            {
                if (item.TryGetComponent<Rigidbody>(out var rb))
                {
                    rb.isKinematic = true;
                    rb.detectCollisions = false;
                }

                // rb is null when there is no Rigidbody. The hand offset is shifted by the centre
                // of mass, rotated by the offset's local rotation, so the item's mass centre sits
                // at the hand. For example, default (0,0,0.1), identity rotation and centre
                // (0,0.05,0) give (0,-0.05,0.1).
                Vector3 centerOfMass = rb != null ? rb.centerOfMass : Vector3.zero;
                pickupAnimatedHandOffset.localPosition = defaultHandTransformOffset - pickupAnimatedHandOffset.localRotation * centerOfMass;
                
                if (item.TryGetComponent<NetworkPuppetProp>(out var puppetProp))
                {
                    puppetProp.SvOnGrab(netIdentity);
                }
            }
        }

        void UpdateGrabbingItem()
        {
            // Reapplied every frame while held, so the item stays kinematic and free of collisions
            // even if something re-enables its physics.
            if (currentItem.TryGetComponent<Rigidbody>(out var rb))
            {
                rb.isKinematic = true;
                rb.detectCollisions = false;
            }

            currentItem.transform.position = pickupAnimatedHandOffset.position;
            currentItem.transform.rotation = pickupAnimatedHandOffset.rotation;
        }

        //We don't sync & predict IK targets because NPC update rate is too low and stutters
        public void ReleaseGrabItem(NetworkIdentity item)
        {
            // Undoes StartGrabItem's rigidbody changes and grab notice; the hand offset is left as
            // it is until the next grab.
            grabingItem = false;
            
            if (item != null)
            {
                if (item.TryGetComponent<Rigidbody>(out var rb))
                {
                    rb.isKinematic = false;
                    rb.detectCollisions = true;
                }

                if (item.TryGetComponent<NetworkPuppetProp>(out var puppetProp))
                {
                    puppetProp.SvOnReleaseGrab(netIdentity);
                }
            }
        }

        void OnIsHiddenChanged(bool oldValue, bool newValue)
        {
            // Reads the field rather than newValue, so the manual call from Start works with any
            // arguments. Becoming visible stops the hidden sound with a fade, and on the server
            // the hidden-sound object is active only while hidden.
            viewRootObj.SetActive(!isHidden);
            
            if (!newValue)
            {
                if (hiddenSfxEventPlay.currentEventInstance.isValid())
                {
                    hiddenSfxEventPlay.currentEventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                }
            }

            if (isServer)
            {
                hiddenSfxEventPlay.gameObject.SetActive(isHidden);
            }
        }

        /// <summary>
        /// When the held item changes during a grab, the old item is released and the new one
        /// taken, as in OnTradeComplete's swap.
        /// </summary>
        void OnCurrentItemChanged(NetworkIdentity oldValue, NetworkIdentity newValue)
        {
            if (oldValue != null && grabingItem)
            {
                ReleaseGrabItem(oldValue);
            }
            if (newValue != null && grabingItem)
            {
                StartGrabItem(newValue);
            }
        }

        /// <summary>
        /// Mirrors the flag on clients: a true-to-false change releases currentItem and a
        /// false-to-true change grabs it.
        /// </summary>
        void OnGrabbedItemChanged(bool oldValue, bool newValue)
        {
            if (oldValue)
            {
                ReleaseGrabItem(currentItem);
            }
            if (newValue)
            {
                StartGrabItem(currentItem);
            }
        }

        static public event Action<CatacombMerchantStateMachine> OnTradeCompleted;

        #region Range Finding
        void OnDrawGizmos()
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(itemSearchOrigin.position, itemSearchRadius);
        }
        #endregion
    }

    #region States
    /// <summary>
    /// Builds the idle loop. Hidden goes to Appear when a target is near or an item is found.
    /// Appear goes to Search after its duration. Search goes to Trade.PickUpState if an item is
    /// found, otherwise to Disappear. Disappear goes to Cooldown, and Cooldown goes back to Hidden.
    /// </summary>
    public static class Idle
    {
        public static void Build(CatacombMerchantStateMachine sm, Settings settings)
        {
            sm.RegisterState(new HiddenState(sm).AddComponent(new StateNpcOnTargetDistTriggerComponent(sm._npcBehaviour.targeting, settings._hiddenSettings.appearDistanceSettings, sm.EnqueueTransition<AppearState>))
                .AddComponent(new FoundItemTriggerComponent(sm, sm.EnqueueTransition<AppearState>)));
            sm.RegisterState(new AppearState()
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._appearSettings.sfxEvent))
                .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour, settings._appearSettings.animationSettings))
                .AddComponent(new StateWaitRangeComponent(settings._appearSettings.durationRange, sm.EnqueueTransition<SearchState>)));
            sm.RegisterState(new SearchState()
                .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour, settings._searchSettings.animationSettings))
                .AddComponent(new FoundItemTriggerComponent(sm, sm.EnqueueTransition<Trade.PickUpState>))
                .AddComponent(new StateWaitRangeComponent(settings._searchSettings.durationRange, sm.EnqueueTransition<DisappearState>)));
            sm.RegisterState(new DisappearState()
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._disappearSettings.sfxEvent))
                .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour, settings._disappearSettings.animationSettings))
                .AddComponent(new StateWaitComponent(settings._disappearSettings.duration, sm.EnqueueTransition<CooldownState>)));
            sm.RegisterState(new CooldownState(sm)
                .AddComponent(new StateWaitComponent(settings._dissapearCooldownDuration, sm.EnqueueTransition<HiddenState>)));
        }
        #region Class Definitions
        [Serializable]
        public class Settings
        {
            [BoxArea] [Space(5f)] public HiddenState.Settings _hiddenSettings;
            [BoxArea] [Space(5f)] public AppearState.Settings _appearSettings;
            [BoxArea] [Space(5f)] public SearchState.Settings _searchSettings;
            [BoxArea] [Space(5f)] public DisappearState.Settings _disappearSettings;

            [BoxArea] [Space(5f)] public float _dissapearCooldownDuration = 5f;
        }
        /// <summary>
        /// Each fixed update runs the throttled search and fires the transition whenever an item is
        /// selected, so the state may request it on several fixed updates.
        /// </summary>
        private class FoundItemTriggerComponent : StateComponentBase
        {
            private CatacombMerchantStateMachine _sm;
            private Action _transitionAction;
            public FoundItemTriggerComponent(CatacombMerchantStateMachine sm, Action transitionAction)
            {
                _sm = sm;
                _transitionAction = transitionAction;
            }
            public override void FixedUpdateComponent()
            {
                base.FixedUpdateComponent();

                _sm.UpdateFindItem();
                if (_sm.CurrentItem != null)
                {
                    _transitionAction();
                }
            }
        }
        public class HiddenState: NpcState
        {
            [Serializable]
            public class Settings
            {
                public StateNpcOnTargetDistTriggerComponent.Settings appearDistanceSettings;
            }

            private CatacombMerchantStateMachine _sm;
            public HiddenState(CatacombMerchantStateMachine sm)
            {
                _sm = sm;
            }
            
            /// <summary>
            /// Only the server writes the SyncVar; clients follow through OnIsHiddenChanged.
            /// </summary>
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (isServer)
                {
                    _sm.IsHidden = true;
                }
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                if (isServer)
                {
                    // The RPC turns the view on before the hook runs, so clients see the merchant
                    // even if the isHidden change is processed later.
                    _sm.RpcOnAppear();
                    _sm.IsHidden = false;
                }
            }
        }
        public class AppearState: NpcState
        {
            [Serializable]
            public class Settings
            {
                public RangeFloat durationRange;
                public FMODUnity.EventReference sfxEvent;
                public StateNpcAnimationRpcComponent.Settings animationSettings;
            }
        }
        public class SearchState: NpcState
        {
            [Serializable]
            public class Settings
            {
                public RangeFloat durationRange;
                public StateNpcAnimationRpcComponent.Settings animationSettings;
            }
        }
        public class DisappearState: NpcState
        {
            [Serializable]
            public class Settings
            {
                public StateNpcAnimationRpcComponent.Settings animationSettings;
                public FMODUnity.EventReference sfxEvent;
                public float duration = 2f;
            }
        }
        public class CooldownState: NpcState
        {
            private CatacombMerchantStateMachine _sm;
            public CooldownState(CatacombMerchantStateMachine sm)
            {
                _sm = sm;
            }
            /// <summary>
            /// The merchant hides at the start of the cooldown; HiddenState sets the same flag
            /// again on entry.
            /// </summary>
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (isServer)
                {
                    _sm.IsHidden = true;
                }
            }
        }
        #endregion
    }
    #endregion
}
