/*
 * Turns an interactable object into a networked emote spot that one pawn at a time can occupy,
 * with optional start and stop animation and sound. A local interaction sends a command so the
 * server records the occupying pawn in a synced field, while the interacting client at once puts
 * its pawn into the emote controller state and plays the start effects. Leaving goes through the
 * server: CmdOnExitingEmote announces a graceful exit to all clients and marks it, so the
 * following CmdOnExitEmote only clears the occupant. Without that announcement, CmdOnExitEmote
 * makes every client relocate the pawn and reset its controller state. Clients react to the synced
 * occupant by toggling the interactable, and the inspector settings are exposed through read-only
 * properties.
 */
using FMODUnity;
using Mirror;
using System;
using UnityEngine;

namespace ZALVIFEN
{
    public class PawnEmoteInteractTrigger : NetworkBehaviour
    {
        [Header("Settings")]
        [Tooltip("Provide a interactable component, or if null will get the component from this gameobject.")]
        [SerializeField] Interactable interactable;
        /// <summary>
        /// Animator state name exposed through EmoteAnimState; this class never plays it itself.
        /// </summary>
        [SerializeField] private string emoteAnimState;
        [Tooltip("When the emote animation finishes after this duration, automatically transition the pawn away from emote state. 0 means no auto transition.")]
        [SerializeField][Min(0)] private float animFinishDuration = 0;
        [Tooltip("If true, the emote will hide the player while active.")]
        [SerializeField] private bool isHidingEmote = false;

        /// <summary>
        /// This flag and the clamp settings below are only exposed through the getters; no code in
        /// this class reads them.
        /// </summary>
        [SerializeField] bool forceFirstPersonViewMode;
        [SerializeField] private bool useClampAngleRange = false;
        [SerializeField][Range(0, 180)] private float firstPersonHorizontalClampAngle = 45;
        [SerializeField][Range(0, 180)] private float firstPersonVerticalClampAngle = 25;
        [SerializeField] private Vector2 firstPersonHorizontalClampAngleRange = Vector2.zero;
        [SerializeField] private Vector2 firstPersonVerticalClampAngleRange = Vector2.zero;
        /// <summary>
        /// Iterated by IgnoreColliders, which toggles collision between each of these and a given
        /// collider.
        /// </summary>
        [SerializeField] private Collider[] ignoreColliders;

        [Header("Animation/FX")]
        [SerializeField] private Animator animator;
        [SerializeField] private string startAnimState;
        [SerializeField] private string stopAnimState;
        [SerializeField] private EventReference startEvent;
        [SerializeField] private EventReference stopEvent;

        [Header("Lerp In Settings")]
        [OverrideInstanceField]
        [Tooltip("If set, relocate the pawn to the given position and look direction on emote enter")]
        [SerializeField] public bool doLerpTarget;
        [SerializeField] Transform lerpInTarget;
        [SerializeField][Min(0)] public float lerpInDuration;

        [Header("Lerp Out Settings")]
        [OverrideInstanceField]
        [Tooltip("If set, relocate the pawn to the given position and look direction on emote exit")]
        [SerializeField] public bool doLerpOutTarget;
        [SerializeField] Transform lerpOutTarget;
        [SerializeField][Min(0)] public float lerpOutDuration;

        /// <summary>
        /// Optional; when the object has no TaggableObject, the shrunk check in AbleToInteract is
        /// skipped.
        /// </summary>
        private TaggableObject _taggableObject;
        /// <summary>
        /// Server-side flag set by CmdOnExitingEmote and cleared by the start and exit commands; it
        /// tells CmdOnExitEmote whether clients were already told about the exit, so the forced
        /// exit runs only for exits that were not announced.
        /// </summary>
        private bool isExiting = false;

        /// <summary>
        /// Written only in server commands and synced to clients, where the hook updates the
        /// interactable; null means the spot is free.
        /// </summary>
        [SyncVar(hook = nameof(OnCurrentInteractingPawnChanged))]
        private Pawn currentInteractingPawn;

