/*
 * Runs a revive area that is networked with Mirror. A server state machine moves through idle,
 * activate, chant start, chant active, chant complete, chant stop and deactivate. It moves on when
 * living pawns, and dead pawns near the centre, are found by a throttled sphere query that runs on
 * server and clients alike. During the chant the server steps through `_commandKeys` on a timer,
 * and each client shows a prompt for the current word. A spoken match on a client calls a command
 * that raises the server score, which is synced to clients as a byte that drives the effect
 * listeners. Timed phases start through RPCs that build NetworkTimers from server time, and each
 * client passes their progress to the listeners of that phase.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
	/// <summary>
	/// Component that puts the state machine, the client prompt UI and the effect listeners
	/// together. Server-only fields begin with `_sv` and client-only fields with `_cl`.
	/// </summary>
	public class ReviveChant : NetworkStateMachine<IState>
	{
		/// <summary>
		/// Radius of the sphere query that finds pawns in the area. The teleport routine also uses
		/// it to skip dead pawns that are already in range.
		/// </summary>
		[SerializeField] [Range( 1, 10 )] private float _chantRadius    = 6;
		/// <summary>
		/// Radius around the centre that a dead pawn must be within for `DeadPlayerPresent` to
		/// count it. Teleports place pawns within 75% of it.
		/// </summary>
		[SerializeField] [Range( 1, 10 )] private float _reviveRadius   = 3;
		/// <summary>
		/// The sphere query runs once every this many frames. The range starts at 1, so the modulo
		/// in `TrackPawns` never divides by zero.
		/// </summary>
		[SerializeField] [Range( 1, 60 )] private int   _physicsQueryRate  = 10;
		[SerializeField]                  private LayerMask _physicsQueryMask;

		/// <summary>
		/// Score added on the server for each word that is scored, at most once per word window.
		/// </summary>
		[SerializeField] [Range( 0f, 1f )]  private float    _wordScore = 0.1f;
		/// <summary>
		/// Score at which the synced progress byte reaches 255. With the defaults of 0.1 per word
		/// and 1 required, it takes ten scored words.
		/// </summary>
		[SerializeField] [Range( 0,  10 )]  private float    _requiredScore = 1;
		/// <summary>
		/// Base time each word is shown. Client prompts always use this value, while the server
		/// recalculates its own window after every full pass through the words.
		/// </summary>
		[SerializeField] [Range( 0,  10 )]  private float    _wordDuration = 2;
		/// <summary>
		/// Added to each recalculated server word window after the curve result is applied.
		/// </summary>
		[SerializeField]                    private float    _wordDurationBuffer = 0.05f;
		/// <summary>
		/// Keys looked up in VoiceManager to get the localised words for each chant step. Their
		/// order is the order of the prompts.
		/// </summary>
		[SerializeField]                    private string[] _commandKeys;
		/// <summary>
		/// Maps the normalised score (0..1) to a multiplier of `_wordDuration` when the server
		/// recalculates its word window.
		/// </summary>
		[SerializeField]                    private AnimationCurve _wordDurationCurve;
		
		/// <summary>
		/// Number of prompt copies made at client start. More are created on demand when the pool
		/// runs empty.
		/// </summary>
		[SerializeField]                    private int          _promptPoolSize = 5;
		/// <summary>
		/// Template text, hidden on client start, that the pooled prompts are copied from under the
		/// same parent.
		/// </summary>
		[SerializeField]                    private TMP_Text     _promptText;
		[SerializeField]                    private float        _scaleInDuration = 0.1f;
		[SerializeField]                    private float        _scaleOutDuration = 0.1f;
		[SerializeField]                    private AnimationCurve _scaleInCurve;
		[SerializeField]                    private AnimationCurve _scaleOutCurve;
		[SerializeField]                    private AnimationCurve _successPopCurve;
		[SerializeField]                    private Color _promptColorDefault = Color.white;
		[SerializeField]                    private Color _promptColorSuccess = Color.green;
		[SerializeField]                    private Color _promptColorFailure = Color.red;
		[SerializeField]                    private float        _successPopScale = 1.3f;
		[SerializeField]                    private float        _successPopDuration = 0.2f;
		[SerializeField]                    private float        _colorLerpSpeed = 5;
		[SerializeField]                    private float        _yAnimOffset = 0.5f;

		/// <summary>
		/// Each `*SequenceParent` is searched for SequenceListenerBehaviour children that receive
		/// the progress of that phase. Each duration sets the length of the NetworkTimer for that
		/// phase.
		/// </summary>
		[SerializeField] private GameObject _activateSequenceParent;
		[SerializeField] private float      _activateSequenceDuration = 1;
		[SerializeField] private GameObject _chantStartSequenceParent;
		[SerializeField] private float      _chantStartSequenceDuration = 1;
		[SerializeField] private GameObject _chantActiveSequenceParent;
		/// <summary>
		/// Speed, in progress units per second, at which the client's smoothed chant progress moves
		/// towards the synced value.
		/// </summary>
		[SerializeField] private float      _chantActiveSequenceLerpRate = 10;
		[SerializeField] private GameObject _chantCompleteSequenceParent;
		[SerializeField] private float      _chantCompleteSequenceDuration = 1;
		[SerializeField] private GameObject _chantStopSequenceParent;
		[SerializeField] private float      _chantStopSequenceDuration = 1;
		[SerializeField] private GameObject _deactivateSequenceParent;
		[SerializeField] private float      _deactivateSequenceDuration = 1;
		
		[SerializeField] VoiceEffectSequenceListener.Config _voiceEffect;
		[SerializeField] LevitateEffectSequenceListener.Config _levitateEffect;
		[SerializeField] WindZoneEffectSequenceListener.Config _windZoneEffect;
		[SerializeField] EyeEmissionSequenceListener.Config _eyeEffect;
		[SerializeField] MusicEffectSequenceListener.Config _musicEffect;
		[SerializeField] WordAudioEffectSequenceListener.Config _wordAudioEffect;

		/// <summary>
		/// Counts frames so that `TrackPawns` can throttle its physics query.
		/// </summary>
		private int     _frameCounter;
		/// <summary>
		/// Pawn owned by this client while it is inside the chant radius. Voice and chat events are
		/// subscribed only while it is set.
		/// </summary>
		private Pawn    _localPawn;

		/// <summary>
		/// Scratch list filled by each sphere query and cleared at the end of `TrackPawns`.
		/// </summary>
		private readonly List<Pawn> _syncPawns = new List<Pawn>();
		private readonly Collider[] _colliderCache = new Collider[30]; // Reusable collider cache for OverlapSphereNonAlloc
		
		// Server state
		private int   _svActiveWordIndex;
		/// <summary>
		/// Length of the current server word window. It is set to `_wordDuration` on chant entry
		/// and recalculated after each full pass of `_commandKeys`.
		/// </summary>
		private float _svWordDuration;
		private float _svWordElapsed;
		private float _svCurrentScore;
		/// <summary>
		/// True once the current word has been scored, which blocks double scoring within one
		/// window. The complete condition also requires it on the last word.
		/// </summary>
		private bool  _svWordScored;
		/// <summary>
		/// While true, the server word timer does not run, and the chant waits until someone says
		/// the first word.
		/// </summary>
		private bool  _svAwaitFirstWord;

		// Client state
		private int   _clActiveWordIndex;
		private float _clWordDuration;
		private float _clWordElapsed;
		/// <summary>
		/// Compared against incoming voice input: when it is longer than the input it is reset to
		/// empty, and its length sets how many leading characters of the input are skipped before
		/// matching.
		/// </summary>
		private string _clCachedVoiceInput;
		private Color _clCurrentColor;
		private bool  _clAwaitFirstWord;
		/// <summary>
		/// Client-side smoothed copy of `_chantActiveSequence / 255` that is fed to the
		/// chant-active listeners.
		/// </summary>
		private float _clLerpedActiveSequence;

		/// <summary>
		/// Idle prompts waiting for reuse. Prompts move between this queue and `_activePrompts`.
		/// </summary>
		private Queue<PromptInstance>                _promptPool;
		/// <summary>
		/// Prompts on screen. The newest is last, which `RpcClientSetActiveWord` relies on to fail
		/// the previous word.
		/// </summary>
		private List<PromptInstance>                 _activePrompts;
		
		private List<ISequenceListener>              _activateListeners;
		private List<ISequenceListener>              _chantStartListeners;
		private List<ISequenceListener>              _chantActiveListeners;
		private List<ISequenceListener>              _chantCompleteListeners;
		private List<ISequenceListener>              _chantStopListeners;
		private List<ISequenceListener>              _deactivateListeners;
		
		/// <summary>
		/// Filled by `TrackPawns` on each query frame and kept until the next one. These lists are
		/// read by the state conditions, the listeners, the revive and the public `IsActive`.
		/// </summary>
		private readonly List<Pawn> _deadPawns = new List<Pawn>();
		private readonly List<Pawn> _livingPawns = new List<Pawn>();
		private          LevitateEffectSequenceListener? _levitateEffectListener;
		private          MusicEffectSequenceListener? _musicEffectListener;
		private          WordAudioEffectSequenceListener? _wordAudioEffectListener;
		
		/// <summary>
		/// Phase timers, set by the matching `RpcStart*Sequence` handlers and read both by the
		/// state conditions and by the client progress updates in `Update`.
		/// </summary>
		private NetworkTimer _activateSequence;
		private NetworkTimer _chantStartSequence;
		private NetworkTimer _chantStopSequence;
		private NetworkTimer _chantCompleteSequence;
		private NetworkTimer _deactivateSequence;
		/// <summary>
		/// Chant progress packed into a byte and synced to clients: `(score / required) * 255`,
		/// truncated. For example a score of 0.3 of 1 gives 76. It is reset to 0 when the
		/// chant-active state exits.
		/// </summary>
		[SyncVar] private byte         _chantActiveSequence;

		/// <summary>
		/// Registry of the chants on the server, added in `OnStartServer` and removed in
		/// `OnStopServer`.
		/// </summary>
		private static readonly List<ReviveChant> _activeChants = new List<ReviveChant>();
		public static List<ReviveChant> ActiveChants => _activeChants;

		/// <summary>
		/// Client setup. It fills the prompt pool, collects the listeners of each phase from the
		/// scene children, and appends the listeners built in code to the chant-active phase. The
		/// music listener is also kept in a field so that `OnStopClient` can dispose of it.
		/// </summary>
		public override void OnStartClient()
		{
			_promptPool = new Queue<PromptInstance>();
			_activePrompts = new List<PromptInstance>();
			_promptText.gameObject.SetActive( false );

			// Pool
			for ( int i = 0; i < _promptPoolSize; i++ )
			{
				// Copies go under the template's parent so that `PromptInstance` captures the same
				// base local Y for each of them.
				var go = Instantiate( _promptText, _promptText.transform.parent );
				go.gameObject.SetActive( false );
				_promptPool.Enqueue( new PromptInstance( go, 0 ) );
			}
			
			// Sequencing
			var activateListeners = _activateSequenceParent.GetComponentsInChildren<SequenceListenerBehaviour>();
			var chantStartListeners = _chantStartSequenceParent.GetComponentsInChildren<SequenceListenerBehaviour>();
			var chantActiveListeners = _chantActiveSequenceParent.GetComponentsInChildren<SequenceListenerBehaviour>();
			var chantCompleteListeners = _chantCompleteSequenceParent.GetComponentsInChildren<SequenceListenerBehaviour>();
			var chantStopListeners = _chantStopSequenceParent.GetComponentsInChildren<SequenceListenerBehaviour>();
			var deactivateListeners = _deactivateSequenceParent.GetComponentsInChildren<SequenceListenerBehaviour>();

			_activateListeners = activateListeners.ToList<ISequenceListener>();
			_chantStartListeners = chantStartListeners.ToList<ISequenceListener>();
			_chantActiveListeners = chantActiveListeners.ToList<ISequenceListener>();
			_chantCompleteListeners = chantCompleteListeners.ToList<ISequenceListener>();
			_chantStopListeners = chantStopListeners.ToList<ISequenceListener>();
			_deactivateListeners = deactivateListeners.ToList<ISequenceListener>();

			_chantActiveListeners.Add( new VoiceEffectSequenceListener( this, _voiceEffect ) );
			_chantActiveListeners.Add( new EyeEmissionSequenceListener( this, _eyeEffect ) );
			_chantActiveListeners.Add( new WindZoneEffectSequenceListener( this, _windZoneEffect ) );

			// The word-audio listener is kept in a field because `RpcClientSetActiveWord` calls
			// its `PlayWord` directly. The levitate listener is kept because `FixedUpdate` drives
			// it each physics step.
			_musicEffectListener = new MusicEffectSequenceListener( this, _musicEffect );

			_levitateEffectListener = new LevitateEffectSequenceListener( this, _levitateEffect );
			_wordAudioEffectListener = new WordAudioEffectSequenceListener( this, _wordAudioEffect );
			_chantActiveListeners.Add( _levitateEffectListener );
			_chantActiveListeners.Add( _musicEffectListener );
			_chantActiveListeners.Add( _wordAudioEffectListener );
			
			// Subscribes so that the prompts on screen can be re-localised when the voice language
			// changes. `OnStopClient` removes the handler.
			if ( Service.Get( out VoiceManager voiceManager ) )
			{
				voiceManager.OnLanguageChanged += OnVoiceLanguageChanged;
			}
		}

		public override void OnStopClient()
		{
			_musicEffectListener?.Dispose();
			
			if ( Service.Get( out VoiceManager voiceManager ) )
			{
				voiceManager.OnLanguageChanged -= OnVoiceLanguageChanged;
			}
        }

        /// <summary>
        /// Rewrites prompts that are neither succeeded nor failed with the localised text of the
        /// current client word index.
        /// </summary>
        private void OnVoiceLanguageChanged(SystemLanguage language)
        {
            foreach ( var prompt in _activePrompts )
            {
	            if ( prompt.SuccessActive || prompt.FailActive )
		            continue;
	            
	            var key = _commandKeys[ _clActiveWordIndex ];
	            string localised = GetLocalisedVoiceCommandKey( key );
	            prompt.Text.text = localised;
            }
        }

        /// <summary>
        /// Registers the chant before starting the machine, so that `GetActiveReviveChant` can find
        /// it as soon as the server runs.
        /// </summary>
        public override void OnStartServer()
		{
			_activeChants.Add( this );
			StartMachine();
		}

		public override void OnStopServer()
		{
			_activeChants.Remove( this );
		}

		/// <summary>
		/// The machine starts in idle. InitState is registered but is only reached by an explicit
		/// transition.
		/// </summary>
		protected override IState GetInitialState()
		{
			return this.GetState<IdleState>();
		}

		/// <summary>
		/// Registers each state with its components. Where two condition components are added, the
		/// earlier one is listed first in the chain, so it is the one to read first when working
		/// out which transition wins. Some states have no exit for one combination and wait there:
		/// activate with living but no dead stays, and stop with living but no dead stays.
		/// </summary>
		protected override void OnInitializeCustomStates()
		{
			RegisterState( new InitState()
				.AddComponent( new StateLogOnEnterComponent( "[REVIVE] STATE_INIT" ) )
				.AddComponent( new StateActionOnEnterComponent( EnqueueTransition<IdleState> ) )
			);
			
			RegisterState( new IdleState()
				.AddComponent( new StateLogOnEnterComponent( "[REVIVE] STATE_IDLE" ) )
				.AddComponent( new StateActionOnConditionComponent( LivingPlayerPresent, EnqueueTransition<ActivateState> ) )
			);
			
			// On entry it starts the activate phase on clients and, after a one-second delay,
			// pulls dead pawns outside the chant radius into the area. The chant only starts once
			// the phase timer has finished and a dead pawn is within the revive radius.
			RegisterState( new ActivateState()
				.AddComponent( new StateLogOnEnterComponent( "[REVIVE] STATE_ACTIVATE" ) )
				.AddComponent( new StateActionOnEnterComponent( () =>
				{
					RpcStartActivateSequence( NetworkTime.time );
					TeleportDeadPlayers();
				} ) )
				.AddComponent( new StateActionOnConditionComponent( () => NetworkTimer.IsComplete( ref _activateSequence ) && ( !LivingPlayerPresent() ), EnqueueTransition<DeactivateState> ) )
				.AddComponent( new StateActionOnConditionComponent( () => NetworkTimer.IsComplete( ref _activateSequence ) && DeadPlayerPresent(), EnqueueTransition<ChantStartState> ) )
			);
			
			RegisterState( new ChantStartState()
				.AddComponent( new StateLogOnEnterComponent( "[REVIVE] STATE_CHANT_START" ) )
				.AddComponent( new StateActionOnEnterComponent( () =>
				{
					RpcStartChantStartSequence( NetworkTime.time );
				} ) )
				.AddComponent( new StateActionOnConditionComponent( () => NetworkTimer.IsComplete( ref _chantStartSequence ) && ( !LivingPlayerPresent() || !DeadPlayerPresent() ), EnqueueTransition<ChantStopState> ) )
				.AddComponent( new StateActionOnConditionComponent( () => NetworkTimer.IsComplete( ref _chantStartSequence ), EnqueueTransition<ChantActiveState> ) )
			);
			
			RegisterState( new ChantActiveState()
				.AddComponent( new StateLogOnEnterComponent( "[REVIVE] STATE_CHANT_ACTIVE" ) )
				.AddComponent( new StateActionOnEnterComponent( () =>
				{
					// Each chant begins at the first word with the base duration and waits for a
					// first spoken word before the server word timer runs.
					_svActiveWordIndex = 0;
					_svWordElapsed = 0;
					_svWordScored = false;
					_svWordDuration = _wordDuration;
					_svAwaitFirstWord = true;
					RpcClientSetActiveWord( _svActiveWordIndex, _svAwaitFirstWord );
				} ) )
				.AddComponent( new StateActionOnUpdateComponent( ProcessChantServer ) )
				.AddComponent( new StateActionOnConditionComponent( () => _chantActiveSequence >= byte.MaxValue && _svActiveWordIndex == _commandKeys.Length - 1 && _svWordScored, EnqueueTransition<ChantCompleteState> ) )
				.AddComponent( new StateActionOnConditionComponent( () => !LivingPlayerPresent() || !DeadPlayerPresent(), EnqueueTransition<ChantStopState> ) )
				.AddComponent( new StateActionOnExitComponent( ResetChantServer ) )
			);
			
			RegisterState( new ChantCompleteState()
				.AddComponent( new StateLogOnEnterComponent( "[REVIVE] STATE_CHANT_COMPLETE" ) )
				.AddComponent( new StateActionOnEnterComponent( () =>
				{
					RpcStartChantCompleteSequence( NetworkTime.time );
				} ) )
				.AddComponent( new StateActionOnConditionComponent( () => NetworkTimer.IsComplete( ref _chantCompleteSequence ), EnqueueTransition<ChantStopState> ) )
				.AddComponent( new StateActionOnExitComponent( ReviveDeadPlayers ) )
			);
			
			RegisterState( new ChantStopState()
				.AddComponent( new StateLogOnEnterComponent( "[REVIVE] STATE_CHANT_STOP" ) )
				.AddComponent( new StateActionOnEnterComponent( () =>
				{
					RpcStartChantStopSequence( NetworkTime.time );
					// Tells clients to stop waiting for the first word, so that any remaining
					// prompt timing runs freely.
					RpcClientClearAwaitFirstWord();
				} ) )
				.AddComponent( new StateActionOnConditionComponent( () => NetworkTimer.IsComplete( ref _chantStopSequence ) && ( !LivingPlayerPresent() ), () => EnqueueTransition<DeactivateState>() ) )
				.AddComponent( new StateActionOnConditionComponent( () => NetworkTimer.IsComplete( ref _chantStopSequence ) && DeadPlayerPresent() && LivingPlayerPresent(), EnqueueTransition<ChantStartState> ) )
			);
			
			RegisterState( new DeactivateState()
				.AddComponent( new StateLogOnEnterComponent( "[REVIVE] STATE_DEACTIVATE" ) )
				.AddComponent( new StateActionOnEnterComponent( () =>
				{
					RpcStartDeactivateSequence( NetworkTime.time );
				} ) )
				.AddComponent( new StateActionOnConditionComponent( () => NetworkTimer.IsComplete( ref _deactivateSequence ), () => EnqueueTransition<IdleState>() ) )
			);
		}

		/// <summary>
		/// Pawn tracking runs on every peer, so server conditions and client effects each use their
		/// own local view of who is in range. On a host both the server and the client branches
		/// run.
		/// </summary>
		private void Update()
		{
			TrackPawns();

			if ( isServer )
			{
				UpdateMachine();
			}
			
			if( isClient )
			{
				// Sequencing
				SetProgressListeners( _activateListeners, ref _activateSequence );
				SetProgressListeners( _chantStartListeners, ref _chantStartSequence );

				{
					// Turns the synced byte into 0..1, for example 76 / 255 ≈ 0.298. It then moves
					// the smoothed value towards it by at most `rate × deltaTime` per frame. At a
					// rate of 10, going from 0 to 1 takes at least 0.1 s.
					float progress = Mathf.Clamp01( _chantActiveSequence / (float) byte.MaxValue );
					_clLerpedActiveSequence = Mathf.MoveTowards( _clLerpedActiveSequence, progress, Time.deltaTime * _chantActiveSequenceLerpRate );

					for ( int i = 0; i < _chantActiveListeners.Count; i++ )
					{
						// Chant-active listeners are updated every client frame, unlike the timed
						// phases, which update only while their timer is running.
						_chantActiveListeners[ i ]?.SetProgress( _clLerpedActiveSequence );
					}
				}
				
				SetProgressListeners( _chantCompleteListeners, ref _chantCompleteSequence );
				SetProgressListeners( _chantStopListeners, ref _chantStopSequence );
				SetProgressListeners( _deactivateListeners, ref _deactivateSequence );
				
				ProcessChantClient();
			}
		}

		/// <summary>
		/// Levitation applies physics forces, so it runs in the fixed step. The listener exists
		/// only where `OnStartClient` ran.
		/// </summary>
		private void FixedUpdate()
		{
			_levitateEffectListener?.FixedUpdate();
		}

		/// <summary>
		/// Animates every active prompt: it faces the camera, scales in and out, drifts up, pops on
		/// success and tints on failure, and returns finished prompts to the pool. The loop runs
		/// backwards so that `RemoveAt` does not skip entries.
		/// </summary>
		private void ProcessChantClient()
		{
			for( int i = _activePrompts.Count - 1; i >= 0; i-- )
			{
				var prompt = _activePrompts[ i ];

				// I don't like this but it works
				var promptTransform = prompt.Text.transform;
				if( CameraManager.Instance?.MainCamera != null )
				{
					promptTransform.forward = CameraManager.Instance.MainCamera.transform.forward;
				}

				// While the chant waits for its first word, a prompt only advances to half its
				// duration and holds there. With a duration of 2 it stops at 1 s until the wait is
				// cleared.
				if (!_clAwaitFirstWord || prompt.Elapsed < prompt.Duration * 0.5f)
				{
					prompt.Elapsed += Time.deltaTime;
				}

				float scale;

				// Scale animation
				if( prompt.Elapsed < _scaleInDuration )
				{
					float t = prompt.Elapsed / _scaleInDuration;
					scale = _scaleInCurve.Evaluate(t);
					prompt.CurrentColor = _promptColorDefault;
				}
				else if( prompt.Elapsed > prompt.Duration - _scaleOutDuration )
				{
					float t = 1 - ( ( prompt.Elapsed - ( prompt.Duration - _scaleOutDuration ) ) / _scaleOutDuration );
					scale = _scaleOutCurve.Evaluate(t);
				}
				else
				{
					scale = 1;
				}

				// Y axis move animation
				float progress = Mathf.Clamp01(prompt.Elapsed / prompt.Duration);
				float offset = Mathf.Lerp(0, _yAnimOffset, progress);

				promptTransform.localScale = Vector3.one * scale;
				promptTransform.localPosition = new Vector3(promptTransform.localPosition.x, prompt.BaseY + offset, promptTransform.localPosition.z);

				if( prompt.SuccessActive )
				{
					if( prompt.SuccessElapsed < _successPopDuration )
					{
						prompt.SuccessElapsed += Time.deltaTime;
						
						float t = Mathf.Clamp01( prompt.SuccessElapsed / _successPopDuration );
						// The pop multiplies on top of the current scale: at a curve value of 0.5
						// and a pop scale of 1.3, s = 1.65.
						float s = _successPopCurve.Evaluate(t) * _successPopScale + 1;
						promptTransform.localScale = Vector3.one * ( scale * s );
					}

					prompt.CurrentColor = Color.Lerp( prompt.CurrentColor, _promptColorSuccess, Time.deltaTime * _colorLerpSpeed );
				}

				prompt.Text.color = prompt.CurrentColor;

				// Return to pool
				if( prompt.Elapsed >= prompt.Duration )
				{
					prompt.Text.gameObject.SetActive( false );
					_promptPool.Enqueue( prompt );
					_activePrompts.RemoveAt( i );
				}
				
				if( prompt.FailActive )
				{
					prompt.FailElapsed += Time.deltaTime;

					prompt.CurrentColor = Color.Lerp( prompt.CurrentColor, _promptColorFailure, Time.deltaTime * _colorLerpSpeed );
				}
			}
		}
		
		/// <summary>
		/// Server word timer. It does nothing until the first word is heard. Then it advances the
		/// index each window, clears the scored flag, and announces the new word to clients.
		/// </summary>
		private void ProcessChantServer()
		{
			if ( _svAwaitFirstWord )
				return;

			_svWordElapsed += Time.deltaTime;

			if( _svWordElapsed >= _svWordDuration )
			{
				_svWordElapsed = 0;
				_svWordScored = false;
				
				_svActiveWordIndex++;
				
				// After the last key, the index wraps to 0 and the window is recalculated from the
				// score. For example, with a curve value of 0.5, a base of 2 and a buffer of 0.05,
				// the next window is 1.05 s.
				if( _svActiveWordIndex >= _commandKeys.Length )
				{
					_svActiveWordIndex = 0;

					float t = Mathf.Clamp01(_svCurrentScore / _requiredScore);

					float duration = _wordDurationCurve.Evaluate(t) * _wordDuration;

					_svWordDuration = duration + _wordDurationBuffer;
				}
				
				RpcClientSetActiveWord( _svActiveWordIndex, _svAwaitFirstWord );
			}
		}

		/// <summary>
		/// Leaves `_svWordScored` and `_svAwaitFirstWord` alone, since the chant-active entry
		/// action sets them again.
		/// </summary>
		private void ResetChantServer()
		{
			_svCurrentScore = 0;
			_svActiveWordIndex = 0;
			_svWordElapsed = 0;
			_chantActiveSequence = 0;
		}

		/// <summary>
		/// Every `_physicsQueryRate` frames, it collects pawns from colliders in the chant radius
		/// and splits them into living and dead lists. It also attaches or detaches the voice
		/// handlers of the local pawn as that pawn enters or leaves. Between query frames the lists
		/// keep their last values.
		/// </summary>
		private void TrackPawns()
		{
			// Do the physics check every X frames
			_frameCounter++;
			
			if ( _frameCounter % _physicsQueryRate != 0 )
				return;


			// Physics happen here
			int hitCount = Physics.OverlapSphereNonAlloc( transform.position, _chantRadius, _colliderCache, _physicsQueryMask );
			for( int i = 0; i < hitCount; i++ )
			{
				if( _colliderCache[i].TryGetComponent(out Pawn pawn) )
				{
					_syncPawns.Add( pawn );
				}
			}
			
			// The local pawn left the area, so its voice and chat events are unhooked and it is
			// forgotten.
			if ( _localPawn != null && !_syncPawns.Contains( _localPawn ) )
			{
				_localPawn.Voice.OnVoicePartial -= OnVoiceInput;
				if ( UIManager.Instance?.uiChat != null )
				{
					UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceInput;
				}
				_localPawn = null;
			}
			
			_livingPawns.Clear();
			_deadPawns.Clear();
			
			// Sorting
			for ( int i = 0; i < _syncPawns.Count; i++ )
			{
				Pawn p = _syncPawns[ i ];
				
				if ( _localPawn == null && p.isLocalPlayer )
				{
					_localPawn = p;
					// The handler is removed before it is added, so repeated entries do not
					// subscribe twice.
					_localPawn.Voice.OnVoicePartial -= OnVoiceInput;
					_localPawn.Voice.OnVoicePartial += OnVoiceInput;
					if ( UIManager.Instance?.uiChat != null )
					{
						UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceInput;
						UIManager.Instance.uiChat.OnMessageSendVoice += OnVoiceInput;
					}
				}

				if ( p.IsDead )
				{
					_deadPawns.Add( p );
				}
				else
				{
					_livingPawns.Add( p );
				}
			}
			
			// Clean
			_syncPawns.Clear();
		}

		private bool LivingPlayerPresent() => _livingPawns.Count > 0;

		/// <summary>
		/// True when this peer's last query found a living pawn in the chant radius.
		/// </summary>
		public bool IsActive => LivingPlayerPresent();

		/// <summary>
		/// Returns the first registered chant with living pawns in range, or null if none has any.
		/// The registry is filled only on the server.
		/// </summary>
		public static ReviveChant GetActiveReviveChant()
		{
			for ( int i = 0; i < _activeChants.Count; i++ )
			{
				if ( _activeChants[ i ] != null && _activeChants[ i ].IsActive )
				{
					return _activeChants[ i ];
				}
			}
			
			return null;
		}

		/// <summary>
		/// Only dead pawns within `_reviveRadius` count. A dead pawn that is inside the chant
		/// radius but outside the revive radius does not start or keep the chant going.
		/// </summary>
		private bool DeadPlayerPresent()
		{
			// Trying to determine whether there are any players currently in the 
			// working area, since there is no need to trigger the chanting process otherwise.
			if( _deadPawns.Count <= 0 )
				return false;
			
			for( int i = 0; i < _deadPawns.Count; i++ )
			{
				var pawn = _deadPawns[ i ];

				if( pawn  == null )
					continue;

				if( PositionInResurrectionArea(pawn.transform.position) )
				{
					return true;
				}
			}
			
			return false;
		}

		/// <summary>
		/// Uses full 3D distance, so height counts as well as horizontal offset.
		/// </summary>
		private bool PositionInResurrectionArea( Vector3 position ) => Vector3.Distance( transform.position, position ) <= _reviveRadius;

		[Server]
		private void TeleportDeadPlayers() => StartCoroutine( TeleportDeadPlayersRoutine() );
		
		[Server]
		public void TeleportPawnToChant( Pawn pawn )
		{
			if ( pawn == null )
				return;

			// The horizontal offset stays within 0.75 × `_reviveRadius` and the height is 0.5 to
			// 1.5 above the centre. With a radius of 3, the farthest point is √(2.25² + 1.5²) ≈
			// 2.70, still inside the revive area.
			Vector2 random2d = Random.insideUnitCircle * ( _reviveRadius * 0.75f );
			float randomY = Random.Range( 0.5f, 1.5f );
			Vector3 destination = transform.position + new Vector3( random2d.x, randomY, random2d.y );
				
			// Updates the last grounded position too, with the same destination.
			pawn.SvTeleport( destination, true, true );
			pawn.SvSetLastGroundedPosition( destination );
		}

		#region Sequencing
		
		/// <summary>
		/// Pushes timer progress to a phase's listeners only while its timer is running. Once it
		/// completes, they keep whatever value they last received.
		/// </summary>
		private void SetProgressListeners( List<ISequenceListener> listeners, ref NetworkTimer timer )
		{
			if( !NetworkTimer.IsComplete( ref timer ) )
			{
				float t = timer.GetProgress();

				for( int i = 0; i < listeners.Count; i++ )
				{
					listeners[ i ]?.SetProgress( t );
				}
			}
		}
		
		#endregion
		
		/// <summary>
		/// Client voice and chat handler. It checks that the words of the current prompt's command
		/// all appear in the input in order, case-insensitively. On a match it marks the prompt as
		/// succeeded, clears the local first-word wait and tells the server.
		/// </summary>
		private void OnVoiceInput( string input )
		{
			if ( _localPawn == null || _localPawn.IsDead )
				return;
			
			if( string.IsNullOrEmpty(input) )
				return;
			
			_clCachedVoiceInput ??= string.Empty;
			if( _clCachedVoiceInput.Length > input.Length )
			{
				_clCachedVoiceInput = string.Empty;
			}
			
			// Skips the first `_clCachedVoiceInput.Length` characters of the input, which is none
			// while the cache is empty.
			string input1 = input.Remove( 0, _clCachedVoiceInput.Length );
			
			var key = _commandKeys[ _clActiveWordIndex ];

			if( !Service.Get( out VoiceManager voiceManager ) || !voiceManager.TryGetVoiceCommand( key, out string[] voiceCommands ) )
				return;

			int startIndex = -1;
			bool inputMatches = true;
			
			// Each word is searched for after the end of the previous match. For the words
			// ["rise","again"], "please rise up again" matches: rise is found at 7, then again is
			// found from 11. "again rise" fails, because nothing follows rise.
			for( int i = 0; i < voiceCommands.Length; i++ )
			{
				string word = voiceCommands[ i ];
				
				int wordIndex = input1.IndexOf( word, startIndex + 1, System.StringComparison.OrdinalIgnoreCase );
				if( wordIndex == -1 )
				{
					inputMatches = false;
					break;
				}

				startIndex = ( wordIndex + word.Length - 1 );
			}

			if( inputMatches )
			{
				string voiceCommand = string.Join( " ", voiceCommands );
				Debug.Log( $"[REVIVE] ClOnVoiceInput [ {voiceCommand} ]" );
				
				// Marks only the newest prompt whose text equals the joined command. It compares
				// against the localised prompt text, which `GetLocalisedVoiceCommandKey` builds
				// with the same space join.
				for( int i = _activePrompts.Count - 1; i >= 0; i-- )
				{
					var prompt = _activePrompts[ i ];

					if( prompt.Text.text != voiceCommand )
						continue;

					prompt.SuccessActive = true;
					prompt.SuccessElapsed = 0;
					break;
				}

				if( _clAwaitFirstWord )
				{
					_clAwaitFirstWord = false;
				}
				
				// Sent on every match. The server decides whether the current word still earns
				// score.
				CmdOnWordSuccess( _localPawn.netIdentity );
			}
		}

		/// <summary>
		/// Returns the command words for a key joined with spaces. If the manager, the key or its
		/// words are missing, it logs an error and returns an empty string.
		/// </summary>
		private string GetLocalisedVoiceCommandKey( string key )
		{
			if( !Service.Get( out VoiceManager voiceManager ) || !voiceManager.TryGetVoiceCommand( key, out string[] voiceCommands ) )
			{
				Debug.LogError($"[REVIVE] VoiceManager not found, required for localisation" );
				return string.Empty;
			}

			if( voiceCommands == null || voiceCommands.Length == 0 )
			{
				Debug.LogError($"[REVIVE] Voice command '{key}' localisation not found" );
				return string.Empty;
			}

			return string.Join(" ", voiceCommands );
		}
		
		#region Commands

		/// <summary>
		/// Callable by any client, not only the object's owner. The identity is used only for the
		/// log line.
		/// </summary>
		[Command(requiresAuthority = false)]
		private void CmdOnWordSuccess( NetworkIdentity id )
		{
			// The first success from any client releases the server word timer and the waiting
			// prompts on every client.
			if ( _svAwaitFirstWord )
			{
				_svAwaitFirstWord = false;
				RpcClientClearAwaitFirstWord();
			}
			
			if( !_svWordScored )
			{
				_svWordScored = true;
				_svCurrentScore += _wordScore;
				// The score is capped at `_requiredScore`, so the byte tops out at exactly 255.
				_svCurrentScore = Mathf.Clamp( _svCurrentScore, 0, _requiredScore );
                _chantActiveSequence = (byte)( Mathf.Clamp01( _svCurrentScore / _requiredScore ) * byte.MaxValue );
				Debug.Log($"[REVIVE] CmdOnWordSuccess [ {id.netId} ] Score: {_svCurrentScore}" );
			}
		}
		
		#endregion

		#region ClientRPCs / ServerRPCs
		
		/// <summary>
		/// Starts a new word prompt on each client and plays that word's audio. The previous newest
		/// prompt is marked as failed if it was not already succeeded or failed.
		/// </summary>
		[ClientRpc]
		private void RpcClientSetActiveWord( int index, bool awaitWord )
		{
			_clAwaitFirstWord = awaitWord;
			if ( !awaitWord )
			{
				_clAwaitFirstWord = false;
			}
			
			// Fail the previous prompt
			if( _activePrompts.Count > 0 )
			{
				var previous = _activePrompts[ _activePrompts.Count - 1 ];
				if( !previous.SuccessActive && !previous.FailActive )
				{
					previous.FailActive = true;
                    previous.FailElapsed = 0;
				}
			}
			
			// Grab from pool or create new
			PromptInstance prompt = _promptPool.Count > 0 
				? _promptPool.Dequeue() 
				: new PromptInstance( Instantiate( _promptText, _promptText.transform.parent ), 0 );
			
			// The key index comes from the server. The client stores it, so voice matching and
			// re-localisation target the same word.
			var key = _commandKeys[ index ];
			string localised = GetLocalisedVoiceCommandKey( key );
			prompt.Text.text = localised;

			prompt.Text.gameObject.SetActive( true );
			prompt.Duration = _wordDuration;
			prompt.Elapsed = 0;
			prompt.SuccessActive = false;
			prompt.SuccessElapsed = 0;
			prompt.FailActive = false;
			prompt.FailElapsed = 0;
			prompt.CurrentColor = _promptColorDefault;

			// Starting from zero scale hides the prompt until the scale-in curve runs on the next
			// client update.
			prompt.Text.transform.localScale = Vector3.zero;
			prompt.Text.color = _promptColorDefault;

			_clActiveWordIndex = index;
			_activePrompts.Add( prompt );

			// Volume comes from the chant-active progress that the listener last received.
			_wordAudioEffectListener.PlayWord( index );
		}

		[ClientRpc]
		private void RpcClientClearAwaitFirstWord()
		{
			_clAwaitFirstWord = false;
		}

		/// <summary>
		/// Each phase RPC builds its timer from the server's send time, so clients measure progress
		/// from the same starting moment.
		/// </summary>
		[ClientRpc]
		private void RpcStartActivateSequence( double time ) => _activateSequence = new NetworkTimer( time, _activateSequenceDuration );

		[ClientRpc]
		private void RpcStartChantStartSequence( double time ) => _chantStartSequence = new NetworkTimer( time, _chantStartSequenceDuration );

		[ClientRpc]
		private void RpcStartChantStopSequence( double time ) => _chantStopSequence = new NetworkTimer( time, _chantStopSequenceDuration );

		[ClientRpc]
		private void RpcStartChantCompleteSequence( double time ) => _chantCompleteSequence = new NetworkTimer( time, _chantCompleteSequenceDuration );

		[ClientRpc]
		private void RpcStartDeactivateSequence( double time ) => _deactivateSequence = new NetworkTimer( time, _deactivateSequenceDuration );

		#endregion
		
		/// <summary>
		/// Revives every dead pawn from the latest query, which covers the chant radius and not
		/// only the revive radius.
		/// </summary>
		private void ReviveDeadPlayers()
		{
			for( int i = 0; i < _deadPawns.Count; i++ )
			{
				if( _deadPawns[i] == null )
					continue;
				
				_deadPawns[ i ].Hurtbox.SvDoRevive();
			}
		}

		/// <summary>
		/// Waits one second after activation, then teleports every dead player whose distance from
		/// the centre is at least the chant radius.
		/// </summary>
		private IEnumerator TeleportDeadPlayersRoutine()
		{
			yield return new WaitForSeconds( 1f );

			foreach ( Pawn pawn in GameManager.Instance.playersByActorId.Values )
			{
				if ( pawn == null || !pawn.IsDead )
					continue;
				
				// don't teleport anyone who is already in the chant area
				if ( ( pawn.transform.position - transform.position ).magnitude < _chantRadius )
				{
					continue;
				}
				
				TeleportPawnToChant( pawn );
			}
		}

		/// <summary>
		/// Holds the state of one on-screen prompt. It is reset field by field on reuse, except
		/// `Text` and `BaseY`, which stay with the pooled object.
		/// </summary>
		private class PromptInstance
		{
			public readonly TMP_Text Text;
			public float             Duration;
			public float             Elapsed;
			public bool              SuccessActive;
			public float             SuccessElapsed;
			public bool              FailActive;
			public float             FailElapsed;
			public Color             CurrentColor;
			/// <summary>
			/// Local Y captured when the instance is built, used as the anchor for the upward
			/// drift.
			/// </summary>
			public readonly float    BaseY;

			public PromptInstance( TMP_Text text, float duration )
			{
				Text = text;
				Duration = duration;
				Elapsed = 0;
				SuccessActive = false;
				SuccessElapsed = 0;
				CurrentColor = Color.white;
				BaseY = text.transform.localPosition.y;
			}
		}

		/// <summary>
		/// Applies pitch and wobble effects scaled by the curve to the voices of living pawns in
		/// range. It resets the effects on pawns that leave or die, and on all tracked pawns when
		/// progress drops to zero or below.
		/// </summary>
		private class VoiceEffectSequenceListener : ISequenceListener
		{
			private readonly ReviveChant _context;
			private readonly Config _config;

			private readonly List<Pawn> _pawnsWithEffect = new List<Pawn>();
			
			public VoiceEffectSequenceListener( ReviveChant context, Config config )
			{
				_config = config;
				_context = context;
			}

			public void SetProgress( float progress )
			{
				// At zero or negative progress, every tracked pawn is reset and nothing new is
				// applied.
				bool clearTheir = progress <= 0;

				for( int i = _pawnsWithEffect.Count - 1; i >= 0; i-- )
				{
					var pawn = _pawnsWithEffect[ i ];
					if( pawn == null || clearTheir || !_context._livingPawns.Contains( pawn ) )
					{
						if( pawn?.Voice != null )
						{
							pawn.Voice.SetPitchEffect( 0 );
							pawn.Voice.SetWobbleEffect( 0 );
						}
						
						_pawnsWithEffect.RemoveAt( i );
					}
				}

				if( clearTheir )
				{
					return;
				}

				float evaluate = _config.Curve.Evaluate( progress );
				
				// With the defaults and a linear curve, progress 0.5 gives a pitch of −0.1 and a
				// wobble of 0.25.
				float pitch = evaluate * _config.Pitch;
				float wobble = evaluate * _config.Wobble;

				for( int i = 0; i < _context._livingPawns.Count; i++ )
				{
					Pawn pawn = _context._livingPawns[ i ];
					if( pawn == null || pawn.Voice == null )
						continue;

					if( !_pawnsWithEffect.Contains( pawn ) )
					{
						_pawnsWithEffect.Add( pawn );
					}

					pawn.Voice.SetPitchEffect( pitch );
					pawn.Voice.SetWobbleEffect( wobble );
				}
			}

			[System.Serializable]
			public class Config
			{
				public float Pitch = -.2f;
				public float Wobble = .5f;
				public AnimationCurve Curve = AnimationCurve.Linear( 0, 0, 1, 1 );
			}
		}

		/// <summary>
		/// Lifts dead pawns in range towards a height set by the chant progress. It spreads them
		/// evenly on a ring around the centre and teleports back any that fall below the centre.
		/// </summary>
		private class LevitateEffectSequenceListener : ISequenceListener
		{
			private readonly ReviveChant _context;
			private readonly Config _config;
			private float _progress;

			public LevitateEffectSequenceListener( ReviveChant context, Config config )
			{
				_context = context;
				_config = config;
			}

			public void SetProgress( float progress )
			{
				_progress = progress;
			}

			public void FixedUpdate()
			{
				float dt = Time.fixedDeltaTime;
				Vector3 center = _context.transform.position;
				
				float targetY = center.y + _config.HeightCurve.Evaluate( _progress ) * _config.Height;

				// At least 1, so the angle division never divides by zero. The count includes null
				// entries, so slots stay fixed by list position.
				int count = Mathf.Max( 1, _context._deadPawns.Count );
				
				for( int i = 0; i < _context._deadPawns.Count; i++ )
				{
					var pawn = _context._deadPawns[ i ];
					if ( pawn == null )
						continue;

					// A pawn more than 0.1 below the centre height is put back near the centre,
					// not pushed.
					if ( pawn.transform.position.y < center.y - 0.1f )
					{
						_context.TeleportPawnToChant( pawn );
					}
					else
					{
						for ( int j = 0; j < pawn.View.PuppetMaster.muscles.Length; j++ )
						{
							Rigidbody rb = pawn.View.PuppetMaster.muscles[ j ].rigidbody;
							Vector3 pos = rb.position;

							// Spring towards the target height, damped by vertical velocity. For
							// example, 0.5 below the target at rest gives 0.5 × 800 = 400.
							float deltaY = ( targetY - pos.y ) * _config.VerticalForce
							             - rb.linearVelocity.y * _config.DampingForce;

							Vector3 force = Vector3.up * deltaY;

							// Only the first muscle gets the horizontal pull, which drags the rest
							// of the ragdoll with it.
							if ( j == 0 )
							{
								Vector3 targetXZ;
								if ( count == 1 )
								{
									targetXZ = new Vector3( center.x, pos.y, center.z );
								}
								else
								{
									// Pawns are spaced evenly around the ring: with three dead
									// pawns, they sit at 0°, 120° and 240° on the orbit radius.
									float angle = i * Mathf.PI * 2 / count;
									targetXZ = new Vector3(
										center.x + Mathf.Cos( angle ) * _config.OrbitRadius,
										pos.y,
										center.z + Mathf.Sin( angle ) * _config.OrbitRadius );
								}
								
								Vector3 deltaXZ = targetXZ - pos;
								deltaXZ.y = 0;

								Vector3 velocityXZ = new Vector3( rb.linearVelocity.x, 0, rb.linearVelocity.z );

								Vector3 forceXZ = ( deltaXZ * _config.HorizontalForce - velocityXZ * _config.DampingForce );

								force += forceXZ;
							}
							
							// The force is multiplied by the fixed time step and applied as an
							// acceleration, which ignores the body's mass.
							rb.AddForce( force * dt, ForceMode.Acceleration );
						}
					}
				}
			}

			[System.Serializable]
			public class Config
			{
				public float Height = 2;
				public float VerticalForce = 800;
				public float DampingForce = 400;
				public float HorizontalForce = 400;
				public float OrbitRadius = 3;
				public AnimationCurve HeightCurve = AnimationCurve.Linear( 0, 0, 1, 1 );
			}
		}

		/// <summary>
		/// Sets each dead pawn's eye emission to the configured HDR colour scaled by the curve at
		/// the current progress.
		/// </summary>
		private class EyeEmissionSequenceListener : ISequenceListener
		{
			private readonly ReviveChant _context;
			private readonly Config _config;

			public EyeEmissionSequenceListener( ReviveChant context, Config config )
			{
				_context = context;
				_config = config;
			}

			public void SetProgress( float progress )
			{
				for( int i = 0; i < _context._deadPawns.Count; i++ )
				{
					var pawn = _context._deadPawns[ i ];
					if( pawn == null )
						continue;

					float t = _config.Curve.Evaluate( progress );
					var color = _config.Emission * t;

					pawn.PawnMaterial.SetEyeEmission( color );
				}
			}

			[System.Serializable]
			public class Config
			{
				[ColorUsage( true, true )]
				public Color Emission = Color.white;
				public AnimationCurve Curve = AnimationCurve.Linear( 0, 0, 1, 1 );
			}
		}

		/// <summary>
		/// Sets the wind zone's main value by lerping between two speeds with a curve of the
		/// progress.
		/// </summary>
		public class WindZoneEffectSequenceListener : ISequenceListener
		{
			private readonly ReviveChant _context;
			private readonly Config _config;
			private float _progress;

			public WindZoneEffectSequenceListener( ReviveChant context, Config config )
			{
				_context = context;
				_config = config;
			}

			public void SetProgress( float progress )
			{
				float t = _config.Curve.Evaluate(progress);

				_config.WindZone.main = Mathf.Lerp( _config.SpeedFrom, _config.SpeedTo, t );
			}
			
			[System.Serializable]
			public class Config
			{
				public MagicaCloth2.MagicaWindZone WindZone;
				public float SpeedFrom;
				public AnimationCurve Curve = AnimationCurve.Linear( 0, 0, 1, 1 );
				public float SpeedTo = 1;
			}
		}

		/// <summary>
		/// Plays a looping FMOD event at the chant while this client's pawn is in range. Its volume
		/// and one named parameter follow the progress, and it is stopped and released when the
		/// pawn leaves.
		/// </summary>
		public class MusicEffectSequenceListener : ISequenceListener
		{
			private readonly PARAMETER_ID _parameterId;
			private readonly ReviveChant _context;
			private readonly Config _config;
			
			private EventInstance _instance;
			
			public MusicEffectSequenceListener( ReviveChant context, Config config )
			{
				_context = context;
				_config = config;
				
				var ed = RuntimeManager.GetEventDescription( _config.Event );
				// The parameter ID is resolved once by name. If the event or the parameter is not
				// found, the field keeps its default value.
				if ( ed.isValid() && ed.getParameterDescriptionByName( _config.ParameterName, out var pd ) == FMOD.RESULT.OK )
				{
					_parameterId = pd.id;
				}
			}

			public void SetProgress( float progress )
			{
				// The instance is only started when a local pawn is present and no valid instance
				// exists yet.
				if( _context._localPawn && !_instance.isValid() && Service.Get( out AudioManager audioManager ) )
				{
					_instance = audioManager.PlayLoopingEvent( _config.Event, _context.transform.position, 1 );
				}

				if ( _instance.isValid() )
				{
					// Not within range
					if ( !_context._localPawn )
					{
						_instance.stop( STOP_MODE.ALLOWFADEOUT );
						_instance.release();
						return;
					}
					
					float vtn = _config.VolumeCurve.Evaluate( progress );
					float ptn = _config.ParameterCurve.Evaluate( progress );
					float         value  = Mathf.Lerp( _config.ParameterFrom, _config.ParameterTo, ptn );

					_instance.setVolume( vtn );
					_instance.setParameterByID( _parameterId, value );
				}
			}

			/// <summary>
			/// Called from `OnStopClient` so that a playing loop is stopped and released when the
			/// client goes away.
			/// </summary>
			public void Dispose()
			{
				if ( _instance.isValid() )
				{
					_instance.stop( STOP_MODE.ALLOWFADEOUT );
					_instance.release();
				}
			}
			
			[System.Serializable]
			public class Config
			{
				public EventReference Event;
				public string         ParameterName;
				public float          ParameterFrom;
				public AnimationCurve VolumeCurve     = AnimationCurve.Linear( 0, 0, 1, 1 );
				public float          ParameterTo     = 1;
				public AnimationCurve ParameterCurve  = AnimationCurve.Linear( 0, 0, 1, 1 );
			}
		}

		/// <summary>
		/// Plays one FMOD event per chant word at the chant position, with a volume taken from a
		/// curve of the latest chant progress.
		/// </summary>
		public class WordAudioEffectSequenceListener : ISequenceListener
		{
			private readonly ReviveChant _context;
			private readonly Config _config;
			private float _volume;

			public WordAudioEffectSequenceListener( ReviveChant context, Config config )
			{
				_context = context;
				_config = config;
				
				_volume = _config.VolumeCurve.Evaluate( 0 );
			}

			public void SetProgress( float progress )
			{
				_volume = _config.VolumeCurve.Evaluate( progress );
			}

			public void PlayWord( int index )
			{
				// Indices without a configured event are ignored, so there can be fewer word
				// events than command keys.
				if( index < 0 || index >= _config.WordEvents.Length )
					return;

				if( Service.Get( out AudioManager audioManager ) )
				{
					audioManager.PlayEvent( _config.WordEvents[ index ], _context.transform.position, _volume );
				}
			}
			
			[System.Serializable]
			public class Config
			{
				public EventReference[] WordEvents;
				public AnimationCurve VolumeCurve = AnimationCurve.Linear( 1, 1, 0, 0 );
			}
		}

		#region States

		/// <summary>
		/// States carry no data. The machine registers them and switches between them by type
		/// through `RegisterState`, `GetState&lt;T&gt;` and `EnqueueTransition&lt;T&gt;`.
		/// </summary>
		private class InitState : ClassState
		{
		}

		private class IdleState : ClassState
		{
		}

		private class ActivateState : ClassState
		{
		}

		private class ChantStartState : ClassState
		{
		}

		private class ChantActiveState : ClassState
		{
		}

		private class ChantCompleteState : ClassState
		{
		}

		private class ChantStopState : ClassState
		{
		}

		private class DeactivateState : ClassState
		{
		}
		#endregion
	}
}
