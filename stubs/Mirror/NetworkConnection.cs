// Stand-in for Mirror's NetworkConnection (Mirror): one end of a link, with its player and owned objects.
using System.Collections.Generic;

namespace Mirror
{
    public abstract class NetworkConnection
    {
        public readonly int connectionId;
        public bool isAuthenticated;
        public object authenticationData;
        internal bool isReady;
        public readonly HashSet<NetworkIdentity> owned = new HashSet<NetworkIdentity>();

        protected NetworkConnection(int connectionId)
        {
            this.connectionId = connectionId;
        }

        public NetworkIdentity identity { get; internal set; }

        public abstract string address { get; }

        /// <summary>
        /// Ignores channelId and delivers at once, unlike Mirror, which batches messages per
        /// channel for the transport.
        /// </summary>
        public void Send<T>(T message, int channelId = 0) where T : struct, NetworkMessage
        {
            Deliver(message);
        }

        internal abstract void Deliver<T>(T message) where T : struct, NetworkMessage;

        public abstract void Disconnect();

        public override string ToString()
        {
            return $"connection({connectionId})";
        }
    }
}
