/*
 * Runs a networked teleport circle through four states: Idle, Timer, Activating and Finished.
 * Interacting in Idle starts a server-side countdown that decrements a synced seconds value once
 * per second. When the countdown ends, the circle moves to Activating and asks for a dungeon to be
 * generated; the server and every client then wait until the dungeon reports Ready. In Finished,
 * all players are teleported; a later interaction teleports only the player who interacted. Each
 * state change reaches clients through the synced state hook, which switches the interact prompt,
 * the looping FMOD sounds and the particle effects.
 */
using System;
using System.Collections;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class TeleportDungeonCircle : Interactable
    {
        [Header("Config")]
        [SerializeField] private float timerDuration = 10f;
        [SerializeField] private float minWaitTime = 2f;
        /// <summary>
        /// Delay at the start of both the activating and the teleport coroutines, after the
        /// round-starting UI call and before any dungeon or teleport request.
        /// </summary>
        [SerializeField] private float teleportWaitTime = 0.5f;
        [SerializeField] private string interactActivateKey;
        [SerializeField] private string interactActivatingKey;
        [SerializeField] private string interactTeleportKey;

        [Header("SFX")]
        [SerializeField] private EventReference idleLoopSfx;
        [SerializeField] private EventReference activateSfx;
        [SerializeField] private EventReference activatingLoop1Sfx;
        [SerializeField] private EventReference activatingLoop2Sfx;
        [SerializeField] private EventReference readyLoopSfx;
        [SerializeField] private EventReference teleportStartSfx;
        [SerializeField] private EventReference teleportFinishedSfx;

        [Header("VFX")]
        [SerializeField] private GameObject circleActivatingLoopObj;
        [SerializeField] private ParticleSystem circleActivatingLoopVfx;
        [SerializeField] private ParticleSystem finishedVfx;
        [SerializeField] private ParticleSystem circleReadyLoopVfx;
        [SerializeField] private GameObject circleReadyLoopObj;

        /// <summary>
        /// Handles to running coroutines are kept so that a restart stops the old copy first. A
        /// non-null teleportCoroutine also blocks CanInteract.
        /// </summary>
        protected Coroutine timerCoroutine;
        protected Coroutine activatingCoroutine;
        protected Coroutine teleportCoroutine;

        /// <summary>
        /// Changed only by server code paths. On clients the hook updates the prompt, sounds and
        /// effects.
        /// </summary>
        [SyncVar(hook = nameof(OnStateChanged))]
        private State state = State.Idle;

        /// <summary>
        /// Counts down from timerDuration to zero. The hook only forwards the new value to the game
        /// UI.
        /// </summary>
        [SyncVar(hook = nameof(OnTimerSecondsLeftChanged))]
        private int timerSecondsLeft;


        /// <summary>
        /// Created once in OnStartClient and then started or stopped by OnStateChanged, so each
        /// loop sound is reused across states rather than recreated.
        /// </summary>
        private EventInstance _idleLoopInstance;
        private EventInstance _activatingLoop1Instance;
        private EventInstance _activatingLoop2Instance;
        private EventInstance _readyLoopInstance;


        private string _interactActivateStr;
        private string _interactActivatingStr;
        private string _interactTeleportStr;

        /// <summary>
        /// Static and raised only inside BeginTimerSequence, which is reached from server-side
        /// interaction, so subscribers hear it on the server.
        /// </summary>
        public static event Action OnBeginTimerSequenceEvent;

        protected override void Awake()
        {
            base.Awake();
            circleActivatingLoopObj.SetActive(false);
            GameManager.OnRoundFinishedAction += OnRoundFinished;
            // The current translator is applied at once, so the prompt strings exist before the
            // first state hook reads them.
            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged += OnLanguageChanged;
                OnLanguageChanged(localisationManager.CurrentTranslator);
            }
        }

        /// <summary>
        /// Stops and releases each loop instance that was created, and unsubscribes from the static
        /// round event so a destroyed circle is not called later.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (_idleLoopInstance.isValid())
            {
                _idleLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _idleLoopInstance.release();
            }
            if (_activatingLoop1Instance.isValid())
            {
                _activatingLoop1Instance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _activatingLoop1Instance.release();
            }
            if (_activatingLoop2Instance.isValid())
            {
                _activatingLoop2Instance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _activatingLoop2Instance.release();
            }
            if (_readyLoopInstance.isValid())
            {
                _readyLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _readyLoopInstance.release();
            }
            
            GameManager.OnRoundFinishedAction -= OnRoundFinished;

            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged -= OnLanguageChanged;
            }
        }

        private void OnLanguageChanged(Translator translator)
        {
            _interactActivateStr = translator.Translate(interactActivateKey);
            _interactActivatingStr = translator.Translate(interactActivatingKey);
            _interactTeleportStr = translator.Translate(interactTeleportKey);
        }

        /// <summary>
        /// The loops are created on every client, including a host. The idle and two activating
        /// loops are attached to this transform; the ready loop is created without one.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();

            if (Service.Get(out AudioManager audioManager))
            {
                _idleLoopInstance = audioManager.PlayLoopingEvent(idleLoopSfx, default, 1f, true, transform);
                _activatingLoop1Instance = audioManager.PlayLoopingEvent(activatingLoop1Sfx, default, 1f, true, transform);
                _activatingLoop2Instance = audioManager.PlayLoopingEvent(activatingLoop2Sfx, default, 1f, true, transform);
                _readyLoopInstance = audioManager.PlayLoopingEvent(readyLoopSfx, default, 1f, false);
            }

            // The hook runs here so a newly started client in Idle gets the idle prompt and the
            // idle loop running.
            if (state == State.Idle)
            {
                OnStateChanged(State.Idle, State.Idle);
            }
        }

        /// <summary>
        /// Refuses interaction while counting down or activating, while a local teleport coroutine
        /// is running, while the game is starting, and outside the Lobby and Dungeon game states.
        /// Only then does the base check decide.
        /// </summary>
        public override bool CanInteract(NetworkIdentity identity)
        {
            if (state == State.Timer || state == State.Activating)
            {
                return false;
            }

            if (teleportCoroutine != null)
            {
                return false;
            }

            if (GameManager.Instance.GameStarting)
            {
                return false;
            }

            if (GameManager.Instance.CurrentGameState != GameManager.GameState.Lobby &&
                GameManager.Instance.CurrentGameState != GameManager.GameState.Dungeon)
            {
                return false;
            }

            return base.CanInteract(identity);
        }

        public override void Interact(NetworkIdentity identity)
        {
            if (!CanInteract(identity))
            {
                return;
            }

            base.Interact(identity);

            // A pure client forwards the request to the server. A server or host handles it
            // directly.
            if (isServer == false)
            {
                CmdOnInteract(identity);
            }
            else
            {
                OnInteract(identity);
            }
        }


        /// <summary>
        /// Any client may call this command, so it goes on only when the identity passed belongs to
        /// the calling connection. That stops a client from interacting on behalf of another
        /// player's object.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdOnInteract(NetworkIdentity identity, NetworkConnectionToClient sender = null)
        {
            if (identity == null || sender == null || identity.connectionToClient != sender)
            {
                return;
            }

            OnInteract(identity);
        }

        /// <summary>
        /// Idle starts the countdown and Finished teleports the interacting player. Timer and
        /// Activating fall through and do nothing.
        /// </summary>
        [Server]
        private void OnInteract(NetworkIdentity identity)
        {
            if (state == State.Idle)
            {
                BeginTimerSequence(identity);
                return;
            }

            if (state == State.Finished)
            {
                BeginTeleportSequence(identity);
            }
        }

        private void BeginTimerSequence(NetworkIdentity identity)
        {
            // Checked again here because the command path reaches this point without the
            // client-side check.
            if (!CanInteract(identity))
            {
                return;
            }

            // Setting GameStarting makes CanInteract refuse further starts until activation
            // finishes or times out.
            GameManager.Instance.GameStarting = true;
            state = State.Timer;

            // The hook is run directly when this server is also a client, so the host's own prompt
            // and effects switch to Timer.
            if (isClient)
            {
                OnStateChanged(state, state);
            }

            if (timerCoroutine != null)
            {
                StopCoroutine(timerCoroutine);
            }
            timerCoroutine = StartCoroutine(SvTimerSequenceCoroutine());
            RpcBeginTimerSequence();
            OnBeginTimerSequenceEvent?.Invoke();
        }

        /// <summary>
        /// With timerDuration 3, timerSecondsLeft goes 3, then 2, 1 and 0 at one-second steps. The
        /// loop exits at 0, and activation begins about three seconds after the start.
        /// </summary>
        private IEnumerator SvTimerSequenceCoroutine()
        {
            WaitForSeconds wait = new WaitForSeconds(1f);
            timerSecondsLeft = (int) timerDuration;

            while (timerSecondsLeft > 0)
            {
                yield return wait;
                timerSecondsLeft = timerSecondsLeft - 1;

                // A host runs the hook itself. The old value passed is unused because the hook
                // reads only the new one.
                if (isClient)
                {
                    OnTimerSecondsLeftChanged(0, timerSecondsLeft);
                }
            }

            SvOnTimerFinished();
        }

        private void SvOnTimerFinished()
        {
            // Also set inside BeginActivatingSequence, so either path leaves the circle in
            // Activating before the coroutine starts.
            state = State.Activating;
            BeginActivatingSequence();
        }


        [ClientRpc]
        void RpcBeginTimerSequence()
        {
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(activateSfx, transform.position, 1f, true);
            }
        }


        private void BeginActivatingSequence()
        {
            state = State.Activating;

            if (activatingCoroutine != null)
            {
                StopCoroutine(activatingCoroutine);
            }
            activatingCoroutine = StartCoroutine(ActivatingSequenceCoroutine());

            RpcBeginActivatingSequence();
        }

        /// <summary>
        /// Runs on the server and, through RpcBeginActivatingSequence, on each pure client. Only
        /// the server requests generation and completes the sequence; clients just wait alongside
        /// it.
        /// </summary>
        private IEnumerator ActivatingSequenceCoroutine()
        {
            UIManager.Instance.uiGame.OnRoundStarting(false);

            yield return new WaitForSeconds(teleportWaitTime);

            // The request is passed -1 as its seed argument.
            if (isServer)
            {
                DungeonManager.Instance.HandleGenerateWithSeedRequested(-1);
            }

            yield return new WaitForSeconds(minWaitTime);

            // Polls once per frame until the dungeon is Ready or 60 seconds have passed since
            // polling began, which comes after the two fixed waits.
            float timeout = 60f;
            float startTime = Time.time;

            while (DungeonManager.Instance.CurrentDungeonState != DungeonManager.DungeonState.Ready && Time.time - startTime < timeout)
            {
                yield return null;
            }

            if (DungeonManager.Instance.CurrentDungeonState != DungeonManager.DungeonState.Ready)
            {
                Debug.LogError($"[TeleportDungeonCircle] Timeout waiting for dungeon to be ready! Current state: {DungeonManager.Instance.CurrentDungeonState}");
                // On timeout the server returns to Idle, and every peer clears GameStarting so the
                // circle can be used again.
                if (isServer)
                {
                    state = State.Idle;
                }
                GameManager.Instance.GameStarting = false;
                yield break;
            }

            if (isServer)
            {
                SvOnActivatingFinished();
            }

            activatingCoroutine = null;
        }

        /// <summary>
        /// Finishing clears GameStarting and starts a teleport with no player, so the teleport
        /// sequence acts on all players rather than one.
        /// </summary>
        private void SvOnActivatingFinished()
        {
            state = State.Finished;
            GameManager.Instance.GameStarting = false;

            if (teleportCoroutine != null)
            {
                StopCoroutine(teleportCoroutine);
            }
            teleportCoroutine = StartCoroutine(TeleportSequenceCoroutine());

            RpcBeginTeleportSequence();
        }

        [ClientRpc]
        void RpcBeginActivatingSequence()
        {
            finishedVfx.Play(true);

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(teleportStartSfx, default, 1f, true);
            }

            // A host already started this coroutine in BeginActivatingSequence, so only pure
            // clients start their own copy here.
            if (isServer == false)
            {
                if (activatingCoroutine != null)
                {
                    StopCoroutine(activatingCoroutine);
                }
                activatingCoroutine = StartCoroutine(ActivatingSequenceCoroutine());
            }
        }

        private void BeginTeleportSequence(NetworkIdentity identity)
        {
            if (teleportCoroutine != null)
            {
                StopCoroutine(teleportCoroutine);
            }
            teleportCoroutine = StartCoroutine(TeleportSequenceCoroutine(identity));
            RpcBeginTeleportSequence();
        }

        /// <summary>
        /// With a null identity, the teleport targets every player; with an identity, only that
        /// player's Pawn. If no round is active, the server requests play instead, and every peer
        /// waits until RoundActive becomes true.
        /// </summary>
        private IEnumerator TeleportSequenceCoroutine(NetworkIdentity identity = null)
        {
            UIManager.Instance.uiGame.OnRoundStarting(false);
            yield return new WaitForSeconds(teleportWaitTime);

            if (!GameManager.Instance.RoundActive)
            {
                if (isServer)
                {
                    DungeonManager.Instance.HandlePlayRequested();
                }

                // Clients also wait here, so the finishing sound plays only after the round is
                // active.
                yield return new WaitUntil(() => GameManager.Instance.RoundActive);
            }
            else
            {
                // Server-only teleport calls. Clients running this copy only update the UI.
                if (isServer)
                {
                    if (identity != null)
                    {
                        DungeonManager.Instance.TeleportPlayerToDungeonStart(identity.GetComponent<Pawn>());
                    }
                    else
                    {
                        DungeonManager.Instance.TeleportAllPlayersToDungeonStart();
                    }
                }
                
                UIManager.Instance.uiGame.OnRoundStart();
            }
            
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(teleportFinishedSfx, default, 1f, false, null, true);
            }

            teleportCoroutine = null;
        }

        [ClientRpc]
        void RpcBeginTeleportSequence()
        {
            // Pure clients run a copy without an identity, so their server-gated steps are skipped
            // and only UI and sound run. Their own teleportCoroutine then also blocks local
            // interaction until it ends.
            if (isServer == false)
            {
                if (teleportCoroutine != null)
                {
                    StopCoroutine(teleportCoroutine);
                }
                teleportCoroutine = StartCoroutine(TeleportSequenceCoroutine());
            }
        }

        /// <summary>
        /// Stops any countdown and hides the activating effect on every peer. Only the server
        /// resets the synced state to Idle, which the hook then spreads to clients.
        /// </summary>
        private void OnRoundFinished()
        {
            if (timerCoroutine != null)
            {
                StopCoroutine(timerCoroutine);
                timerCoroutine = null;
            }

            circleActivatingLoopVfx.Stop(true);
            circleActivatingLoopObj.SetActive(false);

            if (isServer)
            {
                state = State.Idle;
            }
        }


        /// <summary>
        /// Picks the prompt for the new state, then sets each sound and effect from the new value
        /// alone, so the old value is never read.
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
                case State.Finished:
                    interactStr = _interactTeleportStr;
                    // The teleport-ready UI is shown only when no round is running yet.
                    if (!GameManager.Instance.RoundActive)
                    {
                        UIManager.Instance.uiGame.OnDungeonTeleportReady();
                    }
                    break;
            }

            RefreshLocalInteractable();

            // The idle loop plays only in Idle.
            if (newValue == State.Idle)
            {
                _idleLoopInstance.start();
            }
            else
            {
                _idleLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            }
            
            if (newValue == State.Timer)
            {
                circleActivatingLoopVfx.Play(true);
                circleActivatingLoopObj.SetActive(true);
            }
            else
            {
                circleActivatingLoopVfx.Stop(true);
                circleActivatingLoopObj.SetActive(false);
            }

            // Both activating loops keep playing through Timer, Activating and Finished, and stop
            // only on return to Idle.
            if (newValue == State.Timer || newValue == State.Activating || newValue == State.Finished)
            {
                _activatingLoop1Instance.start();
                _activatingLoop2Instance.start();
            }
            else
            {
                _activatingLoop1Instance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _activatingLoop2Instance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            }

            // The loop stored as the ready loop plays during Timer and Activating and stops in
            // Finished and Idle.
            if (newValue == State.Timer || newValue == State.Activating)
            {
                _readyLoopInstance.start();
            }
            else
            {
                _readyLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            }

            if (newValue == State.Finished)
            {
                circleReadyLoopVfx.Play(true);
            }
            else
            {
                circleReadyLoopVfx.Stop(true);
            }
            // The ready-loop object is shown only in Finished, together with its particle system.
            circleReadyLoopObj.SetActive(newValue == State.Finished);
        }

        /// <summary>
        /// Passes the remaining seconds straight to the game UI for display.
        /// </summary>
        private void OnTimerSecondsLeftChanged(int oldValue, int newValue)
        {
            UIManager.Instance.uiGame.OnDungeonTimerChanged(newValue);
        }

        private enum State
        {
            Idle,
            Timer,
            Activating,
            Finished,
        }
    }
}
