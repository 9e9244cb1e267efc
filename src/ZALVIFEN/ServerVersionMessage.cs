using Mirror;

namespace ZALVIFEN
{
    // Sent by the server to each client that connects, so the client can check it runs the same build.
    public struct ServerVersionMessage : NetworkMessage
    {
        public string serverVersion;
    }
}
