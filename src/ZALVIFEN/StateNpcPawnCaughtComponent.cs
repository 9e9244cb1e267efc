/*
 * Runs a server-side catch sequence. On entry, the NPC faces its target position and plays the
 * attack animation. It then notifies the caught pawn, directly for AI pawns and through a target
 * RPC for others. Each fixed step, the catch is interrupted if the target is gone or farther than
 * maxDistanceInterrupt. Otherwise time accumulates until applyHitDuration, and the hit is applied
 * once: a kill or damage plus a push, VFX and SFX, then the pawn is released. On exit, an
 * unfinished catch releases the pawn, and the attack cooldown starts; IsInCooldown and
 * IsAbleToAttack read that cooldown.
 */
using FMODUnity;
using System;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
  public class StateNpcPawnCaughtComponent : StateComponentBase
  {
    [Serializable]
    public class Settings
    {
      public GameObject vfxPrefab;
      public EventReference sfxEvent;
      [Header("Hit")]
      public bool doKill;
      [Tooltip("Set to kill the pawn directly, without invulnerability checks.")]
      public bool forceKill = false;
      public float catchDuration = 2f;
      public float applyHitDuration = 1f;
      public float attackCooldown = 2f;
      public float maxDistanceInterrupt = 2f;
      [Header("FX")]
      public string attackAnimName = "Catch";
      public int damage = 50;
      public bool forceRagdoll = true;
      public float pushForce = 25f;
    }


    private NpcBehaviour _npcBehaviour = null;
    private System.Action _interruptTransitionAction = null;
    private Settings _settings = null;

    /// <summary>
    /// These fields are reset on each server entry. catchFinished marks that the hit has landed and
    /// the release has been sent.
    /// </summary>
    private float applyHitTimer = 0;
    private bool catchFinished = false;
    private float cdFinishedTime = 0;

    /// <summary>
    /// cdFinishedTime starts at 0, so the NPC can attack before it has ever exited this state.
    /// </summary>
    public bool IsInCooldown => cdFinishedTime > Time.time;
    public bool IsAbleToAttack => !IsInCooldown;

    public StateNpcPawnCaughtComponent(NpcBehaviour npcBehaviour, Settings settings, System.Action maxDistTransitionAction)
    {
      _npcBehaviour = npcBehaviour;
      _settings = settings;
      _interruptTransitionAction = maxDistTransitionAction;
    }

    public override void OnEnterState(IState fromState = null)
    {
      base.OnEnterState(fromState);

      if (!_npcBehaviour.isServer) return;

      _npcBehaviour.SetDirectionLookAt(_npcBehaviour.CurrentTargetPosition);

      catchFinished = false;
      applyHitTimer = 0;

      _npcBehaviour.RpcPlayAnimation(_settings.attackAnimName);

      // feedback to pawn caught
      if (_npcBehaviour.targeting.PawnTarget != null && !_npcBehaviour.targeting.PawnTarget.IsDead)
      {
        if (_npcBehaviour.targeting.PawnTarget.IsAI) // BOTS :)
        {
          _npcBehaviour.targeting.PawnTarget.ControllerStateMachine.GetState<ControllerCaughtState>().OnCaught(_npcBehaviour.netId);
        }
        else
          _npcBehaviour.targeting.PawnTarget.TargetRpcOnCaught(_npcBehaviour.netId);
      }
    }

    public override void FixedUpdateComponent()
    {
      base.FixedUpdateComponent();

      if (!_npcBehaviour.isServer) return;

      // After the hit, every later step does nothing until the owner leaves the state.
      if (catchFinished)
      {
        return;
      }

      if (_npcBehaviour.targeting.PawnTarget == null)
      {
        _interruptTransitionAction?.Invoke();
        return;
      }

      float distance = _npcBehaviour.targeting.DistanceToTarget;

      // successfully escaped, go back to normal state
      if (distance > _settings.maxDistanceInterrupt)
      {
        Debug.Log($"[{_npcBehaviour.name}] Interrupting caught state due to max distance of {distance}.");
        _interruptTransitionAction?.Invoke();
        return;
      }

      applyHitTimer += Time.fixedDeltaTime;

      // For example, with applyHitDuration 1 and a 0.02 s fixed step, the hit lands on the 50th
      // step that passes the distance check.
      if (applyHitTimer >= _settings.applyHitDuration)
      {
        ApplyPawnHit();
        catchFinished = true;
      }
    }

    public override void OnExitState(IState toState = null)
    {
      base.OnExitState(toState);

      if (!_npcBehaviour.isServer)
        return;

      if (!catchFinished)
        InterruptCaughtState();

      // The cooldown starts on every server exit, whether the catch was interrupted or finished.
      // Exiting at t=30 with a cooldown of 2 makes IsAbleToAttack true again from t=32.
      cdFinishedTime = Time.time + _settings.attackCooldown;
    }

    private void ApplyPawnHit()
    {
      var pawn = _npcBehaviour.targeting.PawnTarget;

      if (pawn == null)
        return;

      // The push is pushForce scaled by Pawn.MassCorrectedForce, pointed from the NPC toward the
      // pawn. If the two positions coincide, normalized yields a zero vector and there is no push
      // direction.
      float impactForce = _settings.pushForce * Pawn.MassCorrectedForce;
      Vector3 direction = (_npcBehaviour.targeting.PawnTarget.transform.position - _npcBehaviour.transform.position);
      Vector3 directionNormalized = direction.normalized;

      Vector3 force = directionNormalized * impactForce;

      if (_settings.doKill)
      {
        // forceKill goes straight to SvDoKill. Otherwise health is set to 0, with an optional
        // ragdoll. Both kill paths then add the impulse and transfer ragdoll velocity.
        if (_settings.forceKill)
        {
          pawn.Hurtbox.SvDoKill();
        }
        else
        {
          pawn.Hurtbox.SvSetHealth(0);

          if (_settings.forceRagdoll)
            pawn.SvSetRagdoll();
        }

        pawn.SvAddExternalImpulse(force);
        pawn.SvTransferRagdollVelocity(force);
      }
      else
      {
        // Without doKill, the hit goes through the hurtbox's own hit handling, using the
        // configured damage and a directional impact from this NPC.
        pawn.Hurtbox.OnHitboxHit(new HitboxBase.HitInfo()
        {
          damage = _settings.damage,
          ownerNetId = _npcBehaviour.netId,
          isDirectional = true,
          impactForce = impactForce,
          forceRagdoll = _settings.forceRagdoll,
          sourceTransform = _npcBehaviour.transform,
        });

        pawn.SvTransferRagdollVelocity(force);
      }

      if (_settings.vfxPrefab != null)
      {
        GameManager.Instance.RpcSpawnVfx(VfxManager.Instance.GetVfxId(_settings.vfxPrefab), pawn.transform.position);
      }

      if (!_settings.sfxEvent.IsNull && Service.Get<AudioManager>(out var am))
      {
        GameManager.Instance.RpcPlaySfxEvent(am.GetEventId(_settings.sfxEvent), pawn.transform.position);
      }

      // Releases the pawn right after the hit. InterruptCaughtState returns early for a dead pawn,
      // so a killed pawn receives no release. catchFinished is set after this call, so OnExitState
      // will not release a second time.
      InterruptCaughtState();
    }

    private void InterruptCaughtState()
    {
      var pawn = _npcBehaviour.targeting.PawnTarget;

      if (pawn == null) return;

      if (pawn.IsDead) return; // don't send invalid rpc message

      if (_npcBehaviour.targeting.PawnTarget.IsAI) // BOTS :)
      {
        pawn.ControllerStateMachine.GetState<ControllerCaughtState>().ForceRelease();
        return;
      }

      _npcBehaviour.targeting.PawnTarget.TargetRpcReleaseCaught();
    }
  }
}
