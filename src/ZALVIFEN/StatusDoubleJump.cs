/*
 * Asset and runtime status for a double jump. The asset creates a StatusDoubleJump for a pawn.
 * While the status is active, the local player's client raises the jump component's extra in-air
 * jump count by one, and lowers it again on deactivation. Other instances of the pawn are left
 * unchanged.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "StatusDoubleJump", menuName = "ZALVIFEN/Status/StatusDoubleJump")]
    public class StatusDoubleJumpSO : StatusSO
    {
        [Header("FX")]
        [SerializeField] public GameObject vfxPrefab = null;

        public override Status NewInstance(Pawn pawn)
        {
            return new StatusDoubleJump(this, pawn);
        }
    }

    public class StatusDoubleJump : Status
    {
        public StatusDoubleJump(StatusDoubleJumpSO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _pawn = pawn;
        }

        public override void OnActivated(float duration, float timeRemaining)
        {
            base.OnActivated(duration, timeRemaining);

            if (_pawn.isClient && _pawn.isLocalPlayer)
            {
                ControllerStateMoveJump moveJumpState = _pawn.ControllerStateMachine?.MoveJumpState;
                if (moveJumpState != null)
                {
                    // The increment is paired with the decrement in OnDeactivated, so two active
                    // instances add two jumps and the count returns to its base afterwards.
                    moveJumpState.JumpComponent.AdditiveMaxInAirJumpCount++;
                }
            }
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();

            if (_pawn.isClient && _pawn.isLocalPlayer)
            {
                ControllerStateMoveJump moveJumpState = _pawn.ControllerStateMachine?.MoveJumpState;
                if (moveJumpState != null)
                {
                    moveJumpState.JumpComponent.AdditiveMaxInAirJumpCount--;
                }
            }
        }
    }
}
