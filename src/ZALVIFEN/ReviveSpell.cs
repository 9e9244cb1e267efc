/*
 * Runs a networked revive spell. The caster's client aims at the nearest dead pawn. The server
 * checks that pawn and collects other dead pawns lying next to it. Every client then shows
 * levitation, eye glow, wind, music and voice effects, all driven by one synced chant progress
 * value. Only the caster's client runs the chant: it shows one spoken prompt per word, scores
 * voice or chat input against it and sends progress to the server. Enough matched words lead,
 * after a settle phase, to a server revive of the target and its neighbours; too few make the
 * spell fizzle, and the server clears its recorded target in both cases.
 */
using System.Collections;
using System.Collections.Generic;

using Mirror;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using MagicaCloth2;

namespace ZALVIFEN
{
	public class ReviveSpell : Spell
	{
		/// <summary>
		/// Longest reach of the aim in world units; a hit on wallLayer can shorten it, as
		/// FindValidDeadTarget shows.
		/// </summary>
		[Header("Targeting Settings")]
		[SerializeField]
		private float maxDistance = 20f;

		/// <summary>
		/// Radius of the sphere swept along the aim, so a body slightly off the exact aim line can
		/// still be found.
		/// </summary>
		[SerializeField]
		private float sphereCastRadius = 2f;

		[SerializeField]
		private LayerMask targetLayer = ~0;

		[SerializeField]
		private LayerMask wallLayer = ~0;

		/// <summary>
		/// Optional linked spell: when set, CanCast needs it initialized, owned and fully charged,
		/// and OnSpellDeactivate drains it once this spell runs dry.
		/// </summary>
		[Header("Parent Spell")]
		[SerializeField]
		private Spell parentSpell;

		[Header("Chant Settings")]
		[SerializeField]
		private string[] _commandKeys;

		[SerializeField]
		private float wordDuration = 2f;

		/// <summary>
		/// Chant progress, written on the server by CmdUpdateChantProgress and synced to clients,
		/// where Update and FixedUpdate read it to scale every effect.
		/// </summary>
		[SyncVar(hook = nameof(OnChantProgressChanged))]
		private float _chantProgress = 0f;

		/// <summary>
		/// With the defaults, 6 of 10 words must be matched, and at a wordDuration of 2 the words
		/// take 10 × 2 = 20 seconds before scoring.
		/// </summary>
		[SerializeField]
		private int requiredCorrectWords = 6;

		[SerializeField]
		private int totalWords = 10;

		/// <summary>
		/// During the settle, progress runs from 1 down to 0: half-way through a 1.0 s settle it is
		/// 0.5.
		/// </summary>
		[Tooltip("After the last chant word (success), chant progress eases back toward 0 so the body lowers before the revive runs.")]
		[SerializeField]
		private float reviveSettleDuration = 1.0f;

		[Header("Prompt Settings")]
		[SerializeField]
		private TMP_Text promptTextPrefab;

		[SerializeField]
		private AnimationCurve scaleInCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

		[SerializeField]
		private AnimationCurve scaleOutCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);

		[SerializeField]
		private float scaleInDuration = 0.1f;

		[SerializeField]
		private float scaleOutDuration = 1f;

		[SerializeField]
		private Color promptColorDefault = Color.white;

		[SerializeField]
		private Color promptColorSuccess = Color.green;

		[SerializeField]
		private Color promptColorFailure = Color.red;

		/// <summary>
		/// Extra scale on a matched word: the pop factor is curve × successPopScale + 1, so the
		/// defaults reach 2.3 times the normal size at the end of the pop.
		/// </summary>
		[SerializeField]
		private float successPopScale = 1.3f;

		[SerializeField]
		private AnimationCurve successPopCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

		[SerializeField]
		private float successPopDuration = 0.2f;

		/// <summary>
		/// Prompt colour eases toward its success or failure colour by deltaTime × this each frame;
		/// at 60 fps and speed 5, each frame closes about 8% of the gap.
		/// </summary>
		[SerializeField]
		private float colorLerpSpeed = 5f;

		/// <summary>
		/// Height above the target's starting position where each prompt appears; yAnimOffset is
		/// how far it drifts upward over its lifetime.
		/// </summary>
		[SerializeField]
		private float promptSpawnHeight = 2f;

		[SerializeField]
		private float yAnimOffset = 0.5f;

		[Header("Visual Effects")]
		[SerializeField]
		private GameObject reviveVFX;

		[SerializeField]
		private GameObject fizzleVFX;

		[SerializeField]
		private GameObject chantVFX;

		[Header("Effects")]
		[SerializeField]
		private VoiceEffectConfig voiceEffect = new VoiceEffectConfig();

		[SerializeField]
		private LevitateEffectConfig levitateEffect = new LevitateEffectConfig();

		[SerializeField]
		private WindZoneEffectConfig windZoneEffect = new WindZoneEffectConfig();

		[SerializeField]
		private EyeEffectConfig eyeEffect = new EyeEffectConfig();

		[SerializeField]
		private MusicEffectConfig musicEffect = new MusicEffectConfig();

		[Header("Audio")]
		[SerializeField]
		private FMODUnity.EventReference reviveSfx;

		[SerializeField]
		private FMODUnity.EventReference fizzleSfx;

		/// <summary>
		/// Indexed by the same key index as _commandKeys; an index outside the array plays nothing.
		/// </summary>
		[SerializeField]
		private FMODUnity.EventReference[] wordAudioEvents;

		/// <summary>
		/// Pitch and Wobble are the caster's voice offsets at full curve value; Update multiplies
		/// each by Curve evaluated at chant progress.
		/// </summary>
		[System.Serializable]
		private class VoiceEffectConfig
		{
			public float Pitch = -0.2f;
			public float Wobble = 0.5f;
			public AnimationCurve Curve = AnimationCurve.Linear(0, 0, 1, 1);
		}

