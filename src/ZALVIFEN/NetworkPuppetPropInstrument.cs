/*
 * Lets a held prop act as a playable instrument: the local holder plays notes from their keys or
 * from a selection wheel, and each note's sound and hand animation are repeated on the other
 * clients through a server command and client RPC pair. In hold mode a note starts on press and
 * stops on release, tracked in per-note arrays of sound instances and held flags; otherwise each
 * press fires a one-shot. Picking the prop up builds the wheel and arrays, using it toggles the
 * wheel, and dropping it, leaving the inventory or destroying it closes the wheel and stops every
 * held note. A shared countdown delays stopping the looping hand animation so quick successive
 * notes keep it running.
 */
using UnityEngine;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine.InputSystem;

namespace ZALVIFEN
{
    public class NetworkPuppetPropInstrument : NetworkPuppetProp
    {
        [System.Serializable]
        public class NoteEvent
        {
            public EventReference eventReference;
            public KeyCode keyCode;
            [Space(5f)]
            public CastingAnimationType playAnimation;
            public CastingLoopAnimationType playHoldAnimation;
            /// <summary>
            /// A pitch of 0 is treated as "leave the event's own pitch" by StartHoldNote and
            /// PlayOneShotNote.
            /// </summary>
            public float pitch = 1f;
            [Space(5f)]
            public string name = "C";
        }

        [Header("Instrument Settings")]
        [SerializeField] private NoteEvent[] noteEvents;
        [Tooltip("Plays the note when the button is pressed and holds it until the button is released.\nIf false, the note will play once when the button is pressed.")]
        [SerializeField] private bool holdNotes;

        [Header("Animation Settings")]
        [SerializeField] private CastingAnimationType defaultPlayAnimation = CastingAnimationType.PlayLute;
        [SerializeField] private CastingLoopAnimationType defaultPlayHoldAnimation = CastingLoopAnimationType.PlayFlute;

        [Header("Stop Animation Delay")]
        [SerializeField] private float stopAnimationDelay = 0.2f;
        /// <summary>
        /// Negative means no pending stop; StopHoldNote loads it with stopAnimationDelay and Update
        /// counts it down, ending the casting loop when it drops below zero.
        /// </summary>
        private float stopAnimationTimer = -1.0f;

        /// <summary>
        /// Note being sounded through the wheel in hold mode, or -1 when none, so only one wheel
        /// note is held at a time.
        /// </summary>
        private int wheelHeldNoteIndex = -1;
        private Pawn pawn;

        public override bool IsUsable => true;
        private UISelectionWheel instrumentWheel;

        /// <summary>
        /// Parallel to noteEvents and only allocated in hold mode by InitializeInstrument;
        /// heldNoteStates is the matching per-note pressed flag.
        /// </summary>
        private EventInstance[] activeNoteInstances;
        private bool[] heldNoteStates;

        #region Prop Lifecycle

        protected override void OnDestroy()
        {
            if (pawn != null && pawn.isLocalPlayer)
            {
                ClCloseWheel();
            }

            if (activeNoteInstances != null)
            {
                for (int i = 0; i < activeNoteInstances.Length; i++)
                {
                    // Runs before the held flags are cleared, so notes still flagged as held do
                    // not arm the stop timer here; the casting loop is instead stopped directly
                    // below.
                    StopHoldNote(i);
                }
            }

            if (heldNoteStates != null)
            {
                for (int i = 0; i < heldNoteStates.Length; i++)
                {
                    heldNoteStates[i] = false;
                }
            }

            if (pawn?.View != null)
            {
                pawn.View.StopCastingLoopAnimation();
            }
            stopAnimationTimer = -1f;
        }

        protected override void OnPickedUp(PropStateData stateData)
        {
            base.OnPickedUp(stateData);

            // The interactor may be null, leaving pawn null, in which case CanPlay fails and
            // nothing is played.
            pawn = stateData.InteractorIdentity?.GetComponent<Pawn>();
            InitializeInstrument();
        }

