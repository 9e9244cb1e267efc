/*
 * Runs the networked game session: the server owns game state, round timer, score, quota, gold,
 * alert meter and hub key as Mirror SyncVars, whose hooks push changes into UI and audio.
 * SvStartRound begins a round, FixedUpdate ticks it through TickGameLoop while the dungeon is
 * playing, and TryEndRound arms a grace countdown whose expiry in TickGameLoop calls SvEndRound.
 * After a delay SvRoundFinish resets players, then either returns to the lobby and saves or hands
 * the last round to AstralPlaneManager. Spawn, death, extraction and disconnect handlers feed
 * TryEndRound, and SvResetGameState and RestoreGameData set quota progress.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using global::Utilities;
using Mirror;
using Pooling;
using UnityEngine;

namespace ZALVIFEN
{
	/// <summary>
	/// Implements IPreAwake so the singleton and prefab pool are set up in PreAwake rather than
	/// Awake; ILocalised is satisfied by a Localise with an empty body.
	/// </summary>
	public class GameManager : NetworkBehaviour, ILocalised, IPreAwake
	{
		/// <summary>
		/// Clients run OnGameStateChanged when this changes. OnStartClient also calls that hook
		/// once by hand, so a client that joins mid-session sets music and UI for the state it
		/// receives.
		/// </summary>
		[SyncVar(hook = nameof(OnGameStateChanged))]
		private GameState currentGameState;
		public GameState CurrentGameState => currentGameState;
		/// <summary>
		/// Looked up on each access, so it follows the current UIManager. It is null when
		/// UIManager.Instance is null, and TargetShowItemDroppedMessage is the one caller here that
		/// checks for that.
		/// </summary>
		private UIGame uiGame => UIManager.Instance?.uiGame;

		public string PhotonRegion => photonRegion;
		public string VoiceRoomId => voiceRoomId;

		/// <summary>
		/// Highest index of AlertLevel, which is Danger. alertMeter is clamped to 0..3 and floored
		/// into AlertLevel, so 2.99 reads as Alerted and only exactly 3 reads as Danger.
		/// </summary>
		public const int MaxAlertLevel = 3;

		public enum GameState
		{
			Lobby, Dungeon, AstralPlane
		}

		/// <summary>
		/// CurrentAlertLevel casts the floored meter to these members by their values 0 to 3, so
		/// inserting or reordering members shifts every threshold.
		/// </summary>
		public enum AlertLevel
		{
			Normal, Suspicious, Alerted, Danger
		}

		// events
		public static event System.Action<int> OnPlayerConnected;
		/// <summary>
		/// These player events are raised only from server-side methods here
		/// (NotifyPlayerConnected, NotifyPlayerDisconnected, NotifyPlayerSpawned,
		/// HandlePlayerDeath, HandlePlayerExtracted), so subscribers on a pure client do not hear
		/// them.
		/// </summary>
		public static event System.Action<int> OnPlayerDisconnected;
		public static event System.Action<Pawn> OnPlayerSpawned;
		public static event System.Action<Pawn> OnPlayerDeath;
		public static event System.Action<Pawn> OnPlayerExtracted;

		public static event System.Action OnGameStateChangedAction;
		public static event System.Action OnTotalScoreChangedAction;
		public static event System.Action OnRoundScoreReachedChangedAction;
		public static event System.Action OnRoundScoreModified;
		/// <summary>
		/// Receives the unclamped sum of the time and chaos meters, which can sit above
		/// MaxAlertLevel or below zero while alertMeter itself is clamped.
		/// </summary>
		public static event System.Action<float> SvOnAlertLevelMeterChanged;
		/// <summary>
		/// Raised with (previous, current) when the floored level changes. SvStartRound also raises
		/// it with the same level twice so that listeners recompute when a round begins.
		/// </summary>
		public static event System.Action<AlertLevel, AlertLevel> SvOnAlertLevelChanged;
		/// <summary>
		/// Raised on the server in SvEndRound, before the finish delay starts.
		/// </summary>
		public static event System.Action OnRoundEndedAction;
		/// <summary>
		/// Raised on the server in SvRoundFinish and on non-host clients in RpcOnRoundFinished, so
		/// each machine gets it once per finished round.
		/// </summary>
		public static event System.Action OnRoundFinishedAction;
		/// <summary>
		/// Follows the same pattern as OnRoundFinishedAction: RestartGame raises it on the server
		/// and RpcOnRestartGame raises it on the other clients.
		/// </summary>
		public static event System.Action OnGameRestarted;
		/// <summary>
		/// An instance delegate, not a static one. The server invokes it at the end of the frame
		/// from DelayedGameOverAction, and non-host clients invoke it from RpcExecuteGameOver.
		/// </summary>
		public System.Action OnGameOverAction;
		/// <summary>
		/// These are plain delegate fields rather than events, so outside code may invoke or
		/// reassign them. None is invoked in this class; Awake subscribes
		/// OnPlayerDisconnectedMessage to ClOnPlayerDisconnected.
		/// </summary>
		public static System.Action<Pawn> OnPlayerRevived;
		public static System.Action<Pawn, uint /* attackerNetId */> OnPlayerKilled;
		public static System.Action<int> ClOnPlayerConnected;
		public static System.Action<int> ClOnPlayerDisconnected;
		public static System.Action<int, string> ClOnPlayerNameChanged;
		public static System.Action<bool, int> ClOnPlayerSpectatorChanged;

		public Dictionary<int, Pawn> playersByActorId = new();
		/// <summary>
		/// Filled outside this class and read for end-of-round checks, penalties, costume choice,
		/// kicks and chat sender lookup. RequestKickPlayer looks players up here by net id. Entries
		/// can be null, which TryEndRound, SvEndRound and ResetAllPlayers test for.
		/// </summary>
		public Dictionary<int, Pawn> playersByPlayerId = new();

		#region Inspector

		/// <summary>
		/// demoMode feeds RestartGame, which passes reachedQuota &amp;&amp; !DemoMode. In demo mode
		/// every restart therefore takes the reset path: first quota, zero gold and a locked hub
		/// key.
		/// </summary>
		[Header("Game Settings")]
		[SerializeField] private bool demoMode = false;
		/// <summary>
		/// IsLastRound is currentRound &gt;= roundsToQuota. With 3, the third SvStartRound makes
		/// currentRound 3, and when that round finishes the game goes to the Astral Plane instead
		/// of the lobby.
		/// </summary>
		[Tooltip("How many rounds to meet quota")]
		[SerializeField, Min(1)]
		private int roundsToQuota = 3;
		/// <summary>
		/// Used as the goal only in the fallbacks of SvResetGameState and RestoreGameData, where
		/// manualQuotaGoals has no entries.
		/// </summary>
		[Tooltip("How much score to meet quota (legacy - used as fallback)")]
		[SerializeField, Min(1)]
		private int quotaScoreGoal = 1000;
		/// <summary>
		/// Indexed by quotaSessionsCompleted: session 0 uses the first entry. Once the count
		/// reaches the array length, the goal is grown by sessionQuotaMultiplier instead.
		/// </summary>
		[Tooltip("Manually set quota goals for the first 5 sessions. After the 5th session, uses sessionQuotaMultiplier system.")]
		[SerializeField]
		private int[] manualQuotaGoals = { 1300, 1690, 2197, 2856, 3713 };
		/// <summary>
		/// Past the table, each success multiplies the current goal and rounds it: 3713 × 1.3 =
		/// 4826.9, which becomes 4827.
		/// </summary>
		[Tooltip("How much to increase quota by per each successful session after the first 5 manual quotas, multiplicity")]
		[SerializeField, Min(1f)]
		private float sessionQuotaMultiplier = 1.3f;
		[Tooltip("Amount of gold the player will gain for completing quota, no matter by how much.")]
		[SerializeField, Min(1)]
		private int baseGoldReward = 5;
		[Tooltip("Amount of gold gained for every X score, where X is the variable below this.")]
		[SerializeField, Min(1)]
		private int goldRewardPerScore = 1;
		[Tooltip("Amount of extra score needed to reward X gold, where X is the variable above this.")]
		[SerializeField, Min(1)]
		private int scorePerGoldReward = 100;
		/// <summary>
		/// Chooses how SvEndRound computes the per-player penalty. The percentage is taken of
		/// totalScore, not roundScore, and the penalty is added once for each counted player who is
		/// dead or not extracted.
		/// </summary>
		[Tooltip("Whether score should be deducted by a percentage of score, or a flat amount.")]
		[SerializeField]
		private bool deathPenaltyPercentageBased = true;
		[Tooltip("How much score to lose for each dead player at round end, flat value.")]
		[SerializeField, Min(1)]
		private int deathPenaltyFlat = 100;
		[Tooltip("How much percentage of score to lose for each dead player at round end.")]
		[SerializeField, Range(0f, 1f)]
		private float deathPenaltyPercent = 0.1f;
		[Tooltip("If pawn falls below this Y position, they will be respawned at their last grounded position.")]
		[SerializeField] public float minimumPawnYPosition = -500f;

		[Header("Prefab Pooling")]
		[SerializeField] Pooling.PrefabPoolLibrary prefabLibrary;

		/// <summary>
		/// roundDurationEnabled is a SyncVar whose hook shows or hides the timer UI. When it is
		/// false, TickGameLoop never calls OnRoundTimerEnded, so the ghost is not spawned by time.
		/// </summary>
		[Header("Round Settings")]
		[SyncVar(hook = nameof(OnRoundDurationEnabledChanged))]
		[SerializeField] public bool roundDurationEnabled = true;
		/// <summary>
		/// Also the divisor for the alert curve's input in TickAlertMeterLoop, and the base for
		/// RoundTimeLeft and SetRoundTimeLeft.
		/// </summary>
		[Tooltip("Round time duration in seconds.")]
		[SerializeField, TimeFormat, Min(0)]
		public int baseRoundDuration;   // public currently for debugging purposes

		/// <summary>
		/// SvEndRound waits this long before applying the penalty and calling SvRoundFinish, while
		/// clients show the round-end screen.
		/// </summary>
		[Tooltip("Delay to wait when round is finished to go back to lobby (after grace period if applicable)")]
		[SerializeField, Min(0)] public float roundFinishedWaitDuration = 1f;
		/// <summary>
		/// TryEndRound arms gracePeriodTimer with this value, TickGameLoop counts it down, and
		/// HandlePlayerRevived cancels it.
		/// </summary>
		[Tooltip("When all players die, wait this long for a revive before ending the round")]
		[SerializeField, Min(0)] public float gracePeriodDuration = 2f;
		[Tooltip("Prevent objects from destroying for this duration after round start, used to prevent unintended physics collisions when spawning props")]
		[SerializeField, Min(0)] public float roundSafePhysDestroyTime = 1f;
		[Tooltip("When meter increases, prevent decreasing by time until this cooldown duration")]
		[SerializeField] private float chaosAlertMeterCooldownOnIncrease = 5f;
		[Tooltip("Rate at which to decrease alert level meter")]
		[SerializeField] private float chaosAlertMeterDecreaseUpdateRate = 2f;
		[Tooltip("Amount to decrease alert level meter per second. Scales with meter decrease update rate value")]
		[SerializeField] private float chaosAlertDecreaseAmountPerSecond = 0.01f;
		/// <summary>
		/// Seconds without any ModifyChaosAlertMeter call before UpdateChaosAlertCooldown clears
		/// the block on smaller or equal increases.
		/// </summary>
		[Tooltip("Timeout for check to skip any lower recent alerts, to avoid spamming alerts repeatedly")]
		[SerializeField, Min(0f)] private float recentChaosAlertIncreaseTimeout = 20f;

		/// <summary>
		/// The curve is sampled at elapsed/baseRoundDuration, which is 0 at round start and 1 when
		/// the timer ends, and its output is scaled by MaxAlertLevel.
		/// </summary>
		[Header("Alert Level Settings")]
		[Tooltip("Alert level will be set based on round duration from this curve, plus any alert from chaos")]
		[SerializeField] private AnimationCurve alertMeterByRoundDurationCurve;

		public int CurrentQuotaScoreGoal => currentQuotaScoreGoal;
		/// <summary>
		/// Shares OnTotalScoreChanged with totalScore because the score display needs both values,
		/// so a change to either one refreshes it.
		/// </summary>
		[SyncVar(hook = nameof(OnTotalScoreChanged))]
		private int currentQuotaScoreGoal;

		public int BaseQuotaScoreGoal => quotaScoreGoal;
		public float ScoreIncreaseMult => sessionQuotaMultiplier;
		/// <summary>
		/// Negative once the goal is exceeded; GetGoldRewardBasedOnScore negates it to get the
		/// surplus.
		/// </summary>
		public int RemainingScoreToQuota => CurrentQuotaScoreGoal - TotalScore;
		public int TotalScore => totalScore;
		[SyncVar(hook = nameof(OnTotalScoreChanged))]
		private int totalScore;
		public int RoundScore => roundScore;
		[SyncVar(hook = nameof(OnRoundScoreChanged))]
		private int roundScore;

		public int RoundMaxScore => roundMaxScore;
		/// <summary>
		/// Target for roundScore: ModifyRoundScore sets roundScoreReached when roundScore reaches
		/// this value.
		/// </summary>
		[SyncVar(hook = nameof(OnRoundMaxScoreChanged))]
		private int roundMaxScore;

		public int CurrentRound => currentRound;
		[SyncVar(hook = nameof(OnCurrentRoundChanged))]
		private int currentRound;

		public int TotalRoundsPlayed => totalRoundsPlayed;
		[SyncVar] private int totalRoundsPlayed;

		public int QuotaSessionsCompleted => quotaSessionsCompleted;
		[SyncVar] private int quotaSessionsCompleted;

		public int RoundsLeft => roundsToQuota - currentRound;
		public int RoundsQuota => roundsToQuota;
		public bool IsLastRound => currentRound >= roundsToQuota;
		public bool IsQuotaMet => totalScore >= currentQuotaScoreGoal;

		/// <summary>
		/// RoundStartedTime is a plain property set in SvStartRound on the server, so this window
		/// measures round start there. On a client that never ran SvStartRound it compares against
		/// 0.
		/// </summary>
		public bool SafePhysDestroy => (Time.time - RoundStartedTime < roundSafePhysDestroyTime);

		public float RoundStartedTime { get; private set; }
		public float ElapsedRoundTime => roundTimeElapsed;
		public float RoundTimeLeft => Mathf.Max(0f, baseRoundDuration - roundTimeElapsed);
		public bool RoundTasksCompleted => roundScoreReached;
		/// <summary>
		/// Has no hook. The server advances it each fixed step, and clients read the synced value
		/// when they need it.
		/// </summary>
		[SyncVar]
		private float roundTimeElapsed;
		[SyncVar(hook = nameof(OnRoundScoreReachedChanged))]
		private bool roundScoreReached;

		// progress displays
		[System.NonSerialized, SyncVar(hook = nameof(OnExtractionTimerSecondsChanged))]
		public int extractionTimerSeconds;

		public int NetworkextractionTimerSeconds
		{
			get => extractionTimerSeconds;
			set => extractionTimerSeconds = value;
		}

		public int Gold => gold;
		[SyncVar(hook = nameof(OnGoldChanged))]
		private int gold;

		public float AlertLevelMeter => alertMeter;
		/// <summary>
		/// Clamped to 0..MaxAlertLevel in InternalSetAlertMeter; its hook passes the value to the
		/// alert UI on clients.
		/// </summary>
		[SyncVar(hook = nameof(OnAlertMeterChanged))]
		private float alertMeter;
		/// <summary>
		/// Floors the meter: 1.7 gives Suspicious and 2.0 gives Alerted.
		/// </summary>
		public AlertLevel CurrentAlertLevel => (AlertLevel)Mathf.FloorToInt(alertMeter);
		/// <summary>
		/// Server-side only and not synced; clients see only the clamped sum in alertMeter.
		/// </summary>
		private float timeAlertMeter;
		private float chaosAlertMeter;
		public float ChaosAlertMeter => chaosAlertMeter;
		public float TimeAlertMeter => timeAlertMeter;
		private float chaosAlertIncreasedCdTimer;
		private float chaosAlertDecreaseTimer;
		/// <summary>
		/// Size of the largest accepted chaos increase in the current window. ModifyChaosAlertMeter
		/// ignores deltas that are not larger than it until UpdateChaosAlertCooldown resets it to
		/// 0.
		/// </summary>
		private float latestHighestChaosAlertIncrease;
		/// <summary>
		/// Time.time of the last chaos call; 0 means no window is open.
		/// </summary>
		private float lastChaosAlertTime;

		public bool UnlockedHubKey => unlockedHubKey;
		[SyncVar(hook = nameof(OnUnlockedHubKeyChanged))]
		private bool unlockedHubKey;

		[SyncVar] private string photonRegion;
		[SyncVar] private string voiceRoomId;

		/// <summary>
		/// Positive while the grace countdown runs after everyone is dead or extracted; 0 means the
		/// countdown is idle.
		/// </summary>
		private float gracePeriodTimer;

		[Header("References")]
		[SerializeField] public SerializedBounds hubBounds;
		[SerializeField] public HubBasementController hubBasementController;
		[SerializeField] public LostItemsTracker lostItemsTracker;
		[SerializeField] private HubPropsPersistence _hubPropsPersistence;
		[SerializeField] private ChaosVFX.Configuration ChaosVfxConfiguration;
		[SerializeField] private Transform ChaosVfxParent;

		[Header("Prefabs")]
		[SerializeField] private NetworkIdentity ghostNpc;
		[SerializeField] private GameObject eventPrefab;
		[SerializeField] public NetworkIdentity[] propDestroyGibsSyncPrefab;

		#endregion

		private bool extractionCompleted = false;
		/// <summary> Cached player count that died </summary>
		private int gameEndDeadPlayerCount;
		/// <summary>
		/// Force cap per unit of mass, used by both GetMassClampedForce overloads.
		/// </summary>
		private const float MaxForceByMass = 20f;
		private float nextRandomMusicPlayTime;
		private ChaosVFX.Pool _chaosVfxPool;
		private ChaosVFX[] _chaosVfxInstances; // deactivated, readied to spawn

		//* Constants
		private const string SAVE_KEY_GOLD = "GAME.GOLD";
		/// <summary>
		/// These strings identify saved values. Renaming one makes RestoreGameData miss it in
		/// existing saves, and TryGetInt then leaves that field as it was.
		/// </summary>
		private const string SAVE_KEY_ROUND_CURRENT = "GAME.ROUND_CURRENT";
		private const string SAVE_KEY_ROUNDS_TOTAL = "GAME.ROUND_TOTAL";
		private const string SAVE_KEY_QUOTA_CURRENT = "GAME.QUOTA_CURRENT";
		private const string SAVE_KEY_SCORE_CURRENT = "GAME.CURRENT_SCORE";
		private const string SAVE_KEY_POTION_ROOM = "GAME.POTION_ROOM";
		private const string SAVE_KEY_QUOTA_SESSIONS_COMPLETED = "GAME.QUOTA_SESSIONS_COMPLETED";

		//* Properties
		public bool DemoMode => demoMode;
		public bool ExtractionCompleted => extractionCompleted;
		/// <summary>
		/// True for the whole Dungeon state, including the wait between SvEndRound and
		/// SvRoundFinish. HandlePlayerSpawned uses it to mark late joiners.
		/// </summary>
		public bool RoundActive => CurrentGameState == GameState.Dungeon;
		/// <summary>
		/// Depends on DungeonManager and is false when there is no instance, which stops both
		/// TickGameLoop and TryEndRound.
		/// </summary>
		public bool RoundPlaying => DungeonManager.Instance?.CurrentDungeonState == DungeonManager.DungeonState.Playing;
		public bool GameStarting { get; set; }
		public static GameManager Instance { get; private set; }

		/// <summary>
		/// The first instance claims Instance, and any later one destroys its GameObject.
		/// PrefabPool is then filled from prefabLibrary so SpawnPrefab and DespawnPrefabInstance
		/// can tell pooled prefabs from plain ones.
		/// </summary>
		public void PreAwake()
		{
			// Only allow one instance
			if (Instance == null)
			{
				Instance = this;
			}
			else
			{
				Destroy(gameObject);
			}

			PrefabPool.Initialize(prefabLibrary.PooledPrefabs);
		}

		private void Awake()
		{
			// The loading screen stays up until OnStartClient hides it.
			UIManager.Instance.uiGame.ShowLoadingScreen(true);

			// The ghost ambience volume starts silent and inactive; SetGhostSequenceEnabled turns
			// it on when ghostSpawned becomes true.
			ghostSequenceAmbientVolume.weight = 0f;
			ghostSequenceAmbientVolume.gameObject.SetActive(false);

			if (Service.Get(out LocalisationManager localisationManager))
			{
				localisationManager.Register(this);
			}
			
			// The chaos effect pool is built here so SpawnChaosVfx can draw from it.
			_chaosVfxPool = new ChaosVFX.Pool(ChaosVfxConfiguration, ChaosVfxParent);
			_chaosVfxInstances = _chaosVfxPool.GetAllInactiveQueueEntriesInArray();
			
			// Subscribing to a static delegate ties it to this instance, so OnDestroy removes the
			// handler to stop calls into a destroyed manager.
			ClOnPlayerDisconnected += OnPlayerDisconnectedMessage;
		}

		protected void OnDestroy()
		{
			ClOnPlayerDisconnected -= OnPlayerDisconnectedMessage;
			// Stops the ghost loop with a fade and releases it, so the FMOD event does not keep
			// playing after the manager is gone.
			if (ghostSequenceLoopSfxInstance.isValid())
			{
				ghostSequenceLoopSfxInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				ghostSequenceLoopSfxInstance.release();
			}
		}

		public void Localise(Translator translator) { }

		/// <summary>
		/// SvResetGameState sets quota, gold, round and score to their starting values.
		/// RestoreGameData runs after it so saved values overwrite those defaults, and any missing
		/// key keeps its default.
		/// </summary>
		public override void OnStartServer()
		{
			SvResetGameState();
			currentGameState = GameState.Lobby;

			// Spawners found in the scene are started explicitly here, on the server.
			RandomEntitySpawner[] randomSpawners = FindObjectsByType<RandomEntitySpawner>(FindObjectsSortMode.None);
			foreach (RandomEntitySpawner spawner in randomSpawners)
			{
				spawner.Start();
			}

			RestoreGameData();
		}

		/// <summary>
		/// Both hooks are called with the current synced values so a late joiner's score display,
		/// music and UI match the session. OnTotalScoreChanged ignores its arguments and reads the
		/// fields.
		/// </summary>
		public override void OnStartClient()
		{
			// Sync round ends for clients that may have joined late
			OnTotalScoreChanged(roundMaxScore, 0);
			OnGameStateChanged(currentGameState, currentGameState);
			UIManager.Instance.uiGame.HideLoadingScreen();
		}

		private void FixedUpdate()
		{
			// Only the server advances the loop, and only while the dungeon is Playing, so timers
			// and the alert meter freeze at other times.
			if (isServer)
			{
				if (RoundPlaying) TickGameLoop();
			}
		}

		/// <summary>
		/// Runs once per fixed step on the server, in this order: alert meter, elapsed time,
		/// timeout check, grace countdown, then random music scheduling.
		/// </summary>
		[Server]
		private void TickGameLoop()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::TickGameLoop()' called when server was not active");
				return;
			}
			//* Tick timers on server, clients will get the SyncVar values
			TickAlertMeterLoop();

			roundTimeElapsed += Time.fixedDeltaTime;

			// Round timer ended
			if (roundDurationEnabled)
			{
				// ghostSpawned makes the timeout fire once per round, and SvResetRoundState clears
				// it for the next one. With baseRoundDuration 600, the first step where elapsed
				// reaches 600 spawns the ghost and later steps skip it.
				if (roundTimeElapsed >= baseRoundDuration)
				{
					if (!ghostSpawned)
					{
						OnRoundTimerEnded();
					}
				}
			}

			// Grace period after all players dead
			if (gracePeriodTimer > 0)
			{
				// With gracePeriodDuration 2 and a 0.02 s fixed step, this takes 100 ticks. The
				// step that brings the timer to zero or below calls SvEndRound once, since the
				// timer is then no longer positive.
				gracePeriodTimer -= Time.fixedDeltaTime;
				if (gracePeriodTimer <= 0)
				{
					SvEndRound();
				}
			}

			// Each time the music RPC fires, the next play time is picked again from
			// AudioManager's interval.
			if (Time.time > nextRandomMusicPlayTime)
			{
				RpcPlayRandomGameMusic();		// [SERVER-RPC]
				ScheduleNextRandomMusicPlayTime();
			}
		}

		/// <summary>
		/// Setting ghostSpawned syncs to clients, whose hook starts the ghost ambience and loop.
		/// The RPC updates the round UI, and the ghost NPC is spawned at (0, -20, 0) through the
		/// network manager.
		/// </summary>
		[Server]
		private void OnRoundTimerEnded()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::OnRoundTimerEnded()' called when server was not active");
				return;
			}
			ghostSpawned = true;

			RpcGhostSequenceBegin();

			SpawnNetworkPrefab(ghostNpc, new Vector3(0f, -20f, 0f), Quaternion.identity);
		}

		/// <summary>
		/// Called when the session round is started by the host. This is called on all the clients as well.
		/// </summary>
		[Server]
		public void SvStartRound()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SvStartRound()' called when server was not active");
				return;
			}
			Debug.Log($"[GameManager] SvStartRound | Frame: {Time.frameCount}");

			// The round counters increase here, not at round end, so IsLastRound is already true
			// during the final round. Other per-round values are not reset here; SvResetRoundState
			// clears them when a round finishes.
			currentGameState = GameState.Dungeon;
			roundTimeElapsed = 0f;
			gracePeriodTimer = 0f;
			RoundStartedTime = Time.time;

			currentRound++;
			totalRoundsPlayed++;

			ScheduleNextRandomMusicPlayTime();
			SvOnAlertLevelChanged?.Invoke(CurrentAlertLevel, CurrentAlertLevel);			// Force recalculation now that round is playing

			RpcOnRoundStarted();		// [SERVER-RPC]
		}

		[Server]
		public void SvExtractionCompleted()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SvExtractionCompleted()' called when server was not active");
				return;
			}
			if (!isServer) return;
			extractionCompleted = true;
			RpcOnExtractionFinished();		// [SERVER-RPC]
		}

		/// <summary>
		/// Might be called from multiple places to end the round early.
		/// </summary>
		[Server]
		public void TryEndRound()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::TryEndRound()' called when server was not active");
				return;
			}
			if (!RoundPlaying)
				return;

			Debug.Log("[GameManager] Trying to finish game...");

			// A player counts as alive only if neither dead nor extracted, so a mix of dead and
			// extracted players also meets the end condition. The timer below is armed only when
			// it is not already running, so repeated calls do not extend it.
			bool atLeastOnePlayerAlive = playersByPlayerId.Any(p =>
				p.Value != null && !p.Value.IsDead && !p.Value.IsExtracted);

			// Only end when: extraction completed OR everyone died
			bool endCondition = extractionCompleted || !atLeastOnePlayerAlive;

			if (!endCondition)
			{
				Debug.Log("[GameManager] Game not finished, players still in game.");
				return;
			}

			// Everyone dead — start grace period instead of immediate end
			if (gracePeriodTimer <= 0)
			{
				gracePeriodTimer = gracePeriodDuration;
				Debug.Log("[GameManager] All players dead - starting grace period for revives.");
			}
		}

		/// <summary>
		/// Called when the dungeon session should end and players should return to lobby.
		/// Notifies clients, delays, applies death penalty, resets state and goes back to lobby.
		/// </summary>
		[Server]
		public void SvEndRound()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SvEndRound()' called when server was not active");
				return;
			}
			Debug.Log($"[GameManager] Round ended | Frame: {Time.frameCount}");

			// The penalty is counted for each non-null, non-late-joined pawn that is dead or not
			// extracted, using totalScore. With totalScore 800, 10 percent and two such players,
			// scorePenalty is 80 + 80 = 160. The RPC previews both scores minus that penalty, and
			// these previews can be negative.
			int scoreBeforePenalty = roundScore;
			int scorePenalty = 0;

			gameEndDeadPlayerCount = 0;

			foreach (Pawn pawn in playersByPlayerId.Values)
			{
				if (pawn == null)
					continue;

				// exclude any players that joined late, their behavior will be counted as dead
				if (pawn.LateJoinedActiveRound)
					continue;

				if (pawn.IsDead || !pawn.IsExtracted)
				{
					gameEndDeadPlayerCount++;
					scorePenalty += deathPenaltyPercentageBased ? Mathf.RoundToInt(totalScore * deathPenaltyPercent) : deathPenaltyFlat;
				}
			}
			

			OnRoundEndedAction?.Invoke();
			DungeonManager.Instance.OnRoundEnded();
			RpcOnRoundEnded(scoreBeforePenalty, roundScore - scorePenalty, totalScore - scorePenalty, gameEndDeadPlayerCount, scorePenalty, CurrentQuotaScoreGoal, RoundsLeft);	// [SERVER-RPC]

			// Show message incl. penalty to all clients and wait
			StopCoroutine(IE_DelayedFinish());
			StartCoroutine(IE_DelayedFinish());

			// The penalty is applied after the wait, so clients first show the pre-penalty
			// numbers. ModifyRoundScore clamps at 0, and SvRoundFinish then checks the quota
			// against the penalised totalScore.
			IEnumerator IE_DelayedFinish()
			{
				yield return new WaitForSeconds(roundFinishedWaitDuration);
				ApplyDeathPenalty(scorePenalty);
				SvRoundFinish();
			}
		}

		/// <summary>
		/// (Server-only) Reset state, and go back to lobby
		/// </summary>
		[Server]
		public void SvRoundFinish()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SvRoundFinish()' called when server was not active");
				return;
			}
			Debug.Log("[GameManager] SvRoundFinish");

			// Track and drop props before resetting state (destroyObject true despawns net objects on server)
			foreach (Pawn pawn in playersByPlayerId.Values)
			{
				// Only pawns still inside the dungeon, alive and not extracted, drop props here;
				// dead pawns already dropped theirs in HandlePlayerDeath. This must run before
				// ResetAllPlayers clears the dead and extracted flags.
				if (pawn != null && !pawn.IsDead && !pawn.IsExtracted)
				{
					lostItemsTracker.SvTrackDroppedProps(pawn);
					pawn.SvDropAllProps();
				}
			}

			// Recover any items on server; clients get ItemDroppedMessage and show message (one recovery per item)
			lostItemsTracker.SvRecoverDroppedItemsToLobby();

			// Reset all player states
			ResetAllPlayers();

			// Reset dungeon
			DungeonManager.Instance.OnRoundFinished();
			RpcOnRoundFinished();		// [SERVER-RPC]

			// SvResetRoundState leaves totalScore, currentQuotaScoreGoal and currentRound
			// untouched, so IsQuotaMet and IsLastRound below still describe the round just played.
			SvResetRoundState();

			OnRoundFinishedAction?.Invoke();

			bool reachedQuota = IsQuotaMet;

			// Only the lobby branch saves here.
			if (IsLastRound)
			{
				// Skip lobby and go straight to the Astral Plane for the quota sequence
				currentGameState = GameState.AstralPlane;
				AstralPlaneManager.Instance.SvAstralPlaneSequence(reachedQuota);
			}
			else
			{
				currentGameState = GameState.Lobby;
				SaveGameData();
			}
		}

		/// <summary> Called when the quota is bypassed before round end </summary>
		[Server]
		public void SvOnEarlyQuotaCheck(float delayTime = 3f)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SvOnEarlyQuotaCheck(System.Single)' called when server was not active");
				return;
			}
			// Skips SvRoundFinish's prop drops, player resets, dungeon reset and saving, and goes
			// straight to the Astral Plane, passing delayTime through.
			SvResetRoundState();

			currentGameState = GameState.AstralPlane;
			AstralPlaneManager.Instance.SvAstralPlaneSequence(IsQuotaMet, delayTime);
		}

		[Server]
		public void SvResetRoundState()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SvResetRoundState()' called when server was not active");
				return;
			}
			roundScore = 0;
			extractionCompleted = false;
			ghostSpawned = false;
			gameEndDeadPlayerCount = 0;

			extractionTimerSeconds = 0;
			roundTimeElapsed = 0f;
			gracePeriodTimer = 0f;
			RoundStartedTime = 0f;

			roundScoreReached = false;

			alertMeter = 0f;
			chaosAlertMeter = 0f;
			timeAlertMeter = 0f;

			GameStarting = false;
		}

		/// <summary>
		/// Called by the server when the player reaches 0 HP, before the astral plane respawn.
		/// Ends the round safely and notifies every client to show the game-over UI.
		/// </summary>
		[Server]
		public void SvGameOver()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SvGameOver()' called when server was not active");
				return;
			}
			Debug.Log("[GameManager] SvGameOver");

			// Only shows the game-over UI on clients. Deleting the save and raising
			// OnGameOverAction happen in SvExecuteGameOver.
			RpcOnGameOver(totalScore, currentQuotaScoreGoal, currentRound);		// [SERVER-RPC]
		}

		/// <summary>
		/// Any client may call this, since authority is not required, but only a null sender or the
		/// host's local connection passes the check.
		/// </summary>
		[Command(requiresAuthority = false)]
		public void CmdHostExecuteGameOver(NetworkConnectionToClient sender = null)
		{
			// Only the host's own client (or a call made on the server itself) may end the game.
			if (sender != null && sender != NetworkServer.localConnection) return;
			SvExecuteGameOver();
		}

		/// <summary>
		/// Tells clients first, then deletes and reloads the current save slot. The server raises
		/// OnGameOverAction through DelayedGameOverAction, and RpcExecuteGameOver returns early on
		/// the host so it is not raised twice there.
		/// </summary>
		[Server]
		private void SvExecuteGameOver()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SvExecuteGameOver()' called when server was not active");
				return;
			}
			Debug.Log("[GameManager] SvExecuteGameOver");

			RpcExecuteGameOver();		// [SERVER-RPC]

			if (Service.Get(out SaveManager saveManager))
			{
				saveManager.DeleteSlot(saveManager.CurrentSlot);
				saveManager.LoadSlot(saveManager.CurrentSlot);
			}

			StartCoroutine(DelayedGameOverAction());
		}

		/// <summary>
		/// Waits until the end of the frame before raising OnGameOverAction on the server.
		/// </summary>
		private IEnumerator DelayedGameOverAction()
		{
			yield return new WaitForEndOfFrame();
			OnGameOverAction?.Invoke();
		}

		[ClientRpc]
		private void RpcExecuteGameOver()
		{
			if (isServer)
				return;

			OnGameOverAction?.Invoke();
		}

		/// <summary> Called by the host to restart the game </summary>
		[Server]
		public void RestartGame(bool reachedQuota)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::RestartGame(System.Boolean)' called when server was not active");
				return;
			}
			// Listeners hear OnGameRestarted before any state is reset.
			OnGameRestarted?.Invoke();
			RpcOnRestartGame();		// [SERVER-RPC]

			// Reset game state
			SvResetGameState(reachedQuota && !DemoMode);

			// Teleport other players to the waiting room
			DungeonManager dungeonManager = DungeonManager.Instance;
			// After the reset, room usage history is cleared, waiting-room spawn points are
			// enabled, and all players are moved there before the new state is saved.
			dungeonManager.ClearRoomUsageHistory();
			dungeonManager.SetWaitingRoomSpawnPointsEnabled(true);
			dungeonManager.TeleportAllPlayersToWaitingRoom();

			// Save game state
			SaveGameData();
		}

		/// <summary>
		/// On success the session count goes up first and then indexes the table: finishing session
		/// 0 moves to manualQuotaGoals[1], and once the count reaches the table length the current
		/// goal is multiplied instead. Failure resets the count, gold, hub key, book and total
		/// rounds. Both paths end in the lobby with round and score at 0.
		/// </summary>
		[Server]
		private void SvResetGameState(bool reachedQuota = false)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SvResetGameState(System.Boolean)' called when server was not active");
				return;
			}

			if (reachedQuota)
			{
				// Increment quota sessions completed
				quotaSessionsCompleted++;

				// Determine new quota goal
				if (quotaSessionsCompleted < manualQuotaGoals.Length)
				{
					// Use manual quota for first 5 sessions
					currentQuotaScoreGoal = manualQuotaGoals[quotaSessionsCompleted];
				}
				else
				{
					// After the 5th session, use multiplier system
					currentQuotaScoreGoal = Mathf.RoundToInt(currentQuotaScoreGoal * sessionQuotaMultiplier);
				}

				SetUnlockedHubKey();
			}
			else
			{
				// Reset to first quota
				quotaSessionsCompleted = 0;
				// Falls back to quotaScoreGoal only when the table is null or empty.
				currentQuotaScoreGoal = manualQuotaGoals != null && manualQuotaGoals.Length > 0 ? manualQuotaGoals[0] : quotaScoreGoal;
				
				gold = 0;
				SetUnlockedHubKey(false);
				GrimoireController.Instance.RpcResetBook();		// [SERVER-RPC]
				totalRoundsPlayed = 0;
			}

			// Refresh dungeon task progress UI on host and clients
			if (DungeonTasks.Instance != null && DungeonManager.Instance != null)
			{
				// Tasks are rebuilt only when both singletons exist; otherwise this step is
				// skipped.
				DungeonTasks.Instance.CreateTasks(DungeonManager.Instance.Generator);
			}

			currentGameState = GameState.Lobby;
			currentRound = 0;
			totalScore = 0;
		}

		[Server]
		public void SetUnlockedHubKey(bool unlocked = true)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SetUnlockedHubKey(System.Boolean)' called when server was not active");
				return;
			}
			unlockedHubKey = unlocked;
			hubBasementController.OnUnlockedHubKeyChanged(unlockedHubKey);
		}

		/// <summary>
		/// Predicts the goal SvResetGameState would set after the next success. With five entries
		/// and 3 sessions done it returns manualQuotaGoals[4]. With 4 done, index 5 is past the
		/// table, so it returns the current goal times the multiplier, rounded.
		/// </summary>
		public int GetNextQuotaScoreGoal()
		{
			int nextSessionIndex = quotaSessionsCompleted + 1;
			
			if (nextSessionIndex < manualQuotaGoals.Length)
			{
				return manualQuotaGoals[nextSessionIndex];
			}
			else
			{
				// After manual quotas, use multiplier system
				return Mathf.RoundToInt(currentQuotaScoreGoal * sessionQuotaMultiplier);
			}
		}

		/// <summary>
		/// Gives the goal for any session index in closed form, clamping negative indexes to 0.
		/// With five entries, session 5 gives the last entry × multiplier and session 6 gives the
		/// last entry × multiplier², each rounded once.
		/// </summary>
		public int GetQuotaForSession(int sessionIndex)
		{
			if (sessionIndex < 0) sessionIndex = 0;
			
			if (sessionIndex < manualQuotaGoals.Length)
			{
				return manualQuotaGoals[sessionIndex];
			}
			else
			{
				// After manual quotas, use multiplier system
				int baseQuota = manualQuotaGoals[manualQuotaGoals.Length - 1];
				int sessionsAfterManual = sessionIndex - manualQuotaGoals.Length + 1;
				return Mathf.RoundToInt(baseQuota * Mathf.Pow(sessionQuotaMultiplier, sessionsAfterManual));
			}
		}

		[Server]
		public void HandlePlayerExtracted(Pawn pawn)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::HandlePlayerExtracted(ZALVIFEN.Pawn)' called when server was not active");
				return;
			}
			// The extracted flag is set first so TryEndRound, SvEndRound and SpawnChaosVfx treat
			// the pawn as out. After a 0.1 s wait the pawn is moved to the waiting room.
			pawn.IsExtracted = true;

			// So they can stare at scene transitioning
			pawn.Spectate.SpectatorEnabled = true;
			pawn.Spectate.WaitToSetSpectator();

			// Update spectate UI
			SpectateManager.Instance.ResetSpectatorsOfPlayer((int)pawn.netId, true);

			OnPlayerExtracted?.Invoke(pawn);

			StartCoroutine(ReturnPlayerToLobby());

			// Wait a little before teleporting
			IEnumerator ReturnPlayerToLobby()
			{
				yield return new WaitForSeconds(0.1f);

				DungeonManager.Instance.TeleportPlayerToWaitingRoom(pawn);
			}
		}

		[Server]
		public void HandlePlayerRevived(Pawn pawn)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::HandlePlayerRevived(ZALVIFEN.Pawn)' called when server was not active");
				return;
			}
			// A revive during the grace countdown zeroes the timer, so TickGameLoop stops counting
			// and SvEndRound is not called. Outside the grace period this does nothing.
			if (gracePeriodTimer > 0)
			{
				gracePeriodTimer = 0;
				Debug.Log("[GameManager] Player revived during grace period - game continues.");
			}
		}

		[Server]
		public void KillAllPlayers()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::KillAllPlayers()' called when server was not active");
				return;
			}
			Debug.Log("[GameManager] Killing all players...");

			foreach (Pawn pawn in playersByPlayerId.Values)
			{
				if (pawn == null)
					continue;

				pawn.Hurtbox.SvDoKill();
			}
		}

		/// <summary>
		/// Revives dead and extracted players
		/// </summary>
		[Server]
		public void ResetAllPlayers()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::ResetAllPlayers()' called when server was not active");
				return;
			}
			Debug.Log("[GameManager] Reviving all players...");

			foreach (Pawn pawn in playersByPlayerId.Values)
			{
				if (pawn == null)
					continue;

				Debug.Log("Resetting player " + pawn.PlayerName);

				// Dead pawns are resurrected and living ones healed to full. Each pawn also loses
				// its late-join and extracted flags and leaves spectator mode, so every pawn
				// starts the next round as a normal live player.
				if (pawn.IsDead)
				{
					pawn.Hurtbox.SvResurrect();
				}
				else
				{
					pawn.Hurtbox.SvSetHealth(pawn.Hurtbox.MaxHealth);
				}

				pawn.LateJoinedActiveRound = false;
				pawn.IsExtracted = false;
				pawn.Spectate.DisableSpectator();
			}
		}

		[Server]
		private void ApplyDeathPenalty(int scorePenalty)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::ApplyDeathPenalty(System.Int32)' called when server was not active");
				return;
			}
			// A zero penalty returns early, so OnRoundScoreModified is not raised and the reached
			// flag is not rechecked.
			if (scorePenalty == 0)
				return;
			
			ModifyRoundScore(-scorePenalty);
		}

		[Server]
		public void ModifyRoundScore(int addScore)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::ModifyRoundScore(System.Int32)' called when server was not active");
				return;
			}
			// Both scores move by the same amount but clamp at 0 separately: totalScore 50,
			// roundScore 30 and addScore -80 leave both at 0. A roundMaxScore of 0 therefore
			// counts as reached at once, and a loss that drops roundScore below the maximum clears
			// the flag.
			totalScore = Mathf.Max(0, totalScore + addScore);
			roundScore = Mathf.Max(0, roundScore + addScore);

			OnRoundScoreModified?.Invoke();

			if (roundScore >= roundMaxScore)
			{
				OnRoundScoreReached();
			}
			else if (roundScoreReached)
			{
				OnRoundScoreUnreached();
			}
		}

		[Server]
		public void SetTotalScore(int score)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SetTotalScore(System.Int32)' called when server was not active");
				return;
			}
			// Sets the total directly. Unlike ModifyRoundScore, it leaves roundScore, the reached
			// flag and OnRoundScoreModified alone.
			totalScore = Mathf.Max(0, score);
		}

		[Server]
		public void SetRoundMaxScore(int maxScore)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SetRoundMaxScore(System.Int32)' called when server was not active");
				return;
			}
			roundMaxScore = maxScore;
		}

		[Server]
		public void SetPhotonRegion(string region)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SetPhotonRegion(System.String)' called when server was not active");
				return;
			}
			photonRegion = region;
		}

		[Server]
		public void SetVoiceRoomId(string roomId)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SetVoiceRoomId(System.String)' called when server was not active");
				return;
			}
			voiceRoomId = roomId;
		}

		[Server]
		private void OnRoundScoreReached()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::OnRoundScoreReached()' called when server was not active");
				return;
			}
			roundScoreReached = true;
		}

		[Server]
		private void OnRoundScoreUnreached()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::OnRoundScoreUnreached()' called when server was not active");
				return;
			}
			roundScoreReached = false;

			Debug.Log("You once had enough score, now you don't.");
		}

		private void ScheduleNextRandomMusicPlayTime()
		{
			Service.Get(out AudioManager audioManager);
			// Uses Time.time, matching TickGameLoop's comparison; the next play falls between
			// AudioManager's interval min and max seconds from now.
			nextRandomMusicPlayTime = Time.time + Random.Range(audioManager.randomGameMusicInterval.min, audioManager.randomGameMusicInterval.max);
		}

		/// <summary>
		/// Whether the world position lies within the hub bounds
		/// </summary>
		public bool IsPositionInHub(Vector3 worldPosition)
		{
			// Returns false when no hub bounds are assigned.
			if (hubBounds == null) return false;

			return hubBounds.WorldBounds.Contains(worldPosition);
		}

		/// <summary>
		/// Modify alert level from key indicators
		/// </summary>
		/// <param name="meterDelta">Delta amount for meter to change by</param>
		[Server]
		public void ModifyChaosAlertMeter(float meterDelta)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::ModifyChaosAlertMeter(System.Single)' called when server was not active");
				return;
			}
			// Every call, including a rejected one, refreshes the window. Example: a first delta
			// of 0.5 is accepted and starts the decay cooldown. A delta of 0.3 soon after is
			// rejected because it is not larger. A delta of 0.8 is then accepted and becomes the
			// new bar. Accepted deltas add in full, so the meter rises by 1.3 in total.
			lastChaosAlertTime = Time.time;		// used to clear latest alert level

			// Don't let any low alert meters recently made higher
			if (latestHighestChaosAlertIncrease != 0 && meterDelta <= latestHighestChaosAlertIncrease) return;

			latestHighestChaosAlertIncrease = meterDelta;
			chaosAlertIncreasedCdTimer = Time.time + chaosAlertMeterCooldownOnIncrease;

			chaosAlertMeter += meterDelta;
			InternalSetAlertMeter();
		}

		private void TickAlertMeterLoop()
		{
			// The time part is recomputed from scratch every tick. Halfway through a 600 s round
			// the curve is sampled at 0.5, and an output of 0.5 gives timeAlertMeter 1.5. Chaos
			// decay and the timeout check follow.
			float alertMeterT = alertMeterByRoundDurationCurve.Evaluate(roundTimeElapsed / baseRoundDuration);
			timeAlertMeter = alertMeterT * MaxAlertLevel;

			InternalSetAlertMeter();

			TickChaosAlertMeterDecrease();
			UpdateChaosAlertCooldown();
		}

		private void TickChaosAlertMeterDecrease()
		{
			// Decay applies only while the chaos meter is positive. A final step can take it
			// slightly below 0, and this check then stops further decay.
			if (chaosAlertMeter <= 0) return;

			// While chaosAlertIncreasedCdTimer is above zero, it is counted down by the fixed step
			// and no decay happens.
			if (chaosAlertIncreasedCdTimer > 0)
			{
				chaosAlertIncreasedCdTimer -= Time.fixedDeltaTime;
			}
			else
			{
				// Decay is applied in chunks. With update rate 2 and 0.01 per second, 0.02 is
				// removed every 2 s of accumulated time, and any time past 2 s carries into the
				// next chunk.
				chaosAlertDecreaseTimer += Time.fixedDeltaTime;

				if (chaosAlertDecreaseTimer >= chaosAlertMeterDecreaseUpdateRate)
				{
					float delta = chaosAlertDecreaseAmountPerSecond * chaosAlertMeterDecreaseUpdateRate;
					chaosAlertMeter -= delta;
					InternalSetAlertMeter();

					chaosAlertDecreaseTimer -= chaosAlertMeterDecreaseUpdateRate;
				}
			}
		}

		private void UpdateChaosAlertCooldown()
		{
			// Once the timeout has passed since the last chaos call, both the bar and the
			// timestamp reset, so the next call opens a new window.
			if (lastChaosAlertTime != 0 && Time.time - lastChaosAlertTime >= recentChaosAlertIncreaseTimeout)
			{
				latestHighestChaosAlertIncrease = 0;
				lastChaosAlertTime = 0;
			}
		}

		// Calculate total alert meter from time + chaos. Could use some work tbf, seems a bit weird to combine
		private void InternalSetAlertMeter()
		{
			// The level before and after is compared so SvOnAlertLevelChanged fires only when the
			// floored level actually changes, such as 1.9 to 2.1 (Suspicious to Alerted).
			AlertLevel previousLevel = CurrentAlertLevel;

			float totalAlertMeter = timeAlertMeter + chaosAlertMeter;

			alertMeter = Mathf.Clamp(totalAlertMeter, 0f, MaxAlertLevel);
			SvOnAlertLevelMeterChanged?.Invoke(totalAlertMeter);

			// Update specified alert level for illustration events
			AlertLevel currentLevel = CurrentAlertLevel;
			if (previousLevel != currentLevel)
			{
				SvOnAlertLevelChanged?.Invoke(previousLevel, currentLevel);
			}
		}

		/// <summary> Call only on server, will auto apply via syncvar </summary>
		public void ModifyGold(int delta)
		{
			// Negative deltas subtract with no floor at zero; the SyncVar hook reports the change
			// to clients.
			gold += delta;
		}

		/// <summary> Call only on server, will auto apply via syncvar </summary>
		public void AwardGoldBasedOnScore()
		{
			int goldReward = GetGoldRewardBasedOnScore();
			ModifyGold(goldReward);
		}

		public int GetGoldRewardBasedOnScore()
		{
			// Returns zero below the goal. Otherwise it gives the base reward plus one step per
			// full scorePerGoldReward of surplus. With goal 1300 and total 1560 the surplus is
			// 260, floor(260/100) = 2, and with the defaults that is 5 + 2 × 1 = 7 gold. Meeting
			// the goal exactly gives just the base reward.
			if (TotalScore < CurrentQuotaScoreGoal)
				return 0;

			int extraScore = RemainingScoreToQuota * -1;
			return baseGoldReward + Mathf.FloorToInt((float)extraScore / scorePerGoldReward) * goldRewardPerScore;
		}

		#region Round Rpcs

		/// <summary>
		/// Clears dynamic music before the round UI starts.
		/// </summary>
		[ClientRpc]
		private void RpcOnRoundStarted()
		{
			if (Service.Get(out AudioManager audioManager))
			{
				audioManager.ClearDynamicMusic();
			}

			uiGame.OnRoundStart();
		}

		[ClientRpc]
		private void RpcOnExtractionFinished()
		{
			// Each client decides from its own pawn which round-end message to show.
			bool localPlayerExtracted = Pawn.LocalInstance != null && Pawn.LocalInstance.IsExtracted;
			uiGame.uiGameRound.OnRoundEnded(localPlayerExtracted);
		}

		/// <summary>
		/// The parameters shadow the fields. All values come from the server's SvEndRound, so
		/// clients show the penalty preview without waiting for SyncVars to update.
		/// </summary>
		[ClientRpc]
		private void RpcOnRoundEnded(int scoreBeforePenalty, int roundScore, int totalScore, int gameEndDeadPlayerCount, int scorePenalty, int currentGoal, int nightsRemaining)
		{
			string progressedTasks = DungeonTasks.Instance.GetProgressedTasksString();
			uiGame.uiGameRoundEnd.InitializeRoundEnd(scoreBeforePenalty, roundScore, gameEndDeadPlayerCount, scorePenalty, progressedTasks, totalScore, currentGoal, nightsRemaining);
			uiGame.uiGameRoundEnd.BeginEndSequence();
		}

		[ClientRpc]
		private void RpcOnRoundFinished()
		{
			// Already invoked on server
			if (!isServer)
			{
				OnRoundFinishedAction?.Invoke();
			}

			if (Service.Get(out AudioManager audioManager))
			{
				audioManager.ClearDynamicMusic();
			}

			uiGame.uiGameRound.OnRoundFinished();
			uiGame.uiSpectate.ClearSpectatedPlayers();
			uiGame.UpdateGameInfoText(IsLastRound, currentRound);
		}

		[ClientRpc]
		private void RpcOnGameOver(int totalScore, int quotaScore, int night)
		{
			uiGame.uiGameOver.ClOnGameOver(totalScore, quotaScore, night);
		}

		[ClientRpc]
		private void RpcOnRestartGame()
		{
			// Already invoked on server
			if (!isServer)
			{
				OnGameRestarted?.Invoke();
			}
		}

		public void OnRoundEndClosed()
		{
			uiGame.CloseInGameBgOverlay();
		}

		#endregion

		#region Receiving stuff
		/// <summary>
		/// Called on all clients when important vars change
		/// </summary>
		private void OnGameStateChanged(GameState oldValue, GameState newValue)
		{
			// Update music
			Service.Get(out AudioManager audioManager);
			// Switches on the field, which already holds the new value when the hook runs.
			// AudioManager may be missing, hence the null-conditional calls.
			switch (CurrentGameState)
			{
				case GameState.Lobby:
					audioManager?.StartLobbyMusic();
					break;
				case GameState.Dungeon:
					audioManager?.StopCurrentMusic();
					audioManager?.StartCastleAmbience();
					break;
				case GameState.AstralPlane:
					audioManager?.ClearDynamicMusic();
					audioManager?.StartAstralPlaneMusic();
					break;
			}
			
			uiGame.OnGameStateChanged();

			OnGameStateChangedAction?.Invoke();
		}

		public void OnRoundDurationEnabledChanged(bool oldValue, bool newValue)
		{
			uiGame.uiGameRound.gameTimer.gameObject.SetActive(newValue);
		}

		private void OnRoundScoreChanged(int oldValue, int newValue)
		{
			// The sign of the delta follows the change: 120 to 170 shows +50, a penalty shows a
			// negative delta, and the reset to 0 shows minus the previous score.
			int roundScoreDelta = newValue - oldValue;
			uiGame.uiGameScore.OnScoreChanged(totalScore, roundScoreDelta, currentQuotaScoreGoal);
		}

		private void OnTotalScoreChanged(int oldValue, int newValue)
		{
			// One hook serves both totalScore and currentQuotaScoreGoal, so it reads the fields
			// rather than its arguments.
			OnTotalScoreChangedAction?.Invoke();

			uiGame.uiGameScore.UpdateCurrentScore(totalScore, currentQuotaScoreGoal);
		}

		private void OnRoundMaxScoreChanged(int oldValue, int newValue)
		{
			// A new round maximum refreshes the same score display.
			uiGame.uiGameScore.UpdateCurrentScore(totalScore, currentQuotaScoreGoal);
		}

		private void OnRoundScoreReachedChanged(bool oldValue, bool newValue)
		{
			OnRoundScoreReachedChangedAction?.Invoke();
		}

		private void OnCurrentRoundChanged(int oldValue, int newValue)
		{
			uiGame.uiGameRound.SetCurrentRound();

			uiGame.UpdateGameInfoText(IsLastRound, currentRound);
		}

		private void OnExtractionTimerSecondsChanged(int oldValue, int newValue)
		{
			uiGame.uiGameRound.UpdateExtractionTimer(newValue);
		}

		private void OnAlertMeterChanged(float oldValue, float newValue)
		{
			uiGame.uiGameRound.uiAlertLevel.OnAlertLevelChanged(alertMeter, CurrentAlertLevel);
		}

		private void OnUnlockedHubKeyChanged(bool oldValue, bool newValue)
		{
			if (isServer) // already set on server
				return;

			hubBasementController.OnUnlockedHubKeyChanged(unlockedHubKey);
		}

		private void OnGoldChanged(int oldValue, int newValue)
		{
			// The delta is positive for income and negative for spending, and it is passed to the
			// gold display with the new total.
			int delta = newValue - oldValue;

			// Update UI
			uiGame.uiGameScore.UpdateGold(newValue, delta);

			// If modified by a shop, make sure to update current shop interactable to update purchase options
			if (Pawn.LocalInstance != null && Pawn.LocalInstance.PropInteractions.CurrentInteractable != null)
			{
				Pawn.LocalInstance.PropInteractions.CurrentInteractable.RefreshLocalInteractable();
			}
		}
		#endregion

		#region SaveLoad

		/// <summary>
		/// Saves the game, only on the server while in the lobby.
		/// </summary>
		public void SaveGame()
		{
			// A public entry point that saves only on the server and only in the lobby, so calls
			// during a round or on clients do nothing.
			if (isServer && CurrentGameState == GameState.Lobby)
			{
				SaveGameData();
			}
		}

		/// <summary> Call only on Server </summary>
		[Server]
		private void SaveGameData()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SaveGameData()' called when server was not active");
				return;
			}
			// WriteCurrent is called last, after the ints and the persistent objects, so the
			// written data includes both. Nothing is written when no SaveManager is registered.
			if (Service.Get(out SaveManager saveManager))
			{
				saveManager.SetInt(SAVE_KEY_GOLD, gold);
				saveManager.SetInt(SAVE_KEY_ROUND_CURRENT, currentRound);
				saveManager.SetInt(SAVE_KEY_ROUNDS_TOTAL, totalRoundsPlayed);
				saveManager.SetInt(SAVE_KEY_SCORE_CURRENT, totalScore);
				saveManager.SetInt(SAVE_KEY_QUOTA_CURRENT, currentQuotaScoreGoal);
				saveManager.SetInt(SAVE_KEY_POTION_ROOM, unlockedHubKey ? 1 : 0);
				saveManager.SetInt(SAVE_KEY_QUOTA_SESSIONS_COMPLETED, quotaSessionsCompleted);

				// Persist props, rooms
				SavePersistNetworkObjects();

				// Write to drive
				saveManager.WriteCurrent();
			}
		}

		/// <summary>
		/// Save props and rooms, hub props
		/// </summary>
		[Server]
		private void SavePersistNetworkObjects()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::SavePersistNetworkObjects()' called when server was not active");
				return;
			}
			// Inactive objects are included, so disabled props still record their state.
			foreach (var persistNetObj in FindObjectsByType<PersistNetworkObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
			{
				persistNetObj.SaveState();
			}

			//* Must save after props since this uses prefabIndex's for we refer to spawning props when room syncs
			foreach (RoomPersistence roomPersistence in FindObjectsByType<RoomPersistence>(FindObjectsInactive.Include, FindObjectsSortMode.None))
			{
				// Save room state to backend data
				roomPersistence.SaveAll();
			}

			// Hub props are saved last, and this step is skipped when no persistence component is
			// assigned.
			_hubPropsPersistence?.SaveHubProps();
		}

		/// <summary>
		/// Load saved values into runtime
		/// </summary>
		[Server]
		private void RestoreGameData()
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::RestoreGameData()' called when server was not active");
				return;
			}
			// Without a SaveManager, the defaults from SvResetGameState remain. Each key is
			// optional, and a missing one keeps the current value.
			if (!Service.Get(out SaveManager saveManager)) return;

			// currency/score
			if (saveManager.TryGetInt(SAVE_KEY_GOLD, out int goldSave))
				gold = goldSave;

			if (saveManager.TryGetInt(SAVE_KEY_ROUND_CURRENT, out int roundCurrentSave))
				currentRound = roundCurrentSave;

			if (saveManager.TryGetInt(SAVE_KEY_ROUNDS_TOTAL, out int totalRoundsSave))
				totalRoundsPlayed = totalRoundsSave;

			if (saveManager.TryGetInt(SAVE_KEY_SCORE_CURRENT, out int scoreCurrentSave))
				totalScore = scoreCurrentSave;

			if (saveManager.TryGetInt(SAVE_KEY_POTION_ROOM, out int potionRoomSave))
				unlockedHubKey = potionRoomSave == 1;

			// The session count is restored before the goal because the goal is derived from it.
			// With 2 sessions saved, the goal becomes manualQuotaGoals[2] and the saved goal is
			// ignored. With 7 sessions, the goal is taken from the save, or else computed as the
			// last entry × multiplier³.
			if (saveManager.TryGetInt(SAVE_KEY_QUOTA_SESSIONS_COMPLETED, out int quotaSessionsCompletedSave))
				quotaSessionsCompleted = quotaSessionsCompletedSave;

			// Only restore quota if we're beyond manual quotas, otherwise use manual quota
			if (quotaSessionsCompleted < manualQuotaGoals.Length)
			{
				// Use manual quota for this session
				currentQuotaScoreGoal = manualQuotaGoals[quotaSessionsCompleted];
			}
			else
			{
				// Beyond manual quotas, restore from save or calculate
				if (saveManager.TryGetInt(SAVE_KEY_QUOTA_CURRENT, out int quotaCurrentSave))
				{
					currentQuotaScoreGoal = quotaCurrentSave;
				}
				else if (manualQuotaGoals != null && manualQuotaGoals.Length > 0)
				{
					int baseQuota = manualQuotaGoals[manualQuotaGoals.Length - 1];
					int sessionsAfterManual = quotaSessionsCompleted - manualQuotaGoals.Length + 1;
					currentQuotaScoreGoal = Mathf.RoundToInt(baseQuota * Mathf.Pow(sessionQuotaMultiplier, sessionsAfterManual));
				}
				else
				{
					currentQuotaScoreGoal = quotaScoreGoal;
				}
			}
		}

		#endregion

		#region Debugging

		public void SetRoundTimeLeft(float timeLeft)
		{
			Debug.Log($"[GameManager] SetRoundTimeLeft: {timeLeft}");

			// Converts remaining time into elapsed time: baseRoundDuration 600 and timeLeft 30
			// give 570 elapsed, and a timeLeft above the duration gives 0.
			float elapsed = Mathf.Max(0f, baseRoundDuration - timeLeft);
			roundTimeElapsed = elapsed;
		}

		#endregion

		#region Mirror

		/// <summary>
		/// Its hook drives the ghost ambience on clients; OnRoundTimerEnded sets it and
		/// SvResetRoundState clears it.
		/// </summary>
		[SyncVar(hook = nameof(OnGhostSpawnedChanged))]
        private bool ghostSpawned = false;
		
		/// <summary>
		/// Seconds for the ambience weight to fade in or out.
		/// </summary>
		[SerializeField, Min(0f)] private float ghostSequenceLerpDuration = 3f;
		[Header("Ghost Sequence Settings")]
		[SerializeField] private UnityEngine.Rendering.Volume ghostSequenceAmbientVolume;
		[SerializeField] private EventReference ghostSequenceLoopSfx;
        /// <summary>
        /// Handle to the running loop. It is checked with isValid so only one loop starts, and it
        /// is stopped in both SetGhostSequenceEnabled and OnDestroy.
        /// </summary>
        private FMOD.Studio.EventInstance ghostSequenceLoopSfxInstance;

		[Command(requiresAuthority = false)]
		public void CmdDebugLoseSession()
		{
		}

		[Command(requiresAuthority = false)]
		public void CmdDebugForceGameOver()
		{ 
		}

		[Command(requiresAuthority = false)]
		public void CmdDebugWinSession()
		{
		}

		#region FMOD Stuff
		
		private IEnumerator IE_SetGhostSequenceAmbienceEnabled()
		{
			// After the 0.5 s pause, the target is read from ghostSpawned, so a flag change during
			// the pause decides the direction. The weight is lerped from its current value by
			// frame time, then set exactly at the end because the last step can overshoot the
			// duration.
			yield return new WaitForSeconds(0.5f);

			float startWeight = ghostSequenceAmbientVolume.weight;
			float endWeight = ghostSpawned ? 1f : 0f;
			float lerpDuration = ghostSequenceLerpDuration;
			float elapsed = 0f;
			
			while (elapsed < lerpDuration)
			{
				elapsed += Time.deltaTime;
				float t = elapsed / lerpDuration;
				ghostSequenceAmbientVolume.weight = Mathf.Lerp(startWeight, endWeight, t);
				yield return null;
			}

			ghostSequenceAmbientVolume.weight = endWeight;
		}
		
		/// <summary>
		/// Enabling activates the volume, starts the fade coroutine, and starts the loop if none is
		/// valid. Disabling deactivates the volume, zeroes its weight, and stops the loop with a
		/// fade-out before releasing it.
		/// </summary>
		private void SetGhostSequenceEnabled(bool isEnabled)
		{
			//* Force enable gameobject to do lerp fading
			ghostSequenceAmbientVolume.gameObject.SetActive(isEnabled);
			
			if (isEnabled)
			{
				StopCoroutine(IE_SetGhostSequenceAmbienceEnabled());
				StartCoroutine(IE_SetGhostSequenceAmbienceEnabled());

				if (!ghostSequenceLoopSfxInstance.isValid() && Service.Get<AudioManager>(out var audioManager))
				{
					ghostSequenceLoopSfxInstance = audioManager.PlayLoopingEvent(ghostSequenceLoopSfx, default);
				}
			}
			else
			{
				StopCoroutine(IE_SetGhostSequenceAmbienceEnabled());
				ghostSequenceAmbientVolume.weight = 0;
				
				if (ghostSequenceLoopSfxInstance.isValid())
				{
					ghostSequenceLoopSfxInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
					ghostSequenceLoopSfxInstance.release();
				}
			}
		}
		
		#endregion

		private void OnGhostSpawnedChanged(bool oldValue, bool newValue)
		{
			SetGhostSequenceEnabled(newValue);
		}
		
		#region OnPlayerJoinedMessage

		/// <summary>
		/// Server-side only. Notify all clients that a player has connected.
		/// </summary>
		[Server]
		public void NotifyPlayerConnected(NetworkConnectionToClient conn)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::NotifyPlayerConnected(Mirror.NetworkConnectionToClient)' called when server was not active");
				return;
			}
			if (!isServer)
				return;

			OnPlayerConnected?.Invoke(conn.connectionId);
		}

		/// <summary>
		/// Server-side only. Notify all clients that a player has disconnected.
		/// </summary>
		[Server]
		public void NotifyPlayerDisconnected(NetworkConnectionToClient conn)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::NotifyPlayerDisconnected(Mirror.NetworkConnectionToClient)' called when server was not active");
				return;
			}
			if (!isServer)
				return;

			OnPlayerDisconnected?.Invoke(conn.connectionId);
		}

		/// <summary>
		/// Server-side only. Notify all clients that a player has spawned.
		/// </summary>
		[Server]
		public void NotifyPlayerSpawned(Pawn pawn)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::NotifyPlayerSpawned(ZALVIFEN.Pawn)' called when server was not active");
				return;
			}
			if (!isServer)
				return;

			// The event is raised before HandlePlayerSpawned assigns the costume and late-join
			// state.
			OnPlayerSpawned?.Invoke(pawn);
			HandlePlayerSpawned(pawn);
		}

		[Server]
		public void HandlePlayerSpawned(Pawn pawn)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::HandlePlayerSpawned(ZALVIFEN.Pawn)' called when server was not active");
				return;
			}
			if (!isServer)
				return;

			//* Set respective costume
			int costumeIndex = GetAvailableCostumeIndex();
			// The costume comes from indexes not worn by other pawns in playersByPlayerId.
			pawn.PawnMaterial.ApplyCostume(costumeIndex);

			// Force them to spectate if they spawned during an active round
			if (RoundActive)
			{
				// A pawn that spawns during the Dungeon state is marked dead and late-joined.
				// TryEndRound then does not count it as alive, and SvEndRound leaves it out of the
				// penalty count. It is placed at a random spawn point and becomes a spectator
				// after 1 s.
				pawn.IsDead = true;
				pawn.LateJoinedActiveRound = true;

				// Wait some time for any other spawning things to happen like disable spectating
				TeleportPlayerToRandomSpawnPoint(pawn);
				StartCoroutine(IE_EnableSpectatingDelayed());

				IEnumerator IE_EnableSpectatingDelayed()
				{
					yield return new WaitForSeconds(1f);
					pawn.Spectate.EnableSpectator();
				}
			}
		}

		[Server]
		public void HandlePlayerDeath(Pawn pawn)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::HandlePlayerDeath(ZALVIFEN.Pawn)' called when server was not active");
				return;
			}
			if (!isServer)
				return;

			if (pawn == null)
			{
				Debug.LogError("[GameManager] HandlePlayerDeath - pawn is null");
				return;
			}

			// The order here matters. Listeners hear of the death first. Props are tracked before
			// they are dropped, so SvRoundFinish can recover them to the lobby. Spectators of this
			// pawn are reset, the body moves to an active revive chant if there is one, and only
			// then is the end condition checked.
			OnPlayerDeath?.Invoke(pawn);

			// Track and drop props etc
			lostItemsTracker.SvTrackDroppedProps(pawn);
			pawn.SvDropAllProps();

			//* Update spectate UI
			SpectateManager.Instance.ResetSpectatorsOfPlayer((int)pawn.netId, false);

			//* Teleport body to Revive Chant
			ReviveChant reviveChant = ReviveChant.GetActiveReviveChant();
			if (reviveChant != null)
			{
				// sort players on chant by their index, and teleport them around the chant
				reviveChant.TeleportPawnToChant(pawn);
			}

			// Check if game should end
			TryEndRound();
		}

		[Server]
		public void HandlePlayerDisconnected(Pawn pawn)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::HandlePlayerDisconnected(ZALVIFEN.Pawn)' called when server was not active");
				return;
			}
			if (!isServer)
				return;

			// Null pawns are ignored. In the Dungeon state, props are tracked and dropped as on
			// death; otherwise the inventory is cleaned up for disconnect. In both cases
			// TryEndRound then checks whether the remaining players end the round.
			if (pawn == null) return;

			// Drop props if the player was in the round
			if (CurrentGameState == GameState.Dungeon)
			{
				// destroyObject true so unequipping frees network objects on server
				// Track and drop props (track only when alive/not extracted - matches destroy when dead)
				lostItemsTracker.SvTrackDroppedProps(pawn);
				pawn.SvDropAllProps();
			}
			else
			{
				// Lobby/idle: ensure equipped props are despawned and pickups disabled
				pawn.Inventory?.ServerCleanupForDisconnect();
			}

			// Update spectate UI
			SpectateManager.Instance.ResetSpectatorsOfPlayer((int)pawn.netId, false);

			// Check if remaining players are all dead or if game should end
			TryEndRound();
		}

		/// <summary> Server-only method </summary>
		private int GetAvailableCostumeIndex()
		{
			// Returns the lowest index no pawn wears: with 4 costumes and pawns wearing 0 and 2,
			// it returns 1. If all are taken, it uses the player count modulo the costume count,
			// so 5 players and 4 costumes give 1.
			int costumeCount = UIManager.Instance.CostumeCount;

			List<int> availableCostumeIndexes = new List<int>(costumeCount);

			// setup indexes
			for (int i = 0; i < costumeCount; i++)
			{
				availableCostumeIndexes.Add(i);
			}

			//* Remove indexes being used by currently connected players
			foreach (Pawn pawn in playersByPlayerId.Values)
			{
				if (pawn != null)
				{
					availableCostumeIndexes.Remove(pawn.CostumeId);
				}
			}

			if (availableCostumeIndexes.Count > 0)
				return availableCostumeIndexes[0];

			// All costumes in use — still use a deterministic index so pawns get distinct materials
			return playersByPlayerId.Count % costumeCount;
		}

		/// <summary>
		/// Relays a join announcement from any client to all clients.
		/// </summary>
		[Command(requiresAuthority = false)]
		public void CmdOnPlayerJoinedMessage(Pawn pawn)
		{
			RpcOnPlayerJoinedMessage(pawn);
		}

		/// <summary> Kick a player from the multiplayer session (e.g. from in-game pause menu). Server-only; validates requester via connection so only the host can kick. </summary>
		[ServerCallback]
		public void RequestKickPlayer(int requesterPlayerNetId, int targetPlayerNetId)
		{
			// ServerCallback makes this do nothing on clients. The requester must be a known pawn
			// whose connection is a LocalConnectionToClient, which is the host's own client.
			// Self-kicks, AI targets and targets without a connection are ignored.
			if (!NetworkServer.active)
				return;
			if (!NetworkServer.active)
				return;
			if (requesterPlayerNetId == targetPlayerNetId)
				return;

			if (!playersByPlayerId.TryGetValue(requesterPlayerNetId, out var requester) || requester == null)
				return;
			var conn = requester.connectionToClient;
			if (conn == null)
				return;
			if (conn is not LocalConnectionToClient)
			{
				Debug.LogWarning("[GameManager] Kick rejected: only the host can kick players.");
				return;
			}

			if (!playersByPlayerId.TryGetValue(targetPlayerNetId, out var target) || target == null)
				return;
			if (target.IsAI)
				return;
			var targetConn = target.connectionToClient;
			if (targetConn == null)
				return;

			// Parse Steam ID from connection address (Steamworks transport stores it as string)
			ulong? steamIdOpt = null;
			// When the address does not parse as a number, the Steam lobby kick and the blacklist
			// are skipped, and only the disconnect happens.
			if (ulong.TryParse(targetConn.address, out ulong steamId))
				steamIdOpt = steamId;

			if (steamIdOpt.HasValue && Service.Get<SteamController>(out var controller))
			{
				// First remove from lobby
				controller.RequestKickFromSteamLobby(steamIdOpt.Value);
			}

			// Add to persistent blacklist
			if (NetworkManager.singleton is YapNetworkManager ypNetworkManager && steamIdOpt.HasValue)
			{
				ypNetworkManager.AddToKickBlacklist(steamIdOpt.Value);
			}

			// Send kicked message before disconnect
			string playerName = target.PlayerName ?? "";
			string colorHex = UnityEngine.ColorUtility.ToHtmlStringRGB(target.GetPawnCostumeColor());
			// The chat notice is sent before Disconnect, so it goes out while the target is still
			// connected.
			RpcSendKickedChatMessage(playerName, colorHex);

			// Disconnect client
			targetConn.Disconnect();

			Debug.Log($"[GameManager] Kicked player {targetPlayerNetId} ({target.PlayerName}).");
		}

		[ClientRpc]
		private void RpcOnPlayerJoinedMessage(Pawn pawn)
		{
			StopCoroutine(IE_Delayed());
			StartCoroutine(IE_Delayed());

			IEnumerator IE_Delayed()
			{
				// Wait until they get all the info about their fellow pawns from sync
				yield return new WaitForSeconds(.5f);

				string poohead = pawn.PlayerName;
				string col = ColorUtility.ToHtmlStringRGB(pawn.GetPawnCostumeColor());
				string whiteCol = ColorUtility.ToHtmlStringRGB(UnityEngine.Color.white);

				// This is the format used when no LocalisationManager is registered.
				// Utility.TryFormat puts the colour-tagged name into its {0} slot.
				string playerJoinFormat = "{0} Joined";

				if (Service.Get(out LocalisationManager localisationManager))
				{
					playerJoinFormat = localisationManager.CurrentTranslator.Translate("UI_PLAYER_JOINED", null);
				}

				// Host rendering their name
				// Formats their name from the lobby before they get their nick overriden by spawning system
				if (isLocalPlayer && Service.Get(out YapNetworkManager networkManager))
				{
					poohead = networkManager.PlayerName;
				}

				// Construct the chat message
				poohead = $"<color=#{col}>{poohead}</color>";
				// The whole line is wrapped in white, and only the name is tinted in the pawn's
				// costume colour.
				string globalChatMessage = $"<color=#{whiteCol}>{(global::Utilities.Utility.TryFormat(playerJoinFormat, poohead))}</color>";

				UIManager.Instance.uiChat.UpdateChat(UIChat.ChatType.System, "System", globalChatMessage, col);
			}

		}

		private void OnPlayerDisconnectedMessage(int playerId)
		{
			// Runs wherever ClOnPlayerDisconnected is invoked. Unknown ids and the local player's
			// own pawn are ignored, and an inactive manager returns early because Unity cannot
			// start coroutines on an inactive GameObject.
			if (!playersByPlayerId.TryGetValue(playerId, out var pawn))
				return;

			// Don't show for ourselves
			if (pawn.isLocalPlayer)
				return;

			if (!gameObject.activeInHierarchy)
				return;

			StopCoroutine(IE_Delayed());
			StartCoroutine(IE_Delayed());

			IEnumerator IE_Delayed()
			{
				// Wait until they get all the info about their fellow pawns from sync
				yield return new WaitForSeconds(.5f);

				string pooheadName = pawn.PlayerName;
				string col = ColorUtility.ToHtmlStringRGB(pawn.GetPawnCostumeColor());
				string whiteCol = ColorUtility.ToHtmlStringRGB(UnityEngine.Color.white);

				#region Localise
				string playerLeftFormat = "{0} Joined";

				if (Service.Get(out LocalisationManager localisationManager))
				{
					playerLeftFormat = localisationManager.CurrentTranslator.Translate("UI_PLAYER_DISCONNECTED", null);
				}
				#endregion

				// Host rendering their name
				// Formats their name from the lobby before they get their nick overriden by spawning system
				if (isLocalPlayer && Service.Get(out YapNetworkManager networkManager))
				{
					pooheadName = networkManager.PlayerName;
				}

				// Construct the chat message
				pooheadName = $"<color=#{col}>{pooheadName}</color>";
				string globalChatMessage = $"<color=#{whiteCol}>{(global::Utilities.Utility.TryFormat(playerLeftFormat, pooheadName))}</color>";

				UIManager.Instance.uiChat.UpdateChat(UIChat.ChatType.System, "System", globalChatMessage, col);
			}
		}
		
		/// <summary> Search spawned pawns across server and client connections </summary>
		public static bool TryGetPawnByNetId(uint netId, out Pawn pawn)
		{
			// Host/Server can look up server pawns/network objects by netId
			if (NetworkServer.active)
			{
				// Better use this lookup instead now as we support standalone network objects not attached to a 'server' instance
				if (NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity identity))
					return identity.TryGetComponent(out pawn);
			}

			// Clients can look up client pawns/network objects by netId
			if (NetworkClient.active && NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity identity2))
			{
				// The client table is consulted when the server is inactive or has no entry for
				// netId. A server entry without a Pawn component returns false without checking
				// the client side.
				return identity2.TryGetComponent(out pawn);
			}

			// Couldn't locate requested object
			pawn = null;
			return false;
		}


		/// <summary> Search spawned objects across server and client connections </summary>
		public static bool TryGetNetworkIdentityByNetId(uint netId, out NetworkIdentity identity)
		{
			// Same order as TryGetPawnByNetId, server table first and then client table, so a host
			// finds server-side objects.
			if (NetworkServer.active)
			{
				if (NetworkServer.spawned.TryGetValue(netId, out identity))
					return true;
			}
			
			if (NetworkClient.active)
			{
				if (NetworkClient.spawned.TryGetValue(netId, out identity))
					return true;
			}

			identity = null;
			return false;
		}
		#endregion

		/// <summary>
		/// Clamps a force by the given mass.
		/// </summary>
		public static float GetMassClampedForce(float force, float mass)
		{
			// Caps force at mass × 20: a force of 100 on mass 2 becomes 40, while a force of 30
			// stays 30.
			return Mathf.Min(force, mass * MaxForceByMass);
		}
		
		/// <summary>
		/// Clamps the magnitude of a force by the given mass.
		/// </summary>
		public static Vector3 GetMassClampedForce(Vector3 force, float mass)
		{
			// The vector keeps its direction; only its length is capped at mass × 20.
			return Vector3.ClampMagnitude(force, mass * MaxForceByMass);
		}
		#endregion
		
		[ClientRpc]
		public void RpcOnScoreEvent(int addScore, NetworkIdentity networkIdentity)
		{
			// The identity may be null on a receiving client, in which case nothing is shown.
			if (networkIdentity == null) return;

			OnScoreEvent(networkIdentity.transform.position, addScore);
		}

		[ClientRpc]
		public void RpcOnScoreEvent(int addScore, Vector3 position)
		{
			OnScoreEvent(position, addScore);
		}
		
		public void OnScoreEvent(Vector3 position, int score)
		{
			// A score of 0 shows nothing. Otherwise the popup shows the value and SpawnChaosVfx
			// spawns one effect per point, so 25 points spawn 25 effects and a negative score
			// spawns none.
			if (score == 0)
				return;

			UIManager.Instance.uiGame.uiPopUp.SpawnPopUpPoints(score, UIPopUp.PointType.Positive, position);
			SpawnChaosVfx(position, score);
		}

		public void SpawnChaosVfx(Vector3 origin, int count)
		{
			// The spawned effects are given the transform of the nearest pawn that is neither dead
			// nor extracted, compared by squared distance. With no such pawn, or no configured
			// prefab, nothing spawns.
			Pawn closestAlive = null;

			float closestDistSqr = float.MaxValue;
			foreach (Pawn pawn in playersByPlayerId.Values)
			{
				if (pawn.IsDead || pawn.IsExtracted) continue;
				
				float distSqr = (pawn.transform.position - origin).sqrMagnitude;
				if (distSqr >= closestDistSqr) continue;
				
				closestDistSqr = distSqr;
				closestAlive = pawn;
			}

			if (closestAlive == null || ChaosVfxConfiguration.Prefab == null) return;

			for (int i = 0; i < count; i++)
			{
				_chaosVfxPool.Spawn(origin, closestAlive.transform);
			}
		}

		#region Constant Popup

		[TargetRpc]
		public void TargetShowItemDroppedMessage(NetworkConnection target)
		{
			if (uiGame != null)
			{
				uiGame.OnItemDroppedMessage();
			}
		}

		#endregion

		#region GhostSequenceBegin

		[ClientRpc]
		public void RpcGhostSequenceBegin()
		{
			UIManager.Instance.uiGame.uiGameRound.OnGhostSequenceBegin();
		}

		#endregion

		#region Sounds

		/// <summary>
		/// Plays a random game music clip.
		/// </summary>
		[ClientRpc]
		public void RpcPlayRandomGameMusic()
		{
			if (Service.Get(out AudioManager audioManager))
			{
				// Uses the integer part of the synced network time rather than a local random
				// number, so clients pass the same or a nearby index.
				int vibesIndex = (int)NetworkTime.time;
				audioManager.OnPlayRandomGameMusic(vibesIndex);
			}
		}

		/// <summary>
		/// All players will hear this sfx event played at a vector3 position
		/// </summary>
		[ClientRpc]
		public void RpcPlaySfxEvent(int id, Vector3 position)
		{
			if (Service.Get(out AudioManager audioManager))
			{
				audioManager.PlayEvent(id, position);
			}
		}
		
		/// <summary>
		/// All players will hear this sfx event played at a vector3 position
		/// </summary>
		[ClientRpc]
		public void RpcPlaySfxEvent(int id, float volume, Vector3 position)
		{
			if (Service.Get(out AudioManager audioManager))
			{
				audioManager.PlayEvent(id, position, volume);
			}
		}

		/// <summary>
		/// Client-only
		/// </summary>
		[TargetRpc]
		public void TargetPlaySfxEvent(NetworkConnection conn, int id, float volume, Vector3 position)
		{
			if (conn == null)
				return;
			
			if (Service.Get(out AudioManager audioManager))
			{
				audioManager.PlayEvent(id, position, volume);
			}
		}

		[TargetRpc]
		public void TargetPlaySfxEventAttached(NetworkConnection conn, uint targetNetId, int id, float volume)
		{
			// netIds unknown on this client are ignored. The sound is parented to the object's
			// transform so it moves with it.
			if (!NetworkClient.spawned.TryGetValue(targetNetId, out NetworkIdentity identity))
				return;

			if (Service.Get(out AudioManager audioManager))
			{
				audioManager.PlayEvent(id, identity.transform.position, volume, parent: identity.transform);
			}
		}
		#endregion

		#region VFX
		
		[ClientRpc]
		public void RpcSpawnVfx(int id, Vector3 position)
		{
			VfxManager.Instance.SpawnVfx(id, position, Quaternion.identity);
		}
		
		[ClientRpc]
		public void RpcSpawnVfxOnEntity(int id, uint attachedNetId)
		{
			if (!NetworkClient.spawned.TryGetValue(attachedNetId, out NetworkIdentity identity)) return;
			VfxManager.Instance.SpawnVfx(id, identity.transform.position, Quaternion.identity, identity.transform);
		}
		
		[Command(requiresAuthority = false)]
		public void CmdSpawnVfxOnEntityExcludeOwner(int id, uint attachedNetId)
		{
			RpcSpawnVfxOnEntityExcludeOwner(id, attachedNetId);
		}
		
		/// <summary>
		/// includeOwner = false excludes the client that owns this manager's NetworkIdentity, not
		/// the owner of the object named by attachedNetId.
		/// </summary>
		[ClientRpc(includeOwner = false)]
		public void RpcSpawnVfxOnEntityExcludeOwner(int id, uint attachedNetId)
		{
			if (!NetworkClient.spawned.TryGetValue(attachedNetId, out NetworkIdentity identity)) return;
			VfxManager.Instance.SpawnVfx(id, identity.transform.position, Quaternion.identity, identity.transform);
		}

		[ClientRpc]
		public void RpcSpawnVfxOnEntity(int id, uint attachedNetId, float destroyDelay)
		{
			if (!NetworkClient.spawned.TryGetValue(attachedNetId, out NetworkIdentity identity)) return;
			VfxManager.Instance.SpawnVfx(id, identity.transform.position, Quaternion.identity, identity.transform, destroyDelay);
		}
		#endregion

		#region Interest Event
		public void CreateInterestEvent(Vector3 worldPosition, float radius, InterestEventType eventType = InterestEventType.Noise, uint ownerNetId = 0, float ttl = 0.1f)
		{
			// Exit early, invalid value
			if (radius <= 0f)
				return;

			// Non-positive radii are dropped before either path. A client forwards the request
			// through a command that needs no authority, and the server spawns the caster itself.
			if (!isServer)
			{
				CmdCreateInterestEvent(worldPosition, radius, eventType, ownerNetId, ttl);
				return;
			}

			SpawnInterestEvent(worldPosition, radius, eventType, ownerNetId, ttl);
		}

		[Command(requiresAuthority = false)]
		private void CmdCreateInterestEvent(Vector3 worldPosition, float radius, InterestEventType eventType, uint ownerNetId, float ttl)
		{
			SpawnInterestEvent(worldPosition, radius, eventType, ownerNetId, ttl);
		}

		public InterestEventCaster SpawnInterestEvent(Vector3 worldPosition, float radius, InterestEventType eventType = InterestEventType.Noise, uint ownerNetId = 0, float ttl = 0.1f)
		{
			// Spawn prefab
			var instance = SpawnPrefab(eventPrefab, worldPosition, Quaternion.identity);
			// The caster is spawned locally with SpawnPrefab, not as a network object. Its
			// position is assigned again and its settings are written onto the instance, which
			// must carry an InterestEventCaster.
			instance.transform.position = worldPosition;

			var eventCaster = instance.GetComponent<InterestEventCaster>();
			eventCaster.EventType = eventType;
			eventCaster.Radius = radius;
			eventCaster.Ttl = ttl;
			eventCaster.OwnerNetId = ownerNetId;

			return eventCaster;
		}

		#endregion

		#region Chat
		
		/// <summary>
		/// Client -> Server. Send chat message to all clients.
		/// </summary>
		[Command(requiresAuthority = false)]
		public void CmdSendMessage(UIChat.ChatType chatType, int senderPlayerId, string message)
		{
			// Any client may call this; on each receiver, ClSendMessage drops messages whose
			// sender id is not in playersByPlayerId.
			RpcSendMessage(chatType, senderPlayerId, message);
		}
        
		
		/// <summary>
		/// Client -> Server. Send chat message to all clients.
		/// </summary>
		[Command(requiresAuthority = false)]
		public void CmdSendLocalisedMessage(UIChat.ChatType chatType, int senderPlayerId, string key)
		{
			RpcSendLocalisedMessage(chatType, senderPlayerId, key);
		}
		
		[ClientRpc]
		public void RpcSendLocalisedMessage(UIChat.ChatType chatType, int senderPlayerId, string key)
		{
			//* Translate request after being sent to clients so it sends to proper region

			string localisedMessage;

			// Each client translates with its own current language, and falls back to the raw key
			// when there is no LocalisationManager.
			if (Service.Get(out LocalisationManager localisationManager))
			{
				localisedMessage = localisationManager.CurrentTranslator.Translate(key, null);
            }
			else
			{
				localisedMessage = key;
			}

			ClSendMessage(chatType, senderPlayerId, localisedMessage);
		}

		[ClientRpc]
		public void RpcSendMessage(UIChat.ChatType chatType, int senderPlayerId, string message)
		{
			ClSendMessage(chatType, senderPlayerId, message);
		}

		/// <summary>
		/// Client-only: show kick notification in chat.
		/// </summary>
		[ClientRpc]
		private void RpcSendKickedChatMessage(string kickedPlayerName, string kickedPlayerColorHex)
		{
			// Returns without a message when the chat UI or LocalisationManager is missing; the
			// template key comes from UIManager.
			if (UIManager.Instance?.uiChat == null)
				return;

			LocalisationManager localisation;
			if (!Service.Get(out localisation))
				return;

			string templateKey = UIManager.Instance.playerKickedMessageKey;
			string template = localisation.CurrentTranslator.Translate(templateKey, null);
			string coloredName = "<color=#" + kickedPlayerColorHex + ">" + kickedPlayerName + "</color>";
			string message = Utility.TryFormat(template, coloredName);
			UIManager.Instance.uiChat.UpdateChat(UIChat.ChatType.System, "System", message, kickedPlayerColorHex);
		}

		private void ClSendMessage(UIChat.ChatType chatType, int senderPlayerId, string message)
		{
			// Senders not in playersByPlayerId are dropped silently. The try/catch below handles a
			// chat object whose GameObject access throws MissingReferenceException.
			if (!playersByPlayerId.TryGetValue(senderPlayerId, out var sender))
				return;
			
			if (UIManager.Instance == null || UIManager.Instance.uiChat == null)
			{
				Debug.LogWarning($"[GameManager] RpcSendMessage called but UIManager.Instance or uiChat is null");
				return;
			}

			UIChat chat = UIManager.Instance.uiChat;

			// Check if UIChat is still valid (hasn't been destroyed)
			try
			{
				if (!chat.gameObject.activeInHierarchy)
				{
					Debug.LogWarning($"[GameManager] RpcSendMessage called but UIChat GameObject is inactive");
					return;
				}
			}
			catch (MissingReferenceException)
			{
				Debug.LogWarning($"[GameManager] RpcSendMessage called but UIChat GameObject has been destroyed");
				return;
			}

			if (message == null)
			{
				Debug.LogWarning($"[GameManager] RpcSendMessage called with null message");
				return;
			}

			string coloredName = sender.PlayerName ?? "";
			string colorHex = ColorUtility.ToHtmlStringRGB(sender.GetPawnCostumeColor());

			chat.UpdateChat(chatType, coloredName, message, colorHex);
		}
		#endregion

		#region Player Spawn/Respawn

		[Command(requiresAuthority = false)]
		public void CmdTeleportPlayerToRandomSpawnPoint(Pawn pawn)
		{
			TeleportPlayerToRandomSpawnPoint(pawn);
		}

		[Server]
		public void TeleportPlayerToRandomSpawnPoint(Pawn pawn)
		{
			if (!NetworkServer.active)
			{
				Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.GameManager::TeleportPlayerToRandomSpawnPoint(ZALVIFEN.Pawn)' called when server was not active");
				return;
			}
			// Only active NetworkStartPositions are candidates. When there are none, the first
			// NetworkSpawner is used, and in either case the last grounded position is set to the
			// same point.
			NetworkStartPosition[] spawnPoints = FindObjectsByType<NetworkStartPosition>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
			Debug.Log($"[GameManager] Found {spawnPoints.Length} spawn points", this);

			if (spawnPoints.Length > 0)
			{
				int randomIndex = UnityEngine.Random.Range(0, spawnPoints.Length);
				Vector3 spawnPosition = spawnPoints[randomIndex].transform.position;

				Debug.Log($"[GameManager] Teleporting '{pawn.PlayerName}' to '{spawnPosition}' (NetworkStartPosition {spawnPoints[randomIndex].name})", this);
				// Teleport directly to respawn location
				pawn.SvTeleport(spawnPosition, true);

				// Track this position as last grounded so respawn doesn't teleport them back
				pawn.SvSetLastGroundedPosition(spawnPosition);
			}
			else
			{
				Debug.LogError($"[GameManager] No spawn points found for '{pawn.PlayerName}'", this);

				var spawner = FindFirstObjectByType<NetworkSpawner>();
				Debug.Log($"[GameManager] Found {spawner != null}", this);
				if (spawner != null)
				{
					Vector3 spawnPosition = spawner.transform.position;
					Debug.Log($"[GameManager] Teleporting '{pawn.PlayerName}' to '{spawnPosition}' (NetworkSpawner {spawner.name})", this);
					// Teleport directly to respawn location
					pawn.SvTeleport(spawnPosition, true);

					// Track this position as last grounded so respawn doesn't teleport them back
					pawn.SvSetLastGroundedPosition(spawnPosition);
				}
				else
				{
					Debug.LogError($"[GameManager] No spawn points found for '{pawn.PlayerName}'", this);
				}
			}
		}
		#endregion

		#region Props Syncing

		[Command(requiresAuthority = false)]
		public void CmdRequestSpawnNetworkPrefab(uint assetId, Vector3 position, Quaternion rotation, NetworkConnectionToClient sender = null)
		{
			if (!NetworkServer.active)
				return;
			// Only the server itself or the host's local connection may spawn this way; requests
			// from other clients return without a log.
			if (sender != null && sender != NetworkServer.localConnection) return;
			if (!Service.Get(out YapNetworkManager networkManager)) return;
            
            // Try to find the prefab in the NetworkManager spawnPrefabs using assetId
            if (TryGetNetworkPrefabFromAssetId(assetId, out var prefabNetIdentity))
            {
                networkManager.SpawnNetworkPrefab(prefabNetIdentity, position, rotation);
            }
            else
            {
                // This shouldn't happen for network prefabs
                Debug.LogError($"[GameManager] No prefab found with assetId {assetId} in NetworkManager spawnPrefabs");
            }
		}
		
		/// <summary>
		/// Find via reverse lookup of the prefab by assetId
		/// </summary>
		public bool TryGetNetworkPrefabFromAssetId(uint assetId, out NetworkIdentity prefabNetIdentity)
		{
			prefabNetIdentity = null;

			// Returns false when no network manager is registered.
			if (!Service.Get(out YapNetworkManager networkManager)) return false;
			
			if (networkManager.TryGetPrefabByAssetId(assetId, out prefabNetIdentity))
				return true;
				
			Debug.Log($"[GameManager] No prefab found with assetId {assetId} in NetworkManager spawnPrefabs");
			return false;
		}

		[Command(requiresAuthority = false)]
		public void CmdRequestDestroyNetworkObject(NetworkIdentity networkObject)
		{
			if (networkObject == null || !NetworkServer.active)
				return;

			// Only objects carrying SpawnedObjectTracker can be destroyed through this command;
			// other networked objects are left alone.
			if (!networkObject.TryGetComponent(out SpawnedObjectTracker _))
				return;
				
			NetworkServer.Destroy(networkObject.gameObject);
		}

		/// <summary> Clients can invoke this but will usually only do anything server sided... handle expected behaviour </summary>
		public static GameObject SpawnNetworkPrefab(NetworkIdentity prefab, Vector3 position, Quaternion rotation, bool trackSpawnedObject = true)
		{
			return SpawnNetworkPrefab(prefab, position, rotation, Vector3.one, trackSpawnedObject);
		}
		
		public static GameObject SpawnNetworkPrefab(NetworkIdentity prefab, Vector3 position, Quaternion rotation, Vector3 scale, bool trackSpawnedObject = true, bool disableRigidbody = false)
		{
			// Returns null when no network manager is registered or its spawn returns nothing.
			// With disableRigidbody set, the spawned body is made kinematic.
			if (Service.Get(out YapNetworkManager networkManager))
			{
				NetworkIdentity spawnedObject = networkManager.SpawnNetworkPrefab(prefab, position, rotation, scale, trackSpawnedObject);
				if (spawnedObject && disableRigidbody && spawnedObject.TryGetComponent(out Rigidbody spawnedBody))
					spawnedBody.isKinematic = true;
				return spawnedObject ? spawnedObject.gameObject : null;
			}

			return null;
		}

		/// <summary> Spawn any prefab instance. </summary>
		public static GameObject SpawnPrefab(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent = null)
		{
			// Prefabs registered with PrefabPool come from the pool; all others are instantiated.
			if (!PrefabPool.IsPooled(prefab)) return Instantiate(prefab, position, rotation, parent);
			
			return PrefabPool.Spawn(prefab, position, rotation, parent, true);
		}

		/// <summary> Despawn any prefab instance. </summary>
		public static void DespawnPrefabInstance(GameObject instance, float delay = 0)
		{
			if (instance == null) return;
			
			// Null returns early. Instances known to the pool go back to it after the delay;
			// others are destroyed after the delay.
			if (PrefabPool.HasInstance(instance))
			{
				PrefabPool.DespawnAfter(instance, delay);
			}
			else
			{
				Destroy(instance, delay); 
			}
		}

		#endregion
	}
}
