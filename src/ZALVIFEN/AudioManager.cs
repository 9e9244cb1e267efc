/*
 * Centralises FMOD playback for the game. LoadBanks first waits until every master bank is loaded
 * and then looks up the mixing buses, so the volume setters have handles to work on. Public
 * ambience and music calls only record a request and raise a pending flag. Update applies these
 * requests once per frame, so several calls made in one frame collapse to the last one. Music
 * picks the highest-priority dynamic entry over the base track and remembers a stopped track's
 * timeline position so it can resume. Update also blends room reverb on the Unity mixer and pushes
 * the loudest active speaker's level into a global voice-ducking parameter, while PlayEvent
 * creates short-lived events with optional occlusion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMOD;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using UnityEngine.Audio;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;
using Utilities;

namespace ZALVIFEN
{
    /// <summary>
    /// Runs as a component, so Unity's Awake, Update and OnDestroy drive the per-frame request
    /// handling and the cleanup. Nothing in this class calls LoadBanks itself, so bus handles
    /// remain default until another caller starts it.
    /// </summary>
    public class AudioManager : MonoBehaviour
    {
        // Name of the Occlusion audio parameter on all FMOD events
        private const string OCCLUSION_PARAM_NAME = "Audio Occlusion"; 
        
        // Name of the FMOD audio parameter used for voice ducking. Must be a global parameter, otherwise just change it to pass an instance of SpeakerCustom instead
        private const string VOICE_DUCK_PARAM_NAME = "voice mic duck"; 

        /// <summary>
        /// Set by the polling loop in LoadBanksSequence. It is not reset afterwards, so a second
        /// LoadBanks call skips the loop and goes straight to bus initialisation.
        /// </summary>
        private bool _isFmodSoundBankLoaded = false; // Indicates if the FMOD soundbank is loaded

        // All bus references for volume control
        private FMOD.Studio.Bus _masterBus;
        /// <summary>
        /// These handles stay default (invalid) until InitializeBusControl finds them; each volume
        /// setter checks isValid before using its handle.
        /// </summary>
        private FMOD.Studio.Bus _soundsBus;
        private FMOD.Studio.Bus _uiBus;
        private FMOD.Studio.Bus _voiceBus;
        private FMOD.Studio.Bus _ambienceBus;
        private FMOD.Studio.Bus _musicBus;

        /// <summary>
        /// The array index of each entry doubles as its numeric event ID, as used by GetEventId,
        /// GetEventFromId and PlayEvent(int).
        /// </summary>
        [Header("Fmod Events")]
        [SerializeField] private EventReference[] fmodEventsById;

        /// <summary>
        /// Snapshots and mixer configs are chosen by the same index in StartRoomReverb and Update,
        /// so the two arrays must line up entry by entry. An index missing from roomReverbConfigs
        /// still starts its snapshot but gets no mixer blend.
        /// </summary>
        [Header("Reverb")]
        [SerializeField] private EventReference[] roomReverbSnapshots;
        [SerializeField] private RoomReverbConfig[] roomReverbConfigs;

        /// <summary>
        /// Holds the one reverb snapshot instance that is running; StartRoomReverb stops the
        /// previous instance before it creates a new one.
        /// </summary>
        private FMOD.Studio.EventInstance _activeReverbSnapshot;
        /// <summary>
        /// -1 means no room reverb is active. Update blends only while this index is a valid config
        /// index and differs from _prevReverbIndex.
        /// </summary>
        private int _currentReverbIndex = -1;
        /// <summary>
        /// When it equals _currentReverbIndex, the blend to that room has finished and Update stops
        /// writing to the mixer.
        /// </summary>
        private int _prevReverbIndex = -1;
        /// <summary>
        /// Length of the blend in seconds. Update adds deltaTime divided by this value to
        /// _reverbLerpT each frame.
        /// </summary>
        private float _reverbLerpTime = 1.0f;
        /// <summary>
        /// Blend progress from 0 to 1. It may go past 1, but Update clamps it before use.
        /// </summary>
        private float _reverbLerpT = 0f;
        /// <summary>
        /// Mixer values captured at the moment a new room starts, so a blend that begins part-way
        /// through another blend continues from where the mixer actually is.
        /// </summary>
        private RoomReverbConfig _reverbStartConfig;

        /// <summary>
        /// Room reverb is written to this Unity mixer through its exposed "Reverb_*" parameters,
        /// alongside the FMOD snapshot.
        /// </summary>
        [Header("Mixer")]
        [SerializeField] private AudioMixer audioMixer; 
        // All available buses that FMOD created for use when playing audio (this is just for troubleshooting when making FMOD events)
        private Dictionary<string, FMOD.Studio.Bus> _availableBuses = new Dictionary<string, FMOD.Studio.Bus>();
        // Remember the mixer group that FMOD assigned to every speaker that transmits player voice
        [SerializeField] private AudioMixerGroup[] _voiceMixerGroups;
        /// <summary>
        /// One flag per entry of _voiceMixerGroups at the same index; Awake sizes it, and
        /// RegisterSpeaker and UnregisterSpeaker set and clear it.
        /// </summary>
        private bool[] _voiceMixerGroupInUse;
        /// <summary>
        /// Lets other code reach the mixer that the reverb blend writes to.
        /// </summary>
        public AudioMixer AudioMixer => audioMixer;

        /// <summary>
        /// Of the ambience references, only the three named ones below are used by the shown
        /// methods; the array is public for other code.
        /// </summary>
        [Header("Ambiences")]
        [SerializeField] public EventReference[] ambiences;
        [SerializeField] private EventReference menuAmbienceEvent;
        [SerializeField] private EventReference lobbyAmbienceEvent;
        [SerializeField] private EventReference castleAmbienceEvent;
        /// <summary>
        /// The instance and its reference are set together in InternalStartAmbience and cleared
        /// together in InternalStopAmbience.
        /// </summary>
        private FMOD.Studio.EventInstance _currentAmbienceInstance;
        /// <summary>
        /// StartAmbience compares this GUID with the request, so asking again for the running
        /// ambience does nothing.
        /// </summary>
        private EventReference _currentAmbienceEvent;

        /// <summary>
        /// The named events feed StartMenuMusic, StartLobbyMusic and StartAstralPlaneMusic.
        /// OnPlayRandomGameMusic picks from randomGameMusic.
        /// </summary>
        [Header("Music")]
        [SerializeField] public EventReference[] music;
        [SerializeField] private EventReference menuMusicEvent;
        [SerializeField] private EventReference lobbyMusicEvent;
        [SerializeField] private EventReference astralPlaneMusicEvent;
        [Header("Random Game Music")]
        [SerializeField] public EventReference[] randomGameMusic;
        /// <summary>
        /// A range in seconds, presumably minimum then maximum; it is not read by the shown
        /// methods.
        /// </summary>
        [SerializeField] public RangeFloat randomGameMusicInterval = new RangeFloat(30f, 60f);

        /// <summary>
        /// The base (non-dynamic) track that UpdateMusicQueue falls back to when the dynamic queue
        /// is empty. An empty reference means no base music.
        /// </summary>
        EventReference _currentMusicEvent;
        /// <summary>
        /// Time.time at which a one-shot base track counts as finished. 0 means none is pending.
        /// Update clears _currentMusicEvent once this time passes.
        /// </summary>
        float _currentMusicEventOneShotFinishTime;

        /// <summary>
        /// What is actually playing, which can differ from _currentMusicEvent while a dynamic entry
        /// takes priority.
        /// </summary>
        private EventReference _playingMusicEvent;
        /// <summary>
        /// The only music instance; InternalStopMusic stops and releases it before any other track
        /// starts.
        /// </summary>
        private FMOD.Studio.EventInstance _playingMusicInstance;
        
        /// <summary>
        /// Compared against MusicTimelineData.lastPlayingTime in UpdateMusicQueue: a stored
        /// position older than this many seconds is dropped, so the track restarts from the
        /// beginning.
        /// </summary>
        [Header("Game Settings")]
        [Tooltip("Expire the music tracking after X seconds since stopped")]
        [SerializeField] private float musicTrackTimeExpireTime = 20f;

        /// <summary>
        /// A queued music request; UpdateMusicQueue plays the entry with the highest priority.
        /// </summary>
        [Serializable]
        public class DynamicMusicEntry
        {
            /// <summary>
            /// Entries are matched by this reference's GUID, so the queue holds at most one entry
            /// per event.
            /// </summary>
            public EventReference eventReference;
            public int priority;
        }

        /// <summary>
        /// Where a music event was when it was last stopped, so a later start can seek back to that
        /// point.
        /// </summary>
        [Serializable]
        public class MusicTimelineData
        {
            /// <summary>
            /// Stored for reference only; lookups use the dictionary key, which is this event's
            /// GUID.
            /// </summary>
            public EventReference eventReference;
            /// <summary>
            /// In seconds; InternalPlayMusic multiplies it by 1000 because FMOD timeline positions
            /// are in milliseconds.
            /// </summary>
            public float lastTimelinePosition;
            /// <summary>
            /// Time.time when the position was recorded, which is the age that the expiry check in
            /// UpdateMusicQueue uses.
            /// </summary>
            public float lastPlayingTime;
        }
        /// <summary>
        /// Order of insertion matters only for ties: OrderByDescending is a stable sort, so among
        /// equal priorities the earliest-added entry wins.
        /// </summary>
        private List<DynamicMusicEntry> _dynamicMusicQueue = new List<DynamicMusicEntry>();
        /// <summary>
        /// Keyed by event GUID. TrackMusicTimelinePosition writes to it and
        /// GetMusicTimelinePosition reads from it.
        /// </summary>
        private Dictionary<FMOD.GUID, MusicTimelineData> _musicTimelineData = new Dictionary<FMOD.GUID, MusicTimelineData>();

        /// <summary>
        /// Non-null while the music instance came from the dynamic queue. UpdateMusicQueue uses
        /// this to stop that track once the queue is empty.
        /// </summary>
        private DynamicMusicEntry _playingDynamicMusic = null;

        // Active speakers map to register / unregister at VoiceManager or UIManager
        private readonly HashSet<SpeakerCustom> _activeSpeakers = new HashSet<SpeakerCustom>();
        // VoiceMixer groups currently in use by players
        private readonly Dictionary<SpeakerCustom, int> _assignedVoiceGroups = new Dictionary<SpeakerCustom, int>();
        // Transition Control
        private bool _pendingAmbienceChange = false;
        /// <summary>
        /// An empty reference here together with _pendingAmbienceChange set means "stop ambience"
        /// instead of "start".
        /// </summary>
        private EventReference _pendingAmbienceEvent;

        /// <summary>
        /// Set by every music request and handled once in the next Update, so several changes in
        /// one frame cause a single queue evaluation.
        /// </summary>
        private bool _pendingMusicQueueUpdate = false;

        // Occlusion
        private IAudioOcclusionProvider _occlusionProvider;
        // Cache 2D or 3D instance GUIDs and their corresponding parameter IDs
        private Dictionary<FMOD.GUID, PARAMETER_ID> _occlusionParamCache = new Dictionary<FMOD.GUID, PARAMETER_ID>();

        // Tracked volumes for each bus
        private float _soundsBusVolume = 1f;
        /// <summary>
        /// Each setter stores the clamped value even when its bus handle is invalid.
        /// SetMasterVolume is the exception and stores nothing.
        /// </summary>
        private float _uiBusVolume = 1f;
        private float _voiceBusVolume = 1f;
        private float _ambienceBusVolume = 1f;
        private float _musicBusVolume = 1f;

        /// <summary>
        /// Runs before any RegisterSpeaker call can arrive, so the in-use flags exist and match the
        /// serialized group count.
        /// </summary>
        private void Awake()
        {
            // A new bool array starts all false, so every voice group is free at start.
            _voiceMixerGroupInUse = new bool[_voiceMixerGroups.Length];
        }

        /// <summary>
        /// Loads the FMOD soundbank and initializes bus control
        /// </summary>
        /// <param name="onComplete">Callback to invoke when loading is complete</param>
        public void LoadBanks(Action onComplete)
        {
            // The work runs as a coroutine on this component; onComplete is called from there, not
            // before this method returns.
            StartCoroutine(LoadBanksSequence(onComplete));
        }

        /// <summary>
        /// Polls once per frame until every master bank reports loaded, then sets up bus handles,
        /// then calls onComplete. If a bank never loads, the loop keeps yielding and onComplete is
        /// never called.
        /// </summary>
        private IEnumerator LoadBanksSequence(Action onComplete)
        {
            // The list of master banks configured in the FMOD Unity settings.
            var masterBanks = Settings.Instance.MasterBanks;

            // Check if the banks are already loaded first
            bool alreadyLoaded = RuntimeManager.HaveMasterBanksLoaded;
            // Because the yield comes after the check, the method waits at least one frame even
            // when the banks are already loaded. An empty bank list passes the All check at once.
            while (!_isFmodSoundBankLoaded)
            {
                // All returns true only when HasBankLoaded is true for every name in the list.
                _isFmodSoundBankLoaded = masterBanks.All(RuntimeManager.HasBankLoaded);
                yield return null;
            }

            Debug.Log("[AudioManager] FMOD sound banks loaded");

            // Bus lookups must wait for the banks, since the buses are defined inside them.
            InitializeBusControl();
            onComplete?.Invoke();
        }

        /// <summary>
        /// Each frame, in this order: advance the reverb blend, apply at most one pending ambience
        /// change, run at most one music queue update, expire a finished one-shot base track, then
        /// refresh voice ducking.
        /// </summary>
        private void Update()
        {
            // The range check also keeps the blend idle after StopRoomReverb, because -1 fails the
            // >= 0 test and the mixer keeps its last values.
            if (_prevReverbIndex != _currentReverbIndex && _currentReverbIndex >= 0 && _currentReverbIndex < roomReverbConfigs.Length)
            {
                // Example: with _reverbLerpTime 1.0 and a 60 fps frame of about 0.0167 s, t grows
                // by about 0.0167 per frame and reaches 1 after roughly 60 frames.
                _reverbLerpT += Time.deltaTime / _reverbLerpTime;
                float lerpT = Mathf.Clamp01(_reverbLerpT);
                var fromConfig = _reverbStartConfig;
                var toConfig = roomReverbConfigs[_currentReverbIndex];
                ApplyReverbConfig(audioMixer, fromConfig, toConfig, lerpT);
                // Writing the final t = 1 values before marking the room as reached makes the
                // mixer land exactly on the target config.
                if (lerpT >= 1f)
                    _prevReverbIndex = _currentReverbIndex;
            }

            if (_pendingAmbienceChange)
            {
                // The flag is cleared before the work, so a request made during this frame's
                // handling waits for the next frame.
                _pendingAmbienceChange = false;

                if (!_pendingAmbienceEvent.IsNull)
                {
                    InternalStartAmbience(_pendingAmbienceEvent);
                }
                else
                {
                    InternalStopAmbience();
                }
                // Clears the request so that a later StopCurrentAmbience and a stale start cannot
                // mix.
                _pendingAmbienceEvent = new EventReference();
            }

            if (_pendingMusicQueueUpdate)
            {
                _pendingMusicQueueUpdate = false;
                UpdateMusicQueue();
            }
            // Example: a one-shot started at Time.time 100 with a 45 s length gets finish time
            // 145. From that frame on _currentMusicEvent is empty, but no queue update is raised
            // here, so nothing stops or starts until the next music request.
            if (_currentMusicEventOneShotFinishTime != 0f && Time.time >= _currentMusicEventOneShotFinishTime)
            {
                _currentMusicEvent = new EventReference();
                _currentMusicEventOneShotFinishTime = 0f;
            }

            UpdateVoiceDucking();
        }
        
        /// <summary>
        /// Takes the highest CurrentOutputLevel among registered speakers and sends it, clamped to
        /// 0..1, as the global ducking parameter. With no speakers it sends 0 every frame.
        /// </summary>
        private void UpdateVoiceDucking()
        {
            float maxVolume = 0f;

            foreach (var speaker in _activeSpeakers)
            {
                // Unity's overloaded null test also skips speakers whose objects have been
                // destroyed but are still in the set.
                if (speaker == null) 
                    continue;
                if (speaker.CurrentOutputLevel > maxVolume)
                    maxVolume = speaker.CurrentOutputLevel;
            }

            // Example: speaker levels 0.3 and 1.4 give a maximum of 1.4, which clamps to 1.0.
            // All-silent speakers give 0.
            float normalizedDuckLevel = Mathf.Clamp01(maxVolume);

            // Push to global FMOD parameter
            RuntimeManager.StudioSystem.setParameterByName(VOICE_DUCK_PARAM_NAME, normalizedDuckLevel);
        }

        /// <summary>
        /// Stops reverb, ambience and music directly instead of through the pending flags, because
        /// no further Update runs. Stopping music also records its timeline position.
        /// </summary>
        private void OnDestroy()
        {
            StopRoomReverb();
            InternalStopAmbience();
            InternalStopMusic();
        }

        /// <summary>
        /// Called by the player when starting to speak. Return an available VoiceMixerGroup and a unique ID.
        /// </summary>
        public bool RegisterSpeaker(SpeakerCustom speaker, out AudioMixerGroup group, out int id)
        {
            // The speaker joins the ducking set even when no mixer group is free, so it still
            // drives the voice duck parameter.
            _activeSpeakers.Add(speaker);

            // Takes the first free slot. Example: with three groups and slot 0 in use, slot 1 is
            // taken and id is 2.
            for (int i = 0; i < _voiceMixerGroups.Length; i++)
            {
                if (!_voiceMixerGroupInUse[i])
                {
                    _voiceMixerGroupInUse[i] = true;
                    group = _voiceMixerGroups[i];
                    // IDs start at 1, so id 0 is never handed out and -1 marks failure.
                    id = i + 1; // voice modifter parameter from this speaker is MixerGroupXModifierLoudness
                    _assignedVoiceGroups[speaker] = i;
                    return true;
                }
            }

            // Every group is taken; the caller gets null, -1 and false but stays registered in
            // _activeSpeakers.
            group = null;
            id = -1;
            return false;
        }

        /// <summary>
        /// Called when a speaker stops speaking and releases its VoiceMixerGroup.
        /// </summary>
        public void UnregisterSpeaker(SpeakerCustom speaker)
        {
            // Removing a speaker that was never registered changes nothing; the slot is freed only
            // if a group was recorded for it.
            _activeSpeakers.Remove(speaker);

            if (_assignedVoiceGroups.TryGetValue(speaker, out int index))
            {
                _voiceMixerGroupInUse[index] = false;
                _assignedVoiceGroups.Remove(speaker);
            }
        }

        /// <summary>
        /// Initializes bus control and discovers available buses
        /// </summary>
        private void InitializeBusControl()
        {
            // The master bus is fetched with GetBus directly, while the named child buses go
            // through TryGetBus. An exception from any step skips the remaining lookups and bus
            // discovery, and it is only logged.
            try
            {
                // Initialize bus references
                _masterBus = RuntimeManager.GetBus("bus:/");
                // A missing child bus leaves its handle invalid, and its volume setter then does
                // nothing except store the value.
                TryGetBus("bus:/Sounds", out _soundsBus);
                TryGetBus("bus:/UI", out _uiBus);
                TryGetBus("bus:/Voice", out _voiceBus);
                TryGetBus("bus:/Ambience", out _ambienceBus);
                TryGetBus("bus:/Music", out _musicBus);

                // Discover all available buses
                DiscoverAvailableBuses();

                Debug.Log($"[AudioManager] Initialized bus control. Found {_availableBuses.Count} buses");
            }
            catch (Exception e)
            {
                Debug.LogError($"[AudioManager] Failed to initialize bus control: {e.Message}");
            }
        }

        /// <summary>
        /// Discovers all available buses from loaded banks
        /// </summary>
        private void DiscoverAvailableBuses()
        {
            // Clearing first means a repeated discovery does not keep paths from banks that are no
            // longer listed.
            _availableBuses.Clear();
            
            try
            {
                // Get bank count and discover buses from each bank
                int bankCount;
                // The counts are queried before the lists to avoid asking for empty arrays.
                RuntimeManager.StudioSystem.getBankCount(out bankCount);
                if (bankCount > 0)
                {
                    FMOD.Studio.Bank[] banks;
                    RuntimeManager.StudioSystem.getBankList(out banks);
                    
                    foreach (var bank in banks)
                    {
                        if (bank.isValid())
                        {
                            int busCount;
                            bank.getBusCount(out busCount);
                            if (busCount > 0)
                            {
                                FMOD.Studio.Bus[] buses;
                                bank.getBusList(out buses);
                                
                                foreach (var bus in buses)
                                {
                                    if (bus.isValid())
                                    {
                                        string busPath;
                                        bus.getPath(out busPath);
                                        // When several banks list the same path, the first bank in
                                        // FMOD's list order wins and later duplicates are ignored.
                                        if (!string.IsNullOrEmpty(busPath) && !_availableBuses.ContainsKey(busPath))
                                        {
                                            _availableBuses[busPath] = bus;
                                            Debug.Log($"[AudioManager] Discovered bus: {busPath}");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[AudioManager] Error discovering buses: {e.Message}");
            }
        }

        /// <summary>
        /// Safely attempts to get a bus by path
        /// </summary>
        private bool TryGetBus(string busPath, out FMOD.Studio.Bus bus)
        {
            // Returns false both when the path throws BusNotFoundException and when it yields an
            // invalid handle. Other exception types pass through to the caller.
            try
            {
                bus = RuntimeManager.GetBus(busPath);
                return bus.isValid();
            }
            catch (BusNotFoundException)
            {
                // Assigns a default handle because an out parameter must be set before the method
                // returns.
                bus = new FMOD.Studio.Bus();
                Debug.LogWarning($"[AudioManager] Bus not found: {busPath}");
                return false;
            }
        }

        /// <summary>
        /// Sets the Sounds bus volume (0.0 to 1.0)
        /// </summary>
        public void SetSoundsVolume(float volume)
        {
            // Example: 1.5 is stored as 1.0 and -0.2 as 0.0, which keeps FMOD's linear bus volume
            // within unity gain.
            _soundsBusVolume = Mathf.Clamp01(volume);
            if (_soundsBus.isValid())
            {
                RESULT result = _soundsBus.setVolume(_soundsBusVolume);
                if (result != RESULT.OK)
                {
                    Debug.LogWarning($"[AudioManager] Failed to set volume for Sounds bus: {result}");
                }
            }
        }
        /// <summary>
        /// Sets the UI bus volume (0.0 to 1.0)
        /// </summary>
        public void SetUIVolume(float volume)
        {
            // Same pattern as the other bus setters: clamp, store, then apply only if the handle
            // is valid, logging a warning on a non-OK result.
            _uiBusVolume = Mathf.Clamp01(volume);
            if (_uiBus.isValid())
            {
                RESULT result = _uiBus.setVolume(_uiBusVolume);
                if (result != RESULT.OK)
                {
                    Debug.LogWarning($"[AudioManager] Failed to set volume for UI bus: {result}");
                }
            }
        }

        /// <summary>
        /// Sets the Voice bus volume (0.0 to 1.0)
        /// </summary>
        public void SetVoiceVolume(float volume)
        {
            // Controls the FMOD voice bus only; the Unity voice mixer groups handed out by
            // RegisterSpeaker are not touched here.
            _voiceBusVolume = Mathf.Clamp01(volume);
            if (_voiceBus.isValid())
            {
                RESULT result = _voiceBus.setVolume(_voiceBusVolume);
                if (result != RESULT.OK)
                {
                    Debug.LogWarning($"[AudioManager] Failed to set volume for Voice bus: {result}");
                }
            }
        }

        /// <summary>
        /// Sets the Ambience bus volume (0.0 to 1.0)
        /// </summary>
        public void SetAmbienceVolume(float volume)
        {
            // Scales the whole ambience bus, whatever instance InternalStartAmbience is currently
            // running.
            _ambienceBusVolume = Mathf.Clamp01(volume);
            if (_ambienceBus.isValid())
            {
                RESULT result = _ambienceBus.setVolume(_ambienceBusVolume);
                if (result != RESULT.OK)
                {
                    Debug.LogWarning($"[AudioManager] Failed to set volume for Ambience bus: {result}");
                }
            }
        }

        /// <summary>
        /// Sets the Music bus volume (0.0 to 1.0)
        /// </summary>
        public void SetMusicVolume(float volume)
        {
            // Scales the music bus, which affects base and dynamic tracks alike since both share
            // one instance.
            _musicBusVolume = Mathf.Clamp01(volume);
            if (_musicBus.isValid())
            {
                RESULT result = _musicBus.setVolume(_musicBusVolume);
                if (result != RESULT.OK)
                {
                    Debug.LogWarning($"[AudioManager] Failed to set volume for Music bus: {result}");
                }
            }
        }

        /// <summary>
        /// Sets the Master bus volume (0.0 to 1.0)
        /// </summary>
        public void SetMasterVolume(float volume)
        {
            // Unlike the other setters, the clamped value is not stored in a field.
            if (_masterBus.isValid())
            {
                RESULT result = _masterBus.setVolume(Mathf.Clamp01(volume));
                if (result != RESULT.OK)
                {
                    Debug.LogWarning($"[AudioManager] Failed to set master volume: {result}");
                }
            }
        }

        /// <summary>
        /// Gets all available bus paths
        /// </summary>
        /// <returns>List of available bus paths</returns>
        public List<string> GetAvailableBusPaths()
        {
            // Returns a new list, so callers can change it without affecting the dictionary. It is
            // empty until discovery has run.
            return _availableBuses.Keys.ToList();
        }

        /// <summary>
        /// Starts the FMOD snapshot for a room and sets up the Unity mixer blend toward
        /// roomReverbConfigs at the same index. Invalid indexes, null snapshots and the room
        /// already active all return early without changes.
        /// </summary>
        public void StartRoomReverb(int index)
        {    
            if (index < 0 || index >= roomReverbSnapshots.Length)
            {
                Debug.LogWarning($"[AudioManager] Invalid snapshot index: {index}");
                return;
            }
            if (roomReverbSnapshots[index].IsNull)
            {
                Debug.LogWarning($"[AudioManager] Snapshot at index {index} is null");
                return;
            }
            if (index == _currentReverbIndex)
            {
                return;
            }

            Debug.Log($"[AudioManager] Starting room reverb snapshot {index}");

            // This resets _currentReverbIndex to -1, so the line that copies it into
            // _prevReverbIndex below always stores -1. That leaves the two indexes different,
            // which lets Update start blending.
            StopRoomReverb(); // Stop any previous snapshot
            
            try
            {
                var instance = RuntimeManager.CreateInstance(roomReverbSnapshots[index]);
                if (instance.isValid())
                {
                    // The handle is stored only after start; a failed creation leaves
                    // _activeReverbSnapshot as it was after StopRoomReverb.
                    instance.start();
                    _activeReverbSnapshot = instance;
                }
                else
                {
                    Debug.LogError($"[AudioManager] Failed to create valid snapshot instance for index {index}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[AudioManager] Error starting room reverb snapshot {index}: {e.Message}");
            }

            // Capture start config from mixer
            _reverbStartConfig = CaptureCurrentReverbConfig(audioMixer);
            _prevReverbIndex = _currentReverbIndex;
            _currentReverbIndex = index;
            // Restarting progress at 0 together with the captured start config makes each new room
            // blend begin from the mixer's current values.
            _reverbLerpT = 0f;
        }        

        /// <summary>
        /// Besides stopping the snapshot, setting the index to -1 halts Update's blend and leaves
        /// the mixer at whatever values it last received.
        /// </summary>
        public void StopRoomReverb()
        {    
            if (_activeReverbSnapshot.isValid())
            {
                // ALLOWFADEOUT lets the snapshot's own fade-out run; release then frees the
                // instance once it has stopped.
                _activeReverbSnapshot.stop(STOP_MODE.ALLOWFADEOUT);
                _activeReverbSnapshot.release();
            }
            _currentReverbIndex = -1;
        }
        /// <summary>
        /// Writes each of the 14 exposed reverb parameters as a linear mix of the two configs.
        /// Example: DecayTime from 1.0 to 3.0 at t 0.25 gives 1.0 + 0.25 × 2.0 = 1.5.
        /// </summary>
        private void ApplyReverbConfig(AudioMixer mixer, RoomReverbConfig from, RoomReverbConfig to, float t)
        {
            mixer.SetFloat("Reverb_DryLevel", Mathf.Lerp(from.DryLevel, to.DryLevel, t));
            mixer.SetFloat("Reverb_Room", Mathf.Lerp(from.Room, to.Room, t));
            mixer.SetFloat("Reverb_RoomHF", Mathf.Lerp(from.RoomHF, to.RoomHF, t));
            mixer.SetFloat("Reverb_DecayTime", Mathf.Lerp(from.DecayTime, to.DecayTime, t));
            mixer.SetFloat("Reverb_DecayHFRatio", Mathf.Lerp(from.DecayHFRatio, to.DecayHFRatio, t));
            mixer.SetFloat("Reverb_Reflections", Mathf.Lerp(from.Reflections, to.Reflections, t));
            mixer.SetFloat("Reverb_ReflectDelay", Mathf.Lerp(from.ReflectDelay, to.ReflectDelay, t));
            mixer.SetFloat("Reverb_Reverb", Mathf.Lerp(from.Reverb, to.Reverb, t));
            mixer.SetFloat("Reverb_ReverbDelay", Mathf.Lerp(from.ReverbDelay, to.ReverbDelay, t));
            mixer.SetFloat("Reverb_Diffusion", Mathf.Lerp(from.Diffusion, to.Diffusion, t));
            mixer.SetFloat("Reverb_Density", Mathf.Lerp(from.Density, to.Density, t));
            mixer.SetFloat("Reverb_HFReference", Mathf.Lerp(from.HFReference, to.HFReference, t));
            mixer.SetFloat("Reverb_RoomLF", Mathf.Lerp(from.RoomLF, to.RoomLF, t));
            mixer.SetFloat("Reverb_LFReference", Mathf.Lerp(from.LFReference, to.LFReference, t));
        }        

        /// <summary>
        /// Reads the same 14 exposed parameters that ApplyReverbConfig writes, so a new blend
        /// starts from the mixer's actual state.
        /// </summary>
        private RoomReverbConfig CaptureCurrentReverbConfig(AudioMixer mixer)
        {
            RoomReverbConfig config = new RoomReverbConfig();
            mixer.GetFloat("Reverb_DryLevel", out config.DryLevel);
            mixer.GetFloat("Reverb_Room", out config.Room);
            mixer.GetFloat("Reverb_RoomHF", out config.RoomHF);
            mixer.GetFloat("Reverb_DecayTime", out config.DecayTime);
            mixer.GetFloat("Reverb_DecayHFRatio", out config.DecayHFRatio);
            mixer.GetFloat("Reverb_Reflections", out config.Reflections);
            mixer.GetFloat("Reverb_ReflectDelay", out config.ReflectDelay);
            mixer.GetFloat("Reverb_Reverb", out config.Reverb);
            mixer.GetFloat("Reverb_ReverbDelay", out config.ReverbDelay);
            mixer.GetFloat("Reverb_Diffusion", out config.Diffusion);
            mixer.GetFloat("Reverb_Density", out config.Density);
            mixer.GetFloat("Reverb_HFReference", out config.HFReference);
            mixer.GetFloat("Reverb_RoomLF", out config.RoomLF);
            mixer.GetFloat("Reverb_LFReference", out config.LFReference);
            return config;
        }

        // Music/Ambience Methods
        public void StartMenuMusic()
        {
            // Sets both layers through the request methods, so the change takes effect in the next
            // Update, and a repeat call for the running ambience is ignored.
            Debug.Log("[AudioManager] Starting menu music");

            StartAmbience(menuAmbienceEvent);
            StartMusic(menuMusicEvent);
        }

        public void StartLobbyMusic()
        {
            // Like StartMenuMusic, this queues an ambience change and sets a new base music track.
            Debug.Log("[AudioManager] Starting lobby music");
            
            StartAmbience(lobbyAmbienceEvent);
            StartMusic(lobbyMusicEvent);
        }

        public void StartCastleAmbience()
        {
            // Changes only the ambience; the base music track stays as it is.
            Debug.Log("[AudioManager] Starting castle ambience");
            
            StartAmbience(castleAmbienceEvent);
        }

        public void StartAstralPlaneMusic()
        {
            // Changes only the base music track; while a dynamic entry is queued it takes priority
            // over this.
            Debug.Log("[AudioManager] Starting astral plane music");

            StartMusic(astralPlaneMusicEvent);
        }

        /// <param name="ambienceEvent">The EventReference of the ambience</param>
        public void StartAmbience(EventReference ambienceEvent)
        {
            // A null reference is rejected here because the pending-request logic uses an empty
            // reference to mean "stop".
            if (ambienceEvent.IsNull)
            {
                Debug.LogWarning($"[AudioManager] Invalid ambience event: {ambienceEvent}");
                return;
            }

            // If the event is already playing, do not start it again
            if (_currentAmbienceEvent.Guid == ambienceEvent.Guid && _currentAmbienceInstance.isValid())
                return;
            
            // Only the last request before the next Update is applied, since each call overwrites
            // this field.
            _pendingAmbienceEvent = ambienceEvent;
            _pendingAmbienceChange = true;
        }

        /// <summary>
        /// Queues a stop with an empty reference, which Update routes to InternalStopAmbience. The
        /// stop takes effect on the next frame.
        /// </summary>
        public void StopCurrentAmbience()
        {
            _pendingAmbienceEvent = new EventReference();
            _pendingAmbienceChange = true;
        }

        /// <summary>
        /// Stops the old instance first so only one ambience instance is ever held. If creation
        /// fails, the fields stay empty from that stop.
        /// </summary>
        private void InternalStartAmbience(EventReference ambienceEvent)
        {
            InternalStopAmbience();
            
            try
            {
                var instance = RuntimeManager.CreateInstance(ambienceEvent);
                if (instance.isValid())
                {
                    instance.start();
                    _currentAmbienceInstance = instance;
                    _currentAmbienceEvent = ambienceEvent;
                }
                else
                {
                    Debug.LogError($"[AudioManager] Failed to create valid ambience instance for event {ambienceEvent}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[AudioManager] Error starting ambience {ambienceEvent}: {e.Message}");
            }
        }        

        /// <summary>
        /// Resetting both fields even when no instance exists lets StartAmbience treat the next
        /// request as new.
        /// </summary>
        private void InternalStopAmbience()
        {
            if (_currentAmbienceInstance.isValid())
            {
                _currentAmbienceInstance.stop(STOP_MODE.ALLOWFADEOUT);
                _currentAmbienceInstance.release();
            }
            _currentAmbienceInstance = new FMOD.Studio.EventInstance();
            _currentAmbienceEvent = new EventReference();
        }

        /// <summary>
        /// Only records the base track and raises a queue update; the actual switch happens in the
        /// next Update through UpdateMusicQueue.
        /// </summary>
        public void StartMusic(EventReference musicEvent)
        {
            Debug.Log("[AudioManager] Starting music");          

            if (musicEvent.IsNull)
            {
                Debug.LogWarning($"[AudioManager] Invalid music event: {musicEvent}");
                return;
            }
            
            _currentMusicEvent = musicEvent;
            // For a one-shot, finish time is now plus its length. If the description is invalid,
            // GetEventIsOneShot returns true and GetEventDuration returns 0, so the track is
            // cleared in the next Update.
            _currentMusicEventOneShotFinishTime = GetEventIsOneShot(musicEvent) ? Time.time + GetEventDuration(musicEvent) : 0f;
            _pendingMusicQueueUpdate = true;
        }

        public void StopCurrentMusic()
        {
            Debug.Log("[AudioManager] Stopping current music");

            // Returns early when no base track is set, so no queue update is raised. A playing
            // dynamic track is unaffected either way.
            if (_currentMusicEvent.IsNull)
                return;
            
            _currentMusicEvent = new EventReference();
            _currentMusicEventOneShotFinishTime = 0f;
            _pendingMusicQueueUpdate = true;
        }
        
        /// <summary>
        /// Does nothing while any music instance exists and has not reached STOPPED, so a random
        /// track never cuts off the one playing.
        /// </summary>
        public void OnPlayRandomGameMusic(int seed = 0)
        {
            if (_playingMusicInstance.isValid())
            {
                _playingMusicInstance.getPlaybackState(out PLAYBACK_STATE state);
                if (state != PLAYBACK_STATE.STOPPED)
                    return;
            }
            
            int randomIndex;
            // A non-zero seed makes the choice repeatable: the same seed and array always give the
            // same index. A seed of 0 uses Unity's shared random state instead.
            if (seed != 0)
            {
                System.Random rand = new System.Random(seed);
                randomIndex = rand.Next(0, randomGameMusic.Length);
            }
            else
            {
                randomIndex = Random.Range(0, randomGameMusic.Length);
            }
            
            var musicEvent = randomGameMusic[randomIndex];
            
            // The choice becomes the base track, so a queued dynamic entry still takes priority
            // over it.
            StartMusic(musicEvent);
            Debug.Log("[AudioManager] Playing random game music");            
        }

        /// <summary>
        /// Register a new dynamic music. Higher priority music will play first.
        /// </summary>
        /// <param name="musicEvent">The EventReference of the music</param>
        /// <param name="priority">Higher number of priority means the music has Higher Priority</param>
        public void AddDynamicMusic(EventReference musicEvent, int priority = 0)
        {
            // Null references are rejected because entries are matched by GUID.
            if (musicEvent.IsNull)
            {
                Debug.LogWarning($"[AudioManager] Invalid music event: {musicEvent}");
                return;
            }

            // An event already queued is not added again; only a changed priority triggers a new
            // evaluation.
            var existing = _dynamicMusicQueue.Find(x => x.eventReference.Guid == musicEvent.Guid);
            if (existing != null)
            {
                if (existing.priority != priority)
                {
                    existing.priority = priority;
                    _pendingMusicQueueUpdate = true;
                }
                return;
            }

            var newEntry = new DynamicMusicEntry
            {
                eventReference = musicEvent,
                priority = priority
            };

            // Appended at the end, which makes it lose ties against entries with the same priority
            // that were added earlier.
            _dynamicMusicQueue.Add(newEntry);
            _pendingMusicQueueUpdate = true;
        }

        public void RemoveDynamicMusic(EventReference musicEvent)
        {
            // An event that is not queued is ignored without raising an update.
            var entry = _dynamicMusicQueue.Find(x => x.eventReference.Guid == musicEvent.Guid);
            if (entry != null)
            {
                _dynamicMusicQueue.Remove(entry);
                _pendingMusicQueueUpdate = true;
            }
        }

        /// <summary>
        /// Raises an update even if the queue was already empty; UpdateMusicQueue then stops any
        /// dynamic track and falls back to the base track.
        /// </summary>
        public void ClearDynamicMusic()
        {
            _dynamicMusicQueue.Clear();
            _pendingMusicQueueUpdate = true;
        }

        /// <summary>
        /// First drops stale timeline positions, then plays the highest-priority dynamic entry, or
        /// else returns to the base track or silence.
        /// </summary>
        private void UpdateMusicQueue()
        {
            // Remove expired music from  _musicTimelineData
            List<FMOD.GUID> toRemove = new List<FMOD.GUID>();
            foreach (var kvp in _musicTimelineData)
            {
                // Example: with a 20 s expiry, a track recorded at 100 s is dropped by an update
                // at 121 s and restarts from zero, while an update at 115 s keeps it and it
                // resumes.
                if (Time.time > kvp.Value.lastPlayingTime + musicTrackTimeExpireTime)
                {
                    toRemove.Add(kvp.Key);
                }
            }
            foreach (var key in toRemove)
            {
                _musicTimelineData.Remove(key);
            }
            
            if (_dynamicMusicQueue.Count > 0)
            {
                // Stable ordering means equal priorities resolve to the earliest entry added.
                var best = _dynamicMusicQueue.OrderByDescending(x => x.priority).FirstOrDefault();
                if (best != null)
                {
                    InternalPlayDynamicMusic(best);
                    // Returning here leaves _currentMusicEvent untouched, so the base track plays
                    // again once the queue is empty.
                    return;
                }
            }
            
            if (_playingDynamicMusic != null)
            {
                // Explicitly stops the dynamic track even when the base track is the same event,
                // so it starts again from its stored position.
                InternalStopMusic();
                _playingDynamicMusic = null;
            }

            if (!_currentMusicEvent.IsNull)
            {
                InternalPlayMusic(_currentMusicEvent);
            }
            else
            {
                InternalStopMusic();
            }
        }
        
        /// <summary>
        /// Restarts nothing when the same event is already running. Otherwise it stops the current
        /// instance, creates a new one, seeks to the stored position and starts it.
        /// </summary>
        private void InternalPlayMusic(EventReference musicEvent)
        {
            if (musicEvent.IsNull)
            {
                Debug.LogWarning($"[AudioManager] Invalid music event: {musicEvent}");
                return;
            }
            
            // A matching GUID with a STOPPED instance is treated as finished and is started again
            // below.
            if (_playingMusicEvent.Guid == musicEvent.Guid && _playingMusicInstance.isValid())
            {
                _playingMusicInstance.getPlaybackState(out PLAYBACK_STATE state);
                if (state != PLAYBACK_STATE.STOPPED) 
                {
                    Debug.Log($"[AudioManager] Music {musicEvent} already playing, skipping start");
                    return;
                }
            }
            
            // Stopping first also records the old track's position, and clears _playingMusicEvent
            // if creation below fails.
            InternalStopMusic();

            try
            {
                var instance = RuntimeManager.CreateInstance(musicEvent);
                if (instance.isValid())
                {
                    // Get stored timeline position for this music event
                    float storedPosition = GetMusicTimelinePosition(musicEvent);
                    if (storedPosition > 0)
                    {
                        // Example: a stored 12.5 s becomes 12500 ms, which is set before start so
                        // playback begins there.
                        instance.setTimelinePosition((int)(storedPosition * 1000f));
                    }

                    instance.start();
                    _playingMusicInstance = instance;
                    _playingMusicEvent = musicEvent;
                    
                    Debug.Log($"[AudioManager] Started music {musicEvent}");
                }
                else
                {
                    Debug.LogError($"[AudioManager] Failed to create valid music instance for event {musicEvent}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[AudioManager] Error starting music {musicEvent}: {e.Message}");
            }
        }

        /// <summary>
        /// The position is recorded before stop and release, because the instance can no longer be
        /// queried once released. The fields are reset afterwards so the next play sees no current
        /// track.
        /// </summary>
        private void InternalStopMusic()
        {
            if (_playingMusicInstance.isValid())
            {
                TrackMusicTimelinePosition(_playingMusicEvent, _playingMusicInstance);
                
                _playingMusicInstance.getPlaybackState(out PLAYBACK_STATE state);
                if (state != PLAYBACK_STATE.STOPPED)
                {
                    // ALLOWFADEOUT lets the event fade out while the next track can already be
                    // started.
                    _playingMusicInstance.stop(STOP_MODE.ALLOWFADEOUT);
                    Debug.Log($"[AudioManager] Stopped current music {_playingMusicEvent}");
                }
                _playingMusicInstance.release();
            }
            _playingMusicInstance = new FMOD.Studio.EventInstance();
            _playingMusicEvent = new EventReference();
        }

        /// <summary>
        /// Skips the restart when the same entry is still audible. Otherwise it hands the event to
        /// InternalPlayMusic.
        /// </summary>
        private void InternalPlayDynamicMusic(DynamicMusicEntry entry)
        {
            if (_playingDynamicMusic != null && _playingDynamicMusic.eventReference.Guid == entry.eventReference.Guid &&
                _playingMusicInstance.isValid())
            {
                _playingMusicInstance.getPlaybackState(out PLAYBACK_STATE state);
                if (state != PLAYBACK_STATE.STOPPED)
                    return;
            }

            InternalPlayMusic(entry.eventReference);
            // The entry is recorded after the call in every case, which UpdateMusicQueue uses to
            // know a dynamic track must be stopped when the queue empties.
            _playingDynamicMusic = entry;
        }

        /// <summary>
        /// Only an instance that has not reached STOPPED is recorded. A track that played to the
        /// end keeps whatever position was stored for it earlier.
        /// </summary>
        private void TrackMusicTimelinePosition(EventReference musicEvent, FMOD.Studio.EventInstance playingMusicInstance)
        {
            if (musicEvent.IsNull || !playingMusicInstance.isValid())
                return;

            if (playingMusicInstance.getPlaybackState(out var state) == RESULT.OK && state != PLAYBACK_STATE.STOPPED)
            {
                if (playingMusicInstance.getTimelinePosition(out int timelinePosition) == RESULT.OK)
                {
                    // Example: 83250 ms from FMOD is stored as 83.25 s.
                    var timelinePositionSec = timelinePosition / 1000f;
                    if (!_musicTimelineData.TryGetValue(musicEvent.Guid, out var timelineData))
                    {
                        timelineData = new MusicTimelineData { eventReference = musicEvent };
                        _musicTimelineData[musicEvent.Guid] = timelineData;
                    }
                    timelineData.lastTimelinePosition = timelinePositionSec;
                    timelineData.lastPlayingTime = Time.time;
                }
            }
        }

        /// <summary>
        /// Returns 0 for a null event or one with no stored position, and InternalPlayMusic treats
        /// 0 as "start from the beginning".
        /// </summary>
        private float GetMusicTimelinePosition(EventReference musicEvent)
        {
            if (musicEvent.IsNull)
                return 0f;

            if (!_musicTimelineData.TryGetValue(musicEvent.Guid, out var timelineData))
                return 0f;

            return timelineData.lastTimelinePosition;
        }

        /// <summary>
        /// Null or unresolvable events count as one-shots, so StartMusic gives them a finish time
        /// instead of treating them as looping.
        /// </summary>
        private bool GetEventIsOneShot(EventReference eventReference)
        {
            if (eventReference.IsNull)
                return true;

            var event_description = RuntimeManager.GetEventDescription(eventReference);
            if (!event_description.isValid())
                return true;
            
            event_description.isOneshot(out bool isOneShot);
            return isOneShot;
        }

        /// <summary>
        /// getLength reports milliseconds. Null or unresolvable events give 0, which makes a
        /// one-shot finish at once.
        /// </summary>
        private float GetEventDuration(EventReference eventReference)
        {
            if (eventReference.IsNull)
                return 0f;

            var event_description = RuntimeManager.GetEventDescription(eventReference);
            if (!event_description.isValid())
                return 0f;
            
            event_description.getLength(out int length);
            return length / 1000f; // Convert ms to seconds
        }

        /// <summary>
        /// Get ID object from EventReference object (Serialized in editor)
        /// </summary>
        public int GetEventId(EventReference fmodEvent)
        {
            // The result is the index of the first equal entry in fmodEventsById. An event not in
            // the array returns -1 after logging an error.
            if (fmodEvent.IsNull)
                return -1;

            int eventRefIndex = Array.IndexOf(fmodEventsById, fmodEvent);
            if (eventRefIndex == -1)
                Debug.LogError($"[AudioManager] EventReference {fmodEvent.Guid} not found in fmodEventsById");

            return eventRefIndex;
        }

        /// <summary>
        /// Get EventReference object from ID object
        /// </summary>
        public EventReference GetEventFromId(int eventId)
        {
            // Any out-of-range ID, including -1 from GetEventId, yields an empty reference whose
            // IsNull is true.
            if (eventId < 0 || eventId >= fmodEventsById.Length)
                return new EventReference();

            return fmodEventsById[eventId];
        }

        /// <summary>
        /// Plays an FMOD event at the specified position using an event ID. This method does not
        /// to attach the sound effect to any transforms or Rigidbodies, but will still move it's
        /// position in space.
        /// </summary>
        /// <param name="eventId">ID of the FMOD event.</param>
        /// <param name="position">Position in world space.</param>
        /// <param name="volume">Absolute volume multiplier, generally within the range 0.0 to 1.0.</param>
        /// <param name="is3D">Set the sound effect to be 3D audio (world spacialized)</param>
        /// <param name="parent">If the instance should ignore the position parameter and follow a parent Transform.</param>
        /// <param name="doStart">It the instance should start immediately upon creation. Set this to false to batch multiple events in one frame.</param>
        /// <returns>An EventInstance to allow custom modification of instance properties as needed by the caller.</returns>
        public FMOD.Studio.EventInstance PlayEvent(int eventId, Vector3 position = default(Vector3), float volume = 1.0f, bool is3D = true, Transform parent = null, bool doStart = true)
        {
            // Out-of-range IDs return a default, invalid instance instead of throwing. Valid IDs
            // resolve to an EventReference and use the overload below.
            if (eventId < 0 || eventId >= fmodEventsById.Length)
                return new FMOD.Studio.EventInstance();

            return PlayEvent(GetEventFromId(eventId), position, volume, is3D, parent, doStart);
        }

        /// <summary>
        /// Plays an FMOD event at the specified position or as a child of the Transform. This method does not
        /// to attach the sound effect to any transforms or Rigidbodies, but will still move it's
        /// position in space.
        /// </summary>
        /// <param name="eventReference">EventReference for the FMOD event.</param>
        /// <param name="position">Position in world space.</param>
        /// <param name="volume">Absolute volume multiplier, generally within the range 0.0 to 1.0.</param>
        /// <param name="is3D">Set the sound effect to be 3D audio (world spacialized)</param>
        /// <param name="parent">If the instance should ignore the position parameter and follow a parent Transform.</param>
        /// <param name="doStart">It the instance should start immediately upon creation. Set this to false to batch multiple events in one frame.</param>
        /// <returns>An EventInstance to allow custom modification of instance properties as needed by the caller.</returns>
        public FMOD.Studio.EventInstance PlayLoopingEvent(EventReference eventReference, Vector3 position = default(Vector3), float volume = 1.0f, bool is3D = true, Transform parent = null, bool doStart = true)
        {
            // Builds an instance like PlayEvent but never releases it and applies no occlusion, so
            // a looping event keeps running until the caller stops and releases the returned
            // handle.
            if (eventReference.IsNull)
                return new FMOD.Studio.EventInstance();
            
            if (!RuntimeManager.HaveAllBanksLoaded)
            {
                // If not every bank is loaded yet, this blocks the calling thread until the sample
                // data has finished loading.
                RuntimeManager.WaitForAllSampleLoading();
            }

            var event_description = RuntimeManager.GetEventDescription(eventReference);
            if (!event_description.isValid())
            {
                Debug.LogError("[AudioManager] Invalid event reference");
                return new FMOD.Studio.EventInstance();
            }

            RESULT result = event_description.createInstance(out var event_instance);
            if (result != FMOD.RESULT.OK)
            {
                Debug.LogError($"[AudioManager] Failed to create event instance: {result}");
                return new FMOD.Studio.EventInstance();
            }

            // An invalid instance after an OK result is only logged; the steps below still run on
            // it.
            if (!event_instance.isValid())
            {
                Debug.LogError($"[AudioManager] Created event instance is invalid");
            }

            // For 2D events neither parent nor position is applied.
            if (is3D)
            {
                // Position the event if not parented to another game object
                if (parent != null)
                {
                    // With a parent, the instance follows that transform and the position argument
                    // is ignored.
                    RuntimeManager.AttachInstanceToGameObject(event_instance, parent, disableAutoRelease: false);
                }
                else
                {
                    var attributes = RuntimeUtils.To3DAttributes(position);
                    RESULT attributesResult = event_instance.set3DAttributes(attributes);
                    if (attributesResult != FMOD.RESULT.OK)
                    {
                        Debug.LogWarning($"[AudioManager] Failed to set 3D attributes: {attributesResult}");
                    }
                }
            }

            // Set volume if different than default
            if (volume != 1.0f)
            {
                var volumeResult = event_instance.setVolume(volume);
                if (volumeResult != FMOD.RESULT.OK)
                {
                    Debug.LogWarning($"[AudioManager] Failed to set volume: {volumeResult}");
                }
            }

            // Start the sound
            if (doStart)
            {
                var startResult = event_instance.start();
                if (startResult != FMOD.RESULT.OK)
                {
                    Debug.LogError($"[AudioManager] Failed to start event: {startResult}");
                }
            }

            return event_instance;
        }

        /// <summary>
        /// Plays an FMOD event at the specified position or as a child of the Transform. This method does not
        /// to attach the sound effect to any transforms or Rigidbodies, but will still move it's
        /// position in space.
        /// </summary>
        /// <param name="eventReference">EventReference for the FMOD event.</param>
        /// <param name="position">Position in world space.</param>
        /// <param name="volume">Absolute volume multiplier, generally within the range 0.0 to 1.0.</param>
        /// <param name="is3D">Set the sound effect to be 3D audio (world spacialized)</param>
        /// <param name="parent">If the instance should ignore the position parameter and follow a parent Transform.</param>
        /// <param name="doStart">It the instance should start immediately upon creation. Set this to false to batch multiple events in one frame.</param>       
        /// <returns>An EventInstance to allow custom modification of instance properties as needed by the caller.</returns>
        public FMOD.Studio.EventInstance PlayEvent(EventReference eventReference, Vector3 position = default(Vector3), float volume = 1.0f, bool is3D = true, Transform parent = null, bool doStart = true)
        {
            // A null reference returns a default, invalid instance, and callers can check it with
            // isValid.
            if (eventReference.IsNull)
                return new FMOD.Studio.EventInstance();
            
            if (!RuntimeManager.HaveAllBanksLoaded)
            {
                RuntimeManager.WaitForAllSampleLoading();
            }

            var event_description = RuntimeManager.GetEventDescription(eventReference);
            if (!event_description.isValid())
            {
                Debug.LogError("[AudioManager] Invalid event reference");
                return new FMOD.Studio.EventInstance();
            }

            var result = event_description.createInstance(out var event_instance);
            if (result != FMOD.RESULT.OK)
            {
                Debug.LogError($"[AudioManager] Failed to create event instance: {result}");
                return new FMOD.Studio.EventInstance();
            }

            if (!event_instance.isValid())
            {
                Debug.LogError($"[AudioManager] Created event instance is invalid");
            }

            // Apply occlusion
            if (is3D && TryGetOcclusion(position, out float occlusion))
            {
                // Occlusion is sampled at the position argument even when a parent is given, and
                // only for 3D events when an occlusion provider is set.
                SetOcclusion(event_instance, occlusion);
            }

            // Same placement rule as PlayLoopingEvent: a parent takes precedence over the
            // position.
            if (is3D)
            {
                // Position the event if not parented to another game object
                if (parent != null)
                {
                    RuntimeManager.AttachInstanceToGameObject(event_instance, parent, disableAutoRelease: false);
                }
                else
                {
                    var attributes = RuntimeUtils.To3DAttributes(position);
                    var attributesResult = event_instance.set3DAttributes(attributes);
                    if (attributesResult != FMOD.RESULT.OK)
                    {
                        Debug.LogWarning($"[AudioManager] Failed to set 3D attributes: {attributesResult}");
                    }
                }
            }

            // Set volume if different than default
            if (volume != 1.0f)
            {
                var volumeResult = event_instance.setVolume(volume);
                if (volumeResult != FMOD.RESULT.OK)
                {
                    Debug.LogWarning($"[AudioManager] Failed to set volume: {volumeResult}");
                }
            }

            // Start the sound
            if (doStart)
            {
                var startResult = event_instance.start();
                if (startResult != FMOD.RESULT.OK)
                {
                    Debug.LogError($"[AudioManager] Failed to start event: {startResult}");
                }

                // Release event instance to avoid memory leaks => useful for one shot events
                event_instance.release();
            }

            // With doStart true the handle has already been released, so FMOD frees the instance
            // once it stops; it stays usable until then. With doStart false it is not released,
            // and the caller must start and release it.
            return event_instance;
        }
        
        /// <summary>
        /// Passing null turns occlusion off, since TryGetOcclusion then returns false.
        /// </summary>
        public void SetOcclusionProvider(IAudioOcclusionProvider occlusionProvider)
        {
            _occlusionProvider = occlusionProvider;
        }
        /// <summary>
        /// Without a provider it reports 0 and false, which makes PlayEvent skip setting the
        /// parameter.
        /// </summary>
        public bool TryGetOcclusion(Vector3 position, out float occlusion)
        {
            if (_occlusionProvider == null)
            {
                occlusion = 0f;
                return false;
            }

            // The value is passed on unchanged; SetOcclusion does not clamp it.
            occlusion = _occlusionProvider.GetOcclusion(position);
            return true;
        }
        public void SetOcclusion(FMOD.Studio.EventInstance instance, float occlusion)
        {
            // Works on any instance, not only those from PlayEvent, and ignores invalid handles.
            if (!instance.isValid())
                return;

            // Try to retrieve the event description.
            if (instance.getDescription(out EventDescription eventDesc) != RESULT.OK || !eventDesc.isValid())
            {
                // The description provides both the GUID used as cache key and the parameter
                // lookup.
                Debug.LogWarning("[AudioManager] Failed to retrieve valid EventDescription from instance.");
                return;
            }

            if (eventDesc.getID(out var eventGUID) != RESULT.OK)
            {
                Debug.LogWarning("[AudioManager] Failed to get GUID from EventDescription.");
                return;
            }

            // The parameter ID is looked up by name once per event GUID, and later calls reuse the
            // cached ID.
            if (!_occlusionParamCache.TryGetValue(eventGUID, out var paramID))
            {
                if (eventDesc.getParameterDescriptionByName(OCCLUSION_PARAM_NAME, out var occlusionParam) == RESULT.OK)
                {
                    paramID = occlusionParam.id;
                    _occlusionParamCache[eventGUID] = paramID;
                }
                else
                {
                    // Events without an occlusion parameter are not cached, so the name lookup
                    // repeats on every call for them.
                    return;
                }
            }
            
            // The result of setting the parameter is not checked.
            instance.setParameterByID(paramID, occlusion);
        }
    }
}
