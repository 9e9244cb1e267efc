// Stand-in for Mirror's TelepathyTransport (Mirror): the TCP transport; keeps its port, reaches no other machine.
namespace Mirror
{
    public class TelepathyTransport : Transport, PortTransport
    {
        public ushort port = 7777;

        public ushort Port
        {
            get => port;
            set => port = value;
        }

        internal override string ConnectFailure(string address)
        {
            return $"Telepathy: connection to {address}:{port} refused";
        }
    }
}
