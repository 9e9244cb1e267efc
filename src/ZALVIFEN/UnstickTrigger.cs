/*
 * Holds a Rigidbody and an interactable in one of two states. In the stuck state the body is
 * kinematic without gravity, grabbing can be turned off and the interactable can be enabled; in
 * the free state these are reversed. The state lives in the isSticked SyncVar: TryUnstick and
 * TryStick change it locally, and on the server they also raise events and send RPCs so clients
 * mirror the change and play sounds. Unsticking is started by a server-side interaction, by
 * Trigger, or shortly after the server starts when unstickOnStart is set.
 */
using System.Collections;
using FMODUnity;
using Mirror;
using UnityEngine;
using UnityEngine.Events;

namespace ZALVIFEN
{
    public class UnstickTrigger : NetworkBehaviour, ITriggereable
    {
        [Header("References")]
        [SerializeField] Rigidbody rb;
        [SerializeField] Interactable interactable;

        [Header("Settings")]
        [SerializeField, OverrideInstanceField]
        bool unstickOnStart = false;
        [Tooltip("If true, the interactable will only be enabled while stuck.")]
        [SerializeField] bool onlyInteractWhileSticked = true;
        [Tooltip("If true, the grabable interactable will be disabled while stuck.")]
        [SerializeField] bool preventGrabWhileSticked = true;
        [Space(5)]
        [SerializeField] public UnityEvent<NetworkIdentity> onUnstick;
        [SerializeField] public UnityEvent<NetworkIdentity> onStick;

        [Header("Sfx")]
        [SerializeField] EventReference unstickEvent;
        [SerializeField] EventReference stickEvent;
        [SerializeField, OverrideInstanceField] EventReference optionalUnstickEvent;

        [SyncVar(hook = nameof(OnIsStickedChanged))]
        bool isSticked = false;
        public bool IsSticked => isSticked;

        public static event System.Action<UnstickTrigger> OnUnstuck;

        protected override void OnValidate()
        {
            if (interactable == null)
            {
                interactable = GetComponent<Interactable>();
            }
        }

        private void Awake()
        {
            // A body that is already kinematic in the scene starts stuck, so the initial state
            // comes from the Rigidbody rather than from the field default.
            if (rb != null)
                isSticked = rb.isKinematic;

            if (interactable != null)
                interactable.SvOnInteractAction += OnSvOnInteract;
        }

        private void Start()
        {
            UpdateStickedState();
        }

        public override void OnStartServer()
        {
            if (unstickOnStart)
            {
                StartCoroutine(StartUnstickCoroutine());
            }
        }

        IEnumerator StartUnstickCoroutine()
        {
            yield return new WaitForSeconds(0.1f); // Wait a short time before unsticking
            // No identity is passed, so onUnstick listeners receive null for this start-up
            // unstick.
            TryUnstick();
        }

        private void OnSvOnInteract(Interactable interactable, NetworkIdentity identity)
        {
            TryUnstick(identity);
        }

        public void Trigger()
        {
            TryUnstick();
        }

        public void TryUnstick(NetworkIdentity identity = null)
        {
            if (!isSticked)
                return;

            Unstick(identity);

            if (isServer)
            {
                // Only the server raises the static OnUnstuck event and sends the RPC; a call made
                // on a client changes only that client's local state.
                OnUnstuck?.Invoke(this);
                RpcUnstick();

                if (!optionalUnstickEvent.IsNull && Service.Get<AudioManager>(out var audioManager))
                {
                    // The optional sound reaches clients through GameManager by event id, in
                    // addition to the unstickEvent played in RpcUnstick.
                    GameManager.Instance.RpcPlaySfxEvent(audioManager.GetEventId(optionalUnstickEvent), transform.position);
                }
            }
        }

        public void TryStick(NetworkIdentity identity = null)
        {
            if (isSticked)
                return;

            Stick(identity);

            if (isServer)
                RpcStick();
        }

        [ClientRpc]
        void RpcUnstick()
        {
            // A host has already run Unstick in TryUnstick, so only pure clients repeat it here,
            // and their onUnstick receives a null identity.
            if (isClientOnly)
                Unstick();

            if (Service.Get<AudioManager>(out var audioManager))
                if (!unstickEvent.IsNull)
                    audioManager.PlayEvent(unstickEvent, transform.position);
        }

        void Unstick(NetworkIdentity identity = null)
        {
            isSticked = false;
            UpdateStickedState();

            onUnstick?.Invoke(identity);
        }

        [ClientRpc]
        void RpcStick()
        {
            if (isClientOnly)
                Stick();

            if (Service.Get<AudioManager>(out var audioManager))
                if (!stickEvent.IsNull)
                    audioManager.PlayEvent(stickEvent, transform.position);
        }

        void Stick(NetworkIdentity identity = null)
        {
            // Only the server writes the SyncVar; clients get the new value through
            // synchronisation and refresh their state in the hook.
            if (isServer)
                isSticked = true;
            UpdateStickedState();
            onStick?.Invoke(identity);
        }


        void UpdateStickedState()
        {
            if (rb != null)
            {
                rb.isKinematic = isSticked;
                rb.useGravity = !isSticked;
            }

            if (interactable != null)
            {
                if (preventGrabWhileSticked)
                {
                    // The grab flag is only changed when the interactable also implements
                    // IGrabable<NetworkIdentity>.
                    if (interactable is IGrabable<NetworkIdentity> grabable)
                        grabable.IsGrabable = !isSticked;
                }

                if (onlyInteractWhileSticked && interactable != null)
                {
                    // With this setting the interactable is enabled exactly while stuck, so once
                    // unstuck it can no longer start another unstick through interaction.
                    interactable.enabled = isSticked;
                }
            }
        }

        void OnIsStickedChanged(bool oldValue, bool newValue)
        {
            // The server and host have already applied the state in Stick or Unstick, so only pure
            // clients react to the synced value.
            if (isClientOnly)
            {
                UpdateStickedState();
            }
        }
    }
}