        public event Action OnPawnExit;
        public Vector3 LerpInPosition => lerpInTarget.position;
        public Quaternion LerpInRotation => lerpInTarget.rotation;
        public Vector3 LerpOutPosition => lerpOutTarget.position;
        public Quaternion LerpOutRotation => lerpOutTarget.rotation;
        public bool IsHidingEmote => isHidingEmote;
        public bool ForceFirstPersonViewMode => forceFirstPersonViewMode;
        public bool UseClampAngleRange => useClampAngleRange;
        public float FirstPersonHorizontalClampAngle => firstPersonHorizontalClampAngle;
        public float FirstPersonVerticalClampAngle => firstPersonVerticalClampAngle;
        public Vector2 FirstPersonHorizontalClampAngleRange => firstPersonHorizontalClampAngleRange;
        public Vector2 FirstPersonVerticalClampAngleRange => firstPersonVerticalClampAngleRange;
        public string EmoteAnimState => emoteAnimState;
        public float AnimFinishDuration => animFinishDuration;

        #region Initialization
        private void Awake()
        {
            _taggableObject = GetComponent<TaggableObject>();

            // The inspector reference takes priority over the component lookup, and OnInteract is
            // subscribed only when one of them yields an Interactable.
            if (interactable != null || TryGetComponent(out interactable))
                interactable.ClOnInteractAction += OnInteract;

            interactable.CanInteractAction += CanInteractAction;
        }

        private void OnDestroy()
        {
            interactable.CanInteractAction -= CanInteractAction;
        }
        private void OnDisable()
        {
            // Disabling the trigger while it is occupied returns the pawn's controller to its
            // default state, so the pawn is not left in the emote.
            if (currentInteractingPawn != null)
            {
                currentInteractingPawn.ControllerStateMachine.TransitionDefaultState();
            }
        }
        #endregion


        #region Interact Action
        private bool CanInteractAction(NetworkIdentity identity, Interactable interactable) => AbleToInteract(identity);

        /// <summary>
        /// Returns false when a different pawn (by netId) occupies the spot or the object carries
        /// the shrunk tag. The current occupant itself still passes: an occupant with netId 5
        /// asking with netId 5 gets true.
        /// </summary>
        public bool AbleToInteract(NetworkIdentity identity)
        {
            if (currentInteractingPawn != null)
            {
                if (currentInteractingPawn.netId != identity.netId)
                {
                    return false;
                }
            }

            if (_taggableObject != null)
            {
                if (_taggableObject.HasTag(TagReferences.ShrunkTag))
                {
                    return false;
                }
            }


            return true;
        }

        private void OnInteract(Interactable interactable, NetworkIdentity identity)
        {
            if (!identity.TryGetComponent(out Pawn pawn))
                return;

            // On a client the server is told which pawn occupies the spot; the emote and start
            // effects below run locally without waiting for the server.
            if (isClient)
            {
                CmdOnStartEmote(pawn);
            }

            pawn.ControllerStateMachine.GetState<ControllerStateEmote>().PlayEmote(this);
            ClOnStartEmote();
        }

        /// <summary>
        /// Any client may call this; clients get the exit effects by RPC, and isExiting lets the
        /// following CmdOnExitEmote skip the forced exit.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdOnExitingEmote()
        {
            RpcOnExitingEmote();
            isExiting = true;
        }

        [ClientRpc]
        private void RpcOnExitingEmote()
        {
            ClOnExitingEmote();
        }

        public void ClOnStartEmote()
        {
            if (animator != null && !string.IsNullOrEmpty(startAnimState))
            {
                animator.Play(startAnimState);
            }

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(startEvent, transform.position, 1, true);
            }
        }

