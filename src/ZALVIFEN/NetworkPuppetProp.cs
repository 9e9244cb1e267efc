/*
 * Runs a networked, physically simulated prop that a pawn can grab, hold in either hand, drop,
 * throw, put in an inventory and use. Server-only methods change the synced currentState. Its
 * hook, OnPropStateChanged, turns each old-to-new transition into visual and physics changes: it
 * attaches the PuppetMasterProp to a hand muscle, hides meshes, toggles physics and the velocity
 * sound. Client entry points (HandleDrop, HandleThrow, HandleGrab, ReleaseGrab, Use) send a
 * command when not on the server and call the server code directly when they are. After the holder
 * lets go, collisions with that pawn's capsule are ignored until a deadline that FixedUpdate
 * checks.
 */
using System;
using BAP;
using FMODUnity;
using Mirror;
using RootMotion.Dynamics;
using UnityEngine;
using UnityEngine.Serialization;

namespace ZALVIFEN
{
    /// <summary>
    /// Awake fetches PuppetMasterProp with GetComponent and most members use it without a null
    /// check, so the attribute keeps that component present.
    /// </summary>
    [RequireComponent(typeof(PuppetMasterProp))]
    public class NetworkPuppetProp : Interactable, IPickupable<NetworkIdentity>
    {
        /// <summary>
        /// Seconds compared against Time.time minus lastInteractTime in CanInteract. With 0.5, an
        /// interaction 0.3 s after the last use is refused. That check is reached only for
        /// identities without a Pawn component.
        /// </summary>
        [Header("Prop Settings")][SerializeField] 
        protected float useCooldown = 0.5f;
        /// <summary>
        /// Read only through Persistable, which also returns false while IsShopItem is set.
        /// </summary>
        [SerializeField] protected bool persistable = true;
        
        [BoxBackground][SerializeField] protected ItemData itemData;
        
        [Header("Shop")]
        [SerializeField] public int purchasePrice;
        
        protected PuppetMasterProp puppetProp;
        
        private Rigidbody _rigidBody;
        private VelocitySfxFmodEvent _velocitySfxEvent;

        public PuppetMasterProp PuppetProp => puppetProp;
        public Rigidbody Rigidbody => _rigidBody;

        public ItemData ItemData => itemData;

        public event Action OnInteractedWith;
        /// <summary>
        /// The server writes this, Mirror replicates it, and the hook receives both the old and new
        /// values. Every state change must therefore go through an assignment of a whole new
        /// PropStateData for clients to react.
        /// </summary>
        [SyncVar(hook = nameof(OnPropStateChanged))]
        protected PropStateData currentState;
        public PropStateData CurrentState
        {
            get => currentState;
            set => currentState = value;
        }

        /// <summary>
        /// Stamped on the server in UseProp and synced, so clients' cooldown checks in CanInteract
        /// use the server's time of last use.
        /// </summary>
        [SyncVar(hook = nameof(OnInteractTimeChanged))]
        private float lastInteractTime;
        
        /// <summary>
        /// Resolves the stored net id through NetworkClient.spawned, so it returns null wherever
        /// that identity is not spawned for the local client.
        /// </summary>
        public NetworkIdentity InteractorIdentity => currentState.InteractorIdentity;
        
        /// <summary>
        /// CanUse invokes this as a single Func. With several subscribers, only the last one's
        /// return value decides.
        /// </summary>
        public event Func<NetworkIdentity, NetworkPuppetProp,bool> CanUseAction;
        public event Action<PropStateData, PropStateData> OnCurrentStateChangedAction;
        public event Action<bool> SvOnPropUsed;
        public event Action<bool> ClOnPropUsed;
        public event Action OnItemDataChanged;
        
        private float _physicsInvulnerableTime;
        /// <summary>
        /// Inclusive comparison: a drop at fixedTime 10.00 with fixedDeltaTime 0.02 keeps this true
        /// through fixedTime 10.02, which covers the drop step and the next one.
        /// </summary>
        public bool IsPhysicsInvulnerable => Time.fixedTime <= _physicsInvulnerableTime;

        //for simulating distinct purchases
        public bool IsShopItem { get; set; } = false;

