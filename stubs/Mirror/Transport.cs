// Stand-in for Mirror's Transport (Mirror): the active link layer; nothing outside this process can be reached.
using UnityEngine;

namespace Mirror
{
    public abstract class Transport : MonoBehaviour
    {
        public static Transport active;

        internal void ClientConnect(string address)
        {
            // Mirror's transports actually connect, but here every attempt fails and is reported
            // on a later frame.
            NetworkLoop.Defer(() => NetworkClient.TransportFailed(ConnectFailure(address)));
        }

        internal virtual string ConnectFailure(string address)
        {
            return $"{GetType().Name} could not connect to {address}";
        }
    }
}
