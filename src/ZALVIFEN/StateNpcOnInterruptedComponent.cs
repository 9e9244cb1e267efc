/*
 * On the server, turns an interruption into a state transition. It reacts both to the NPC's
 * OnInterruptedEvent, subscribed only while the state is active, and to InterruptedFlag polled on
 * each fixed tick. Either path plays the Idle animation and invokes the transition.
 */
using System;
using UnityEngine;

namespace ZALVIFEN
{
    public class StateNpcOnInterruptedComponent : StateComponentBase
    {
        protected NpcBehaviour _npcBehaviour;
        protected Action _transitionAction;

        public StateNpcOnInterruptedComponent(NpcBehaviour npcBehaviour, Action transitionAction)
        {
            _npcBehaviour = npcBehaviour;
            _transitionAction = transitionAction;
        }

        public override void OnEnterState(IState state)
        {
            base.OnEnterState(state);

            if (!_npcBehaviour.isServer)
                return;

            // Removing before adding keeps a single subscription even if entry runs twice without
            // an exit in between.
            _npcBehaviour.OnInterruptedEvent -= OnInterrupted;
            _npcBehaviour.OnInterruptedEvent += OnInterrupted;
        }

        public override void OnExitState(IState state)
        {
            base.OnExitState(state);

            if (!_npcBehaviour.isServer)
                return;

            _npcBehaviour.OnInterruptedEvent -= OnInterrupted;
        }

        public override void FixedUpdateComponent()
        {
            if (!_npcBehaviour.isServer)
                return;

            if (!_npcBehaviour.InterruptedFlag)
                return;

            OnInterrupted();
        }
        
        private void OnInterrupted()
        {
            Debug.Log($"[{_npcBehaviour.name}] On Interrupted");
            
            // Play idle animation when interrupted
            _npcBehaviour.RpcPlayAnimation("Idle");
            
            _transitionAction?.Invoke();
        }
    }
}
