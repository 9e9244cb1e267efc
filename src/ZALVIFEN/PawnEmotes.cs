/*
 * Turns the configured emote names into animator hashes, offers them to the local player on a
 * selection wheel and plays the chosen one through the emote controller state. The synced
 * stateEmoteHash crossfades every copy of the pawn into that emote, or back to idle when it is 0.
 * A synced trigger net id is resolved on each client to start or stop an interaction trigger and
 * toggle collision between it and the pawn's capsule. CanEmote gates opening and selection, and
 * Update closes an open wheel once the checks fail. On the server, the Play1 animation event
 * raises a noise interest event.
 */
using System;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class PawnEmotes : NetworkBehaviour
    {
        [Header("Emote Settings")]
        [SerializeField]
        private string[] availableEmotes;
        [SerializeField]
        private float clapInterestNoiseRadius = 10f;
        [SerializeField]
        public float crossfadeTransitionDuration = 0.25f;
        [SerializeField]
        public string idleAnimState = "Idle";

        [Header("References")]
        [SerializeField]
        private Pawn pawn = null;
        [SerializeField]
        private ControllerStateEmote emoteState = null;

        UISelectionWheel emoteWheel = null;
        int[] emoteTriggerHashes = null;

        /// <summary>
        /// A value of 0 means not emoting; any other value is the animator state hash to crossfade
        /// into.
        /// </summary>
        [SyncVar(hook = nameof(OnStateEmoteHashChanged))]
        int stateEmoteHash = 0;
        public int StateEmoteHash
        {
            get => stateEmoteHash;
            set
            {
                stateEmoteHash = value;
                // The local player runs the hook itself when it sets the value.
                if (isLocalPlayer)
                {
                    OnStateEmoteHashChanged(stateEmoteHash, value);
                }
            }
        }

        [SyncVar(hook = nameof(OnEmoteInteractTriggerNetIdChanged))]
        uint emoteInteractTriggerNetId = 0;
        PawnEmoteInteractTrigger emoteInteractTrigger = null;

        public PawnEmoteInteractTrigger EmoteInteractTrigger
        {
            get => emoteInteractTrigger;
            // Runs the change handler at once, then stores the trigger's netId, or 0 for null, in
            // the synced field.
            set
            {
                var old = emoteInteractTrigger;
                emoteInteractTrigger = value;
                OnEmoteInteractTriggerChanged(old, value);

                emoteInteractTriggerNetId = emoteInteractTrigger != null ? emoteInteractTrigger.netId : 0;
            }
        }

        public bool IsEmoting => stateEmoteHash != 0;

        private void Awake()
        {
            // The hashes line up by index with availableEmotes, so wheel option i and PlayEmote(i)
            // both play emoteTriggerHashes[i].
            emoteTriggerHashes = new int[availableEmotes.Length];
            for (int i = 0; i < availableEmotes.Length; i++)
            {
                emoteTriggerHashes[i] = Animator.StringToHash(availableEmotes[i]);
            }

            pawn.View.AnimationEvents.OnPlay1 += OnPlay1Event;
        }

        #region Initialization

        public override void OnStartClient()
        {
            base.OnStartClient();

            if (!isLocalPlayer)
                return;

            pawn.InputProvider.OnEmoteE += OnEmoteInput;
            InitializeEmoteWheel();
        }

        private void InitializeEmoteWheel()
        {
            emoteWheel = UIManager.Instance.uiGame.uiEmoteWheel;
            UISelectionWheel.OptionData[] wheelData = new UISelectionWheel.OptionData[availableEmotes.Length];
            emoteWheel.InitializeWheel(wheelData.Length, InputManager.Instance.GetInputMappingByTarget(InputTarget.Fire));

            bool localisationManagerFound = Service.Get(out LocalisationManager localisationManager);

            for (int i = 0; i < availableEmotes.Length; i++)
            {
                // With localisation, the key is the upper-cased emote name; without it, the label
                // is the name with "Emote_" removed, so "Emote_Wave" shows as "Wave".
                string t = localisationManagerFound ? localisationManager.CurrentTranslator.Translate(availableEmotes[i].ToUpperInvariant()) : availableEmotes[i].Replace("Emote_", "");
                wheelData[i] = new UISelectionWheel.OptionData(t, (Sprite)null, Color.white, Color.white, (Material)null);
            }

            emoteWheel.LoadOptions(wheelData);
            emoteWheel.selectAction += OnEmoteSelected;
        }

        #endregion

        #region Emote Methods

        /// <summary>
        /// Out-of-range options are ignored without logging. Unlike PlayEmote, this also requires
        /// CanEmote.
        /// </summary>
        void OnEmoteSelected(int optionId)
        {
            if (optionId < 0 || optionId >= availableEmotes.Length)
            {
                return;
            }

            if (!CanEmote())
                return;

            emoteState.PlayEmote(emoteTriggerHashes[optionId]);
        }

        public void PlayEmote(int emoteId)
        {
            if (emoteId < 0 || emoteId >= availableEmotes.Length)
            {
                Debug.LogWarning($"[PawnEmotes] Invalid emoteId: {emoteId}. Must be between 0 and {availableEmotes.Length - 1}");
                return;
            }

            emoteState.PlayEmote(emoteTriggerHashes[emoteId]);
        }

        #endregion

        #region Event Handling

        private void OnEmoteInput(bool isPressed, InputProvider provider)
        {
            if (!isLocalPlayer)
                return;

            if (!CanEmote())
                return;

            // The wheel stays closed while an emote tied to an interaction trigger is playing.
            if (IsEmoting && emoteInteractTrigger != null)
                return;

            // Pressing pushes this onto the input focus stack and opens the wheel; releasing pops
            // it and ends the selection.
            if (isPressed)
            {
                InputManager.Instance?.AddToInputFocusStack(this);
                emoteWheel.ExternalOpenWheel();
            }
            else
            {
                InputManager.Instance?.RemoveFromInputFocusStack(this);
                emoteWheel.EndWheelSelect();
            }
        }

        #endregion

        #region Validation

        private bool CanEmote()
        {
            if (pawn.IsDead || pawn.IsExtracted)
                return false;

            if (pawn.Blackboard.IsRagdollMode)
                return false;

            if (pawn.InputLock > 0)
                return false;

            ControllerState state = pawn.ControllerStateMachine.CurrentState;
            // Allows only the move/jump and emote states, so a new emote can be picked while one
            // is already playing.
            if (state is not (ControllerStateMoveJump or ControllerStateEmote))
                return false;

            return true;
        }

        private void OnDestroy()
        {
            if (emoteWheel != null)
            {
                emoteWheel.selectAction -= OnEmoteSelected;
            }

            // Simulates a release so the local player's focus-stack entry is removed before
            // destruction.
            if (isLocalPlayer)
            {
                OnEmoteInput(false, null);
            }

            pawn.InputProvider.OnEmoteE -= OnEmoteInput;
        }

        #endregion

        private void Update()
        {
            // If the pawn can no longer emote while the wheel is open, for example because it
            // died, the wheel closes with false passed to EndWheelSelect.
            if (isLocalPlayer && emoteWheel.WheelIsActive)
            {
                if (!CanEmote())
                {
                    InputManager.Instance?.RemoveFromInputFocusStack(this);
                    emoteWheel.EndWheelSelect(false);
                }
            }
        }

        private void OnPlay1Event(bool isPlaying)
        {
            if (!isServer)
                return;

            GameManager.Instance.CreateInterestEvent(transform.position, clapInterestNoiseRadius, InterestEventType.Noise);
        }

        private void OnStateEmoteHashChanged(int oldValue, int newValue)
        {
            if (newValue != 0)
            {
                // Crossfades over crossfadeTransitionDuration seconds, 0.25 by default.
                pawn.View.NetworkAnimator.animator.CrossFadeInFixedTime(newValue, crossfadeTransitionDuration);
            }
            else
            {
                pawn.View.NetworkAnimator.animator.CrossFadeInFixedTime(idleAnimState, crossfadeTransitionDuration);
            }
        }

        /// <summary>
        /// An id not found in NetworkClient.spawned, including 0, resolves to a null trigger.
        /// </summary>
        private void OnEmoteInteractTriggerNetIdChanged(uint oldValue, uint newValue)
        {
            _ = NetworkClient.spawned.TryGetValue(oldValue, out NetworkIdentity oldIdentity);
            PawnEmoteInteractTrigger oldTrigger = oldIdentity?.GetComponent<PawnEmoteInteractTrigger>();

            _ = NetworkClient.spawned.TryGetValue(newValue, out NetworkIdentity newIdentity);
            PawnEmoteInteractTrigger newTrigger = newIdentity?.GetComponent<PawnEmoteInteractTrigger>();

            OnEmoteInteractTriggerChanged(oldTrigger, newTrigger);
        }

        private void OnEmoteInteractTriggerChanged(PawnEmoteInteractTrigger oldValue, PawnEmoteInteractTrigger newValue)
        {
            emoteInteractTrigger = newValue;

            if (oldValue != null)
            {
                oldValue.IgnoreColliders(pawn.CapsuleCollider, false);
                oldValue.ClOnStopEmote();
            }

            // Only non-local pawns start the emote and trigger here; collision with the pawn's
            // capsule is ignored for every copy while the trigger is set.
            if (newValue != null)
            {
                if (!isLocalPlayer)
                {
                    emoteState.PlayEmote(newValue);
                    newValue.ClOnStartEmote();
                }

                newValue.IgnoreColliders(pawn.CapsuleCollider, true);
            }
        }
    }
}
