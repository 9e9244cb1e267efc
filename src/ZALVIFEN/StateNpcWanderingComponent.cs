/*
 * Server-side wandering: it sends an NPC to one random navmesh point nearby and hands control back
 * through a callback once the NPC arrives. The target is picked on entry, between the minimum and
 * the maximum wander radius. On each fixed step the NPC turns toward its path and moves only when
 * it roughly faces that way. Whenever no path exists and none is pending, the same destination is
 * requested again.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public class StateNpcWanderingComponent : StateComponentBase
    {
        private NpcBehaviour _npcBehaviour;
        private Settings _settings;
        private System.Action _transitionAction;
        private Vector3 _targetPosition;

        public StateNpcWanderingComponent(
            NpcBehaviour npcBehaviour, 
            Settings settings, 
            System.Action transitionAction)
        {
            _npcBehaviour = npcBehaviour;
            _settings = settings;
            _transitionAction = transitionAction;
        }

        public override void OnEnterState(IState fromState = null)
        {
            if (!_npcBehaviour.isServer) return;

            Vector3 currentPos = _npcBehaviour.transform.position;
            _targetPosition = Utilities.Utility.GetRandomNavMeshPointInRadiusRange(
                currentPos,
                _settings.minWanderRadius,
                _settings.wanderRadius,
                30);

            _npcBehaviour.CurrentTargetPosition = _targetPosition;
            _npcBehaviour.SetDestination(_npcBehaviour.CurrentTargetPosition);
        }

        public override void FixedUpdateComponent()
        {
            // Steering and the arrival test run only once a computed path exists.
            if (_npcBehaviour.HasPath && !_npcBehaviour.HasPathPending)
            {
                _npcBehaviour.SetDirectionFacing();

                // With the default 45 degrees, an NPC facing 60 degrees away pauses and turns
                // before it moves; 0 turns this check off.
                if (_settings.minAngleFromTarget <= 0f ||
                    _npcBehaviour.AngleTowardsDirection <= _settings.minAngleFromTarget)
                {
                    _npcBehaviour.ResumeNavigation();
                    _npcBehaviour.IsMoving = true;
                }
                else
                {
                    _npcBehaviour.PauseNavigation();
                    _npcBehaviour.IsMoving = false;
                }

                // Arrival is either half a unit of path left or a squared distance to the path end
                // under 0.5, that is about 0.71 units.
                if (_npcBehaviour.RemainingDistance <= 0.5f ||
                    (_npcBehaviour.PathEndPosition - _npcBehaviour.transform.position).sqrMagnitude < 0.5f)
                {
                    _transitionAction();
                }
            }
            else if (!_npcBehaviour.HasPathPending)
            {
                // No path and none pending means the request failed or was cleared, so the same
                // target is requested again.
                _npcBehaviour.SetDestination(_targetPosition);
            }
        }

        public override void OnExitState(IState toState = null)
        {
            if (!_npcBehaviour.isServer) return;
            _npcBehaviour.PauseNavigation();
            _npcBehaviour.IsMoving = false;
        }

        [System.Serializable]
        public class Settings
        {
            public global::Utilities.RangeFloat maxDurationRange = new global::Utilities.RangeFloat(8f, 16f);
            [Min(0f)] public float minWanderRadius = 1f;
            [Min(0f)] public float wanderRadius = 15f;

            [Tooltip("Minimum angle from the target to move towards it. 0 = disabled.")]
            [Range(0f, 180f)] public float minAngleFromTarget = 45f;
        }
    }
}
