/*
 * On the server, entry calls ModifySpeed with additiveSpeed and exit calls it with the negation,
 * so the pair cancels. Both calls read the shared settings object, so changing additiveSpeed while
 * the state is active makes exit undo a different amount.
 */
using UnityEngine;

namespace ZALVIFEN
{
  /// <summary>
  /// Modifies the agent speed by some additive value.
  /// </summary>
  public class StateNpcSpeedModifyComponent : StateComponentBase
  {
    [System.Serializable]
    public class Settings
    {
      public float additiveSpeed = 1f;
    }


    private NpcBehaviour _npcBehaviour = null;


    private Settings _settings = null;

    public StateNpcSpeedModifyComponent(NpcBehaviour npcBehaviour, Settings settings)
    {
      _npcBehaviour = npcBehaviour;
      _settings = settings;
    }

    public override void OnEnterState(IState fromState = null)
    {
      base.OnEnterState(fromState);

      if (!_npcBehaviour.isServer)
        return;

      _npcBehaviour.ModifySpeed(_settings.additiveSpeed);
    }

    public override void OnExitState(IState toState = null)
    {
      base.OnExitState(toState);

      if (!_npcBehaviour.isServer)
        return;

      _npcBehaviour.ModifySpeed(-_settings.additiveSpeed);
    }
  }
}
