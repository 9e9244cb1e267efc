/*
 * On the server, sets the NPC's sprint flag while the state is active and clears it on exit,
 * without restoring any earlier value.
 */
using UnityEngine;

namespace ZALVIFEN
{
  public class StateNpcSprintComponent : StateComponentBase
  {
    protected NpcBehaviour _npcBehaviour = null;

    public StateNpcSprintComponent(NpcBehaviour npcBehaviour)
    {
      _npcBehaviour = npcBehaviour;
    }

    public override void OnEnterState(IState fromState)
    {
      base.OnEnterState(fromState);

      if (_npcBehaviour.isServer)
        _npcBehaviour.IsSprinting = true;
    }

    public override void OnExitState(IState fromState)
    {
      base.OnExitState(fromState);

      if(_npcBehaviour.isServer)
        _npcBehaviour.IsSprinting = false;
    }
  }
}
