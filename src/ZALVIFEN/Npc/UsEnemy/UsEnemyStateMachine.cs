using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Random = UnityEngine.Random;

namespace ZALVIFEN.Npc.UsEnemy
{
    public class UsEnemyStateMachine : NetworkStateMachine<IState>
    {
        #region Unity Inspector

        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;
        [SerializeField] public SkinnedMeshRenderer[] skinnedMeshRenderers;
        [SerializeField] public Material[] skinMaterials;

        /// <summary>
        /// Get the selected puzzle word via the localized words from the command key.
        /// </summary>
        public string SelectedPuzzleWord
        {
            get
            {
                // This returns "" when there is no key, no VoiceManager, or no words. Otherwise
                // words are joined by single spaces, so [a, b] gives "a b".
                if (string.IsNullOrEmpty(selectedPuzzleCommandKey)) return "";
                VoiceManager voiceManager;
                if (Service.Get(out voiceManager) && voiceManager.TryGetVoiceCommand(selectedPuzzleCommandKey, out string[] words) && words.Length > 0)
                {
                    return string.Join(" ", words);
                }
                return "";
            }
        }

        [Header("Behaviour Config")]
        [SerializeField, BoxAreaContainer(""), Space(12)] private Alert.Settings _alertSettings;
        [SerializeField, BoxAreaContainer(""), Space(12)] private Squad.Settings _squadSettings;

        [NonSerialized, Header("Squad Config")] [SyncVar] public bool isFleeing;
        public bool NetworkisFleeing { get => isFleeing; set => isFleeing = value; }
        [NonSerialized, SyncVar] public bool isInCombat;
        public bool NetworkisInCombat { get => isInCombat; set => isInCombat = value; }
        /// <summary>
        /// The value stays at -1 until SetSquadPuzzle assigns a puzzle.
        /// </summary>
        [NonSerialized, SyncVar] public int selectedPuzzleId = -1;
        [NonSerialized, SyncVar] public string selectedPuzzleCommandKey = "";
        [NonSerialized, SyncVar] public NetworkIdentity lastTargetPlayer;
        public NetworkIdentity NetworklastTargetPlayer { get => lastTargetPlayer; set => lastTargetPlayer = value; }

        [NonSerialized, SyncVar(hook = nameof(OnSkinIdChanged))]
        public int skinId;

        [SerializeField] public GameObject destroyVfxPrefab;
        [SerializeField] public EventReference destroySfxEvent;

        [HideInInspector]
        public UsEnemySpawner _usEnemySpawner;

        [NonSerialized] public bool hasSpawnedCastTargetVfx;
        private Coroutine voiceCallTextFadeOutCoroutine;

        [NonSerialized, SyncVar] public int puzzleSuccessCount;

        /// <summary>
        /// List of US Enemies in the squad (including this one).
        /// </summary>
        private List<UsEnemyStateMachine> squadUsEnemies = new List<UsEnemyStateMachine>();

        /// <summary>
        /// Players that have been successfully puzzled by any squad member.
        /// </summary>
        private HashSet<NetworkIdentity> squadRememberedPlayers = new HashSet<NetworkIdentity>();

        public Transform deadPlayer;

        [HideInInspector]
        public Pawn polymorphedPawn; // The pawn that was polymorphed

        [HideInInspector]
        public float polymorphEndTime; // When the polymorph effect ends

        [HideInInspector]
        public Vector3 squadRetreatPosition; // Position where the squad should move to

        /// <summary>
        /// The squad center position from the previous frame (for consistent movement commands during squad movement)
        /// </summary>
        [HideInInspector]
        public Vector3 previousSquadCenterPosition;

        // Periodic stuck detection
        private float _lastStuckStateCheckTime;
        private const float STUCK_STATE_CHECK_INTERVAL = 3f; // Check every 3 seconds

        #endregion

        #region Properties

        public List<UsEnemyStateMachine> SquadUsEnemies => squadUsEnemies;

        #endregion

        #region FSM

        protected override IState GetInitialState()
        {
            return GetState<Squad.StartingIdleState>();
        }

        protected override void OnInitializeCustomStates()
        {
            Alert.Build(this, _alertSettings);
            Squad.Build(this, _squadSettings);
        }

        #endregion

        #region Skin System

        private void OnSkinIdChanged(int oldValue, int newValue)
        {
            ApplySkinMaterial(newValue);
        }

