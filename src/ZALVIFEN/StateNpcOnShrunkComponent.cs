/*
 * Invokes the transition on every fixed tick while the NPC reports IsShrunk, with no server check.
 */
using System;
using UnityEngine;

namespace ZALVIFEN
{
    public class StateNpcOnShrunkComponent : StateComponentBase
    {
        protected NpcBehaviour _npcBehaviour;
        protected Action _transitionAction;

        public StateNpcOnShrunkComponent(NpcBehaviour npcBehaviour, Action transitionAction)
        {
            _npcBehaviour = npcBehaviour;
            _transitionAction = transitionAction;
        }

        public override void FixedUpdateComponent()
        {
            if (_npcBehaviour.IsShrunk)
                _transitionAction?.Invoke();
        }
    }
}
