/*
 * Runs a networked voice-word puzzle that unlocks a physics chest lid. The server activates the
 * puzzle when the first pawn enters the trigger or when the chest is grabbed with no pawn
 * registered, then picks words from a shuffled order and sends each one to clients for display.
 * Pawn voice results and chat voice messages go through a command to the server, which checks the
 * text against the current word, counts matches in a synced field and unlocks once enough have
 * matched. The first match in a run starts a timer on network time, and if it runs out before
 * unlock the server clears the count and reshuffles. Clients react through RPCs that update the
 * text, play sounds and release the lid.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using TMPro;
using Unity.Mathematics;
using UnityEngine;

namespace ZALVIFEN {
    public class XilanhuaChest : NetworkBehaviour {
        [Header("Puzzle Settings")]
        [SerializeField] private ChestPuzzleWord[] puzzleWords;
        /// <summary>
        /// Compared with &gt;= after each match, so with 3 the third correct word unlocks. If this
        /// exceeds the number of puzzle words, words repeat because SelectNextWord reshuffles once
        /// the order is used up.
        /// </summary>
        [SerializeField] private int requiredCorrectWords = 3;
        /// <summary>
        /// Seconds allowed from the first correct word of a run, measured against NetworkTime.
        /// </summary>
        [SerializeField] private float chestTimer = 10f;

        [Header("Chest Physics")]
        [SerializeField] private Rigidbody targetRigidbody;
        [SerializeField] private HingeJoint targetHingeJoint;
        /// <summary>
        /// Size of the upward impulse applied to the lid body when clients receive the unlock RPC.
        /// </summary>
        [SerializeField] private float unlockForce = 5f;
        [SerializeField] private PhysicsPropInteractable chestInteractable;

        [Header("UI")]
        [SerializeField] private TextMeshProUGUI displayWordText;
        [SerializeField] private UIFader displayWordTextFader;

        [Header("SFX")]
        [SerializeField] private EventReference activateSfx;
        [SerializeField] private EventReference correctWordSfx;
        [SerializeField] private EventReference incorrectWordSfx;
        [SerializeField] private EventReference unlockedSfx;
        [SerializeField] private EventReference timerExpiredSfx;

        /// <summary>
        /// Set only by the server. The hook plays the activation sound and raises OnChestActivated
        /// only when the value becomes true.
        /// </summary>
        [SyncVar(hook = nameof(OnIsActiveChanged))]
        private bool isActive;

        [SyncVar(hook = nameof(OnCorrectWordsCountChanged))]
        private int correctWordsCount;

        [SyncVar(hook = nameof(OnIsUnlockedChanged))]
        private bool isUnlocked;

        /// <summary>
        /// Network time of the first correct word in the current run. Update and the public timer
        /// getters subtract it from NetworkTime.time.
        /// </summary>
        [SyncVar] private double timerStartTime;

        /// <summary>
        /// -1 means no word is selected, and CmdTryWord ignores input while the index is outside
        /// puzzleWords.
        /// </summary>
        [SyncVar(hook = nameof(OnCurrentWordIndexChanged))]
        private int currentWordIndex = -1;

        private Dictionary<string, ChestPuzzleWord> voiceWordToData = new();

        private HashSet<string> spokenWords = new();
        private List<Pawn> registeredPawns = new();
        /// <summary>
        /// Holds a permutation of puzzleWords indices, and currentShuffledIndex points at the next
        /// entry not yet used.
        /// </summary>
        private List<int> shuffledWordIndices = new();
        private int currentShuffledIndex;
        /// <summary>
        /// Kept only on the server side and not synced. It gates the expiry check in Update and is
        /// cleared on unlock or reset.
        /// </summary>
        private bool timerActive;

        public bool IsActive => isActive;
        public bool IsUnlocked => isUnlocked;
        public int CorrectWordsCount => correctWordsCount;
        public int RequiredCorrectWords => requiredCorrectWords;

        public event Action OnChestActivated;
        public event Action OnChestUnlocked;

        #region Unity Lifecycle

        /// <summary>
        /// Builds the voice-word lookup with lowercased keys, where a later duplicate overwrites an
        /// earlier one. It then prepares the first shuffled order before any word is selected.
        /// </summary>
        private void Awake() {
            foreach (var word in puzzleWords) {
                if (!string.IsNullOrEmpty(word.voiceWord)) {
                    voiceWordToData[word.voiceWord.ToLowerInvariant()] = word;
                }
            }

            ShuffleWordIndices();
        }

        /// <summary>
        /// Fisher–Yates shuffle. Random.Range with int arguments excludes the maximum, so j falls
        /// in 0..i. With 3 words, i=2 swaps with any of 0..2 and i=1 swaps with 0 or 1.
        /// </summary>
        private void ShuffleWordIndices() {
            shuffledWordIndices.Clear();
            for (int i = 0; i < puzzleWords.Length; i++) {
                shuffledWordIndices.Add(i);
            }

            for (int i = shuffledWordIndices.Count - 1; i > 0; i--) {
                int j = UnityEngine.Random.Range(0, i + 1);
                (shuffledWordIndices[i], shuffledWordIndices[j]) = (shuffledWordIndices[j], shuffledWordIndices[i]);
            }

            currentShuffledIndex = 0;
        }

        /// <summary>
        /// Holds the lid still by making it kinematic and zeroing the hinge mass scale.
        /// RpcUnlockChest reverses both settings.
        /// </summary>
        private void Start() {
            if (targetRigidbody != null) {
                targetRigidbody.isKinematic = true;
            }

            if (targetHingeJoint != null) {
                targetHingeJoint.massScale = 0f;
            }

            if (chestInteractable != null) {
                chestInteractable.OnGrabEvent += OnChestGrabbed;
            }
        }

        #endregion

        #region Chest Interaction

        /// <summary>
        /// Grabbing activates the puzzle only on the server, only while inactive and only when no
        /// pawn is registered, so trigger entry and grab cannot both start it.
        /// </summary>
        private void OnChestGrabbed(NetworkIdentity identity) {
            if (isUnlocked) return;

            Debug.Log($"[XilanhuaChest] Chest grabbed by {identity?.gameObject.name}");

            // Server activates when chest is grabbed (if no players are in registered pawns yet)
            if (isServer && !isActive && registeredPawns.Count == 0) {
                isActive = true;
                SelectNextWord();
            }
        }

        #endregion

        /// <summary>
        /// The expiry check runs only on the server and only after at least one correct word. With
        /// chestTimer 10 and a start at 100.0, expiry fires once NetworkTime reaches 110.0. The
        /// clients are told first, then progress resets and a new word is sent.
        /// </summary>
        private void Update() {
            if (!isServer) return;
            if (isUnlocked) return;

            if (timerActive && correctWordsCount > 0) {
                double elapsed = NetworkTime.time - timerStartTime;
                if (elapsed >= chestTimer) {
                    RpcOnTimerExpired();
                    ResetProgress();
                }
            }
        }

        #region Trigger Handling

        /// <summary>
        /// Removing the handler before adding it keeps a re-entering pawn from being subscribed
        /// twice. The activation check runs before Add, so only the first registered pawn can
        /// activate the chest.
        /// </summary>
        private void OnTriggerEnter(Collider other) {
            if (isUnlocked) return;

            if (other.TryGetComponent<Pawn>(out Pawn pawn) && !registeredPawns.Contains(pawn)) {
                Debug.Log($"[XilanhuaChest] Registering voice commands for {other.gameObject.name}");

                pawn.Voice.OnVoiceResult -= OnVoiceCommand;
                pawn.Voice.OnVoiceResult += OnVoiceCommand;

                // The chat voice event is shared rather than per pawn, so the same remove-then-add
                // pattern keeps OnVoiceCommand attached at most once.
                if (UIManager.Instance?.uiChat != null) {
                    UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceCommand;
                    UIManager.Instance.uiChat.OnMessageSendVoice += OnVoiceCommand;
                }

                // Server activates when a player enters (if chest not already grabbed)
                if (isServer && !isActive && registeredPawns.Count == 0) {
                    isActive = true;
                    SelectNextWord();
                }

                registeredPawns.Add(pawn);
            }
        }

        /// <summary>
        /// Deactivation happens only when the last registered pawn leaves a chest that is still
        /// locked. The count, timer and current word are left untouched.
        /// </summary>
        private void OnTriggerExit(Collider other) {
            if (other.TryGetComponent<Pawn>(out Pawn pawn) && registeredPawns.Contains(pawn)) {
                Debug.Log($"[XilanhuaChest] Unregistering voice commands for {other.gameObject.name}");

                pawn.Voice.OnVoiceResult -= OnVoiceCommand;

                if (UIManager.Instance?.uiChat != null) {
                    UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceCommand;
                }

                registeredPawns.Remove(pawn);

                // Server deactivates if no registered pawns remain
                if (isServer && isActive && !isUnlocked && registeredPawns.Count == 0) {
                    isActive = false;
                }
            }
        }

        /// <summary>
        /// Forwards the raw recognised or typed text to the server. The command does not require
        /// authority, so any client can submit.
        /// </summary>
        private void OnVoiceCommand(string command) {
            if (isUnlocked) return;

            Debug.Log($"[XilanhuaChest] OnVoiceCommand: {command}");
            CmdTryWord(command);
        }

        #endregion

        #region Server Logic

        /// <summary>
        /// Reshuffles only after every index has been used, so each word appears once per cycle.
        /// With 4 words, the fifth call reshuffles and starts again at position 0. The display text
        /// reaches clients by RPC, because the synced index hook only logs.
        /// </summary>
        [Server]
        private void SelectNextWord() {
            if (currentShuffledIndex >= shuffledWordIndices.Count) {
                ShuffleWordIndices();
            }

            currentWordIndex = shuffledWordIndices[currentShuffledIndex];
            currentShuffledIndex++;
            Debug.Log($"[XilanhuaChest] Selected word index {currentWordIndex}: {puzzleWords[currentWordIndex].displayWord}");
            RpcDisplayCurrentWord(puzzleWords[currentWordIndex].displayWord);
        }

        [ClientRpc]
        private void RpcDisplayCurrentWord(string displayWord) {
            Debug.Log($"[XilanhuaChest] [Client] Displaying word: {displayWord}");
            if (displayWordText != null) {
                displayWordText.text = displayWord;
            }

            if (displayWordTextFader != null) {
                displayWordTextFader.FadeIn();
            }
        }

        private void OnCurrentWordIndexChanged(int oldIndex, int newIndex) {
            Debug.Log($"[XilanhuaChest] Current word index changed: {oldIndex} -> {newIndex}");
        }

        /// <summary>
        /// Matching is a case-insensitive substring test, so "please open now" matches the voice
        /// word "Open". A wrong input only plays a sound and leaves the count, timer and current
        /// word unchanged.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdTryWord(string command) {
            if (isUnlocked) return;

            if (currentWordIndex < 0 || currentWordIndex >= puzzleWords.Length) {
                return;
            }

            Debug.Log($"[XilanhuaChest] CmdTryWord: {command}");

            var currentWord = puzzleWords[currentWordIndex];
            string lowerCommand = currentWord.voiceWord.ToLowerInvariant();

            if (command.ToLowerInvariant().Contains(lowerCommand)) {
                // The timer starts only on the first match of a run. Later matches do not extend
                // it.
                if (correctWordsCount == 0) {
                    timerStartTime = NetworkTime.time;
                    timerActive = true;
                }

                spokenWords.Add(lowerCommand);
                correctWordsCount = correctWordsCount + 1;
                Debug.Log($"[XilanhuaChest] Correct word: {lowerCommand} -> display: {currentWord.displayWord} ({correctWordsCount}/{requiredCorrectWords})");

                RpcOnCorrectWord(currentWord.displayWord);

                if (correctWordsCount >= requiredCorrectWords) {
                    UnlockChest();
                } else {
                    SelectNextWord();
                }
            } else {
                Debug.Log($"[XilanhuaChest] Wrong input: {command} (expected: {lowerCommand})");
                RpcOnIncorrectWord(command);
            }
        }

        /// <summary>
        /// The guard makes a repeat call do nothing. Clearing timerActive stops Update from
        /// resetting progress after unlock.
        /// </summary>
        private void UnlockChest() {
            if (isUnlocked) return;

            Debug.Log("[XilanhuaChest] Chest unlocked!");
            isUnlocked = true;
            timerActive = false;

            RpcUnlockChest();
        }

        /// <summary>
        /// The chest stays active. Clearing the index and reshuffling before SelectNextWord means
        /// the next word comes from a fresh permutation instead of the old order.
        /// </summary>
        private void ResetProgress() {
            Debug.Log("[XilanhuaChest] Resetting progress - timer expired");
            correctWordsCount = 0;
            spokenWords.Clear();
            timerActive = false;
            currentWordIndex = -1;

            ShuffleWordIndices();
            SelectNextWord();
        }

        /// <summary>
        /// The SyncVar hook runs on clients when the synced value changes. Sound and event happen
        /// only on activation, not on deactivation.
        /// </summary>
        private void OnIsActiveChanged(bool oldValue, bool newValue) {
            Debug.Log($"[XilanhuaChest] Chest active: {newValue}");
            if (newValue) {
                if (Service.Get<AudioManager>(out var audioManager) && !activateSfx.IsNull) {
                    audioManager.PlayEvent(activateSfx, transform.position);
                }

                OnChestActivated?.Invoke();
            }
        }

        private void OnCorrectWordsCountChanged(int oldCount, int newCount) {
            Debug.Log($"[XilanhuaChest] Correct words: {newCount}/{requiredCorrectWords}");
        }

        private void OnIsUnlockedChanged(bool oldValue, bool newValue) {
            if (newValue) {
                Debug.Log("[XilanhuaChest] Chest is now unlocked");
            }
        }

        #endregion

        #region Client RPCs

        /// <summary>
        /// Shows the word just matched. When more words are needed, the server sends this RPC
        /// before the RpcDisplayCurrentWord from SelectNextWord, which then replaces the text.
        /// </summary>
        [ClientRpc]
        private void RpcOnCorrectWord(string displayWord) {
            Debug.Log($"[XilanhuaChest] [Client] Correct word: {displayWord}");

            if (displayWordText != null) {
                displayWordText.text = displayWord;
            }

            if (displayWordTextFader != null) {
                displayWordTextFader.FadeIn();
            }

            if (Service.Get<AudioManager>(out var audioManager) && !correctWordSfx.IsNull) {
                audioManager.PlayEvent(correctWordSfx, transform.position);
            }
        }

        [ClientRpc]
        private void RpcOnIncorrectWord(string word) {
            Debug.Log($"[XilanhuaChest] [Client] Incorrect word: {word}");

            if (Service.Get<AudioManager>(out var audioManager) && !incorrectWordSfx.IsNull) {
                audioManager.PlayEvent(incorrectWordSfx, transform.position);
            }
        }

        /// <summary>
        /// Fades the text out, and the ResetProgress that follows on the server sends a new word
        /// that fades it back in.
        /// </summary>
        [ClientRpc]
        private void RpcOnTimerExpired() {
            Debug.Log("[XilanhuaChest] [Client] Timer expired");

            if (displayWordTextFader != null) {
                displayWordTextFader.FadeOut();
            }

            if (Service.Get<AudioManager>(out var audioManager) && !timerExpiredSfx.IsNull) {
                audioManager.PlayEvent(timerExpiredSfx, transform.position);
            }
        }

        /// <summary>
        /// Kinematic is turned off before AddForce because Unity ignores forces on kinematic
        /// bodies. Restoring massScale to 1 lets the hinge act on the freed lid.
        /// </summary>
        [ClientRpc]
        private void RpcUnlockChest() {
            Debug.Log("[XilanhuaChest] [Client] Unlocking chest");

            if (displayWordTextFader != null) {
                displayWordTextFader.FadeOut();
            }

            if (targetRigidbody != null) {
                targetRigidbody.isKinematic = false;
            }

            if (targetHingeJoint != null) {
                targetHingeJoint.massScale = 1f;
            }

            if (targetRigidbody != null) {
                targetRigidbody.AddForce(Vector3.up * unlockForce, ForceMode.Impulse);
            }

            if (Service.Get<AudioManager>(out var audioManager) && !unlockedSfx.IsNull) {
                audioManager.PlayEvent(unlockedSfx, transform.position);
            }

            OnChestUnlocked?.Invoke();
        }

        #endregion

        #region Public API

        /// <summary>
        /// Returns the full duration until a run has started. With chestTimer 10 and 3.5 s elapsed
        /// it gives 6.5, and it never returns less than 0.
        /// </summary>
        public float GetRemainingTime() {
            if (!timerActive || correctWordsCount == 0) {
                return chestTimer;
            }

            double elapsed = NetworkTime.time - timerStartTime;
            return Mathf.Max(0, chestTimer - (float)elapsed);
        }

        /// <summary>
        /// With chestTimer 10 and 2.5 s elapsed this returns 0.25. It returns 0 before the first
        /// correct word and caps at 1.
        /// </summary>
        public float GetTimerProgress() {
            if (!timerActive || correctWordsCount == 0) {
                return 0f;
            }

            double elapsed = NetworkTime.time - timerStartTime;
            return Mathf.Clamp01((float)elapsed / chestTimer);
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Unsubscribes from every registered pawn that still exists, from the shared chat event
        /// and from the grab event, so destroyed chests receive no callbacks.
        /// </summary>
        private void OnDestroy() {
            foreach (var pawn in registeredPawns) {
                if (pawn != null && pawn.Voice != null) {
                    pawn.Voice.OnVoiceResult -= OnVoiceCommand;
                }
            }

            registeredPawns.Clear();

            if (UIManager.Instance?.uiChat != null) {
                UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceCommand;
            }

            if (chestInteractable != null) {
                chestInteractable.OnGrabEvent -= OnChestGrabbed;
            }
        }

        #endregion
    }
}
