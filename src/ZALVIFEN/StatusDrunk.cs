/*
 * Asset and runtime status for being drunk. On the server, activation and deactivation each spawn
 * a magic poof and raise or lower the pawn's hiding-lock count. On the owning client they switch
 * the drunk overlay and input inversion on or off.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "StatusDrunk", menuName = "ZALVIFEN/Status/StatusDrunk")]
    public class StatusDrunkSO : StatusSO
    {
        public override Status NewInstance(Pawn pawn)
        {
            return new StatusDrunk(this, pawn);
        }
    }

    public class StatusDrunk : Status
    {
        public StatusDrunk(StatusDrunkSO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _pawn = pawn;
        }

        public override void OnActivated(float duration, float timeRemaining)
        {
            base.OnActivated(duration, timeRemaining);

            if (_pawn.isServer)
            {
                // Hiding locks are counted, so overlapping sources stack and the pawn stays hidden
                // until every one is released.
                _pawn.Blackboard.IsHidingLocks++;
                _pawn.View.RpcSpawnMagicPoof();
            }
            if (_pawn.isClient && _pawn.isOwned)
            {
                UIManager.Instance.uiGame.uiOverlayEffects.ToggleDrunkOverlay(true);
                InputManager.Instance.InputInverted = true;
            }
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();

            if (_pawn.isServer)
            {
                _pawn.Blackboard.IsHidingLocks--;
                _pawn.View.RpcSpawnMagicPoof();
            }
            if (_pawn.isClient && _pawn.isOwned)
            {
                UIManager.Instance.uiGame.uiOverlayEffects.ToggleDrunkOverlay(false);
                // Input inversion is a plain switch, so deactivation turns it off whatever else
                // turned it on.
                InputManager.Instance.InputInverted = false;
            }
        }
    }
}
