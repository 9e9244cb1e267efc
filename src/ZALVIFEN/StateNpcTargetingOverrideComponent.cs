/*
 * Switches targeting to override acquire and lose ranges on entry and calls SetDefaultRanges on
 * exit. It does not restore whatever ranges were active before entry. Neither call checks for the
 * server.
 */
namespace ZALVIFEN
{
  /// <summary>
  /// Override npc targeting settings for target distance and loss.
  /// </summary>
  public class StateNpcTargetingOverrideComponent : StateComponentBase
  {
    [System.Serializable]
    public class Settings
    {
      /// <summary>
      /// These values are passed to SetOverrideRanges in this order: acquire range, then lose
      /// range.
      /// </summary>
      public float retreatTargetingRange = 2f;
      public float retreatTargetLoseRange = 2f;
    }

    protected NpcBehaviour _npcBehaviour = null;

    protected Settings _settings;

    public StateNpcTargetingOverrideComponent(NpcBehaviour npcBehaviour, Settings settings)
    {
      _npcBehaviour = npcBehaviour;
      _settings = settings;
    }

    public override void OnEnterState(IState fromState)
    {
      _npcBehaviour.targeting.SetOverrideRanges(_settings.retreatTargetingRange, _settings.retreatTargetLoseRange);
    }

    public override void OnExitState(IState toState)
    {
      _npcBehaviour.targeting.SetDefaultRanges();
    }
  }
}
