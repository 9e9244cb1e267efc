/*
 * Lets a controlling pawn fly the gargoyle. FlyingState clears targeting and disables the NavMesh
 * agent on entry, and on the server each UpdateState reads move, aim, sprint and crouch input from
 * the pawn's blackboard. Move input is turned by the aim's horizontal yaw, and sprint and crouch
 * add up or down. The normalized sum moves the body at flySpeed inside a fixed world-height band
 * while it yaws toward the travel direction. Exit re-enables the agent and clears IsMoving.
 */
using UnityEngine;

namespace ZALVIFEN.Npc.Gargoyle
{
    public static class GargoylePlayerControlled
    {
        [System.Serializable]
        public class Settings
        {
            /// <summary>
            /// minHeight and maxHeight bound world-space y, not height above the ground.
            /// </summary>
            [BoxArea, Space(5f)] 
            public float flySpeed = 8f;
            
            [BoxArea, Space(5f)] 
            public float turnSpeed = 5f;
            
            [BoxArea, Space(5f)] 
            public float verticalSpeed = 5f;
            
            [BoxArea, Space(5f)] 
            public float minHeight = 2f;
            
            [BoxArea, Space(5f)] 
            public float maxHeight = 20f;
        }

        public static void Build(GargoyleStateMachine sm, Settings settings)
        {
            IState state = new FlyingState(sm, settings);
            sm.RegisterState(state);
        }
        
        public class FlyingState : NpcState
        {
            private GargoyleStateMachine _sm;
            private Settings _settings;
            
            public FlyingState(GargoyleStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }
        
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                _sm.NetworkisFlying = true;
                
                // Clear the target so the gargoyle doesn't try to turn toward it
                if (_sm._npcBehaviour.targeting != null)
                {
                    _sm._npcBehaviour.targeting.SetTarget(null);
                }
                
                // Switch to flying kinematic mode
                if (_sm._npcBehaviour.Agent != null)
                {
                    _sm._npcBehaviour.Agent.isStopped = true;
                    _sm._npcBehaviour.Agent.enabled = false;
                }
                
                _sm._npcBehaviour.RpcPlayAnimation("Flying");
            }
            
            public override void UpdateState()
            {
                base.UpdateState();
                
                if (!_sm.isServer) return;
                
                // Get input
                Vector3 moveInput = GetMoveInput();
                Vector3 lookDirection = GetLookDirection();
                float verticalInput = GetVerticalInput();
                
                // Calculate fly direction
                // Forward/backward movement is determined by look direction (where the pawn is looking)
                Vector3 flyDirection = Vector3.zero;
                // Only the aim's horizontal part sets the frame, so looking up or down does not
                // tilt movement; aiming along +X turns a forward input (0, 0, 1) into (1, 0, 0).
                // Without a usable aim, the input is applied in world axes.
                if (lookDirection.sqrMagnitude > 0.1f)
                {
                    // Rotate the input by the look direction for forward/backward
                    flyDirection = Quaternion.LookRotation(new Vector3(lookDirection.x, 0, lookDirection.z).normalized) * moveInput;
                }
                else
                {
                    flyDirection = moveInput;
                }
                
                // Add vertical component
                Vector3 verticalMovement = Vector3.up * verticalInput;
                
                // Combine all movement
                Vector3 finalDirection = (flyDirection + verticalMovement).normalized;
                
                // The sum is normalized, so a diagonal climb such as forward plus sprint, about
                // (0, 0.71, 0.71), is no faster than flat flight; this test only tells "some
                // input" from "none".
                if (finalDirection.sqrMagnitude > 0.01f)
                {
                    // Move in the fly direction
                    Vector3 newPosition = _sm.transform.position + finalDirection * _settings.flySpeed * Time.deltaTime;
                    
                    // Clamp to valid height range
                    newPosition.y = Mathf.Clamp(newPosition.y, _settings.minHeight, _settings.maxHeight);
                    
                    // The height clamp applies only on ticks with input, so a body already outside
                    // the band stays there until it moves, then snaps inside.
                    _sm.transform.position = newPosition;
                    
                    // Rotate to face the fly direction
                    if (flyDirection.sqrMagnitude > 0.1f)
                    {
                        // This faces flyDirection, which excludes the vertical input, so pure
                        // climbing or sinking keeps the current facing.
                        Quaternion targetRotation = Quaternion.LookRotation(flyDirection);
                        _sm.transform.rotation = Quaternion.Slerp(_sm.transform.rotation, targetRotation, _settings.turnSpeed * Time.deltaTime);
                    }

                    _sm._npcBehaviour.IsMoving = true;
                }
                else
                {
                    // Even when not moving, rotate in place toward the look direction
                    if (lookDirection.sqrMagnitude > 0.1f)
                    {
                        Vector3 horizontalLook = new Vector3(lookDirection.x, 0, lookDirection.z).normalized;
                        if (horizontalLook.sqrMagnitude > 0.1f)
                        {
                            Quaternion targetRotation = Quaternion.LookRotation(horizontalLook);
                            _sm.transform.rotation = Quaternion.Slerp(_sm.transform.rotation, targetRotation, _settings.turnSpeed * Time.deltaTime);
                        }
                    }
                    _sm._npcBehaviour.IsMoving = false;
                }
            }
            
            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                // Restore NavMesh agent
                if (_sm._npcBehaviour.Agent != null)
                {
                    _sm._npcBehaviour.Agent.enabled = true;
                }

                _sm._npcBehaviour.IsMoving = false;
            }
            
            // --- Input ---
            
            private Vector3 GetMoveInput()
            {
                // All three input readers return neutral values when there is no controlling pawn
                // or blackboard, so the gargoyle hovers in place and IsMoving goes false.
                if (_sm._npcBehaviour.ControllingPawn?.Blackboard == null)
                    return Vector3.zero;
                return _sm._npcBehaviour.ControllingPawn.Blackboard.DirectionalInput;
            }
            
            private Vector3 GetLookDirection()
            {
                if (_sm._npcBehaviour.ControllingPawn?.Blackboard == null)
                    return Vector3.zero;
                return _sm._npcBehaviour.ControllingPawn.Blackboard.AimDirection;
            }
            
            private float GetVerticalInput()
            {
                // Sprint = up, crouch = down
                if (_sm._npcBehaviour.ControllingPawn?.Blackboard == null)
                    return 0f;
                var blackboard = _sm._npcBehaviour.ControllingPawn.Blackboard;
                float vertical = 0f;
                if (blackboard.IsSprinting) vertical += 1f;
                // Sprint and crouch held together cancel out to 0.
                if (blackboard.IsCrouching) vertical -= 1f;
                return vertical;
            }

            
        }
    }
}
