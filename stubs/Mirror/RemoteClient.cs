// Part of the Mirror stand-in (Mirror), stand-in only: a player's game on another machine connected to this server through
// the transport. What that game sends reaches the server as it would (the connection, typed messages, ready and add
// player, disconnect); what the server sends it is kept in received. Nothing is serialized or sent over a network.
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public sealed class RemoteClient
    {
        private sealed class RemoteConnection : NetworkConnectionToClient
        {
            public readonly List<NetworkMessage> Received = new List<NetworkMessage>();

            public RemoteConnection(int connectionId, string address)
                : base(connectionId, address)
            {
            }

            internal override void Deliver<T>(T message)
            {
                Received.Add(message);
            }
        }

        private static int _nextConnectionId = 1;
        private readonly RemoteConnection _connection;

        private RemoteClient(string address)
        {
            _connection = new RemoteConnection(_nextConnectionId++, address);
        }

        public NetworkConnectionToClient connection => _connection;

        public IReadOnlyList<NetworkMessage> received => _connection.Received;

        public bool isConnected => NetworkServer.IsConnected(_connection);

        // The transport reports a connection from address (the Steam transport gives the client's SteamID).
        public static RemoteClient Connect(string address)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("RemoteClient.Connect: no server is listening");
                return null;
            }
            var client = new RemoteClient(address);
            NetworkServer.AddRemoteConnection(client._connection);
            return client;
        }

        public void Send<T>(T message) where T : struct, NetworkMessage
        {
            if (isConnected)
            {
                NetworkServer.HandleMessage(_connection, message);
            }
        }

        // The client's NetworkClient.Ready() and AddPlayer(): the server's add player handler runs for this connection.
        public void AddPlayer()
        {
            if (!isConnected)
            {
                return;
            }
            NetworkServer.SetClientReady(_connection);
            NetworkManager.singleton?.ServerAddPlayerInternal(_connection);
        }

        public void Disconnect()
        {
            NetworkServer.Disconnected(_connection);
        }
    }
}
