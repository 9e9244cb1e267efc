/*
 * Runs a networked teleport circle: interacting starts a server-side countdown, after which
 * networked rigidbodies inside a radius are moved to a paired circle or, while extraction mode is
 * on, to the active extraction circle. Interact sends a command from a client or calls OnInteract
 * on the server. BeginActivationSequence starts the countdown coroutine, and SvOnCountdownFinished
 * then starts TeleportRadiusTargetsCoroutine on the server, with an RPC running the same coroutine
 * on pure clients. Only the server moves objects and later resets state to Idle. The synced state,
 * countdown and extraction flag drive audio, VFX and tooltip refreshes through their hooks. The
 * tooltip joins cached localised strings with a compass direction toward the room sampled beside
 * the paired circle.
 */
using System.Collections;
using DungeonGeneration;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
	public class TeleportDeadEndCircle : Interactable
	{
		/// <summary>
		/// Cycle is Idle, then Activating while the countdown runs, then Finished while the
		/// teleport coroutine runs, then Idle again when the coroutine ends or the round finishes.
		/// </summary>
		private enum State
		{
			Idle,
			Activating,
			Finished
		}

		/// <summary>
		/// Compass result of GetDirectionToRoom; Somewhere is the fallback for extraction mode, no
		/// pair, no room found, or an exact diagonal tie.
		/// </summary>
		private enum Direction
		{
			North,
			East,
			South,
			West,
			Somewhere
		}

        // ************************************ CONFIG ************************************ //

		[Header("Config")]
		[SerializeField] private float countdownDuration = 3f;
		/// <summary>
		/// Seconds between the end of the countdown and the moment targets are moved.
		/// </summary>
		[SerializeField] private float teleportWaitTime = 0.5f;
		/// <summary>
		/// Used both as the pickup sphere around this circle and, scaled by 0.45, as the radius of
		/// the drop ring at the destination.
		/// </summary>
		[SerializeField] private float teleportRadius = 5f;
		/// <summary>
		/// -1 sets every bit, so by default all layers are picked up.
		/// </summary>
		[SerializeField] private LayerMask teleportTargetLayers = -1;

		/// <summary>
		/// Local-space offset: GetTargetRoom reads it from the paired circle, not from this one,
		/// which is why it is internal.
		/// </summary>
		[Header("Room Detection")]
		[SerializeField] internal Vector3 connectedRoomSampleOffset = Vector3.forward * 10f;

		/// <summary>
		/// Must hold the same value in Awake and OnDestroy so that the static extraction events are
		/// unsubscribed exactly as they were subscribed.
		/// </summary>
		[SerializeField] private bool enableExtractionMode = true;

		/// <summary>
		/// Localisation keys; OnLanguageChanged translates each into the matching cached field
		/// below.
		/// </summary>
		[Header("Text")]
		[SerializeField] private string stateIdleKey;
		[SerializeField] private string stateActivatingKey;
        [SerializeField] private string stateFinishedKey;
		[SerializeField] private string directionNorthKey;
		[SerializeField] private string directionEastKey;
		[SerializeField] private string directionSouthKey;
		[SerializeField] private string directionWestKey;
		[SerializeField] private string directionSomewhereKey;
        [SerializeField] private string directionExtractionKey;

		// we are using these due to a fmod error
		private string _stateIdleStr;
		/// <summary>
		/// These stay null until a LocalisationManager is found in Awake or raises a language
		/// change.
		/// </summary>
		private string _stateActivatingStr;
		private string _stateFinishedStr;
		private string _directionNorthStr;
		private string _directionEastStr;
		private string _directionSouthStr;
		private string _directionWestStr;
		private string _directionSomewhereStr;
		private string _directionExtractionStr;

		/// <summary>
		/// The idle and activating loops become long-lived instances per client; activate and
		/// finished are one-shots.
		/// </summary>
		[Header("SFX")]
		[SerializeField] private EventReference idleLoopSfx;
		[SerializeField] private EventReference activateSfx;
		[SerializeField] private EventReference activatingLoopSfx;
		[SerializeField] private EventReference teleportFinishedSfx;

		[Header("VFX")]
		[SerializeField] private GameObject circleActivatingLoopObj;
		[SerializeField] private ParticleSystem circleActivatingLoopVfx;
		[SerializeField] private ParticleSystem finishedVfx;
		[SerializeField] private ParticleSystem circleReadyLoopVfx;
		[SerializeField] private GameObject circleReadyLoopObj;

		// ************************************ /CONFIG ************************************ //

		protected Coroutine timerCoroutine;
		/// <summary>
		/// A non-null handle means the coroutine is running; teleportCoroutine also serves as the
		/// busy flag that CanInteract checks.
		/// </summary>
		protected Coroutine activatingCoroutine;
		protected Coroutine teleportCoroutine;

		/// <summary>
		/// Written only on server paths; the hook also runs directly on a host via
		/// BeginActivationSequence.
		/// </summary>
		[SyncVar(hook = nameof(OnStateChanged))]
		private State state = State.Idle;

		/// <summary>
		/// Counts down once per second from the truncated countdownDuration; its hook does nothing.
		/// </summary>
		[SyncVar(hook = nameof(OnCountdownSecondsLeftChanged))]
		private int countdownSecondsLeft;

		/// <summary>
		/// Synced so that clients can work out the tooltip direction; assigned only through
		/// SetPairedCircle.
		/// </summary>
		[SyncVar]
		private TeleportDeadEndCircle pairedCircle;

		/// <summary>
		/// The server flips this; clients refresh their interactable through the hook.
		/// </summary>
		[SyncVar(hook = nameof(OnExtractionModeChanged))]
		private bool isInExtractionMode;

		/// <summary>
		/// Not synced: every peer sets it from the static events, but only the server's
		/// TeleportRadiusTargets uses it.
		/// </summary>
		private TeleportExtractionCircle activeExtractionCircle;

		/// <summary>
		/// Created in OnStartClient, so they stay default handles on a peer where that never ran.
		/// </summary>
		private EventInstance _idleLoopInstance;
		private EventInstance _activatingLoopInstance;

		/// <summary>
		/// Subscribes to static events that OnDestroy removes, and fills the string cache at once
		/// in case a language is already active.
		/// </summary>
		protected override void Awake()
		{
			base.Awake();

			// The activating visuals stay hidden until the state hook sees Activating.
			circleActivatingLoopObj.SetActive(false);

			GameManager.OnRoundFinishedAction += OnRoundFinished;

			if (enableExtractionMode)
			{
				TeleportExtractionCircle.OnExtractionStarted += OnExtractionStarted;
				TeleportExtractionCircle.OnExtractionEnded += OnExtractionEnded;
			}

			if (Service.Get(out LocalisationManager localisationManager))
			{
				localisationManager.OnLanguageChanged += OnLanguageChanged;
				OnLanguageChanged(localisationManager.CurrentTranslator);
			}
		}

		/// <summary>
		/// Stops the loops with fade-out and releases them, then detaches from the static events so
		/// a destroyed circle is no longer called.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (_idleLoopInstance.isValid())
			{
				_idleLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				_idleLoopInstance.release();
			}
			if (_activatingLoopInstance.isValid())
			{
				_activatingLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				_activatingLoopInstance.release();
			}

			GameManager.OnRoundFinishedAction -= OnRoundFinished;

			if (enableExtractionMode)
			{
				TeleportExtractionCircle.OnExtractionStarted -= OnExtractionStarted;
				TeleportExtractionCircle.OnExtractionEnded -= OnExtractionEnded;
			}

			if (Service.Get(out LocalisationManager localisationManager))
			{
				localisationManager.OnLanguageChanged -= OnLanguageChanged;
			}
		}

		/// <summary>
		/// The tooltip reads only these cached fields, so each key must be translated again
		/// whenever the language changes.
		/// </summary>
		private void OnLanguageChanged(Translator translator) // we are using this due to an fmod error
		{
			_stateIdleStr = translator.Translate(stateIdleKey);
			_stateActivatingStr = translator.Translate(stateActivatingKey);
			_stateFinishedStr = translator.Translate(stateFinishedKey);
			_directionNorthStr = translator.Translate(directionNorthKey);
			_directionEastStr = translator.Translate(directionEastKey);
			_directionSouthStr = translator.Translate(directionSouthKey);
			_directionWestStr = translator.Translate(directionWestKey);
			_directionSomewhereStr = translator.Translate(directionSomewhereKey);
			_directionExtractionStr = translator.Translate(directionExtractionKey);
		}

		/// <summary>
		/// Creates both loop instances attached to this transform and hooks the tooltip. An Idle
		/// value equal to the default produces no SyncVar change, so the hook is replayed by hand
		/// to start the idle audio and VFX.
		/// </summary>
		public override void OnStartClient()
		{
			base.OnStartClient();

			if (Service.Get(out AudioManager audioManager))
			{
				_idleLoopInstance = audioManager.PlayLoopingEvent(
					idleLoopSfx,
					default,
					1,
					true,
					transform
				);
				_activatingLoopInstance = audioManager.PlayLoopingEvent(
					activatingLoopSfx,
					default,
					1,
					true,
					transform
				);
			}

			CustomTooltipAction += CustomTeleportTooltipAction;

			if (state == State.Idle)
			{
				OnStateChanged(State.Idle, State.Idle);
			}
		}

		/// <summary>
		/// Removes the tooltip handler added in OnStartClient.
		/// </summary>
		public override void OnStopClient()
		{
			CustomTooltipAction -= CustomTeleportTooltipAction;
		}

		/// <summary>
		/// Blocks use during the countdown and for the whole teleport coroutine, including its 2
		/// second effects buffer.
		/// </summary>
		public override bool CanInteract(NetworkIdentity identity)
		{
			if (state == State.Activating || teleportCoroutine != null)
			{
				return false;
			}

			return base.CanInteract(identity);
		}

		/// <summary>
		/// Runs the base interaction locally. A pure client then asks the server through a command,
		/// while a server or host handles the use directly.
		/// </summary>
		public override void Interact(NetworkIdentity identity)
		{
			if (!CanInteract(identity))
			{
				return;
			}
			base.Interact(identity);

			// if we're the client, send event to server
			if (!isServer)
			{
				CmdOnInteract(identity);
			}
			else
			{
				OnInteract(identity);
			}
		}

		/// <summary>
		/// Any client may call this. The guard accepts only an identity owned by the sending
		/// connection and re-checks CanInteract against the server's own state.
		/// </summary>
		[Command(requiresAuthority = false)]
		private void CmdOnInteract(NetworkIdentity identity, NetworkConnectionToClient sender = null)
		{
			if (sender == null || identity == null || identity.connectionToClient != sender || !CanInteract(identity))
			{
				return;
			}
			OnInteract(identity);
		}

		/// <summary>
		/// Acts only in Idle or Finished; a use during Activating does nothing.
		/// </summary>
		[Server]
		private void OnInteract(NetworkIdentity identity)
		{
			switch (state)
			{
				case State.Idle:
					BeginActivationSequence(identity);
					break;
				case State.Finished:
					BeginTeleportSequence(identity);
					break;
			}
		}

		/// <summary>
		/// Sets the synced state and calls the hook by hand when this server is also a client. It
		/// then restarts the countdown and tells clients to play the activation one-shot.
		/// </summary>
		private void BeginActivationSequence(NetworkIdentity identity)
		{
			state = State.Activating;
			if (isClient)
			{
				OnStateChanged(state, state);
			}

			if (timerCoroutine != null)
			{
				StopCoroutine(timerCoroutine);
			}
			timerCoroutine = StartCoroutine(CountdownSequenceCoroutine());

			RpcBeginActivationSequence();
		}

		/// <summary>
		/// With countdownDuration 3.7, the cast gives 3, so there are three 1 second waits, each
		/// writing 2, 1 and 0 to the SyncVar. A value below 1 skips the loop and finishes at once.
		/// </summary>
		private IEnumerator CountdownSequenceCoroutine()
		{
			WaitForSeconds wait = new(1f);

			countdownSecondsLeft = (int)countdownDuration;
			while (countdownSecondsLeft > 0)
			{
				yield return wait;
				countdownSecondsLeft = countdownSecondsLeft - 1;

				if (isClient)
				{
					// The old value is always passed as 0 because the hook ignores it.
					OnCountdownSecondsLeftChanged(0, countdownSecondsLeft);
				}
			}

			SvOnCountdownFinished();
		}

		/// <summary>
		/// Reached only from the server's countdown. The teleport starts without an identity, so
		/// valuables moved this way get interactor id 0.
		/// </summary>
		private void SvOnCountdownFinished()
		{
			state = State.Finished;

			if (teleportCoroutine != null)
			{
				StopCoroutine(teleportCoroutine);
			}
			teleportCoroutine = StartCoroutine(TeleportRadiusTargetsCoroutine());

			// Pure clients run the same coroutine so that their busy flag and sounds follow the
			// server's timing.
			RpcBeginTeleportSequence();
		}

		[ClientRpc]
		private void RpcBeginActivationSequence()
		{
			// Play activation sound
			if (Service.Get(out AudioManager audioManager))
			{
				audioManager.PlayEvent(
					activateSfx,
					transform.position,
					1,
					true
				);
			}
		}

		/// <summary>
		/// Same as SvOnCountdownFinished, except that the interacting identity is passed on so
		/// valuables credit that player.
		/// </summary>
		private void BeginTeleportSequence(NetworkIdentity identity)
		{
			// we only reach this code after the countdown finishes
			if (teleportCoroutine != null)
			{
				StopCoroutine(teleportCoroutine);
			}
			teleportCoroutine = StartCoroutine(TeleportRadiusTargetsCoroutine(identity));

			RpcBeginTeleportSequence();
		}

		/// <summary>
		/// Runs on the server and on pure clients. Only the server moves targets and resets state,
		/// while every peer plays the finished sound and then clears teleportCoroutine, which lets
		/// CanInteract pass again.
		/// </summary>
		private IEnumerator TeleportRadiusTargetsCoroutine(NetworkIdentity identity = null)
		{
			yield return new WaitForSeconds(teleportWaitTime);

			// handle logic before visual effects so that server-side is not waiting for client-side SFX to finish to reset
			if (isServer)
			{
				TeleportRadiusTargets(identity);
			}

			// Play teleport finished SFX
			if (Service.Get(out AudioManager audioManager))
			{
				audioManager.PlayEvent(
					teleportFinishedSfx,
					default,
					1,
					true
				);
			}

			// buffer time for FX to play out
			yield return new WaitForSeconds(2f);

			// server resets after the teleport is done
			if (isServer)
			{
				// Setting the SyncVar back to Idle makes clients' hooks restore the idle visuals.
				state = State.Idle;
			}
			teleportCoroutine = null;
		}

		/// <summary>
		/// Uses the extraction circle when the flag is set and a circle is known, otherwise the
		/// paired circle. With neither, it logs an error and returns before moving anything or
		/// sending the finished RPC.
		/// </summary>
		[Server]
		private void TeleportRadiusTargets(NetworkIdentity identity)
		{
			// determine teleport destination
			Vector3 teleportCenter;
			
			// check if we should teleport to extraction circle instead of paired circle
			if (isInExtractionMode && activeExtractionCircle != null)
			{
				// teleport to extraction circle
				teleportCenter = activeExtractionCircle.transform.position;
				Debug.Log($"[TeleportDeadEndCircle] Teleporting to extraction circle at {teleportCenter} (extraction mode)", this);
			}
			else
			{
				// normal mode - teleport to paired circle
				if (pairedCircle == null)
				{
					Debug.LogError($"[TeleportDeadEndCircle] No teleport destination found for {name}", this);
					return;
				}
				
				teleportCenter = pairedCircle.transform.position;
				Debug.Log($"[TeleportDeadEndCircle] Teleporting to paired circle at {teleportCenter}", this);
			}
			
			Debug.Log($"[TeleportDeadEndCircle] Teleporting all targets within radius {teleportRadius} to area around {teleportCenter}", this);

			// find all colliders within the teleport radius
			Collider[] hitColliders = Physics.OverlapSphere(transform.position, teleportRadius, teleportTargetLayers);
			
			// Each hit collider is handled separately, so a body with several colliders in range
			// is processed once per collider, and the ring spacing counts colliders rather than
			// bodies.
			for (int i = 0; i < hitColliders.Length; i++)
			{
				var collider = hitColliders[i];
				if (collider == null) continue;

				// A collider on a child object resolves to the rigidbody on an ancestor.
				var rb = collider.GetComponentInParent<Rigidbody>();
				if (rb == null) continue;
				
				// check if this rigidbody belongs to a networked entity
				var rbNetId = rb.GetComponent<NetworkIdentity>();
				// Bodies without a NetworkIdentity on the rigidbody's own object are skipped.
				if (rbNetId == null) continue;

				// check if this is a kinematic rigidbody (robot, moving platform, etc.)
				var pawn = rbNetId.GetComponent<Pawn>();
				// After this check, dynamic bodies and pawns go through, whether or not the pawn
				// is kinematic; kinematic bodies that are not pawns are skipped.
				bool isKinematicEntity = rb.isKinematic && pawn != null; // only apply to pawns (robots) right now
				
				// skip kinematic rigidbodies that are not pawns
				if (rb.isKinematic && !isKinematicEntity) continue;

				// calculate distributed destination
				Vector3 destination = GetTeleportPosition(teleportCenter, i, hitColliders.Length);

				// teleport the rigidbody with appropriate method
				if (pawn != null)
				{
					// use pawn's teleport method for robots
					pawn.SvTeleport(destination, true, true);
					// Recording the destination as the last grounded position keeps the pawn from
					// reverting to a spot at the old location.
					pawn.SvSetLastGroundedPosition(destination);
				}
				else
				{
					// use safe teleport for other rigidbodies (prevents clipping)
					SafeTeleportRigidbody(rb, destination);
				}
				
				// apply moved tag and handle valuable object logic
				if (rbNetId.TryGetComponent<ValuableObject>(out var valuableObject))
				{
					// Valuable logic to give reward score to player, as if they moved valuable off-map and into a hazardous area to collect the score
					valuableObject.SetAndPropagateRecentInteractor(identity != null ? identity.netId : 0);
				}

				// The moved tag is looked up on the rigidbody's object, while the valuable is
				// looked up on the NetworkIdentity's object.
				if (rb.TryGetComponent<TaggableObject>(out var taggableObj))
				{
					taggableObj.AddTag(TagReferences.MovedTag);
				}

				Debug.Log($"[TeleportDeadEndCircle] Teleported {rb.name} to {destination}", this);
			}

			// play effects on all clients
			RpcTeleportFinished(teleportCenter);
		}

		/// <summary>
		/// With teleportRadius 5, the ring radius is 2.25. With 4 targets, angleStep is 90, so
		/// index 1 sits at 90 degrees plus or minus up to 27 degrees of jitter. At exactly 90
		/// degrees this gives x equal to center.x and z equal to center.z plus 2.25, with y kept at
		/// the center's height.
		/// </summary>
		private Vector3 GetTeleportPosition(Vector3 center, int index, int totalCount)
		{
			// distribute objects in organic circular pattern around the circle
			float distributionRadius = teleportRadius * 0.45f; // stay within teleport area but spread out
			float angleStep = 360f / totalCount; // even distribution
			float angle = angleStep * index;
			
			// add slight circular offset to avoid perfect rings
			float offsetAngle = Random.Range(-angleStep * 0.3f, angleStep * 0.3f);
			float finalAngle = (angle + offsetAngle) * Mathf.Deg2Rad;
			
			// calculate position around center
			float x = center.x + Mathf.Cos(finalAngle) * distributionRadius;
			float z = center.z + Mathf.Sin(finalAngle) * distributionRadius;
			
			return new Vector3(x, center.y, z);
		}

		/// <summary>
		/// Server only. The body is made kinematic and its colliders are disabled while its
		/// position is set, so the move cannot collide on the way.
		/// </summary>
		private void SafeTeleportRigidbody(Rigidbody rb, Vector3 destination)
		{
			if (!isServer || rb == null) return;

			// store original kinematic state
			var originalKinematic = rb.isKinematic;
			
			// make kinematic temporarily while moving
			rb.isKinematic = true;
			
			// temporarily disable all colliders to prevent clipping
			var colliders = rb.GetComponentsInChildren<Collider>();
			// Each collider's previous enabled flag is saved, so colliders that were already
			// disabled stay disabled after the restore.
			var colliderStates = new bool[colliders.Length];
			for (int i = 0; i < colliders.Length; i++)
			{
				colliderStates[i] = colliders[i].enabled;
				colliders[i].enabled = false;
			}
			
			// teleport the rigidbody
			rb.position = destination;
			
			if (!rb.isKinematic)
			{
				// reset velocities to prevent weird physics behavior
				rb.linearVelocity = Vector3.zero;
				rb.angularVelocity = Vector3.zero;
			}
			
			// re-enable colliders
			for (int i = 0; i < colliders.Length; i++)
			{
				colliders[i].enabled = colliderStates[i];
			}
			
			// restore original kinematic state
			rb.isKinematic = originalKinematic;
			
			// if rigidbody was dynamic, re-enable physics after a brief delay
			if (!originalKinematic)
			{
				// Bodies that were dynamic have isKinematic set to false once more at the end of
				// the frame.
				StartCoroutine(ReenablePhysicsAfterTeleport(rb));
			}
		}
		
		/// <summary>
		/// Server only; the null check covers a body destroyed during the wait.
		/// </summary>
		private System.Collections.IEnumerator ReenablePhysicsAfterTeleport(Rigidbody rb)
		{
			if (!isServer) yield break;
			
			yield return new WaitForEndOfFrame();

			if (rb != null)
			{
				rb.isKinematic = false;
			}
		}

		/// <summary>
		/// The server already started its own coroutine before sending this, so only non-server
		/// clients start one here.
		/// </summary>
		[ClientRpc]
		private void RpcBeginTeleportSequence()
		{
			// we only reach this code after the activating countdown finishes
			// play begin teleporting to clients that were not the server
			if (!isServer)
			{
				if (teleportCoroutine != null)
				{
					StopCoroutine(teleportCoroutine);
				}
				teleportCoroutine = StartCoroutine(TeleportRadiusTargetsCoroutine());
			}
		}

		/// <summary>
		/// Plays the finished one-shot at the destination on every client.
		/// </summary>
		[ClientRpc]
		private void RpcTeleportFinished(Vector3 teleportCenter)
		{
			// play teleport finished SFX
			if (Service.Get(out AudioManager audioManager))
			{
				audioManager.PlayEvent(
					teleportFinishedSfx,
					teleportCenter,
					1,
					true
				);
			}
		}

		// reset when round finishes
		private void OnRoundFinished()
		{
			// stop all coroutines
			if (timerCoroutine != null)
			{
				// Handler for the static round-finished event on every peer. It stops both
				// coroutines and clears their handles so CanInteract is not left blocked.
				StopCoroutine(timerCoroutine);
				timerCoroutine = null;
			}

			if (teleportCoroutine != null)
			{
				StopCoroutine(teleportCoroutine);
				teleportCoroutine = null;
			}

			// revert to idle state
			circleActivatingLoopVfx.Stop(true);
			// Only the activating visuals are hidden here; the ready and audio loops follow from
			// the state hook once the server's Idle value reaches clients.
			circleActivatingLoopObj.SetActive(false);

			if (isServer)
			{
				state = State.Idle;
			}
		}

		/// <summary>
		/// Every peer keeps the circle reference, but only the server writes the synced flag.
		/// </summary>
		public void OnExtractionStarted(TeleportExtractionCircle extractionCircle)
		{
			if (!enableExtractionMode) return;

			activeExtractionCircle = extractionCircle;
			
			if (isServer)
			{
				isInExtractionMode = true;
			}
		}

		/// <summary>
		/// Clears the reference on every peer, and the server turns the synced flag off.
		/// </summary>
		private void OnExtractionEnded(TeleportExtractionCircle extractionCircle)
		{
			if (!enableExtractionMode) return;

			activeExtractionCircle = null;
			
			if (isServer)
			{
				isInExtractionMode = false;
			}
		}

        
		/// <summary>
		/// Sets the paired teleport circle. Should only be called on the server.
		/// </summary>
		[Server]
		public void SetPairedCircle(TeleportDeadEndCircle circle)
		{
			// Clients use the synced value for the tooltip direction; the server uses it as the
			// teleport destination.
			pairedCircle = circle;
		}

		/// <summary>
		/// Builds text such as the Idle string followed by the North string; in extraction mode the
		/// direction part is replaced by the extraction string.
		/// </summary>
		[Client]
		private void CustomTeleportTooltipAction(Interactable interactable, NetworkIdentity identity)
		{
			var directionStr = DirectionToLocalisedString(GetDirectionToRoom());
			var stateStr = StateToLocalisedString(state);

			interactable.interactStr = isInExtractionMode ? $"{stateStr} {_directionExtractionStr}" : $"{stateStr} {directionStr}";
			ShowTooltip(identity);
		}

		/// <summary>
		/// Shows the base tooltip, then stops if there is no LocalisationManager.
		/// </summary>
		public override void ShowTooltip(NetworkIdentity identity)
		{
			base.ShowTooltip(identity);

			// show tooltip with current automatically-colored state
			if (!Service.Get(out LocalisationManager localisationManager))
			{
				return;
			}

			// An empty string falls back to the tooltip's default text; otherwise the stored text
			// is passed through the current translator.
			string interactStr = string.IsNullOrEmpty(this.interactStr)
				? uiTooltip.DefaultInteractStr
				: localisationManager.CurrentTranslator.Translate(this.interactStr);

			UIManager.Instance.uiTooltip.ShowTooltip(
				interactStr,
				InputTarget.Interact,
				CanInteract(identity)
			);
		}

		/// <summary>
		/// Every piece of per-state presentation is set here: Idle plays the idle audio, Activating
		/// shows the activating VFX and plays the activating audio, and Finished keeps that audio
		/// playing and shows the ready VFX and object.
		/// </summary>
		private void OnStateChanged(State oldValue, State newValue)
		{
			RefreshLocalInteractable();

			// update idle loop audio state
			if (newValue == State.Idle)
			{
				_idleLoopInstance.start();
			}
			else
			{
				_idleLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			}

			// update activation loop vfx
			if (newValue == State.Activating)
			{
				circleActivatingLoopVfx.Play(true);
				circleActivatingLoopObj.SetActive(true);
			}
			else
			{
				circleActivatingLoopVfx.Stop(true);
				circleActivatingLoopObj.SetActive(false);
			}

			// activation loop audio state
			if (newValue == State.Activating || newValue == State.Finished)
			{
				_activatingLoopInstance.start();
			}
			else
			{
				_activatingLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			}

			// update ready loop vfx
			if (newValue == State.Finished)
			{
				circleReadyLoopVfx.Play(true);
			}
			else
			{
				circleReadyLoopVfx.Stop(true);
			}
			circleReadyLoopObj.SetActive(newValue == State.Finished);
		}

		/// <summary>
		/// Left empty; the tooltip is refreshed on state changes instead.
		/// </summary>
		private void OnCountdownSecondsLeftChanged(int oldValue, int newValue)
		{
			// tooltip refreshes automatically on OnStateChanged
		}

		/// <summary>
		/// Refreshes so the tooltip switches between direction and extraction text.
		/// </summary>
		private void OnExtractionModeChanged(bool oldValue, bool newValue)
		{
			RefreshLocalInteractable();
		}

		/// <summary>
		/// Any value outside the enum maps to the Idle string.
		/// </summary>
		private string StateToLocalisedString(State state)
		{
			return state switch
			{
				State.Idle => _stateIdleStr,
				State.Activating => _stateActivatingStr,
				State.Finished => _stateFinishedStr,
				_ => _stateIdleStr
			};
		}

		/// <summary>
		/// Somewhere and any other value share the Somewhere string.
		/// </summary>
		private string DirectionToLocalisedString(Direction direction)
		{
			return direction switch
			{
				Direction.North => _directionNorthStr,
				Direction.East => _directionEastStr,
				Direction.South => _directionSouthStr,
				Direction.West => _directionWestStr,
				_ => _directionSomewhereStr
			};
		}

		/// <summary>
		/// Returns the direction from this circle to the room found beside the paired circle, with
		/// +z as North and +x as East.
		/// </summary>
		private Direction GetDirectionToRoom()
		{
			if (isInExtractionMode)
			{
				return Direction.Somewhere;
			}
			if (pairedCircle == null)
			{
				return Direction.Somewhere;
			}

			RoomData room = GetTargetRoom();
			if (room == null)
			{
				return Direction.Somewhere;
			}

			Vector3 direction = room.transform.position - transform.position;
			direction.Normalize();

			// For a delta of (3, 0, -5), |z| is greater than |x| and z is negative, so the result
			// is South. An exact tie such as (1, 0, 1), or a zero vector, falls through to
			// Somewhere.
			if (Mathf.Abs(direction.x) > Mathf.Abs(direction.z))
			{
				if (direction.x > 0f)
				{
					return Direction.East;
				}
				if (direction.x < 0f)
				{
					return Direction.West;
				}
			}
			else if (Mathf.Abs(direction.z) > Mathf.Abs(direction.x))
			{
				if (direction.z > 0f)
				{
					return Direction.North;
				}
				if (direction.z < 0f)
				{
					return Direction.South;
				}
			}

			return Direction.Somewhere;
		}

		/// <summary>
		/// Returns null when there is no pair or no DungeonManager; GetRoomAtPosition may also find
		/// no room.
		/// </summary>
		private RoomData GetTargetRoom()
		{
			if (pairedCircle == null || DungeonManager.Instance == null)
			{
				return null;
			}

			// The paired circle's rotation turns its offset into world space, so the default
			// offset samples 10 units along that circle's forward axis.
			Vector3 worldSamplePoint = pairedCircle.transform.position + pairedCircle.transform.TransformDirection(pairedCircle.connectedRoomSampleOffset);
			return DungeonManager.Instance.Generator.GetRoomAtPosition(worldSamplePoint);
		}

		/// <summary>
		/// Editor aid: the cyan sphere is the pickup radius, and the yellow marker is the sample
		/// point this circle supplies when another circle is paired with it.
		/// </summary>
		private void OnDrawGizmosSelected()
		{
			// Draw teleport radius
			Gizmos.color = Color.cyan;
			Gizmos.DrawWireSphere(transform.position, teleportRadius);

			// Draw the room sampling target
			Vector3 worldSamplePoint = transform.position + transform.TransformDirection(connectedRoomSampleOffset);
			Gizmos.color = Color.yellow;
			Gizmos.DrawWireSphere(worldSamplePoint, 0.5f);
			Gizmos.DrawLine(transform.position, worldSamplePoint);
		}
	}
}
