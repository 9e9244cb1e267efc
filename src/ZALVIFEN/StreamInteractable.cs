using System;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    // Base for world objects that react when a channeled stream hits them (server side).
    public class StreamInteractable : NetworkBehaviour, IStreamInteractable<NetworkIdentity>
    {
        public event Action<NetworkIdentity, RaycastHit, ChanneledStreamView> OnStreamHitEvent;

        /// <summary>
        /// Returns the component's enabled flag. Overrides may add conditions.
        /// </summary>
        public virtual bool Enabled => enabled;

        /// <summary>
        /// Mirror skips this body on clients, so subscribers hear about hits only on the server.
        /// </summary>
        [Server]
        public virtual void OnStreamHit(NetworkIdentity casterIdentity, RaycastHit hit, ChanneledStreamView streamVFX)
        {
            OnStreamHitEvent?.Invoke(casterIdentity, hit, streamVFX);
        }
    }
}
