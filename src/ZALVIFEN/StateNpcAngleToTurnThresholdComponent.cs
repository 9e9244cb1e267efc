/*
 * Saves the npc's current threshold on enter, overwrites it with the value given at construction,
 * and writes the saved value back on exit. Enter and exit therefore have to come in pairs.
 */
namespace ZALVIFEN
{
    // Sets the npc's angle-to-turn threshold while the state is active and restores it on exit.
    public class StateNpcAngleToTurnThresholdComponent : StateComponentBase
    {
        private readonly NpcBehaviour _npcBehaviour;
        private readonly float _angleToTurnThreshold;
        /// <summary>
        /// Holds a value only after OnEnterState; an exit with no prior enter writes the default 0.
        /// </summary>
        private float _previousThreshold;

        public StateNpcAngleToTurnThresholdComponent(NpcBehaviour npcBehaviour, float angleToTurnThreshold)
        {
            _npcBehaviour = npcBehaviour;
            _angleToTurnThreshold = angleToTurnThreshold;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            if (_npcBehaviour == null)
                return;

            // Example: threshold 45 before entry and 10 given: it is 10 while the state is active
            // and 45 after exit. Exit restores 45 even if something else changed the threshold in
            // between.
            _previousThreshold = _npcBehaviour.CurrentAngleToTurnThreshold;
            _npcBehaviour.CurrentAngleToTurnThreshold = _angleToTurnThreshold;
        }

        public override void OnExitState(IState toState = null)
        {
            base.OnExitState(toState);

            if (_npcBehaviour == null)
                return;

            _npcBehaviour.CurrentAngleToTurnThreshold = _previousThreshold;
        }
    }
}
