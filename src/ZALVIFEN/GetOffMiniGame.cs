/*
 * Runs a networked last-player-standing minigame on a Mirror server. An interaction starts a
 * countdown. Then every living player is gathered, and with two or more they are teleported into a
 * circle around an arena point while prefabs spawn in timed waves. Players teleported by the
 * linked elimination triggers drop out until one or none remain. Server code moves a synced State
 * through Idle, Timer, Activating, Playing, Celebrating and Finished, each step scheduled by a
 * coroutine that calls the next Sv method, and returns to Idle one second after ending. Clients
 * react through the state hook, which swaps the localized prompt, FMOD loops and particle effects,
 * and through ClientRpcs for one-shot sounds, timer UI and the winner's VFX.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using FMOD.Studio;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Interactable whose server-side state machine drives the minigame; most Sv methods return
    /// early when NetworkServer.active is false, so calling them on a pure client does nothing.
    /// </summary>
    public class GetOffMiniGame : Interactable
    {
        /// <summary>
        /// When true and teleportTarget is assigned, the arena center is the target's current
        /// position; otherwise the fixed teleportPosition is used, as GetTeleportPosition shows.
        /// </summary>
        [SerializeField][Header("Teleport Settings")] private bool useTransform = true;
        [OverrideInstanceField][SerializeField] private Vector3 teleportPosition;
        [SerializeField] private Transform teleportTarget;
        /// <summary>
        /// Players are placed on the edge of this circle, at exactly this distance from the center,
        /// not scattered inside it.
        /// </summary>
        [SerializeField][Tooltip("Radius for player spawn circle formation")] private float teleportRadius = 3f;
        /// <summary>
        /// Truncated to whole seconds when the countdown starts, so 10.7 counts down from 10.
        /// </summary>
        [SerializeField][Header("Timer Config")] private float timerDuration = 10f;
        [SerializeField] private float teleportWaitTime = 0.5f; // Wait time before teleporting (for FX)
        /// <summary>
        /// Localization keys, translated into the cached prompt strings on every language change;
        /// the state hook picks one string per state.
        /// </summary>
        [SerializeField] private string interactActivateKey = "START_MINIGAME";
        [SerializeField] private string interactActivatingKey = "STARTING...";
        [SerializeField] private string interactTeleportKey = "TELEPORT";

        [Header("Celebration")]
        [SerializeField] private GameObject celebrateVfxPrefab;
        [SerializeField] private float celebrateDuration = 3f;

        [Header("Elimination")]
        [SerializeField][Tooltip("TeleportOnTrigger objects that eliminate players when triggered")] private TeleportOnTrigger[] eliminationTriggers;

        [Header("Object Spawning")]
        [SerializeField] private Transform spawnTransform;
        /// <summary>
        /// Maximum horizontal distance from spawnTransform for spawned objects; the distance is
        /// picked uniformly, so spawns cluster toward the center rather than spreading evenly over
        /// the disc.
        /// </summary>
        [SerializeField] private float objectRadius = 5f;
        [SerializeField] private float maxHeightOffset = 2f;

        [Header("Initial Spawn")]
        [SerializeField][Tooltip("Pool of objects to randomly pick from at game start (e.g. indestructible crates)")] private GameObject[] initialSpawnObjects;
        /// <summary>
        /// Inclusive range for the initial spawn count; the integer Random.Range excludes its upper
        /// bound, hence the +1 where this range is used.
        /// </summary>
        [SerializeField] private int minInitialSpawn = 3;
        [SerializeField] private int maxInitialSpawn = 5;

        [Header("Spawn Waves")]
        [SerializeField][Tooltip("Each wave has an interval and multiple spawn options. One option is randomly picked per wave. After all waves, the last one repeats.")] private SpawnWaveData[] spawnWaves;

        [System.Serializable]
        public class ObjectSpawnOption
        {
            /// <summary>
            /// Every non-null prefab in the chosen option spawns together in one wave.
            /// </summary>
            public GameObject[] objectsToSpawn;
        }

        [System.Serializable]
        public class SpawnWaveData
        {
            /// <summary>
            /// Wait before this wave fires, measured from the previous wave rather than from the
            /// start of play.
            /// </summary>
            public float interval;
            public ObjectSpawnOption[] spawnOptions;
        }

        [Header("SFX")]
        [SerializeField] private EventReference idleLoopSfx;
        [SerializeField] private EventReference activateSfx;
        [SerializeField] private EventReference activatingLoopSfx;
        [SerializeField] private EventReference readyLoopSfx;
        [SerializeField] private EventReference teleportStartSfx;
        [SerializeField] private EventReference teleportFinishedSfx;
        [SerializeField] private EventReference celebrateSfx;
        [SerializeField] private EventReference eliminateSfx;

        [Header("VFX")]
        [SerializeField] private GameObject circleActivatingLoopObj;
        [SerializeField] private ParticleSystem circleActivatingLoopVfx;
        [SerializeField] private ParticleSystem finishedVfx;
        [SerializeField] private ParticleSystem circleReadyLoopVfx;
        [SerializeField] private GameObject circleReadyLoopObj;

        /// <summary>
        /// Handles kept so restarting a sequence stops its previous coroutine first, and so the
        /// stop methods can end them early.
        /// </summary>
        private Coroutine _timerCoroutine;
        private Coroutine _activatingCoroutine;
        private Coroutine _celebrateCoroutine;
        private Coroutine _objectSpawnCoroutine;

        /// <summary>
        /// Replicated to clients, where OnStateChanged runs on each change; the host and a starting
        /// client also call the hook directly.
        /// </summary>
        [SyncVar(hook = nameof(OnStateChanged))]
        private State _state = State.Idle;

        /// <summary>
        /// Seconds left in the countdown, replicated so clients can show it in the dungeon timer
        /// UI.
        /// </summary>
        [SyncVar(hook = nameof(OnTimerSecondsLeftChanged))]
        private int _timerSecondsLeft;

        /// <summary>
        /// Plain accessors over the synced fields; server code writes state and timer through them.
        /// </summary>
        private State Network_state
        {
            get => _state;
            set => _state = value;
        }

        private int Network_timerSecondsLeft
        {
            get => _timerSecondsLeft;
            set => _timerSecondsLeft = value;
        }

        private EventInstance _idleLoopInstance;
        private EventInstance _activatingLoopInstance;
        private EventInstance _readyLoopInstance;
        /// <summary>
        /// Cached translations, filled in Awake when a LocalisationManager exists and refreshed on
        /// language change; they stay null otherwise.
        /// </summary>
        private string _interactActivateStr;
        private string _interactActivatingStr;
        private string _interactTeleportStr;
        /// <summary>
        /// Ids of players still in play, synced to clients; _activePlayers holds the matching Pawns
        /// on the server, and both lists are added to, removed from and cleared together.
        /// </summary>
        private readonly SyncList<uint> _activePlayerNetIds = new();
        private readonly List<Pawn> _activePlayers = new();
        /// <summary>
        /// Server-spawned arena objects, destroyed over the network when the game ends.
        /// </summary>
        private readonly List<GameObject> _spawnedObjects = new();

        /// <summary>Fired on the server when this MiniGame starts.</summary>
        public static event System.Action OnMiniGameStarted;
        /// <summary>Fired on the server when a player is teleported into the trigger and eliminated. Param: the eliminated Pawn.</summary>
        public static event System.Action<Pawn> OnPlayerEliminated;
        /// <summary>Fired on the server when a single player remains. Param: the winner Pawn.</summary>
        public static event System.Action<Pawn> OnPlayerWon;

        /// <summary>
        /// Hides both circle objects before any state is applied, then subscribes to language
        /// changes and translates once at once, so the prompt strings exist before the first state
        /// hook runs.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            if (circleActivatingLoopObj != null)
                circleActivatingLoopObj.SetActive(false);
            if (circleReadyLoopObj != null)
                circleReadyLoopObj.SetActive(false);

            if (Service.Get(out LocalisationManager locMgr))
            {
                locMgr.OnLanguageChanged += OnLanguageChanged;
                OnLanguageChanged(locMgr.CurrentTranslator);
            }
        }

        /// <summary>
        /// Undoes the Awake subscription and the trigger subscriptions, then stops and releases the
        /// FMOD loops; removing a delegate that was never added does nothing, so this also works
        /// after OnStopServer has already unsubscribed.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (Service.Get(out LocalisationManager locMgr))
                locMgr.OnLanguageChanged -= OnLanguageChanged;

            UnsubscribeFromEliminationTriggers();
            StopAllAudioInstances();
        }

        private void OnLanguageChanged(Translator translator)
        {
            _interactActivateStr = translator.Translate(interactActivateKey);
            _interactActivatingStr = translator.Translate(interactActivatingKey);
            _interactTeleportStr = translator.Translate(interactTeleportKey);
        }

        /// <summary>
        /// Creates the three loop instances once per client through AudioManager;
        /// UpdateAudioForState later starts and stops these same instances rather than creating new
        /// ones.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();

            if (Service.Get(out AudioManager audMgr))
            {
                _idleLoopInstance = audMgr.PlayEvent(idleLoopSfx, default(Vector3), 1f, true, transform, false);
                _activatingLoopInstance = audMgr.PlayEvent(activatingLoopSfx, default(Vector3), 1f, true, transform, false);
                _readyLoopInstance = audMgr.PlayEvent(readyLoopSfx, default(Vector3), 1f, false, null, false);
            }

            // Idle is the field's default, so calling the hook by hand gives a fresh client the
            // idle prompt, idle loop and hidden circles without waiting for a change.
            if (_state == State.Idle)
                OnStateChanged(State.Idle, State.Idle);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            SubscribeToEliminationTriggers();
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            UnsubscribeFromEliminationTriggers();
        }

        /// <summary>
        /// Skips null slots in the array.
        /// </summary>
        private void SubscribeToEliminationTriggers()
        {
            if (eliminationTriggers == null) return;

            foreach (var trigger in eliminationTriggers)
            {
                if (trigger != null)
                    trigger.SvOnTeleportedEvent += OnPlayerTeleportedByTrigger;
            }
        }

        private void UnsubscribeFromEliminationTriggers()
        {
            if (eliminationTriggers == null) return;

            foreach (var trigger in eliminationTriggers)
            {
                if (trigger != null)
                    trigger.SvOnTeleportedEvent -= OnPlayerTeleportedByTrigger;
            }
        }

        /// <summary>
        /// Handles a teleport from any elimination trigger. The netId membership test means a
        /// player who was not gathered at the start, or was already removed, is ignored, so one
        /// player can't be eliminated twice or lower the count again.
        /// </summary>
        [Server]
        private void OnPlayerTeleportedByTrigger(NetworkIdentity identity)
        {
            if (!NetworkServer.active) return;

            // Only process during Playing state
            if (_state != State.Playing) return;

            if (identity == null) return;

            // Get the pawn from the identity
            Pawn pawn = identity.GetComponent<Pawn>();
            if (pawn == null) return;

            // Check if player is still in the active list
            if (_activePlayerNetIds.Contains(identity.netId))
            {
                // Remove from active list
                _activePlayerNetIds.Remove(identity.netId);
                _activePlayers.Remove(pawn);

                // Notify clients to play elimination sound
                RpcOnPlayerEliminated(identity.netId);

                OnPlayerEliminated?.Invoke(pawn);

                Debug.Log($"[GetOffMiniGame] Player {pawn.PlayerName} eliminated. {_activePlayerNetIds.Count} players remaining.");

                // Check for winner
                CheckForWinner();
            }
        }

        /// <summary>
        /// Plays the elimination sound on each client, once per eliminated player.
        /// </summary>
        [ClientRpc]
        private void RpcOnPlayerEliminated(uint netId)
        {
            // Play elimination sound
            if (Service.Get(out AudioManager audMgr))
            {
                audMgr.PlayEvent(eliminateSfx);
            }
        }

        /// <summary>
        /// Used both by the local prompt and by the server's recheck in BeginTimerSequence. Only
        /// Idle and Finished pass the state test, and the GameManager flag blocks every instance
        /// while it is set, which this class does from countdown start until EndMiniGame.
        /// </summary>
        public override bool CanInteract(NetworkIdentity identity)
        {
            // Block if game is already in progress
            if (_state == State.Timer || _state == State.Activating || _state == State.Playing || _state == State.Celebrating)
                return false;

            // Block if game is starting to prevent spam before first RPC arrives
            if (GameManager.Instance.GameStarting)
                return false;

            return base.CanInteract(identity);
        }

        /// <summary>
        /// Checks locally first, then either runs the server path directly on a server or host or
        /// sends a command; the server repeats the checks because the client's view of the state
        /// can be stale.
        /// </summary>
        public override void Interact(NetworkIdentity identity)
        {
            if (!CanInteract(identity))
                return;

            base.Interact(identity);

            if (!isServer)
            {
                CmdOnInteract(identity);
                return;
            }

            SvOnInteract(identity);
        }

        /// <summary>
        /// requiresAuthority false lets any client send this for an object it doesn't own; the
        /// identity argument is whatever that client passed.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdOnInteract(NetworkIdentity identity)
        {
            SvOnInteract(identity);
        }

        /// <summary>
        /// Idle and Finished both start the countdown; any other state is ignored here as well as
        /// in CanInteract.
        /// </summary>
        [Server]
        private void SvOnInteract(NetworkIdentity identity)
        {
            if (!NetworkServer.active) return;

            // Can only start if idle or finished
            if (_state == State.Idle)
            {
                // Begin timer sequence
                BeginTimerSequence(identity);
                return;
            }

            // Allow restarting once the game is finished
            if (_state == State.Finished)
            {
                BeginTimerSequence(identity);
            }
        }

        /// <summary>
        /// Rechecks CanInteract before raising GameStarting, because CanInteract fails once the
        /// flag is set; the check must stay ahead of the assignment. Then the countdown coroutine
        /// is restarted, clients get the activate sound and the static start event fires on the
        /// server.
        /// </summary>
        [Server]
        private void BeginTimerSequence(NetworkIdentity identity)
        {
            if (!NetworkServer.active) return;
            if (!CanInteract(identity)) return;

            // Block further interactions immediately
            GameManager.Instance.GameStarting = true;

            Network_state = State.Timer;

            // Refresh state locally for host
            if (isClient)
                OnStateChanged(_state, _state);

            if (_timerCoroutine != null)
                StopCoroutine(_timerCoroutine);

            _timerCoroutine = StartCoroutine(SvTimerSequenceCoroutine());

            RpcBeginTimerSequence();

            OnMiniGameStarted?.Invoke();
        }

        /// <summary>
        /// Counts down one second per step from the truncated duration, writing each value so
        /// clients update their timer, then tells clients and moves to Activating. With
        /// timerDuration below 1 the cast gives 0, the loop is skipped and both completion calls
        /// run inside StartCoroutine, before BeginTimerSequence sends its RPC.
        /// </summary>
        private IEnumerator SvTimerSequenceCoroutine()
        {
            // One wait object reused for every tick; with timerDuration 10 the value goes 9, 8, …
            // 0, one step per second, about ten seconds in all.
            var wait = new WaitForSeconds(1f);
            Network_timerSecondsLeft = (int)timerDuration;

            while (_timerSecondsLeft > 0)
            {
                yield return wait;
                Network_timerSecondsLeft -= 1;

                // Update UI immediately for host
                if (isClient)
                    OnTimerSecondsLeftChanged(0, _timerSecondsLeft);
            }

            RpcOnTimerComplete();
            SvOnTimerFinished();
        }

        [ClientRpc]
        private void RpcOnTimerComplete()
        {
            // Forces the shown timer to 0 and marks the teleport as finished in every client's UI.
            UIManager.Instance.uiGame.OnDungeonTimerChanged(0);
            UIManager.Instance.uiGame.OnDungeonTeleportFinished();
        }

        [Server]
        private void SvOnTimerFinished()
        {
            if (!NetworkServer.active) return;

            Network_state = State.Activating;
            BeginActivatingSequence();
        }

        [ClientRpc]
        private void RpcBeginTimerSequence()
        {
            if (Service.Get(out AudioManager audMgr))
            {
                // Play sfx as 3D sound so all players hear the interactable's position
                audMgr.PlayEvent(activateSfx, transform.position, parent: transform);
            }
        }

        /// <summary>
        /// Starts the delay before players move and has clients play the finished particle and the
        /// teleport-start sound during it.
        /// </summary>
        [Server]
        private void BeginActivatingSequence()
        {
            if (!NetworkServer.active) return;

            Network_state = State.Activating;

            if (_activatingCoroutine != null)
                StopCoroutine(_activatingCoroutine);

            _activatingCoroutine = StartCoroutine(SvActivatingSequenceCoroutine());

            RpcBeginActivatingSequence();
        }

        private IEnumerator SvActivatingSequenceCoroutine()
        {
            yield return new WaitForSeconds(teleportWaitTime);

            // Only the server advances the state once the delay has passed.
            if (isServer)
                SvOnActivatingFinished();

            _activatingCoroutine = null;
        }

        /// <summary>
        /// State becomes Playing before gathering so the elimination handler accepts events and the
        /// spawn loop runs. With fewer than two players, gathering moves straight on to Celebrating
        /// or Finished, and the wave coroutine, which loops only while Playing, then ends without
        /// running a wave.
        /// </summary>
        [Server]
        private void SvOnActivatingFinished()
        {
            if (!NetworkServer.active) return;

            Network_state = State.Playing;

            // Gather all online players and teleport them
            GatherAndTeleportPlayers();

            // Spawn objects
            StartObjectSpawning();

            RpcBeginPlaySequence();
        }

        [ClientRpc]
        private void RpcBeginActivatingSequence()
        {
            // Play "finished" particle
            if (finishedVfx != null)
                finishedVfx.Play();

            // Play teleport start sfx
            if (Service.Get(out AudioManager audMgr))
            {
                audMgr.PlayEvent(teleportStartSfx, parent: transform);
            }
        }

        [ClientRpc]
        private void RpcBeginPlaySequence()
        {
            // Play teleport finished sfx when the mini-game actually starts!
            if (Service.Get(out AudioManager audMgr))
            {
                audMgr.PlayEvent(teleportFinishedSfx);
            }
        }

        /// <summary>
        /// Rebuilds both active lists from GameManager's players, skipping null and dead pawns.
        /// </summary>
        [Server]
        private void GatherAndTeleportPlayers()
        {
            if (!NetworkServer.active) return;

            _activePlayerNetIds.Clear();
            _activePlayers.Clear();

            // Gather all online players
            foreach (var kvp in GameManager.Instance.playersByPlayerId)
            {
                Pawn pawn = kvp.Value;
                if (pawn != null && !pawn.IsDead)
                {
                    _activePlayerNetIds.Add(pawn.netId);
                    _activePlayers.Add(pawn);
                }
            }

            int playerCount = _activePlayers.Count;
            if (playerCount == 0)
            {
                Debug.LogWarning("[GetOffMiniGame] No players to teleport!");
                EndMiniGame();
                return;
            }

            // If only 1 player, they instantly win
            if (playerCount == 1)
            {
                Debug.Log("[GetOffMiniGame] Only 1 player - instant win!");
                BeginCelebrateSequence(_activePlayers[0]);
                return;
            }

            // Get teleport target position
            Vector3 centerPosition = GetTeleportPosition();

            // Teleport each player to a circle around the center
            for (int i = 0; i < playerCount; i++)
            {
                // A player's seat on the circle follows their index in the order the player
                // dictionary enumerates.
                Pawn pawn = _activePlayers[i];

                // Calculate position on circle
                Vector3 targetPosition = CalculateCirclePosition(centerPosition, i, playerCount);

                // Teleport using the existing teleport system
                pawn.SvTeleport(targetPosition, true, true);
            }

            Debug.Log($"[GetOffMiniGame] Teleported {playerCount} players to mini-game arena.");
        }

        private Vector3 GetTeleportPosition()
        {
            if (useTransform && teleportTarget != null)
                return teleportTarget.position;

            return teleportPosition;
        }

        /// <summary>
        /// Spreads players evenly by angle around the center at teleportRadius and keeps the
        /// center's height. Example: 4 players and radius 3 give a 90° step; index 0 lands at
        /// (cx+3, cy, cz), index 1 at (cx, cy, cz+3) and index 2 at (cx-3, cy, cz).
        /// </summary>
        private Vector3 CalculateCirclePosition(Vector3 center, int playerIndex, int totalPlayers)
        {
            // Calculate angle for this player (evenly distributed around circle)
            float angleStep = totalPlayers > 1 ? 360f / totalPlayers : 0f;
            float angle = angleStep * playerIndex * Mathf.Deg2Rad;

            // Calculate position on circle
            float x = center.x + teleportRadius * Mathf.Cos(angle);
            float z = center.z + teleportRadius * Mathf.Sin(angle);

            return new Vector3(x, center.y, z);
        }

        /// <summary>
        /// Needs a spawnTransform and at least one wave; without either, nothing spawns, not even
        /// the initial batch. Otherwise it clears the tracking list, spawns the initial batch at
        /// once and starts the wave loop.
        /// </summary>
        [Server]
        private void StartObjectSpawning()
        {
            if (!NetworkServer.active) return;

            if (spawnTransform == null)
            {
                Debug.LogWarning("[GetOffMiniGame] No spawn transform configured!");
                return;
            }

            if (spawnWaves == null || spawnWaves.Length == 0)
            {
                Debug.LogWarning("[GetOffMiniGame] No spawn waves configured!");
                return;
            }

            _spawnedObjects.Clear();

            // Spawn initial objects before the waves start
            SpawnInitialObjects();

            if (_objectSpawnCoroutine != null)
                StopCoroutine(_objectSpawnCoroutine);

            _objectSpawnCoroutine = StartCoroutine(SvObjectSpawnCoroutine());
        }

        [Server]
        private void SpawnInitialObjects()
        {
            if (!NetworkServer.active) return;

            if (initialSpawnObjects == null || initialSpawnObjects.Length == 0)
            {
                Debug.Log("[GetOffMiniGame] No initial spawn objects configured.");
                return;
            }

            // Example: min 3 and max 5 give 3, 4 or 5 picks; picks are with replacement, so one
            // prefab can appear several times.
            int count = Random.Range(minInitialSpawn, maxInitialSpawn + 1);

            for (int i = 0; i < count; i++)
            {
                int randomIndex = Random.Range(0, initialSpawnObjects.Length);
                GameObject prefab = initialSpawnObjects[randomIndex];

                if (prefab != null)
                {
                    SpawnObjectAtRandomPosition(prefab);
                }
            }

            // The logged count is the number of picks and includes any null entries that were
            // skipped.
            Debug.Log($"[GetOffMiniGame] Spawned {count} initial objects.");
        }

        /// <summary>
        /// Nulling the handle lets a later StartObjectSpawning skip stopping a coroutine that has
        /// already ended.
        /// </summary>
        [Server]
        private void StopObjectSpawning()
        {
            if (!NetworkServer.active) return;

            if (_objectSpawnCoroutine != null)
            {
                StopCoroutine(_objectSpawnCoroutine);
                _objectSpawnCoroutine = null;
            }
        }

        /// <summary>
        /// Waits first, then spawns, so the first wave appears one interval after play begins.
        /// Example with intervals 5, 4 and 3: waves fire about 5, 9 and 12 seconds in, then every 3
        /// seconds with the last wave's options until the state leaves Playing.
        /// </summary>
        private IEnumerator SvObjectSpawnCoroutine()
        {
            int waveIndex = 0;

            while (_state == State.Playing)
            {
                // If we have more waves, use the next one. Otherwise repeat the last one.
                SpawnWaveData currentWave = waveIndex < spawnWaves.Length ? spawnWaves[waveIndex] : spawnWaves[spawnWaves.Length - 1];

                yield return new WaitForSeconds(currentWave.interval);

                // Check again in case game ended while waiting
                if (_state != State.Playing)
                    break;

                // Past the last wave, waveIndex keeps growing; it then always selects the last
                // wave and otherwise only feeds the log.
                ExecuteSpawnWave(currentWave, waveIndex);

                waveIndex++;
            }

            _objectSpawnCoroutine = null;
        }

        /// <summary>
        /// One option is picked uniformly per wave, so an option with more prefabs is no more
        /// likely to be chosen; an empty wave or option spawns nothing, and the loop still moves on
        /// to the next wave.
        /// </summary>
        [Server]
        private void ExecuteSpawnWave(SpawnWaveData wave, int waveIndex)
        {
            if (!NetworkServer.active) return;

            if (wave.spawnOptions == null || wave.spawnOptions.Length == 0)
            {
                Debug.LogWarning($"[GetOffMiniGame] Wave {waveIndex}: No spawn options configured!");
                return;
            }

            // Pick a random option
            int optionIndex = Random.Range(0, wave.spawnOptions.Length);
            ObjectSpawnOption option = wave.spawnOptions[optionIndex];

            if (option.objectsToSpawn == null || option.objectsToSpawn.Length == 0)
            {
                Debug.LogWarning($"[GetOffMiniGame] Wave {waveIndex}: Selected option has no objects!");
                return;
            }

            // Spawn all objects in this option
            foreach (GameObject prefab in option.objectsToSpawn)
            {
                if (prefab != null)
                {
                    SpawnObjectAtRandomPosition(prefab);
                }
            }

            Debug.Log($"[GetOffMiniGame] Wave {waveIndex}: Spawned {option.objectsToSpawn.Length} object(s) from option {optionIndex}");
        }

        /// <summary>
        /// Picks a point in a horizontal disc of radius objectRadius around spawnTransform, raised
        /// by up to maxHeightOffset, spawns the prefab unrotated for all clients and records it for
        /// cleanup. Example: angle 90° and distance 2 give (sx, sy+h, sz+2).
        /// </summary>
        [Server]
        private void SpawnObjectAtRandomPosition(GameObject prefab)
        {
            if (!NetworkServer.active) return;
            if (prefab == null) return;

            // Random angle around the circle
            float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;

            // Random distance within radius
            float distance = Random.Range(0f, objectRadius);

            // Calculate position
            float x = spawnTransform.position.x + distance * Mathf.Cos(angle);
            float z = spawnTransform.position.z + distance * Mathf.Sin(angle);
            float y = spawnTransform.position.y + Random.Range(0f, maxHeightOffset);

            Vector3 spawnPosition = new Vector3(x, y, z);

            // Spawn the object
            GameObject spawnedObject = Instantiate(prefab, spawnPosition, Quaternion.identity);
            // Instantiate alone exists only on the server; NetworkServer.Spawn replicates the
            // object to clients, which needs a NetworkIdentity on the prefab.
            NetworkServer.Spawn(spawnedObject);

            _spawnedObjects.Add(spawnedObject);
        }

        /// <summary>
        /// Called after each elimination. One remaining player wins; if the list has emptied, the
        /// celebration still runs with no winner.
        /// </summary>
        [Server]
        private void CheckForWinner()
        {
            if (!NetworkServer.active) return;
            if (_state != State.Playing) return;

            if (_activePlayerNetIds.Count <= 1)
            {
                Pawn winner = _activePlayers.Count > 0 ? _activePlayers[0] : null;
                BeginCelebrateSequence(winner);
            }
        }

        /// <summary>
        /// Switching to Celebrating first stops the spawn loop and makes the elimination handler
        /// ignore events. The winner RPC and static event fire only when there is a winner, but the
        /// timed end always follows.
        /// </summary>
        [Server]
        private void BeginCelebrateSequence(Pawn winner)
        {
            if (!NetworkServer.active) return;

            Network_state = State.Celebrating;

            // Stop object spawning
            StopObjectSpawning();

            if (_celebrateCoroutine != null)
                StopCoroutine(_celebrateCoroutine);

            _celebrateCoroutine = StartCoroutine(SvCelebrateSequenceCoroutine(winner));

            // Notify clients
            if (winner != null)
            {
                RpcOnPlayerWon(winner.netId);
                OnPlayerWon?.Invoke(winner);
            }
        }

        /// <summary>
        /// After celebrateDuration seconds, hands off to EndMiniGame.
        /// </summary>
        private IEnumerator SvCelebrateSequenceCoroutine(Pawn winner)
        {
            yield return new WaitForSeconds(celebrateDuration);
            
            EndMiniGame();

            _celebrateCoroutine = null;
        }

        /// <summary>
        /// The VFX spawns only where the winner's identity exists on that client, and is parented
        /// to the winner so it follows them.
        /// </summary>
        [ClientRpc]
        private void RpcOnPlayerWon(uint winnerNetId)
        {
            // Play celebrate sfx
            if (Service.Get(out AudioManager audMgr))
            {
                audMgr.PlayEvent(celebrateSfx);
            }

            // Spawn celebrate VFX on the winner
            if (celebrateVfxPrefab != null && NetworkClient.spawned.TryGetValue(winnerNetId, out NetworkIdentity identity))
            {
                VfxManager.Instance.SpawnVfx(celebrateVfxPrefab, identity.transform.position, Quaternion.identity, identity.transform);
            }

            Debug.Log($"[GetOffMiniGame] Player won!");
        }

        /// <summary>
        /// Finished is set first so the wave loop's state check stops it; then spawned objects are
        /// destroyed, players return, and GameStarting is cleared so interaction works again. State
        /// goes back to Idle one second later, and during that second Finished also accepts a new
        /// start.
        /// </summary>
        [Server]
        private void EndMiniGame()
        {
            if (!NetworkServer.active) return;

            Network_state = State.Finished;

            // Stop spawning
            StopObjectSpawning();

            // Clean up spawned objects
            CleanupSpawnedObjects();

            // Teleport all players back to waiting room
            TeleportAllPlayersToHub();

            // Reset bool
            GameManager.Instance.GameStarting = false;

            RpcOnMiniGameEnded();

            // Auto-reset to idle after a delay
            StartCoroutine(ResetToIdleAfterDelay(1f));
        }

        /// <summary>
        /// Entries already destroyed elsewhere compare equal to null under Unity's object rules and
        /// are skipped.
        /// </summary>
        [Server]
        private void CleanupSpawnedObjects()
        {
            if (!NetworkServer.active) return;

            foreach (GameObject obj in _spawnedObjects)
            {
                if (obj != null)
                {
                    NetworkServer.Destroy(obj);
                }
            }
            _spawnedObjects.Clear();

            Debug.Log("[GetOffMiniGame] Cleaned up all spawned objects.");
        }

        /// <summary>
        /// Only the server writes the state back to Idle, which sends the idle prompt and idle loop
        /// to clients through the hook.
        /// </summary>
        private IEnumerator ResetToIdleAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);

            if (isServer)
                Network_state = State.Idle;
        }

        /// <summary>
        /// DungeonManager returns every player, not only those still active, and then both active
        /// lists are emptied.
        /// </summary>
        [Server]
        private void TeleportAllPlayersToHub()
        {
            if (!NetworkServer.active) return;

            DungeonManager.Instance.TeleportAllPlayersToWaitingRoom();

            // Clear the active player list since game has ended
            _activePlayerNetIds.Clear();
            _activePlayers.Clear();

            Debug.Log($"[GetOffMiniGame] Teleported all players back to waiting room.");
        }

        [ClientRpc]
        private void RpcOnMiniGameEnded()
        {
            if (Service.Get(out AudioManager audMgr))
            {
                audMgr.PlayEvent(teleportFinishedSfx);
            }
        }

        /// <summary>
        /// Runs on clients when the synced state changes, and by hand on the host when the
        /// countdown starts and on client start. Every state except Idle and Finished shows the
        /// activating prompt, and CanInteract blocks those states anyway; Finished shows the
        /// teleport prompt. Entering Timer also tells the game UI that the dungeon teleport has
        /// begun.
        /// </summary>
        private void OnStateChanged(State oldValue, State newValue)
        {
            switch (newValue)
            {
                case State.Idle:
                    interactStr = _interactActivateStr;
                    break;
                case State.Timer:
                    interactStr = _interactActivatingStr;
                    UIManager.Instance.uiGame.OnDungeonTeleportBegin();
                    break;
                case State.Activating:
                    interactStr = _interactActivatingStr;
                    break;
                case State.Playing:
                    interactStr = _interactActivatingStr; // Still show as inactive during play
                    break;
                case State.Celebrating:
                    interactStr = _interactActivatingStr;
                    break;
                case State.Finished:
                    interactStr = _interactTeleportStr;
                    break;
            }

            // Force the interact UI prompt to refresh its CanInteract states and string
            RefreshLocalInteractable();

            // Handle Audio & Visual effects based on state
            UpdateAudioForState(newValue);
            UpdateVfxForState(newValue);
        }

        /// <summary>
        /// Each loop instance is started on entering its states and otherwise stopped with a
        /// fade-out. The idle loop plays only in Idle; the activating and ready loops both play in
        /// Timer and Activating.
        /// </summary>
        private void UpdateAudioForState(State newState)
        {
            // Idle SFX
            if (newState == State.Idle)
            {
                _idleLoopInstance.start();
            }
            else
            {
                _idleLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
            }

            // Activating & Timer SFX
            if (newState == State.Timer || newState == State.Activating)
            {
                _activatingLoopInstance.start();
            }
            else
            {
                _activatingLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
            }

            // Mini-Game Ready SFX
            if (newState == State.Timer || newState == State.Activating)
            {
                _readyLoopInstance.start();
            }
            else
            {
                _readyLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
            }
        }

        /// <summary>
        /// The activating circle shows only during Timer, not during Activating; the ready circle
        /// and its object show only while Playing. Null references are skipped, so any effect can
        /// be left unassigned.
        /// </summary>
        private void UpdateVfxForState(State newState)
        {
            if (newState == State.Timer)
            {
                if (circleActivatingLoopVfx != null) circleActivatingLoopVfx.Play(true);
                if (circleActivatingLoopObj != null) circleActivatingLoopObj.SetActive(true);
            }
            else
            {
                if (circleActivatingLoopVfx != null) circleActivatingLoopVfx.Stop(true);
                if (circleActivatingLoopObj != null) circleActivatingLoopObj.SetActive(false);
            }

            if (newState == State.Playing)
            {
                if (circleReadyLoopVfx != null) circleReadyLoopVfx.Play(true);
            }
            else
            {
                if (circleReadyLoopVfx != null) circleReadyLoopVfx.Stop(true);
            }

            if (circleReadyLoopObj != null) circleReadyLoopObj.SetActive(newState == State.Playing);
        }

        /// <summary>
        /// Pushes each new countdown value to the dungeon timer UI; the host also calls it directly
        /// after each tick.
        /// </summary>
        private void OnTimerSecondsLeftChanged(int oldValue, int newValue)
        {
            UIManager.Instance.uiGame.OnDungeonTimerChanged(newValue);
        }

        /// <summary>
        /// Handles that were never created are not valid and are skipped; valid ones are faded out
        /// and then released.
        /// </summary>
        private void StopAllAudioInstances()
        {
            if (_idleLoopInstance.isValid()) { _idleLoopInstance.stop(STOP_MODE.ALLOWFADEOUT); _idleLoopInstance.release(); }
            if (_activatingLoopInstance.isValid()) { _activatingLoopInstance.stop(STOP_MODE.ALLOWFADEOUT); _activatingLoopInstance.release(); }
            if (_readyLoopInstance.isValid()) { _readyLoopInstance.stop(STOP_MODE.ALLOWFADEOUT); _readyLoopInstance.release(); }
        }

        /// <summary>
        /// States run in declaration order and then return to Idle; only Idle and Finished accept a
        /// start.
        /// </summary>
        private enum State
        {
            Idle,           // Waiting to be started
            Timer,          // Timer is counting down
            Activating,     // Effects playing, about to teleport
            Playing,        // Players are in the arena, objects spawning
            Celebrating,    // Winner found, celebrating
            Finished        // Game over
        }
    }
}
