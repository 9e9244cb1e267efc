using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Clears the target on the first step and again after the minimum wait. It transitions only
    /// once a target appears after the second clear.
    /// </summary>
    public class StateNpcOnNewTargetFoundComponent : StateComponentBase
{
    protected NpcTargeting _targeting;

    System.Action _transitionAction;
    float _minTimeUntilTransition;
    float _enterTime;

    bool _hasClearedTargetAtStart;
    bool _hasClearedTargetAtEnd;

    public StateNpcOnNewTargetFoundComponent(NpcTargeting targeting, System.Action transitionAction, float minTimeUntilTransition = 0)
    {
        _targeting = targeting;
        _transitionAction = transitionAction;
        _minTimeUntilTransition = minTimeUntilTransition;
    }

    public override void OnEnterState(IState fromState = null)
    {
        base.OnEnterState(fromState);
        
        _enterTime = Time.time;
        _hasClearedTargetAtStart = false;
        _hasClearedTargetAtEnd = false;
    }

    public override void FixedUpdateComponent()
    {
        // Clear target at the start of the state
        if (!_hasClearedTargetAtStart)
        {
            _targeting.SetTarget(null);
            _hasClearedTargetAtStart = true;
            return; // Don't transition on the same frame we clear
        }

        // Wait for minimum time to pass
        if (_minTimeUntilTransition > 0 && (Time.time - _enterTime < _minTimeUntilTransition))
            return;

        // Clear target at the end before checking for new target
        if (!_hasClearedTargetAtEnd)
        {
            // Any target acquired during the wait is dropped here, so only one found afterwards
            // counts.
            _targeting.SetTarget(null);
            _hasClearedTargetAtEnd = true;
            return; // Don't transition on the same frame we clear
        }

        if (_targeting.PawnTarget != null)
        {
            // This is invoked on every step while a target exists.
            _transitionAction.Invoke();
        }
    }
}
}