        //used for saving to avoid duplication
        public bool Persistable => persistable && !IsShopItem;
        public virtual bool IsUsable { get; internal set; }
        /// <summary>
        /// Fixed-time deadline after which FixedUpdate restores collisions with
        /// ignoreCollisionOwner. Zero means no restore is pending.
        /// </summary>
        private float ignoreCollisionOwnerTime;
        private Pawn ignoreCollisionOwner;

        /// <summary>
        /// Used by StartCollisionIgnore on every transition out of BeingHeld where the holder has a
        /// Pawn, not only on throws.
        /// </summary>
        [Header("Collision Settings")]
        [Tooltip("The duration for which the prop will ignore player collisions when thrown.")]
        [SerializeField] private float throwIgnorePlayerCollisionDuration = 0.5f;
        
        public bool IsGrabable { get; set; } = true;

        /// <summary>
        /// Stays null when no LocalisationManager is registered, and ShowTooltip then falls back to
        /// null text unless interactStr is set.
        /// </summary>
        private string _displayName;

        public string DisplayName
        {
            get => _displayName;
            set => _displayName = value;
        }

        protected override void Awake()
        {
            base.Awake();

            puppetProp = GetComponent<PuppetMasterProp>();
            _rigidBody = GetComponent<Rigidbody>();
            _velocitySfxEvent = GetComponentInChildren<VelocitySfxFmodEvent>();

            // Translates once immediately so DisplayName is filled before any language change.
            // OnDestroy removes the same handler.
            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged += OnLanguageChanged;
                
                OnLanguageChanged(localisationManager.CurrentTranslator);
            }

            // Ensure rigidbody has proper collision detection mode for physics interactions
            if (_rigidBody != null && _rigidBody.collisionDetectionMode == CollisionDetectionMode.Discrete)
            {
                // Only Discrete is upgraded; any other mode set on the Rigidbody is left
                // unchanged.
                _rigidBody.collisionDetectionMode = CollisionDetectionMode.Continuous;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            // Dropping these subscribers releases references held by listeners once the prop is
            // destroyed.
            OnCurrentStateChangedAction = null;
            ClOnPropUsed = null;
            OnItemDataChanged = null;

            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged -= OnLanguageChanged;
            }
        }
        
        private void OnLanguageChanged(Translator translator)
        {
            // Requires itemData to be assigned, since its localisationKey is read on every
            // language change.
            _displayName = translator.Translate(itemData.localisationKey);
        }

        /// <summary>
        /// A null identity is refused. Otherwise only the Idle state matters, and the identity
        /// itself is not inspected.
        /// </summary>
        public bool CanPickedUpBy(NetworkIdentity identity)
        {
            if (identity == null)
            {
                return false;
            }
            
            return currentState.state == PropState.Idle;
        }
        public bool RequestPickup(NetworkIdentity identity, bool rightHand)
        {
            return true;
        }

        /// <summary>
        /// A client forwards the request to the server through its own PawnPropInteractions. The
        /// server drops only if this interactor holds the prop, yet true is returned in both cases
        /// once a PawnPropInteractions exists.
        /// </summary>
        public bool HandleDrop(NetworkIdentity identity)
        {
            if (identity == null)
            {
                return false;
            }

            PawnPropInteractions propInteractions = identity.GetComponent<PawnPropInteractions>();
            
            if (propInteractions == null)
            {
                return false;
            }
            if (!isServer)
            {
                propInteractions.CmdRequestDrop(netId);
            }
            else if (currentState.state == PropState.BeingHeld && currentState.Interactor == propInteractions)
            {
                ServerHandleDrop(true);
            }

            return true;
        }

