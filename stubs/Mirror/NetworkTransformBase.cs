// Stand-in for Mirror's NetworkTransformBase (Mirror): keeps its target and settings; a host has no remote copy to move, so teleports move the target itself.
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkTransformBase : NetworkBehaviour
    {
        public Transform target;
        public bool syncPosition = true;
        public bool syncRotation = true;
        public bool syncScale;
        public float positionSensitivity = 0.01f;
        public float rotationSensitivity = 0.01f;
        public float scaleSensitivity = 0.01f;

        private TransformSnapshot _last;

        protected virtual void Awake()
        {
            if (target == null)
            {
                target = transform;
            }
            _last = Construct();
        }

        protected override void OnValidate()
        {
            base.OnValidate();
            if (target == null)
            {
                target = transform;
            }
        }

        protected virtual Vector3 GetPosition()
        {
            return target.localPosition;
        }

        protected virtual Quaternion GetRotation()
        {
            return target.localRotation;
        }

        protected virtual Vector3 GetScale()
        {
            return target.localScale;
        }

        protected virtual void SetPosition(Vector3 position)
        {
            target.localPosition = position;
        }

        protected virtual void SetRotation(Quaternion rotation)
        {
            target.localRotation = rotation;
        }

        protected virtual bool Changed(TransformSnapshot current)
        {
            return (syncPosition && Vector3.Distance(_last.position, current.position) > positionSensitivity)
                || (syncRotation && Quaternion.Angle(_last.rotation, current.rotation) > rotationSensitivity)
                || (syncScale && Vector3.Distance(_last.scale, current.scale) > scaleSensitivity);
        }

        private TransformSnapshot Construct()
        {
            return new TransformSnapshot(NetworkTime.time, NetworkTime.time, GetPosition(), GetRotation(), GetScale());
        }

        /// <summary>
        /// Clients are sent nothing here, whereas Mirror's ServerTeleport also sends a teleport RPC
        /// so each client's copy jumps to the same pose.
        /// </summary>
        public void ServerTeleport(Vector3 destination, Quaternion rotation)
        {
            if (target == null)
            {
                target = transform;
            }
            target.position = destination;
            target.rotation = rotation;
            _last = Construct();
        }
    }
}
