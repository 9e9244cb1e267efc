// Stand-in for Steamworks.NET's callback results (LobbyCreated_t, LobbyEnter_t, LobbyDataUpdate_t, LobbyChatUpdate_t,
// LobbyChatMsg_t, GameLobbyJoinRequested_t, GetAuthSessionTicketResponse_t, ValidateAuthTicketResponse_t).
namespace Steamworks
{
    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_rgfChatPermissions;
        public bool m_bLocked;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDMember;
        public byte m_bSuccess;
    }

    public struct LobbyChatUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUserChanged;
        public ulong m_ulSteamIDMakingChange;
        public uint m_rgfChatMemberStateChange;
    }

    public struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUser;
        public byte m_eChatEntryType;
        public uint m_iChatID;
    }

    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    public struct GetAuthSessionTicketResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
    }

    public struct ValidateAuthTicketResponse_t
    {
        public CSteamID m_SteamID;
        public EAuthSessionResponse m_eAuthSessionResponse;
        public CSteamID m_OwnerSteamID;
    }
}