        public void ApplySkinMaterial(int skinIndex)
        {
            if (skinnedMeshRenderers == null || skinMaterials == null)
            {
                Debug.LogWarning($"[UsEnemyStateMachine] {name} - skinnedMeshRenderers or skinMaterials arrays are null");
                return;
            }

            // Out-of-range indices are ignored silently, unlike null arrays or entries, which log
            // a warning.
            if (skinIndex < 0 || skinIndex >= skinMaterials.Length)
            {
                return;
            }

            Material skinMaterial = skinMaterials[skinIndex];
            if (skinMaterial == null)
            {
                Debug.LogWarning($"[UsEnemyStateMachine] {name} - skin material at index {skinIndex} is null");
                return;
            }

            foreach (SkinnedMeshRenderer renderer in skinnedMeshRenderers)
            {
                if (renderer != null)
                {
                    renderer.material = skinMaterial;
                }
            }
        }

        /// <summary>
        /// Set the skin ID for this enemy (server only).
        /// </summary>
        /// <param name="newSkinId">The skin index to apply</param>
        public void SetSkinId(int newSkinId)
        {
            if (!isServer) return;
            skinId = newSkinId;
            // This offsets avoidance priority by the skin index, so members with different skins
            // get different priorities. Each call adds to the current value instead of setting it.
            _npcBehaviour.Agent.avoidancePriority += skinId;
        }

        #endregion

        #region Client — Voice Callbacks

        public override void OnStartClient()
        {
            base.OnStartClient();

            // Subscribe to VoiceManager's language change event
            VoiceManager voiceManager;
            if (Service.Get(out voiceManager))
            {
                voiceManager.OnLanguageChanged += OnVoiceLanguageChanged;
            }
        }

        public override void OnStopClient()
        {
            base.OnStopClient();

            // Unsubscribe from VoiceManager's language change event
            VoiceManager voiceManager;
            if (Service.Get(out voiceManager))
            {
                voiceManager.OnLanguageChanged -= OnVoiceLanguageChanged;
            }
        }

        private void OnVoiceLanguageChanged(SystemLanguage language)
        {
            UpdateLocalizedPuzzleWord();
        }

        private void UpdateLocalizedPuzzleWord()
        {
            if (string.IsNullOrEmpty(selectedPuzzleCommandKey)) return;

            if (_alertSettings._castKillSettings.voiceCallText != null)
            {
                _alertSettings._castKillSettings.voiceCallText.text = SelectedPuzzleWord;
            }
        }

        #endregion

        #region Server

        [ServerCallback]
        private void Start()
        {
            ApplySkinMaterial(skinId);

            // Each enemy gets a speed offset in the range ±0.05, so members do not move in exact
            // lockstep.
            _npcBehaviour.ModifySpeed(Random.Range(-0.05f, 0.05f));
        }

        [ServerCallback]
        private void Update()
        {
            if (!isServer) return;

            // Periodically update cooldowns for all players in squad
            if (!isInCombat)
            {
                UpdateSquadPlayerCooldowns();
            }

            // Periodically check for stuck states even when members exist
            if (Time.time >= _lastStuckStateCheckTime + STUCK_STATE_CHECK_INTERVAL)
            {
                _lastStuckStateCheckTime = Time.time;
                CheckForStuckStateWithoutSquad();
            }
        }

        /// <summary>
        /// Also periodically checks for stuck states when squad members exist but may have died/destroyed.
        /// </summary>
        [ServerCallback]
        private void CheckForStuckStateWithoutSquad()
        {
            // Only perform this check on the server
            if (!isServer || !gameObject.activeInHierarchy) return;

            // Check if this enemy has any active squad members
            bool hasActiveSquadMembers = false;
            if (squadUsEnemies != null && squadUsEnemies.Count > 0)
            {
                foreach (var member in squadUsEnemies)
                {
                    if (member != null && member != this && member.gameObject.activeInHierarchy)
                    {
                        hasActiveSquadMembers = true;
                        break;
                    }
                }
            }

            // If no active squad members, check if we're in a wait state
            if (!hasActiveSquadMembers)
            {
                if (CurrentState is Alert.WaitForSquadStateSolved ||
                    CurrentState is Alert.FollowPolymorphedState ||
                    (CurrentState is Alert.WaitForSquadState))
                {
                    Debug.LogWarning($"[UsEnemyStateMachine] {name} - Detected stuck state without squad! State: {CurrentState.GetType().Name}, transitioning to IdleState");
                    isFleeing = false;
                    isInCombat = false;
                    _npcBehaviour.targeting.SetTarget(null);
                    EnqueueTransition<Squad.IdleState>();
                }
            }
        }