        protected override void OnDropped(PropStateData stateData)
        {
            base.OnDropped(stateData);
            if (stateData.InteractorIdentity != null && stateData.InteractorIdentity.isLocalPlayer)
            {
                ClCloseWheel();
                StopAllHeldNotes();

                // StopAllHeldNotes has just armed the timer if any note was held, so the loop
                // animation is ended now rather than after the delay, because pawn is cleared
                // below and Update could no longer reach the view when the timer expires.
                if (stopAnimationTimer >= 0f)
                {
                    if (pawn?.View != null)
                    {
                        pawn.View.StopCastingLoopAnimation();
                    }

                }
            }
            pawn = null;
        }

        /// <summary>
        /// Same cleanup as OnDropped, but pawn is kept, so a pending timer could also end the
        /// animation later.
        /// </summary>
        protected override void OnExitedInventory(PropStateData stateData)
        {
            base.OnExitedInventory(stateData);
            if (stateData.InteractorIdentity != null && stateData.InteractorIdentity.isLocalPlayer)
            {
                ClCloseWheel();
                StopAllHeldNotes();
                
                if (stopAnimationTimer >= 0f)
                {
                    if (pawn?.View != null)
                    {
                        pawn.View.StopCastingLoopAnimation();
                    }

                }
            }
        }

        protected override void ClUseProp(bool useInput)
        {
            base.ClUseProp(useInput);
            if (pawn == null || !pawn.isLocalPlayer) return;

            if (instrumentWheel == null) return;

            // Only a press toggles the wheel; the release call passes false and is ignored.
            if (useInput)
            {
                if (instrumentWheel.WheelIsActive)
                {
                    ClCloseWheel();
                }
                else
                {
                    ClOpenWheel();
                }
            }
        }
        
        #endregion

        #region Wheel
        /// <summary>
        /// Bound to the fire action while the wheel is open. In hold mode a second press while a
        /// wheel note is held is ignored until OnSubmitCanceled clears wheelHeldNoteIndex. The
        /// select animation takes the option index plus one, matching the offset the hover
        /// callbacks remove.
        /// </summary>
        private void OnSubmitPerformed(InputAction.CallbackContext context)
        {
            int selectedIndex = GetWheelSelectedNoteIndex();
            if (selectedIndex < 0 || selectedIndex >= noteEvents.Length) return;

            if (holdNotes)
            {
                if (wheelHeldNoteIndex < 0)
                {
                    wheelHeldNoteIndex = selectedIndex;
                    OnStartNote(selectedIndex);
                    instrumentWheel.PlayOptionSelectAnim(selectedIndex + 1);
                }
            }
            else
            {
                PlayNoteOnce(selectedIndex);
                instrumentWheel.PlayOptionSelectAnim(selectedIndex + 1);
            }
        }

        private void OnSubmitCanceled(InputAction.CallbackContext context)
        {
            if (holdNotes && wheelHeldNoteIndex >= 0)
            {
                OnStopNote(wheelHeldNoteIndex);
                wheelHeldNoteIndex = -1;
            }
        }

        /// <summary>
        /// Wheel callbacks give an index one higher than the note index, so hovering option 3 maps
        /// to note 2; values outside the notes (such as 0) are dropped.
        /// </summary>
        private void OnHoverOptionAction(int index)
        {
            index--;
            if (index < 0 || index >= noteEvents.Length) return;

            // If fire is actively pressed when hovering, trigger a new note like holding the submit button while moving between notes
            if (Service.Get<InputManager>(out var inputManager))
            {
                if (inputManager.FireAction.IsPressed())
                {
                    // Entering an option with fire held behaves like a fresh press: in one-shot
                    // mode each option crossed plays once, and in hold mode the new note starts
                    // because the unhover of the previous option already released it.
                    OnSubmitPerformed(default);
                }
            }
        }

        private void OnUnhoverOptionAction(int index)
        {
            index--;
            if (index < 0 || index >= noteEvents.Length) return;

            // If hold notes is on and fire is pressed, stop the note when unhovering(going from hover to nothing)
            // Treat this as releasing the submit button when moving between notes
            if (holdNotes && Service.Get<InputManager>(out var inputManager))
            {
                if (inputManager.FireAction.IsPressed())
                {
                    OnSubmitCanceled(default);
                }
            }
        }

