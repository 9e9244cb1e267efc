/*
 * Describes a climbable span from a bottom to a top reference point, extended by a per-instance
 * extra height, and starts the pawn's ladder-climbing controller state when used. The server
 * copies the extra height into a SyncVar once instance overrides are applied, so every client
 * computes the same TopPosition; in edit mode the serialized value drives the gizmos. Only pawns
 * with a ladder-climbing state can interact, and any other identity gets a disabled tooltip on
 * hover.
 */
using UnityEngine;
using Mirror;

namespace ZALVIFEN
{
    public class Ladder : Interactable, IOverrideFieldsInitialized
    {
        [Header("Ladder Settings")]
        [SerializeField] Transform topReference;
        [SerializeField] Transform bottomReference;
        [SerializeField] Vector3 facingDirection = Vector3.forward;
        [OverrideInstanceField]
        [SerializeField] float additionalHeight;

        [SyncVar] private float syncedAdditionalHeight;

        public Transform TopReference => topReference;
        public Transform BottomReference => bottomReference;
        /// <summary>
        /// Outside play mode nothing has been synced, so the serialized value is used.
        /// </summary>
        public float AdditionalHeight => Application.isPlaying ? syncedAdditionalHeight : additionalHeight;

        public Vector3 TopPosition
        {
            get
            {
                // Example: bottom at (0,0,0), top at (0,3,0) and additional height 1 give a height
                // of 4 and a top position of (0,4,0); a negative value shortens the span.
                Vector3 diff = TopReference.position - BottomReference.position;
                float height = diff.magnitude + AdditionalHeight;
                return BottomReference.position + diff.normalized * height;
            }
        }

        public Vector3 FacingDirectionVector => transform.TransformDirection(facingDirection).normalized;

        public override void Interact(NetworkIdentity identity)
        {
            // Climbing starts on the machine that called Interact, after the base class has played
            // its effects and passed the interaction on to the server.
            base.Interact(identity);
            if (!identity.TryGetComponent<Pawn>(out var pawn)) { return; }

            TryStartClimbing(pawn);
        }

        /// <summary>
        /// Base is not called, so CanInteractAction callbacks are never consulted here.
        /// </summary>
        public override bool CanInteract(NetworkIdentity identity)
        {
            if (identity == null) { return false; }
            if (!identity.TryGetComponent<Pawn>(out Pawn pawn)) { return false; }
            if (pawn.ControllerStateMachine.GetState<ControllerStateLadderClimbing>() == null) { return false; }

            return true;
        }

        public override void OnHover(NetworkIdentity identity)
        {
            // Base hover is skipped for identities that cannot climb, so they get no outline,
            // hover sound or interact crosshair.
            if (!CanInteract(identity))
            {
                UIManager.Instance.SetNormalCursor();
                string tooltipText = GetTooltipText(identity);
                UIManager.Instance.uiTooltip.ShowTooltip(tooltipText, InputTarget.Interact, false);
                return;
            }

            base.OnHover(identity);
        }

        void TryStartClimbing(Pawn pawn)
        {
            ControllerStateLadderClimbing state = pawn.ControllerStateMachine.GetState<ControllerStateLadderClimbing>();
            if (state == null) { return; }

            state.StartClimbing(this);
        }

        protected virtual bool IsApproachSideValid(NetworkIdentity identity)
        {
            if (identity == null) { return false; }

            Vector3 diff = transform.position - identity.transform.position;
            Vector3 direction = FacingDirectionVector;
            // True when the facing vector points from the identity toward the ladder. Example:
            // facing +Z with the ladder at the origin, a player at z = -2 gives a dot product of 1
            // (valid), and a player at z = 2 gives -1 (invalid); matching positions give a zero
            // vector and false.
            return Vector3.Dot(diff.normalized, direction) > 0f;
        }

        protected virtual string GetTooltipText(NetworkIdentity identity)
        {
            return "Climb Ladder";
        }

        void OnDrawGizmos()
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawLine(BottomReference.position, TopPosition);
            Gizmos.DrawSphere(BottomReference.position, 0.1f);
            Gizmos.DrawSphere(TopPosition, 0.1f);
        }

        public void OnOverrideFieldsInitialized()
        {
            // this is called on the INSTANTIATED PREFAB not the prefab itself
            if (isServer)
            {
                // Only the server writes this value; the SyncVar carries it to clients.
                syncedAdditionalHeight = additionalHeight;
            }
        }

        protected override void OnValidate()
        {
            base.OnValidate();

            // Auto-assign references if not set
            if (topReference == null)
                topReference = transform.Find("TopReference").transform;
            if (bottomReference == null)
                bottomReference = transform.Find("BottomReference").transform;
        }
    }
}