		/// <summary>
		/// Gains for the spring-and-damper lift in FixedUpdate. Height is the lift at full curve
		/// value, VerticalForce and HorizontalForce pull toward the goal, and DampingForce resists
		/// velocity.
		/// </summary>
		[System.Serializable]
		private class LevitateEffectConfig
		{
			public float Height = 2f;
			public float VerticalForce = 800f;
			public float DampingForce = 400f;
			public float HorizontalForce = 400f;
			public AnimationCurve HeightCurve = AnimationCurve.Linear(0, 0, 1, 1);
		}

		/// <summary>
		/// Update sets the wind zone's main strength by lerping from SpeedFrom to SpeedTo with
		/// Curve at chant progress, and falls back to SpeedFrom when no chant runs.
		/// </summary>
		[System.Serializable]
		private class WindZoneEffectConfig
		{
			public GameObject WindZonePrefab;
			public float SpeedFrom = 0;
			public float SpeedTo = 1f;
			public AnimationCurve Curve = AnimationCurve.Linear(0, 0, 1, 1);
		}

		/// <summary>
		/// HDR emission colour for the target's eyes, scaled by Curve at chant progress; black
		/// switches the glow off.
		/// </summary>
		[System.Serializable]
		private class EyeEffectConfig
		{
			[ColorUsage(true, true)]
			public Color Emission = Color.white;
			public AnimationCurve Curve = AnimationCurve.Linear(0, 0, 1, 1);
		}

		[System.Serializable]
		private class MusicEffectConfig
		{
			public FMODUnity.EventReference Event;
		}

		/// <summary>
		/// _activeTargetPawn and _isChanting are set on every client by RpcStartChantEffects and
		/// cleared by RpcStopChantEffects; together they gate the per-frame effects.
		/// </summary>
		private Pawn _activeTargetPawn;
		/// <summary>
		/// Shared between the chant coroutine and OnVoiceInput, which scores input against the key
		/// at this index.
		/// </summary>
		private int _currentWordIndex;
		private int _correctWordsCount;
		private bool _isChanting;
		private List<PromptInstance> _activePrompts = new List<PromptInstance>();
		private GameObject _activeChantVFX;
		private GameObject _spawnedWindZone;
		private FMOD.Studio.EventInstance _musicInstance;

		/// <summary>
		/// Target's position when the chant began: the lift holds the body over this XZ and rises
		/// from this Y, and prompts spawn above it.
		/// </summary>
		private Vector3 _initialTargetPosition;
		/// <summary>
		/// Parallel lists: each extra pawn's start position sits at the same index. The netId list
		/// is filled only on the server.
		/// </summary>
		private List<Pawn> _additionalDeadPawns = new List<Pawn>();
		private List<Vector3> _additionalDeadPawnPositions = new List<Vector3>();
		private List<uint> _additionalDeadPawnNetIds = new List<uint>();
		/// <summary>
		/// Server-only record of the target accepted by CmdStartReviveChant; zero means no chant
		/// may be completed.
		/// </summary>
		private uint _serverChantTargetNetId;

		public override bool IsInstantCast => true;

