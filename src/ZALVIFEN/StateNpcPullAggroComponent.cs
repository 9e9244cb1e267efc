/*
 * Makes other NPCs within a sphere around this one aggro on it. This happens either once on
 * entering the state or repeatedly at a fixed interval while the state runs. The overlap query
 * uses the entity mask, ignores triggers, and reuses a collider buffer that grows when it fills.
 */
using System;
using UnityEngine;

namespace ZALVIFEN
{
  public class StateNpcPullAggroComponent : StateComponentBase
  {
    [System.Serializable]
    public class Settings
    {
      [Min(0f)]
      public float aggroRadius = 10f;
      public bool aggroOnPulse = true;
      [Min(0.01f)]
      public float pulsingRate = 1f;
    }

    private NpcBehaviour _npcBehaviour = null;
    private Settings _settings = null;

    private float timer = 0f;
    private Collider[] hitColliders = new Collider[32];

    public StateNpcPullAggroComponent(NpcBehaviour npcBehaviour, Settings settings)
    {
      _npcBehaviour = npcBehaviour;
      _settings = settings;
    }

    public override void OnEnterState(IState fromState = null)
    {
      base.OnEnterState(fromState);

      if(_settings.aggroOnPulse)
      {
        // In pulse mode, nothing fires on entry; the first pulse comes after one full interval.
        timer = 0f;
        return;
      }

      PullAggroOnNearbyNPCs();
    }

    public override void FixedUpdateComponent()
    {
      base.FixedUpdateComponent();

      if(_settings.aggroOnPulse)
      {
        timer += Time.fixedDeltaTime;
        if(timer >= _settings.pulsingRate)
        {
          // Subtracting rather than zeroing keeps the leftover time, so pulses stay on schedule.
          // For example, with a rate of 1 and a timer of 1.01, the next pulse comes 0.99 s later.
          timer -= _settings.pulsingRate;
          PullAggroOnNearbyNPCs();
        }
      }
    }

    private void PullAggroOnNearbyNPCs()
    {
      int count = Physics.OverlapSphereNonAlloc(_npcBehaviour.transform.position, _settings.aggroRadius, hitColliders, TagLayerManager.EntityMask, QueryTriggerInteraction.Ignore);

      // check for resize
      if (count == hitColliders.Length)
      {
        Array.Resize(ref hitColliders, hitColliders.Length * 2);
        Debug.Log($"[StateNpcPullAggroComponent] Resized hitColliders array to {hitColliders.Length} for {_npcBehaviour.gameObject.name}");
      }

      for (int i = 0; i < count; i++)
      {
        // An NPC whose GameObject has several colliders inside the sphere gets one OnAggro call
        // per collider.
        if (hitColliders[i].TryGetComponent<NpcBehaviour>(out NpcBehaviour npc))
        {
          // exclude self
          if (npc == _npcBehaviour)
            continue;

          npc.OnAggro(_npcBehaviour.netIdentity);
        }
      }
    }

  }
}