        /// <summary>
        /// Set the UsEnemySpawner reference for this enemy.
        /// MUST be called by the spawner on the server after spawning any agent.
        /// </summary>
        [Server]
        public void SetUsEnemySpawner(UsEnemySpawner spawner)
        {
            if (!isServer) return;

            _usEnemySpawner = spawner;

            if (_usEnemySpawner == null)
            {
                Debug.LogWarning($"[UsEnemyStateMachine] {name} - UsEnemySpawner reference set to null!");
            }
        }

        /// <summary>
        /// Sets the squad members (and this enemy) after all agents are spawned.
        /// </summary>
        public void SetSquadUsEnemies(List<UsEnemyStateMachine> usEnemies)
        {
            // The incoming list is copied, so later changes to the caller's list do not reach this
            // enemy. The list is expected to include this enemy.
            squadUsEnemies = new List<UsEnemyStateMachine>(usEnemies);

            // Initialize squad center position
            previousSquadCenterPosition = GetConsistentSquadCenter();

            // Share reference to squad remembered players
            foreach (var usEnemy in squadUsEnemies)
            {
                if (usEnemy != null && usEnemy != this)
                {
                    // Every other member's set is replaced by this enemy's set, and what their old
                    // sets held is no longer consulted. If this runs on each member in turn, the
                    // last caller's set ends up shared by the whole squad.
                    usEnemy.squadRememberedPlayers = squadRememberedPlayers;
                }
            }
        }

        /// <summary>
        /// Check if this US Enemy can target a specific player based on squad knowledge.
        /// A player is excluded if any squad member has already tricked them.
        /// </summary>
        public bool CanTargetPlayer(NetworkIdentity playerIdentity)
        {
            // A null identity is never targetable.
            if (playerIdentity == null) return false;

            // If any squad member successfully puzzled this player, exclude them
            return !squadRememberedPlayers.Contains(playerIdentity);
        }

        /// <summary>
        /// Remember a player who has been puzzled - prevents squad from targeting them again.
        /// </summary>
        public void RememberPlayer(NetworkIdentity playerIdentity)
        {
            if (playerIdentity != null)
            {
                squadRememberedPlayers.Add(playerIdentity);
            }
        }

        /// <summary>
        /// No-op: squad players are remembered permanently, not cooldown-based.
        /// </summary>
        public void UpdateSquadPlayerCooldowns()
        {
        }

        /// <summary>
        /// No-op: squad players are remembered permanently, not cooldown-based.
        /// </summary>
        public void ClearRememberedPlayers()
        {
        }

        #endregion

        #region Squad Behaviors

        /// <summary>
        /// Transition all squad members to CastState when any member triggers alert.
        /// </summary>
        public void AlertSquadToCastState()
        {
            if (!isServer) return;

            foreach (var usEnemy in SquadUsEnemies)
            {
                if (usEnemy != null && usEnemy != this)
                {
                    // This enemy is skipped, so the caller must move itself into CastState.
                    usEnemy.EnqueueTransition<Alert.CastState>();
                }
            }
        }

