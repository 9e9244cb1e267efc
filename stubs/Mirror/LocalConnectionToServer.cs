// Stand-in for Mirror's LocalConnectionToServer (Mirror): the host client's end of its link to its own server.
namespace Mirror
{
    internal sealed class LocalConnectionToServer : NetworkConnectionToServer
    {
        internal LocalConnectionToServer()
            : base("localhost")
        {
        }
    }
}
