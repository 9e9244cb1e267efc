/*
 * Puts the gargoyle at rest on the server and wakes it again. Build wraps one IdleState with a
 * target-distance trigger that queues Spotted, gated by the state's cooldown flag. EnterState
 * clears flight, grab, target and look state, and starts a cooldown when the last grab was of a
 * player. FixedUpdateState ends the cooldown once its time passes. ExitState restores look IK and
 * plays the wake-up when heading to Spotted.
 */
using System;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ZALVIFEN.Npc.Gargoyle
{
    public static class Idle
    {
        [System.Serializable]
        public class Settings
        {
            [BoxArea, Space(5f)] 
            public StateNpcOnTargetDistTriggerComponent.Settings targetDistanceToSpot;
            
            [Tooltip("Cooldown duration after returning from grabbing a player")]
            public float playerCooldownDuration = 30f;
        }

        public static void Build(GargoyleStateMachine sm, Settings settings)
        {
            var idleState = new IdleState(sm, settings);
            // The lambda captures idleState itself, so the trigger reads the live IsInCooldown on
            // every check; while it is true, a target in range does not queue Spotted.
            IState state = idleState.AddComponent(new StateNpcOnTargetDistTriggerComponent(
                sm._npcBehaviour.targeting,
                settings.targetDistanceToSpot,
                (Action)sm.EnqueueTransition<Spotted.SpottedState>,
                () => !idleState.IsInCooldown // Only trigger transition if not in cooldown
            ));
            sm.RegisterState(state);
        }
        
        public class IdleState : NpcState
        {
            private GargoyleStateMachine _sm;
            private Settings _settings;
            private bool _isInCooldown;
            private float _cooldownEndTime;
            
            public bool IsInCooldown => _isInCooldown;
            
            public IdleState(GargoyleStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }
        
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer)
                    return;

                _sm.NetworkisFlying = false;
                _sm.NetworkhasGrabbedTarget = false;
                _sm.grabbedTarget = null;
                _sm.ClearIgnoredTargets();
                _sm.ClearLosCheckedTargets();
                _sm._npcBehaviour.targeting.SetTarget(null);
                _sm._npcBehaviour.SetLookIKEnabled(false);
                
                // Check if we need to start the cooldown (only set by Grab state after returning from grabbing a player)
                if (_sm.pendingPlayerReturnCooldown)
                {
                    _isInCooldown = true;
                    _cooldownEndTime = Time.time + _settings.playerCooldownDuration;
                    _sm.pendingPlayerReturnCooldown = false;
                }
                else
                {
                    _isInCooldown = false;
                }
                
                _sm.IsInactive = true;
                
            }
            
            public override void FixedUpdateState()
            {
                base.FixedUpdateState();
                
                if (!isServer)
                    return;
                
                // Check if cooldown has expired
                if (_isInCooldown && Time.time >= _cooldownEndTime)
                {
                    _isInCooldown = false;
                }
            }
            
            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                if (!isServer)
                    return;

                _sm._npcBehaviour.SetLookIKEnabled(true);
                _sm.IsInactive = false;
                
                // Reset cooldown when leaving idle (player came into range)
                _isInCooldown = false;
                
                // Only the Spotted path sets HasTarget and plays WakeUp. Any remaining cooldown
                // was already discarded above and is not resumed on a later entry.
                if (toState is Spotted.SpottedState)
                {
                    _sm._npcBehaviour.RpcSetAnimationBool("HasTarget", true);
                    _sm._npcBehaviour.RpcPlayAnimation("WakeUp");
                }
            }
        }
    }
}
