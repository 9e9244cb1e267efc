/*
 * Calls the supplied transition on every fixed step that the targeting has no pawn target. There
 * is no server check and no latch, so the callback may run repeatedly while the target stays
 * missing.
 */
using UnityEngine;

namespace ZALVIFEN
{
  public class StateNpcOnTargetLostComponent : StateComponentBase
  {
    protected NpcTargeting _targeting = null;

    private System.Action _transitionAction = null;

    public StateNpcOnTargetLostComponent(NpcTargeting targeting, System.Action transitionAction)
    {
      _targeting = targeting;
      _transitionAction = transitionAction;
    }

    public override void FixedUpdateComponent()
    {
      if (_targeting.PawnTarget == null)
      {
        _transitionAction();
      }
    }
  }
}