        public bool HandleThrow(NetworkIdentity identity, Vector3 throwForce = default)
        {
            if (identity == null || identity.transform == null)
            {
                return false;
            }

            // A zero vector means "no force given". For a holder facing (0,0,1), the default
            // becomes (0,5,30), which ServerHandleDrop adds as an instant velocity change.
            if (throwForce == default)
            {
                throwForce = identity.transform.forward * 30f + Vector3.up * 5f;
            }

            PawnPropInteractions propInteractions = identity.GetComponent<PawnPropInteractions>();
            
            if (propInteractions == null)
            {
                return false;
            }
            // Unlike HandleDrop, the server path returns false when the prop is not held by this
            // interactor.
            if (!isServer)
            {
                propInteractions.CmdRequestThrow(netId, throwForce);
            }
            else if (currentState.state == PropState.BeingHeld && currentState.Interactor == propInteractions)
            {
                ServerHandleDrop(true, throwForce);
            }
            else
            {
                return false;
            }

            return true;
        }

        public event Action<NetworkIdentity> OnGrabEvent;
        public event Action<NetworkIdentity> OnReleaseEvent;

        /// <summary>
        /// On a host, both this call and SvOnGrab raise OnGrabEvent, so subscribers there see it
        /// twice for one grab.
        /// </summary>
        public virtual void HandleGrab(NetworkIdentity identity)
        {
            OnGrabEvent?.Invoke(identity);
            
            // Interpolation is turned on only on the grabbing owner's side; remote grabbers get it
            // in SvOnGrab on the server.
            if (identity.isOwned)
            {
                _rigidBody.interpolation = RigidbodyInterpolation.Interpolate;
            }
            // Branches on the grabber's isServer, not the prop's, so a host's own pawn goes
            // straight to SvOnGrab.
            if (!identity.isServer)
            {
                CmdOnGrab(identity);
            }
            else
            {
                SvOnGrab(identity);
            }
        }

