// Stand-in for Steamworks.NET's entry point (SteamAPI). Steam is a sign-in service: here it signs in one local user
// (the OS user name, or the one set with SetLocalUser) and keeps lobbies and auth tickets in this process.
using System;
using System.Text;

namespace Steamworks
{
    public static class SteamAPI
    {
        internal const ulong IndividualAccountBase = 76561197960265728UL;

        private static string _personaName;
        private static CSteamID _steamId;

        static SteamAPI()
        {
            UnityEngine.PlayerLoop.Resetting += Reset;
        }

        internal static bool IsInitialised { get; private set; }
        internal static CSteamID LocalUser => _steamId;
        internal static string LocalPersonaName => _personaName;

        // Stand-in only: the user that Init signs in (call before Init). By default the OS user, with an id
        // derived from its name.
        public static void SetLocalUser(string personaName, ulong steamId)
        {
            _personaName = personaName;
            _steamId = new CSteamID(steamId);
        }

        public static bool Init()
        {
            if (string.IsNullOrEmpty(_personaName))
            {
                _personaName = string.IsNullOrEmpty(Environment.UserName) ? "Player" : Environment.UserName;
            }

            if (!_steamId.IsValid())
            {
                _steamId = new CSteamID(IndividualAccountBase + StableHash(_personaName));
            }

            IsInitialised = true;
            return true;
        }

        public static void Shutdown()
        {
            if (!IsInitialised)
            {
                return;
            }

            SteamMatchmaking.LeaveAllLobbies();
            SteamUser.CancelAllTickets();
            SteamDispatcher.Clear();
            IsInitialised = false;
        }

        // A new run of the player finds Steam as a new process does: nobody signed in, no lobbies, no callbacks.
        private static void Reset()
        {
            Shutdown();
            SteamMatchmaking.Clear();
            _personaName = null;
            _steamId = CSteamID.Nil;
        }

        public static void RunCallbacks()
        {
            if (IsInitialised)
            {
                SteamDispatcher.Run();
            }
        }

        private static uint StableHash(string text)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                hash = (hash ^ b) * 16777619;
            }

            return hash;
        }
    }
}
