using System;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Runs only on the server. Moves the NPC toward CurrentTargetPosition, pauses while it faces
    /// too far off the path, and invokes the transition once it is within stopDistance.
    /// </summary>
    public class StateNpcFollowPositionComponent : StateComponentBase
    {
        NpcBehaviour _npcBehaviour;
        Action _transitionAction;

        float _minAngleFromTarget;
        float _stopDistance;
        float _alwaysUpdateInterval;
        float _nextUpdateTime;

        public StateNpcFollowPositionComponent(NpcBehaviour npcBehaviour, Action transitionAction, float minAngleFromTarget = 45, float stopDistance = 0.5f, float alwaysUpdateInterval = 0f)
        {
            _alwaysUpdateInterval = alwaysUpdateInterval;
            _npcBehaviour = npcBehaviour;
            _transitionAction = transitionAction;
            _minAngleFromTarget = minAngleFromTarget;
            _stopDistance = stopDistance;
        }

        public override void OnEnterState(IState fromState = null)
        {
            if (!_npcBehaviour.isServer)
                return;

            _npcBehaviour.SetDestination(_npcBehaviour.CurrentTargetPosition);
            // With alwaysUpdateInterval 0, the destination is set only here. A positive value
            // re-issues it on that period, so a moving target is followed.
            _nextUpdateTime = Time.time + _alwaysUpdateInterval;
        }

        public override void FixedUpdateComponent()
        {
            if (!_npcBehaviour.isServer)
                return;

            // Follow a target position that keeps moving (a patrol point, a retreat spot).
            if (_alwaysUpdateInterval > 0f && Time.time >= _nextUpdateTime)
            {
                _nextUpdateTime = Time.time + _alwaysUpdateInterval;
                _npcBehaviour.SetDestination(_npcBehaviour.CurrentTargetPosition);
            }
            
            if (_npcBehaviour.HasPath)
            {
                // Steering and arrival checks wait until the path has finished computing.
                if (_npcBehaviour.HasPathPending)
                    return;

                _npcBehaviour.SetDirectionFacing();

                // If min angle is over 0, stop moving if the angle difference is too high.
                if (_minAngleFromTarget > 0 && _npcBehaviour.AngleTowardsDirection > _minAngleFromTarget)
                {
                    // A minAngleFromTarget of 0 or less disables this pause, so the NPC moves
                    // whatever its facing.
                    _npcBehaviour.PauseNavigation();
                    _npcBehaviour.IsMoving = false; // Ensure IsMoving reflects paused state
                } 
                else
                {
                    _npcBehaviour.ResumeNavigation();
                    _npcBehaviour.IsMoving = true; // Navigation resumed, set IsMoving true
                }

                // Check if already arrived.
                if (_npcBehaviour.RemainingDistance <= _stopDistance || 
                    (_npcBehaviour.PathEndPosition - _npcBehaviour.transform.position).sqrMagnitude < _stopDistance /*Prevent agent getting stuck*/)
                {
                    _npcBehaviour.PauseNavigation();
                    // Arrival is not latched, so the transition is invoked on every fixed step
                    // until the state is left.
                    _transitionAction.Invoke();
                }
            }
            else
            {
                // Cancel compute new path if already near target.
                if ((_npcBehaviour.transform.position - _npcBehaviour.Destination).sqrMagnitude < _stopDistance)
                {
                    // With no path, being near Destination still counts as arrival. This avoids
                    // waiting on a new path computation.
                    _npcBehaviour.PauseNavigation();
                    _transitionAction.Invoke();
                }
            }
        }

        public override void OnExitState(IState toState = null)
        {
            if (!_npcBehaviour.isServer)
                return;

            // Always pause navigation when exiting state to prevent ongoing movement
            _npcBehaviour.PauseNavigation();
            _npcBehaviour.IsMoving = false;
        }
    }
}
