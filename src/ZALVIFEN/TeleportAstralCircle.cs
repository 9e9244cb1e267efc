/*
 * Networked circle that, once the quota is met and the game is in the lobby or astral plane, runs
 * a countdown on the server, then an activating step, and in its Finished phase teleports players
 * into the dungeon. A client's interaction is forwarded by command to the server, which advances
 * the synced state and timer. The server sends RPCs so each client runs the same coroutines for UI
 * and sound. The state hook drives local presentation: the interact prompt, the audio loops, and
 * particle and object toggles. GameStarting on the game manager is set when the countdown begins
 * and cleared at the end of the activating coroutine.
 */
using System;
using System.Collections;
using UnityEngine;
using Mirror;
using FMODUnity;
using FMOD.Studio;

namespace ZALVIFEN
{
	public class TeleportAstralCircle : Interactable
	{
		/// <summary>
		/// Phases of the circle; CanInteract rejects Timer and Activating, and OnInteract acts only
		/// on Idle (start countdown) and Finished (teleport).
		/// </summary>
		private enum State
		{
			Idle,
			Timer,
			Activating,
			Finished
		}

		[Header("Config")]
		[SerializeField]
		private float timerDuration = 10f;

		[SerializeField]
		private float teleportWaitTime = 0.5f;

		[SerializeField]
		private string interactActivateKey;

		[SerializeField]
		private string interactActivatingKey;

		[SerializeField]
		private string interactTeleportKey;

		[Header("SFX")]
		[SerializeField]
		private EventReference idleLoopSfx;

		[SerializeField]
		private EventReference activateSfx;

		[SerializeField]
		private EventReference activate2Sfx;

		[SerializeField]
		private EventReference activatingLoop1Sfx;

		[SerializeField]
		private EventReference activatingLoop2Sfx;

		[SerializeField]
		private EventReference readyLoopSfx;

		[SerializeField]
		private EventReference teleportStartSfx;

		[SerializeField]
		private EventReference teleportFinishedSfx;

		[Header("VFX")]
		[SerializeField]
		private GameObject circleActivatingLoopObj;

		[SerializeField]
		private ParticleSystem circleActivatingLoopVfx;

		[SerializeField]
		private ParticleSystem finishedVfx;

		[SerializeField]
		private ParticleSystem circleReadyLoopVfx;

		[SerializeField]
		private GameObject circleReadyLoopObj;

		protected Coroutine timerCoroutine;

		protected Coroutine activatingCoroutine;

		/// <summary>
		/// Non-null while a teleport coroutine runs, which CanInteract treats as busy; the
		/// coroutine sets it back to null when it completes.
		/// </summary>
		protected Coroutine teleportCoroutine;

		/// <summary>
		/// Written on the server; OnStateChanged is also called by hand on a host and in
		/// OnStartClient.
		/// </summary>
		[SyncVar(hook = "OnStateChanged")]
		private State state;

		[SyncVar(hook = "OnTimerSecondsLeftChanged")]
		private int timerSecondsLeft;

		/// <summary>
		/// Loop instances are created once in OnStartClient and then only started or stopped by
		/// OnStateChanged; OnDestroy stops and releases each one that is still valid.
		/// </summary>
		private EventInstance _idleLoopInstance;

		private EventInstance _activatingLoop1Instance;

		private EventInstance _activatingLoop2Instance;

		private EventInstance _readyLoopInstance;

		/// <summary>
		/// Translated prompt strings cached per language; OnStateChanged copies one of them into
		/// interactStr.
		/// </summary>
		private string _interactActivateStr;

		private string _interactActivatingStr;

		private string _interactTeleportStr;

