/*
 * Syncs a pawn's ragdoll root muscle while the pawn is in ragdoll mode. Initialize must run first;
 * until it finds a root rigidbody, FixedUpdate does nothing. The peer with authority over the pawn
 * samples the root every _sendInterval and writes SyncVars, directly on the server or through a
 * Command from a client. Every other peer, once a pose has arrived, eases its root toward that
 * pose or snaps when too far away. Leaving ragdoll mode clears the received flag, so stale poses
 * are not followed the next time.
 */
using Mirror;
using RootMotion.Dynamics;
using UnityEngine;

namespace ZALVIFEN
{
    // Shares the pawn's ragdoll over the network: while the pawn is in ragdoll mode its owner sends the pose and
    // velocity of the puppet's root muscle, and every other peer pulls its copy of the ragdoll onto it.
    public class NetworkPuppetCustom : NetworkBehaviour
    {
        [Header("References")]
        [SerializeField] private Pawn _pawn;
        [SerializeField] private PawnView _view;

        [Header("Sync")]
        [Tooltip("Seconds between the owner's ragdoll updates")]
        [SerializeField] private float _sendInterval = 0.05f;
        [Tooltip("How fast other peers pull their ragdoll onto the received pose")]
        [SerializeField] private float _followSpeed = 15f;
        [Tooltip("Past this distance other peers snap their ragdoll onto the received pose")]
        [SerializeField] private float _snapDistance = 3f;

        /// <summary>
        /// Only a change to this field runs the hook, so a new rotation or velocity with the same
        /// position does not mark a pose as received.
        /// </summary>
        [SyncVar(hook = nameof(OnRootPositionChanged))] private Vector3 _rootPosition;
        [SyncVar] private Quaternion _rootRotation = Quaternion.identity;
        [SyncVar] private Vector3 _rootVelocity;

        private bool _initialized;
        private float _sendTimer;
        /// <summary>
        /// Reset whenever ragdoll mode ends, so each ragdoll session waits for a fresh pose.
        /// </summary>
        private bool _poseReceived;

        public bool IsInitialized => _initialized;
        public Vector3 RootPosition => _rootPosition;

        private PuppetMaster PuppetMaster => _view != null ? _view.PuppetMaster : null;

        private Rigidbody RootRigidbody
        {
            get
            {
                PuppetMaster puppetMaster = PuppetMaster;
                // The root is muscle 0; any missing link yields null.
                if (puppetMaster == null || puppetMaster.muscles.Length == 0 || puppetMaster.muscles[0] == null)
                    return null;

                return puppetMaster.muscles[0].rigidbody;
            }
        }

        /// <summary>
        /// Only the pawn's authority holder sends; every other peer follows.
        /// </summary>
        private bool SendsPose => _pawn != null && _pawn.HasAuthority;

        public void Initialize()
        {
            if (_pawn == null)
                _pawn = GetComponentInParent<Pawn>();
            if (_view == null)
                _view = GetComponentInParent<PawnView>();

            Rigidbody root = RootRigidbody;
            // Without a root, the component stays uninitialised and can be initialised later by
            // another call.
            if (root == null)
                return;

            // Only the server seeds the SyncVars, with the current root pose and zero velocity.
            if (isServer)
            {
                _rootPosition = root.position;
                _rootRotation = root.rotation;
                _rootVelocity = Vector3.zero;
            }

            _initialized = true;
        }

        // A teleport moves the ragdoll at once: the pose to follow moves with it, so nobody pulls it back.
        public void OnTeleported(Vector3 position)
        {
            Rigidbody root = RootRigidbody;
            Quaternion rotation = root != null ? root.rotation : _rootRotation;

            // Only the server writes the SyncVars; on other peers only the send timer resets.
            if (isServer)
            {
                _rootPosition = position;
                _rootRotation = rotation;
                _rootVelocity = Vector3.zero;
            }

            // Delays the owner's next send by a full interval.
            _sendTimer = 0f;
        }

        private void FixedUpdate()
        {
            if (!_initialized || _pawn == null)
                return;

            if (!_pawn.Blackboard.IsRagdollMode)
            {
                _poseReceived = false;
                // Preloading the timer to one interval makes the owner send on the first ragdoll
                // step.
                _sendTimer = _sendInterval;
                return;
            }

            Rigidbody root = RootRigidbody;
            if (root == null)
                return;

            if (SendsPose)
            {
                _sendTimer += Time.fixedDeltaTime;
                if (_sendTimer < _sendInterval)
                    return;

                _sendTimer = 0f;
                // A host or server owner writes the SyncVars directly, while a client owner routes
                // the pose through a Command.
                if (isServer)
                    SetPose(root.position, root.rotation, root.linearVelocity);
                else
                    CmdSendPose(root.position, root.rotation, root.linearVelocity);

                return;
            }

            // Before any pose arrives in this ragdoll session, this peer leaves its ragdoll to
            // local physics.
            if (_poseReceived)
                FollowPose(root);
        }

        private void OnRootPositionChanged(Vector3 oldValue, Vector3 newValue)
        {
            _poseReceived = true;
        }

        [Command]
        private void CmdSendPose(Vector3 position, Quaternion rotation, Vector3 velocity)
        {
            SetPose(position, rotation, velocity);
        }

        private void SetPose(Vector3 position, Quaternion rotation, Vector3 velocity)
        {
            _rootPosition = position;
            _rootRotation = rotation;
            _rootVelocity = velocity;
            // On the server, the flag is set here as well as by the hook.
            _poseReceived = true;
        }

        private void FollowPose(Rigidbody root)
        {
            Vector3 offset = _rootPosition - root.position;
            // Past _snapDistance (3 by default), position, rotation and velocity are copied
            // outright.
            if (offset.magnitude > _snapDistance)
            {
                root.position = _rootPosition;
                root.rotation = _rootRotation;
                root.linearVelocity = _rootVelocity;
                return;
            }

            // Exponential smoothing that is independent of step size. With speed 15 and a 0.02 s
            // step, t = 1 - e^-0.3 ≈ 0.26, so about a quarter of the remaining gap closes each
            // step.
            float t = 1f - Mathf.Exp(-_followSpeed * Time.fixedDeltaTime);
            root.position = Vector3.Lerp(root.position, _rootPosition, t);
            root.rotation = Quaternion.Slerp(root.rotation, _rootRotation, t);
            // Velocity is blended only on non-kinematic bodies.
            if (!root.isKinematic)
                root.linearVelocity = Vector3.Lerp(root.linearVelocity, _rootVelocity, t);
        }
    }
}
