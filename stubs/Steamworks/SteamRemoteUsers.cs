// Part of the Steamworks.NET stand-in, stand-in only: Steam users on other machines as Steam knows them here (an id,
// friendship with the local user), the lobbies they host, their invites and lobby joins, and the auth tickets Steam
// issues them. It plays another player's side of Steam.
using System.Collections.Generic;
using UnityEngine;

namespace Steamworks
{
    public static class SteamRemoteUsers
    {
        private const ulong RemoteUserBase = SteamAPI.IndividualAccountBase + 0x100000000UL;

        private static readonly HashSet<ulong> _friends = new HashSet<ulong>();
        private static ulong _nextUser = 1;

        static SteamRemoteUsers()
        {
            PlayerLoop.Resetting += _friends.Clear;
        }

        // A user signed in to Steam elsewhere, on the local user's friends list if friend.
        public static CSteamID SignIn(bool friend)
        {
            CSteamID user = new CSteamID(RemoteUserBase + _nextUser++);
            if (friend)
            {
                _friends.Add(user.m_SteamID);
            }

            return user;
        }

        internal static bool IsFriend(CSteamID user)
        {
            return _friends.Contains(user.m_SteamID);
        }

        // The user's game creates a lobby and sets its data (key, value, key, value, ...).
        public static CSteamID HostLobby(CSteamID owner, ELobbyType type, int maxMembers, params string[] data)
        {
            return new CSteamID(SteamMatchmaking.AddLobby(owner, type, maxMembers, data));
        }

        // The user invites the local user to a lobby, and the local user accepts in the overlay: Steam asks the game to join.
        public static void Invite(CSteamID from, CSteamID lobby)
        {
            SteamDispatcher.Post(new GameLobbyJoinRequested_t { m_steamIDLobby = lobby, m_steamIDFriend = from });
        }

        // The user joins a friend's game from the friends list: their game enters the lobby the friend is in.
        public static bool JoinGameOf(CSteamID user, CSteamID friend)
        {
            return SteamMatchmaking.AddMember(SteamMatchmaking.LobbyOf(friend), user);
        }

        // The session ticket Steam gives the user's game to show a server.
        public static byte[] AuthTicket(CSteamID user)
        {
            return SteamUser.IssueTicket(user);
        }
    }
}
