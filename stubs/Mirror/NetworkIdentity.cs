// Stand-in for Mirror's NetworkIdentity (Mirror): a networked object's id, owner and role flags on a one-process host.
using System;
using UnityEngine;

namespace Mirror
{
    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        private const string CloneSuffix = "(Clone)";

        public bool serverOnly;

        private uint _assetId;
        private bool _ownedNotified;
        private bool _keptServer;
        private bool _keptClient;
        private NetworkBehaviour[] _behaviours = Array.Empty<NetworkBehaviour>();
        internal bool sceneObject;

        public uint netId { get; internal set; }

        /// <summary>
        /// Derived from the object's name with any trailing "(Clone)" removed, so
        /// "Player(Clone)(Clone)" hashes as "Player". Renamed copies of one prefab therefore
        /// differ, and prefabs sharing a name collide. Mirror instead derives it from the prefab
        /// asset's GUID.
        /// </summary>
        public uint assetId
        {
            get
            {
                if (_assetId == 0)
                {
                    _assetId = AssetIdFor(name);
                }
                return _assetId;
            }
        }

        public NetworkConnectionToClient connectionToClient { get; internal set; }

        public bool isServer => _keptServer || (netId != 0 && NetworkServer.active
            && NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity spawned) && ReferenceEquals(spawned, this));

        public bool isClient => _keptClient || (netId != 0 && NetworkClient.active
            && NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity spawned) && ReferenceEquals(spawned, this));

        public bool isLocalPlayer => netId != 0 && ReferenceEquals(NetworkClient.localPlayer, this);

        /// <summary>
        /// True only when the owner is the host's local connection. In Mirror, each client instead
        /// learns ownership from a message sent by the server.
        /// </summary>
        public bool isOwned => isClient && connectionToClient != null
            && ReferenceEquals(connectionToClient, NetworkServer.localConnection);

        public bool isServerOnly => isServer && !isClient;

        public bool isClientOnly => isClient && !isServer;

        internal NetworkBehaviour[] NetworkBehaviours => _behaviours;

        private void Awake()
        {
            if (_assetId == 0 && name != null && name.EndsWith(CloneSuffix, StringComparison.Ordinal))
            {
                _assetId = AssetIdFor(name);
            }
        }

        private void OnDestroy()
        {
            if (NetworkServer.IsSpawned(this) || NetworkClient.IsSpawned(this))
            {
                NetworkServer.Unspawn(this);
            }
            if (ReferenceEquals(NetworkClient.localPlayer, this))
            {
                NetworkClient.localPlayer = null;
            }
        }

        public bool AssignClientAuthority(NetworkConnectionToClient conn)
        {
            if (!isServer)
            {
                Debug.LogError($"AssignClientAuthority can only be called on the server for spawned objects: {name}");
                return false;
            }
            if (conn == null)
            {
                Debug.LogError($"AssignClientAuthority for {name} owner cannot be null. Use RemoveClientAuthority() instead.");
                return false;
            }
            if (connectionToClient != null && !ReferenceEquals(conn, connectionToClient))
            {
                Debug.LogError($"AssignClientAuthority for {name} already has an owner. Use RemoveClientAuthority() first.");
                return false;
            }
            connectionToClient = conn;
            conn.owned.Add(this);
            NotifyAuthority();
            return true;
        }

        public void RemoveClientAuthority()
        {
            if (!isServer)
            {
                Debug.LogError($"RemoveClientAuthority can only be called on the server for spawned objects: {name}");
                return;
            }
            if (connectionToClient?.identity == this)
            {
                Debug.LogError("RemoveClientAuthority cannot remove authority for a player object");
                return;
            }
            if (connectionToClient != null)
            {
                connectionToClient.owned.Remove(this);
                connectionToClient = null;
                NotifyAuthority();
            }
        }

        internal void ResetForSpawn(uint newNetId, NetworkConnectionToClient owner)
        {
            netId = newNetId;
            connectionToClient = owner;
            _keptServer = false;
            _keptClient = false;
            _ownedNotified = false;
            _behaviours = CollectBehaviours();
            if (_assetId == 0)
            {
                _assetId = AssetIdFor(name);
            }
            foreach (NetworkBehaviour behaviour in _behaviours)
            {
                SyncVarTracker.Snapshot(behaviour);
            }
        }

        // Unspawned to be destroyed: as in Mirror, the net id and the server and client flags stay until it is gone.
        internal void KeepUntilDestroyed(bool wasClient)
        {
            _keptServer = true;
            _keptClient = wasClient;
        }

        internal void ClearAfterUnspawn()
        {
            _keptServer = false;
            _keptClient = false;
            netId = 0;
            connectionToClient = null;
            _ownedNotified = false;
        }

        internal void NotifyAuthority()
        {
            bool owned = isOwned;
            if (owned && !_ownedNotified)
            {
                _ownedNotified = true;
                Invoke(b => b.OnStartAuthority());
            }
            else if (!owned && _ownedNotified)
            {
                _ownedNotified = false;
                Invoke(b => b.OnStopAuthority());
            }
        }

        internal void StopAuthority()
        {
            if (_ownedNotified)
            {
                _ownedNotified = false;
                Invoke(b => b.OnStopAuthority());
            }
        }

        internal void Invoke(Action<NetworkBehaviour> callback)
        {
            foreach (NetworkBehaviour behaviour in _behaviours)
            {
                if (behaviour == null)
                {
                    continue;
                }
                try
                {
                    callback(behaviour);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private NetworkBehaviour[] CollectBehaviours()
        {
            NetworkBehaviour[] all = GetComponentsInChildren<NetworkBehaviour>(true);
            int count = 0;
            NetworkBehaviour[] own = new NetworkBehaviour[all.Length];
            foreach (NetworkBehaviour behaviour in all)
            {
                if (ReferenceEquals(NearestIdentity(behaviour.transform), this))
                {
                    own[count++] = behaviour;
                }
            }
            Array.Resize(ref own, count);
            return own;
        }

        private static NetworkIdentity NearestIdentity(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                NetworkIdentity identity = t.GetComponent<NetworkIdentity>();
                if (identity != null)
                {
                    return identity;
                }
            }
            return null;
        }

        private static uint AssetIdFor(string objectName)
        {
            string key = objectName ?? string.Empty;
            while (key.EndsWith(CloneSuffix, StringComparison.Ordinal))
            {
                key = key.Substring(0, key.Length - CloneSuffix.Length).TrimEnd();
            }
            uint hash = 2166136261;
            foreach (char c in key)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash == 0 ? 1 : hash;
        }
    }
}
