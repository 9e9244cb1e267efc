using System;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Walks the NPC toward a position that is re-queried each step. Idle plays on arrival and Move
    /// plays once when movement starts.
    /// </summary>
    public class StateNpcMoveToPositionComponent : StateComponentBase
    {
        [Serializable]
        public class Settings
        {
            public float stoppingDistance = 1f;
            public float maxSpeed = 3f; // Speed to use when moving to position
        }
        
        NpcBehaviour _npcBehaviour;
        Func<Vector3> _positionProvider;
        Settings _settings;
        
        bool _hasReachedDestination = false;
        bool _wasMoving = false;
        
        public StateNpcMoveToPositionComponent(NpcBehaviour npcBehaviour, Func<Vector3> positionProvider, Settings settings = null)
        {
            _npcBehaviour = npcBehaviour;
            _positionProvider = positionProvider;
            // A null settings argument falls back to a stoppingDistance of 1 and a maxSpeed of 3.
            _settings = settings ?? new Settings();
        }
        
        public override void FixedUpdateComponent()
        {
            if (_npcBehaviour == null || _positionProvider == null)
                return;
                
            Vector3 targetPosition = _positionProvider();

            // If there is no line of sight, the goal is clipped to the first obstacle hit on the
            // straight line.
            if (!_npcBehaviour.targeting.CheckLineOfSight(targetPosition))
                targetPosition = GetClosestPointOnWall(targetPosition);

            // This is straight-line distance to the possibly clipped point, not path length.
            float distanceToTarget = Vector3.Distance(_npcBehaviour.transform.position, targetPosition);

            // Always look at the target position while moving or stopped
            if (_npcBehaviour)
            {
                _npcBehaviour.SetDirectionFacingNormalized();
            }
            
            // Check if we've reached the destination
            if (distanceToTarget <= _settings.stoppingDistance)
            {
                // Only the first step of an arrival pauses and plays Idle. Later steps in range
                // just return.
                if (!_hasReachedDestination)
                {
                    _hasReachedDestination = true;
                    _npcBehaviour.PauseNavigation();
                    _npcBehaviour.IsMoving = false;
                    _npcBehaviour.IsSprinting = false;
                    _wasMoving = false;

                    // Play idle animation when reaching destination
                    if (_npcBehaviour.isServer)
                    {
                        _npcBehaviour.RpcPlayAnimation("Idle");
                    }
                }
                return;
            }
            
            // Reset the reached destination flag if we're moving away
            if (_hasReachedDestination)
            {
                _hasReachedDestination = false;
            }
            
            // Set up NavMesh destination
            _npcBehaviour.Agent.speed = _settings.maxSpeed;
            // Keeps the agent's own stopping range equal to the manual arrival check.
            _npcBehaviour.Agent.stoppingDistance = _settings.stoppingDistance;
            _npcBehaviour.Agent.SetDestination(targetPosition);
            _npcBehaviour.ResumeNavigation();
            _npcBehaviour.IsMoving = true;
            _npcBehaviour.IsSprinting = true;
            
            // Play move animation when starting to move
            if (!_wasMoving && _npcBehaviour.isServer)
            {
                // _wasMoving makes Move play once per run of movement. Arrival clears it.
                _npcBehaviour.RpcPlayAnimation("Move");
            }
            _wasMoving = true;
        }
        
        public override void OnExitState(IState toState = null)
        {
            // Always pause navigation when exiting state to prevent ongoing movement
            if (_npcBehaviour != null)
            {
                _npcBehaviour.PauseNavigation();
                _npcBehaviour.IsMoving = false;
                _npcBehaviour.IsSprinting = false;
                
                // Reset to idle animation when forced to move elsewhere
                if (_npcBehaviour.isServer)
                {
                    _npcBehaviour.RpcPlayAnimation("Idle");
                }
            }
            
            // Reset state variables
            _hasReachedDestination = false;
            _wasMoving = false;
        }

        /// <summary>
        /// Raycasts only as far as the target, against the obstacle layer, ignoring triggers. It
        /// returns the hit point, or the unchanged target if nothing is hit.
        /// </summary>
        private Vector3 GetClosestPointOnWall(Vector3 targetPosition)
        {
            Vector3 myPosition = _npcBehaviour.transform.position;
            Vector3 direction = (targetPosition - myPosition).normalized;
            float distance = Vector3.Distance(myPosition, targetPosition);

            LayerMask obstacleLayer = _npcBehaviour.targeting.ObstacleLayer;
            if (Physics.Raycast(myPosition, direction, out RaycastHit hit, distance, obstacleLayer, QueryTriggerInteraction.Ignore))
            {
                // Return the closest point on the wall itself, not the target position
                return hit.point;
            }

            return targetPosition;
        }
    }
}
