/*
 * Teleports a Pawn that enters this trigger. The destination is a configured transform or position
 * or, when linked to a partner, the partner's target, and the server performs the move. A client
 * that detects the overlap forwards it by Command. The server then checks again that the trigger
 * is active, that the object is a Pawn and that the collider bounds overlap. A cooldown stamped on
 * both ends of a linked pair stops an arriving Pawn from bouncing straight back. The synced
 * isActive flag drives the component's enabled state, an indicator object and a looping FMOD
 * sound.
 */
using System;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class TeleportOnTrigger : NetworkBehaviour
    {
        [Header("Teleport Settings")]
        [SerializeField]
        public bool useTransform = true;

        [OverrideInstanceField]
        [SerializeField]
        public Vector3 teleportPosition;
        [SerializeField]
        public Transform teleportTarget;
        /// <summary>
        /// This property is not serialized and has to be assigned at runtime. When set, it supplies
        /// the destination and also receives the cooldown and the arrival effects.
        /// </summary>
        public TeleportOnTrigger LinkedTeleportOnTrigger { get; set; }

        [Header("References")]
        [SerializeField]
        private GameObject isActiveHolder;
        [SerializeField]
        private ParticleSystem teleportedVfx;

        [Header("Fx")]
        [SerializeField]
        private FMODUnity.EventReference activeLoopSfx;
        [SerializeField]
        private FMODUnity.EventReference teleportStartSfx;

        public event Action<NetworkIdentity> SvOnTeleportedEvent;

        [OverrideInstanceField]
        [SerializeField]
        [SyncVar(hook = nameof(OnIsActiveChanged))]
        private bool isActive = true;
        public bool NetworkisActive { get => isActive; set => isActive = value; }
        public bool IsActive
        {
            get => isActive;
            // Writes are ignored unless this runs on the server, so other machines only see
            // changes through SyncVar replication.
            set
            {
                if (netIdentity != null && isServer)
                    NetworkisActive = value;
            }
        }

        private FMOD.Studio.EventInstance _activeLoopInstance;

        private void Start()
        {
            // Applies the starting value once, so the enabled state, indicator and loop sound
            // match isActive without waiting for a change.
            OnIsActiveChanged(isActive, isActive);
        }

        private void OnDestroy()
        {
            // Stops and releases any loop that is still playing, so the FMOD instance does not
            // outlive this object.
            if (_activeLoopInstance.isValid())
            {
                _activeLoopInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                _activeLoopInstance.release();
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!isActive)
                return;

            // The cooldown only applies while a partner is linked. An unlinked teleporter never
            // blocks repeat entries.
            if (LinkedTeleportOnTrigger != null && IsOnTriggerCooldown())
                return;

            if (netIdentity == null)
                return;

            NetworkIdentity otherIdentity = other.GetComponent<NetworkIdentity>();
            if (otherIdentity == null)
                return;
            // The NetworkIdentity and the Pawn must sit on the entering collider's own GameObject,
            // not on a parent.
            if (otherIdentity.GetComponent<Pawn>() == null) return;

            if (isServer)
            {
                SvOnTriggerEnter(otherIdentity);
            }
            else if (isClient)
            {
                // Any client may send this command because it does not require authority. The
                // command therefore repeats the activity, Pawn and overlap checks before acting.
                CmdOnTriggerEnter(otherIdentity);
            }
        }

        [Command(requiresAuthority = false)]
        void CmdOnTriggerEnter(NetworkIdentity identity)
        {
            if (!isActive || identity == null)
                return;
            if (identity.GetComponent<Pawn>() == null)
                return;
            // Rejects a request unless one of this object's colliders overlaps one of the Pawn's
            // colliders, which guards against requests sent from far away.
            if (!IsOverlapping(identity))
                return;

            SvOnTriggerEnter(identity);
        }

        private bool IsOverlapping(NetworkIdentity identity)
        {
            Collider[] ownColliders = GetComponentsInChildren<Collider>();
            Collider[] otherColliders = identity.GetComponentsInChildren<Collider>();
            foreach (Collider own in ownColliders)
            {
                foreach (Collider other in otherColliders)
                {
                    // The check uses world-space axis-aligned bounds, which can overlap when the
                    // actual shapes only come near each other.
                    if (own.bounds.Intersects(other.bounds))
                        return true;
                }
            }
            return false;
        }

        [Server]
        void SvOnTriggerEnter(NetworkIdentity identity)
        {
            if (LinkedTeleportOnTrigger != null && IsOnTriggerCooldown())
                return;
            SvTeleport(identity);
        }

        void SvTeleport(NetworkIdentity identity)
        {
            Vector3 teleportPosition;
            // A linked partner's target takes priority, even when useTransform is false. Otherwise
            // the serialized teleportPosition is used when useTransform is off or teleportTarget
            // is unset.
            if (LinkedTeleportOnTrigger != null && LinkedTeleportOnTrigger.teleportTarget != null)
            {
                teleportPosition = LinkedTeleportOnTrigger.teleportTarget.position;
            }
            else
            {
                teleportPosition = useTransform && teleportTarget != null ? teleportTarget.position : this.teleportPosition;
            }

            // Both ends are stamped before the Pawn moves, so its arrival inside the partner's
            // trigger is ignored for triggerCooldown seconds, which is 1 s by default.
            SetTriggerCooldown();
            if (LinkedTeleportOnTrigger != null)
            {
                // The partner plays its arrival effects, and its clients stamp their own cooldown
                // through this RPC.
                LinkedTeleportOnTrigger.RpcOnTeleported();
                LinkedTeleportOnTrigger.SetTriggerCooldown();
            }

            Pawn pawn = identity.GetComponent<Pawn>();
            pawn.SvTeleport(teleportPosition);

            SvOnTeleportedEvent?.Invoke(identity);
            RpcOnTeleported();
        }

        [SerializeField]
        private float triggerCooldown = 1f;

        /// <summary>
        /// Starting at negative infinity makes the first cooldown check false, because Time.time
        /// minus negative infinity is positive infinity.
        /// </summary>
        float _lastTriggerTime = float.NegativeInfinity;
        public void SetTriggerCooldown() => _lastTriggerTime = Time.time;
        private bool IsOnTriggerCooldown() => Time.time - _lastTriggerTime < triggerCooldown;

        [ClientRpc]
        void RpcOnTeleported()
        {
            // Clients copy the cooldown so that their own OnTriggerEnter does not send a command
            // right after the Pawn arrives. The server has already stamped it.
            if (netIdentity != null && !isServer)
            {
                SetTriggerCooldown();
            }

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(teleportStartSfx, transform.position);
            }

            if (teleportedVfx != null)
                teleportedVfx.Play();
        }

        void OnIsActiveChanged(bool oldValue, bool newValue)
        {
            // Unity still sends trigger messages to a disabled behaviour, which is why
            // OnTriggerEnter checks isActive itself.
            this.enabled = newValue;

            if (isActiveHolder != null)
            {
                isActiveHolder.SetActive(newValue);
            }

            if (newValue)
            {
                // Only one loop instance exists at a time: no new one starts while the current
                // instance is still valid.
                if (!_activeLoopInstance.isValid() && Service.Get(out AudioManager audioManager))
                    _activeLoopInstance = audioManager.PlayLoopingEvent(activeLoopSfx, parent: transform);
            }
            else
            {
                if (_activeLoopInstance.isValid())
                {
                    _activeLoopInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                    _activeLoopInstance.release();
                }
            }
        }
    }
}