		protected override void Awake()
		{
			base.Awake();
			if ((UnityEngine.Object)circleActivatingLoopObj != (UnityEngine.Object)null)
			{
				// Kept hidden until the state hook enters Timer.
				circleActivatingLoopObj.SetActive(value: false);
			}
			GameManager.OnRoundFinishedAction += OnRoundFinished;
			if (Service.Get<LocalisationManager>(out var service))
			{
				service.OnLanguageChanged += OnLanguageChanged;
				// Called once at once so the prompt strings exist before the first state hook;
				// with no localisation service they stay null.
				OnLanguageChanged(service.CurrentTranslator);
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			GameManager.OnRoundFinishedAction -= OnRoundFinished;
			if (Service.Get<LocalisationManager>(out var service))
			{
				service.OnLanguageChanged -= OnLanguageChanged;
			}
			if (_idleLoopInstance.isValid())
			{
				_idleLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
				_idleLoopInstance.release();
			}
			if (_activatingLoop1Instance.isValid())
			{
				_activatingLoop1Instance.stop(STOP_MODE.ALLOWFADEOUT);
				_activatingLoop1Instance.release();
			}
			if (_activatingLoop2Instance.isValid())
			{
				_activatingLoop2Instance.stop(STOP_MODE.ALLOWFADEOUT);
				_activatingLoop2Instance.release();
			}
			if (_readyLoopInstance.isValid())
			{
				_readyLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
				_readyLoopInstance.release();
			}
		}

		private void OnLanguageChanged(Translator translator)
		{
			_interactActivateStr = translator.Translate(interactActivateKey, null);
			_interactActivatingStr = translator.Translate(interactActivatingKey, null);
			_interactTeleportStr = translator.Translate(interactTeleportKey, null);
		}

		public override void OnStartClient()
		{
			base.OnStartClient();
			if (Service.Get<AudioManager>(out var service))
			{
				_idleLoopInstance = service.PlayLoopingEvent(idleLoopSfx, default(Vector3), 1f, true, base.transform, false);
				_activatingLoop1Instance = service.PlayLoopingEvent(activatingLoop1Sfx, default(Vector3), 1f, true, base.transform, false);
				_activatingLoop2Instance = service.PlayLoopingEvent(activatingLoop2Sfx, default(Vector3), 1f, true, base.transform, false);
				_readyLoopInstance = service.PlayLoopingEvent(readyLoopSfx, default(Vector3), 1f, false, null, false);
			}
			// For Idle the hook is invoked by hand so a joining client gets the idle prompt, idle
			// loop and VFX settings.
			if (state == State.Idle)
			{
				OnStateChanged(State.Idle, State.Idle);
			}
		}

		/// <summary>
		/// Any active phase, a running teleport, an unmet quota, a pending start or a game state
		/// other than Lobby or AstralPlane blocks interaction before the base checks run.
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
			if (!GameManager.Instance.IsQuotaMet)
			{
				return false;
			}
			if (GameManager.Instance.GameStarting)
			{
				return false;
			}
			if (GameManager.Instance.CurrentGameState != GameManager.GameState.Lobby && GameManager.Instance.CurrentGameState != GameManager.GameState.AstralPlane)
			{
				return false;
			}
			return base.CanInteract(identity);
		}

		public override void Interact(NetworkIdentity identity)
		{
			// Checked locally first; on the Idle path the server checks again in
			// BeginTimerSequence with its own view of the state.
			if (CanInteract(identity))
			{
				base.Interact(identity);
				if (!base.isServer)
				{
					CmdOnInteract(identity);
				}
				else
				{
					OnInteract(identity);
				}
			}
		}

		/// <summary>
		/// Any client may send this, not only the object's owner.
		/// </summary>
		[Command(requiresAuthority = false)]
		private void CmdOnInteract(NetworkIdentity identity)
		{
			OnInteract(identity);
		}

		[Server]
		private void OnInteract(NetworkIdentity identity)
		{
			// Presses in Timer or Activating do nothing here.
			if (state == State.Idle)
			{
				BeginTimerSequence(identity);
			}
			else if (state == State.Finished)
			{
				BeginTeleportSequence(identity);
			}
		}

		private void BeginTimerSequence(NetworkIdentity identity)
		{
			if (CanInteract(identity))
			{
				// Set before the state change, so CanInteract refuses all later presses until
				// ActivatingSequenceCoroutine clears it.
				GameManager.Instance.GameStarting = true;
				state = State.Timer;
				if (base.isClient)
				{
					// Lets a host, which is also a client, apply the Timer visuals and prompt
					// straight away.
					OnStateChanged(state, state);
				}
				if (timerCoroutine != null)
				{
					StopCoroutine(timerCoroutine);
				}
				// StartCoroutine runs the coroutine up to its first yield, so with timerDuration 0
				// or less the loop is skipped and activation starts here, before
				// RpcBeginTimerSequence is sent.
				timerCoroutine = StartCoroutine(SvTimerSequenceCoroutine());
				RpcBeginTimerSequence();
			}
		}

