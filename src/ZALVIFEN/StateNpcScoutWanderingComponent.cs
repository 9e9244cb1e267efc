/*
 * On entry, the server picks a random navmesh point around the NPC and sends the agent there. Each
 * fixed step while a path exists, the NPC turns toward its heading and the agent pauses when the
 * turn angle is too large. On arrival, the NPC stops, plays Idle, and fires the transition one
 * step later. Exit stops the agent and clears the flags. Unlike enter and exit,
 * FixedUpdateComponent has no server check.
 */
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
  public class StateNpcScoutWanderingComponent : StateComponentBase
  {
    [System.Serializable]
    public class Settings
    {
      [Min(0f)]
      public float minWanderRadius = 1f;
      [Min(0f)]
      public float wanderRadius = 15f;
    }


    private NpcBehaviour _npcBehaviour = null;


    private Settings _settings = null;
    private System.Action _transitionAction = null;

    private bool _isCurrentlyMoving = false;
    private bool _hasReachedDestination = false;
    private bool _transitionPending = false;
    /// <summary>
    /// Nothing in this class changes this 45 degree limit.
    /// </summary>
    private float _minAngleFromTarget = 45f; // angle from target to be allowed to move again. initial value is a placeholder

    public StateNpcScoutWanderingComponent(NpcBehaviour npcBehaviour, Settings settings, System.Action transitionAction)
    {
      _npcBehaviour = npcBehaviour;
      _settings = settings;
      _transitionAction = transitionAction;
    }

    public override void OnEnterState(IState fromState = null)
    {
      // only server should handle state transitions
      if (!_npcBehaviour.isServer)
      {
        return;
      }

      _transitionPending = false;
      // The sampling utility is given the NPC position and both radii from the settings.
      Vector3 randomNavmeshPoint = Utility.GetRandomNavMeshPointInRadiusRangeNoProp(_npcBehaviour.transform.position, _settings.minWanderRadius, _settings.wanderRadius);
      _npcBehaviour.CurrentTargetPosition = randomNavmeshPoint;

      _npcBehaviour.Agent.SetDestination(_npcBehaviour.CurrentTargetPosition);

      _npcBehaviour.Agent.isStopped = false;

      _npcBehaviour.IsMoving = true;
      _isCurrentlyMoving = true;
      _hasReachedDestination = false;

      // This stopping distance matches the 1.5 arrival threshold used in FixedUpdateComponent.
      _npcBehaviour.Agent.stoppingDistance = 1.5f;
    }

    public override void FixedUpdateComponent()
    {
      // The transition is deferred to the step after arrival, and the pending flag is cleared
      // before invoking it, so it fires once.
      if (_transitionPending)
      {
        _transitionPending = false;
        _transitionAction?.Invoke(); // perform the delayed transition instead of updating
        return;
      }

      // update animation based on NPC movement state
      if (_npcBehaviour.Agent.hasPath && !_npcBehaviour.Agent.pathPending)
      {
        if (_npcBehaviour.Agent.steeringTarget != Vector3.zero)
          _npcBehaviour.SetDirectionFacingNormalized();

        // check if reached destination
        if (_npcBehaviour.Agent.remainingDistance <= 1.5f || (_npcBehaviour.Agent.pathEndPosition - _npcBehaviour.transform.position).sqrMagnitude < 1.5f)
        {
          if (!_hasReachedDestination)
          {
            _hasReachedDestination = true;
            _npcBehaviour.Agent.isStopped = true;
            _npcBehaviour.IsMoving = false;
            _npcBehaviour.IsSprinting = false;
            _isCurrentlyMoving = false;
            _npcBehaviour.RpcPlayAnimation("Idle");


            _transitionPending = true; // delay transition to prevent collision with caught state
          }
          return;
        }


        // Above 45 degrees, the agent stops and only turns until the heading is within the limit,
        // then it resumes.
        if (_minAngleFromTarget > 0f && _npcBehaviour.AngleTowardsDirection > _minAngleFromTarget)
        {
          // if angle to target is too high, pause movement to prevent jitter/spinning
          _npcBehaviour.Agent.isStopped = true;
          _npcBehaviour.IsMoving = false;
        }
        else
        {
          _npcBehaviour.Agent.isStopped = false;
          _npcBehaviour.IsMoving = true;
        }

        if (_hasReachedDestination)
        {
          _hasReachedDestination = false; // reset in case we move away
        }
        if (!_isCurrentlyMoving)
        {
          _isCurrentlyMoving = true;
          _npcBehaviour.Agent.isStopped = false;
          _npcBehaviour.IsMoving = true;
        }
      }
    }

    public override void OnExitState(IState toState = null)
    {
      if (!_npcBehaviour.isServer)
      {
        return;
      }

      _transitionPending = false;
      _npcBehaviour.Agent.isStopped = true;
      _npcBehaviour.IsMoving = false;
      _isCurrentlyMoving = false;
      _hasReachedDestination = false;
    }
  }
}
