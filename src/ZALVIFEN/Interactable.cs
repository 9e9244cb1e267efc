using FMODUnity;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace ZALVIFEN
{
    /// <summary>
    /// Base class for any object that can be interacted with by a player.
    /// Handles networking of interactions, tooltips, and input hints.
    /// </summary>
    public class Interactable : NetworkBehaviour, IInteractable<NetworkIdentity>
    {
        public Outline Outline => outline;
        public NetworkIdentity NetworkIdentity => networkIdentity;

        [Header("Settings")]
        [SerializeField] protected int priority;

        /// <summary>
        /// Min applies only in the inspector. The HoldInteractDuration setter accepts any value.
        /// </summary>
        [field: SerializeField][Min(.1f)] protected float holdInteractDuration = .5f;
        /// <summary>
        /// Not serialized, so every instance starts from these defaults and code must set them.
        /// </summary>
        [field: System.NonSerialized] public CastingAnimationType interactCastAnim = CastingAnimationType.Pickup;
        [field: System.NonSerialized] public bool interactCastFreeHand = true;
        [SerializeField] public string interactStr;

        [Header("FX")]
        [SerializeField] protected EventReference interactEvent;
        [SerializeField] protected EventReference hoverEvent;
        [SerializeField] protected GameObject interactVfx;

        [Header("Components")]
        [SerializeField] private Outline outline;
        [SerializeField] private NetworkIdentity networkIdentity;
        [OverrideInstanceField]
        [SerializeField] public MonoBehaviour[] triggerableComponents;

        [Space(5f)] // Event triggers
        [SerializeField] UnityEvent ClOnInteractEvent;

        // optional callbacks
        public event System.Func<NetworkIdentity, Interactable, bool> CanInteractAction;
        public event System.Func<NetworkIdentity, Interactable, bool> CanHoldInteractAction;
        public event System.Action<Interactable, NetworkIdentity> CustomTooltipAction;


        public event System.Action<Interactable, NetworkIdentity> SvOnHoldInteractAction;
        public event System.Action<Interactable, NetworkIdentity> SvOnInteractAction;
        public event System.Action<Interactable, NetworkIdentity> ClOnInteractAction;

        public static event System.Action<Interactable, NetworkIdentity> SvOnInteractEvent;

        // cache interactStr if we need to replacea Translator variable
        private string _interactKey;

        /// <summary>
        /// Looked up through UIManager on every access. UIManager.Instance must exist whenever
        /// hover, tooltip or interact sounds run.
        /// </summary>
        protected UITooltip uiTooltip => UIManager.Instance.uiTooltip;

        public int Priority => priority;

        public float HoldInteractDuration
        {
            get => holdInteractDuration;
            set => holdInteractDuration = value;
        }

        #region Unity Functions



        /// <summary>
        /// Missing references are looked up on this object first, and NetworkIdentity also on
        /// parents. A missing identity is only logged, and later members use NetworkIdentity
        /// without a null check.
        /// </summary>
        protected virtual void Awake()
        {
            if (Outline == null)
            {
                outline = GetComponent<Outline>();
            }

            if (Outline != null)
            {
                Outline.enabled = false;
            }

            if (NetworkIdentity == null)
            {
                networkIdentity = GetComponent<NetworkIdentity>();

                if (NetworkIdentity == null)
                {
                    networkIdentity = GetComponentInParent<NetworkIdentity>();
                }

                if (NetworkIdentity == null)
                {
                    Debug.LogError("NetworkIdentity not found on " + name);
                }
            }

            // if we need to replace a Translator variable
            _interactKey = interactStr;

            // if we need to swap the translated string programatically
            // such as changing tooltip strings based on release or player state
            if (Service.Get(out LocalisationManager lm))
            {
                // Translated at once so interactStr is in the current language before the first
                // hover, not only after a language switch.
                lm.OnLanguageChanged += OnLanguageChanged;
                OnLanguageChanged(lm.CurrentTranslator);
            }
        }

        protected virtual void OnDestroy()
        {
            if (Service.Get(out LocalisationManager lm))
            {
                // Removes the handler so the manager doesn't call into a destroyed object.
                lm.OnLanguageChanged -= OnLanguageChanged;
            }
        }

        // re-translate the interactStr if the language mangaer changes languages
        private void OnLanguageChanged(Translator translator)
        {
            // Without a key, interactStr is left as assigned. ShowTooltip falls back to the
            // default text when it is empty.
            if (string.IsNullOrEmpty(_interactKey)) { return; }
            interactStr = translator.Translate(_interactKey, this);
        }

        protected virtual void OnDisable()
        {
            // Clears outline, crosshair and tooltip if the local player is focused here. Otherwise
            // they would stay shown for a disabled object.
            if (Pawn.LocalInstance != null && Pawn.LocalInstance.PropInteractions.CurrentInteractable == this)
            {
                OnUnhover(Pawn.LocalInstance.netIdentity);
            }
        }


        #endregion

        #region Interact

        /// <summary>
        /// Base interaction function.
        /// Triggers local FX and calls the appropriate Server or Command method.
        /// </summary>
        /// <param name="identity">Identity of the player interacting</param>
        public virtual void Interact(NetworkIdentity identity)
        {
            // On a host both isClient and isServer hold, so effects play locally and the server
            // logic runs directly. A remote client plays effects immediately, then asks the server
            // through the Command.
            if (NetworkIdentity.isClient)
            {
                ClOnInteractAction?.Invoke(this, identity);

                if (Service.Get(out AudioManager audioManager))
                {
                    // try needing to use the tooltip's default interact event if ours is empty
                    var eventToPlay = interactEvent.IsNull ? uiTooltip.defaultInteractEvent : interactEvent;
                    audioManager.PlayEvent(eventToPlay, transform.position, parent: transform);
                }

                // If we have not null our GameObject
                if (interactVfx != null)
                {
                    VfxManager.Instance.SpawnVfx(interactVfx, transform.position, transform.rotation);
                }

                // invoke pickup animations
                ClOnInteractPickup(identity);
            }

            // authority
            if (!NetworkIdentity.isServer)
            {
                // Pass along to server
                CmdOnInteract(identity);
                // The client stops here. Triggering components and the RPC happen only on the
                // server.
                return;
            }

            // server authority
            SvOnInteract(identity);
        }

        [Command(requiresAuthority = false)]
        void CmdOnInteract(NetworkIdentity identity, NetworkConnectionToClient sender = null)
        {
            // requiresAuthority is false, so any client may call this. The identity must belong to
            // the sending connection, so a client can't interact on another player's behalf.
            // CanInteract is checked again on the server.
            if (identity == null || sender == null || identity.connectionToClient != sender) { return; }
            if (!CanInteract(identity)) { return; }
            SvOnInteract(identity);
        }

        /// <summary>
        /// Server-side interaction logic.
        /// Triggers specified components and signals the RPC.
        /// </summary>
        /// <param name="identity">Identity of the player interacting</param>
        void SvOnInteract(NetworkIdentity identity)
        {
            // Static listeners run before instance listeners.
            SvOnInteractEvent?.Invoke(this, identity);
            SvOnInteractAction?.Invoke(this, identity);

            if (triggerableComponents != null)
            {
                foreach (var component in triggerableComponents)
                {
                    if (component == null) { continue; }
                    // Entries that don't implement ITriggereable are skipped.
                    if (component is ITriggereable triggereable)
                    {
                        triggereable.Trigger();
                    }
                }
            }

            RpcOnInteract(identity);
        }

        [ClientRpc]
        protected virtual void RpcOnInteract(NetworkIdentity identity)
        {
            // isOwned is true on the interacting player's own client, which already played the
            // pickup in Interact. Skipping it avoids a double animation.
            if (identity != null && !identity.isOwned)
            {
                ClOnInteractPickup(identity);
            }
        }

        protected virtual void ClOnInteractPickup(NetworkIdentity identity)
        {
            ClOnInteractEvent?.Invoke();

            if (identity != null && identity.TryGetComponent(out Pawn pawn))
            {
                // do pickup animation
                pawn.View.PlayCastingAnimationFreeHand(interactCastAnim, interactCastFreeHand);
            }
        }

        /// <summary>
        /// Can this interactable be interacted with by the specified identity?
        /// Used for determining validity of Interact requests.
        /// </summary>
        public virtual bool CanInteract(NetworkIdentity identity)
        {
            if (identity == null) { return false; }
            // A multicast Func returns only the last subscriber's result, so an earlier
            // subscriber's false can be overridden.
            if (CanInteractAction != null && CanInteractAction.Invoke(identity, this) == false) { return false; }
            return true;
        }

        #endregion

        #region HoldInteract

        /// <summary>
        /// Can this interactable be held by the specified identity for the specified duration?
        /// Used for determining validity of HoldInteract requests.
        /// Only called by client authority.
        /// </summary>
        public virtual bool CanHoldInteract(NetworkIdentity identity)
        {
            if (identity == null) { return false; }
            // Unlike CanInteract, no subscriber means false. Hold interaction stays off until
            // something subscribes.
            if (CanHoldInteractAction == null || CanHoldInteractAction.Invoke(identity, this) == false) { return false; }
            return true;
        }

        public virtual void HoldInteract(NetworkIdentity identity)
        {
            // authority
            if (!NetworkIdentity.isServer)
            {
                // Pass along to server
                CmdOnHoldInteract(identity);
                return;
            }

            // server authority
            SvOnHoldInteract(identity);
        }

        [Command(requiresAuthority = false)]
        void CmdOnHoldInteract(NetworkIdentity identity, NetworkConnectionToClient sender = null)
        {
            if (identity == null || sender == null || identity.connectionToClient != sender) { return; }
            if (!CanHoldInteract(identity)) { return; }
            SvOnHoldInteract(identity);
        }

        /// <summary>
        /// Mirror's [Server] makes this return with a warning when no server is active.
        /// </summary>
        [Server]
        void SvOnHoldInteract(NetworkIdentity identity)
        {
            SvOnHoldInteractAction?.Invoke(this, identity);
        }



        #endregion
        #region Hover & Tooltips

        /// <summary>
        /// Visual feedback and tooltip display for Interactable.
        /// </summary>
        public virtual void OnHover(NetworkIdentity identity)
        {
            if (Outline != null)
            {
                Outline.enabled = true;
            }

            if (Service.Get(out AudioManager audioManager))
            {
                // try needing to use the tooltip's default hover event if ours is empty
                var eventToPlay = hoverEvent.IsNull ? uiTooltip.defaultHoverEvent : hoverEvent;
                audioManager.PlayEvent(eventToPlay, transform.position, parent: transform);
            }

            UIManager.Instance.uiGame.SetInteractCrosshair();

            // A custom tooltip replaces only the tooltip. Outline, sound and crosshair have
            // already been applied.
            if (CustomTooltipAction != null)
            {
                // if we have a custom tooltip action, invoke it instead of the default tooltip
                CustomTooltipAction.Invoke(this, identity);
                return;
            }

            ShowTooltip(identity);
        }

        /// <summary>
        /// Hide visual feedback and tooltip for Interactable.
        /// </summary>
        public virtual void OnUnhover(NetworkIdentity identity)
        {
            if (Outline != null)
            {
                Outline.enabled = false;
            }

            UIManager.Instance.uiGame.SetNormalCrosshair();
            UIManager.Instance.uiTooltip.HideTooltip();
        }

        /// <summary>
        /// Displays the tooltip for the player using InputData.
        /// </summary>
        public virtual void ShowTooltip(NetworkIdentity identity)
        {
            string primaryStr = string.IsNullOrEmpty(interactStr) ? uiTooltip.DefaultInteractStr : interactStr;

            // CanInteract is passed so the tooltip can show whether this player can act right now.
            UIManager.Instance.uiTooltip.ShowTooltip(primaryStr, InputTarget.Interact, CanInteract(identity));
        }
        #endregion

        #region Editor Controls
        /// <summary>
        /// Re-triggers the OnHover logic if this object is the player's current focus.
        /// Useful for updating the UI (like distributor checkmarks) without losing focus.
        /// </summary>
        public void RefreshLocalInteractable()
        {
            // A refresh only matters on a client, and a disabled interactable shouldn't regain
            // hover state.
            if (!NetworkIdentity.isClient) { return; }
            if (!enabled) { return; }

            // Check if the local player is currently looking at this interactable
            if (Pawn.LocalInstance != null && Pawn.LocalInstance.PropInteractions.CurrentInteractable == this)
            {
                OnHover(Pawn.LocalInstance.netIdentity);
            }
        }

        #endregion


    }

}