		/// <summary>
		/// Casting needs the parent spell, if any, to be initialized, owned and at full charges.
		/// This spell must be idle, off cooldown and able to pay both costs. Example: with 3
		/// charges, chargePerCast 2 and chargeCostPerSecondCast 4, the second check fails.
		/// </summary>
		public override bool CanCast()
		{
			if (parentSpell != null)
			{
				if (!parentSpell.IsInitialized || parentSpell.CasterIdentity == null)
				{
					return false;
				}

				if (!parentSpell.HasInfiniteCharges && parentSpell.CurrentCharges < parentSpell.MaxCharges)
				{
					return false;
				}
			}

			if (isCasting || IsOnCooldown || !isInitialized || CasterIdentity == null)
			{
				return false;
			}

			if (!HasInfiniteCharges)
			{
				int chargeCost = spellData.chargePerCast;
				int activeCost = spellData.chargeCostPerSecondCast;

				if (currentCharges < chargeCost)
				{
					return false;
				}

				if (activeCost > 0 && currentCharges < activeCost)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// On the server, activation also asks the caster's own client to aim, because targeting
		/// uses that client's look origin and aim direction.
		/// </summary>
		public override void OnSpellActivate()
		{
			base.OnSpellActivate();

			if (isServer && NetworkcasterIdentity != null)
			{
				TargetRpcSpellActivate(NetworkcasterIdentity.connectionToClient);
			}
		}

		/// <summary>
		/// When this spell runs out of charges on the server, the parent spell is set to zero
		/// charges (unless they are infinite) and deactivated too.
		/// </summary>
		public override void OnSpellDeactivate()
		{
			base.OnSpellDeactivate();

			if (isServer && parentSpell != null && currentCharges <= 0 && !HasInfiniteCharges)
			{
				if (!parentSpell.HasInfiniteCharges)
				{
					parentSpell.SetCurrentCharges(0);
				}

				parentSpell.OnSpellDeactivate();
			}
		}

		[TargetRpc]
		private void TargetRpcSpellActivate(NetworkConnection target)
		{
			PerformReviveTarget();
		}

		/// <summary>
		/// Runs on the caster's client. A dead target with a voice starts the chant on the server.
		/// A target failing those checks calls CmdSetFullCharges and fizzles, while finding no
		/// target calls CmdSetFullCharges without the fizzle.
		/// </summary>
		private void PerformReviveTarget()
		{
			if (casterPawn == null)
			{
				return;
			}

			Vector3 rayOrigin = casterPawn.LookOrigin;
			Vector3 rayDirection = casterPawn.AimDirection;

			NetworkIdentity targetIdentity = FindValidDeadTarget(rayOrigin, rayDirection);

			if (targetIdentity != null && targetIdentity.TryGetComponent<Pawn>(out Pawn targetPawn))
			{
				if (targetPawn.IsDead && targetPawn.Voice != null)
				{
					CmdStartReviveChant(targetPawn.netId);
				}
				else
				{
					CmdSetFullCharges();
					CmdFizzled();
				}
			}
			else
			{
				CmdSetFullCharges();
			}
		}

		/// <summary>
		/// Returns the nearest dead pawn along the aim, or null. A raycast against wallLayer first
		/// limits the sweep: with a wall 8 units away, only 8 of the 20 units are searched, so
		/// bodies behind it are ignored.
		/// </summary>
		private NetworkIdentity FindValidDeadTarget(Vector3 rayOrigin, Vector3 rayDirection)
		{
			float rayDistance = maxDistance;
			if (Physics.Raycast(
					rayOrigin,
					rayDirection,
					out RaycastHit wallHit,
					maxDistance,
					wallLayer
				))
			{
				rayDistance = wallHit.distance;
			}

			RaycastHit[] sphereHits = Physics.SphereCastAll(
				rayOrigin,
				sphereCastRadius,
				rayDirection,
				rayDistance,
				targetLayer
			);

			if (sphereHits.Length == 0)
			{
				return null;
			}

			NetworkIdentity closestIdentity = null;
			float closestDistance = float.MaxValue;

			// Colliders tagged IgnoreCollision are skipped. The NetworkIdentity may sit on the
			// collider or on a parent, and among dead pawns the smallest hit distance wins.
			foreach (var hit in sphereHits)
			{
				if (hit.collider.CompareTag("IgnoreCollision"))
				{
					continue;
				}

				NetworkIdentity identity = hit.collider.GetComponent<NetworkIdentity>();
				if (identity == null)
				{
					identity = hit.collider.GetComponentInParent<NetworkIdentity>();
				}

				if (identity != null && identity.TryGetComponent<Pawn>(out Pawn pawn))
				{
					if (pawn.IsDead)
					{
						float distance = hit.distance;
						if (distance < closestDistance)
						{
							closestDistance = distance;
							closestIdentity = identity;
						}
					}
				}
			}

			return closestIdentity;
		}

		/// <summary>
		/// Server side of the chant start. It rejects unknown or living targets, then records the
		/// netId that CmdReviveTarget will later require.
		/// </summary>
		[Command(requiresAuthority = false)]
		private void CmdStartReviveChant(uint targetPawnNetId)
		{
			if (!NetworkServer.spawned.TryGetValue(targetPawnNetId, out NetworkIdentity targetIdentity))
			{
				return;
			}

			Pawn targetPawn = targetIdentity.GetComponent<Pawn>();
			if (targetPawn == null || !targetPawn.IsDead)
			{
				return;
			}

			_additionalDeadPawnNetIds.Clear();
			_serverChantTargetNetId = targetPawnNetId;

			// Any other dead pawn with a voice that has a collider within 1 unit of the target is
			// revived along with it; the target itself is excluded by netId.
			float findRadius = 1.0f;
			Collider[] nearbyColliders = Physics.OverlapSphere(
				targetPawn.transform.position,
				findRadius,
				targetLayer
			);

			foreach (var col in nearbyColliders)
			{
				NetworkIdentity otherIdentity = col.GetComponent<NetworkIdentity>();
				if (otherIdentity == null)
				{
					otherIdentity = col.GetComponentInParent<NetworkIdentity>();
				}

				if (otherIdentity != null && otherIdentity.TryGetComponent<Pawn>(out Pawn otherPawn))
				{
					if (otherPawn.IsDead && otherPawn.netId != targetPawnNetId)
					{
						if (otherPawn.Voice != null)
						{
							_additionalDeadPawnNetIds.Add(otherPawn.netId);
						}
					}
				}
			}

			// Effects are sent to all clients before the caster is told to run the chant. The
			// caster's coroutine relies on _isChanting and _initialTargetPosition being set by
			// this RPC.
			RpcStartChantEffects(targetPawnNetId, _additionalDeadPawnNetIds.ToArray());

			if (NetworkcasterIdentity != null)
			{
				TargetRpcStartChant(NetworkcasterIdentity.connectionToClient, targetPawnNetId);
			}
		}

		/// <summary>
		/// Runs on every client. It remembers the target and its extra pawns with their start
		/// positions, then spawns the chant VFX, wind zone and looping music at the target.
		/// </summary>
		[ClientRpc]
		private void RpcStartChantEffects(uint targetPawnNetId, uint[] additionalPawnNetIds)
		{
			if (NetworkClient.spawned.TryGetValue(targetPawnNetId, out NetworkIdentity targetIdentity))
			{
				Pawn targetPawn = targetIdentity.GetComponent<Pawn>();
				if (targetPawn != null)
				{
					_activeTargetPawn = targetPawn;
					_isChanting = true;
					_chantProgress = 0f;

					// Effects sit on the ground below the body. A ray cast down up to 50 units
					// against layer mask 1 (layer 0 only) finds the ground; otherwise the point
					// half a unit below the body is used.
					Vector3 groundPos = targetPawn.transform.position;
					if (Physics.Raycast(
							targetPawn.transform.position,
							Vector3.down,
							out RaycastHit hit,
							50f,
							1
						))
					{
						groundPos = hit.point;
					}
					else
					{
						groundPos -= Vector3.up * 0.5f;
					}

					_initialTargetPosition = targetPawn.transform.position;

					_additionalDeadPawns.Clear();
					_additionalDeadPawnPositions.Clear();

					if (additionalPawnNetIds != null)
					{
						foreach (uint netId in additionalPawnNetIds)
						{
							if (NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity identity) &&
								identity.TryGetComponent<Pawn>(out Pawn pawn))
							{
								_additionalDeadPawns.Add(pawn);
								_additionalDeadPawnPositions.Add(pawn.transform.position);
							}
						}
					}

					// Spawns happen only when no earlier object is still referenced, so a repeated
					// start does not stack copies.
					if (chantVFX != null && _activeChantVFX == null)
					{
						_activeChantVFX = Instantiate(
							chantVFX,
							groundPos,
							Quaternion.identity,
							null
						);
					}

					if (windZoneEffect.WindZonePrefab != null && _spawnedWindZone == null)
					{
						_spawnedWindZone = Instantiate(
							windZoneEffect.WindZonePrefab,
							groundPos,
							Quaternion.identity,
							null
						);
					}

					// Music starts only if an event is assigned and no valid instance is already
					// playing.
					if (!musicEffect.Event.IsNull && !_musicInstance.isValid() && Service.Get<AudioManager>(out AudioManager audioManager))
					{
						_musicInstance = audioManager.PlayLoopingEvent(
							musicEffect.Event,
							targetPawn.transform.position,
							1f,
							true,
							null,
							true
						);
					}
				}
			}
		}

		/// <summary>
		/// Only the caster's connection receives this, so only that client runs the chant coroutine
		/// and listens for voice.
		/// </summary>
		[TargetRpc]
		private void TargetRpcStartChant(NetworkConnection target, uint targetPawnNetId)
		{
			if (NetworkClient.spawned.TryGetValue(targetPawnNetId, out NetworkIdentity targetIdentity))
			{
				Pawn targetPawn = targetIdentity.GetComponent<Pawn>();
				if (targetPawn != null)
				{
					StartCoroutine(RunChantSequence(targetPawn));
				}
			}
		}

		/// <summary>
		/// Practice run with three words prompted in front of the caster. It scores input like the
		/// real chant, but it sends nothing to the server and never revives anyone.
		/// </summary>
		private IEnumerator RunTestWordChant()
		{
			if (casterPawn == null)
			{
				yield break;
			}

			_currentWordIndex = 0;
			_correctWordsCount = 0;
			_isChanting = true;

			// Removing before adding keeps the handler subscribed exactly once, even if an earlier
			// chant left it attached.
			if (casterPawn.Voice != null)
			{
				casterPawn.Voice.OnVoicePartial -= OnVoiceInput;
				casterPawn.Voice.OnVoicePartial += OnVoiceInput;
				if (UIManager.Instance?.uiChat != null)
				{
					UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceInput;
					UIManager.Instance.uiChat.OnMessageSendVoice += OnVoiceInput;
				}
			}
			else
			{
				yield break;
			}

			Vector3 testPromptBasePosition = casterPawn.transform.position + casterPawn.transform.forward * 2f + Vector3.up * 1.5f;

			int testWordCount = 3;

			for (int i = 0; i < testWordCount; i++)
			{
				_currentWordIndex = i;
				int keyIndex = i % _commandKeys.Length;
				string command = _commandKeys[keyIndex];
				string localisedText = GetLocalisedVoiceCommandKey(command);

				CreateWordPrompt(localisedText, testPromptBasePosition);

				float elapsed = 0f;
				bool wordScored = false;
				int previousCorrectCount = _correctWordsCount;

				while (elapsed < wordDuration)
				{
					elapsed += Time.deltaTime;

					if (!wordScored && _correctWordsCount > previousCorrectCount)
					{
						wordScored = true;
					}

					yield return null;
				}
			}

			_isChanting = false;

			if (casterPawn != null && casterPawn.Voice != null)
			{
				casterPawn.Voice.OnVoicePartial -= OnVoiceInput;
				if (UIManager.Instance?.uiChat != null)
				{
					UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceInput;
				}
			}
		}

		/// <summary>
		/// Caster-side chant. For each of totalWords it shows a prompt and plays the word audio for
		/// everyone. Each frame it sends progress = elapsed / (totalWords × wordDuration) to the
		/// server, so 5 s into a 20 s chant it sends 0.25.
		/// </summary>
		private IEnumerator RunChantSequence(Pawn targetPawn)
		{
			if (casterPawn == null || targetPawn == null)
			{
				yield break;
			}

			_currentWordIndex = 0;
			_correctWordsCount = 0;

			if (casterPawn.Voice != null)
			{
				casterPawn.Voice.OnVoicePartial -= OnVoiceInput;
				casterPawn.Voice.OnVoicePartial += OnVoiceInput;
				if (UIManager.Instance?.uiChat != null)
				{
					UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceInput;
					UIManager.Instance.uiChat.OnMessageSendVoice += OnVoiceInput;
				}
			}

			float totalDuration = totalWords * wordDuration;
			float elapsedTotal = 0f;

			// The loop ends early when RpcStopChantEffects clears _isChanting or the target is
			// gone; the chant is then scored with the words matched so far.
			for (int i = 0; i < totalWords; i++)
			{
				if (!_isChanting || targetPawn == null)
				{
					break;
				}

				_currentWordIndex = i;
				// Keys repeat when totalWords exceeds _commandKeys.Length: with 4 keys, word 5
				// uses key 1. The array must not be empty, or the modulo throws.
				int keyIndex = i % _commandKeys.Length;
				string command = _commandKeys[keyIndex];
				string localisedText = GetLocalisedVoiceCommandKey(command);

				CreateWordPrompt(
					localisedText,
					_initialTargetPosition + Vector3.up * promptSpawnHeight
				);

				CmdPlayWordAudio(keyIndex, targetPawn.netId);

				float elapsed = 0f;
				bool wordScored = false;

				while (elapsed < wordDuration && _isChanting)
				{
					elapsed += Time.deltaTime;
					elapsedTotal += Time.deltaTime;

					float progress = Mathf.Clamp01(elapsedTotal / totalDuration);
					CmdUpdateChantProgress(progress);

					if (!wordScored && _correctWordsCount > i)
					{
						wordScored = true;
					}

					yield return null;
				}

				// An unmatched word marks the newest prompt as failed, so Update fades it to the
				// failure colour.
				if (!wordScored)
				{
					if (_activePrompts.Count > 0)
					{
						PromptInstance lastPrompt = _activePrompts[_activePrompts.Count - 1];
						lastPrompt.FailActive = true;
					}
				}
			}

			// Voice and chat handlers are detached before scoring, so late input cannot change the
			// count.
			if (casterPawn != null && casterPawn.Voice != null)
			{
				casterPawn.Voice.OnVoicePartial -= OnVoiceInput;
				if (UIManager.Instance?.uiChat != null)
				{
					UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceInput;
				}
			}

			// On success, progress eases from 1 back to 0 over reviveSettleDuration, lowering the
			// bodies before the revive; a zero duration skips the settle.
			if (_correctWordsCount >= requiredCorrectWords)
			{
				float settleDuration = Mathf.Max(0f, reviveSettleDuration);
				float settleElapsed = 0f;
				while (settleElapsed < settleDuration && _isChanting && targetPawn != null)
				{
					settleElapsed += Time.deltaTime;
					float t = settleDuration > 0f
						? Mathf.Clamp01(settleElapsed / settleDuration)
						: 1f;
					float settleProgress = Mathf.Lerp(1f, 0f, t);
					CmdUpdateChantProgress(settleProgress);
					yield return null;
				}

				// The server revives only if this netId matches the target it recorded and the
				// sender is the caster.
				CmdReviveTarget(targetPawn.netId);
			}
			else
			{
				CmdChantFailed(targetPawn.netId);
			}
		}

		/// <summary>
		/// Sets the synced progress on the server; Mirror then replicates it to clients, where the
		/// hook and the per-frame effects pick it up.
		/// </summary>
		[Command(requiresAuthority = false)]
		private void CmdUpdateChantProgress(float progress)
		{
			_chantProgress = progress;
		}

		/// <summary>
		/// Clears the recorded target so no later revive request can succeed, zeroes progress, then
		/// ends the effects and plays the fizzle on all clients.
		/// </summary>
		[Command(requiresAuthority = false)]
		private void CmdChantFailed(uint targetPawnNetId)
		{
			if (!NetworkServer.spawned.TryGetValue(targetPawnNetId, out NetworkIdentity targetIdentity))
			{
				return;
			}

			Pawn targetPawn = targetIdentity.GetComponent<Pawn>();
			if (targetPawn == null)
			{
				return;
			}

			_additionalDeadPawnNetIds.Clear();
			_serverChantTargetNetId = 0;

			_chantProgress = 0f;
			RpcStopChantEffects();
			RpcFizzled();
		}

		/// <summary>
		/// Undoes what RpcStartChantEffects and Update set: voice offsets, eye glow and music. The
		/// VFX and wind zone are destroyed after a one-second delay.
		/// </summary>
		[ClientRpc]
		private void RpcStopChantEffects()
		{
			_isChanting = false;
			_chantProgress = 0f;

			if (casterPawn != null && casterPawn.Voice != null)
			{
				casterPawn.Voice.SetPitchEffect(0f);
				casterPawn.Voice.SetWobbleEffect(0f);
			}

			if (_activeTargetPawn != null && _activeTargetPawn.PawnMaterial != null)
			{
				_activeTargetPawn.PawnMaterial.SetEyeEmission(Color.black);
			}

			if (_musicInstance.isValid())
			{
				_musicInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				_musicInstance.release();
			}

			if (_activeChantVFX != null)
			{
				Destroy(_activeChantVFX, 1f);
			}

			if (_spawnedWindZone != null)
			{
				Destroy(_spawnedWindZone, 1f);
			}

			_additionalDeadPawns.Clear();
			_additionalDeadPawnPositions.Clear();
			_activeTargetPawn = null;
		}

		/// <summary>
		/// SyncVar hook on clients. It only resets the caster's voice at zero or below; the other
		/// effects follow the value through Update.
		/// </summary>
		private void OnChantProgressChanged(float oldValue, float newValue)
		{
			if (newValue <= 0f)
			{
				if (casterPawn != null && casterPawn.Voice != null)
				{
					casterPawn.Voice.SetPitchEffect(0f);
					casterPawn.Voice.SetWobbleEffect(0f);
				}
			}
		}

		/// <summary>
		/// On clients, while chanting, chant progress is mapped through each effect curve: with a
		/// linear curve, progress 0.5 and Pitch -0.2 give a pitch offset of -0.1. When no chant
		/// runs, the resting values are forced every frame. Prompt animation then runs on any
		/// instance that holds prompts.
		/// </summary>
		public override void Update()
		{
			base.Update();

			if (isClient)
			{
				if (_isChanting && _activeTargetPawn != null)
				{
					if (casterPawn != null && casterPawn.Voice != null)
					{
						float voiceProgress = voiceEffect.Curve.Evaluate(_chantProgress);
						float pitch = voiceProgress * voiceEffect.Pitch;
						float wobble = voiceProgress * voiceEffect.Wobble;
						casterPawn.Voice.SetPitchEffect(pitch);
						casterPawn.Voice.SetWobbleEffect(wobble);
					}

					if (_activeTargetPawn.PawnMaterial != null)
					{
						float eyeProgress = eyeEffect.Curve.Evaluate(_chantProgress);
						Color emissionColor = eyeEffect.Emission * eyeProgress;

						_activeTargetPawn.PawnMaterial.SetEyeEmission(emissionColor);
					}

					if (_spawnedWindZone != null && _spawnedWindZone.TryGetComponent(out MagicaWindZone windZone))
					{
						float windProgress = windZoneEffect.Curve.Evaluate(_chantProgress);
						windZone.main = Mathf.Lerp(windZoneEffect.SpeedFrom, windZoneEffect.SpeedTo, windProgress);
					}
				}
				else
				{
					if (casterPawn != null && casterPawn.Voice != null)
					{
						casterPawn.Voice.SetPitchEffect(0f);
						casterPawn.Voice.SetWobbleEffect(0f);
					}

					if (_activeTargetPawn != null && _activeTargetPawn.PawnMaterial != null)
					{
						_activeTargetPawn.PawnMaterial.SetEyeEmission(Color.black);
					}

					if (_spawnedWindZone != null && _spawnedWindZone.TryGetComponent(out MagicaWindZone windZone))
					{
						windZone.main = windZoneEffect.SpeedFrom;
					}
				}
			}

			if (_activePrompts.Count == 0)
			{
				return;
			}

			// Walks backwards so RemoveAt does not skip the next prompt; prompts whose text object
			// is gone are dropped.
			for (int i = _activePrompts.Count - 1; i >= 0; i--)
			{
				PromptInstance prompt = _activePrompts[i];

				if (prompt.Text == null)
				{
					_activePrompts.RemoveAt(i);
					continue;
				}

				Transform t = prompt.Text.transform;

				// Billboarding: the text faces the same way as the main camera.
				if (CameraManager.Instance?.MainCamera != null)
				{
					t.forward = CameraManager.Instance.MainCamera.transform.forward;
				}

				prompt.Elapsed += Time.deltaTime;

				float scale;

				// A prompt has three phases: it scales in for scaleInDuration, holds at 1, then
				// scales out during the last scaleOutDuration. With 2 s, 0.1 s and 1 s, these are
				// 0–0.1 s, 0.1–1 s and 1–2 s.
				if (prompt.Elapsed < scaleInDuration)
				{
					scale = scaleInCurve.Evaluate(prompt.Elapsed / scaleInDuration);
					prompt.CurrentColor = promptColorDefault;
				}
				else if (prompt.Elapsed > (prompt.Duration - scaleOutDuration))
				{
					// normalizedTime goes from 1 at the start of the scale-out to 0 at the
					// prompt's end.
					float remainingTime = prompt.Elapsed - (prompt.Duration - scaleOutDuration);
					float normalizedTime = 1f - (remainingTime / scaleOutDuration);
					scale = scaleOutCurve.Evaluate(normalizedTime);
				}
				else
				{
					scale = 1f;
				}

				// The prompt rises linearly from its base by yAnimOffset over its whole life:
				// half-way through, a 0.5 offset puts it 0.25 up.
				float t01 = Mathf.Clamp01(prompt.Elapsed / prompt.Duration);
				float yMove = Mathf.Lerp(0f, yAnimOffset, t01);

				t.localScale = Vector3.one * scale;
				t.position = prompt.BasePosition + Vector3.up * yMove;

				// A match multiplies the current scale by a short pop and eases the colour toward
				// the success colour. Failure eases toward the failure colour instead, using the
				// same per-frame fraction.
				if (prompt.SuccessActive)
				{
					if (prompt.SuccessElapsed < successPopDuration)
					{
						prompt.SuccessElapsed += Time.deltaTime;
						float popProgress = Mathf.Clamp01(prompt.SuccessElapsed / successPopDuration);
						float popScale = successPopCurve.Evaluate(popProgress) * successPopScale + 1f;
						t.localScale = Vector3.one * (scale * popScale);
					}

					prompt.CurrentColor = Color.Lerp(prompt.CurrentColor, promptColorSuccess, Time.deltaTime * colorLerpSpeed);
				}

				if (prompt.FailActive)
				{
					prompt.CurrentColor = Color.Lerp(prompt.CurrentColor, promptColorFailure, Time.deltaTime * colorLerpSpeed);
				}

				prompt.Text.color = prompt.CurrentColor;

				// The prompt is destroyed once its full wordDuration has passed.
				if (prompt.Elapsed >= prompt.Duration)
				{
					Destroy(prompt.Text.gameObject);
					_activePrompts.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Client-side lift by a spring and damper on each PuppetMaster muscle. Acceleration =
		/// ((targetY − y) × VerticalForce − vy × DampingForce) × fixedDeltaTime, with mass ignored
		/// by ForceMode.Acceleration. For a muscle 2 units below the goal, at rest, with 800 and a
		/// 0.02 s step, that is 32 m/s² upward.
		/// </summary>
		private void FixedUpdate()
		{
			if (isClient && _isChanting && _activeTargetPawn != null && _activeTargetPawn.View != null && _activeTargetPawn.View.PuppetMaster != null)
			{
				float physicsDeltaTime = Time.fixedDeltaTime;
				// Goal height is the start Y plus Height scaled by the curve at progress, so the
				// body rises during the chant and sinks as the settle phase brings progress back
				// to 0.
				float targetHeight = _initialTargetPosition.y + (levitateEffect.HeightCurve.Evaluate(_chantProgress) * levitateEffect.Height);

				for (int i = 0; i < _activeTargetPawn.View.PuppetMaster.muscles.Length; i++)
				{
					Rigidbody muscle = _activeTargetPawn.View.PuppetMaster.muscles[i].rigidbody;

					Vector3 currentPos = muscle.position;
					float yDiff = (targetHeight - currentPos.y) * levitateEffect.VerticalForce;
					float yVel = muscle.linearVelocity.y * levitateEffect.DampingForce;

					float verticalForceVal = (yDiff - yVel) * physicsDeltaTime;
					Vector3 verticalForce = Vector3.up * verticalForceVal;

					Vector3 totalForce = verticalForce;

					// Only the first muscle is pulled back toward the starting XZ, with velocity
					// damping; the other muscles get the vertical term only.
					if (i == 0)
					{
						Vector3 targetPosXZ = new Vector3(
							_initialTargetPosition.x,
							currentPos.y,
							_initialTargetPosition.z
						);

						Vector3 toTargetXZ = targetPosXZ - currentPos;
						toTargetXZ.y = 0f;

						Vector3 velXZ = new Vector3(
							muscle.linearVelocity.x,
							0f,
							muscle.linearVelocity.z
						);

						Vector3 horizontalForceVal = (toTargetXZ * levitateEffect.HorizontalForce - velXZ * levitateEffect.DampingForce) * physicsDeltaTime;
						totalForce += horizontalForceVal;
					}

					muscle.AddForce(totalForce, ForceMode.Acceleration);
				}
			}

			// Extra pawns get the same lift, each from its own stored start position. A pawn
			// without a ragdoll or without a stored position is skipped.
			if (isClient && _isChanting)
			{
				float physicsDeltaTime = Time.fixedDeltaTime;
				float heightOffset = levitateEffect.HeightCurve.Evaluate(_chantProgress) * levitateEffect.Height;

				for (int p = 0; p < _additionalDeadPawns.Count; p++)
				{
					Pawn targetPawn = _additionalDeadPawns[p];
					if (targetPawn == null || targetPawn.View == null || targetPawn.View.PuppetMaster == null)
					{
						continue;
					}

					if (p >= _additionalDeadPawnPositions.Count)
					{
						continue;
					}

					Vector3 initialPos = _additionalDeadPawnPositions[p];
					float targetHeight = initialPos.y + heightOffset;

					for (int i = 0; i < targetPawn.View.PuppetMaster.muscles.Length; i++)
					{
						Rigidbody muscle = targetPawn.View.PuppetMaster.muscles[i].rigidbody;

						Vector3 currentPos = muscle.position;
						float yDiff = (targetHeight - currentPos.y) * levitateEffect.VerticalForce;
						float yVel = muscle.linearVelocity.y * levitateEffect.DampingForce;

						float verticalForceVal = (yDiff - yVel) * physicsDeltaTime;
						Vector3 verticalForce = Vector3.up * verticalForceVal;

						Vector3 totalForce = verticalForce;

						if (i == 0)
						{
							Vector3 targetPosXZ = new Vector3(
								initialPos.x,
								currentPos.y,
								initialPos.z
							);

							Vector3 toTargetXZ = targetPosXZ - currentPos;
							toTargetXZ.y = 0f;

							Vector3 velXZ = new Vector3(
								muscle.linearVelocity.x,
								0f,
								muscle.linearVelocity.z
							);

							Vector3 horizontalForceVal = (toTargetXZ * levitateEffect.HorizontalForce - velXZ * levitateEffect.DampingForce) * physicsDeltaTime;
							totalForce += horizontalForceVal;
						}

						muscle.AddForce(totalForce, ForceMode.Acceleration);
					}
				}
			}
		}

		/// <summary>
		/// Spawns a prompt at zero scale for Update to grow and tracks it with a lifetime of
		/// wordDuration. Without a prefab no prompt is made, and OnVoiceInput then has nothing to
		/// score.
		/// </summary>
		private void CreateWordPrompt(string word, Vector3 position)
		{
			if (promptTextPrefab == null)
			{
				return;
			}

			TMP_Text prompt = Instantiate(promptTextPrefab);
			prompt.text = word;
			prompt.transform.position = position;
			prompt.transform.localScale = Vector3.zero;

			prompt.color = promptColorDefault;

			prompt.gameObject.SetActive(true);

			PromptInstance instance = new PromptInstance(prompt, wordDuration, position);
			_activePrompts.Add(instance);
		}

		/// <summary>
		/// Relays the word sound through the server, so every client plays it at the target's
		/// position.
		/// </summary>
		[Command(requiresAuthority = false)]
		private void CmdPlayWordAudio(int wordIndex, uint targetPawnNetId)
		{
			RpcPlayWordAudio(wordIndex, targetPawnNetId);
		}

		[ClientRpc]
		private void RpcPlayWordAudio(int wordIndex, uint targetPawnNetId)
		{
			if (wordAudioEvents == null || wordIndex < 0 || wordIndex >= wordAudioEvents.Length)
			{
				return;
			}

			if (NetworkClient.spawned.TryGetValue(targetPawnNetId, out NetworkIdentity targetIdentity))
			{
				if (Service.Get<AudioManager>(out AudioManager audioManager))
				{
					audioManager.PlayEvent(
						wordAudioEvents[wordIndex],
						targetIdentity.transform.position,
						1f,
						true,
						null,
						true
					);
				}
			}
		}

		/// <summary>
		/// Scores voice or chat input against the current word. Only the newest prompt counts, and
		/// only once, because a prompt already marked as success or failure is skipped. The key's
		/// words must appear in order as substrings, each found case-insensitively after the end of
		/// the previous one.
		/// </summary>
		private void OnVoiceInput(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return;
			}

			if (!_isChanting)
			{
				return;
			}

			if (_activePrompts.Count > 0)
			{
				PromptInstance latestPrompt = _activePrompts[_activePrompts.Count - 1];

				if (!latestPrompt.SuccessActive && !latestPrompt.FailActive)
				{
					int keyIndex = _currentWordIndex % _commandKeys.Length;
					string command = _commandKeys[keyIndex];

					if (Service.Get<VoiceManager>(out VoiceManager voiceManager) &&
						voiceManager.TryGetVoiceCommand(command, out string[] words))
					{
						int searchStartIndex = -1;
						bool entireSequenceFound = true;

						foreach (string word in words)
						{
							// Example: for the words rise and again in "please rise up again",
							// rise is found at 7 and the next search starts at 11. Again is then
							// found at 15, so the word is matched.
							int foundIndex = input.IndexOf(word, searchStartIndex + 1, System.StringComparison.OrdinalIgnoreCase);
							if (foundIndex == -1)
							{
								entireSequenceFound = false;
								break;
							}

							searchStartIndex = foundIndex + word.Length - 1;
						}

						if (entireSequenceFound)
						{
							latestPrompt.SuccessActive = true;
							latestPrompt.SuccessElapsed = 0f;
							_correctWordsCount++;
						}
					}
				}
			}
		}

		/// <summary>
		/// Server side of the revive. It acts only for the caster's connection and the netId
		/// recorded at chant start, and zeroes that record first so a repeated request does
		/// nothing.
		/// </summary>
		[Command(requiresAuthority = false)]
		private void CmdReviveTarget(uint pawnNetId, NetworkConnectionToClient sender = null)
		{
			if (NetworkcasterIdentity == null || !IsCasterConnection(sender) || pawnNetId != _serverChantTargetNetId)
			{
				return;
			}
			_serverChantTargetNetId = 0;

			if (NetworkServer.spawned.TryGetValue(pawnNetId, out NetworkIdentity identity))
			{
				Pawn targetPawn = identity.GetComponent<Pawn>();
				// The main target must still be dead and have a hurtbox. The extra pawns found at
				// chant start are then revived too, each with its own RPC for effects.
				if (targetPawn != null && targetPawn.IsDead && targetPawn.Hurtbox != null)
				{
					targetPawn.Hurtbox.SvDoRevive();

					RpcOnRevive(pawnNetId);

					foreach (uint netId in _additionalDeadPawnNetIds)
					{
						if (NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity extraIdentity) &&
							extraIdentity.TryGetComponent<Pawn>(out Pawn extraPawn) &&
							extraPawn.Hurtbox != null)
						{
							extraPawn.Hurtbox.SvDoRevive();
							RpcOnRevive(netId);
						}
					}
					_additionalDeadPawnNetIds.Clear();

					// Zeroing progress before the RPC also fires the SyncVar hook on clients.
					_chantProgress = 0f;
					RpcStopChantEffects();
				}
			}
		}

		/// <summary>
		/// On every client, plays the revive VFX, attached to the pawn for 3 s, and the revive
		/// sound at the pawn.
		/// </summary>
		[ClientRpc]
		private void RpcOnRevive(uint pawnNetId)
		{
			if (NetworkClient.spawned.TryGetValue(pawnNetId, out NetworkIdentity identity))
			{
				Pawn targetPawn = identity.GetComponent<Pawn>();
				if (targetPawn != null)
				{
					if (reviveVFX != null)
					{
						VfxManager.Instance.SpawnVfx(
							reviveVFX,
							targetPawn.transform.position,
							Quaternion.identity,
							targetPawn.transform,
							3f
						);
					}

					if (Service.Get<AudioManager>(out AudioManager audioManager))
					{
						audioManager.PlayEvent(
							reviveSfx,
							targetPawn.transform.position,
							1f,
							true,
							null,
							true
						);
					}
				}
			}
		}

		/// <summary>
		/// Plays the fizzle effect and sound one unit ahead of the caster's look origin, along the
		/// aim.
		/// </summary>
		[ClientRpc]
		private void RpcFizzled()
		{
			if (casterPawn == null)
			{
				return;
			}

			Vector3 origin = casterPawn.LookOrigin;
			Vector3 direction = casterPawn.AimDirection;
			Vector3 spawnPos = origin + direction.normalized;

			if (fizzleVFX != null && VfxManager.Instance != null)
			{
				VfxManager.Instance.SpawnVfx(fizzleVFX, spawnPos, Quaternion.identity, null, 2f);
			}


			if (Service.Get<AudioManager>(out AudioManager audioManager))
			{
				audioManager.PlayEvent(
					fizzleSfx,
					spawnPos,
					1f,
					true,
					null,
					true
				);
			}
		}

		/// <summary>
		/// Lets the caster's client trigger the fizzle on all clients.
		/// </summary>
		[Command(requiresAuthority = false)]
		private void CmdFizzled()
		{
			RpcFizzled();
		}

		/// <summary>
		/// Joins the localised words of a voice command with spaces for display. A missing
		/// VoiceManager, key or word list logs an error and yields an empty prompt.
		/// </summary>
		private string GetLocalisedVoiceCommandKey(string key)
		{
			if (!Service.Get<VoiceManager>(out VoiceManager voiceManager) ||
				!voiceManager.TryGetVoiceCommand(key, out string[] words))
			{
				Debug.LogError($"[ReviveSpell] VoiceManager not found, required for localisation");
				return string.Empty;
			}

			if (words == null || words.Length == 0)
			{
				Debug.LogError($"[ReviveSpell] Voice command '{key}' localisation not found");
				return string.Empty;
			}

			return string.Join(" ", words);
		}

		/// <summary>
		/// Detaches the input handlers and removes every effect and prompt at once, without the
		/// delays used by RpcStopChantEffects.
		/// </summary>
		private void OnDestroy()
		{
			if (casterPawn != null && casterPawn.Voice != null)
			{
				casterPawn.Voice.OnVoicePartial -= OnVoiceInput;
				if (UIManager.Instance?.uiChat != null)
				{
					UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceInput;
				}
				casterPawn.Voice.SetPitchEffect(0f);
				casterPawn.Voice.SetWobbleEffect(0f);
			}

			if (_activeTargetPawn != null && _activeTargetPawn.PawnMaterial != null)
			{
				_activeTargetPawn.PawnMaterial.SetEyeEmission(Color.black);
			}

			foreach (PromptInstance instance in _activePrompts)
			{
				if (instance.Text != null)
				{
					Destroy(instance.Text.gameObject);
				}
			}

			_activePrompts.Clear();

			if (_activeChantVFX != null)
			{
				Destroy(_activeChantVFX);
			}

			if (_spawnedWindZone != null)
			{
				Destroy(_spawnedWindZone);
			}

			if (_musicInstance.isValid())
			{
				_musicInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				_musicInstance.release();
			}
		}

		/// <summary>
		/// Per-prompt animation state, owned by _activePrompts and advanced by Update.
		/// SuccessActive and FailActive also tell OnVoiceInput that the word is settled.
		/// </summary>
		private class PromptInstance
		{
			public TMP_Text Text;
			public float Duration;
			public float Elapsed;
			public bool SuccessActive;
			public float SuccessElapsed;
			public bool FailActive;
			public Color CurrentColor;
			public Vector3 BasePosition;

			public PromptInstance(TMP_Text text, float duration, Vector3 basePos)
			{
				Text = text;
				Duration = duration;
				Elapsed = 0f;
				SuccessActive = false;
				SuccessElapsed = 0f;
				FailActive = false;
				// Start colour, kept until the scale-in phase sets promptColorDefault.
				CurrentColor = Color.white;
				BasePosition = basePos;
			}
		}
	}
}