        public virtual void ReleaseGrab(NetworkIdentity identity)
        {
            OnReleaseEvent?.Invoke(identity);
            
            if (identity.isOwned)
            {
                _rigidBody.interpolation = RigidbodyInterpolation.None;
            }
            if (!identity.isServer)
            {
                CmdOnReleaseGrab(identity);
            }
            else
            {
                SvOnReleaseGrab(identity);
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdOnGrab(NetworkIdentity identity, NetworkConnectionToClient sender = null)
        {
            // requiresAuthority is false, so any client may call this. The sender check accepts
            // only identities owned by the calling connection, which keeps one client from
            // grabbing on behalf of another.
            if (identity == null || identity.connectionToClient != sender)
            {
                return;
            }

            SvOnGrab(identity);
        }

        public virtual void SvOnGrab(NetworkIdentity identity)
        {
            OnGrabEvent?.Invoke(identity);
            
            if (identity == null)
            {
                return;
            }

            if (!identity.isLocalPlayer && _rigidBody != null)
            {
                _rigidBody.interpolation = RigidbodyInterpolation.Interpolate;
            }

            // Records the grabber's net id on a ValuableObject, if present, the same way
            // ServerHandleDrop records the last holder.
            if (TryGetComponent(out ValuableObject valuableObject))
            {
                valuableObject.SetAndPropagateRecentInteractor(identity.netId);
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdOnReleaseGrab(NetworkIdentity identity, NetworkConnectionToClient sender = null)
        {
            // Same ownership check as CmdOnGrab, so only the connection owning identity can
            // release through it.
            if (identity == null || identity.connectionToClient != sender)
            {
                return;
            }

            SvOnReleaseGrab(identity);
        }

        public virtual void SvOnReleaseGrab(NetworkIdentity identity)
        {
            // Mirrors SvOnGrab: it raises the event before the null check and turns interpolation
            // back off only for non-local grabbers.
            OnReleaseEvent?.Invoke(identity);
            
            if (identity == null)
            {
                return;
            }

            if (!identity.isLocalPlayer && _rigidBody != null)
            {
                _rigidBody.interpolation = RigidbodyInterpolation.None;
            }
        }
        /// <summary>
        /// Checks run in order: null, the base rules, then the Pawn case, then the cooldown and the
        /// inventory state.
        /// </summary>
        public override bool CanInteract(NetworkIdentity identity)
        {
            if (identity == null)
            {
                return false;
            }

            if (!base.CanInteract(identity))
            {
                return false;
            }
            
            // For a pawn the result is decided here, so the cooldown and InInventory checks below
            // apply only to identities without a Pawn.
            if (identity.TryGetComponent(out Pawn pawn))
            {
                return !IsInventoryFull(pawn);
            }
            if (Time.time - lastInteractTime < useCooldown)
            {
                return false;
            }

            if (currentState.state == PropState.InInventory)
            {
                return false;
            }

            return true;
        }

        public virtual bool CanUse(NetworkIdentity identity)
        {
            if (identity == null)
            {
                return false;
            }

            if (!base.CanInteract(identity))
            {
                return false;
            }

            // The property pattern binds the delegate only when it has subscribers, so an
            // unsubscribed event never vetoes use.
            if (CanUseAction is { } func && !func(identity, this))
            {
                return false;
            }

            // Unlike CanInteract there is no cooldown check here, so a usable prop can be used
            // again without waiting.
            if (currentState.state == PropState.InInventory)
            {
                return false;
            }

            return true;
        }

        public override void Interact(NetworkIdentity identity)
        {
            if (identity == null)
            {
                return;
            }
            
            base.Interact(identity);

            // A pickup request goes to the server only while the prop is Idle. Any further
            // validation happens in the inventory's command.
            if (CanPickedUpBy(identity) && identity.TryGetComponent(out PawnInventory inventory))
            {
                inventory.CmdAttemptPickup(this);
            }
        }

        public override void ShowTooltip(NetworkIdentity identity)
        {
            // interactStr takes priority over the translated display name when it is not empty.
            string interactStrBuilder = string.IsNullOrEmpty(interactStr) ? _displayName : interactStr;

            // identity must be non-null here, because GetComponent is called on it directly.
            if (IsInventoryFull(identity.GetComponent<Pawn>()))
            {
                interactStrBuilder += " (" + uiTooltip.InventoryFullStr + ")";
            }
            

            // Three prompts are shown. Interact is enabled by CanInteract, Fire shows the grab
            // text only when IsGrabable, and Use shows no text.
            uiTooltip.ShowTooltip(
                interactStrBuilder,
                InputTarget.Interact,
                CanInteract(identity),
                isHeld:false,
                str2: IsGrabable ? uiTooltip.DefaultGrabStr : string.Empty,
                inputTarget2: InputTarget.Fire,
                interactEnabled2: IsGrabable,
                isHeld2: false,
                str3: null,
                inputTarget3: InputTarget.Use, 
                interactEnabled3: true,
                isHeld3: false
                );
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
        }

        public override void OnStopServer()
        {
            base.OnStopServer();

            // Releases a held prop when the server stops. playerDropped stays false, so it drops
            // where it is and the holder's hand slot is cleared.
            if (currentState.state == PropState.BeingHeld && transform != null)
            {
                ServerHandleDrop();
            }
        }

        [Server]
        public virtual void ServerHandleHeld(PawnPropInteractions newOwner, bool rightHand = false)
        {
            if (newOwner == null)
            {
                return;
            }
            
            // Raised before any rejection below, so listeners hear of every attempt with a
            // non-null owner, including refused ones.
            OnInteractedWith?.Invoke();

            // A repeat request for the same hand does nothing. A request for the other hand
            // continues and rewrites the state with the new hand.
            if (currentState.state == PropState.BeingHeld && currentState.isRightHand == rightHand)
            {
                return;
            }

            // The target hand must be empty on the new owner, or the request is dropped without
            // any change.
            if (rightHand && newOwner.NetworkCurrentRightHandNetworkProp != null)
            {
                return;
            }
            if (!rightHand && newOwner.NetworkCurrentLeftHandNetworkProp != null)
            {
                return;
            }
            
            // Existing client authority is removed before the new owner's connection receives it,
            // so at most one client holds authority over the prop.
            if (netIdentity != null)
            {
                if (netIdentity.connectionToClient != null)
                {
                    netIdentity.RemoveClientAuthority();
                }

                if (newOwner.connectionToClient != null)
                {
                    netIdentity.AssignClientAuthority(newOwner.connectionToClient);
                }
            }

            if (rightHand)
            {
                newOwner.NetworkCurrentRightHandNetworkProp = this;
            }
            else
            {
                newOwner.NetworkCurrentLeftHandNetworkProp = this;
            }

            // This assignment replicates and fires OnPropStateChanged, which attaches the prop to
            // the chosen hand's muscle.
            currentState = new PropStateData(PropState.BeingHeld, newOwner, rightHand);
        }

        [Server]
        public virtual void ServerHandleDrop(bool playerDropped = false, Vector3 throwForce = default)
        {
            // Idle props are ignored, so repeated drops are harmless. BeingHeld and InInventory
            // both pass.
            if (currentState.state == PropState.Idle)
            {
                return;
            }

            Vector3 dropPosition = transform.position;
            PawnPropInteractions previousOwner = currentState.Interactor;

            if (previousOwner != null)
            {
                if (playerDropped)
                {
                    // A non-zero throwForce picks the throw position, and a plain player drop
                    // picks the drop position. HandleThrow always passes a non-zero force,
                    // HandleDrop passes none.
                    dropPosition = throwForce != default ? previousOwner.GetThrowPosition() : previousOwner.GetDropPosition();
                }
                
                previousOwner.OnPawnItemDropped?.Invoke(gameObject);

                if (currentState.isRightHand)
                {
                    // The slot is cleared only if it still points at this prop, so a different
                    // prop now in that hand is left alone.
                    if (previousOwner.NetworkCurrentRightHandNetworkProp == this)
                    {
                        previousOwner.NetworkCurrentRightHandNetworkProp = null;
                    }
                }
                else
                {
                    if (previousOwner.NetworkCurrentLeftHandNetworkProp == this)
                    {
                        previousOwner.NetworkCurrentLeftHandNetworkProp = null;
                    }
                }
                
                // Makes IsPhysicsInvulnerable true for this fixed step and the next one.
                _physicsInvulnerableTime = Time.fixedTime + Time.fixedDeltaTime;

                if (TryGetComponent(out ValuableObject valuableObject))
                {
                    valuableObject.SetAndPropagateRecentInteractor(previousOwner.netId);
                }
                if (previousOwner.TryGetComponent(out PawnInventory inventory))
                {
                    // Also removes the prop from the former holder's inventory, which covers drops
                    // from the InInventory state.
                    inventory.ServerRemoveItem(netId);
                }
            }

            if (netIdentity != null && netIdentity.connectionToClient != null)
            {
                netIdentity.RemoveClientAuthority();
            }
            
            // The Idle assignment is what triggers OnDropped or OnExitedInventory on clients
            // through the hook.
            currentState = new PropStateData(PropState.Idle, null, false);

            if (transform != null)
            {
                transform.position = dropPosition;
            }

            if (_rigidBody != null)
            {
                // The prop starts with the holder's velocity, so something dropped while running
                // keeps moving with the pawn. Without a pawn it starts at rest.
                if (previousOwner != null && previousOwner.TryGetComponent(out Pawn owner))
                {
                    _rigidBody.linearVelocity = owner.Rigidbody.linearVelocity;
                    _rigidBody.angularVelocity = owner.Rigidbody.angularVelocity;
                }
                else
                {
                    _rigidBody.linearVelocity = Vector3.zero;
                    _rigidBody.angularVelocity = Vector3.zero;
                }

                if (throwForce != Vector3.zero)
                {
                    // VelocityChange ignores mass. A holder moving at (2,0,0) throwing with
                    // (0,5,30) gives the prop a velocity of (2,5,30).
                    _rigidBody.AddForce(throwForce, ForceMode.VelocityChange);
                }
            }
        }

        /// <summary>
        /// Like ServerHandleDrop it clears the hand slot and inventory entry, but it moves nothing
        /// and does not change authority or velocity. It then tells clients to tear down visuals.
        /// </summary>
        [Server]
        public virtual void ServerHandleDestroy()
        {
            if (currentState.state == PropState.Idle)
            {
                return;
            }

            PawnPropInteractions previousOwner = currentState.Interactor;

            if (previousOwner != null)
            {
                if (currentState.isRightHand)
                {
                    if (previousOwner.NetworkCurrentRightHandNetworkProp == this)
                    {
                        previousOwner.NetworkCurrentRightHandNetworkProp = null;
                    }
                }
                else
                {
                    if (previousOwner.NetworkCurrentLeftHandNetworkProp == this)
                    {
                        previousOwner.NetworkCurrentLeftHandNetworkProp = null;
                    }
                }

                if (previousOwner.TryGetComponent(out PawnInventory inventory))
                {
                    inventory.ServerRemoveItem(netId);
                }
            }

            currentState = new PropStateData(PropState.Idle, null, false);

            RpcOnDestroy();
        }
        [Server]
        public virtual void ServerSetInInventory(PawnPropInteractions newOwner)
        {
            // Allowed from Idle or BeingHeld. The hand slot is cleared, but the PawnInventory
            // itself is not changed here.
            if (currentState.state == PropState.InInventory)
            {
                return;
            }
            
            PawnPropInteractions previousOwner = currentState.Interactor;
            
            if (previousOwner != null)
            {
                if (currentState.isRightHand)
                {
                    if (previousOwner.NetworkCurrentRightHandNetworkProp == this)
                    {
                        previousOwner.NetworkCurrentRightHandNetworkProp = null;
                    }
                }
                else
                {
                    if (previousOwner.NetworkCurrentLeftHandNetworkProp == this)
                    {
                        previousOwner.NetworkCurrentLeftHandNetworkProp = null;
                    }
                }
            }

            if (netIdentity != null && netIdentity.connectionToClient != null)
            {
                netIdentity.RemoveClientAuthority();
            }
            
            // isRightHand is always false in this state, which UpdatePickupOffsets in the hook
            // receives.
            currentState = new PropStateData(PropState.InInventory, newOwner, false);
        }
        
        protected virtual void OnPickedUp(PropStateData stateData)
        {
            // Picks the muscle for the hand recorded in the state. A missing interactor yields
            // null, which SetMuscleProp ignores.
            PropMuscle propMuscle = stateData.isRightHand ? stateData.Interactor?.RightHandPropMuscle : stateData.Interactor?.LeftHandPropMuscle;
            SetMuscleProp(propMuscle, puppetProp);
            
            puppetProp.followOwner = true;
            
            PawnMaterial material = stateData.InteractorPawn?.PawnMaterial;
            // Hides the held mesh while the holder's PawnMaterial reports not visible, keeping the
            // prop as hidden as its holder.
            if (material != null && !material.IsVisible && puppetProp != null && puppetProp.meshRoot != null)
            {
                puppetProp.meshRoot.gameObject.SetActive(false);
            }
        }

        protected virtual void OnDropped(PropStateData stateData)
        {
            PropMuscle propMuscle = stateData.isRightHand ? stateData.Interactor?.RightHandPropMuscle : stateData.Interactor?.LeftHandPropMuscle;

            // Detaches only if that muscle still carries this prop, so a prop attached to the hand
            // since then stays.
            if (propMuscle != null && propMuscle.currentProp == puppetProp)
            {
                SetMuscleProp(propMuscle, null);
            }
            puppetProp.followOwner = false;
            if (puppetProp != null && puppetProp.meshRoot != null)
            {
                puppetProp.meshRoot.gameObject.SetActive(true);
            }

            // Starts the collision-ignore window against the former holder's capsule so the
            // released prop does not collide with them at once.
            if (stateData.Interactor != null && stateData.Interactor.TryGetComponent(out Pawn owner))
            {
                StartCollisionIgnore(owner);
            }
        }

        protected virtual void OnEnteredInventory(PropStateData stateData)
        {
            if (puppetProp != null && puppetProp.meshRoot != null)
            {
                puppetProp.meshRoot.gameObject.SetActive(false);
            }
            // Physics is disabled and followOwner is set, so the prop follows its owner while it
            // is hidden in the inventory.
            puppetProp.SetPhysicsActive(false);
            puppetProp.followOwner = true;
        }

        protected virtual void OnExitedInventory(PropStateData stateData)
        {
            if (puppetProp != null && puppetProp.meshRoot != null)
            {
                puppetProp.meshRoot.gameObject.SetActive(true);
            }
            puppetProp.SetPhysicsActive(true);
            puppetProp.followOwner = false;
        }
        
        protected virtual void OnPropStateChanged(PropStateData oldState, PropStateData newState)
        {
            // Offsets are updated for the new hand before any enter or exit handler runs.
            puppetProp.UpdatePickupOffsets(newState.isRightHand);

            if (_velocitySfxEvent != null)
            {
                // The velocity sound plays only while Idle, so carried or stored props make no
                // impact sounds.
                _velocitySfxEvent.enabled = newState.state == PropState.Idle;
            }

            // Exit handlers for the old state run first, then enter handlers for the new one.
            // Going from BeingHeld to InInventory therefore calls OnDropped, then
            // OnEnteredInventory.
            if (oldState.state == PropState.Idle)
            {
                if (TryGetComponent(out ValuableObject valuableObject))
                {
                    valuableObject.StopShowValue();
                }
            }
            else if (oldState.state == PropState.BeingHeld)
            {
                OnDropped(oldState);
            }
            else if (oldState.state == PropState.InInventory)
            {
                OnExitedInventory(oldState);
            }

            if (newState.state != PropState.Idle)
            {
                if (newState.state == PropState.BeingHeld)
                {
                    OnPickedUp(newState);
                }
                else if (newState.state == PropState.InInventory)
                {
                    OnEnteredInventory(newState);
                }
            }

            // External listeners are notified last, after all visual and physics changes are in
            // place.
            OnCurrentStateChangedAction?.Invoke(oldState, newState);
        }
        
        /// <summary>
        /// A plain Command needs client authority, which ServerHandleHeld gives to the holder's
        /// connection.
        /// </summary>
        [Command]
        private void CmdUseProp(bool useInput)
        {
            UseProp(useInput);
        }

        [Server]
        protected virtual void OnPropUsed(bool useInput)
        {
        }

        /// <summary>
        /// The owner is excluded because Use already runs ClUseProp locally on the calling client,
        /// so it would otherwise run twice there.
        /// </summary>
        [ClientRpc(includeOwner = false)]
        protected virtual void RpcPropUsed(bool useInput)
        {
            ClUseProp(useInput);
        }

        [Server]
        private void UseProp(bool useInput)
        {
            // Order: stamp the cooldown time, raise the server event, run the subclass hook, then
            // broadcast to other clients.
            lastInteractTime = Time.time;
            
            SvOnPropUsed?.Invoke(useInput);

            OnPropUsed(useInput);
            
            RpcPropUsed(useInput);
        }

        protected virtual void ClUseProp(bool useInput)
        {
            ClOnPropUsed?.Invoke(useInput);
        }
        
        public void Use(NetworkIdentity identity, bool useInput)
        {
            if (identity == null)
            {
                return;
            }

            // On a host, isServer and isClient are both true, so UseProp and ClUseProp both run
            // here in one call.
            if (!isServer)
            {
                CmdUseProp(useInput);
            }
            else
            {
                UseProp(useInput);
            }

            if (isClient)
            {
                ClUseProp(useInput);
            }
        }
        
        [ClientRpc]
        private void RpcOnDestroy()
        {
            // Runs the hook with a transition from each client's current state to Idle, which
            // detaches, re-shows and re-enables the prop. The right-hand flag in the new state
            // means right-hand offsets are used.
            OnPropStateChanged( currentState, new PropStateData(PropState.Idle, null, true));
        }

        public void SetMuscleProp(PropMuscle muscle, PuppetMasterProp prop)
        {
            if (muscle == null || muscle.gameObject == null)
            {
                return;
            }
            // Reassigning only on change avoids extra refreshes. When the muscle is enabled, the
            // update and a zero-time pre-simulate step run immediately rather than waiting for the
            // next simulation step.
            if (muscle.currentProp != prop)
            {
                muscle.currentProp = prop;

                if (muscle.enabled)
                {
                    muscle.OnUpdate();
                    muscle.puppetMaster.OnPreSimulate(0, false);
                }
            }
        }

        private void StartCollisionIgnore(Pawn owner)
        {
            if (owner == null)
            {
                return;
            }

            // An inactive prop gets no ignore window and no restore deadline.
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            OwnerCollisionIgnore(owner, true);
            // With a drop at fixedTime 12.0 and a 0.5 duration, collisions come back at the first
            // fixed step after 12.5.
            ignoreCollisionOwnerTime = Time.fixedTime + throwIgnorePlayerCollisionDuration;
            ignoreCollisionOwner = owner;
        }

        private void OwnerCollisionIgnore(Pawn owner, bool ignore)
        {
            if (owner == null)
            {
                return;
            }

            // Covers every child collider, and FixedUpdate calls this again with false to undo
            // exactly the same set.
            foreach (Collider collider in GetComponentsInChildren<Collider>())
            {
                Physics.IgnoreCollision(owner.CapsuleCollider, collider, ignore);
            }
        }

        public bool IsInventoryFull(Pawn pawn)
        {
            if (pawn == null)
            {
                return false;
            }
            
            // Full only when both hands hold props and the inventory is full. A pawn with a free
            // hand is never full.
            return pawn.PropInteractions.NetworkCurrentLeftHandNetworkProp != null &&
                   pawn.PropInteractions.NetworkCurrentRightHandNetworkProp != null &&
                   pawn.Inventory.IsFull();
        }
        
        private void FixedUpdate()
        {
            // The restore runs only on clients, matching StartCollisionIgnore, which runs from the
            // client-side hook.
            if (!isClient)
            {
                return;
            }
            
            // Zero is the sentinel for "nothing pending", so the restore runs once per window and
            // then clears the deadline and the owner.
            if (ignoreCollisionOwnerTime != 0 && Time.fixedTime - ignoreCollisionOwnerTime > 0)
            {
                OwnerCollisionIgnore(ignoreCollisionOwner, false);
                ignoreCollisionOwnerTime = 0;
                ignoreCollisionOwner = null;
            }
        }

        private void OnInteractTimeChanged(float oldTime, float newTime)
        {
            // Copies the synced value into the field again.
            lastInteractTime = newTime;
        }
        
        /// <summary>
        /// Events can be raised only inside their declaring class, so subclasses call this to
        /// notify OnItemDataChanged listeners.
        /// </summary>
        protected void NotifyItemDataChanged()
        {
            OnItemDataChanged?.Invoke();
        }
        
        // Data structure to hold prop state information
        
        public struct PropStateData
        {
            public PropState state;
            /// <summary>
            /// Only the net id is stored, so the struct syncs as plain values. Zero means no
            /// interactor, and the properties below resolve it on each read.
            /// </summary>
            public uint interactorNetId;
            public bool isRightHand; // If BeingHeld, indicates which hand the prop is in

            public PropStateData(PropState state = PropState.Idle, PawnPropInteractions owner = null, bool rightHand = true)
            {
                this.state = state;
                // A null owner becomes 0, which all three lookup properties treat as no
                // interactor.
                this.interactorNetId = owner?.netId ?? 0;
                this.isRightHand = rightHand;
            }

            public Pawn InteractorPawn
            {
                get
                {
                    if (interactorNetId == 0)
                    {
                        return null;
                    }

                    NetworkIdentity identity = InteractorIdentity;
                    
                    if (identity == null)
                    {
                        return null;
                    }
                    
                    return identity.GetComponent<Pawn>();
                }
            }
            
            public PawnPropInteractions Interactor
            {
                get
                {
                    if (interactorNetId == 0)
                    {
                        return null;
                    }

                    NetworkIdentity identity = InteractorIdentity;
                    
                    if (identity == null)
                    {
                        return null;
                    }
                    
                    return identity.GetComponent<PawnPropInteractions>();
                }
            }
            
            public NetworkIdentity InteractorIdentity
            {
                get
                {
                    if (interactorNetId == 0)
                    {
                        return null;
                    }
                    
                    // Looks only in the local client's spawned table, so an identity that is not
                    // spawned there yields null.
                    if (NetworkClient.spawned.TryGetValue(interactorNetId, out NetworkIdentity owner))
                    {
                        return owner;
                    }

                    return null;
                }
            }

            public override string ToString()
            {
                // Formats all three fields, for example "state: BeingHeld, interactorNetId: 7,
                // isRightHand: True".
                return $"state: {state}, interactorNetId: {interactorNetId}, isRightHand: {isRightHand}";
            }
        }
    }
}
