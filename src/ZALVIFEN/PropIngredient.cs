/*
 * Lets a player stash an ingredient prop into the hub basement by hold-interacting with it. In
 * Awake, this component hooks into the prop's hold-interact check, its server hold-interact
 * handler and its tooltip builder, and it removes these hooks in OnDestroy. On the server, a
 * successful stash unsticks the prop, tells clients to play the send effects, raises a static
 * event and hands the prop to the hub basement controller. The stash tooltip label comes from the
 * localisation manager and is refreshed whenever the language changes.
 */
using System;
using FMODUnity;
using UnityEngine;
using Mirror;

namespace ZALVIFEN
{
    // Get interacted with, gets sent to the hub when user interacted with them
    [RequireComponent(typeof(NetworkPuppetProp))]
    public class PropIngredient : NetworkBehaviour
    {
        private NetworkPuppetProp puppetProp;
        [Header("Ingredient Settings")]
        [SerializeField] private string tooltipStashLocalisationKey = "PROP_INGREDIENT_STASH";
        [SerializeField] private GameObject sendToHubVfxPrefab;
        [SerializeField] private EventReference sendToHubSfxEvent;
        /// <summary>
        /// Translated stash label, shown as the tooltip's second entry; it is filled in Awake and
        /// again on each language change.
        /// </summary>
        private string _stashTooltipStr;
        /// <summary>
        /// Raised on the server for every stashed ingredient, just before the hub controller
        /// receives the prop.
        /// </summary>
        public static event Action<PropIngredient> OnIngredientStashed;

        private void Awake()
        {
            puppetProp = GetComponent<NetworkPuppetProp>();
            puppetProp.CanHoldInteractAction += CanHoldInteract;
            puppetProp.SvOnHoldInteractAction += OnHoldInteract;
            puppetProp.CustomTooltipAction += CustomTooltipAction;
            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged += OnLanguageChanged;
                // Called once right away so the label is set before any language change arrives.
                OnLanguageChanged(localisationManager.CurrentTranslator);
            }
        }

        private void OnDestroy()
        {
            puppetProp.CanHoldInteractAction -= CanHoldInteract;
            puppetProp.SvOnHoldInteractAction -= OnHoldInteract;
            puppetProp.CustomTooltipAction -= CustomTooltipAction;
            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged -= OnLanguageChanged;
            }
        }

        private void OnLanguageChanged(Translator translator)
        {
            _stashTooltipStr =
                translator.Translate(tooltipStashLocalisationKey, null);
        }

        /// <summary>
        /// Stashing is refused for props tagged immovable and for any prop the hub basement
        /// controller rejects. Both the tooltip and the server handler use this check.
        /// </summary>
        private bool CanHoldInteract(NetworkIdentity identity, Interactable interactable)
        {
            if (TryGetComponent(out TaggableObject taggableObject)
                && taggableObject.HasTag(TagReferences.ImmovableTag))
            {
                // The prop cannot be moved by other pawns
                return false;
            }
            if (!GameManager.Instance.hubBasementController.CanStashIngredient(netIdentity))
            {
                return false;
            }

            return true;
        }

        private void OnHoldInteract(Interactable interactable, NetworkIdentity identity)
        {
            // The server repeats the check before acting, so a hold interact on a prop that can't
            // be stashed does nothing.
            if (!CanHoldInteract(identity, interactable))
            {
                return;
            }
            StashIngredient();
        }

        [Server]
        private void StashIngredient()
        {
            // If this is stuck to something, unstick it first
            UnstickTrigger sticky;
            if (TryGetComponent(out sticky))
            {
                sticky.TryUnstick(null);
            }
            // The effects are sent before the prop is handed to the hub, with the position passed
            // along to place the VFX and sound.
            RpcOnIngredientStashed(transform.position);
            OnIngredientStashed?.Invoke(this);
            GameManager.Instance.hubBasementController.SendIngredientToHub(puppetProp);
        }

        [ClientRpc]
        private void RpcOnIngredientStashed(Vector3 position)
        {
            if (Pawn.LocalInstance != null 
                && Pawn.LocalInstance.GrabInteractions.IsGrabbing
                && Pawn.LocalInstance.GrabInteractions.GrabbedRb == puppetProp.Rigidbody)
            {
                // Below methods will trigger the smooth destroy,
                // so we want to release the grab beforehand
                // So the local player doesn't grab a destroying object
                Pawn.LocalInstance.GrabInteractions.ReleaseGrab();
            }
            VfxManager.Instance.SpawnVfx(sendToHubVfxPrefab, position, Quaternion.identity, null, -1f);
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(sendToHubSfxEvent, position, 1f, true, null, true);
            }
        }

        private void CustomTooltipAction(
            Interactable interactable,
            NetworkIdentity identity
        )
        {
            // Cannot be stashed, just show regular tooltip
            if (!CanHoldInteract(identity, interactable))
            {
                puppetProp.ShowTooltip(identity);
                return;
            }
            UITooltip tooltip = UIManager.Instance.uiTooltip;
            // The main label falls back to the display name when no interact text is set. It gets
            // the inventory-full text appended in brackets when the pawn's inventory is full,
            // giving "name (full text)".
            string tooltipStr = string.IsNullOrEmpty(puppetProp.interactStr)
                ? puppetProp.DisplayName
                : puppetProp.interactStr;
            if (puppetProp.IsInventoryFull(identity.GetComponent<Pawn>()))
            {
                tooltipStr += " (" + tooltip.InventoryFullStr + ")";
            }
            // Three label and input groups are passed: the main label on Interact, the stash label
            // on Interact and, only when the prop is grabbable, the default grab label on Fire. A
            // prop that can't be grabbed gets an empty third label.
            tooltip.ShowTooltip(
                tooltipStr,
                InputTarget.Interact,
                puppetProp.CanInteract(identity),
                false,
                _stashTooltipStr,
                InputTarget.Interact,
                true,
                true,
                puppetProp.IsGrabable
                    ? tooltip.DefaultGrabStr
                    : string.Empty,
                InputTarget.Fire,
                puppetProp.IsGrabable,
                false
            );
        }
    }
}
