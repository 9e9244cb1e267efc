/*
 * Grabs and releases a physics prop over the network. On the host, HandleGrab and ReleaseGrab call
 * the server handlers directly. On a client they raise the event locally and send a command, and
 * the server runs the same handler only after checking that the identity belongs to the sending
 * connection. The server handler raises the event again and, for a grab, records the grabber on a
 * ValuableObject on the same object. Rigidbody interpolation is switched on for the owning peer
 * while the prop is held and switched off on release.
 */
using System;
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    // An interactable physics object that players can grab and drag around.
    public class PhysicsPropInteractable : Interactable, IGrabable<NetworkIdentity>
    {
        [Header("Grab Settings")]
        [Tooltip("Replaces the grabbing player's grab range while both values are above 0")]
        [SerializeField] private RangeFloat grabRangeOverride;

        private Rigidbody _rigidBody;

        public bool IsGrabable { get; set; } = true;
        public RangeFloat GrabRangeOverride => grabRangeOverride;

        // Net id of the player grabbing this prop, 0 when free; set on every peer by the grabber.
        public uint GrabbingPlayerId { get; set; }

        public event Action<NetworkIdentity> OnGrabEvent;
        public event Action<NetworkIdentity> OnReleaseEvent;

        protected override void Awake()
        {
            base.Awake();

            _rigidBody = GetComponent<Rigidbody>();
        }

        public virtual void HandleGrab(NetworkIdentity identity)
        {
            // Only the peer that owns the grabbing identity changes interpolation, so the prop
            // moves smoothly on the grabber's screen.
            SetInterpolation(identity, RigidbodyInterpolation.Interpolate);

            if (isServer)
            {
                SvOnGrab(identity);
            }
            else
            {
                // The local event fires before the command, so client listeners react without
                // waiting for the server, which raises it again in SvOnGrab.
                OnGrabEvent?.Invoke(identity);
                CmdOnGrab(identity);
            }
        }

        /// <summary>
        /// With the default null identity, SetInterpolation does nothing, and on a client the
        /// command is dropped by its null check, so only the local release event fires.
        /// </summary>
        public virtual void ReleaseGrab(NetworkIdentity identity = null)
        {
            SetInterpolation(identity, RigidbodyInterpolation.None);

            if (isServer)
            {
                SvOnReleaseGrab(identity);
            }
            else
            {
                OnReleaseEvent?.Invoke(identity);
                CmdOnReleaseGrab(identity);
            }
        }

        /// <summary>
        /// requiresAuthority false lets any client call this, so the check below drops calls with a
        /// null identity or one owned by another connection.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdOnGrab(NetworkIdentity identity, NetworkConnectionToClient sender = null)
        {
            if (identity == null || identity.connectionToClient != sender)
            {
                return;
            }

            SvOnGrab(identity);
        }

        [Command(requiresAuthority = false)]
        private void CmdOnReleaseGrab(NetworkIdentity identity, NetworkConnectionToClient sender = null)
        {
            if (identity == null || identity.connectionToClient != sender)
            {
                return;
            }

            SvOnReleaseGrab(identity);
        }

        [Server]
        protected virtual void SvOnGrab(NetworkIdentity identity)
        {
            OnGrabEvent?.Invoke(identity);

            // A grab by a null identity still raises the event but records no interactor.
            if (identity != null && TryGetComponent(out ValuableObject valuableObject))
            {
                valuableObject.SetAndPropagateRecentInteractor(identity.netId);
            }
        }

        [Server]
        protected virtual void SvOnReleaseGrab(NetworkIdentity identity)
        {
            OnReleaseEvent?.Invoke(identity);
        }

        private void SetInterpolation(NetworkIdentity identity, RigidbodyInterpolation interpolation)
        {
            if (_rigidBody != null && identity != null && identity.isOwned)
            {
                _rigidBody.interpolation = interpolation;
            }
        }
    }
}
