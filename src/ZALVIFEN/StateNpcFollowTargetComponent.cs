/*
 * Drives an NPC relative to its current target while this state is active, and does nothing on
 * ticks where no target is set. With retreat disabled, it follows the target on every fixed tick.
 * With retreat enabled, the target's distance picks one of three bands: retreat when at or under
 * minDistance minus retreatBuffer, follow when beyond minDistance, and optional random roaming in
 * between. Each branch sets the destination, the facing, whether navigation runs, and the IsMoving
 * and IsSprinting flags on the NpcBehaviour. Exit stops navigation and clears the roaming state.
 */
using System;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    public class StateNpcFollowTargetComponent : StateComponentBase
    {
        [Serializable]
        public class Settings
        {
            [Space(5)]
            public bool retreatUnderMinDistance = false;
            [Tooltip("If true, the npc will move backwards when retreating, keeping its look direction towards the target")]
            public bool retreatLookAtTarget = false;

            [Space(5)]
            [Tooltip("If true, the npc will roam randomly when in buffer range.")]
            public bool inRangeRoaming = false;
            public bool roamingLookAtTarget = false;

            /// <summary>
            /// Used as the follow threshold, as the base of both destination distances, and as the
            /// stop check inside DoFollow.
            /// </summary>
            [Tooltip("If distance to target is under this distance, stop moving.")]
            [Min(0)]
            public float minDistance = 1f;
            [Tooltip("Minimum angle from the target to move towards it. 0 = disabled.")]
            [Range(0, 180)]
            public float minAngleFromTarget = 45f;
            /// <summary>
            /// Sets the size of the band between retreating and following, and 0.75 of it shifts
            /// both the retreat and follow destinations.
            /// </summary>
            [Tooltip("Buffer distance added to minDistance when retreating")]
            [Min(0.25f)]
            public float retreatBuffer =1f;

            /// <summary>
            /// A new interval is drawn from this range at each roaming check, and its max is also
            /// the wait applied after reaching a roam point.
            /// </summary>
            [Tooltip("How often (in seconds) to randomly check whether to move or stay still.")]
            public RangeFloat randomCheckIntervalRange = new RangeFloat(0.25f, 2f);
            [Tooltip("Probability (0-1) of moving to a random location vs staying still. 0.5 = 50% chance to move.")]
            [Range(0, 1)]
            public float moveChance = 0.6f;
            [Min(0.1f)]
            public float roamDistance = 2;

            [Space(10)]
            public bool debugEnabled = true;
        }

        NpcBehaviour _npcBehaviour;
        Settings _settings;

        // In-range roaming state
        Vector3? _currentRandomDestination;
        /// <summary>
        /// Despite its name, this holds the time of the next roaming check. At 0, the first check
        /// runs at once.
        /// </summary>
        float _lastRandomCheckTime = 0f;

        public StateNpcFollowTargetComponent(NpcBehaviour npcBehaviour, Settings settings)
        {
            _npcBehaviour = npcBehaviour;
            _settings = settings;
        }

        public override void FixedUpdateComponent()
        {
            if (_npcBehaviour.CurrentTarget == null)
                return;

            // Draw min distance circle
            if (_settings.debugEnabled)
                DebugExtension.DebugCircle(_npcBehaviour.CurrentTarget.position, Color.yellow, _settings.minDistance);

            // Read before branching, so all three bands compare against the same distance on this
            // tick.
            float distanceToTarget = _npcBehaviour.targeting.DistanceToTarget;

            if (!_settings.retreatUnderMinDistance)
            {
                DoFollow();
            }
            else
            {
                // Example: minDistance 3 and retreatBuffer 1 give 2, so the NPC retreats at 2 or
                // less, follows beyond 3, and roams between them. The defaults of 1 and 1 give 0,
                // so retreat then needs a distance of 0 or less.
                float retreatDistance = (_settings.minDistance - _settings.retreatBuffer);

                if (_settings.debugEnabled)
                {
                    DebugExtension.DebugCircle(_npcBehaviour.CurrentTarget.position, Color.red, distanceToTarget);
                    DebugExtension.DebugCircle(_npcBehaviour.CurrentTarget.position, Color.yellow, retreatDistance);
                }
                
                // If target is within retreat distance, move away
                if (distanceToTarget <= retreatDistance)
                {
                    _currentRandomDestination = null; // Cancel in-range random roaming

                    // Calculate retreat destination: move backwards from target to be at buffer distance
                    Vector3 directionAwayFromTarget = (_npcBehaviour.transform.position - _npcBehaviour.CurrentTarget.position).normalized;
                    // The retreat point lies past the NPC on the line from the target. With
                    // retreatDistance 2, retreatBuffer 1 and StoppingDistance 0.5, it sits 2 +
                    // 0.75 + 0.5 = 3.25 from the target, which is beyond minDistance 3.
                    float bufferDistance = retreatDistance + (_settings.retreatBuffer * 0.75f) + _npcBehaviour.StoppingDistance;
                    Vector3 retreatDestination = _npcBehaviour.CurrentTarget.position + (directionAwayFromTarget * bufferDistance);

                    // Move to retreat destination
                    _npcBehaviour.SetDestination(retreatDestination);

                    if (_settings.retreatLookAtTarget)
                        _npcBehaviour.SetDirectionLookAt(_npcBehaviour.CurrentTarget.position);
                    else
                        _npcBehaviour.SetDirectionFacing();

                    _npcBehaviour.ResumeNavigation();
                    _npcBehaviour.IsMoving = true;
                    _npcBehaviour.IsSprinting = true;
                }
                // Follow/stay as useual within max distance
                else if (distanceToTarget > _settings.minDistance)
                {
                    _currentRandomDestination = null; // Cancel in-range random roaming
                    DoFollow();
                }
                // In buffer zone movement
                else if (_settings.inRangeRoaming)
                {
                    // With roaming off, this band makes no navigation calls on this tick, so
                    // whatever movement the previous tick set keeps running.
                    DoInRangeRoaming();
                }
            }

            void DoFollow()
            {
                // Calculate follow destination: direction towards target, subtract buffer distance
                Vector3 directionTowardsTarget = (_npcBehaviour.transform.position - _npcBehaviour.CurrentTarget.position).normalized;
                // The destination sits on the line from the target through the NPC. For example,
                // minDistance 3, retreatBuffer 1 and StoppingDistance 0.5 put it 3 - 0.75 - 0.5 =
                // 1.75 from the target. A negative result puts it on the far side of the target.
                float bufferDistance = _settings.minDistance - (_settings.retreatBuffer * 0.75f) - _npcBehaviour.StoppingDistance;
                Vector3 followDestination = _npcBehaviour.CurrentTarget.position + (directionTowardsTarget * bufferDistance);
                _npcBehaviour.SetDestination(followDestination);

                _npcBehaviour.SetDirectionFacing();

                // Show the direction the npc is facing towards the target
                if (_settings.debugEnabled)
                    DebugExtension.DebugArrow(_npcBehaviour.transform.position, _npcBehaviour.CurrentTargetDirection, Color.yellow);

                // Stop if already close enough to target, or if the angle is too high.
                if (_npcBehaviour.RemainingDistance <= _settings.minDistance || (_settings.minAngleFromTarget > 0 && _npcBehaviour.AngleTowardsDirection > _settings.minAngleFromTarget))
                {
                    _npcBehaviour.PauseNavigation();
                    _npcBehaviour.IsMoving = false;
                    _npcBehaviour.IsSprinting = false;
                }
                else
                {
                    _npcBehaviour.ResumeNavigation();
                    _npcBehaviour.IsMoving = true;
                    _npcBehaviour.IsSprinting = true;
                }
            }

            void DoInRangeRoaming()
            {
                // If time to check for new movement
                if (Time.time >= _lastRandomCheckTime)
                {
                    // A fresh interval is drawn per check, so the NPC's move-or-idle decisions
                    // come at uneven times.
                    float randomCheckInterval = UnityEngine.Random.Range(_settings.randomCheckIntervalRange.min, _settings.randomCheckIntervalRange.max);
                    _lastRandomCheckTime = Time.time + randomCheckInterval;

                    // Check if we should move or stay still
                    bool wantToMove = UnityEngine.Random.value < _settings.moveChance;
                    if (wantToMove)
                    {
                        Vector3 directionToTarget = _npcBehaviour.CurrentTarget.position - _npcBehaviour.transform.position;
                        Vector3 normalizedDirectionToTarget = directionToTarget.normalized;
                        // Crossing with +Y or -Y, picked by a coin flip, gives a horizontal vector
                        // at right angles to the target direction, on the left or right side. The
                        // random circle offset then skews it, and the result is scaled by
                        // roamDistance.
                        Vector3 perpendicular = Vector3.Cross(new Vector3(0, UnityEngine.Random.value > 0.5f ? 1 : -1), normalizedDirectionToTarget).normalized;
                        perpendicular += Utilities.Utility.v3(UnityEngine.Random.insideUnitCircle);
                        // Move to location away from the target
                        _currentRandomDestination = _npcBehaviour.transform.position + (perpendicular * _settings.roamDistance);
                        _npcBehaviour.SetDestination(_currentRandomDestination.Value);
                    }
                    else
                    {
                        _currentRandomDestination = null;
                    }
                }

                // Just continue moving to current destination
                if (_currentRandomDestination.HasValue)
                {
                    // If arrived at destination, delay the next move check by the max interval
                    if (Vector3.Distance(_npcBehaviour.transform.position, _currentRandomDestination.Value) < 0.5f)
                    {
                        // Arriving within 0.5 pushes the next decision a full max interval out.
                        // With the default range of 0.25 to 2, that is 2 seconds of idling.
                        _lastRandomCheckTime = Time.time + _settings.randomCheckIntervalRange.max;
                        _currentRandomDestination = null; // Mark as arrived
                    }

                    // If still moving
                    if (_currentRandomDestination != null)
                    {
                        _npcBehaviour.ResumeNavigation();
                        _npcBehaviour.IsMoving = true;
                        _npcBehaviour.IsSprinting = false;
                    }
                    // Else, if we just arrived at the destination, idle.
                    else
                    {
                        _npcBehaviour.PauseNavigation();
                        _npcBehaviour.IsMoving = false;
                        _npcBehaviour.IsSprinting = false;
                    }

                    if (_settings.roamingLookAtTarget)
                        _npcBehaviour.SetDirectionLookAt(_npcBehaviour.CurrentTarget.position);
                    else
                        _npcBehaviour.SetDirectionFacing();
                }
                else
                {
                    // Just stay still
                    _npcBehaviour.PauseNavigation();
                    _npcBehaviour.IsMoving = false;
                    _npcBehaviour.IsSprinting = false;
                    _npcBehaviour.SetDirectionLookAt(_npcBehaviour.CurrentTarget.position);
                }
            }
        }

        public override void OnExitState(IState toState = null)
        {
            _npcBehaviour.PauseNavigation();
            _npcBehaviour.IsMoving = false;
            _npcBehaviour.IsSprinting = false;
            
            // Reset random movement state
            _currentRandomDestination = null;
            // Zeroing this makes the first roaming check on the next entry run immediately instead
            // of waiting out an old interval.
            _lastRandomCheckTime = 0f;
        }
    }
}
