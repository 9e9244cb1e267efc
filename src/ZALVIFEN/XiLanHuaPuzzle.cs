/*
 * Runs a networked door puzzle in which players inside a trigger speak three symbol words in
 * order, and the server checks the spoken text against the current three pieces. The server owns
 * the synced state, sub-state, pieces, try count and sign spawn data. Clients react to these in
 * SyncVar hooks by fading the arch and door emission, rotating the doors, swapping the symbol
 * images and starting or stopping the idle loop sound. Voice or chat input on a client goes
 * through OnVoiceCommand to CmdTryWords, which starts a cooldown that the server's Update clears
 * and sends the outcome back through RpcShowPuzzleResult to play either a result flash or the open
 * sequence. Each animation runs as a coroutine whose handle is kept, so starting one stops the
 * previous one of the same kind.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using FMOD.Studio;
using UnityEngine;
using UnityEngine.AI;
using Mirror;
using TMPro;
using UnityEngine.UI;

namespace ZALVIFEN
{
    /// <summary>
    /// Implements IPuzzle: IsCompleted is true only in the Open state, and OnCompleted is raised on
    /// the server when the final correct attempt opens the door.
    /// </summary>
    public class XiLanHuaPuzzle : NetworkBehaviour, IOverrideFieldsInitialized, IPuzzle
    {
        [Header("General")]
        [SerializeField]
        private int totalTries;
        [SerializeField] 
        private float cooldownDuration;
        [SerializeField]
        private SymbolWord[] symbolWords;

        [Header("Door")]
        [SerializeField]
        private GameObject doorLeft;
        [SerializeField]
        private GameObject doorRight;
        [SerializeField]
        private Vector3 originalLeftDoorRotation;
        [SerializeField]
        private Vector3 originalRightDoorRotation;
        [SerializeField]
        private float doorRotationDuration;
        [SerializeField]
        private AnimationCurve doorRotationCurve;
        /// <summary>
        /// Enabled while the puzzle is not Open so the doorway counts as blocked for navigation;
        /// both the state hook and the winning command clear it.
        /// </summary>
        [SerializeField]
        private NavMeshObstacle doorNavMeshObstacle;

        [Header("Signs")]
        [SerializeField]
        private GameObject worldSpaceXiLanHuaSignPrefab;
        [OverrideInstanceField]
        [SerializeField]
        private Transform[] signSpawnPoints;

        [Header("Door & Arch Polish")]
        [SerializeField]
        private MeshRenderer archMeshRenderer;
        [SerializeField]
        private MeshRenderer doorLeftMeshRenderer;
        [SerializeField]
        private MeshRenderer doorRightMeshRenderer;
        [Tooltip("The data for the erosion of the arch and doors [Closed, Activated..., Open]")]
        [SerializeField]
        private float erosionFadeDuration;
        [SerializeField]
        private PuzzleErosionData closedPuzzleErosionData;
        /// <summary>
        /// One entry per try count while Activated. The fade uses the entry at index tries, clamped
        /// to the last entry, so with 2 entries a tries value of 3 uses index 1.
        /// </summary>
        [SerializeField]
        private PuzzleErosionData[] activatedPuzzleErosionData;
        [SerializeField]
        private PuzzleErosionData openedPuzzleErosionData;
        /// <summary>
        /// Seconds over which FlashResultAsync blends the overlay, text and image colors toward the
        /// result colors.
        /// </summary>
        [SerializeField]
        private float flashResultDuration;
        [SerializeField]
        private AnimationCurve flashResultCurve;
        [SerializeField]
        private Color correctOverlayColorFlash;
        [SerializeField]
        private Color incorrectOverlayColorFlash;
        /// <summary>
        /// The text flash colors also tint the word images, one per piece, depending on whether
        /// that piece matched.
        /// </summary>
        [SerializeField]
        private Color correctTextColorFlash;
        [SerializeField]
        private Color incorrectTextColorFlash;

        [Header("UI")]
        [SerializeField]
        private TextMeshProUGUI word1Text;
        [SerializeField]
        private TextMeshProUGUI word2Text;
        [SerializeField]
        private TextMeshProUGUI word3Text;
        [SerializeField]
        private UIFader word1TextFader;
        [SerializeField]
        private UIFader word2TextFader;
        [SerializeField]
        private UIFader word3TextFader;
        [SerializeField]
        private Canvas canvas;
        [SerializeField]
        private Image word1Image;
        [SerializeField]
        private Image word2Image;
        [SerializeField]
        private Image word3Image;
        [SerializeField]
        private UIFader word1ImageFader;
        [SerializeField]
        private UIFader word2ImageFader;
        [SerializeField]
        private UIFader word3ImageFader;

        [Header("SFX")]
        [SerializeField]
        private EventReference idleLoopSfx;
        [SerializeField]
        private EventReference activateSfx;
        [SerializeField]
        private EventReference completedSfx;
        [SerializeField]
        private EventReference correctSfx;
        [SerializeField]
        private EventReference incorrectSfx;
        [SerializeField]
        private EventReference openSfx;
        [SerializeField]
        private EventReference symbolAppearSfx;
        [SerializeField]
        private EventReference symbolDisappearSfx;

        /// <summary>
        /// Chooses which gizmo callback draws the sign spawn points: OnDrawGizmos when true,
        /// OnDrawGizmosSelected when false.
        /// </summary>
        [SerializeField]
        private bool alwaysDrawGizmos = true;

        // Main Server Syncvars
        [SyncVar(hook = nameof(OnPuzzleStateChanged))]
        private XiLanHuaPuzzleState state;
        /// <summary>
        /// Sub-state inside Activated. Only CmdTryWords sets Cooldown and only ProcessCommands
        /// returns it to Listening, so together they act as the server-side attempt throttle.
        /// </summary>
        [SyncVar(hook = nameof(OnActivatedSubStateChanged))]
        private XiLanHuaActivatedSubState activatedSubState;
        /// <summary>
        /// The three command keys players must say, in order. ResetPuzzlePieces draws them, and
        /// each change makes clients swap the symbol images.
        /// </summary>
        [SyncVar(hook = nameof(OnPuzzlePiecesChanged))]
        private PuzzlePieces currentPuzzlePieces;
        /// <summary>
        /// Count of fully correct attempts so far; it also selects the activatedPuzzleErosionData
        /// entry.
        /// </summary>
        [SyncVar(hook = nameof(OnTriesChanged))]
        private int tries;
        /// <summary>
        /// Positions and rotations for the world-space signs, filled on the server by
        /// PopulateSignSpawnData so that clients can build the signs.
        /// </summary>
        [SyncVar(hook = nameof(OnSignSpawnDataChanged))]
        private SignSpawnData[] signSpawnData;

        // Main Client Variables
        private Stack<string> commandStack = new Stack<string>();
        /// <summary>
        /// Server-only timer for the Cooldown sub-state; it is reset to zero on every frame that is
        /// not in Cooldown.
        /// </summary>
        private float cooldownTimeElapsed;
        /// <summary>
        /// Counted on each machine by its own trigger callbacks; the server's value decides when
        /// Activated falls back to Idle.
        /// </summary>
        private int numPlayersInTrigger;
        /// <summary>
        /// Each handle holds the running coroutine of its kind, so starting a new one first stops
        /// the old one instead of letting two fight over the same material, transform or faders.
        /// </summary>
        private Coroutine fadeArchMaterialsRoutine;
        private Coroutine fadeDoorMaterialsRoutine;
        private Coroutine rotateDoorsRoutine;
        private Coroutine swapPuzzlePiecesRoutine;
        private Coroutine fadeCanvasRoutine;
        private Coroutine flashResultRoutine;
        private Coroutine openSequenceRoutine;

        /// <summary>
        /// FMOD instance of the idle loop. It is started on Activated and is stopped and released
        /// when the state becomes Open or Closed or the client stops.
        /// </summary>
        private EventInstance idleLoopInstance;

        /// <summary>
        /// Spawned sign objects, index-aligned with symbolWords, so sign i shows word i.
        /// </summary>
        private GameObject[] worldSpaceXiLanHuaSigns;

        /// <summary>
        /// Cached waits are reused by the coroutines instead of allocating a new WaitForSeconds on
        /// each yield.
        /// </summary>
        private WaitForSeconds waitOneSecond = new WaitForSeconds(1f);
        private WaitForSeconds waitHalfSecond = new WaitForSeconds(0.5f);

        public bool IsCompleted => state == XiLanHuaPuzzleState.Open;
        public string PuzzleType => "PuzzleXiLanHua";

        public event System.Action<IPuzzle> OnCompleted;

        /// <summary>
        /// The door renderers are always taken from the door objects, replacing any serialized
        /// value. The word images stay hidden until SwapPuzzlePiecesAsync gives them sprites.
        /// </summary>
        private void Awake()
        {
            doorLeftMeshRenderer = doorLeft.GetComponent<MeshRenderer>();
            doorRightMeshRenderer = doorRight.GetComponent<MeshRenderer>();
            doorNavMeshObstacle.enabled = true;
            word1Image.enabled = false;
            word2Image.enabled = false;
            word3Image.enabled = false;
        }

        /// <summary>
        /// Brings a joining client up to the synced state. It builds signs if spawn data has
        /// already arrived, fades the arch and doors toward the current state's look, and animates
        /// the doors open only if the puzzle is already Open.
        /// </summary>
        public override void OnStartClient()
        {
            if (this.signSpawnData != null && this.signSpawnData.Length != 0)
            {
                this.CreateWorldSpaceXiLanHuaSigns();
            }

            this.FadeArchMaterials();
            this.FadeDoorMaterials();
            this.RotateDoors(open: this.state == XiLanHuaPuzzleState.Open);

            // Subscribe to language change event
            if (Service.Get(out VoiceManager voiceManager))
            {
                // Subscribing here and unsubscribing in OnStopClient keeps the sign texts in step
                // with the voice language while this client runs.
                voiceManager.OnLanguageChanged += OnVoiceLanguageChanged;
            }
        }

        public override void OnStopClient()
        {
            // Unsubscribe from language change event
            if (Service.Get(out VoiceManager voiceManager))
            {
                voiceManager.OnLanguageChanged -= OnVoiceLanguageChanged;
            }

            // The idle loop has to be stopped and released before the object goes away; isValid
            // skips an instance that was never started or was already released.
            if (this.idleLoopInstance.isValid())
            {
                this.idleLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
                this.idleLoopInstance.release();
            }
        }

        private void OnVoiceLanguageChanged(SystemLanguage language)
        {
            this.UpdateLocalizedWords();
        }

        /// <summary>
        /// Rewrites each SymbolWord's display word to the first voice variation for its key in the
        /// current language. A key that is unknown or has no variations keeps its old word. The
        /// words are then pushed onto any existing signs.
        /// </summary>
        private void UpdateLocalizedWords()
        {
            if (!Service.Get(out VoiceManager voiceManager))
            {
                return;
            }

            foreach (SymbolWord symbolWord in this.symbolWords)
            {
                if (voiceManager.TryGetVoiceCommand(symbolWord.commandKey, out string[] commands))
                {
                    if (commands.Length > 0)
                    {
                        // Only the first variation is displayed, while CmdTryWords accepts any of
                        // them.
                        symbolWord.word = commands[0];
                    }
                }
            }

            // Update all world-space sign texts to show new language immediately
            if (this.worldSpaceXiLanHuaSigns != null)
            {
                // Loops over symbolWords and bounds-checks the sign array, so a shorter sign array
                // simply leaves the extra words unshown.
                for (int i = 0; i < this.symbolWords.Length; i++)
                {
                    if (i < this.worldSpaceXiLanHuaSigns.Length && this.worldSpaceXiLanHuaSigns[i] != null)
                    {
                        WorldSpaceXiLanHuaSign signComponent = this.worldSpaceXiLanHuaSigns[i].GetComponent<WorldSpaceXiLanHuaSign>();
                        if (signComponent != null)
                        {
                            signComponent.wordText.text = this.symbolWords[i].word;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the server advances the cooldown, because the sub-state is a server-owned SyncVar.
        /// </summary>
        private void Update()
        {
            if (this.isServer)
            {
                this.ProcessCommands();
            }
        }

        /// <summary>
        /// Any pawn entering the trigger connects its voice results, and the chat's voice message
        /// event, to OnVoiceCommand. Removing the handler before each add keeps a pawn that
        /// re-enters from being subscribed twice.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            Debug.Log("[XiLanHuaPuzzle] OnTriggerEnter for " + other.gameObject.name);

            GameObject go = other.gameObject;
            if (go != null && go.TryGetComponent<Pawn>(out var pawn))
            {
                Debug.Log("[XiLanHuaPuzzle] [GOOD] Register voice command for " + other.gameObject.name);
                pawn.Voice.OnVoiceResult -= OnVoiceCommand;
                pawn.Voice.OnVoiceResult += OnVoiceCommand;

                if (UIManager.Instance?.uiChat != null)
                {
                    UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceCommand;
                    UIManager.Instance.uiChat.OnMessageSendVoice += OnVoiceCommand;
                }

                this.numPlayersInTrigger++;

                // On the server, an entry moves the puzzle to Activated. New pieces are drawn only
                // when coming from Idle, so entering while already Activated, or in another
                // non-open state, keeps the current pieces. An Open puzzle is left alone.
                if (this.isServer && this.state != XiLanHuaPuzzleState.Open)
                {
                    if (this.state == XiLanHuaPuzzleState.Idle)
                    {
                        this.ResetPuzzlePieces();
                    }
                    this.state = XiLanHuaPuzzleState.Activated;
                }
            }
        }

        /// <summary>
        /// Undoes the pawn's subscription. The chat subscription is shared, so it is removed only
        /// when this is the last pawn counted inside, meaning a count of one or less before the
        /// decrement.
        /// </summary>
        private void OnTriggerExit(Collider other)
        {
            Debug.Log("[XiLanHuaPuzzle] OnTriggerExit for " + other.gameObject.name);

            GameObject go = other.gameObject;
            if (go != null && go.TryGetComponent<Pawn>(out var pawn))
            {
                Debug.Log("[XiLanHuaPuzzle] [GOOD] Unregister voice command for " + other.gameObject.name);
                pawn.Voice.OnVoiceResult -= OnVoiceCommand;

                if (UIManager.Instance?.uiChat != null && this.numPlayersInTrigger <= 1)
                {
                    UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceCommand;
                }

                this.numPlayersInTrigger--;

                // When the last pawn leaves an Activated puzzle, the server drops back to Idle and
                // keeps both tries and pieces.
                if (this.isServer && this.numPlayersInTrigger == 0 && this.state == XiLanHuaPuzzleState.Activated)
                {
                    this.state = XiLanHuaPuzzleState.Idle;
                }
            }
        }
        /// <summary>
        /// Client hook for each state change. The nav obstacle follows Open, and each state applies
        /// its own sound and visuals. Activated stops any existing idle loop before starting a new
        /// one, so repeated activations do not stack loops. The Open case does no door or fade work
        /// here, because RpcShowPuzzleResult drives the open sequence.
        /// </summary>
        private void OnPuzzleStateChanged(XiLanHuaPuzzleState oldState, XiLanHuaPuzzleState newState)
        {
            // The return value is ignored; audioManager is null-checked where it is used.
            Service.Get<AudioManager>(out AudioManager audioManager);

            this.doorNavMeshObstacle.enabled = newState != XiLanHuaPuzzleState.Open;

            switch (newState)
            {
                case XiLanHuaPuzzleState.Open:
                    {
                        Debug.Log("[XiLanHuaPuzzle] [GOOD] OnPuzzleStateChanged: Open");

                        if (this.idleLoopInstance.isValid())
                        {
                            this.idleLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
                            this.idleLoopInstance.release();
                        }

                        break;
                    }
                case XiLanHuaPuzzleState.Activated:
                    {
                        Debug.Log("[XiLanHuaPuzzle] [GOOD] OnPuzzleStateChanged: Activated");

                        if (audioManager != null)
                        {
                            audioManager.PlayEvent(this.activateSfx, default, 1f, true, this.transform);
                            if (this.idleLoopInstance.isValid())
                            {
                                this.idleLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
                                this.idleLoopInstance.release();
                            }
                            this.idleLoopInstance = audioManager.PlayLoopingEvent(this.idleLoopSfx, default, 1f, true, this.transform);
                        }

                        this.FadeArchMaterials();
                        this.FadeDoorMaterials();
                        // Forces the doors closed. Both ends of the lerp are the closed pose, so
                        // open doors snap shut on the first frame.
                        this.RotateDoors(open: false);
                        break;
                    }
                case XiLanHuaPuzzleState.Idle:
                    {
                        Debug.Log("[XiLanHuaPuzzle] [GOOD] OnPuzzleStateChanged: Idle");

                        if (audioManager != null)
                        {
                            // Idle only plays the disappear sound and fades toward the closed
                            // look; the symbol images stay as they are.
                            audioManager.PlayEvent(this.symbolDisappearSfx, this.transform.position, 1f, true, null);
                        }

                        this.FadeArchMaterials();
                        this.FadeDoorMaterials();
                        break;
                    }
                case XiLanHuaPuzzleState.Closed:
                    {
                        Debug.Log("[XiLanHuaPuzzle] [GOOD] OnPuzzleStateChanged: Closed");

                        this.FadeArchMaterials();
                        this.FadeDoorMaterials();
                        this.RotateDoors(open: false);
                        // Closed also hides the symbol images and stops the idle loop.
                        this.FadeCanvas(visible: false);

                        if (this.idleLoopInstance.isValid())
                        {
                            this.idleLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
                            this.idleLoopInstance.release();
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Only logs the new sub-state; every branch is empty, so sub-state changes have no
        /// client-side effect here.
        /// </summary>
        private void OnActivatedSubStateChanged(XiLanHuaActivatedSubState oldSubState, XiLanHuaActivatedSubState newSubState)
        {
            Debug.Log($"[XiLanHuaPuzzle] [GOOD] OnActivatedSubStateChanged: {newSubState}");
            switch (newSubState)
            {
                case XiLanHuaActivatedSubState.Listening:
                    {
                        break;
                    }
                case XiLanHuaActivatedSubState.Processing:
                    {
                        break;
                    }
                case XiLanHuaActivatedSubState.Cooldown:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Each correct attempt that does not open the door moves the erosion to the next
        /// activatedPuzzleErosionData entry; the final try is left to the open sequence.
        /// </summary>
        private void OnTriesChanged(int oldTries, int newTries)
        {
            Debug.Log($"[XiLanHuaPuzzle] [GOOD] OnTriesChanged: {newTries}");

            if (newTries < this.totalTries)
            {
                this.FadeDoorMaterials();
                this.FadeArchMaterials();
            }
        }

        /// <summary>
        /// Clients swap the shown symbols whenever the server draws new pieces.
        /// </summary>
        private void OnPuzzlePiecesChanged(PuzzlePieces oldPieces, PuzzlePieces newPieces)
        {
            Debug.Log("[XiLanHuaPuzzle] [GOOD] OnPuzzlePiecesChanged: " + newPieces.puzzlePieceCommandKey1 + ", " + newPieces.puzzlePieceCommandKey2 + ", " + newPieces.puzzlePieceCommandKey3);

            this.SwapPuzzlePieces(newPieces);
        }

        /// <summary>
        /// Returns on the server, so there the signs are built only by OnStartClient. On clients,
        /// spawn data arriving after start rebuilds the signs and replaces any already built.
        /// </summary>
        private void OnSignSpawnDataChanged(SignSpawnData[] oldData, SignSpawnData[] newData)
        {
            if (this.isServer)
            {
                return;
            }

            Debug.Log($"[XiLanHuaPuzzle] [GOOD] OnSignSpawnDataChanged: {newData?.Length ?? 0} spawn points");

            if (newData != null && newData.Length != 0)
            {
                this.CreateWorldSpaceXiLanHuaSigns();
            }
                
        }

        /// <summary>
        /// Runs on whichever machine raised the voice or chat event and forwards the raw text to
        /// the server, which decides whether it counts.
        /// </summary>
        private void OnVoiceCommand(string command)
        {
            Debug.Log("[XiLanHuaPuzzle] [GOOD] OnVoiceCommand: " + command);
            this.CmdTryWords(command);
        }

        [Command(requiresAuthority = false)]
        private void CmdHintWords(string command)
        {
            
        }

        /// <summary>
        /// Server-side check of one spoken attempt; any client may call it because authority is not
        /// required. The text must contain a variation of piece 1, then a variation of piece 2
        /// after the end of that match, then a variation of piece 3 after the end of the second.
        /// Matching is a case-insensitive substring search, so a variation inside a longer word
        /// also counts.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdTryWords(string command)
        {
            Debug.Log("[XiLanHuaPuzzle] [GOOD] CmdTryWords: " + command);

            // Attempts are dropped unless the puzzle is Activated and out of cooldown; this is
            // what throttles repeated voice results.
            if (this.state != XiLanHuaPuzzleState.Activated || this.activatedSubState == XiLanHuaActivatedSubState.Cooldown)
            {
                return;
            }

            if (string.IsNullOrEmpty(command))
            {
                return;
            }

            // Cooldown starts before matching, so every non-empty attempt, right or wrong, blocks
            // the next one for cooldownDuration seconds.
            this.activatedSubState = XiLanHuaActivatedSubState.Cooldown;

            bool puzzlePieceCorrect1 = false;
            int nextIndex = -1;
            string puzzlePieceWord1 = "";

            if (Service.Get(out VoiceManager voiceManager) && voiceManager.TryGetVoiceCommand(this.currentPuzzlePieces.puzzlePieceCommandKey1, out string[] commands1))
            {
                // The first variation in list order that appears anywhere wins, not the one at the
                // earliest position. Example: for "say fire now" and the variation "fire", index
                // is 4 and nextIndex becomes 8, the character after the match.
                foreach (string commandVariation in commands1)
                {
                    int index = command.IndexOf(commandVariation, System.StringComparison.OrdinalIgnoreCase);
                    if (index != -1)
                    {
                        puzzlePieceCorrect1 = true;
                        nextIndex = index + commandVariation.Length;
                        puzzlePieceWord1 = commandVariation;
                        break;
                    }
                }
            }

            bool puzzlePieceCorrect2 = false;
            int next2Index = -1;
            string puzzlePieceWord2 = "";

            if (puzzlePieceCorrect1 && voiceManager != null && voiceManager.TryGetVoiceCommand(this.currentPuzzlePieces.puzzlePieceCommandKey2, out string[] commands2))
            {
                // Searching only the text after the first match enforces the word order. Example:
                // with "water fire earth", piece 1 "fire" ends at 10, so piece 2 "water" is looked
                // for in " earth" and fails, leaving only piece 1 correct.
                string remainingText = command[nextIndex..];
                foreach (string commandVariation in commands2)
                {
                    int index = remainingText.IndexOf(commandVariation, System.StringComparison.OrdinalIgnoreCase);
                    if (index != -1)
                    {
                        puzzlePieceCorrect2 = true;
                        // index is relative to remainingText, so nextIndex is added back to make
                        // next2Index an offset into the full command.
                        next2Index = nextIndex + index + commandVariation.Length;
                        puzzlePieceWord2 = commandVariation;
                        break;
                    }
                }
            }

            bool puzzlePieceCorrect3 = false;
            string puzzlePieceWord3 = "";

            if (puzzlePieceCorrect2 && voiceManager != null && voiceManager.TryGetVoiceCommand(this.currentPuzzlePieces.puzzlePieceCommandKey3, out string[] commands3))
            {
                // The third piece only has to appear somewhere after the end of the second match;
                // trailing text after it is ignored.
                string remainingText = command[next2Index..];
                foreach (string commandVariation in commands3)
                {
                    if (remainingText.IndexOf(commandVariation, System.StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        puzzlePieceCorrect3 = true;
                        puzzlePieceWord3 = commandVariation;
                        break;
                    }
                }
            }

            // Builds the words shown back to players. A matched piece shows the variation that
            // matched; an unmatched one shows the word at the same position in the space-split
            // text, or empty if there are fewer words. Split keeps empty entries, so a double
            // space shifts the fallback words.
            string[] words = command.Split(' ', System.StringSplitOptions.None);
            string inputWord1 = puzzlePieceCorrect1 ? puzzlePieceWord1 : (words.Length > 0 ? words[0] : "");
            string inputWord2 = puzzlePieceCorrect2 ? puzzlePieceWord2 : (words.Length > 1 ? words[1] : "");
            string inputWord3 = puzzlePieceCorrect3 ? puzzlePieceWord3 : (words.Length > 2 ? words[2] : "");

            // Only a full match counts toward tries; partial matches change neither tries nor
            // pieces.
            if (puzzlePieceCorrect1 && puzzlePieceCorrect2 && puzzlePieceCorrect3)
            {
                this.tries++;
                // Example with totalTries 3: tries becomes 1 and then 2 on the first two full
                // matches, each drawing new pieces, and reaching 3 opens the door.
                if (this.tries >= this.totalTries)
                {
                    this.state = XiLanHuaPuzzleState.Open;

                    // Cleared here on the server as well as in the state hook. OnCompleted fires
                    // only here on the server, after the state is set to Open.
                    this.doorNavMeshObstacle.enabled = false;
                    this.OnCompleted?.Invoke(this);

                    this.RpcShowPuzzleResult(
                        correct: true,
                        correct1: puzzlePieceCorrect1,
                        correct2: puzzlePieceCorrect2,
                        correct3: puzzlePieceCorrect3,
                        puzzlePieceWord1: inputWord1,
                        puzzlePieceWord2: inputWord2,
                        puzzlePieceWord3: inputWord3,
                        open: true
                    );
                }
                else
                {
                    // Fresh pieces reach clients through the SyncVar hook, while the RPC plays the
                    // success flash with the words just spoken.
                    this.ResetPuzzlePieces();

                    this.RpcShowPuzzleResult(
                        correct: true,
                        correct1: puzzlePieceCorrect1,
                        correct2: puzzlePieceCorrect2,
                        correct3: puzzlePieceCorrect3,
                        puzzlePieceWord1: inputWord1,
                        puzzlePieceWord2: inputWord2,
                        puzzlePieceWord3: inputWord3,
                        open: false
                    );
                }
            }
            else
            {
                // Wrong input logic
                this.RpcShowPuzzleResult(
                    correct: false,
                    correct1: puzzlePieceCorrect1,
                    correct2: puzzlePieceCorrect2,
                    correct3: puzzlePieceCorrect3,
                    puzzlePieceWord1: inputWord1,
                    puzzlePieceWord2: inputWord2,
                    puzzlePieceWord3: inputWord3,
                    open: false
                );
            }
        }

        /// <summary>
        /// Each starter stops the previous coroutine of its kind before starting a new one. The
        /// latest call wins and starts from whatever values the interrupted one left behind.
        /// </summary>
        private void FadeArchMaterials()
        {
            if (this.fadeArchMaterialsRoutine != null)
            {
                StopCoroutine(this.fadeArchMaterialsRoutine);
            }

            this.fadeArchMaterialsRoutine = StartCoroutine(this.FadeArchMaterialsAsync());
        }

        private void FadeDoorMaterials()
        {
            if (this.fadeDoorMaterialsRoutine != null)
            {
                StopCoroutine(this.fadeDoorMaterialsRoutine);
            }

            this.fadeDoorMaterialsRoutine = StartCoroutine(this.FadeDoorMaterialsAsync());
        }

        private void RotateDoors(bool open)
        {
            if (this.rotateDoorsRoutine != null)
            {
                StopCoroutine(this.rotateDoorsRoutine);
            }

            this.rotateDoorsRoutine = StartCoroutine(this.RotateDoorsAsync(open));
        }

        /// <summary>
        /// A second piece change during the swap's delays cancels the first swap, so only the
        /// latest pieces are shown.
        /// </summary>
        private void SwapPuzzlePieces(PuzzlePieces puzzlePieces)
        {
            if (this.swapPuzzlePiecesRoutine != null)
            {
                StopCoroutine(this.swapPuzzlePiecesRoutine);
            }

            this.swapPuzzlePiecesRoutine = StartCoroutine(this.SwapPuzzlePiecesAsync(puzzlePieces));
        }

        private void FadeCanvas(bool visible)
        {
            if (this.fadeCanvasRoutine != null)
            {
                StopCoroutine(this.fadeCanvasRoutine);
            }

            this.fadeCanvasRoutine = StartCoroutine(this.FadeCanvasAsync(visible));
        }

        /// <summary>
        /// Reads the arch's current emission values as the start and fades toward the
        /// PuzzleErosionData for the state at the moment the coroutine starts; a later state change
        /// needs a new call.
        /// </summary>
        private IEnumerator FadeArchMaterialsAsync()
        {
            Debug.Log($"[XiLanHuaPuzzle] [GOOD] FadeArchMaterialsAsync");

            Color originalColor = this.archMeshRenderer.material.GetColor("_EmissionOverlayColor");
            float originalStrength = this.archMeshRenderer.material.GetFloat("_EmissionOverlayStrength");
            float originalSoftness = this.archMeshRenderer.material.GetFloat("_EmissionErosionSoftness");
            float originalAmount = this.archMeshRenderer.material.GetFloat("_EmissionErosionAmount");

            PuzzleErosionData targetPuzzleErosionData = null;
            if (this.state == XiLanHuaPuzzleState.Open)
            {
                targetPuzzleErosionData = this.openedPuzzleErosionData;
            }
            else if (this.state == XiLanHuaPuzzleState.Activated)
            {
                // tries selects the entry, clamped to the last one. With 3 entries, tries 0, 1 and
                // 2 map to themselves, and any higher value maps to 2.
                int tryIndex = Mathf.Min(this.tries, this.activatedPuzzleErosionData.Length - 1);
                targetPuzzleErosionData = this.activatedPuzzleErosionData[tryIndex];
            }
            else if (this.state == XiLanHuaPuzzleState.Idle)
            {
                // Idle and every other non-Open, non-Activated state share the closed erosion
                // data.
                targetPuzzleErosionData = this.closedPuzzleErosionData;
            }
            else
            {
                targetPuzzleErosionData = this.closedPuzzleErosionData;
            }

            Color targetColor = targetPuzzleErosionData.archEmissionOverlayColor;
            float targetStrength = targetPuzzleErosionData.archEmissionOverlayStrength;
            float targetSoftness = targetPuzzleErosionData.archEmissionErosionSoftness;
            float targetAmount = targetPuzzleErosionData.archEmissionErosionAmount;

            AnimationCurve animCurve = targetPuzzleErosionData.animCurve;

            float t = 0f;
            // normalizedTime is clamped before it goes through the curve, so the last frame
            // evaluates the curve at 1. With erosionFadeDuration at zero or below, the loop body
            // never runs and nothing changes.
            while (t < this.erosionFadeDuration)
            {
                t += Time.deltaTime;
                float normalizedTime = Mathf.Clamp01(t / this.erosionFadeDuration);
                normalizedTime = animCurve.Evaluate(normalizedTime);

                this.archMeshRenderer.material.SetColor("_EmissionOverlayColor", Color.Lerp(originalColor, targetColor, normalizedTime));
                this.archMeshRenderer.material.SetFloat("_EmissionOverlayStrength", Mathf.Lerp(originalStrength, targetStrength, normalizedTime));
                this.archMeshRenderer.material.SetFloat("_EmissionErosionSoftness", Mathf.Lerp(originalSoftness, targetSoftness, normalizedTime));
                this.archMeshRenderer.material.SetFloat("_EmissionErosionAmount", Mathf.Lerp(originalAmount, targetAmount, normalizedTime));

                yield return null;
            }

            yield return null;
        }

        /// <summary>
        /// Works like the arch fade, but both doors start from the left door's current values, so
        /// the right door is pulled onto the left door's values from the first frame.
        /// </summary>
        private IEnumerator FadeDoorMaterialsAsync()
        {
            Debug.Log($"[XiLanHuaPuzzle] [GOOD] FadeDoorMaterialsAsync");

            Color originalColor = this.doorLeftMeshRenderer.material.GetColor("_EmissionOverlayColor");
            float originalStrength = this.doorLeftMeshRenderer.material.GetFloat("_EmissionOverlayStrength");
            float originalSoftness = this.doorLeftMeshRenderer.material.GetFloat("_EmissionErosionSoftness");
            float originalAmount = this.doorLeftMeshRenderer.material.GetFloat("_EmissionErosionAmount");

            PuzzleErosionData targetPuzzleErosionData = null;
            if (this.state == XiLanHuaPuzzleState.Open)
            {
                targetPuzzleErosionData = this.openedPuzzleErosionData;
            }
            else if (this.state == XiLanHuaPuzzleState.Activated)
            {
                int tryIndex = Mathf.Min(this.tries, this.activatedPuzzleErosionData.Length - 1);
                targetPuzzleErosionData = this.activatedPuzzleErosionData[tryIndex];
            }
            else if (this.state == XiLanHuaPuzzleState.Idle)
            {
                targetPuzzleErosionData = this.closedPuzzleErosionData;
            }
            else
            {
                targetPuzzleErosionData = this.closedPuzzleErosionData;
            }

            Color targetColor = targetPuzzleErosionData.doorEmissionOverlayColor;
            float targetStrength = targetPuzzleErosionData.doorEmissionOverlayStrength;
            float targetSoftness = targetPuzzleErosionData.doorEmissionErosionSoftness;
            float targetAmount = targetPuzzleErosionData.doorEmissionErosionAmount;

            Debug.Log($"[XiLanHuaPuzzle] [GOOD] FadeDoorMaterialsAsync: {targetColor}, {targetStrength}, {targetSoftness}, {targetAmount}");

            AnimationCurve animCurve = targetPuzzleErosionData.animCurve;

            float t = 0f;
            while (t < this.erosionFadeDuration)
            {
                t += Time.deltaTime;
                float normalizedTime = Mathf.Clamp01(t / erosionFadeDuration);
                normalizedTime = animCurve.Evaluate(normalizedTime);

                this.doorLeftMeshRenderer.material.SetColor("_EmissionOverlayColor", Color.Lerp(originalColor, targetColor, normalizedTime));
                this.doorLeftMeshRenderer.material.SetFloat("_EmissionOverlayStrength", Mathf.Lerp(originalStrength, targetStrength, normalizedTime));
                this.doorLeftMeshRenderer.material.SetFloat("_EmissionErosionSoftness", Mathf.Lerp(originalSoftness, targetSoftness, normalizedTime));
                this.doorLeftMeshRenderer.material.SetFloat("_EmissionErosionAmount", Mathf.Lerp(originalAmount, targetAmount, normalizedTime));

                this.doorRightMeshRenderer.material.SetColor("_EmissionOverlayColor", Color.Lerp(originalColor, targetColor, normalizedTime));
                this.doorRightMeshRenderer.material.SetFloat("_EmissionOverlayStrength", Mathf.Lerp(originalStrength, targetStrength, normalizedTime));
                this.doorRightMeshRenderer.material.SetFloat("_EmissionErosionSoftness", Mathf.Lerp(originalSoftness, targetSoftness, normalizedTime));
                this.doorRightMeshRenderer.material.SetFloat("_EmissionErosionAmount", Mathf.Lerp(originalAmount, targetAmount, normalizedTime));

                yield return null;
            }

            yield return null;
        }

        /// <summary>
        /// Always interpolates from the closed pose to the target, never from the doors' current
        /// rotation. Example: a left door closed at Y 0 ends at Y 90, and a right door closed at Y
        /// 180 also ends at Y 90.
        /// </summary>
        private IEnumerator RotateDoorsAsync(bool open)
        {
            Debug.Log($"[XiLanHuaPuzzle] [GOOD] RotateDoorsAsync: {open}");

            Quaternion originalLeftDoorRotationQuat = Quaternion.Euler(this.originalLeftDoorRotation.x, this.originalLeftDoorRotation.y, this.originalLeftDoorRotation.z);
            Quaternion originalRightDoorRotationQuat = Quaternion.Euler(this.originalRightDoorRotation.x, this.originalRightDoorRotation.y, this.originalRightDoorRotation.z);

            Quaternion targetLeftRotation;
            Quaternion targetRightRotation;

            if (open)
            {
                targetLeftRotation = Quaternion.Euler(this.originalLeftDoorRotation.x, this.originalLeftDoorRotation.y + 90, this.originalLeftDoorRotation.z);
                targetRightRotation = Quaternion.Euler(this.originalRightDoorRotation.x, this.originalRightDoorRotation.y - 90, this.originalRightDoorRotation.z);
            }
            else
            {
                targetLeftRotation = Quaternion.Euler(this.originalLeftDoorRotation.x, this.originalLeftDoorRotation.y, this.originalLeftDoorRotation.z);
                targetRightRotation = Quaternion.Euler(this.originalRightDoorRotation.x, this.originalRightDoorRotation.y, this.originalRightDoorRotation.z);
            }

            AnimationCurve animCurve = this.doorRotationCurve;

            float t = 0f;
            // With doorRotationDuration at zero or below, the loop never runs and the doors keep
            // their current rotation.
            while (t < this.doorRotationDuration)
            {
                t += Time.deltaTime;
                float normalizedTime = Mathf.Clamp01(t / doorRotationDuration);

                normalizedTime = animCurve.Evaluate(normalizedTime);

                // A door that is unset or destroyed mid-animation is skipped instead of throwing.
                if (this.doorLeft != null)
                {
                    this.doorLeft.transform.localRotation = Quaternion.Lerp(originalLeftDoorRotationQuat, targetLeftRotation, normalizedTime);
                }
                if (this.doorRight != null)
                {
                    this.doorRight.transform.localRotation = Quaternion.Lerp(originalRightDoorRotationQuat, targetRightRotation, normalizedTime);
                }

                yield return null;
            }

            yield return null;
        }

        /// <summary>
        /// Keeps the old symbols up for two seconds, starts their fade-out, then about a second
        /// later swaps in the sprites for the new keys and fades them in. FadeCanvasAsync only
        /// starts the faders and returns after a frame, so these waits, not the fades, set the
        /// pacing.
        /// </summary>
        private IEnumerator SwapPuzzlePiecesAsync(PuzzlePieces puzzlePieces)
        {
            Debug.Log($"[XiLanHuaPuzzle] [GOOD] SwapPuzzlePiecesAsync: {puzzlePieces.puzzlePieceCommandKey1}, {puzzlePieces.puzzlePieceCommandKey2}, {puzzlePieces.puzzlePieceCommandKey3}");

            yield return this.waitOneSecond;
            yield return this.waitOneSecond;

            yield return this.FadeCanvasAsync(visible: false);

            yield return this.waitOneSecond;

            // First throws if no symbolWords entry has the key; the keys drawn by
            // ResetPuzzlePieces come from symbolWords. A null sprite hides that image instead of
            // showing an empty one.
            Sprite word1Image = this.symbolWords.First(word => word.commandKey == puzzlePieces.puzzlePieceCommandKey1).symbolImage;
            this.word1Image.sprite = word1Image;
            this.word1Image.enabled = word1Image != null;

            Sprite word2Image = this.symbolWords.First(word => word.commandKey == puzzlePieces.puzzlePieceCommandKey2).symbolImage;
            this.word2Image.sprite = word2Image;
            this.word2Image.enabled = word2Image != null;

            Sprite word3Image = this.symbolWords.First(word => word.commandKey == puzzlePieces.puzzlePieceCommandKey3).symbolImage;
            this.word3Image.sprite = word3Image;
            this.word3Image.enabled = word3Image != null;

            yield return this.FadeCanvasAsync(visible: true);

            yield return null;
        }

        /// <summary>
        /// Starts the three image faders and plays the appear or disappear sound, then finishes one
        /// frame later without waiting for the fades. Callers that yield on it wait only that
        /// frame.
        /// </summary>
        private IEnumerator FadeCanvasAsync(bool visible)
        {
            Debug.Log($"[XiLanHuaPuzzle] [GOOD] FadeCanvasAsync: {visible}");

            if (visible)
            {
                this.word1ImageFader.FadeIn();
                this.word2ImageFader.FadeIn();
                this.word3ImageFader.FadeIn();


                if (Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(this.symbolAppearSfx, this.transform.position, 1f, true, null);
                }
            }
            else
            {
                this.word1ImageFader.FadeOut();
                this.word2ImageFader.FadeOut();
                this.word3ImageFader.FadeOut();

                if (Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(this.symbolDisappearSfx, this.transform.position, 1f, true, null);
                }
            }

            yield return null;
        }

        /// <summary>
        /// Shows the players' words, then after half a second plays the result sound. It blends the
        /// arch and door overlay toward the correct or incorrect color and each word and symbol
        /// toward its own piece's color. Colors are not blended back: they stay at the curve's
        /// final value until another fade starts, while the texts fade out and are cleared.
        /// </summary>
        private IEnumerator FlashResultAsync(bool correct, bool correct1, bool correct2, bool correct3, string puzzlePieceWord1, string puzzlePieceWord2, string puzzlePieceWord3)
        {
            Debug.Log($"[XiLanHuaPuzzle] [GOOD] FlashResultAsync: {correct} {correct1} {correct2} {correct3} {puzzlePieceWord1}, {puzzlePieceWord2}, {puzzlePieceWord3}");

            // Show player words
            this.word1Text.text = puzzlePieceWord1;
            this.word2Text.text = puzzlePieceWord2;
            this.word3Text.text = puzzlePieceWord3;

            // Fade in player words
            this.word1TextFader.FadeIn();
            this.word2TextFader.FadeIn();
            this.word3TextFader.FadeIn();

            yield return waitHalfSecond;

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(correct ? this.correctSfx : this.incorrectSfx, this.transform.position, 1f, true, null);
            }

            // Both doors blend from the left door's overlay color.
            Color archOriginalColor = this.archMeshRenderer.material.GetColor("_EmissionOverlayColor");
            Color doorOriginalColor = this.doorLeftMeshRenderer.material.GetColor("_EmissionOverlayColor");

            Color archTargetColor = correct ? this.correctOverlayColorFlash : this.incorrectOverlayColorFlash;
            Color doorTargetColor = correct ? this.correctOverlayColorFlash : this.incorrectOverlayColorFlash;

            Color originalTextColor1 = this.word1Text?.color ?? Color.white;
            Color originalTextColor2 = this.word2Text?.color ?? Color.white;
            Color originalTextColor3 = this.word3Text?.color ?? Color.white;
            Color originalImageColor1 = this.word1Image?.color ?? Color.white;
            Color originalImageColor2 = this.word2Image?.color ?? Color.white;
            Color originalImageColor3 = this.word3Image?.color ?? Color.white;

            // Colors are chosen per piece. With correct1 true and correct2 false, word 1 turns
            // toward correctTextColorFlash and word 2 toward incorrectTextColorFlash, whatever the
            // overall result.
            Color targetTextColor1 = correct1 ? this.correctTextColorFlash : this.incorrectTextColorFlash;
            Color targetTextColor2 = correct2 ? this.correctTextColorFlash : this.incorrectTextColorFlash;
            Color targetTextColor3 = correct3 ? this.correctTextColorFlash : this.incorrectTextColorFlash;
            Color targetImageColor1 = correct1 ? this.correctTextColorFlash : this.incorrectTextColorFlash;
            Color targetImageColor2 = correct2 ? this.correctTextColorFlash : this.incorrectTextColorFlash;
            Color targetImageColor3 = correct3 ? this.correctTextColorFlash : this.incorrectTextColorFlash;

            AnimationCurve animCurve = this.flashResultCurve;

            float t = 0f;
            while (t < this.flashResultDuration)
            {
                t += Time.deltaTime;
                float normalizedTime = Mathf.Clamp01(t / this.flashResultDuration);
                normalizedTime = animCurve.Evaluate(normalizedTime);

                this.archMeshRenderer.material.SetColor("_EmissionOverlayColor", Color.Lerp(archOriginalColor, archTargetColor, normalizedTime));
                this.doorLeftMeshRenderer.material.SetColor("_EmissionOverlayColor", Color.Lerp(doorOriginalColor, doorTargetColor, normalizedTime));
                this.doorRightMeshRenderer.material.SetColor("_EmissionOverlayColor", Color.Lerp(doorOriginalColor, doorTargetColor, normalizedTime));

                this.word1Text.color = Color.Lerp(originalTextColor1, targetTextColor1, normalizedTime);
                this.word2Text.color = Color.Lerp(originalTextColor2, targetTextColor2, normalizedTime);
                this.word3Text.color = Color.Lerp(originalTextColor3, targetTextColor3, normalizedTime);
                this.word1Image.color = Color.Lerp(originalImageColor1, targetImageColor1, normalizedTime);
                this.word2Image.color = Color.Lerp(originalImageColor2, targetImageColor2, normalizedTime);
                this.word3Image.color = Color.Lerp(originalImageColor3, targetImageColor3, normalizedTime);

                yield return null;
            }

            // Fade out player words
            this.word1TextFader.FadeOut();
            this.word2TextFader.FadeOut();
            this.word3TextFader.FadeOut();

            // The half-second wait lets the text fade-out play before the texts are emptied.
            yield return waitHalfSecond;
            this.word1Text.text = "";
            this.word2Text.text = "";
            this.word3Text.text = "";

            yield return null;
        }

        /// <summary>
        /// Plays the winning sequence on each client. It shows the words, plays the completed
        /// sound, and runs the arch, door and canvas fades together while the words fade out. It
        /// then waits two seconds, plays the open sound, waits one more second and swings the doors
        /// open. The fades pick their target from the state when they start, so they use the opened
        /// erosion data only if the Open state has already reached this client.
        /// </summary>
        private IEnumerator OpenSequenceAsync(string puzzlePieceWord1, string puzzlePieceWord2, string puzzlePieceWord3)
        {
            Debug.Log($"[XiLanHuaPuzzle] [GOOD] OpenSequenceAsync: {puzzlePieceWord1}, {puzzlePieceWord2}, {puzzlePieceWord3}");

            // Show player words
            this.word1Text.text = puzzlePieceWord1;
            this.word2Text.text = puzzlePieceWord2;
            this.word3Text.text = puzzlePieceWord3;

            // Fade in player words
            this.word1TextFader.FadeIn();
            this.word2TextFader.FadeIn();
            this.word3TextFader.FadeIn();

            yield return waitHalfSecond;

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(this.completedSfx, this.transform.position, 1f, true, null);
            }

            // Started directly rather than through the starter methods, so these handles are not
            // stored, and a later FadeArchMaterials or FadeDoorMaterials call does not stop them.
            Coroutine fadeArchRoutine = StartCoroutine(this.FadeArchMaterialsAsync());
            Coroutine fadeDoorRoutine = StartCoroutine(this.FadeDoorMaterialsAsync());
            Coroutine fadeCanvasRoutine = StartCoroutine(this.FadeCanvasAsync(visible: false));

            this.word1TextFader.FadeOut();
            this.word2TextFader.FadeOut();
            this.word3TextFader.FadeOut();

            // Yielding on each in turn waits until all three have finished, so this pause lasts as
            // long as the longest fade.
            yield return fadeArchRoutine;
            yield return fadeDoorRoutine;
            yield return fadeCanvasRoutine;

            this.word1Text.text = "";
            this.word2Text.text = "";
            this.word3Text.text = "";

            yield return this.waitOneSecond;
            yield return this.waitOneSecond;

            if (audioManager != null)
            {
                audioManager.PlayEvent(this.openSfx, this.transform.position, 1f, true, null);
            }

            yield return this.waitOneSecond;

            // Runs inline, so RotateDoors, which stops only rotateDoorsRoutine, does not interrupt
            // this swing; stopping openSequenceRoutine does.
            yield return this.RotateDoorsAsync(open: true);
        }

        /// <summary>
        /// Fills signSpawnData from signSpawnPoints when this interface callback runs.
        /// </summary>
        public void OnOverrideFieldsInitialized()
        {
            this.PopulateSignSpawnData();
        }

        /// <summary>
        /// Server cooldown timer. While in Cooldown it adds frame time until it reaches
        /// cooldownDuration, then returns to Listening. Example: with cooldownDuration 2 at 60
        /// frames per second, the next attempt is accepted about 120 frames after the last one.
        /// </summary>
        private void ProcessCommands()
        {
            if (this.activatedSubState == XiLanHuaActivatedSubState.Cooldown)
            {
                this.cooldownTimeElapsed += Time.deltaTime;
                if (this.cooldownTimeElapsed >= this.cooldownDuration)
                {
                    this.activatedSubState = XiLanHuaActivatedSubState.Listening;
                }
            }
            else
            {
                this.cooldownTimeElapsed = 0f;
            }
        }

        /// <summary>
        /// Copies each spawn transform's world position and rotation into a new array and assigns
        /// that array as a whole. A missing or empty list leaves the previous data in place.
        /// </summary>
        private void PopulateSignSpawnData()
        {
            if (signSpawnPoints != null && signSpawnPoints.Length != 0)
            {
                SignSpawnData[] spawnData = new SignSpawnData[signSpawnPoints.Length];
                for (int i = 0; i < signSpawnPoints.Length; i++)
                {
                    spawnData[i] = new SignSpawnData
                    {
                        position = signSpawnPoints[i].position,
                        rotation = signSpawnPoints[i].rotation
                    };
                }
                this.signSpawnData = spawnData;
            }
        }

        /// <summary>
        /// Refreshes the localized words first so new signs start with the current text. It then
        /// replaces any existing signs with one sign per symbol word, parented to the puzzle.
        /// </summary>
        private void CreateWorldSpaceXiLanHuaSigns()
        {
            this.UpdateLocalizedWords();

            if (this.signSpawnData == null || this.signSpawnData.Length == 0)
            {
                Debug.LogWarning("[XiLanHuaPuzzle] No sign spawn data available, cannot create world space signs");
                return;
            }

            // Destroy existing signs if any
            if (this.worldSpaceXiLanHuaSigns != null)
            {
                for (int i = 0; i < this.worldSpaceXiLanHuaSigns.Length; i++)
                {
                    if (this.worldSpaceXiLanHuaSigns[i] != null)
                    {
                        // Destroy removes the old signs at the end of the frame; the array is
                        // replaced right after, so the old objects are no longer referenced here.
                        Destroy(this.worldSpaceXiLanHuaSigns[i]);
                    }
                }
            }

            // Create new signs for each symbol word
            this.worldSpaceXiLanHuaSigns = new GameObject[this.symbolWords.Length];
            for (int i = 0; i < this.symbolWords.Length; i++)
            {
                SymbolWord symbolWord = this.symbolWords[i];
                // The sign is parented first, and its world position and rotation are set
                // afterwards, so it lands where the spawn data says whatever the puzzle's own
                // transform is.
                GameObject signObj = Instantiate(this.worldSpaceXiLanHuaSignPrefab, this.transform);

                // Find which spawn point to use (cycle through available spawn points)
                int spawnIndex = i % this.signSpawnData.Length;
                signObj.transform.position = this.signSpawnData[spawnIndex].position;
                signObj.transform.rotation = this.signSpawnData[spawnIndex].rotation;

                this.worldSpaceXiLanHuaSigns[i] = signObj;

                // Get the WorldSpaceXiLanHuaSign component and set the word
                WorldSpaceXiLanHuaSign signComponent = this.worldSpaceXiLanHuaSigns[i].GetComponent<WorldSpaceXiLanHuaSign>();
                signComponent.wordImage.sprite = symbolWord.symbolImage;
                signComponent.wordText.text = symbolWord.word;
            }
        }

        /// <summary>
        /// Draws each of the three pieces independently and uniformly from symbolWords, so pieces
        /// can repeat. The integer Random.Range excludes its upper bound, so indices run from 0 to
        /// Length - 1, and an empty array fails on the index.
        /// </summary>
        private void ResetPuzzlePieces()
        {
            SymbolWord symbolWord1 = this.symbolWords[Random.Range(0, this.symbolWords.Length)];
            SymbolWord symbolWord2 = this.symbolWords[Random.Range(0, this.symbolWords.Length)];
            SymbolWord symbolWord3 = this.symbolWords[Random.Range(0, this.symbolWords.Length)];

            Debug.Log($"[XiLanHuaPuzzle] [GOOD] Setting current word keys to {symbolWord1.commandKey}, {symbolWord2.commandKey}, {symbolWord3.commandKey}");

            // Assigning a new value to the SyncVar is what sends the pieces to clients and
            // triggers their symbol swap.
            this.currentPuzzlePieces = new PuzzlePieces
            {
                puzzlePieceCommandKey1 = symbolWord1.commandKey,
                puzzlePieceCommandKey2 = symbolWord2.commandKey,
                puzzlePieceCommandKey3 = symbolWord3.commandKey
            };
        }

        /// <summary>
        /// Runs on every client. open plays the open sequence and anything else plays the result
        /// flash. Each branch restarts only its own coroutine, so a flash still running is not
        /// stopped when the open sequence begins.
        /// </summary>
        [ClientRpc]
        private void RpcShowPuzzleResult(bool correct, bool correct1, bool correct2, bool correct3, string puzzlePieceWord1, string puzzlePieceWord2, string puzzlePieceWord3, bool open)
        {
            if (open)
            {
                if (this.openSequenceRoutine != null)
                {
                    StopCoroutine(this.openSequenceRoutine);
                }
                this.openSequenceRoutine = StartCoroutine(OpenSequenceAsync(puzzlePieceWord1, puzzlePieceWord2, puzzlePieceWord3));
            }
            else
            {
                if (this.flashResultRoutine != null)
                {
                    StopCoroutine(this.flashResultRoutine);
                }
                this.flashResultRoutine = StartCoroutine(FlashResultAsync(correct, correct1, correct2, correct3, puzzlePieceWord1, puzzlePieceWord2, puzzlePieceWord3));
            }
        }

        /// <summary>
        /// Called in the inspector to draw gizmos for the spawn point.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (!this.alwaysDrawGizmos)
            {
                return;
            }

            this.DrawSpawnPointGizmos();
        }

        /// <summary>
        /// Called in the inspector to draw gizmos for the spawn point when selected.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            // Mirrors the check in OnDrawGizmos, so the points are drawn by only one of the two
            // callbacks.
            if (this.alwaysDrawGizmos)
            {
                return;
            }

            this.DrawSpawnPointGizmos();
        }

        /// <summary>
        /// Draws gizmos for the spawn point.
        /// </summary>
        private void DrawSpawnPointGizmos()
        {            
            if ( signSpawnPoints == null ||  signSpawnPoints.Length == 0)
            {
                return;
            }

            // Translucent blue. Each valid point gets a wire sphere of radius 0.2 and a ray 0.5
            // long along its forward axis; null entries are skipped.
            Gizmos.color = new Color(0.3f, 0.5f, 0.9f, 0.5f);
            for (int i = 0; i < this.signSpawnPoints.Length; i++)
            {
                Transform spawnPoint = this.signSpawnPoints[i];
                if (spawnPoint == null)
                {
                    continue;
                }
                Vector3 position = spawnPoint.position;
                Quaternion rotation = spawnPoint.rotation;

                // Draw sphere at spawn position
                Gizmos.DrawWireSphere(position, 0.2f);

                // Draw forward direction
                Vector3 forwardDirection = rotation * Vector3.forward;
                Gizmos.DrawRay(position, forwardDirection * 0.5f);
            }
        }
    }
}