        /// <summary>
        /// Returns -1 when the wheel is missing or closed, which OnSubmitPerformed rejects as out
        /// of range.
        /// </summary>
        private int GetWheelSelectedNoteIndex()
        {
            if (instrumentWheel == null || !instrumentWheel.WheelIsActive)
            {
                return -1;
            }

            return instrumentWheel.SelectedOptionIndex;
        }

        private void InitializeInstrument()
        {
            if (holdNotes)
            {
                // Arrays are rebuilt only when their length no longer matches noteEvents, so a
                // repeat pickup keeps the existing ones.
                if (activeNoteInstances == null || activeNoteInstances.Length != noteEvents.Length)
                {
                    activeNoteInstances = new EventInstance[noteEvents.Length];
                    heldNoteStates = new bool[noteEvents.Length];
                }
            }

            // Only the local holder gets a wheel; remote copies of the prop build just the sound
            // arrays.
            if (pawn != null && pawn.isLocalPlayer)
            {
                instrumentWheel = UIManager.Instance.uiGame.uiInstrumentWheel;

                if (instrumentWheel != null)
                {
                    var wheelOptions = new UISelectionWheel.OptionData[noteEvents.Length];
                    for (int i = 0; i < noteEvents.Length; i++)
                    {
                        var note = noteEvents[i];
                        // Falls back to the raw note name when no localisation service is
                        // registered.
                        string noteName = Service.Get<LocalisationManager>(out var localisationManager)
                            ? localisationManager.CurrentTranslator.Translate(note.name)
                            : note.name;

                        if (InputManager.Instance.InputMode == InputMode.Gamepad)
                        {
                            // With a gamepad the key code is added on a second line of the option
                            // label, e.g. "C<br>(A)" for a note bound to KeyCode.A.
                            noteName = $"{noteName}<br>({note.keyCode})";
                        }

                        wheelOptions[i] = new UISelectionWheel.OptionData(
                            optionName: noteName,
                            optionIcon: null,
                            color: Color.white,
                            highlightColor: Color.white,
                            optionMaterial: null
                        );
                    }

                    // Sizes the wheel to one option per note before loading the labels.
                    instrumentWheel.UpdateWheel(wheelOptions.Length,
                        InputManager.Instance.GetInputMappingByTarget(InputTarget.Fire));
                    instrumentWheel.LoadOptions(wheelOptions);
                }
            }
        }

        private void ClOpenWheel()
        {
            // Without an input manager the wheel is not opened at all.
            if (!Service.Get<InputManager>(out var inputManager)) return;
            inputManager.AddToInputFocusStack(this);

            if (instrumentWheel != null)
            {
                instrumentWheel.ExternalOpenWheel();
                // Each handler is removed before being added so opening twice never subscribes it
                // twice and one press never fires twice.
                instrumentWheel.hoverOptionAction -= OnHoverOptionAction;
                instrumentWheel.hoverOptionAction += OnHoverOptionAction;
                instrumentWheel.unhoverOptionAction -= OnUnhoverOptionAction;
                instrumentWheel.unhoverOptionAction += OnUnhoverOptionAction;

            }

            inputManager.FireAction.performed -= OnSubmitPerformed;
            inputManager.FireAction.performed += OnSubmitPerformed;
            inputManager.FireAction.canceled -= OnSubmitCanceled;
            inputManager.FireAction.canceled += OnSubmitCanceled;
        }

        private void ClCloseWheel()
        {
            if (!Service.Get<InputManager>(out var inputManager)) return;
            inputManager.RemoveFromInputFocusStack(this);

            if (instrumentWheel != null)
            {
                if (instrumentWheel.WheelIsActive)
                {
                    instrumentWheel.EndWheelSelect(true);
                }

                instrumentWheel.hoverOptionAction -= OnHoverOptionAction;
                instrumentWheel.unhoverOptionAction -= OnUnhoverOptionAction;
            }

            inputManager.FireAction.performed -= OnSubmitPerformed;
            inputManager.FireAction.canceled -= OnSubmitCanceled;
            
            // Closing the wheel while fire is still held releases the wheel note, which would
            // otherwise stay held because the canceled handler was just removed.
            if (holdNotes && wheelHeldNoteIndex >= 0)
            {
                OnStopNote(wheelHeldNoteIndex);
                wheelHeldNoteIndex = -1;
            }
        }
        
