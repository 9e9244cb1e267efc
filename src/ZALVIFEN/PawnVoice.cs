/*
 * Connects one networked pawn to voice chat: it tracks whether the pawn is talking, places and
 * mutes its Photon Voice speaker, and passes the local player's speech transcription on as events.
 * On the owning client, OnStartAuthority subscribes to the VoiceManager's Vosk events and starts a
 * coroutine that waits for the voice room (and, on non-hosts, the region) from GameManager before
 * connecting. When the local connection reports a Photon actor id, it is sent to the server. The
 * SyncVar hook then records the pawn under that id on every client and asks VoiceManager to link a
 * speaker. Update polls speaking state each frame, drives the icon and emission highlight, and
 * applies pitch and wobble overrides that last one frame.
 */
using Mirror;
using Photon.Voice.Unity;
using System;
using System.Collections;
using UnityEngine;
using System.Text.RegularExpressions;

namespace ZALVIFEN
{
    [RequireComponent(typeof(Pawn))]
    public class PawnVoice : NetworkBehaviour
    {
        /// <summary>
        /// Copied into _volume in Awake, so inspector changes after Awake do not affect the current
        /// volume.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        private float _startingVolume = 0.5f;

        [SerializeField] private Pawn _pawn;
        /// <summary>
        /// Shown only while the pawn speaks, the icon option is on, the pawn is alive and the main
        /// UI canvas is enabled.
        /// </summary>
        [SerializeField] private SpriteRenderer _voiceIndicator;

        [Header("Options")]
        [SerializeField] private bool _enableSpeakerIcon;

        [Header("Renderer Settings")]
        [SerializeField] private Renderer _rendHighlight;
        /// <summary>
        /// Resolved to a shader property ID once in Awake, so changing the name later has no
        /// effect.
        /// </summary>
        [SerializeField] private string _emissionPropertyName = "_Emission";
        [SerializeField] private Color _emissionColor = Color.white;
        /// <summary>
        /// Seconds for a full fade between no emission and full emission, in either direction.
        /// </summary>
        [SerializeField] private float _rendHighlightLerpDuration = 0.5f;

        public Pawn Pawn => _pawn;

        private Transform _mainCameraTransform;
        public float StartingVolume => _startingVolume;

        private SpeakerCustom _speaker;
        private AudioSource _source;
        private Coroutine _connectRoutine;

        private string _channel;

        /// <summary>
        /// Zero means no actor id yet; the server sets it through CmdSetPhotonActorId and clients
        /// react in OnPhotonActorIdChanged.
        /// </summary>
        [SyncVar(hook = nameof(OnPhotonActorIdChanged))]
        private int _photonActorId;

        public Action<bool> OnIsSpeakingChanged;
        /// <summary>
        /// Receives the first recognised phrase with "[unk]" removed, whitespace collapsed and the
        /// text uppercased.
        /// </summary>
        public Action<string> OnVoiceResult;
        public Action<string> OnVoicePartial;
        public Action<string> OnVoiceWord;

        /// <summary>
        /// Last value sent through OnIsSpeakingChanged, so the event fires only on a change, not
        /// every frame.
        /// </summary>
        private bool isSpeaking;
        /// <summary>
        /// Cached death state of the local player's pawn, compared each frame in Update to spot
        /// changes.
        /// </summary>
        private bool _localDead;

        private PawnMaterial _pawnMaterial;

        private int _emissionPropertyID;

        /// <summary>
        /// Highlight level kept between 0 and 1 by UpdateRendererHighlight.
        /// </summary>
        private float _rendHighlightFactor;

        // Per-avatar voice overrides
        private float _volume;

        private float _pitchEffect;
        private float _wobbleEffect;

        /// <summary>
        /// One-frame flags: Update applies the effect and clears the flag, so a setter must be
        /// called every frame to keep its effect.
        /// </summary>
        private bool _pitchSet;
        private bool _wobbleSet;
        /// <summary>
        /// While true, UpdateSpeakerState leaves the speaker's parent, mute and volume to whoever
        /// set the override.
        /// </summary>
        private bool _speakerOverride;

        /// <summary>
        /// The value is kept so that UpdateSpeakerState applies it again to any later speaker, and
        /// is applied now if a speaker exists.
        /// </summary>
        public void SetVolume(float value)
        {
            _volume = value;
            if (_speaker != null)
            {
                _speaker.SetVolume(_volume);
            }
        }

