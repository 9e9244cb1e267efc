// Stand-in for Steamworks.NET's friends interface (SteamFriends): the signed-in user's name and rich presence.
// The local user's friends are the users SteamRemoteUsers signs in as friends; the overlay draws nothing.
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamFriends
    {
        private static readonly Dictionary<string, string> _richPresence = new Dictionary<string, string>();

        public static string GetPersonaName()
        {
            return SteamAPI.LocalPersonaName ?? string.Empty;
        }

        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            if (string.IsNullOrEmpty(pchKey))
            {
                return false;
            }

            if (string.IsNullOrEmpty(pchValue))
            {
                _richPresence.Remove(pchKey);
            }
            else
            {
                _richPresence[pchKey] = pchValue;
            }

            return true;
        }

        public static bool HasFriend(CSteamID steamIDFriend, EFriendFlags iFriendFlags)
        {
            return SteamRemoteUsers.IsFriend(steamIDFriend);
        }

        public static void ActivateGameOverlay(string pchDialog)
        {
        }

        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
        }
    }
}