        #endregion

        #region Gameplay

        private bool CanPlay()
        {
            if (pawn == null) return false;
            if (!pawn.isLocalPlayer) return false;
            // Notes are allowed only while the local pawn's controller is in the
            // ControllerStateMoveJump state.
            if (pawn.ControllerStateMachine.CurrentState is not ControllerStateMoveJump) return false;

            return true;
        }

        private void Update()
        {
            // The countdown runs before the held-state check so a pending animation stop still
            // completes after the prop stops being held.
            if (stopAnimationTimer >= 0f)
            {
                stopAnimationTimer -= Time.deltaTime;
                if (stopAnimationTimer < 0f)
                {
                    if (pawn?.View != null)
                    {
                        pawn.View.StopCastingLoopAnimation();
                    }

                }
            }

            if (currentState.state != PropState.BeingHeld)
            {
                return;
            }
            
            if (!CanPlay())
            {
                // Any loss of playability closes the wheel and releases held notes, and this
                // repeats each frame until CanPlay passes again.
                if (InteractorIdentity != null && InteractorIdentity.isLocalPlayer)
                {
                    ClCloseWheel();
                }
                StopAllHeldNotes();
                return;
            }
            
            if (InputManager.Instance.IsInputLocked)
            {
                return;
            }

            if (holdNotes)
            {
                for (int i = 0; i < noteEvents.Length; i++)
                {
                    // A key going down starts its note and a key going up stops it; OnStartNote
                    // and OnStopNote ignore repeats through the held flags.
                    if (Input.GetKeyDown(noteEvents[i].keyCode))
                    {
                        OnStartNote(i);
                    }
                    else if (Input.GetKeyUp(noteEvents[i].keyCode))
                    {
                        OnStopNote(i);
                    }
                }
            }
            else
            {
                // Skips scanning every note key on frames with no new key press.
                if (Input.anyKeyDown)
                {
                    for (int i = 0; i < noteEvents.Length; i++)
                    {
                        if (Input.GetKeyDown(noteEvents[i].keyCode))
                        {
                            PlayNoteOnce(i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Plays locally first, then asks the server to replay it on the other clients; the held
        /// flag blocks a second start of the same note from keys and wheel together.
        /// </summary>
        private void OnStartNote(int index)
        {
            if (index < 0 || index >= noteEvents.Length) return;
            if (heldNoteStates[index]) return;

            heldNoteStates[index] = true;

            StartHoldNote(index);
            CmdStartNote(index);
        }

        private void OnStopNote(int index)
        {
            if (index < 0 || index >= noteEvents.Length) return;
            if (!heldNoteStates[index]) return;

            heldNoteStates[index] = false;

            StopHoldNote(index);
            CmdStopNote(index);
        }

        /// <summary>
        /// One-shots keep no state, so there is no matching stop.
        /// </summary>
        private void PlayNoteOnce(int index)
        {
            if (index < 0 || index >= noteEvents.Length) return;

            PlayOneShotNote(index);
            CmdPlayNoteOnce(index);
        }

        /// <summary>
        /// Any client may call these commands without owning the object; each one only forwards the
        /// index to every client through the matching RPC.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdStartNote(int index)
        {
            RpcStartNote(index);
        }

        /// <summary>
        /// Skips the owning client, since the player who triggered the note has already played it
        /// locally.
        /// </summary>
        [ClientRpc(includeOwner = false)]
        public void RpcStartNote(int index)
        {
            StartHoldNote(index);
        }

        [Command(requiresAuthority = false)]
        public void CmdStopNote(int index)
        {
            RpcStopNote(index);
        }

        [ClientRpc(includeOwner = false)]
        public void RpcStopNote(int index)
        {
            StopHoldNote(index);
        }

        [Command(requiresAuthority = false)]
        public void CmdPlayNoteOnce(int index)
        {
            RpcPlayNoteOnce(index);
        }

        [ClientRpc(includeOwner = false)]
        public void RpcPlayNoteOnce(int index)
        {
            PlayOneShotNote(index);
        }

        private void StartHoldNote(int index)
        {
            if (index < 0 || index >= noteEvents.Length) return;
            if (!Service.Get<AudioManager>(out var audioManager)) return;

            // Clears any earlier instance of the same note first. On remote clients the held flag
            // stays false, so this call arms the stop timer, and the next line cancels it so the
            // loop animation keeps playing.
            StopHoldNote(index);
            stopAnimationTimer = -1f;

            var note = noteEvents[index];
            // The returned instance is kept so StopHoldNote can stop and release it later.
            activeNoteInstances[index] = audioManager.PlayEvent(note.eventReference, transform.position, 1f,
                true, transform, true);

            if (note.pitch != 0f)
            {
                activeNoteInstances[index].setPitch(note.pitch);
            }

            CastingLoopAnimationType animationToPlay = defaultPlayHoldAnimation;
            // A note's own hold animation overrides the default; if both are None no animation
            // plays.
            if (note.playHoldAnimation != CastingLoopAnimationType.None)
            {
                animationToPlay = note.playHoldAnimation;
            }

            if (animationToPlay != CastingLoopAnimationType.None)
            {
                var handIK = pawn?.View?.StateMachine?.HandIKComponent;
                if (handIK != null)
                {
                    // The hand side follows which hand holds the prop.
                    HandSide animationSide = CurrentState.isRightHand ? HandSide.Right : HandSide.Left;
                    HandState currentHandState = (animationSide == HandSide.Right) 
                        ? handIK.RightHandState.CurrentState 
                        : handIK.LeftHandState.CurrentState;

                    // The loop is started only if that hand is not already in a casting loop, so
                    // moving from note to note does not restart the animation.
                    if (currentHandState != HandState.CastingLoop)
                    {
                        pawn.View.StartCastingLoopAnimation(animationToPlay, animationSide);
                    }
                }
            }
        }

        private void StopHoldNote(int index)
        {
            // Returns when the arrays were never built, which is the case in one-shot mode.
            if (activeNoteInstances == null || index < 0 || index >= activeNoteInstances.Length)
                return;

            if (activeNoteInstances[index].isValid())
            {
                // Stops with a fade-out, releases the instance and resets the slot to default so
                // isValid is false until the note starts again.
                activeNoteInstances[index].stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                activeNoteInstances[index].release();
                activeNoteInstances[index] = default;
            }

            // The stop timer is armed only once the note is no longer flagged as held; with the
            // default 0.2 second delay a new note started within that window resets the timer and
            // the loop animation carries on.
            if (!heldNoteStates[index])
            {
                stopAnimationTimer = stopAnimationDelay;
            }
        }

        private void PlayOneShotNote(int index)
        {
            if (index < 0 || index >= noteEvents.Length) return;
            if (!Service.Get<AudioManager>(out var audioManager)) return;

            var note = noteEvents[index];
            // This instance is not kept, so overlapping presses of the same note sound together.
            var instance = audioManager.PlayEvent(note.eventReference, transform.position, 1f, true, transform, true);
            if (note.pitch != 0f)
            {
                instance.setPitch(note.pitch);
            }

            CastingAnimationType animationToPlay = defaultPlayAnimation;
            if (note.playAnimation != CastingAnimationType.None)
            {
                animationToPlay = note.playAnimation;
            }

            if (animationToPlay != CastingAnimationType.None)
            {
                if (pawn?.View != null)
                {
                    HandSide animationSide = CurrentState.isRightHand ? HandSide.Right : HandSide.Left;
                    // The one-shot animation plays on the holding hand, with a note's own
                    // animation taking priority over the default.
                    pawn.View.PlayCastingAnimation(animationToPlay, animationSide, 0f);
                }
            }
        }

        /// <summary>
        /// Goes through OnStopNote so each released note is also stopped on the other clients via
        /// CmdStopNote.
        /// </summary>
        private void StopAllHeldNotes()
        {
            if (heldNoteStates == null) return;

            for (int i = 0; i < heldNoteStates.Length; i++)
            {
                if (heldNoteStates[i])
                {
                    OnStopNote(i);
                }
            }
        }

        #endregion
    }
}
