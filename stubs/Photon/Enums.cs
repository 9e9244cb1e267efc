// Stand-in for Photon Realtime's client states, disconnect causes, authentication types and error codes (Photon.Realtime).
namespace Photon.Realtime
{
    /// <summary>
    /// Photon has more states than these, with other numeric values, so compare them by name and
    /// not by number.
    /// </summary>
    public enum ClientState
    {
        PeerCreated,
        ConnectingToNameServer,
        ConnectedToNameServer,
        Authenticating,
        ConnectingToMasterServer,
        ConnectedToMasterServer,
        Joining,
        Joined,
        Leaving,
        Disconnecting,
        Disconnected
    }

    public enum DisconnectCause
    {
        None,
        DisconnectByClientLogic,
        ApplicationQuit,
        InvalidAuthentication,
        CustomAuthenticationFailed,
        AuthenticationTicketExpired
    }

    public enum CustomAuthenticationType : byte
    {
        Custom = 0,
        Steam = 1,
        None = byte.MaxValue
    }

    public class ErrorCode
    {
        public const short GameIdAlreadyExists = 32766;
        public const short GameDoesNotExist = 32758;
        public const short JoinFailedPeerAlreadyJoined = 32750;
        public const short JoinFailedWithRejoinerNotFound = 32748;
    }
}
