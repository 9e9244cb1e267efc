/*
 * Wraps Steamworks behind one flag, and most calls check it, returning empty, zero, false or -1,
 * or doing nothing, until Initialise has succeeded. Steam answers through callbacks registered in
 * Initialise and run inside Service. Lobby joins, auth tickets and auth sessions wait in lists and
 * dictionaries keyed by lobby or user id, so each answer reaches the caller that asked. One id
 * field holds the current lobby and is updated by creation, entry, leaving and kicks. Dispose
 * cancels the ticket, leaves the lobby, drops the callbacks and shuts Steam down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Steamworks;
using UnityEngine;

namespace BAP.Steam
{
    // The game's one door to Steam: sign-in, rich presence, overlays, the lobby the player is in
    // (create, join, data, members, kicks) and auth session tickets. Service must run every frame so
    // Steam's callbacks arrive.
    public class SteamManager
    {
        /// <summary>
        /// Matched exactly against space-separated tokens, and the token after it must be the lobby
        /// id.
        /// </summary>
        private const string ConnectLobbyArgument = "+connect_lobby";
        /// <summary>
        /// Lobby chat text made of this prefix and a decimal Steam id is read as a kick order.
        /// </summary>
        private const string KickMessagePrefix = "KICK:";
        /// <summary>
        /// Lobby data key GetLobbyType reads when this client did not create the lobby; the value
        /// is parsed as a decimal ELobbyType number.
        /// </summary>
        private const string LobbyTypeKey = "lobby_type";
        private const int MaxLaunchCommandLength = 1024;
        /// <summary>
        /// GetAuthSessionTicket reports the real length, and only that many bytes are kept.
        /// </summary>
        private const int MaxAuthTicketLength = 1024;
        private const int MaxChatMessageLength = 4096;

        /// <summary>
        /// Set only by a successful SteamAPI.Init and cleared by Dispose, so Steam is not touched
        /// before start-up or after shutdown.
        /// </summary>
        private bool _initialised;
        /// <summary>
        /// Nil outside a lobby, and InLobby tests its validity.
        /// </summary>
        private CSteamID _lobbyId = CSteamID.Nil;
        /// <summary>
        /// The ELobbyType number given to CreateLobby for the lobby this client made, or -1 when
        /// the current lobby was joined or there is none.
        /// </summary>
        private int _createdLobbyType = -1;
        /// <summary>
        /// Target for lobby entries that have no pending JoinLobby callback.
        /// </summary>
        private Action<ulong> _joinLobbyAction;
        /// <summary>
        /// JoinLobby callbacks keyed by lobby id. OnLobbyEnter removes each one whether entry
        /// succeeded or not, and a second JoinLobby for the same id replaces the first callback.
        /// </summary>
        private readonly Dictionary<ulong, Action<ulong>> _pendingJoins = new Dictionary<ulong, Action<ulong>>();

        /// <summary>
        /// Invalid means no ticket has been requested, or it was cancelled or failed.
        /// </summary>
        private HAuthTicket _authTicket = HAuthTicket.Invalid;
        /// <summary>
        /// Copied out as soon as Steam issues the handle, before Steam confirms the ticket.
        /// </summary>
        private byte[] _authTicketData;
        /// <summary>
        /// Callers waiting for Steam's ticket response; each gets the bytes on success or null on
        /// failure.
        /// </summary>
        private readonly List<Action<byte[]>> _pendingTicketRequests = new List<Action<byte[]>>();
        /// <summary>
        /// BeginAuthSession callbacks keyed by the remote user's id, one per user.
        /// </summary>
        private readonly Dictionary<ulong, Action<int>> _pendingAuthSessions = new Dictionary<ulong, Action<int>>();

        /// <summary>
        /// Kept for the session's lifetime; Dispose disposes them, which unregisters them from
        /// Steam.
        /// </summary>
        private Callback<LobbyEnter_t> _lobbyEnterCallback;
        private Callback<GameLobbyJoinRequested_t> _joinRequestedCallback;
        private Callback<LobbyChatMsg_t> _lobbyChatCallback;
        private Callback<GetAuthSessionTicketResponse_t> _ticketResponseCallback;
        private Callback<ValidateAuthTicketResponse_t> _validateTicketCallback;
        /// <summary>
        /// One CallResult is reused for every CreateLobby, so a new Set replaces any handler still
        /// waiting and only the latest creation is answered.
        /// </summary>
        private CallResult<LobbyCreated_t> _lobbyCreatedResult;

        /// <summary>
        /// Filled once by Initialise, and null from Steam becomes empty.
        /// </summary>
        public string LaunchCommand { get; private set; } = string.Empty;
        public bool IsInitialised => _initialised;
        public bool InLobby => _lobbyId.IsValid();

        public bool Initialise()
        {
            // A second call after success returns true without registering callbacks again.
            if (_initialised)
                return true;

            try
            {
                // An exception from Init is logged and treated as a failed start instead of
                // reaching the caller.
                _initialised = SteamAPI.Init();
            }
            catch (Exception exception)
            {
                Debug.LogError("[SteamManager] Steam failed to start: " + exception.Message);
                _initialised = false;
            }

            // A false return and an exception both end here; _initialised stays false, so a later
            // call can try again.
            if (!_initialised)
            {
                Debug.LogError("[SteamManager] Steam is not running or the user is not signed in");
                return false;
            }

            // The handlers run later, inside Service's RunCallbacks, on the thread that calls
            // Service.
            _lobbyEnterCallback = Callback<LobbyEnter_t>.Create(OnLobbyEnter);
            _joinRequestedCallback = Callback<GameLobbyJoinRequested_t>.Create(OnJoinRequested);
            _lobbyChatCallback = Callback<LobbyChatMsg_t>.Create(OnLobbyChatMessage);
            _ticketResponseCallback = Callback<GetAuthSessionTicketResponse_t>.Create(OnAuthTicketResponse);
            _validateTicketCallback = Callback<ValidateAuthTicketResponse_t>.Create(OnValidateAuthTicket);
            // Created without a handler; CreateLobby binds one to each API call.
            _lobbyCreatedResult = CallResult<LobbyCreated_t>.Create();

            SteamApps.GetLaunchCommandLine(out string launchCommand, MaxLaunchCommandLength);
            LaunchCommand = launchCommand ?? string.Empty;

            Debug.Log($"[SteamManager] Signed in as {GetSteamName()}");
            return true;
        }

        /// <summary>
        /// Steam holds callbacks and call results until RunCallbacks, so without this no lobby,
        /// chat, ticket or validation handler runs.
        /// </summary>
        public void Service()
        {
            if (_initialised)
                SteamAPI.RunCallbacks();
        }

        public void Dispose()
        {
            if (!_initialised)
                return;

            // The ticket is cancelled and the lobby left while the API is still up, because both
            // need it before Shutdown. Waiting ticket callers get null.
            DisposeAuthTicket();
            LeaveLobby();

            _lobbyEnterCallback?.Dispose();
            _joinRequestedCallback?.Dispose();
            _lobbyChatCallback?.Dispose();
            _ticketResponseCallback?.Dispose();
            _validateTicketCallback?.Dispose();
            _lobbyCreatedResult?.Dispose();

            // Waiting join and session callbacks are dropped without being called.
            _pendingJoins.Clear();
            _pendingAuthSessions.Clear();
            _joinLobbyAction = null;

            // _initialised resets last, so Initialise can start Steam again.
            SteamAPI.Shutdown();
            _initialised = false;
        }

        #region User

        public string GetSteamName()
        {
            return _initialised ? SteamFriends.GetPersonaName() : string.Empty;
        }

        public bool TryGetSteamId(out ulong steamId)
        {
            if (!_initialised)
            {
                steamId = 0;
                return false;
            }

            steamId = SteamUser.GetSteamID().m_SteamID;
            // False also when Steam reports the nil id 0.
            return steamId != 0;
        }

        public bool IsFriend(ulong steamId)
        {
            // Only immediate friends count.
            return _initialised && SteamFriends.HasFriend(new CSteamID(steamId), EFriendFlags.k_EFriendFlagImmediate);
        }

        public void SetStatus(string statusToken)
        {
            // The token is prefixed with '#', so "InLobby" becomes "#InLobby" under steam_display.
            if (_initialised)
                SteamFriends.SetRichPresence("steam_display", "#" + statusToken);
        }

        public void OpenFriendsOverlay()
        {
            if (_initialised)
                SteamFriends.ActivateGameOverlay("friends");
        }

        public void OpenInviteOverlay()
        {
            // Does nothing outside a lobby, since the dialog is tied to the lobby id.
            if (_initialised && InLobby)
                SteamFriends.ActivateGameOverlayInviteDialog(_lobbyId);
        }

        // A "+connect_lobby <id>" in Steam's launch command line or in the process arguments.
        public bool TryGetConnectLobbyLaunchCommand(out ulong lobbyId)
        {
            // Steam's launch line wins, and the process arguments are tried only when it yields no
            // lobby.
            if (TryParseConnectLobby(LaunchCommand, out lobbyId))
                return true;

            // The arguments are rejoined with spaces so the same parser can scan them.
            return TryParseConnectLobby(string.Join(" ", Environment.GetCommandLineArgs()), out lobbyId);
        }

        private static bool TryParseConnectLobby(string commandLine, out ulong lobbyId)
        {
            lobbyId = 0;
            if (string.IsNullOrEmpty(commandLine))
                return false;

            // Empty entries are removed, so repeated spaces between the flag and the id are
            // tolerated.
            string[] parts = commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Stops one token short of the end, because the flag needs a token after it; a
            // trailing flag matches nothing.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                // NumberStyles.None allows only digits. The first flag with a number decides:
                // "+connect_lobby 0" returns false even if a later flag holds a valid id.
                if (parts[i] == ConnectLobbyArgument && ulong.TryParse(parts[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out lobbyId))
                    return lobbyId != 0;
            }

            return false;
        }

        #endregion

        #region Lobby

        // Called with the lobby id whenever the player enters a lobby they did not ask for by JoinLobby
        // (their own new lobby, or one they accepted an invite to).
        public void SetJoinLobbyAction(Action<ulong> action)
        {
            _joinLobbyAction = action;
        }

        public void ClearJoinLobbyAction()
        {
            _joinLobbyAction = null;
        }

        public void CreateLobby(int maxPlayers, int lobbyType, Action<ulong> onCreated)
        {
            if (!_initialised)
                return;

            // Any current lobby is left first, so if creation fails the player is in none.
            LeaveLobby();

            SteamAPICall_t call = SteamMatchmaking.CreateLobby((ELobbyType)lobbyType, maxPlayers);
            // The handler runs later inside Service. A failure is only logged, and onCreated is
            // not called.
            _lobbyCreatedResult.Set(call, (result, ioFailure) =>
            {
                if (ioFailure || result.m_eResult != EResult.k_EResultOK)
                {
                    Debug.LogError($"[SteamManager] Could not create lobby: {result.m_eResult}");
                    return;
                }

                _lobbyId = new CSteamID(result.m_ulSteamIDLobby);
                // This value survives the entry callback for the same lobby, because OnLobbyEnter
                // resets it only for a different id.
                _createdLobbyType = lobbyType;
                onCreated?.Invoke(result.m_ulSteamIDLobby);
            });
        }

        public void JoinLobby(ulong lobbyId, Action<ulong> onJoined)
        {
            if (!_initialised)
                return;

            // Rejoining the current lobby keeps it; any other lobby is left before the request.
            if (_lobbyId.m_SteamID != lobbyId)
                LeaveLobby();

            // Stored before the request so OnLobbyEnter can find it. It runs only if entry
            // succeeds.
            _pendingJoins[lobbyId] = onJoined;
            SteamMatchmaking.JoinLobby(new CSteamID(lobbyId));
        }

        public void LeaveLobby()
        {
            if (!_initialised || !InLobby)
                return;

            // The created type is dropped too, so GetLobbyType falls back to lobby data for the
            // next lobby.
            SteamMatchmaking.LeaveLobby(_lobbyId);
            _lobbyId = CSteamID.Nil;
            _createdLobbyType = -1;
        }

        /// <summary>
        /// Takes an explicit lobby id rather than the current one and skips the InLobby check.
        /// </summary>
        public void SetLobbyData(ulong lobbyId, string key, string value)
        {
            if (_initialised)
                SteamMatchmaking.SetLobbyData(new CSteamID(lobbyId), key, value);
        }

        public void RequestLobbyData()
        {
            if (_initialised && InLobby)
                SteamMatchmaking.RequestLobbyData(_lobbyId);
        }

        public bool TryGetLobbyData(string key, out string value)
        {
            // A missing key and an empty value both come back empty and give false.
            value = _initialised && InLobby ? SteamMatchmaking.GetLobbyData(_lobbyId, key) : string.Empty;
            return !string.IsNullOrEmpty(value);
        }

        public bool InviteFriendToLobby(ulong steamId)
        {
            return _initialised && InLobby && SteamMatchmaking.InviteUserToLobby(_lobbyId, new CSteamID(steamId));
        }

        public int GetLobbyMemberCount()
        {
            return _initialised && InLobby ? SteamMatchmaking.GetNumLobbyMembers(_lobbyId) : 0;
        }

        public bool IsUserInLobby(ulong steamId)
        {
            // The count is 0 before start-up or outside a lobby, so the loop reads no members
            // then.
            int count = GetLobbyMemberCount();
            for (int i = 0; i < count; i++)
            {
                if (SteamMatchmaking.GetLobbyMemberByIndex(_lobbyId, i).m_SteamID == steamId)
                    return true;
            }

            return false;
        }

        public bool IsLobbyOwner()
        {
            return _initialised && InLobby && SteamMatchmaking.GetLobbyOwner(_lobbyId) == SteamUser.GetSteamID();
        }

        // The lobby's type as Steam's ELobbyType number, or -1 outside a lobby.
        public int GetLobbyType()
        {
            if (!_initialised || !InLobby)
                return -1;

            // The creator's remembered type wins. Otherwise the stored value "1" gives 1, while a
            // missing or non-numeric value gives -1.
            if (_createdLobbyType >= 0)
                return _createdLobbyType;

            string stored = SteamMatchmaking.GetLobbyData(_lobbyId, LobbyTypeKey);
            return int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out int lobbyType) ? lobbyType : -1;
        }

        // The owner tells the member to leave through the lobby chat; the member's game leaves on reading it.
        public void RequestKickFromSteamLobby(ulong steamIdToKick)
        {
            if (!IsLobbyOwner())
            {
                Debug.LogWarning("[SteamManager] Only the lobby owner can kick");
                return;
            }

            // Sent as UTF-8 without a terminator, for example "KICK:42". Every member receives it,
            // and only the member whose id matches leaves.
            byte[] message = Encoding.UTF8.GetBytes(KickMessagePrefix + steamIdToKick.ToString(CultureInfo.InvariantCulture));
            SteamMatchmaking.SendLobbyChatMsg(_lobbyId, message, message.Length);
        }

        private void OnLobbyEnter(LobbyEnter_t result)
        {
            ulong lobbyId = result.m_ulSteamIDLobby;
            // Removed before the result is checked, so a failed entry does not leave it behind.
            _pendingJoins.TryGetValue(lobbyId, out Action<ulong> onJoined);
            _pendingJoins.Remove(lobbyId);

            // On failure neither callback runs and the lobby id is not changed here.
            if (result.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                Debug.LogError($"[SteamManager] Could not enter lobby {lobbyId}: {(EChatRoomEnterResponse)result.m_EChatRoomEnterResponse}");
                return;
            }

            // The created type belongs only to the lobby this client made, so entering another
            // lobby clears it.
            if (_lobbyId.m_SteamID != lobbyId)
                _createdLobbyType = -1;

            _lobbyId = new CSteamID(lobbyId);
            Debug.Log($"[SteamManager] Entered lobby {lobbyId}");

            // Exactly one of the two is called for each successful entry, and a pending JoinLobby
            // callback takes precedence.
            if (onJoined != null)
                onJoined(lobbyId);
            else
                _joinLobbyAction?.Invoke(lobbyId);
        }

        private void OnJoinRequested(GameLobbyJoinRequested_t request)
        {
            ulong lobbyId = request.m_steamIDLobby.m_SteamID;
            // An invite to the lobby already held is ignored.
            if (_lobbyId.m_SteamID == lobbyId)
                return;

            // Joined without a pending callback, so OnLobbyEnter reports this through the
            // join-lobby action.
            LeaveLobby();
            SteamMatchmaking.JoinLobby(request.m_steamIDLobby);
        }

        private void OnLobbyChatMessage(LobbyChatMsg_t message)
        {
            // Messages from any other lobby are ignored.
            if (!InLobby || message.m_ulSteamIDLobby != _lobbyId.m_SteamID)
                return;

            byte[] buffer = new byte[MaxChatMessageLength];
            int length = SteamMatchmaking.GetLobbyChatEntry(_lobbyId, (int)message.m_iChatID, out CSteamID sender, buffer, buffer.Length, out _);
            // Empty reads are dropped, and only messages sent by the current owner are considered.
            if (length <= 0 || sender != SteamMatchmaking.GetLobbyOwner(_lobbyId))
                return;

            string text = Encoding.UTF8.GetString(buffer, 0, length);
            if (!text.StartsWith(KickMessagePrefix, StringComparison.Ordinal))
                return;

            // The text after the prefix must be plain digits equal to the local user's id.
            if (ulong.TryParse(text.Substring(KickMessagePrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out ulong kicked)
                && kicked == SteamUser.GetSteamID().m_SteamID)
            {
                Debug.Log("[SteamManager] Kicked from the lobby by its owner");
                LeaveLobby();
            }
        }

        #endregion

        #region Auth

        /// <summary>
        /// Gives success the ticket as hex, or calls failure when no ticket could be had.
        /// </summary>
        public void GetAuthTicket(Action<string> success, Action failure)
        {
            RequestAuthTicket(ticket =>
            {
                if (ticket == null)
                    failure?.Invoke();
                else
                    success?.Invoke(ToHex(ticket));
            });
        }

        /// <summary>
        /// The task ends with the bytes or null, never an exception, and completes inside Service
        /// once Steam answers.
        /// </summary>
        public Task<byte[]> GetAuthTicket()
        {
            TaskCompletionSource<byte[]> completion = new TaskCompletionSource<byte[]>();
            RequestAuthTicket(ticket => completion.TrySetResult(ticket));
            return completion.Task;
        }

        public void DisposeAuthTicket()
        {
            if (_authTicket != HAuthTicket.Invalid)
            {
                // Cancelling tells Steam the ticket is no longer valid.
                SteamUser.CancelAuthTicket(_authTicket);
                _authTicket = HAuthTicket.Invalid;
            }

            _authTicketData = null;
            // Waiting callers get null, so none is left hanging.
            FailPendingTicketRequests();
        }

        // Calls back with the ticket's response code: 0 when Steam accepts the ticket.
        public void BeginAuthSession(byte[] ticketData, ulong steamId, Action<int> callback)
        {
            // Refused at once with AuthTicketInvalid through the callback instead of being waited
            // on.
            if (!_initialised || ticketData == null)
            {
                callback?.Invoke((int)EAuthSessionResponse.k_EAuthSessionResponseAuthTicketInvalid);
                return;
            }

            // Stored before the call so the validation callback can find it.
            _pendingAuthSessions[steamId] = callback;
            EBeginAuthSessionResult result = SteamUser.BeginAuthSession(ticketData, ticketData.Length, new CSteamID(steamId));
            // A refusal at the call takes the callback back out and reports AuthTicketInvalid;
            // Steam's own result is only logged.
            if (result != EBeginAuthSessionResult.k_EBeginAuthSessionResultOK)
            {
                _pendingAuthSessions.Remove(steamId);
                Debug.LogWarning($"[SteamManager] Auth session for {steamId} refused: {result}");
                callback?.Invoke((int)EAuthSessionResponse.k_EAuthSessionResponseAuthTicketInvalid);
            }
        }

        public void EndAuthSession(ulong steamId)
        {
            // Removed first, so a late validation result for this user is ignored.
            _pendingAuthSessions.Remove(steamId);
            if (_initialised)
                SteamUser.EndAuthSession(new CSteamID(steamId));
        }

        private void RequestAuthTicket(Action<byte[]> onTicket)
        {
            if (!_initialised)
            {
                onTicket(null);
                return;
            }

            // Cached bytes are served at once only when nobody is waiting, meaning Steam has
            // confirmed the ticket. Otherwise the caller queues.
            if (_authTicketData != null && _pendingTicketRequests.Count == 0)
            {
                onTicket(_authTicketData);
                return;
            }

            // Queued first, so a failure below also reaches this caller.
            _pendingTicketRequests.Add(onTicket);
            // A ticket already issued and awaiting Steam's response covers this caller too.
            if (_authTicket != HAuthTicket.Invalid)
                return;

            byte[] buffer = new byte[MaxAuthTicketLength];
            SteamNetworkingIdentity identity = new SteamNetworkingIdentity();
            HAuthTicket ticket = SteamUser.GetAuthSessionTicket(buffer, buffer.Length, out uint length, ref identity);
            // A zero handle or zero length fails every queued caller with null. The handle stays
            // Invalid, so the next request asks again.
            if (ticket == HAuthTicket.Invalid || length == 0)
            {
                Debug.LogError("[SteamManager] Steam gave no auth ticket");
                FailPendingTicketRequests();
                return;
            }

            _authTicket = ticket;
            _authTicketData = new byte[length];
            // A 240-byte ticket in the 1024-byte buffer becomes a 240-byte array.
            Array.Copy(buffer, _authTicketData, length);
        }

        private void OnAuthTicketResponse(GetAuthSessionTicketResponse_t response)
        {
            // Responses for earlier or cancelled tickets are ignored.
            if (response.m_hAuthTicket != _authTicket)
                return;

            if (response.m_eResult != EResult.k_EResultOK)
            {
                Debug.LogError($"[SteamManager] Auth ticket failed: {response.m_eResult}");
                // A failed ticket is cancelled and forgotten, so the next request asks Steam for a
                // new one.
                SteamUser.CancelAuthTicket(_authTicket);
                _authTicket = HAuthTicket.Invalid;
                _authTicketData = null;
                FailPendingTicketRequests();
                return;
            }

            // Copied and cleared before the calls, so a callback that asks again is served from
            // the cache instead of joining this list mid-loop.
            Action<byte[]>[] requests = _pendingTicketRequests.ToArray();
            _pendingTicketRequests.Clear();
            foreach (Action<byte[]> request in requests)
                request(_authTicketData);
        }

        private void OnValidateAuthTicket(ValidateAuthTicketResponse_t response)
        {
            ulong steamId = response.m_SteamID.m_SteamID;
            if (!_pendingAuthSessions.TryGetValue(steamId, out Action<int> callback))
                return;

            // Removed before the call, so each session callback fires at most once.
            _pendingAuthSessions.Remove(steamId);
            callback?.Invoke((int)response.m_eAuthSessionResponse);
        }

        private void FailPendingTicketRequests()
        {
            // Snapshot and clear first, so a callback that asks again starts a fresh request.
            Action<byte[]>[] requests = _pendingTicketRequests.ToArray();
            _pendingTicketRequests.Clear();
            foreach (Action<byte[]> request in requests)
                request(null);
        }

        private static string ToHex(byte[] data)
        {
            // Each byte becomes two lowercase hex digits, so bytes 0x0A and 0xFF give "0aff".
            StringBuilder builder = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        #endregion
    }
}