        /// <summary>
        /// Lasts one frame; if called after this component's Update in a frame, it takes effect on
        /// the next frame.
        /// </summary>
        public void SetPitchEffect(float value)
        {
            _pitchEffect = value;
            _pitchSet = true;
        }

        public void SetWobbleEffect(float value)
        {
            _wobbleEffect = value;
            _wobbleSet = true;
        }

        public SpeakerCustom Speaker => _speaker;
        public AudioSource AudioSource => _source;

        private void Awake()
        {
            _pawnMaterial = GetComponent<PawnMaterial>();

            OnIsSpeakingChanged += SetSpeakerIcon;
            // isSpeaking is still false here, so this starts the indicator hidden.
            SetSpeakerIcon(isSpeaking);

            _volume = _startingVolume;

            _pawn.OnIsDeadChangedEvent += OnIsDeadChanged;

            _emissionPropertyID = Shader.PropertyToID(_emissionPropertyName);
            Pawn.OnLocalInstanceChanged += OnLocalInstanceChanged;

            // Used as the speaker's parent when both this pawn and the local pawn are dead;
            // Camera.main is null when no camera carries the MainCamera tag.
            _mainCameraTransform = Camera.main?.transform;
            if (_mainCameraTransform == null)
                Debug.LogWarning("[PawnVoice] Main camera not found");
        }

        /// <summary>
        /// Pawn.OnLocalInstanceChanged is static, so it must be unsubscribed or it would keep
        /// calling into this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (_pawn != null)
            {
                _pawn.OnIsDeadChangedEvent -= OnIsDeadChanged;
            }
            OnIsSpeakingChanged -= SetSpeakerIcon;
            Pawn.OnLocalInstanceChanged -= OnLocalInstanceChanged;

            if (_speaker != null)
            {
                // The speaker object passed to SetSpeaker is destroyed together with this pawn.
                GameObject.Destroy(_speaker.gameObject);
            }

            if (_connectRoutine != null)
            {
                StopCoroutine(_connectRoutine);
                _connectRoutine = null;
            }
        }

        /// <summary>
        /// UpdateSpeakerState returns early while no local pawn exists, so it is run again once one
        /// appears.
        /// </summary>
        private void OnLocalInstanceChanged(Pawn localPawn)
        {
            if (localPawn != null)
            {
                UpdateSpeakerState();
            }
        }

        private void Update()
        {
            // Remote peers: check if Photon Voice is playing audio on the Speaker
            bool speaking = _speaker != null && _speaker.IsPlaying;

            // Local voice: use the VoiceDSP volume when this pawn has authority
            if (Pawn.HasAuthority)
            {
                // On the owning client the local DSP level replaces the speaker check; anything
                // above 0.025 counts as speech.
                speaking = Pawn.VoiceDSP.Volume > 0.025f;
            }

            if (speaking != isSpeaking)
            {
                isSpeaking = speaking;
                OnIsSpeakingChanged?.Invoke(isSpeaking);
            }

            // Only this pawn's death event is subscribed, so a change in the local pawn's death is
            // found by polling.
            if (Pawn.LocalInstance != null)
            {
                bool localDead = Pawn.LocalInstance.IsDead;
                if (localDead != _localDead)
                {
                    _localDead = localDead;
                    UpdateSpeakerState();
                }
            }

            // Highlight and voice effects are skipped on instances that are not clients.
            if (isClient)
            {
                UpdateRendererHighlight();
                if (_speaker != null)
                {
                    // Apply override values set this frame, then reset them
                    float pitch = _pitchSet ? _pitchEffect : 0f;
                    float wobble = _wobbleSet ? _wobbleEffect : 0f;
                    _speaker.SetPitch(pitch);
                    _speaker.SetWobble(wobble);
                    _pitchSet = false;
                    _wobbleSet = false;
                }
            }
        }

        /// <summary>
        /// Covers pawns whose actor id is already set when this client starts them, registering the
        /// pawn and linking its speaker here.
        /// </summary>
        public override void OnStartClient()
        {
            Debug.Log($"[PawnVoice] OnStartClient netId: {netId} actorId: {_photonActorId}");
            if (_photonActorId != 0 && GameManager.Instance != null)
            {
                // The indexer replaces any pawn already stored under the same actor id.
                GameManager.Instance.playersByActorId[_photonActorId] = _pawn;
                
                if (Service.Get<VoiceManager>(out VoiceManager voiceManager))
                {
                    voiceManager.LinkSpeaker(_pawn, _photonActorId);
                }
            }
        }

