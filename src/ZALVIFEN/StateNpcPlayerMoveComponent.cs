/*
 * Drives the NPC directly from a controlling pawn's blackboard input on the server. Move input is
 * rotated into the horizontal frame of the aim direction and applied as a per-step displacement.
 * That displacement goes through NavMeshAgent.Move when the agent is on the navmesh, and otherwise
 * moves the transform. Entry adds a turn speed bonus and overrides or caps speed, and exit undoes
 * both, so enter and exit calls must pair. A Move or Idle animation RPC is sent only when the
 * moving flag changes.
 */
using UnityEngine;

namespace ZALVIFEN
{
  /// <summary>
  /// Bot piloted by player - uses blackboard input to drive movement.
  /// Handles animations similar to HumanPawnBlackboardHandler.
  /// </summary>
  public class StateNpcPlayerMoveComponent : StateComponentBase
  {
    [System.Serializable]
    public class Settings
    {
      [Tooltip("Override movement speed. If 0, uses NPC's default speed.")]
      public float moveSpeedOverride = 0f;
      public float turnSpeedMultiplier = 2f;
    }


    private NpcBehaviour _npcBehaviour = null;
    private Settings _settings = null;
    private bool _wasMoving = false;
    /// <summary>
    /// Speed before entry, restored on exit.
    /// </summary>
    private float _originalSpeed = 0;

    public StateNpcPlayerMoveComponent(NpcBehaviour npcBehaviour, Settings settings)
    {
      _npcBehaviour = npcBehaviour;
      _settings = settings ?? new Settings();
    }

    public override void OnEnterState(IState fromState = null)
    {
      base.OnEnterState(fromState);

      if (_npcBehaviour != null)
      {
        // The bonus is added rather than assigned, so it combines with other modifiers. Exit
        // subtracts the same amount.
        _npcBehaviour.TurnSpeedMultiplier += _settings.turnSpeedMultiplier;

        _originalSpeed = _npcBehaviour.Speed;
        // A positive override wins. Otherwise speed is capped at 6: a default of 8 becomes 6,
        // while 5 stays 5.
        if (_settings.moveSpeedOverride > 0)
        {
          _npcBehaviour.Speed = _settings.moveSpeedOverride;
          Debug.Log($"[StateNpcPlayerMoveComponent] Speed override: {_originalSpeed} -> {_settings.moveSpeedOverride}");
        }
        else if (_npcBehaviour.Speed > 6f)
        {
          _npcBehaviour.Speed = 6f;
          Debug.Log($"[StateNpcPlayerMoveComponent] Speed capped: {_originalSpeed} -> {6f}");
        }
      }

      _wasMoving = false;
    }

    public override void FixedUpdateComponent()
    {
      base.FixedUpdateComponent();

      if (_npcBehaviour == null || !_npcBehaviour.isServer)
        return;

      if (_npcBehaviour.Agent != null)
      {
        // Navigation is paused every step so agent pathing does not compete with the manual
        // displacement below.
        _npcBehaviour.PauseNavigation();
      }

      // Consume input from blackboard (ignore if erased/disabled)
      Vector3 moveInput = GetMoveInput();
      Vector3 lookDirection = GetLookDirection();

      Vector3 finalDir = moveInput;
      // Input counts only when its squared length exceeds 0.1, meaning a length of about 0.32. Aim
      // is flattened to yaw, so input (0,0,1) with aim (1,0,0) moves the NPC along +x.
      if (lookDirection.sqrMagnitude > 0.1f)
      {
        finalDir = Quaternion.LookRotation(new Vector3(lookDirection.x, 0, lookDirection.z).normalized) * moveInput;
      }

      if (finalDir.sqrMagnitude > 0.1f)
      {
        _npcBehaviour.CurrentTargetDirection = finalDir;

        // finalDir is not normalized, so input magnitude scales the speed. A unit direction at
        // speed 6 with a 0.02 s step moves 0.12 units.
        Vector3 moveDelta = finalDir * _npcBehaviour.Speed * Time.fixedDeltaTime;

        if (_npcBehaviour.Agent != null && _npcBehaviour.Agent.isOnNavMesh)
        {
          _npcBehaviour.Agent.Move(moveDelta);
          _npcBehaviour.IsMoving = true;
          _npcBehaviour.IsSprinting = true;
        }
        else
        {
          _npcBehaviour.transform.position += moveDelta;
          _npcBehaviour.IsMoving = true;
          _npcBehaviour.IsSprinting = true;
        }
      }
      else
      {
        // With no movement input, the NPC faces the aim direction, which is zero when there is no
        // blackboard.
        _npcBehaviour.CurrentTargetDirection = lookDirection;
        _npcBehaviour.IsMoving = false;
        _npcBehaviour.IsSprinting = false;
      }

      bool isMoving = _npcBehaviour.IsMoving;
      if (isMoving != _wasMoving)
      {
        if (_npcBehaviour.isServer)
          _npcBehaviour.RpcPlayAnimation(isMoving ? "Move" : "Idle");

        _wasMoving = isMoving;
      }
    }

    public override void OnExitState(IState toState = null)
    {
      base.OnExitState(toState);

      if (_npcBehaviour != null)
      {
        _npcBehaviour.TurnSpeedMultiplier -= _settings.turnSpeedMultiplier;

        // An original speed of 0 is treated as not recorded and leaves the current speed
        // unchanged.
        if (_originalSpeed > 0)
        {
          _npcBehaviour.Speed = _originalSpeed;
        }
        _npcBehaviour.IsMoving = false;
        _npcBehaviour.IsSprinting = false;
      }
    }

    /// <summary>
    /// Get look direction from blackboard. Returns zero when input is inactive.
    /// </summary>
    private Vector3 GetLookDirection()
    {
      if (_npcBehaviour.ControllingPawn?.Blackboard == null)
        return Vector3.zero;

      return _npcBehaviour.ControllingPawn.Blackboard.AimDirection;
    }

    private Vector3 GetMoveInput()
    {
      if (_npcBehaviour.ControllingPawn?.Blackboard == null)
        return Vector3.zero;

      return _npcBehaviour.ControllingPawn.Blackboard.DirectionalInput;
    }
  }
}
