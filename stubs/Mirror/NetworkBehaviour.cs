// Stand-in for Mirror's NetworkBehaviour (Mirror): a networked component; its roles come from its NetworkIdentity.
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public SyncDirection syncDirection = SyncDirection.ServerToClient;

        private NetworkIdentity _netIdentity;
        internal object[] syncVarSnapshot;

        public NetworkIdentity netIdentity
        {
            get
            {
                if (_netIdentity == null)
                {
                    for (Transform t = transform; t != null && _netIdentity == null; t = t.parent)
                    {
                        _netIdentity = t.GetComponent<NetworkIdentity>();
                    }
                }
                return _netIdentity;
            }
        }

        public uint netId => netIdentity != null ? netIdentity.netId : 0;

        public bool isServer => netIdentity != null && netIdentity.isServer;

        public bool isClient => netIdentity != null && netIdentity.isClient;

        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;

        public bool isOwned => netIdentity != null && netIdentity.isOwned;

        public bool isServerOnly => netIdentity != null && netIdentity.isServerOnly;

        public bool isClientOnly => netIdentity != null && netIdentity.isClientOnly;

        public NetworkConnectionToClient connectionToClient => netIdentity != null ? netIdentity.connectionToClient : null;

        public virtual bool Weaved()
        {
            return false;
        }

        public void SetDirty()
        {
            // The host's client shares the server's object, so there is no remote copy to refresh.
        }

        /// <summary>
        /// In this stub OnSerialize writes nothing and OnDeserialize reads nothing. In Mirror, the
        /// base versions write and read the component's sync objects and SyncVars.
        /// </summary>
        public virtual void OnSerialize(NetworkWriter writer, bool initialState)
        {
        }

        public virtual void OnDeserialize(NetworkReader reader, bool initialState)
        {
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopClient()
        {
        }

        public virtual void OnStartLocalPlayer()
        {
        }

        public virtual void OnStopLocalPlayer()
        {
        }

        public virtual void OnStartAuthority()
        {
        }

        public virtual void OnStopAuthority()
        {
        }

        protected virtual void OnValidate()
        {
        }
    }
}
