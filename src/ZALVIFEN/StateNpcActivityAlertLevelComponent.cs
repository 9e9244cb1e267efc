/*
 * On each entry into its state, passes the fixed increase given at construction to the npc's
 * OnActivityAlerted. This happens only on the server's copy of the npc.
 */
namespace ZALVIFEN
{
    // Raises the dungeon's alert meter by the npc's activity when the state is entered.
    public class StateNpcActivityAlertLevelComponent : StateComponentBase
    {
        private readonly NpcBehaviour _npcBehaviour;
        private readonly float _alertLevelMeterIncrease;

        public StateNpcActivityAlertLevelComponent(NpcBehaviour npcBehaviour, float alertLevelMeterIncrease)
        {
            _npcBehaviour = npcBehaviour;
            _alertLevelMeterIncrease = alertLevelMeterIncrease;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            // Clients entering the same state skip this, so only the server adds to the meter.
            if (_npcBehaviour == null || !_npcBehaviour.isServer)
                return;

            _npcBehaviour.OnActivityAlerted(_alertLevelMeterIncrease);
        }
    }
}
