// Stand-in for Mirror's NetworkClient (Mirror): the in-process client; as a host it shares the server's objects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        private static readonly Dictionary<Type, Action<object>> _handlers = new Dictionary<Type, Action<object>>();
        private static bool _disconnecting;

        public static bool active { get; private set; }

        public static bool isConnected { get; private set; }

        public static bool ready { get; private set; }

        public static NetworkIdentity localPlayer { get; internal set; }

        public static NetworkConnectionToServer connection { get; private set; }

        internal static bool isHostClient => connection is LocalConnectionToServer;

        internal static void ConnectHost()
        {
            active = true;
            isConnected = false;
            connection = new LocalConnectionToServer();
            NetworkServer.AddLocalConnection(new LocalConnectionToClient());
            NetworkLoop.Ensure();
        }

        internal static void Connect(string address)
        {
            active = true;
            isConnected = false;
            connection = new NetworkConnectionToServer(address);
            NetworkLoop.Ensure();
            Transport transport = Transport.active;
            if (transport != null)
            {
                transport.ClientConnect(address);
            }
            else
            {
                NetworkLoop.Defer(() => TransportFailed($"no transport to reach {address}"));
            }
        }

        internal static void HostConnected()
        {
            if (!active || !isHostClient || isConnected)
            {
                return;
            }
            isConnected = true;
            connection.isAuthenticated = true;
            if (NetworkManager.singleton != null)
            {
                NetworkManager.singleton.ClientConnectInternal();
            }
        }

        internal static void TransportFailed(string reason)
        {
            if (!active || isHostClient)
            {
                return;
            }
            Debug.LogWarning($"Client transport error: {reason}");
            Disconnected();
        }

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            // requireAuthentication is ignored, so the handler runs whether or not the connection
            // is authenticated. Mirror's wrapper checks authentication first and rejects
            // unauthenticated senders.
            _handlers[typeof(T)] = message => handler((T)message);
        }

        public static void UnregisterHandler<T>() where T : struct, NetworkMessage
        {
            _handlers.Remove(typeof(T));
        }

        public static void Send<T>(T message, int channelId = 0) where T : struct, NetworkMessage
        {
            if (connection == null || !isConnected)
            {
                Debug.LogError("NetworkClient Send when not connected to a server");
                return;
            }
            connection.Send(message, channelId);
        }

        internal static void HandleMessage<T>(T message) where T : struct, NetworkMessage
        {
            if (!active)
            {
                return;
            }
            if (_handlers.TryGetValue(typeof(T), out Action<object> handler))
            {
                handler(message);
            }
            else
            {
                Debug.LogWarning($"Unknown message {typeof(T).Name} from the server. May be due to no existing RegisterHandler for this message.");
            }
        }

        public static bool Ready()
        {
            if (ready)
            {
                Debug.LogError("NetworkClient is already ready. It shouldn't be called twice.");
                return false;
            }
            if (connection == null || !isConnected)
            {
                Debug.LogError("Ready() called with invalid connection object: conn=null");
                return false;
            }
            ready = true;
            connection.isReady = true;
            // Only a host client marks its server-side connection ready. A remote client sends
            // nothing, unlike Mirror, which sends a ReadyMessage to the server.
            if (isHostClient && NetworkServer.localConnection != null)
            {
                NetworkServer.SetClientReady(NetworkServer.localConnection);
            }
            return true;
        }

        public static bool AddPlayer()
        {
            if (connection == null || !isConnected)
            {
                Debug.LogError("AddPlayer requires a valid NetworkClient.connection.");
                return false;
            }
            if (!ready)
            {
                Debug.LogError("AddPlayer requires a ready NetworkClient.");
                return false;
            }
            if (connection.identity != null)
            {
                Debug.LogError("NetworkClient.AddPlayer: a PlayerController was already added. Did you call AddPlayer twice?");
                return false;
            }
            // Only a host client reaches the server, by calling ServerAddPlayerInternal directly.
            // For any other connection this returns true having sent nothing, unlike Mirror, which
            // sends an AddPlayerMessage.
            if (isHostClient && NetworkServer.localConnection != null && NetworkManager.singleton != null)
            {
                NetworkManager.singleton.ServerAddPlayerInternal(NetworkServer.localConnection);
            }
            return true;
        }

        public static void Disconnect()
        {
            if (!active || _disconnecting)
            {
                return;
            }
            if (isHostClient && NetworkServer.localConnection != null)
            {
                NetworkServer.Disconnected(NetworkServer.localConnection);
            }
            else
            {
                Disconnected();
            }
        }

        public static void Shutdown()
        {
            Disconnect();
            _handlers.Clear();
        }

        internal static void Disconnected()
        {
            if (!active || _disconnecting)
            {
                return;
            }
            _disconnecting = true;
            try
            {
                if (NetworkManager.singleton != null)
                {
                    NetworkManager.singleton.ClientDisconnectInternal();
                }
                foreach (NetworkIdentity identity in spawned.Values.OrderBy(i => i.netId).ToList())
                {
                    UnspawnHostObject(identity);
                }
                spawned.Clear();
                localPlayer = null;
                ready = false;
                isConnected = false;
                connection = null;
                active = false;
            }
            finally
            {
                _disconnecting = false;
            }
        }

        internal static void ResetStatics()
        {
            spawned.Clear();
            _handlers.Clear();
            _disconnecting = false;
            localPlayer = null;
            ready = false;
            isConnected = false;
            connection = null;
            active = false;
        }

        internal static bool IsSpawned(NetworkIdentity identity)
        {
            return identity.netId != 0 && spawned.TryGetValue(identity.netId, out NetworkIdentity found) && ReferenceEquals(found, identity);
        }

        internal static void SpawnHostObject(NetworkIdentity identity)
        {
            if (!active || identity.serverOnly || IsSpawned(identity))
            {
                return;
            }
            SyncVarTracker.Check(identity);
            spawned[identity.netId] = identity;
            identity.Invoke(b => b.OnStartClient());
            if (!IsSpawned(identity))
            {
                return;
            }
            identity.NotifyAuthority();
            if (identity.isLocalPlayer)
            {
                identity.Invoke(b => b.OnStartLocalPlayer());
            }
        }

        internal static void UnspawnHostObject(NetworkIdentity identity)
        {
            if (identity is null || !IsSpawned(identity))
            {
                return;
            }
            if (identity.isLocalPlayer)
            {
                identity.Invoke(b => b.OnStopLocalPlayer());
            }
            identity.StopAuthority();
            identity.Invoke(b => b.OnStopClient());
            spawned.Remove(identity.netId);
            if (ReferenceEquals(localPlayer, identity))
            {
                localPlayer = null;
            }
            if (connection != null && ReferenceEquals(connection.identity, identity))
            {
                connection.identity = null;
            }
        }
    }
}
