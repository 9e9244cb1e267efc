// Stand-in for PuppetMaster's ragdoll controller (PuppetMaster, Muscle, RootMotion.Dynamics). There is no joint
// solver: each frame the targets are first put back in their default local pose (PuppetMaster's fixTargetTransforms,
// on by default; no animation poses them here), then the muscles read their targets; in the physics step each muscle
// is pulled onto its read target by (1 - mappingWeight); after that the targets are moved onto their muscles by
// mappingWeight. So at mappingWeight 0 the ragdoll follows the animation, and at 1 the character follows the free ragdoll.
using System;
using UnityEngine;

namespace RootMotion.Dynamics
{
    public class PuppetMaster : MonoBehaviour
    {
        public delegate void UpdateDelegate();

        public Transform targetRoot;

        // The game's view moves it between 0 (animated) and 1 (ragdoll); a puppet starts animated.
        [Range(0f, 1f)]
        public float mappingWeight;

        public Muscle[] muscles = new Muscle[0];

        public UpdateDelegate OnRead;
        public UpdateDelegate OnWrite;

        // Before physics runs: brings the prop muscles' held props up to date.
        public void OnPreSimulate(float deltaTime, bool fixedFrame)
        {
            foreach (PropMuscle propMuscle in GetComponentsInChildren<PropMuscle>(true))
            {
                if (propMuscle.enabled && propMuscle.puppetMaster == this)
                {
                    propMuscle.OnUpdate();
                }
            }
        }

        private void Awake()
        {
            foreach (Muscle muscle in muscles)
            {
                muscle?.Initiate();
            }
        }

        private void Update()
        {
            foreach (Muscle muscle in muscles)
            {
                muscle?.FixTargetTransforms();
            }
        }

        private void FixedUpdate()
        {
            float pin = Mathf.Clamp01(1f - mappingWeight);
            foreach (Muscle muscle in muscles)
            {
                muscle?.Pin(pin);
            }
        }

        private void LateUpdate()
        {
            foreach (Muscle muscle in muscles)
            {
                muscle?.Read();
            }

            OnRead?.Invoke();

            float map = Mathf.Clamp01(mappingWeight);
            foreach (Muscle muscle in muscles)
            {
                muscle?.Map(map);
            }

            OnWrite?.Invoke();
        }
    }

    [Serializable]
    public class Muscle
    {
        private bool _initiated;
        private Vector3 _defaultLocalPosition;
        private Quaternion _defaultLocalRotation;
        private bool _hasRead;
        private Vector3 _readPosition;
        private Quaternion _readRotation;

        public Transform target;
        public Rigidbody rigidbody;
        public Collider[] colliders = new Collider[0];
        public bool isPropMuscle;

        // Takes the animated target's current world pose as the pose to pin the muscle to.
        public void Read()
        {
            if (target == null)
            {
                return;
            }

            _readPosition = target.position;
            _readRotation = target.rotation;
            _hasRead = true;
        }

        public void ClearVelocities()
        {
            if (rigidbody == null)
            {
                return;
            }

            rigidbody.linearVelocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;
        }

        // Puts the animated target bone back in the local pose it had when the puppet started.
        public void FixTargetTransforms()
        {
            if (!_initiated || target == null)
            {
                return;
            }

            target.localPosition = _defaultLocalPosition;
            target.localRotation = _defaultLocalRotation;
        }

        internal void Initiate()
        {
            if (target == null)
            {
                return;
            }

            _defaultLocalPosition = target.localPosition;
            _defaultLocalRotation = target.localRotation;
            _initiated = true;
        }

        /// <summary>
        /// Sets the body's pose outright, where PuppetMaster pulls it there with pin forces and
        /// joint drives.
        /// </summary>
        internal void Pin(float weight)
        {
            if (!_hasRead || rigidbody == null || weight <= 0f)
            {
                return;
            }

            rigidbody.position = Vector3.Lerp(rigidbody.position, _readPosition, weight);
            rigidbody.rotation = Quaternion.Slerp(rigidbody.rotation, _readRotation, weight);
            rigidbody.linearVelocity *= 1f - weight;
            rigidbody.angularVelocity *= 1f - weight;
        }

        internal void Map(float weight)
        {
            if (target == null || rigidbody == null || weight <= 0f)
            {
                return;
            }

            target.position = Vector3.Lerp(target.position, rigidbody.position, weight);
            target.rotation = Quaternion.Slerp(target.rotation, rigidbody.rotation, weight);
        }
    }
}
