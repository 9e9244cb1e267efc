// Stand-in for Mirror's NetworkConnectionToServer (Mirror): the client's end of its link to a server.
namespace Mirror
{
    public class NetworkConnectionToServer : NetworkConnection
    {
        private readonly string _address;

        public NetworkConnectionToServer(string serverAddress)
            : base(0)
        {
            _address = serverAddress;
        }

        public override string address => _address;

        /// <summary>
        /// Drops every message unless it is host-local, unlike Mirror, which sends through the
        /// transport.
        /// </summary>
        internal override void Deliver<T>(T message)
        {
            if (this is LocalConnectionToServer && NetworkClient.isConnected && NetworkServer.localConnection != null)
            {
                NetworkServer.HandleMessage(NetworkServer.localConnection, message);
            }
        }

        public override void Disconnect()
        {
            NetworkClient.Disconnect();
        }
    }
}
