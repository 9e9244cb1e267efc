/*
 * Keeps the NPC turned toward its CurrentTargetPosition on every fixed tick, either flat or in 3D
 * depending on the constructor flag. It can also override the turn speed multiplier for as long as
 * the state lasts.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public class StateNpcLookAtTargetPositionComponent : StateComponentBase
    {
        NpcBehaviour _npcBehaviour;
        float _turnSpeedMultiplier;
        bool _lookAt3D;

        public StateNpcLookAtTargetPositionComponent(NpcBehaviour npcBehaviour, float turnSpeedMultiplier = 0, bool lookAt3D = false)
        {
            _npcBehaviour = npcBehaviour;
            _turnSpeedMultiplier = turnSpeedMultiplier;
            _lookAt3D = lookAt3D;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            // A value of 0 leaves the multiplier as it is. Any other value is applied here, and on
            // exit the multiplier is set back to 1, not to whatever it was before entry.
            if (_turnSpeedMultiplier != 0)
                _npcBehaviour.TurnSpeedMultiplier = _turnSpeedMultiplier;
        }

        public override void FixedUpdateComponent()
        {
            base.FixedUpdateComponent();

            if (_lookAt3D)
                _npcBehaviour.SetDirectionLookAt3D(_npcBehaviour.CurrentTargetPosition);
            else
                _npcBehaviour.SetDirectionLookAt(_npcBehaviour.CurrentTargetPosition);
        }

        public override void OnExitState(IState toState = null)
        {
            base.OnExitState(toState);

            // Reset turn speed mult to default.
            if (_turnSpeedMultiplier != 0)
                _npcBehaviour.TurnSpeedMultiplier = 1;
        }
    }
}
