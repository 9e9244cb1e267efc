/*
 * Calls the supplied transition on each fixed step that the targeting reports a pawn target, but
 * only once an optional minimum time since entering the state has passed. No server check is made
 * here.
 */
using UnityEngine;

namespace ZALVIFEN
{
  public class StateNpcOnTargetFoundComponent : StateComponentBase
  {
    protected NpcTargeting _targeting = null;

    private System.Action _transitionAction = null;

    private float _minTimeUntilTransition = 0f;
    private float _enterTime = 0;

    public StateNpcOnTargetFoundComponent(NpcTargeting targeting, System.Action foundTargetTransition, float minTime = 0f)
    {
      _targeting = targeting;
      _transitionAction = foundTargetTransition;
      _minTimeUntilTransition = minTime;
    }

    public override void OnEnterState(IState fromState = null)
    {
      base.OnEnterState(fromState);
      _enterTime = Time.time;
    }

    public override void FixedUpdateComponent()
    {
      // A minTime of 0 skips the wait. For example, with minTime 1.5 and entry at t=10, nothing
      // fires before t=11.5.
      if (_minTimeUntilTransition > 0f && Time.time - _enterTime < _minTimeUntilTransition)
      {
        return;
      }

      if (_targeting.PawnTarget != null)
      {
        _transitionAction();
      }
    }
  }
}
