using Mirror;

namespace ZALVIFEN
{
    // The server's answer to a SteamAuthRequestMessage; message says why when it is refused.
    public struct SteamAuthResponseMessage : NetworkMessage
    {
        /// <summary>
        /// Only true here means the server accepted the ticket.
        /// </summary>
        public bool success;
        public string message;
    }
}