        public override void OnStopClient()
        {
            Debug.Log($"[PawnVoice] OnStopClient netId: {netId} actorId: {_photonActorId}");
            if (_photonActorId != 0 && GameManager.Instance != null && GameManager.Instance.playersByActorId.ContainsKey(_photonActorId))
            {
                GameManager.Instance.playersByActorId.Remove(_photonActorId);
            }
        }

        /// <summary>
        /// Microphones are only logged; without a VoiceManager nothing is subscribed or connected.
        /// </summary>
        public override void OnStartAuthority()
        {
            Debug.Log($"[PawnVoice] OnStartAuthority netId: {netId} actorId: {_photonActorId}");

            foreach (string device in Microphone.devices)
            {
                Debug.Log("[PawnVoice] Microphone: " + device);
            }

            if (!Service.Get<VoiceManager>(out VoiceManager voiceManager))
            {
                Debug.LogError($"[PawnVoice] VoiceManager not found.");
                return;
            }

            voiceManager.Vosk.OnTranscriptionResult += OnTranscriptionResult;
            voiceManager.Vosk.OnTranscriptionPartial += OnTranscriptionPartial;
            voiceManager.Vosk.OnTranscriptionWord += OnWordRecognized;

            // The handle is kept so OnStopAuthority and OnDestroy can stop a connection attempt
            // that is still waiting.
            _connectRoutine = StartCoroutine(ConnectToVoice(voiceManager));

            voiceManager.OnLocalConnected += OnLocalConnected;
        }

        /// <summary>
        /// The host (server active) waits only for a room id and passes a null region, logged as
        /// "Best"; other clients also wait for the host's region so they join the same one. Both
        /// loops check once per frame with no time limit.
        /// </summary>
        private IEnumerator ConnectToVoice(VoiceManager voiceManager)
        {
            string region;
            string roomId;

            if (!NetworkServer.active)
            {
                Debug.Log("[PawnVoice] Waiting for synchronized Photon region and room from host...");
                while (GameManager.Instance == null || string.IsNullOrEmpty(GameManager.Instance.PhotonRegion) || string.IsNullOrEmpty(GameManager.Instance.VoiceRoomId))
                {
                    yield return null;
                }

                region = GameManager.Instance.PhotonRegion;
                roomId = GameManager.Instance.VoiceRoomId;
            }
            else
            {
                while (GameManager.Instance == null || string.IsNullOrEmpty(GameManager.Instance.VoiceRoomId))
                {
                    yield return null;
                }

                roomId = GameManager.Instance.VoiceRoomId;
                region = null;
            }

            // The Mirror netId becomes the voice user id, e.g. netId 7 gives "7".
            string userId = netId.ToString();

            if (voiceManager.Client != null && voiceManager.Client.IsConnected)
            {
                Debug.Log($"[PawnVoice] VoiceManager already connected, disconnecting first...");
                voiceManager.Disconnect();
                // Waits at most about two seconds of frame time for the old connection to drop,
                // then connects anyway.
                float timeout = 2.0f;
                while (voiceManager.Client.IsConnected && timeout > 0f)
                {
                    timeout -= Time.deltaTime;
                    yield return null;
                }
            }

            Debug.Log($"[PawnVoice] Connecting to Photon Voice room: {roomId} region: {region ?? "Best"}");
            // A failed connect is only logged; there is no retry.
            if (!voiceManager.Connect(userId, roomId, region, null))
            {
                Debug.LogError($"[PawnVoice] VoiceManager.Connect failed returned false");
            }
        }

        /// <summary>
        /// Undoes OnStartAuthority: stops the pending connection, disconnects and removes all four
        /// subscriptions.
        /// </summary>
        public override void OnStopAuthority()
        {
            Debug.Log($"[PawnVoice] OnStopAuthority netId: {netId} actorId: {_photonActorId}");
            if (_connectRoutine != null)
            {
                StopCoroutine(_connectRoutine);
                _connectRoutine = null;
            }
            if (Service.Get<VoiceManager>(out VoiceManager voiceManager))
            {
                voiceManager.Disconnect();
                voiceManager.OnLocalConnected -= OnLocalConnected;

                voiceManager.Vosk.OnTranscriptionResult -= OnTranscriptionResult;
                voiceManager.Vosk.OnTranscriptionPartial -= OnTranscriptionPartial;
                voiceManager.Vosk.OnTranscriptionWord -= OnWordRecognized;
            }
        }

