using System;
namespace ZALVIFEN {
    /// <summary>
    /// Represents a single inventory slot entry, referencing a spawned NetworkPuppetProp by its network id.
    /// </summary>
    [Serializable]
    public struct InventoryItem {
        /// <summary>
        /// NetworkIdentity.netId of the spawned prop. 0 = empty.
        /// Local lookup: NetworkServer.spawned / NetworkClient.spawned.
        /// </summary>
        public uint propNetId;
        public NetworkPuppetProp PropInstance {
            get {
                if (propNetId == 0) return null;
                // On a host both sides are active; the server table is checked first.
                if (Mirror.NetworkServer.active &&
                    Mirror.NetworkServer.spawned.TryGetValue(propNetId, out var serverIdentity))
                    return serverIdentity.GetComponent<NetworkPuppetProp>();
                if (Mirror.NetworkClient.active &&
                    Mirror.NetworkClient.spawned.TryGetValue(propNetId, out var clientIdentity))
                    return clientIdentity.GetComponent<NetworkPuppetProp>();
                return null;
            }
        }
        /// <summary>
        /// prop must not be null.
        /// </summary>
        public InventoryItem(NetworkPuppetProp prop) => propNetId = prop.netId;
        public static InventoryItem Empty => new InventoryItem();
        /// <summary>
        /// Also true when propNetId is set but that prop is not spawned locally.
        /// </summary>
        public bool IsEmpty => PropInstance == null;
    }
}
