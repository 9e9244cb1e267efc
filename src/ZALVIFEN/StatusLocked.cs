/*
 * Defines an asset and the status it builds, which pins a pawn in place. The work happens on the
 * owning client, or on the server for an AI pawn. Activation saves the controller rigidbody's
 * constraints, freezes position and X/Z rotation, and clears velocities. Deactivation restores the
 * saved constraints.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenuAttribute(fileName = "StatusLocked", menuName = "ZALVIFEN/Status/StatusLocked")]
    public class StatusLockedSO : StatusSO
    {
        public override Status NewInstance(Pawn pawn)
        {
            return new StatusLocked(this, pawn);
        }
    }

    public class StatusLocked : Status
    {
        /// <summary>
        /// Saved at activation and written back at deactivation. It keeps its default value if
        /// activation did not reach the rigidbody.
        /// </summary>
        private RigidbodyConstraints _originalConstraints;
        public StatusLocked(StatusLockedSO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _pawn = pawn;

        }

        public override void OnActivated(float duration, float timeRemaining)
        {
            base.OnActivated(duration, timeRemaining);

            Debug.Log("StatusLocked activated on " + _pawn.name);
            // OnDeactivated repeats this exact test, so the restore runs on the same peer that did
            // the save.
            if ((_pawn.isClient && _pawn.isOwned) || (_pawn.isServer && _pawn.IsAI))
            {
                if (_pawn.ControllerStateMachine != null)
                {
                    Rigidbody playerRb = _pawn.ControllerStateMachine.Rigidbody;
                    if (playerRb != null)
                    {
                        _originalConstraints = playerRb.constraints;
                        // Y rotation stays free, so the pawn can still turn in place.
                        playerRb.constraints = RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
                        playerRb.linearVelocity = Vector3.zero;
                        // Clearing angular velocity also stops any spin around Y, the one rotation
                        // axis left unfrozen.
                        playerRb.angularVelocity = Vector3.zero;
                    }
                }
            }
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();

            Debug.Log("StatusLocked deactivated on " + _pawn.name);

            if ((_pawn.isClient && _pawn.isOwned) || (_pawn.isServer && _pawn.IsAI))
            {
                if (_pawn.ControllerStateMachine != null)
                {
                    Rigidbody playerRb = _pawn.ControllerStateMachine.Rigidbody;
                    if (playerRb != null)
                    {
                        playerRb.constraints = _originalConstraints;
                    }
                }
            }
        }
    }
}
