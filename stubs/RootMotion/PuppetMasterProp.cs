// Stand-in for PuppetMaster's prop (PuppetMasterProp, RootMotion.Dynamics): a prop that a PropMuscle can hold;
// keeps its mesh root, its physics switch and the hand it was last set up for, and follows its holder when told to.
// While held, its body is carried by the hand: out of collisions and gravity.
using UnityEngine;

namespace RootMotion.Dynamics
{
    public class PuppetMasterProp : MonoBehaviour
    {
        private PropMuscle _holder;
        private bool _rightHandOffsets;
        private bool _usedGravity;

        public Transform meshRoot;
        public bool followOwner;

        public bool isPickedUp => _holder != null;

        public void SetPhysicsActive(bool active)
        {
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null)
            {
                body.isKinematic = !active;
            }
        }

        public void UpdatePickupOffsets(bool isRightHand)
        {
            _rightHandOffsets = isRightHand;
        }

        private void LateUpdate()
        {
            if (followOwner && _holder != null)
            {
                transform.position = _holder.transform.position;
                transform.rotation = _holder.transform.rotation;
            }
        }

        internal void PickUp(PropMuscle holder)
        {
            _holder = holder;
            Carry(true);
        }

        internal void Release(PropMuscle holder)
        {
            if (_holder == holder)
            {
                _holder = null;
                Carry(false);
            }
        }

        private void Carry(bool carried)
        {
            Rigidbody body = GetComponent<Rigidbody>();
            if (body == null)
            {
                return;
            }
            if (carried)
            {
                _usedGravity = body.useGravity;
                body.linearVelocity = Vector3.zero;
            }
            body.useGravity = carried ? false : _usedGravity;
            body.detectCollisions = !carried;
        }
    }
}