        private void OnLocalConnected(string playerId, int actorId)
        {
            // Handles subscribed on VoiceManager can fire after this object is destroyed; Unity's
            // overloaded equality makes this == null true then.
            if (this == null || gameObject == null) return; // Prevent Unity lifecycle race conditions

            Debug.Log($"[PawnVoice] OnLocalConnected playerId: {playerId} actorId: {actorId}");
            _photonActorId = actorId;
            // Only the local player's client sends the id to the server, which then syncs it to
            // all clients.
            if (isLocalPlayer && NetworkClient.isConnected)
            {
                CmdSetPhotonActorId(actorId);
            }

            if (Service.Get<VoiceManager>(out VoiceManager voiceManager))
            {
                // Transcription starts only once the voice connection has given this client an
                // actor id.
                voiceManager.Vosk.StartRecording();
            }
        }

        [Command]
        private void CmdSetPhotonActorId(int actorId)
        {
            _photonActorId = actorId;
        }

        /// <summary>
        /// Destroys the previous speaker object first; a speaker that is not a SpeakerCustom leaves
        /// _speaker null and nothing more happens.
        /// </summary>
        public void SetSpeaker(Speaker speaker)
        {
            if (_speaker != null)
            {
                GameObject.Destroy(_speaker.gameObject);
            }
            _speaker = speaker as SpeakerCustom;

            if (_speaker == null || _pawn == null) return;

            // Without an AudioSource, _source stays null and UpdateSpeakerState will return early
            // for this speaker.
            if (_speaker.TryGetComponent<AudioSource>(out _source))
            {
                UpdateSpeakerState();
            }
            else
            {
                Debug.LogWarning("[PawnVoice] No AudioSource found on Speaker.");
            }
        }

        /// <summary>
        /// Turning the override off applies the normal state at once; turning it on keeps the
        /// speaker as it is.
        /// </summary>
        public void SetSpeakerOverride(bool enabled)
        {
            _speakerOverride = enabled;
            if (!enabled)
            {
                UpdateSpeakerState();
            }
        }

        /// <summary>
        /// Three cases: a dead pawn heard by a living player is muted at the pawn; a dead pawn
        /// heard by a dead player is moved to the main camera and unmuted; a living pawn stays at
        /// its own position and is unmuted for everyone.
        /// </summary>
        private void UpdateSpeakerState()
        {
            if (_source == null || _pawn == null || _speakerOverride) return;

            if (Pawn.LocalInstance == null)
            {
                Debug.LogWarning("[PawnVoice] Cannot update speaker state because Pawn.LocalInstance is null. Waiting for local player initialization.");
                return;
            }

            bool localDead = Pawn.LocalInstance.IsDead;
            bool remoteDead = _pawn.IsDead;

            if (remoteDead && !localDead)
            {
                _speaker.transform.parent = transform;
                _speaker.transform.localPosition = Vector3.zero;
                _speaker.Mute(true);
            }
            else if (remoteDead)
            {
                // The camera lookup is retried because Awake may have run before a main camera
                // existed; without one, the speaker keeps its current position.
                if (_mainCameraTransform == null) _mainCameraTransform = Camera.main?.transform;
                if (_mainCameraTransform != null)
                {
                    _speaker.transform.SetParent(_mainCameraTransform);
                    _speaker.transform.localPosition = Vector3.zero;
                }
                _speaker.Mute(false);
            }
            else
            {
                _speaker.transform.SetParent(transform);
                _speaker.transform.localPosition = Vector3.zero;
                _speaker.Mute(false);
            }

            // Volume is applied again on every state change, so a newly assigned speaker gets the
            // stored per-pawn volume.
            _speaker.SetVolume(_volume);

            Debug.Log($"[PawnVoice] remoteDead={remoteDead}, localDead={localDead}, " +
                      $"spatialize={_source.spatialize}, blend={_source.spatialBlend}, volume={_source.volume}");
        }

        private void OnIsDeadChanged(bool previous, bool current)
        {
            UpdateSpeakerState();
        }

