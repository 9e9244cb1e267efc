// Stand-in for Mirror's NetworkConnectionToClient (Mirror): the server's end of a client's link.
namespace Mirror
{
    public class NetworkConnectionToClient : NetworkConnection
    {
        private readonly string _address;

        public NetworkConnectionToClient(int networkConnectionId, string clientAddress = "localhost")
            : base(networkConnectionId)
        {
            _address = clientAddress;
        }

        public override string address => _address;

        /// <summary>
        /// Always 0 here, unlike Mirror, which measures round-trip time from pings.
        /// </summary>
        public double rtt => 0;

        internal override void Deliver<T>(T message)
        {
            if (ReferenceEquals(this, NetworkServer.localConnection))
            {
                NetworkClient.HandleMessage(message);
            }
        }

        public override void Disconnect()
        {
            NetworkServer.Disconnected(this);
        }
    }
}
