/*
 * Waits for the NPC's LastAggroFlag and, when the optional canTransition gate allows it, invokes
 * the aggro action. While both conditions hold, this repeats on every fixed tick.
 */
using System;
using UnityEngine;

namespace ZALVIFEN
{
    public class StateNpcOnAggroComponent : StateComponentBase
    {
        protected NpcBehaviour _npcBehaviour;
        protected Action _transitionAction;
        protected Func<bool> _canTransition;

        public StateNpcOnAggroComponent(NpcBehaviour npcBehaviour, Action onAggroAction = null, Func<bool> canTransition = null)
        {
            _npcBehaviour = npcBehaviour;
            _transitionAction = onAggroAction;
            _canTransition = canTransition;
        }

        public override void FixedUpdateComponent()
        {
            // wait for aggro event
            if (!_npcBehaviour.LastAggroFlag)
                return;

            // wait for transition condition
            if (_canTransition != null && !_canTransition())
                return;

            // transition to target_seen when target is targeting the npc
            _transitionAction?.Invoke();
        }
    }
}
