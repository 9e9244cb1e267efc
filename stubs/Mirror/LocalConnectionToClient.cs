// Stand-in for Mirror's LocalConnectionToClient (Mirror): the server's end of the host's own client.
namespace Mirror
{
    public class LocalConnectionToClient : NetworkConnectionToClient
    {
        public LocalConnectionToClient()
            : base(0, "localhost")
        {
        }
    }
}
