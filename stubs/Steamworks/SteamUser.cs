// Stand-in for Steamworks.NET's user interface (SteamUser): the signed-in user's id and auth session tickets,
// issued and checked in this process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Steamworks
{
    public static class SteamUser
    {
        private const int TicketLength = 32;

        private static readonly Dictionary<uint, byte[]> _issued = new Dictionary<uint, byte[]>();
        private static readonly HashSet<ulong> _sessions = new HashSet<ulong>();
        private static uint _nextTicket = 1;

        public static CSteamID GetSteamID()
        {
            return SteamAPI.LocalUser;
        }

        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket, ref SteamNetworkingIdentity pSteamNetworkingIdentity)
        {
            pcbTicket = 0;
            // Tickets here always have a fixed 32-byte length, with the owner's id in the first 8
            // bytes and random bytes after. Steam tickets are opaque and of varying length.
            if (!SteamAPI.IsInitialised || pTicket == null || cbMaxTicket < TicketLength || pTicket.Length < TicketLength)
            {
                return HAuthTicket.Invalid;
            }

            HAuthTicket handle = new HAuthTicket(Issue(SteamAPI.LocalUser, out byte[] ticket));
            Array.Copy(ticket, pTicket, TicketLength);
            pcbTicket = TicketLength;

            SteamDispatcher.Post(new GetAuthSessionTicketResponse_t { m_hAuthTicket = handle, m_eResult = EResult.k_EResultOK });
            return handle;
        }

        public static void CancelAuthTicket(HAuthTicket hAuthTicket)
        {
            // This only forgets the ticket. Steam also sends AuthTicketCanceled to sessions begun
            // with it, but sessions open here stay open and get no callback.
            _issued.Remove(hAuthTicket.m_HAuthTicket);
        }

        // A ticket is valid when it was issued in this process, is not cancelled, and belongs to steamID.
        public static EBeginAuthSessionResult BeginAuthSession(byte[] pAuthTicket, int cbAuthTicket, CSteamID steamID)
        {
            if (pAuthTicket == null || cbAuthTicket != TicketLength || pAuthTicket.Length < TicketLength)
            {
                return EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;
            }

            if (_sessions.Contains(steamID.m_SteamID))
            {
                return EBeginAuthSessionResult.k_EBeginAuthSessionResultDuplicateRequest;
            }

            byte[] presented = pAuthTicket.Take(TicketLength).ToArray();
            bool known = _issued.Values.Any(t => t.SequenceEqual(presented));
            bool owner = BitConverter.ToUInt64(presented, 0) == steamID.m_SteamID;

            _sessions.Add(steamID.m_SteamID);
            SteamDispatcher.Post(new ValidateAuthTicketResponse_t
            {
                m_SteamID = steamID,
                m_OwnerSteamID = steamID,
                m_eAuthSessionResponse = known && owner
                    ? EAuthSessionResponse.k_EAuthSessionResponseOK
                    : EAuthSessionResponse.k_EAuthSessionResponseAuthTicketInvalid
            });
            return EBeginAuthSessionResult.k_EBeginAuthSessionResultOK;
        }

        public static void EndAuthSession(CSteamID steamID)
        {
            _sessions.Remove(steamID.m_SteamID);
        }

        internal static byte[] IssueTicket(CSteamID user)
        {
            Issue(user, out byte[] ticket);
            return (byte[])ticket.Clone();
        }

        private static uint Issue(CSteamID user, out byte[] ticket)
        {
            ticket = new byte[TicketLength];
            RandomNumberGenerator.Fill(ticket.AsSpan(8));
            BitConverter.GetBytes(user.m_SteamID).CopyTo(ticket, 0);
            _issued[_nextTicket] = ticket;
            return _nextTicket++;
        }

        internal static void CancelAllTickets()
        {
            _issued.Clear();
            _sessions.Clear();
        }
    }
}