        /// <summary>
        /// Check if any squad member is in a position to cast.
        /// </summary>
        public bool CanSquadCast(float castRange)
        {
            if (!isServer) return false;

            // This is true if any member, this enemy included, has a living, visible, non-hiding,
            // non-polymorphed target within castRange and in line of sight.
            if (CanCast(castRange))
            {
                return true;
            }

            foreach (var usEnemy in SquadUsEnemies)
            {
                if (usEnemy != null && usEnemy != this)
                {
                    if (usEnemy.CanCast(castRange))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool CanCast(float castRange)
        {
            if (_npcBehaviour == null || _npcBehaviour.targeting == null)
                return false;

            var targeting = _npcBehaviour.targeting;

            if (targeting.Target == null)
                return false;

            if (targeting.PawnTarget != null)
            {
                if (targeting.PawnTarget.IsDead ||
                    targeting.PawnTarget.Blackboard.IsHiding ||
                    targeting.PawnTarget.IsPolymorphed)
                {
                    return false;
                }
            }

            // The distance is measured in 3D, so height difference counts against castRange.
            float distance = Vector3.Distance(transform.position, targeting.Target.position);
            if (distance > castRange)
            {
                return false;
            }

            if (!targeting.HasLineOfSight)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Transition all squad members back to roaming behavior (e.g., when a trick fails).
        /// </summary>
        public void TransitionSquadToRoaming()
        {
            if (!isServer) return;

            foreach (var usEnemy in SquadUsEnemies)
            {
                // The list normally includes this enemy, so it is reset here and again below. The
                // trailing lines also cover an empty list.
                if (usEnemy != null)
                {
                    usEnemy.isFleeing = false;
                    usEnemy.isInCombat = false;
                    usEnemy._npcBehaviour.targeting.SetTarget(null);
                    usEnemy.EnqueueTransition<Squad.SquadRoamingState>();
                }
            }
            isFleeing = false;
            isInCombat = false;
            _npcBehaviour.targeting.SetTarget(null);
            EnqueueTransition<Squad.SquadRoamingState>();
        }

        /// <summary>
        /// Alert the entire squad (excluding self) to go to a specific player's position.
        /// Called when a player is detected by proximity.
        /// </summary>
        public void AlertSquadToPlayer(Vector3 playerPosition)
        {
            Transform playerTransform = FindPlayerTransformAtPosition(playerPosition);

            foreach (UsEnemyStateMachine squadMember in SquadUsEnemies)
            {
                if (squadMember != null && squadMember != this)
                {
                    if (playerTransform != null)
                    {
                        squadMember._npcBehaviour.targeting.SetTarget(playerTransform);
                    }
                    else
                    {
                        // Without a matching pawn, members are sent to the raw position instead of
                        // being given a target.
                        squadMember._npcBehaviour.CurrentTargetPosition = playerPosition;
                    }

                    // Members already in combat keep their current state but still receive the new
                    // target.
                    if (!squadMember.isInCombat)
                    {
                        squadMember.EnqueueTransition<Alert.SpottedState>();
                    }
                }
            }
        }

        /// <summary>
        /// Find a player's Transform at or near the given position.
        /// </summary>
        private Transform FindPlayerTransformAtPosition(Vector3 position)
        {
            Transform closest = null;
            float closestDistance = float.MaxValue;

            foreach (var pawn in GameManager.Instance.playersByPlayerId.Values)
            {
                if (pawn != null && !pawn.IsDead)
                {
                    float distance = Vector3.Distance(pawn.transform.position, position);
                    // Only a living pawn strictly within 5 units counts, and the nearest one wins.
                    // Pawns at 3 and 4.5 units pick the one at 3. A pawn at exactly 5 units gives
                    // null.
                    if (distance < closestDistance && distance < 5f)
                    {
                        closestDistance = distance;
                        closest = pawn.transform;
                    }
                }
            }

            return closest;
        }

        /// <summary>
        /// Get the center position of the squad.
        /// </summary>
        public Vector3 GetSquadCenter()
        {
            if (squadUsEnemies.Count == 0)
            {
                return Utilities.Utility.FindPointNavMesh(transform.position, 10f);
            }

            // This enemy's position seeds the sum and is added again when it is in the list. With
            // self at x=0 and one other member at x=6, sum = 6 and count = 3, giving x=2 rather
            // than 3.
            Vector3 sum = transform.position;
            int count = 1;

            foreach (var usEnemy in squadUsEnemies)
            {
                if (usEnemy != null && usEnemy.gameObject.activeInHierarchy)
                {
                    sum += usEnemy.transform.position;
                    count++;
                }
            }

            Vector3 average = sum / count;
            return Utilities.Utility.FindPointNavMesh(average, 2f);
        }

        /// <summary>
        /// Get the squad center using a consistent Y coordinate to avoid target flickering.
        /// Uses the lowest Y position among squad members.
        /// </summary>
        public Vector3 GetConsistentSquadCenter()
        {
            // Flattening every member to the lowest member's Y keeps small height differences from
            // moving the centre. For example, members at y=1.0 and y=1.4 both average at y=1.0.
            // Only active, non-null list entries contribute.
            if (squadUsEnemies.Count == 0)
            {
                return Utilities.Utility.FindPointNavMesh(transform.position, 10f);
            }

            UsEnemyStateMachine lowestMember = this;
            float lowestY = transform.position.y;

            foreach (var usEnemy in squadUsEnemies)
            {
                if (usEnemy != null && usEnemy.gameObject.activeInHierarchy)
                {
                    if (usEnemy.transform.position.y < lowestY)
                    {
                        lowestY = usEnemy.transform.position.y;
                        lowestMember = usEnemy;
                    }
                }
            }

            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (var usEnemy in squadUsEnemies)
            {
                if (usEnemy != null && usEnemy.gameObject.activeInHierarchy)
                {
                    Vector3 pos = usEnemy.transform.position;
                    pos.y = lowestMember.transform.position.y;
                    sum += pos;
                    count++;
                }
            }

            // This happens when every listed member is null or inactive. It falls back to a search
            // around this enemy with a wider radius.
            if (count == 0)
            {
                return Utilities.Utility.FindPointNavMesh(transform.position, 10f);
            }

            Vector3 average = sum / count;
            return Utilities.Utility.FindPointNavMesh(average, 2f);
        }

        #endregion

        #region Voice Command Methods (Client)

        /// <summary>
        /// Start listening for voice commands on the client.
        /// </summary>
        [TargetRpc]
        public void TargetStartVoiceListening(NetworkConnection target)
        {
            if (Pawn.LocalInstance != null && Pawn.LocalInstance.Voice != null)
            {
                // Removing first makes the subscription idempotent. Removing a handler that was
                // never added does nothing, and repeated RPCs never stack duplicate handlers.
                Pawn.LocalInstance.Voice.OnVoiceResult -= OnClientVoiceCommand;
                Pawn.LocalInstance.Voice.OnVoiceResult += OnClientVoiceCommand;

                // Also subscribe to chat voice command event for real-time partial matches
                if (UIManager.Instance?.uiChat != null)
                {
                    UIManager.Instance.uiChat.OnMessageSendVoice -= OnClientVoiceCommand;
                    UIManager.Instance.uiChat.OnMessageSendVoice += OnClientVoiceCommand;
                }
            }
        }

        /// <summary>
        /// Stop listening for voice commands on the client.
        /// </summary>
        [TargetRpc]
        public void TargetStopVoiceListening(NetworkConnection target)
        {
            if (Pawn.LocalInstance != null && Pawn.LocalInstance.Voice != null)
            {
                Pawn.LocalInstance.Voice.OnVoiceResult -= OnClientVoiceCommand;

                if (UIManager.Instance?.uiChat != null)
                {
                    UIManager.Instance.uiChat.OnMessageSendVoice -= OnClientVoiceCommand;
                }
            }
        }

        /// <summary>
        /// Called on client when voice command is recognized.
        /// Performs local word matching to identify individual matched words,
        /// which enables real-time visual flashing for PARTIAL matches.
        /// The computed matched word indices are then sent to the server for validation.
        /// </summary>
        private void OnClientVoiceCommand(string command)
        {
            if (string.IsNullOrEmpty(selectedPuzzleCommandKey)) return;

            if (!Service.Get<VoiceManager>(out var voiceManager)) return;

            if (!voiceManager.TryGetVoiceCommand(selectedPuzzleCommandKey, out string[] words)) return;

            if (words == null || words.Length == 0) return;

            // Normalize input: trim, collapse whitespace
            command = System.Text.RegularExpressions.Regex.Replace((command?.Trim() ?? ""), @"\s+", " ");

            // Match words sequentially — each word must appear in order in the input
            // and not overlap with a previously matched word
            List<int> matchedIndices = new List<int>();
            int lastMatchEnd = -1;
            bool allWordsFound = true;

            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i];
                // Matching is a case-insensitive substring search that starts after the end of the
                // previous match. A word can therefore match inside a longer word. A missing word
                // does not stop later words from matching. For example, words [open, door] and
                // input "door open": "open" matches at 5, then "door" is searched from 9 and is
                // not found, so the result is partial with indices [0].
                int wordIndex = command.IndexOf(word, lastMatchEnd + 1, System.StringComparison.OrdinalIgnoreCase);

                if (wordIndex != -1)
                {
                    matchedIndices.Add(i);
                    lastMatchEnd = wordIndex + word.Length - 1;
                }
                else
                {
                    allWordsFound = false;
                }
            }

            bool fullMatch = allWordsFound;
            bool partialMatch = matchedIndices.Count > 0 && !fullMatch;
            int[] matchedWordIndices = matchedIndices.ToArray();

            // For requiresAuthority = false commands, Mirror fills the sender parameter on the
            // server with the connection the command arrived on.
            CmdProcessVoiceCommand(fullMatch, partialMatch, matchedWordIndices, Pawn.LocalInstance.connectionToClient);
        }

        #endregion

        #region Voice Command Methods (Server)

        /// <summary>
        /// Command from client to process voice commands.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdProcessVoiceCommand(bool fullMatch, bool partialMatch, int[] matchedWordIndices,
            NetworkConnectionToClient sender = null)
        {
            // Caller reported neither a full nor a partial match
            bool resolvedPartialMatch = !fullMatch && !partialMatch;

            // A null array is normalized to empty so the Length checks below are valid.
            if (matchedWordIndices == null)
            {
                matchedWordIndices = System.Array.Empty<int>();
            }

            // Find the player who invoked the command
            NetworkIdentity senderIdentity = null;
            if (sender != null && sender.identity != null)
            {
                Pawn senderPawn = sender.identity.GetComponent<Pawn>();
                if (senderPawn != null)
                {
                    senderIdentity = senderPawn.netIdentity;
                }
            }

            // PARTIAL/late match RPC only targets the lastTargetPlayer
            if (CurrentState is not Alert.CastState &&
                CurrentState is not Alert.WaitForSquadStateSolved &&
                senderIdentity != null &&
                lastTargetPlayer != null &&
                senderIdentity == lastTargetPlayer &&
                (resolvedPartialMatch || partialMatch))
            {
                // This runs only for the current lastTargetPlayer, outside CastState and
                // WaitForSquadStateSolved, when the client reported a partial match or no match at
                // all. Words flash only for a partial match that carries indices.
                RpcSpawnQuestionMarkVfx();

                if (partialMatch && matchedWordIndices.Length > 0)
                {
                    RpcFlashMatchedWordIndices(matchedWordIndices);
                }
            }

            // Handle full successful trick
            if (fullMatch)
            {
                // Remember the player who solved the puzzle - prevents squad from targeting them again
                if (senderIdentity != null)
                {
                    // Any sender with a full match is remembered squad-wide, even when it is not
                    // lastTargetPlayer. Only the lastTargetPlayer triggers the colour change and
                    // the solved transition.
                    RememberPlayer(senderIdentity);
                }

                // Only apply outcome (color + squad state) to the lastTargetPlayer
                if (senderIdentity != null &&
                    lastTargetPlayer != null &&
                    senderIdentity == lastTargetPlayer)
                {
                    // Set color green for the lastTargetPlayer's vision
                    RpcSetVoiceCallTextColor(Color.green);

                    // Transition squad to WaitForSquadStateSolved
                    OnPuzzleSolved();
                }
            }
        }

        #endregion

        #region Squad Puzzle Management

        /// <summary>
        /// Set the selected puzzle for all squad members.
        /// </summary>
        public void SetSquadPuzzle(int puzzleId, string commandKey)
        {
            if (!isServer) return;

            // Set for self
            selectedPuzzleId = puzzleId;
            selectedPuzzleCommandKey = commandKey;

            // Set for all squad members
            foreach (var usEnemy in SquadUsEnemies)
            {
                if (usEnemy != null)
                {
                    usEnemy.selectedPuzzleId = puzzleId;
                    usEnemy.selectedPuzzleCommandKey = commandKey;
                }
            }
        }

        /// <summary>
        /// Set a move destination for all squad members.
        /// Used after polymorph trap completion to make squad follow fleeing player.
        /// </summary>
        public void SetSquadMovePosition(Vector3 targetPosition)
        {
            if (!isServer) return;

            // Set for self
            squadRetreatPosition = targetPosition;

            // Set for all squad members and transition them
            foreach (var usEnemy in SquadUsEnemies)
            {
                if (usEnemy != null)
                {
                    usEnemy.squadRetreatPosition = targetPosition;
                    usEnemy.EnqueueTransition<Squad.SquadMoveState>();
                }
            }
        }

        /// <summary>
        /// Set the polymorphed pawn for all squad members to chase.
        /// </summary>
        public void SetSquadPolymorphedPawn(Pawn pawn, float duration)
        {
            if (!isServer) return;

            // The end time is computed once and shared, so every member's polymorph chase expires
            // at the same moment. For example, Time.time 12 with duration 5 gives 17.
            float endTime = Time.time + duration;

            // Set for self
            polymorphedPawn = pawn;
            polymorphEndTime = endTime;

            // Set for all squad members
            foreach (var usEnemy in SquadUsEnemies)
            {
                if (usEnemy != null)
                {
                    usEnemy.polymorphedPawn = pawn;
                    usEnemy.polymorphEndTime = endTime;
                }
            }
        }

        /// <summary>
        /// Transition the entire squad to FollowPolymorphedState.
        /// This keeps all squad members together while chasing the player.
        /// </summary>
        public void TransitionSquadToFollowPolymorphed()
        {
            if (!isServer) return;

            StartCoroutine(DelayedTransitionToFollowPolymorphed());
        }

        private IEnumerator DelayedTransitionToFollowPolymorphed()
        {
            // Wait one frame to ensure all squad members have processed the polymorphedPawn assignment
            // This prevents race conditions where transition happens before data is set
            yield return null;

            Debug.Log($"[UsEnemyStateMachine] {name} - Transitioning entire squad ({SquadUsEnemies.Count} members) to FollowPolymorphedState");

            // Transition all squad members FIRST (before self)
            foreach (var usEnemy in SquadUsEnemies)
            {
                if (usEnemy != null)
                {
                    usEnemy.isFleeing = false;
                    usEnemy.isInCombat = true;
                    usEnemy.EnqueueTransition<Alert.FollowPolymorphedState>();
                }
            }

            // Then transition self (leader)
            isFleeing = false;
            isInCombat = true;
            EnqueueTransition<Alert.FollowPolymorphedState>();
        }

        /// <summary>
        /// Reset the cast target VFX flag for all squad members.
        /// Called when squad transitions to FollowPolymorphedState.
        /// </summary>
        public void ResetSquadCastTargetVfx()
        {
            if (!isServer) return;

            hasSpawnedCastTargetVfx = false;

            foreach (var usEnemy in SquadUsEnemies)
            {
                if (usEnemy != null)
                {
                    usEnemy.hasSpawnedCastTargetVfx = false;
                }
            }
        }

        #endregion

        #region Puzzle Success Counting

        private int GetAlivePlayerCount()
        {
            if (GameManager.Instance == null) return 0;

            int count = 0;

            foreach (var pawn in GameManager.Instance.playersByPlayerId.Values)
            {
                if (pawn != null && !pawn.IsDead)
                {
                    count++;
                }
            }

            return count;
        }

        public int GetRequiredSuccessCount()
        {
            int alive = GetAlivePlayerCount();

            // With 4 or more living players, two solves are needed. With 3 or fewer, including 0,
            // one solve is enough. The threshold is recomputed on each call, so deaths can lower
            // it mid-fight.
            return alive > 3 ? 2 : 1;
        }

        public bool ShouldDestroySquad()
        {
            return puzzleSuccessCount >= GetRequiredSuccessCount();
        }

        /// <summary>
        /// Called when the puzzle is successfully solved.
        /// </summary>
        public void OnPuzzleSolved()
        {
            if (!isServer) return;

            puzzleSuccessCount = puzzleSuccessCount + 1;

            foreach (var usEnemy in SquadUsEnemies)
            {
                if (usEnemy != null)
                {
                    // Every member holds the same count, so ShouldDestroySquad gives the same
                    // answer whichever member is asked.
                    usEnemy.puzzleSuccessCount = puzzleSuccessCount;
                }
            }

            int required = GetRequiredSuccessCount();
            Debug.Log($"[UsEnemyStateMachine] Puzzle success! Count: {puzzleSuccessCount}/{required}");

            // Transition squad to WaitForSquadStateSolved (self + all squad members)
            foreach (var usEnemy in SquadUsEnemies)
            {
                if (usEnemy != null)
                {
                    // The squad is marked fleeing and drops its target, so WaitForSquadStateSolved
                    // starts with no player locked on.
                    usEnemy.isFleeing = true;
                    usEnemy.isInCombat = false;
                    usEnemy._npcBehaviour.targeting.SetTarget(null);
                    usEnemy.EnqueueTransition<Alert.WaitForSquadStateSolved>();
                }
            }

            isFleeing = true;
            isInCombat = false;
            _npcBehaviour.targeting.SetTarget(null);
            EnqueueTransition<Alert.WaitForSquadStateSolved>();
        }

        private void DestroySquad()
        {
            if (!isServer) return;

            Debug.Log($"[UsEnemyStateMachine] Destroying squad of {SquadUsEnemies.Count + 1} enemies");

            // Destroy all squad members
            foreach (var usEnemy in SquadUsEnemies)
            {
                // This enemy is skipped here so it is destroyed exactly once, after the others.
                if (usEnemy != null && usEnemy != this)
                {
                    NetworkServer.Destroy(usEnemy.gameObject);
                }
            }

            // Destroy self
            NetworkServer.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // This runs wherever the object is destroyed, on the server and on every client, so
            // each one spawns its own VFX and sound.
            if (destroyVfxPrefab != null)
            {
                VfxManager.Instance.SpawnVfx(destroyVfxPrefab, transform.position, Quaternion.identity, null);
            }

            AudioManager audioManager;
            if (!destroySfxEvent.IsNull && Service.Get(out audioManager))
            {
                audioManager.PlayEvent(destroySfxEvent, transform.position, 1f, true, null, true);
            }
        }

        #endregion

        #region Client RPCs

        [ClientRpc]
        public void RpcSpawnVoiceCallVfx(int vfxId, Vector3 position, string commandKey)
        {
            // The VFX is parented to this enemy, so it follows the enemy while alive.
            GameObject voiceCallVfx = VfxManager.Instance.SpawnVfx(vfxId, position, Quaternion.identity, transform, 1f);

            if (voiceCallVfx != null)
            {
                // Find TMP_Text component in children and set voice command text
                TMP_Text textComponent = voiceCallVfx.GetComponentInChildren<TMP_Text>();
                VoiceManager voiceManager;
                if (textComponent != null && Service.Get(out voiceManager) && voiceManager.TryGetVoiceCommand(commandKey, out string[] words) && words.Length > 0)
                {
                    textComponent.text = string.Join(" ", words);
                }
            }
        }

        [ClientRpc]
        public void RpcSetVoiceCallText(string commandKey)
        {
            VoiceManager voiceManager;
            if (_alertSettings._castKillSettings.voiceCallText != null && Service.Get(out voiceManager) && voiceManager.TryGetVoiceCommand(commandKey, out string[] words) && words.Length > 0)
            {
                string text = string.Join(" ", words);
                _alertSettings._castKillSettings.voiceCallText.text = text;
                _alertSettings._castKillSettings.voiceCallText.color = Color.white;
                _alertSettings._castKillSettings.voiceCallTextFader.FadeIn();

                // Stop any existing fade-out coroutine and start a new one
                if (voiceCallTextFadeOutCoroutine != null)
                {
                    StopCoroutine(voiceCallTextFadeOutCoroutine);
                }
                voiceCallTextFadeOutCoroutine = StartCoroutine(VoiceCallTextFadeOutCoroutine());
            }
        }

        [ClientRpc]
        public void RpcSetVoiceCallTextColor(Color color)
        {
            if (_alertSettings._castKillSettings.voiceCallText != null)
            {
                _alertSettings._castKillSettings.voiceCallText.color = color;

                // Cancel any pending fade-out so local color stays visible
                if (voiceCallTextFadeOutCoroutine != null)
                {
                    StopCoroutine(voiceCallTextFadeOutCoroutine);
                    voiceCallTextFadeOutCoroutine = null;
                }

                // Restart fade-in and schedule fade-out so all clients show the colored text
                _alertSettings._castKillSettings.voiceCallTextFader.FadeIn();
                voiceCallTextFadeOutCoroutine = StartCoroutine(VoiceCallTextFadeOutCoroutine());
            }
        }

        [ClientRpc]
        public void RpcFlashMatchedWordIndices(int[] matchedWordIndices)
        {
            if (_alertSettings._castKillSettings.voiceCallText == null) return;

            // Look up the full voice command words
            VoiceManager voiceManager;
            if (!Service.Get(out voiceManager)) return;
            // This uses this client's synced selectedPuzzleCommandKey, so the indices are only
            // meaningful if the command key has not changed since the client matched them.
            if (!voiceManager.TryGetVoiceCommand(selectedPuzzleCommandKey, out string[] words)) return;
            if (words == null || words.Length == 0) return;

            // Build partial word set for efficient lookup
            System.Collections.Generic.HashSet<int> matchedSet = matchedWordIndices != null
                ? new System.Collections.Generic.HashSet<int>(matchedWordIndices)
                : new System.Collections.Generic.HashSet<int>();

            // Build color hex string for partial word highlight color
            string highlightColorHex = ColorUtility.ToHtmlStringRGB(Color.green);

            // Build rich text with matched words highlighted in green and rest white
            string richText = "";
            // Indices outside the word range are never hit and are ignored. For example, words [a,
            // b, c] with indices [0, 2] give "<color=#00FF00>a</color> b
            // <color=#00FF00>c</color>".
            for (int j = 0; j < words.Length; j++)
            {
                if (matchedSet.Contains(j))
                {
                    richText += $"<color=#{highlightColorHex}>{words[j]}</color>";
                }
                else
                {
                    richText += words[j];
                }

                if (j < words.Length - 1)
                {
                    richText += " ";
                }
            }

            _alertSettings._castKillSettings.voiceCallText.text = richText;

            // Stop any existing fade-out coroutine and start a new one
            if (voiceCallTextFadeOutCoroutine != null)
            {
                StopCoroutine(voiceCallTextFadeOutCoroutine);
                voiceCallTextFadeOutCoroutine = null;
            }
            _alertSettings._castKillSettings.voiceCallTextFader.FadeIn();
            voiceCallTextFadeOutCoroutine = StartCoroutine(VoiceCallTextFadeOutCoroutine());
        }

        [ClientRpc]
        public void RpcSpawnQuestionMarkVfx()
        {
            if (_alertSettings.vfxQuestionMark != null && _npcBehaviour != null && _npcBehaviour.netIdentity != null)
            {
                VfxManager.Instance.SpawnVfx(
                    _alertSettings.vfxQuestionMark,
                    _npcBehaviour.transform.position,
                    Quaternion.identity,
                    _npcBehaviour.transform
                );
            }
        }

        private System.Collections.IEnumerator VoiceCallTextFadeOutCoroutine()
        {
            yield return new WaitForSeconds(_alertSettings._castKillSettings.voiceCallTextDuration);
            _alertSettings._castKillSettings.voiceCallTextFader.FadeOut();
        }

        #endregion
    }
}