        /// <summary>
        /// Without a UIManager the canvas counts as enabled.
        /// </summary>
        private void SetSpeakerIcon(bool isSpeaking)
        {
            if (!_enableSpeakerIcon || _pawn.IsDead)
            {
                _voiceIndicator.gameObject.SetActive(false);
                return;
            }

            bool isUISelfViewEnabled = true;
            if (UIManager.Instance != null)
            {
                isUISelfViewEnabled = UIManager.Instance.mainCanvas.enabled;
            }

            _voiceIndicator.gameObject.SetActive(isSpeaking && isUISelfViewEnabled);
        }

        /// <summary>
        /// The factor moves toward 1 while the pawn speaks and is alive, and toward 0 otherwise,
        /// with no material writes once it reaches either end. With a duration of 0.5 and a
        /// deltaTime of 0.1 it changes by 0.2 per frame, so a full fade takes 5 frames.
        /// </summary>
        private void UpdateRendererHighlight()
        {
            bool isSpeaking = this.isSpeaking && !_pawn.IsDead;
            if (isSpeaking && (_rendHighlightFactor < 1f))
            {
                _rendHighlightFactor = Mathf.Min(1f, _rendHighlightFactor + Time.deltaTime / _rendHighlightLerpDuration);
                SetRendererHighlight(_rendHighlightFactor);
            }
            else if (!isSpeaking && (_rendHighlightFactor > 0f))
            {
                _rendHighlightFactor = Mathf.Max(0f, _rendHighlightFactor - Time.deltaTime / _rendHighlightLerpDuration);
                SetRendererHighlight(_rendHighlightFactor);
            }
        }

        private void SetRendererHighlight(float factor)
        {
            // Factor 0 gives black, which turns the emission off; factor 0.5 gives half the
            // emission color.
            var newColor = Color.Lerp(Color.black, _emissionColor, factor);
            _pawnMaterial.SetColorProperty(_emissionPropertyID, newColor, _rendHighlight);
        }

        public void OnPhotonActorIdChanged(int oldActorId, int newActorId)
        {
            // A reset to zero is ignored, so the old mapping and speaker link stay in place.
            if (newActorId == 0) return;
            Debug.Log($"[PawnVoice] OnPhotonActorIdChanged for netId: {netId} actorId: {oldActorId} -> {newActorId}");

            _photonActorId = newActorId;

            if (GameManager.Instance != null)
            {
                // The entry for the previous id is removed so the pawn is not stored under two
                // actor ids.
                if (oldActorId != 0)
                {
                    GameManager.Instance.playersByActorId.Remove(oldActorId);
                }
                GameManager.Instance.playersByActorId[newActorId] = _pawn;
            }

            if (Service.Get<VoiceManager>(out VoiceManager voiceManager))
            {
                if (voiceManager.LinkSpeaker(_pawn, newActorId))
                {
                    Debug.Log($"[PawnVoice] Linked speaker for netId: {netId} actorId: {newActorId}");
                }
                else
                {
                    Debug.LogWarning($"[PawnVoice] Failed to link speaker for netId: {netId} actorId: {newActorId}");
                }
            }
        }

        /// <summary>
        /// Only the first phrase is used. For example, "go [unk] left" becomes "go  left", then "go
        /// left", then "GO LEFT". Leading or trailing spaces are not trimmed.
        /// </summary>
        private void OnTranscriptionResult(RecognitionResult result)
        {
            if (result.Phrases.Length > 0)
            {
                string filteredText = result.Phrases[0].Text;
                filteredText = filteredText.Replace("[unk]", "");
                filteredText = Regex.Replace(filteredText, @"\s+", " ");
                OnVoiceResult?.Invoke(filteredText.ToUpperInvariant());
            }
        }

        /// <summary>
        /// The event gets uppercase text, but the subtitles get the cleaned text in its original
        /// case. An empty partial is still passed to both.
        /// </summary>
        private void OnTranscriptionPartial(string partial)
        {
            if (partial.Length > 0)
            {
                partial = partial.Replace("[unk]", "");
                partial = Regex.Replace(partial, @"\s+", " ");
            }
            OnVoicePartial?.Invoke(partial.ToUpperInvariant());

            if (UIManager.Instance?.uiGame != null)
            {
                UIManager.Instance.uiGame.SetVoiceSubtitles(partial);
            }
        }

        private void OnWordRecognized(string word)
        {
            // Any word containing "[unk]" is dropped; all other words are uppercased and trimmed.
            if (word.Length > 0 && word.Contains("[unk]")) return;

            OnVoiceWord?.Invoke(word.ToUpperInvariant().Trim());
        }
    }
}
