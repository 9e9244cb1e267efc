// Stand-in for Steamworks.NET's lobby interface (SteamMatchmaking): lobbies are kept in this process with their
// type, size, owner, members, data and chat; results and updates arrive through SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        private const ulong LobbyIdBase = 109775240000000000UL;

        private static readonly Dictionary<ulong, Lobby> _lobbies = new Dictionary<ulong, Lobby>();
        private static ulong _nextLobby = 1;

        private sealed class Lobby
        {
            public ELobbyType Type;
            public int MaxMembers;
            public CSteamID Owner;
            public readonly List<CSteamID> Members = new List<CSteamID>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly List<(CSteamID sender, byte[] body)> Chat = new List<(CSteamID, byte[])>();
        }

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            if (!SteamAPI.IsInitialised || cMaxMembers < 1 || cMaxMembers > 250)
            {
                return SteamDispatcher.Call(new LobbyCreated_t { m_eResult = EResult.k_EResultFail });
            }

            ulong id = AddLobby(SteamAPI.LocalUser, eLobbyType, cMaxMembers, Array.Empty<string>());

            SteamAPICall_t call = SteamDispatcher.Call(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
            SteamDispatcher.Post(EnterResult(id, EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess));
            return call;
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            ulong id = steamIDLobby.m_SteamID;
            EChatRoomEnterResponse response;

            if (!_lobbies.TryGetValue(id, out Lobby lobby))
            {
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            }
            else if (lobby.Members.Contains(SteamAPI.LocalUser))
            {
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            }
            else if (lobby.Members.Count >= lobby.MaxMembers)
            {
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
            }
            else
            {
                lobby.Members.Add(SteamAPI.LocalUser);
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                PostMemberChange(id, SteamAPI.LocalUser, EChatMemberStateChange.k_EChatMemberStateChangeEntered);
            }

            LobbyEnter_t result = EnterResult(id, response);
            SteamDispatcher.Post(result);
            return SteamDispatcher.Call(result);
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            ulong id = steamIDLobby.m_SteamID;
            if (!_lobbies.TryGetValue(id, out Lobby lobby) || !lobby.Members.Remove(SteamAPI.LocalUser))
            {
                return;
            }

            if (lobby.Members.Count == 0)
            {
                _lobbies.Remove(id);
                return;
            }

            if (lobby.Owner == SteamAPI.LocalUser)
            {
                lobby.Owner = lobby.Members[0];
            }

            PostMemberChange(id, SteamAPI.LocalUser, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
        }

        public static bool InviteUserToLobby(CSteamID steamIDLobby, CSteamID steamIDInvitee)
        {
            // This stub only reports whether the local user is in the lobby and the invitee id is
            // nonzero. It sends nothing and posts no callback for the invitee, unlike Steam, which
            // delivers an invite that user can accept.
            return IsMember(steamIDLobby.m_SteamID, SteamAPI.LocalUser) && steamIDInvitee.IsValid();
        }

        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
        {
            return IsMember(steamIDLobby.m_SteamID, SteamAPI.LocalUser) ? _lobbies[steamIDLobby.m_SteamID].Members.Count : 0;
        }

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            if (!IsMember(steamIDLobby.m_SteamID, SteamAPI.LocalUser))
            {
                return CSteamID.Nil;
            }

            List<CSteamID> members = _lobbies[steamIDLobby.m_SteamID].Members;
            return iMember >= 0 && iMember < members.Count ? members[iMember] : CSteamID.Nil;
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            // This stub returns the owner to anyone, even when the local user is not a member.
            // Steam returns a nil id unless the caller is in the lobby.
            return _lobbies.TryGetValue(steamIDLobby.m_SteamID, out Lobby lobby) ? lobby.Owner : CSteamID.Nil;
        }

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            if (!IsOwner(steamIDLobby.m_SteamID) || string.IsNullOrEmpty(pchKey))
            {
                return false;
            }

            _lobbies[steamIDLobby.m_SteamID].Data[pchKey] = pchValue ?? string.Empty;
            SteamDispatcher.Post(new LobbyDataUpdate_t
            {
                m_ulSteamIDLobby = steamIDLobby.m_SteamID,
                m_ulSteamIDMember = steamIDLobby.m_SteamID,
                m_bSuccess = 1
            });
            return true;
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            if (pchKey == null || !_lobbies.TryGetValue(steamIDLobby.m_SteamID, out Lobby lobby))
            {
                return string.Empty;
            }

            return lobby.Data.TryGetValue(pchKey, out string value) ? value : string.Empty;
        }

        public static bool RequestLobbyData(CSteamID steamIDLobby)
        {
            bool exists = _lobbies.ContainsKey(steamIDLobby.m_SteamID);
            SteamDispatcher.Post(new LobbyDataUpdate_t
            {
                m_ulSteamIDLobby = steamIDLobby.m_SteamID,
                m_ulSteamIDMember = steamIDLobby.m_SteamID,
                m_bSuccess = (byte)(exists ? 1 : 0)
            });
            return steamIDLobby.IsValid();
        }

        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody)
        {
            ulong id = steamIDLobby.m_SteamID;
            // No size cap is checked here, so any length up to the buffer is accepted, unlike
            // Steam, which refuses a lobby chat message over 4 KB.
            if (!IsMember(id, SteamAPI.LocalUser) || pvMsgBody == null || cubMsgBody < 0 || cubMsgBody > pvMsgBody.Length)
            {
                return false;
            }

            List<(CSteamID sender, byte[] body)> chat = _lobbies[id].Chat;
            chat.Add((SteamAPI.LocalUser, pvMsgBody.Take(cubMsgBody).ToArray()));
            SteamDispatcher.Post(new LobbyChatMsg_t
            {
                m_ulSteamIDLobby = id,
                m_ulSteamIDUser = SteamAPI.LocalUser.m_SteamID,
                m_eChatEntryType = (byte)EChatEntryType.k_EChatEntryTypeChatMsg,
                m_iChatID = (uint)(chat.Count - 1)
            });
            return true;
        }

        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, byte[] pvData, int cubData, out EChatEntryType peChatEntryType)
        {
            pSteamIDUser = CSteamID.Nil;
            peChatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;
            if (!_lobbies.TryGetValue(steamIDLobby.m_SteamID, out Lobby lobby) || iChatID < 0 || iChatID >= lobby.Chat.Count || pvData == null)
            {
                return 0;
            }

            (CSteamID sender, byte[] body) = lobby.Chat[iChatID];
            int length = Math.Min(body.Length, Math.Min(cubData, pvData.Length));
            Array.Copy(body, pvData, length);
            pSteamIDUser = sender;
            peChatEntryType = EChatEntryType.k_EChatEntryTypeChatMsg;
            return length;
        }

        /// <summary>
        /// Data is a flat key/value list, so { "mode", "duel" } sets one key, and a trailing key
        /// with no value is dropped. The owner becomes the first member. Unlike CreateLobby,
        /// maxMembers is not range-checked.
        /// </summary>
        internal static ulong AddLobby(CSteamID owner, ELobbyType type, int maxMembers, string[] data)
        {
            ulong id = LobbyIdBase + _nextLobby++;
            Lobby lobby = new Lobby { Type = type, MaxMembers = maxMembers, Owner = owner };
            lobby.Members.Add(owner);
            for (int i = 0; i + 1 < data.Length; i += 2)
            {
                lobby.Data[data[i]] = data[i + 1];
            }
            _lobbies[id] = lobby;
            return id;
        }

        /// <summary>
        /// This adds a user other than the local one and posts the same Entered change a join
        /// would. It returns false for an unknown lobby, a duplicate member or a full lobby.
        /// </summary>
        internal static bool AddMember(ulong lobbyId, CSteamID user)
        {
            if (!_lobbies.TryGetValue(lobbyId, out Lobby lobby) || lobby.Members.Contains(user) || lobby.Members.Count >= lobby.MaxMembers)
            {
                return false;
            }

            lobby.Members.Add(user);
            PostMemberChange(lobbyId, user, EChatMemberStateChange.k_EChatMemberStateChangeEntered);
            return true;
        }

        internal static void Clear()
        {
            _lobbies.Clear();
        }

        internal static ulong LobbyOf(CSteamID member)
        {
            // With no match, FirstOrDefault yields a default pair, so the result is 0. Otherwise
            // it is the first lobby found containing the member.
            return _lobbies.FirstOrDefault(kv => kv.Value.Members.Contains(member)).Key;
        }

        internal static void LeaveAllLobbies()
        {
            foreach (ulong id in _lobbies.Keys.ToList())
            {
                LeaveLobby(new CSteamID(id));
            }
        }

        private static bool IsMember(ulong lobbyId, CSteamID user)
        {
            return _lobbies.TryGetValue(lobbyId, out Lobby lobby) && lobby.Members.Contains(user);
        }

        private static bool IsOwner(ulong lobbyId)
        {
            return _lobbies.TryGetValue(lobbyId, out Lobby lobby) && lobby.Owner == SteamAPI.LocalUser;
        }

        private static LobbyEnter_t EnterResult(ulong lobbyId, EChatRoomEnterResponse response)
        {
            return new LobbyEnter_t
            {
                m_ulSteamIDLobby = lobbyId,
                m_EChatRoomEnterResponse = (uint)response
            };
        }

        private static void PostMemberChange(ulong lobbyId, CSteamID user, EChatMemberStateChange change)
        {
            SteamDispatcher.Post(new LobbyChatUpdate_t
            {
                m_ulSteamIDLobby = lobbyId,
                m_ulSteamIDUserChanged = user.m_SteamID,
                m_ulSteamIDMakingChange = user.m_SteamID,
                m_rgfChatMemberStateChange = (uint)change
            });
        }
    }
}
