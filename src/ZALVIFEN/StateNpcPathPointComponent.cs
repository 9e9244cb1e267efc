/*
 * Moves an NPC along waypoints given relative to its pose at construction, choosing the next
 * waypoint each time the state is entered. OnEnterState converts the current waypoint to world
 * space and advances the index if the NPC is within 1 unit of it. It also rolls a wait duration
 * and writes the world point to NpcBehaviour.CurrentTargetPosition. FixedUpdateComponent counts
 * that wait and then calls pointWaitTransition. Once a non-looping, non-ping-pong path has ended,
 * it calls pathFinishedTransition instead. Index, direction and finished flag persist across
 * entries, so progress carries over between visits to the state.
 */
using System;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
  public class StateNpcPathPointComponent : StateComponentBase
  {
    [Serializable]
    public class Settings
    {
      [OverrideInstanceField] public Vector3[] waypoints;
      [Tooltip("How long to wait at each waypoint")]
      [OverrideInstanceField] public RangeFloat pointWaitDurationRange = new RangeFloat(1f, 1f);
      [Tooltip("How long to wait at the end of the path (reached last waypoint)")]
      [OverrideInstanceField] public RangeFloat pathEndWaitDurationRange = new RangeFloat(1f, 2f);
      [Tooltip("Whether to loop back to the first waypoint")]
      [OverrideInstanceField] public bool isLoop = false;
      [Tooltip("Whether to ping-pong back and forth between waypoints")]
      [OverrideInstanceField] public bool pingPong = false;

      /// <summary>
      /// Forces the first waypoint to the local origin so the path starts at the anchor point, and
      /// replaces an empty array with that single point. When both modes are set, loop wins and
      /// pingPong is cleared.
      /// </summary>
      internal void OnValidate()
      {
        if (waypoints.Length == 0)
        {
          waypoints = new Vector3[] { Vector3.zero };
        }
        else if (waypoints[0] != Vector3.zero)
        {
          waypoints[0] = Vector3.zero;
        }

        if (pingPong && isLoop)
        {
          Debug.LogWarning("MovingPlatform cannot have both pingPong and loop enabled. Defaulting to loop.");
          pingPong = false;
        }
      }
    }

    private NpcBehaviour _npcBehaviour = null;


    private Settings _settings = null;
    private System.Action _pointWaitTransition = null;
    private System.Action _pathFinishedTransition = null;

    /// <summary>
    /// Both values are captured in the constructor, so the path stays anchored where the NPC stood
    /// when the component was built, not where it is on each entry.
    /// </summary>
    private Vector3 _worldPosition = Vector3.zero;
    private Quaternion _initialRotation = Quaternion.identity;

    private int _currentWaypointIndex = 0;
    private bool _reverse = false;
    /// <summary>
    /// Nothing in this class clears this flag once it is set, so a finished path stays finished on
    /// every later entry.
    /// </summary>
    private bool _isFinished = false;
    public bool IsFinished => _isFinished;

    private float _pointWaitTimer = 0;
    private float _pointWaitDuration = 0;

    public Vector3 CurrentWaypointPosition;

    public StateNpcPathPointComponent(NpcBehaviour npcBehaviour, Settings settings, System.Action pointWaitTransition, System.Action pathFinishedTransition)
    {
      _npcBehaviour = npcBehaviour;
      _settings = settings;
      _pointWaitTransition = pointWaitTransition;
      _pathFinishedTransition = pathFinishedTransition;

      _worldPosition = _npcBehaviour.transform.position; // save world position
      _initialRotation = _npcBehaviour.transform.rotation;
    }

    public override void OnEnterState(IState fromState = null)
    {
      base.OnEnterState(fromState);

      if (_isFinished)
        return;

      // The timer resets on every entry. If the waypoint was not reached, _pointWaitDuration keeps
      // the previously rolled value.
      _pointWaitTimer = 0f;

      // recalculate position since we rotate relative to the rotation at start
      CurrentWaypointPosition = _worldPosition + (_initialRotation * _settings.waypoints[_currentWaypointIndex]);

      // A squared distance below 1 means the NPC is within 1 world unit of the waypoint.
      if ((_npcBehaviour.transform.position - CurrentWaypointPosition).sqrMagnitude < 1f) // check if waypoint reached
      {
        // Reached path end
        if (_reverse ? _currentWaypointIndex <= 0 : _currentWaypointIndex >= _settings.waypoints.Length - 1)
        {
          if (_settings.pingPong)
          {
            _reverse = !_reverse;
            _currentWaypointIndex = Mathf.Clamp(_currentWaypointIndex + (_reverse ? 1 : -1), 0, _settings.waypoints.Length - 1);
          }
          else if (_settings.isLoop)
          {
            // In loop mode, stepping past the end wraps around. For example, with 3 waypoints,
            // index 2 forward becomes 3, and WrapIndex turns that into 0.
            _currentWaypointIndex = WrapIndex(_currentWaypointIndex + (_reverse ? -1 : 1));
          }
          else
          {
            // Returns without updating CurrentTargetPosition. The next fixed step sees _isFinished
            // and calls pathFinishedTransition.
            _isFinished = true;
            return;
          }
          // hit end of path
          _pointWaitDuration = UnityEngine.Random.Range(_settings.pathEndWaitDurationRange.min, _settings.pathEndWaitDurationRange.max);
        }
        else
        {
          // This is a mid-path advance, such as index 0 forward becoming 1, followed by a wait
          // rolled from the per-point range.
          _currentWaypointIndex = Mathf.Clamp(_currentWaypointIndex + (_reverse ? -1 : 1), 0, _settings.waypoints.Length - 1);
          _pointWaitDuration = UnityEngine.Random.Range(_settings.pointWaitDurationRange.min, _settings.pointWaitDurationRange.max);
        }
      }

      // recalculate position since we rotate relative to the rotation at start
      CurrentWaypointPosition = _worldPosition + (_initialRotation * _settings.waypoints[_currentWaypointIndex]);

      _npcBehaviour.CurrentTargetPosition = CurrentWaypointPosition;
    }

    public override void FixedUpdateComponent()
    {
      if (_isFinished)
      {
        _pathFinishedTransition();
        return;
      }

      // Once the wait elapses, pointWaitTransition is called on every fixed step until the state
      // changes.
      _pointWaitTimer += Time.fixedDeltaTime;

      if (_pointWaitTimer >= _pointWaitDuration)
      {
        _pointWaitTransition();
      }
    }

    /// <summary>
    /// Wraps only one step past either end: -1 becomes the last index in reverse, and Length
    /// becomes 0 going forward.
    /// </summary>
    private int WrapIndex(int index)
    {
      if (_reverse)
      {
        if (index < 0)
          index = _settings.waypoints.Length - 1;
      }
      else
      {
        if (index > _settings.waypoints.Length - 1)
          index = 0;
      }

      return index;
    }
  }
}
