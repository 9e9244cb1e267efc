/*
 * Each fixed step on the server, this calls the supplied transition once the NPC's current target
 * is within a distance band and, for a limited time after entering the state, within an angle
 * limit. OnEnterState records the entry time that this angle time window is measured from.
 * FixedUpdateComponent runs its checks in a fixed order: server, target present, optional caller
 * gate, distance, then angle. Any failed check returns before the callback. The callback is
 * invoked on each fixed step where all checks pass.
 */
using FMODUnity;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
  public class StateNpcOnTargetDistTriggerComponent : StateComponentBase
  {
    [System.Serializable]
    public class Settings
    {
      [Tooltip("Distance range to the target to be in to trigger the transition.")]
      public RangeFloat targetDistanceRange = new RangeFloat(0f, 2f);
      /// <summary>
      /// The code lets the transition through only when the target angle is at or below this value,
      /// so it acts as an upper limit.
      /// </summary>
      [Tooltip("Minimum angle from the target to trigger the transition. 0 = disabled.")]
      [Range(0f, 180f)]
      public float minAngleToTargetTrigger = 45f;
      [Tooltip("After this duration, ignore min angle to target check. Used to prevent exploits by constantly rotating around target. 0 = disabled.")]
      [Min(0f)]
      public float minAngleTriggerMaxDuration = 1f;
    }


    private NpcTargeting _targeting = null;


    private Settings _settings = null;
    private System.Func<bool> _canTransitionAction = null;
    private System.Action _transitionAction = null;
    /// <summary>
    /// Time.time at the last OnEnterState, which is the start of the minAngleTriggerMaxDuration
    /// window.
    /// </summary>
    private float _enterTime = 0;

    public StateNpcOnTargetDistTriggerComponent(NpcTargeting targeting, Settings settings, System.Action transitionAction, System.Func<bool> canTransitionAction = null)
    {
      _targeting = targeting;
      _settings = settings;
      _canTransitionAction = canTransitionAction;
      _transitionAction = transitionAction;
    }

    public override void OnEnterState(IState fromState = null)
    {
      base.OnEnterState(fromState);
      _enterTime = Time.time;
    }

    public override void FixedUpdateComponent()
    {
      base.FixedUpdateComponent();

      if (!_targeting.isServer)
        return;

      if (_targeting.Target == null)
        return;

      if (_canTransitionAction != null && !_canTransitionAction())
        return;

      // These debug circles only draw range bounds above zero, around the targeting transform and
      // in the plane of its up axis.
      if (_settings.targetDistanceRange.min > 0f)
        DebugExtension.DebugCircle(_targeting.transform.position, _targeting.transform.up, Color.blue, _settings.targetDistanceRange.min);

      if (_settings.targetDistanceRange.max > 0f)
        DebugExtension.DebugCircle(_targeting.transform.position, _targeting.transform.up, Color.red, _settings.targetDistanceRange.max);

      float distToTarget = _targeting.DistanceToTarget;

      // A max of 0 or less turns the distance test off entirely, and min is then ignored too.
      // Otherwise the band is half-open [min, max): with the default 0..2, a distance of 1.99
      // passes and 2.0 returns.
      if (_settings.targetDistanceRange.max > 0f)
      {
        if (distToTarget < _settings.targetDistanceRange.min || distToTarget >= _settings.targetDistanceRange.max)
          return;
      }

      if (_settings.minAngleToTargetTrigger > 0f)
      {
        // The angle test applies only inside the time window after entry, or always when the
        // duration is 0. Example: angle 45 and duration 1, with the target at 60 degrees: at 0.5 s
        // the step returns, at 1.2 s the angle is ignored and the transition fires.
        if (_settings.minAngleTriggerMaxDuration == 0f || Time.time - _enterTime < _settings.minAngleTriggerMaxDuration)
        {
          float angleToTarget = _targeting.AngleToTarget;

          if (angleToTarget > _settings.minAngleToTargetTrigger)
          {
            return;
          }
        }
      }

      _transitionAction();
    }
  }
}
