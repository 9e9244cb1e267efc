using Mirror;

namespace ZALVIFEN
{
    // A client's Steam auth session ticket, sent to the server right after connecting.
    public struct SteamAuthRequestMessage : NetworkMessage
    {
        public byte[] ticketData;
        /// <summary>
        /// This is the Steam id the client reports for itself, sent alongside its ticket.
        /// </summary>
        public ulong steamId;
    }
}
