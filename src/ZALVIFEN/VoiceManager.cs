/*
 * Runs the game's voice chat on a Photon Voice connection, together with the Vosk
 * speech-recognition setup that goes with it. Each frame it gates transmission by push-to-talk,
 * and about once per second it checks the microphone list and re-selects a device when the list
 * changes. Connect can attach a Steam ticket and connects with a fixed or best region; on reaching
 * the master server it joins or creates roomName, and unexpected disconnects start a bounded retry
 * coroutine. Remote speakers go to the matching pawn, or wait in speakersByActorId until
 * LinkSpeaker claims them or the player or room is left. Localisation files are parsed into one
 * translator per VoskLocalisation, and SetLanguage starts Vosk with the chosen grammar and model.
 */
using Hashtable = ExitGames.Client.Photon.Hashtable;
using FMODUnity;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.Unity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Awake adds this instance as a callback target on Client and OnDestroy removes it, so the
    /// connection, matchmaking and room callbacks below run on this component.
    /// </summary>
    public class VoiceManager : VoiceConnection, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks
    {
        /// <summary>
        /// Seconds between microphone list checks in RefreshDevices, counted in unscaled time so a
        /// paused or slowed time scale doesn't delay them.
        /// </summary>
        private const float DEVICE_POLL_INTERVAL = 1f;

        [SerializeField]
        private VoskSpeechToText _voskSpeechToText;

        [SerializeField]
        private VoskLocalisation _defaultVoskLocalisation;

        [SerializeField]
        private VoskLocalisation[] _voskLocalisations;

        /// <summary>
        /// Accumulates Time.unscaledDeltaTime and is reset to zero each time a device check runs.
        /// </summary>
        private float _micPollTimer;
        /// <summary>
        /// Device list seen at the last check. It is null until the first check, so that check
        /// always counts as a change.
        /// </summary>
        private string[] _cachedDevices;
        /// <summary>
        /// Name last applied by SetMicrophone; null when no device is set.
        /// </summary>
        private string _device;
        /// <summary>
        /// One-shot callback from Connect, run and cleared on the next OnConnectedToMaster.
        /// </summary>
        private Action _connectCallback;
        private bool _isReconnecting;
        /// <summary>
        /// Counts the Connect calls made by ReconnectRoutine, which stops at 10;
        /// OnConnectedToMaster resets it to zero.
        /// </summary>
        private int _reconnectAttempts;
        private bool _pushToTalk;
        /// <summary>
        /// Holds only speakers created before their pawn was known, keyed by actor number. Entries
        /// leave through LinkSpeaker, OnPlayerLeftRoom or OnLeftRoom.
        /// </summary>
        private Dictionary<int, Speaker> speakersByActorId = new Dictionary<int, Speaker>();

        /// <summary>
        /// Room used when Connect is given no room name; it is kept for rejoin, join-or-create and
        /// reconnect attempts.
        /// </summary>
        public string roomName = "TestRoom";

        /// <summary>
        /// Parallel to _voskLocalisations: entry i is built from localisation i, so an index into
        /// the array also indexes this list.
        /// </summary>
        private List<VoskTranslator> _voskTranslators;
        private VoskTranslator _defaultTranslator;
        private VoskTranslator _currentVoskTranslator;
        private VoskLocalisation _currentVoskLocalisation;

        /// <summary>
        /// PlayerPrefs key whose value 1 makes optional localisations visible in VoskLocalisations.
        /// </summary>
        private const string VOSK_ALL_UNLOCKED_KEY = "Vosk_AllOptionalUnlocked";

        public override bool AlwaysUsePrimaryRecorder => true;

        /// <summary>
        /// Raised from OnJoinedRoom with the local user id and actor number.
        /// </summary>
        public event Action<string, int> OnLocalConnected;
        public event Action OnLocalDisconnected;
        public event Action<string> OnRemoteConnected;
        public event Action<string> OnRemoteDisconnected;
        public event Action<string[]> OnMicrophoneDevicesChanged;
        public event Action<string> OnMicrophoneDeviceChanged;
        public event Action<string> OnRegionSelected;

        /// <summary>
        /// Pairs one localisation's command table with its recognition grammar, which holds the
        /// distinct words used across all of its commands.
        /// </summary>
        private class VoskTranslator
        {
            private readonly Dictionary<string, string[]> _commands;
            private readonly string[] _grammar;

            public VoskTranslator(Dictionary<string, string[]> commands, string[] grammar)
            {
                _commands = commands;
                _grammar = grammar;
            }

            public string[] Grammar => _grammar;

            /// <summary>
            /// On a miss it logs a warning and sets command to an empty array rather than null, so
            /// callers can iterate the result either way.
            /// </summary>
            public bool TryTranslate(string key, out string[] command)
            {
                if (_commands.TryGetValue(key, out command))
                    return true;

                Debug.LogWarning($"[VoskTranslator] Command {key} not found in current localisation");
                command = Array.Empty<string>();
                return false;
            }
        }

        public VoskSpeechToText Vosk => _voskSpeechToText;
        public string Device => _device;

        /// <summary>
        /// A null name skips the device check and is stored as the active device. Any other name
        /// must be in Microphone.devices, or the call changes nothing and raises no event. A valid
        /// call restarts recording on the primary recorder before _device is updated and listeners
        /// are told.
        /// </summary>
        public void SetMicrophone(string deviceName)
        {
            if (deviceName != null && !Microphone.devices.Contains(deviceName))
            {
                Debug.LogWarning("[Voice] Invalid device name when setting mic. Ignoring.");
                return;
            }

            PrimaryRecorder.MicrophoneDevice = new DeviceInfo(deviceName);
            PrimaryRecorder.RestartRecording();

            _device = deviceName;

            Debug.Log($"[Voice] Set Unity mic to \"{deviceName}\"");
            OnMicrophoneDeviceChanged?.Invoke(deviceName);
        }

        /// <summary>
        /// Re-applies _device through SetMicrophone, which restarts recording even when the device
        /// has not changed. If _device is no longer listed, the call is ignored with a warning.
        /// </summary>
        public void ForceRefreshMicrophone()
        {
            Debug.Log("[Voice] Force refreshing microphone");
            SetMicrophone(_device);
        }

        /// <summary>
        /// Only stored here; Update reads it every frame.
        /// </summary>
        public void SetPushToTalk(bool pushToTalk)
        {
            _pushToTalk = pushToTalk;
        }

        /// <summary>
        /// Order matters here. The callback target is added before any connection can start, and
        /// LoadLocalisationData must set _currentVoskLocalisation before its Language is read.
        /// SetLanguage then resolves the entry again from that language and the saved preference,
        /// and starts Vosk.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            Client.AddCallbackTarget(this);

            LoadLocalisationData();

            SetLanguage(_currentVoskLocalisation.Language);
        }



        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Unregisters so the client no longer calls back into a destroyed component.
            Client.RemoveCallbackTarget(this);
        }


        protected override void Update()
        {
            base.Update();

            RefreshDevices();

            // With push-to-talk off, audio always transmits. With it on, audio transmits only
            // while the action reads above zero, and never while InputManager.Instance is null.
            bool shouldTransmit =
                !_pushToTalk ||
                (InputManager.Instance != null &&InputManager.Instance.PushToTalkAction.ReadValue<float>() > 0);

            // Written every frame, so releasing the push-to-talk key stops transmission on the
            // next Update.
            PrimaryRecorder.TransmitEnabled = shouldTransmit;
        }

        /// <summary>
        /// Compares element by element, in order: the same devices listed in a different order
        /// count as a change.
        /// </summary>
        private bool ArraysEqual(string[] a, string[] b)
        {
            if (a.Length != b.Length)
                return false;

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Runs a real check only once the timer passes DEVICE_POLL_INTERVAL; at 60 fps that is
        /// about every 60 frames. On a change it caches the list, notifies listeners, then keeps
        /// the current device, falls back to the first listed device, or clears it to null when the
        /// list is empty.
        /// </summary>
        private void RefreshDevices()
        {
            _micPollTimer += Time.unscaledDeltaTime;

            if (_micPollTimer < DEVICE_POLL_INTERVAL)
                return;

            _micPollTimer = 0f;

            string[] current = Microphone.devices;

            if (_cachedDevices == null ||
                !ArraysEqual(_cachedDevices, current))
            {
                Debug.Log($"[Voice] Microphone device list changed. Found {current.Length} device(s): {string.Join(", ", current)}");

                _cachedDevices = current;

                OnMicrophoneDevicesChanged?.Invoke(current);

                // An empty or missing _device falls back to the first device; for example, if the
                // list becomes ["USB Mic"] and "Headset" is gone, "USB Mic" is applied.
                if (string.IsNullOrEmpty(_device) || !current.Contains(_device))
                {
                    if (current.Length > 0)
                    {
                        Debug.Log($"[Voice] Active device \"{_device}\" not found. Falling back to \"{current[0]}\".");
                        SetMicrophone(current[0]);
                    }
                    else
                    {
                        Debug.Log("[Voice] No microphone devices available. Clearing active device.");
                        SetMicrophone(null);
                    }
                }
                else
                {
                    // Even when the current device is still present, a list change re-applies it,
                    // which restarts recording.
                    SetMicrophone(_device);
                    Debug.Log($"[Voice] Active device \"{_device}\" is still valid.");
                }
            }
        }


        /// <summary>
        /// Drops any existing or in-progress connection first. It returns true as soon as a Steam
        /// ticket request has started, without waiting for the connection attempt; otherwise it
        /// returns ConnectUsingSettingsWithRegion's result.
        /// </summary>
        public bool Connect(string user, string room = null, string region = null, Action callback = null)
        {
            Debug.Log($"[Voice] Connect called user={user} room={room} region={region} State={Client.State}");

            if (Client != null)
            {
                if (Client.IsConnected || Client.State == ClientState.ConnectingToMasterServer || Client.State == ClientState.ConnectingToNameServer)
                {
                    Debug.Log($"[Voice] Already connected or connecting (State={Client.State}). Disconnecting first to ensure clean state.");
                    // Client.Disconnect reports DisconnectByClientLogic by default, which
                    // OnDisconnected ignores, so this does not start a reconnect.
                    Disconnect();
                }
            }

            // Stored before connecting so OnConnectedToMaster can find it; passing null clears any
            // earlier callback.
            _connectCallback = callback;

            if (PrimaryRecorder != null)
            {
                // The primary recorder is removed and registered again on every Connect.
                RemoveRecorder(PrimaryRecorder);
                AddRecorder(PrimaryRecorder);
            }

            if (!string.IsNullOrEmpty(room)) roomName = room;
            // An empty user keeps the existing Client.UserId; MakeUserId returns the name
            // unchanged.
            if (!string.IsNullOrEmpty(user)) Client.UserId = MakeUserId(user);

            Debug.Log($"[Voice] Connecting to room {roomName} with user id {Client.UserId} in region {region ?? "Best"}");

            if (!string.IsNullOrEmpty(region))
            {
                Debug.Log($"[Voice] Forcing connection to region: {region}");
            }
            else
            {
                Debug.Log("[Voice] Connecting using Best Region");
            }

            // Inizializza autenticazione Steam
            SteamController steamController;
            // Both ticket callbacks end in ConnectUsingSettingsWithRegion, so a connection is
            // tried with or without the ticket. An empty ticket connects without auth values.
            if (Service.Get(out steamController))
            {
                steamController.GetAuthTicket(
                    authTicket =>
                    {
                        if (!string.IsNullOrEmpty(authTicket))
                        {
                            Debug.Log("[Voice] Using Steam authentication");

                            // New AuthenticationValues replace any earlier ones, and the UserId is
                            // copied so the authenticated id matches Client.UserId.
                            Client.AuthValues = new AuthenticationValues();
                            Client.AuthValues.UserId = Client.UserId;
                            Client.AuthValues.AuthType = CustomAuthenticationType.Steam;
                            Client.AuthValues.AddAuthParameter("ticket", authTicket);
                        }
                        ConnectUsingSettingsWithRegion(region);
                    },
                    () =>
                    {
                        Debug.LogWarning("[Voice] Steam authentication failed, connecting without it");
                        ConnectUsingSettingsWithRegion(region);
                    });

                return true;
            }

            return ConnectUsingSettingsWithRegion(region);
        }

        /// <summary>
        /// An empty region uses the project settings and best-region selection. Otherwise the
        /// settings are copied into a new AppSettings with FixedRegion set, so the shared
        /// PhotonAppSettings instance is left unchanged.
        /// </summary>
        private bool ConnectUsingSettingsWithRegion(string region)
        {
            if (string.IsNullOrEmpty(region)) return ConnectUsingSettings(null);

            var defaultSettings = PhotonAppSettings.Instance.AppSettings;

            var modifiedSettings = new AppSettings();
            defaultSettings.CopyTo(modifiedSettings);
            modifiedSettings.FixedRegion = region;

            return ConnectUsingSettings(modifiedSettings);
        }

        public override bool ConnectUsingSettings(AppSettings overwriteSettings = null)
        {
            // Null falls back to the project's PhotonAppSettings, so callers can pass null for the
            // defaults.
            return base.ConnectUsingSettings(overwriteSettings ?? PhotonAppSettings.Instance.AppSettings);
        }

        /// <summary>
        /// Looks up the pawn for the remote actor in GameManager. If it is found, the new speaker
        /// is handed to the pawn's voice and centred on it. If not, it is kept in speakersByActorId
        /// for LinkSpeaker to attach later.
        /// </summary>
        protected override Speaker InstantiateSpeakerForRemoteVoice(int playerId, byte voiceId, object userData)
        {
            Speaker speaker;

            Pawn player = null;
            if (GameManager.Instance != null)
            {
                GameManager.Instance.playersByActorId.TryGetValue(playerId, out player);
            }

            if (player != null)
            {
                Debug.Log($"[Voice] [Speaker linked] Found player object for voice {playerId} - Creating speaker as child of player");

                speaker = InstantiateSpeakerPrefab(null, true);

                player.Voice.SetSpeaker(speaker);

                speaker.transform.localPosition = Vector3.zero;
            }
            else
            {
                Debug.LogWarning($"[Voice] Could not find player object for voice {playerId} - Spawning speaker at origin");

                // At most one orphan per actor is kept: an older one is destroyed before the new
                // speaker replaces it in the dictionary.
                if (speakersByActorId.TryGetValue(playerId, out var orphanSpeaker) && orphanSpeaker != null)
                {
                    Destroy(orphanSpeaker.gameObject);
                }

                speaker = InstantiateSpeakerPrefab(null, true);

                speakersByActorId[playerId] = speaker;
            }

            return speaker;
        }

        /// <summary>
        /// Attaches a waiting orphan speaker to the given pawn. It returns false when the pawn is
        /// null, when no orphan waits for actorId (for example, one already linked at creation), or
        /// when the stored speaker has been destroyed.
        /// </summary>
        public bool LinkSpeaker(Pawn playerManager, int actorId)
        {
            if (playerManager == null) return false;

            Debug.Log($"[Voice] Link Speaker {playerManager.name} {actorId}");


            if (speakersByActorId.TryGetValue(actorId, out var speaker))
            {
                // A destroyed Unity object compares equal to null, so a stale entry is dropped
                // instead of being attached.
                if (speaker == null)
                {
                    Debug.LogWarning($"[Voice] Speaker for actor {actorId} is null");
                    speakersByActorId.Remove(actorId);
                    return false;
                }

                Debug.Log($"[Voice] [Speaker linked] Link Speaker {playerManager.name} {actorId} - Setting parent and position");

                // worldPositionStays is false, so the speaker takes the pawn's space and is then
                // placed at its origin.
                speaker.transform.SetParent(playerManager.transform, false);
                speaker.transform.localPosition = Vector3.zero;

                playerManager.Voice.SetSpeaker(speaker);

                // Once removed, OnLeftRoom and OnPlayerLeftRoom no longer destroy this speaker.
                speakersByActorId.Remove(actorId);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Leaves the room before disconnecting, and does nothing when Client is not connected.
        /// </summary>
        public void Disconnect()
        {
            Debug.Log($"[Voice] Disconnect State={Client.State}");

            if (Client != null && Client.IsConnected)
            {
                if (Client.InRoom)
                {
                    Client.OpLeaveRoom(true);
                }

                // Stop connections
                Client.Disconnect();
            }
        }



        // Connection
        public void OnConnected()
        {
            Debug.Log($"[Voice] Connected to server");
        }

        public void OnRegionListReceived(RegionHandler regionHandler)
        {
            Debug.Log($"[Voice] Region list received");
        }

        /// <summary>
        /// Resets reconnect state, runs the pending Connect callback exactly once, and then always
        /// joins or creates roomName, including after a reconnect.
        /// </summary>
        public void OnConnectedToMaster()
        {
            Debug.Log($"[Voice] Connected to master server in region {Client.CloudRegion}");
            OnRegionSelected?.Invoke(Client.CloudRegion);

            _reconnectAttempts = 0;
            _isReconnecting = false;

            // Callback per connessione
            if (_connectCallback != null)
            {
                _connectCallback.Invoke();
                _connectCallback = null;
            }

            TryJoinOrCreateRoom();
        }

        /// <summary>
        /// Causes raised by this code or by quitting are ignored, and authentication failures stop
        /// here. Every other cause starts TryReconnect.
        /// </summary>
        public void OnDisconnected(DisconnectCause cause)
        {
            // Ignore intentional disconnects
            if (cause == DisconnectCause.None ||
                cause == DisconnectCause.DisconnectByClientLogic ||
                cause == DisconnectCause.ApplicationQuit)
            {
                return;
            }

            Debug.LogError($"[Voice] Disconnected: {cause}");

            // Check if it's an authentication failure
            if (cause == DisconnectCause.CustomAuthenticationFailed ||
                cause == DisconnectCause.InvalidAuthentication ||
                cause == DisconnectCause.AuthenticationTicketExpired)
            {
                Debug.LogError("[Voice] Authentication failure detected. Reconnection aborted.");
                return;
            }

            TryReconnect();
        }

        public void OnCustomAuthenticationResponse(Dictionary<string, object> data)
        {
            Debug.Log($"[Voice] Custom authentication response received");

            // Cleanup ticket after interaction
            SteamController steamController;
            // The Steam ticket is disposed once the server has answered, here on success and in
            // OnCustomAuthenticationFailed on failure.
            if (Service.Get(out steamController))
            {
                steamController.DisposeAuthTicket();
            }
        }

        public void OnCustomAuthenticationFailed(string debugMessage)
        {
            Debug.LogError($"[Voice] Custom authentication failed: {debugMessage}");

            // Cleanup ticket after interaction
            SteamController steamController;
            if (Service.Get(out steamController))
            {
                steamController.DisposeAuthTicket();
            }
        }

        public void OnFriendListUpdate(List<FriendInfo> friendList)
        {
            Debug.Log($"[Voice] Friend list updated: {friendList.Count} friends");
        }



        // Rooms
        public void OnCreatedRoom()
        {
            Debug.Log("[Voice] Room created");
        }

        public void OnCreateRoomFailed(short returnCode, string message)
        {
            Debug.LogError($"[Voice] Create room \"{roomName}\" failed: {message} with code {returnCode}");
        }

        /// <summary>
        /// Logs every player's UserId, which is visible because rooms are created with
        /// PublishUserId, then raises OnLocalConnected.
        /// </summary>
        public void OnJoinedRoom()
        {
            string userId = Client.LocalPlayer.UserId;
            Debug.Log($"[Voice] Joined room \"{roomName}\" with user id {userId}");

            foreach (var player in Client.CurrentRoom.Players.Values)
            {
                string otherUserId = player.UserId;
                Debug.Log($"[Voice] Player in room: {player.NickName} (ID: {otherUserId})");
            }

            OnLocalConnected?.Invoke(userId, Client.LocalPlayer.ActorNumber);
        }

        public void OnJoinRoomFailed(short returnCode, string message)
        {
            Debug.LogError($"[Voice] Join room \"{roomName}\" failed: {message} ({returnCode})");

            // Only three codes are retried: an existing session under the same UserId tries a
            // rejoin, and a missing room or actor falls back to join-or-create. Any other code
            // leaves the client out of a room.
            switch (returnCode)
            {
                case ErrorCode.JoinFailedPeerAlreadyJoined:
                    Debug.Log("[Voice] Already joined under same UserId, trying Rejoin.");
                    TryRejoinRoom();
                    break;
                case ErrorCode.JoinFailedWithRejoinerNotFound:
                case ErrorCode.GameDoesNotExist:
                    Debug.Log("[Voice] Room or actor not found. Joining fresh room.");
                    TryJoinOrCreateRoom();
                    break;
                default:
                    Debug.LogWarning($"[Voice] Unhandled join fail code: {returnCode}. Not retrying join.");
                    break;
            }
        }

        private void TryRejoinRoom()
        {
            // False means the rejoin request was not sent, so join-or-create is tried at once.
            if (!Client.OpRejoinRoom(roomName))
            {
                Debug.LogWarning("[Voice] Immediate Rejoin failed. Falling back to JoinOrCreate.");
                TryJoinOrCreateRoom();
            }
        }

        private void TryJoinOrCreateRoom()
        {
            // PublishUserId lets other clients read each player's UserId, which
            // OnPlayerEnteredRoom and OnPlayerLeftRoom pass to listeners.
            EnterRoomParams roomParams = new EnterRoomParams()
            {
                RoomName = roomName,
                RoomOptions = new RoomOptions()
                {
                    PublishUserId = true
                }
            };
            Client.OpJoinOrCreateRoom(roomParams);
        }

        public void OnJoinRandomFailed(short returnCode, string message)
        {
            Debug.LogError($"[Voice] Join random room \"{roomName}\" failed: {message} with code {returnCode}");
        }

        /// <summary>
        /// Destroys only the unlinked speakers in the dictionary; speakers already given to pawns
        /// are not touched here.
        /// </summary>
        public void OnLeftRoom()
        {
            Debug.Log($"[Voice] Left room \"{roomName}\" with user id {Client.LocalPlayer.UserId}");

            foreach (Speaker speaker in speakersByActorId.Values)
            {
                if (speaker != null)
                {
                    Destroy(speaker.gameObject);
                }
            }
            speakersByActorId.Clear();

            OnLocalDisconnected?.Invoke();
        }

        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            string userId = newPlayer.UserId;
            Debug.Log($"[Voice] Player entered room {newPlayer.ActorNumber} {newPlayer.NickName} {userId}");

            OnRemoteConnected?.Invoke(userId);
        }

        public void OnPlayerLeftRoom(Player otherPlayer)
        {
            string userId = otherPlayer.UserId;
            Debug.Log($"[Voice] Player left room: {otherPlayer.NickName} (ID: {userId})");

            // Only an unlinked speaker for the leaving actor is destroyed here.
            if (speakersByActorId.TryGetValue(otherPlayer.ActorNumber, out var speaker))
            {
                if (speaker != null) Destroy(speaker.gameObject);
                speakersByActorId.Remove(otherPlayer.ActorNumber);
            }

            OnRemoteDisconnected?.Invoke(userId);
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            Debug.Log("[Voice] Room properties updated");
        }

        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
            Debug.Log("[Voice] Player properties updated");
        }

        public void OnMasterClientSwitched(Player newMasterClient)
        {
            Debug.Log("[Voice] Master client switched");
        }



        // Reconnect
        private void TryReconnect()
        {
            if (_isReconnecting) return;

            StartCoroutine(ReconnectRoutine());
        }

        /// <summary>
        /// Tries at most 10 Connect calls, waiting Mathf.Min(10, attempts + 1) scaled seconds after
        /// each loop pass. Ten attempts wait 2, 3, …, 10 and 10 seconds, about 64 seconds in all.
        /// If still not connected, it raises OnLocalDisconnected.
        /// </summary>
        private IEnumerator ReconnectRoutine()
        {
            _isReconnecting = true;
            _reconnectAttempts = 0;

            while (!Client.IsConnected && _reconnectAttempts < 10)
            {
                // While a master-server connection is in progress, no new attempt is made or
                // counted, but the wait still runs.
                if (Client.State != ClientState.ConnectingToMasterServer)
                {
                    _reconnectAttempts++;
                    Debug.Log($"[Voice] Attempting to reconnect... Attempt {_reconnectAttempts}");

                    // Reuses the current UserId, room and the last cloud region, so a retry
                    // targets the same region it left.
                    Connect(Client.UserId, roomName, Client.CloudRegion, _connectCallback);
                }

                // Wait before retrying (slow backoff up to 10s)
                yield return new WaitForSeconds(Mathf.Min(10, _reconnectAttempts + 1));
            }

            if (!Client.IsConnected)
            {
                Debug.LogError("[Voice] Failed to reconnect after several attempts.");
                OnLocalDisconnected?.Invoke();
            }

            _isReconnecting = false;
        }

        private static string MakeUserId(string user)
        {
            return user;
        }



        public List<string> GetKeyPhrases()
        {
            return _voskSpeechToText.KeyPhrases;
        }

        #region Vosk Localisation

        /// <summary>
        /// Builds a new list on every read, leaving out optional entries until they are unlocked,
        /// so its indexes can differ from those of _voskLocalisations.
        /// </summary>
        public List<VoskLocalisation> VoskLocalisations => _voskLocalisations.Where(l => !l.IsOptional || IsAllOptionalLocalisationsUnlocked()).ToList();

        public bool IsAllOptionalLocalisationsUnlocked() => PlayerPrefs.GetInt(VOSK_ALL_UNLOCKED_KEY, 0) == 1;

        /// <summary>
        /// Persists the flag immediately, then reloads so listeners get OnLocalisationsChanged; a
        /// second call returns early.
        /// </summary>
        public void UnlockAllOptionalLocalisations()
        {
            if (IsAllOptionalLocalisationsUnlocked()) return;
            
            PlayerPrefs.SetInt(VOSK_ALL_UNLOCKED_KEY, 1);
            PlayerPrefs.Save();
            
            ReloadLocalisation();
            Debug.Log("[Voice] Unlocked all optional Vosk localisations.");
        }

        public VoskLocalisation CurrentVoskLocalisation => _currentVoskLocalisation;

        /// <summary>
        /// Rebuilds every translator from its text file, then picks the current localisation. The
        /// saved preference is tried first by Name, then by Language text; after that the system
        /// language is tried, and the default is used last.
        /// </summary>
        private void LoadLocalisationData()
        {
            _voskTranslators = new List<VoskTranslator>();

            for (int i = 0; i < _voskLocalisations.Length; i++)
            {
                var localisation = _voskLocalisations[i];
                string filePath = GetLocalisationFilePath(localisation);

                Dictionary<string, string[]> commands = new Dictionary<string, string[]>();
                HashSet<string> allPhrasesSet = new HashSet<string>();

                if (File.Exists(filePath))
                {
                    string[] lines = File.ReadAllLines(filePath);
                    foreach (string line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        // Split by " :: "
                        int separatorIndex = line.IndexOf(" :: ", StringComparison.Ordinal);
                        if (separatorIndex != -1)
                        {
                            string key = line.Substring(0, separatorIndex).Trim();
                            // Text after the four-character " :: " separator is split on hyphens
                            // and spaces. For example, "jump :: go - up" stores key "jump" with
                            // words ["go", "up"].
                            string[] val = line.Substring(separatorIndex + 4).Trim().Split(new[] { '-', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim()).Where(w => !string.IsNullOrWhiteSpace(w)).ToArray();

                            // A repeated key overwrites the earlier line; lines without the
                            // separator are skipped.
                            commands[key] = val;

                            // Add to grammar
                            foreach (var word in val)
                            {
                                allPhrasesSet.Add(word);
                            }
                        }
                    }
                }
                else
                {
                    Debug.LogWarning($"[Voice] Localisation file not found: {filePath}. Localisation for {localisation.Language} will be empty.");
                }

                // A translator is added even for a missing or empty file, which keeps
                // _voskTranslators aligned with _voskLocalisations.
                var translator = new VoskTranslator(commands, allPhrasesSet.ToArray());
                _voskTranslators.Add(translator);

                // _defaultTranslator is set only when the default localisation is one of the array
                // entries.
                if (localisation == _defaultVoskLocalisation)
                    _defaultTranslator = translator;
            }

            string languagePref = PlayerPrefs.GetString("Settings_VoskLanguage");
            if (!string.IsNullOrEmpty(languagePref))
            {
                var localisations = _voskLocalisations.ToList();
                // A preference match is not filtered by IsOptional, so a saved optional
                // localisation is restored even while optional ones are locked.
                int index = localisations.FindIndex(l => l.Name == languagePref);
                if (index == -1)
                {
                    index = localisations.FindIndex(l => l.Language.ToString() == languagePref);
                }

                if (index != -1)
                {
                    _currentVoskTranslator = _voskTranslators[index];
                    _currentVoskLocalisation = _voskLocalisations[index];
                    return;
                }
            }

            SystemLanguage systemLanguage = Application.systemLanguage;
            string systemCulture = CultureInfo.CurrentCulture.Name;

            // Simplified Chinese is matched against ChineseTraditional entries.
            if (systemLanguage == SystemLanguage.ChineseSimplified)
            {
                systemLanguage = SystemLanguage.ChineseTraditional;
            }

            var locs = _voskLocalisations.ToList();
            // Entries matching both language and culture (for example Portuguese with "pt-BR") are
            // preferred over any non-optional entry for that language.
            var matchingIndex = locs.FindIndex(l => l.Language == systemLanguage && l.CultureCode == systemCulture && !l.IsOptional);
            if (matchingIndex == -1)
                matchingIndex = locs.FindIndex(l => l.Language == systemLanguage && !l.IsOptional);

            // When the system language equals the default's language, the default is used even if
            // a culture-specific entry exists.
            if (systemLanguage != _defaultVoskLocalisation.Language && matchingIndex != -1)
            {
                _currentVoskTranslator = _voskTranslators[matchingIndex];
                _currentVoskLocalisation = _voskLocalisations[matchingIndex];
            }
            else
            {
                _currentVoskTranslator = _defaultTranslator;
                _currentVoskLocalisation = _defaultVoskLocalisation;
            }
        }

        /// <summary>
        /// Files are parsed again from disk, then SetLanguage restarts Vosk for the current
        /// language and listeners are told the list may have changed.
        /// </summary>
        public void ReloadLocalisation()
        {
            LoadLocalisationData();
            SetLanguage(_currentVoskLocalisation.Language);
            OnLocalisationsChanged?.Invoke();
        }

        public event Action<SystemLanguage> OnLanguageChanged;
        public event Action OnLocalisationsChanged;

        /// <summary>
        /// With an index, the index refers to the filtered VoskLocalisations list, and an
        /// out-of-range index keeps the current choice. Without one, the saved Name wins; otherwise
        /// the language is matched by culture, then by non-optional entries, then by any entry, and
        /// finally the default is used.
        /// </summary>
        public void SetLanguage(SystemLanguage language, int index = -1)
        {
            if (index != -1)
            {
                var locs = VoskLocalisations;
                if (index >= 0 && index < locs.Count)
                {
                    _currentVoskLocalisation = locs[index];

                    // Maps the filtered entry back to its position in the full array, because
                    // translators are stored in full-array order.
                    int originalIndex = Array.IndexOf(_voskLocalisations, _currentVoskLocalisation);
                    _currentVoskTranslator = _voskTranslators[originalIndex];
                }
            }
            else
            {
                string languagePref = PlayerPrefs.GetString("Settings_VoskLanguage");
                int voskIndex = _voskLocalisations.ToList().FindIndex(l => l.Name == languagePref);
                if (voskIndex == -1)
                {
                    string systemCulture = CultureInfo.CurrentCulture.Name;
                    voskIndex = _voskLocalisations.ToList().FindIndex(l => l.Language == language && l.CultureCode == systemCulture && !l.IsOptional);
                    if (voskIndex == -1)
                        voskIndex = _voskLocalisations.ToList().FindIndex(l => l.Language == language && !l.IsOptional);
                    if (voskIndex == -1)
                        voskIndex = _voskLocalisations.ToList().FindIndex(l => l.Language == language);
                }

                if (voskIndex != -1)
                {
                    _currentVoskLocalisation = _voskLocalisations[voskIndex];
                    _currentVoskTranslator = _voskTranslators[voskIndex];
                }
                else
                {
                    _currentVoskLocalisation = _defaultVoskLocalisation;
                    _currentVoskTranslator = _defaultTranslator;
                }
            }
            // The choice is written to PlayerPrefs but not flushed with PlayerPrefs.Save here.
            PlayerPrefs.SetString("Settings_VoskLanguage", _currentVoskLocalisation.Name);

            List<string> grammar = _currentVoskTranslator.Grammar.ToList();
            string modelPath = _currentVoskLocalisation.ModelPath;

            // Vosk restarts with the chosen grammar and model on every call, even when the
            // language has not changed.
            _voskSpeechToText.StartVosk(grammar, modelPath);

            // The event carries the language argument as passed in, which on the index path may
            // differ from the chosen entry's Language.
            OnLanguageChanged?.Invoke(language);
        }

        public bool TryGetVoiceCommand(string key, out string[] command)
        {
            // Looks up the key only in the current translator, with no fallback to the default.
            return _currentVoskTranslator.TryTranslate(key, out command);
        }

        private static string GetLocalisationDirectory()
        {
            return Path.Combine(Application.streamingAssetsPath, "Vosk", "Localisation");
        }

        /// <summary>
        /// An empty Filename uses the lower-case language name (English gives "english.txt"). A
        /// name without ".txt" gets it appended ("fr_custom" gives "fr_custom.txt"), and "de.TXT"
        /// is kept as given.
        /// </summary>
        private static string GetLocalisationFilePath(VoskLocalisation localisation)
        {
            string filename = localisation.Filename;
            if (string.IsNullOrEmpty(filename))
            {
                filename = localisation.Language.ToString().ToLowerInvariant() + ".txt";
            }
            else if (!filename.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                filename += ".txt";
            }

            return Path.Combine(GetLocalisationDirectory(), filename);
        }



        #endregion
    }
}