		private IEnumerator SvTimerSequenceCoroutine()
		{
			WaitForSeconds wait = new WaitForSeconds(1f);
			// The cast truncates: 10f gives ten one-second ticks showing 9 down to 0; 2.7f gives
			// two ticks.
			timerSecondsLeft = (int)timerDuration;
			while (timerSecondsLeft > 0)
			{
				yield return wait;
				timerSecondsLeft = timerSecondsLeft - 1;
				if (base.isClient)
				{
					// Passes 0 as the old value; the hook uses only the new value.
					OnTimerSecondsLeftChanged(0, timerSecondsLeft);
				}
			}
			SvOnTimerFinished();
		}

		private void SvOnTimerFinished()
		{
			state = State.Activating;
			BeginActivatingSequence();
		}

		[ClientRpc]
		private void RpcBeginTimerSequence()
		{
			if (Service.Get<AudioManager>(out var service))
			{
				service.PlayEvent(activateSfx, base.transform.position, 1f, true, null, true);
				service.PlayEvent(activate2Sfx, base.transform.position, 1f, true, null, true);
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
		/// Runs on the server and, via RpcBeginActivatingSequence, on each client that is not the
		/// server. With the default 0.5s wait it lasts about 2.5 seconds. It then sets the state to
		/// Idle and clears GameStarting, which lets the circle be used again.
		/// </summary>
		private IEnumerator ActivatingSequenceCoroutine()
		{
			UIManager.Instance.uiGame.OnRoundStarting(false);
			yield return new WaitForSeconds(teleportWaitTime);
			if (base.isServer)
			{
				// Only the server runs the early quota check, passing 3 seconds.
				GameManager.Instance.SvOnEarlyQuotaCheck(3f);
			}
			yield return new WaitForSeconds(2f);
			UIManager.Instance.uiGame.HideLoadingScreen();
			UIManager.Instance.uiGame.OnDungeonTeleportFinished();
			state = State.Idle;
			activatingCoroutine = null;
			GameManager.Instance.GameStarting = false;
		}

		private void SvOnActivatingFinished()
		{
			state = State.Finished;
			if (teleportCoroutine != null)
			{
				StopCoroutine(teleportCoroutine);
			}
			teleportCoroutine = StartCoroutine(TeleportSequenceCoroutine());
			RpcBeginTeleportSequence();
		}

		[ClientRpc]
		private void RpcBeginActivatingSequence()
		{
			if ((UnityEngine.Object)finishedVfx != (UnityEngine.Object)null)
			{
				finishedVfx.Play();
			}
			if (Service.Get<AudioManager>(out var service))
			{
				service.PlayEvent(teleportStartSfx, default(Vector3), 1f, true, null, true);
			}
			// The host already started this coroutine in BeginActivatingSequence, so it is skipped
			// there to avoid running it twice.
			if (!base.isServer)
			{
				if (activatingCoroutine != null)
				{
					StopCoroutine(activatingCoroutine);
				}
				activatingCoroutine = StartCoroutine(ActivatingSequenceCoroutine());
			}
		}

		/// <summary>
		/// Finished path: the pressing player's identity goes to the coroutine so that, during an
		/// active round, only that pawn is teleported.
		/// </summary>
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
		/// If no round is active, the server requests play and every instance waits until
		/// RoundActive becomes true. Otherwise the server teleports the given pawn, or all players
		/// when identity is null, and the UI is told the round started. The finish sound plays in
		/// both branches.
		/// </summary>
		private IEnumerator TeleportSequenceCoroutine(NetworkIdentity identity = null)
		{
			UIManager.Instance.uiGame.OnRoundStarting(false);
			yield return new WaitForSeconds(teleportWaitTime);
			if (!GameManager.Instance.RoundActive)
			{
				if (base.isServer)
				{
					DungeonManager.Instance.HandlePlayRequested();
				}
				// The predicate is polled each frame, so this waits for the server's round start
				// to reach this instance.
				yield return new WaitUntil(() => GameManager.Instance.RoundActive);
			}
			else
			{
				if (base.isServer)
				{
					if (identity != null)
					{
						DungeonManager.Instance.TeleportPlayerToDungeonStart(identity.GetComponent<Pawn>());
					}
					else
					{
						// Clients run this coroutine with no identity, but only the server reaches
						// the teleport calls.
						DungeonManager.Instance.TeleportAllPlayersToDungeonStart();
					}
				}
				UIManager.Instance.uiGame.OnRoundStart();
			}
			if (Service.Get<AudioManager>(out var service))
			{
				service.PlayEvent(teleportFinishedSfx, default(Vector3), 1f, false, null, true);
			}
			teleportCoroutine = null;
		}

		[ClientRpc]
		private void RpcBeginTeleportSequence()
		{
			// Same host guard as RpcBeginActivatingSequence: the server's coroutine is already
			// running.
			if (!base.isServer)
			{
				if (teleportCoroutine != null)
				{
					StopCoroutine(teleportCoroutine);
				}
				teleportCoroutine = StartCoroutine(TeleportSequenceCoroutine());
			}
		}

		/// <summary>
		/// Runs on each instance through the static event: it stops the countdown and hides the
		/// activating visuals locally. Only the server writes Idle, which reaches clients through
		/// the state hook.
		/// </summary>
		private void OnRoundFinished()
		{
			if (timerCoroutine != null)
			{
				StopCoroutine(timerCoroutine);
				timerCoroutine = null;
			}
			if ((UnityEngine.Object)circleActivatingLoopVfx != (UnityEngine.Object)null)
			{
				circleActivatingLoopVfx.Stop();
			}
			if ((UnityEngine.Object)circleActivatingLoopObj != (UnityEngine.Object)null)
			{
				circleActivatingLoopObj.SetActive(value: false);
			}
			if (base.isServer)
			{
				state = State.Idle;
			}
		}

		/// <summary>
		/// Maps the new state to the prompt and UI, then switches audio and visuals purely from
		/// newValue; oldValue is ignored, so calling it twice with the same value is harmless.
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
				// The ready screen is shown only while no round is active; during a round the
				// prompt alone changes.
				if (!GameManager.Instance.RoundActive)
				{
					UIManager.Instance.uiGame.OnDungeonTeleportReady();
				}
				break;
			}
			RefreshLocalInteractable();
			if (newValue == State.Idle)
			{
				_idleLoopInstance.start();
			}
			else
			{
				_idleLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
			}
			if (newValue == State.Timer)
			{
				if ((UnityEngine.Object)circleActivatingLoopVfx != (UnityEngine.Object)null)
				{
					circleActivatingLoopVfx.Play();
				}
				if ((UnityEngine.Object)circleActivatingLoopObj != (UnityEngine.Object)null)
				{
					circleActivatingLoopObj.SetActive(value: true);
				}
			}
			else
			{
				if ((UnityEngine.Object)circleActivatingLoopVfx != (UnityEngine.Object)null)
				{
					circleActivatingLoopVfx.Stop();
				}
				if ((UnityEngine.Object)circleActivatingLoopObj != (UnityEngine.Object)null)
				{
					circleActivatingLoopObj.SetActive(value: false);
				}
			}
			// Both activating loops play through Timer, Activating and Finished, and stop only in
			// Idle.
			if (newValue == State.Timer || newValue == State.Activating || newValue == State.Finished)
			{
				_activatingLoop1Instance.start();
				_activatingLoop2Instance.start();
			}
			else
			{
				_activatingLoop1Instance.stop(STOP_MODE.ALLOWFADEOUT);
				_activatingLoop2Instance.stop(STOP_MODE.ALLOWFADEOUT);
			}
			// The ready loop plays during Timer and Activating and stops in Idle and Finished; the
			// validity check skips it when OnStartClient found no audio manager.
			if (_readyLoopInstance.isValid())
			{
				if (newValue == State.Timer || newValue == State.Activating)
				{
					_readyLoopInstance.start();
				}
				else
				{
					_readyLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
				}
			}
			// The ready particles and object show only in Finished.
			if ((UnityEngine.Object)circleReadyLoopVfx != (UnityEngine.Object)null)
			{
				if (newValue == State.Finished)
				{
					circleReadyLoopVfx.Play();
				}
				else
				{
					circleReadyLoopVfx.Stop();
				}
			}
			if ((UnityEngine.Object)circleReadyLoopObj != (UnityEngine.Object)null)
			{
				circleReadyLoopObj.SetActive(newValue == State.Finished);
			}
		}

		/// <summary>
		/// Forwards the remaining seconds to the game UI; called by the SyncVar hook and by hand on
		/// a host.
		/// </summary>
		private void OnTimerSecondsLeftChanged(int oldValue, int newValue)
		{
			UIManager.Instance.uiGame.OnDungeonTimerChanged(newValue);
		}
	}
}