        /// <summary>
        /// Pairs with ClOnStopEmote: doLerpOutTarget decides which of the two plays stopAnimState,
        /// and only this path also plays stopEvent.
        /// </summary>
        public void ClOnExitingEmote()
        {
            if (!doLerpOutTarget) return;

            if (animator != null && !string.IsNullOrEmpty(stopAnimState))
            {
                animator.Play(stopAnimState);
            }

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(stopEvent, transform.position, 1, true);
            }
        }

        public void ClOnStopEmote()
        {
            if (doLerpOutTarget) return;
            if (animator != null && !string.IsNullOrEmpty(stopAnimState))
            {
                animator.Play(stopAnimState);
            }
        }

        [Command(requiresAuthority = false)]
        public void CmdOnStartEmote(Pawn pawn)
        {
            // Resetting isExiting here drops a leftover flag from an earlier exit.
            currentInteractingPawn = pawn;
            isExiting = false;
        }

        [Command(requiresAuthority = false)]
        public void CmdOnExitEmote()
        {
            // Without a prior CmdOnExitingEmote the clients were not told of the exit, so they get
            // the forced exit instead.
            if (!isExiting)
            {
                // force exit
                SvForceExitEmoteInteract();
            }

            currentInteractingPawn = null;
            isExiting = false;
        }

        [Server]
        public void SvForceExitEmoteInteract()
        {
            RpcForceExitEmoteInteract();

            // On a host, the server instance also runs the client-side exit directly.
            if (isClient)
            {
                ClForceExitEmoteInteract();
            }

            // Cleared after the client-side calls, because ClForceExitEmoteInteract reads
            // currentInteractingPawn to find the pawn to move.
            currentInteractingPawn = null;
        }

        #endregion


        #region Interact Exit
        [ClientRpc]
        private void RpcForceExitEmoteInteract()
        {
            ClForceExitEmoteInteract();
            // ClOnExitingEmote acts only when doLerpOutTarget is set, so a forced exit plays stop
            // effects only in that case.
            ClOnExitingEmote();
        }

        /// Client function to exit emote interaction
        private void ClForceExitEmoteInteract()
        {
            ClOnExitPawn(); // redirect the pawn, stop emote

            // Resets the pawn's state only if its emote component still points at this trigger,
            // leaving alone a pawn that already moved on to another emote spot.
            if (currentInteractingPawn != null && currentInteractingPawn.Emotes.EmoteInteractTrigger == this)
            {
                currentInteractingPawn.ControllerStateMachine.ForceTransitionDefaultState();
            }
        }

        public void ClOnExitPawn()
        {
            if (currentInteractingPawn != null)
            {
                if (doLerpOutTarget)
                {
                    currentInteractingPawn.transform.position = LerpOutPosition;
                    // Only the yaw of the exit target is kept, so the pawn stays upright: a target
                    // at Euler (30, 90, 10) gives the pawn (0, 90, 0).
                    Quaternion euluerAngles = Quaternion.Euler(0, LerpOutRotation.eulerAngles.y, 0);
                    currentInteractingPawn.transform.rotation = euluerAngles;
                }
                // Raised whenever an occupant exists, whether or not a lerp-out target relocated
                // it.
                OnPawnExit?.Invoke();
            }
        }

        /// <summary>
        /// Pass ignore as false to restore collisions that an earlier call turned off.
        /// </summary>
        public void IgnoreColliders(Collider collider, bool ignore)
        {
            foreach (Collider collider1 in ignoreColliders)
            {
                Physics.IgnoreCollision(collider, collider1, ignore);
            }
        }
        #endregion

        /// <summary>
        /// SyncVar hook run when the occupant changes. On the occupant's own client the
        /// interactable is disabled, while other clients keep it enabled and AbleToInteract still
        /// rejects them; clearing the occupant re-enables it on each client running the hook.
        /// </summary>
        private void OnCurrentInteractingPawnChanged(Pawn oldValue, Pawn newValue)
        {
            interactable.RefreshLocalInteractable();

            if(newValue != null) // enable interact for remote player only when this pawn has no interacting player
            {
                interactable.enabled = !newValue.isLocalPlayer;
            }
            else // force enable
            {
                interactable.enabled = true;
            }
        }
    }
}
