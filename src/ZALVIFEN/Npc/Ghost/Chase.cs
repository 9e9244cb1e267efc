/*
 * Drives a server-authoritative ghost NPC through a loop of states registered on a
 * GhostStateMachine: appear, find a target, haunt, chase, catch, then search again. Build creates
 * each state and hands it a transition callback from sm.EnqueueTransition, so states never
 * reference each other directly. The states and their components share only the machine's Target,
 * which FindTargetState sets and CaughtState clears on exit. Target picking, range checks, timers
 * and catch effects run only on the server. Moving toward a computed point and the sinking with no
 * target run in per-frame updates without a server check.
 */
using System;
using Mirror;
using UnityEngine;

namespace ZALVIFEN.Npc.Ghost
{
	public static class Chase
	{
		[Serializable]
		public class Settings
		{
			[BoxArea][Space(5)] public HauntState.Settings _hauntSettings;
			[BoxArea][Space(5)] public ChaseState.Settings _chaseSettings;
			[BoxArea][Space(5)] public StateGhostPawnCaughtComponent.Settings _caughtSettings;
			[BoxArea][Space(5)] public float _appearDuration = 1f;
			[BoxArea][Space(5)] public float _noTargetDissapearMoveSpeed = 0.5f;
		}

		/// <summary>
		/// Each state's components are attached in the order listed. HauntState and ChaseState both
		/// pair a lost-target component, which sends the ghost back to FindTargetState, with a
		/// follow component using that state's own follow settings. CaughtState can leave for
		/// FindTargetState from two places: the pawn-caught component when the catch is
		/// interrupted, and the wait component given catchDuration.
		/// </summary>
		public static void Build(GhostStateMachine sm, Settings settings)
		{
			sm.RegisterState(new AppearState()
					.AddComponent(new StateWaitComponent(settings._appearDuration,
						sm.EnqueueTransition<FindTargetState>)));

				sm.RegisterState(new FindTargetState(sm, settings._noTargetDissapearMoveSpeed,
					sm.EnqueueTransition<HauntState>));
				
				sm.RegisterState(new HauntState(sm, settings._hauntSettings, sm.EnqueueTransition<ChaseState>)
					.AddComponent(new StateGhostOnTargetLostComponent(sm, sm.EnqueueTransition<FindTargetState>))
					.AddComponent(new StateGhostFollowTargetComponent(sm, settings._hauntSettings._followSettings)));

				sm.RegisterState(new ChaseState(sm, settings._chaseSettings, sm.EnqueueTransition<CaughtState>)
					.AddComponent(new StateGhostOnTargetLostComponent(sm, sm.EnqueueTransition<FindTargetState>))
					.AddComponent(new StateGhostFollowTargetComponent(sm, settings._chaseSettings._followSettings)));
				
				sm.RegisterState(new CaughtState(sm)
					.AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._caughtSettings.sfxEvent))
					.AddComponent(new StateGhostPawnCaughtComponent(sm, settings._caughtSettings, sm.EnqueueTransition<FindTargetState>))
					.AddComponent(new StateWaitComponent(settings._caughtSettings.catchDuration, sm.EnqueueTransition<FindTargetState>)));
		}

		/// <summary>
		/// Has no behaviour of its own. How long it lasts comes from the wait component that Build
		/// attaches with _appearDuration, before moving on to FindTargetState.
		/// </summary>
		public class AppearState : NpcState
		{
			public AppearState()
			{
			}
		}

		public class FindTargetState : NpcState
		{
			private GhostStateMachine _sm;
			private float _noTargetDissapearMoveSpeed;
			private Action _transitionAction;

			public FindTargetState(GhostStateMachine sm, float noTargetDissapearMoveSpeed, Action transitionAction)
			{
				_sm = sm;
				_noTargetDissapearMoveSpeed = noTargetDissapearMoveSpeed;
				_transitionAction = transitionAction;
			}

			/// <summary>
			/// Each fixed step, picks the lowest living, non-extracted pawn by world Y. For pawns
			/// at y = 3 and y = -2, the one at -2 is chosen. With the strict less-than test, a tie
			/// keeps the pawn seen first.
			/// </summary>
			public override void FixedUpdateState()
			{
				base.FixedUpdateState();
				if (!isServer)
				{
					return;
				}

				Pawn target = null;
				float minHeight = float.MaxValue;
				foreach (Pawn player in GameManager.Instance.playersByPlayerId.Values)
				{
					if (player == null || player.IsDead)
					{
						continue;
					}

					if (player.IsExtracted)
					{
						continue;
					}

					float playerHeight = player.transform.position.y;
					if (playerHeight < minHeight)
					{
						minHeight = playerHeight;
						target = player;
					}
				}

				// With no valid pawn, no transition is requested, so the state is checked again on
				// the next fixed step.
				if (target != null)
				{
					_sm.SetTarget(target);
					_transitionAction?.Invoke();
				}
			}

			public override void UpdateState()
			{
				base.UpdateState();
				if (_sm.Target == null)
				{
					// While there is no target, the ghost sinks at _noTargetDissapearMoveSpeed
					// units per second. At 0.5 it drops 0.5 units each second, independent of
					// frame rate.
					_sm.transform.position += Vector3.down * _noTargetDissapearMoveSpeed * Time.deltaTime;
				}
			}
		}

		public class HauntState : NpcState
		{
			[Serializable]
			public class Settings
			{
				public StateGhostFollowTargetComponent.Settings _followSettings;
				public float rangeTimeBeforeChase = 5f;
				public float timerFollowRange = 5f;
			}

			private GhostStateMachine _sm;
			private Settings _settings;
			private Action _transitionAction;

			/// <summary>
			/// Zero means the ghost has not yet come within timerFollowRange since this state was
			/// entered. EnterState resets it on the server.
			/// </summary>
			private float timeNearbyStart;

			public HauntState(GhostStateMachine sm, Settings settings, Action transitionAction)
			{
				_sm = sm;
				_settings = settings;
				_transitionAction = transitionAction;
			}

			public override void EnterState(IState fromState)
			{
				base.EnterState(fromState);
				if (!isServer)
				{
					return;
				}

				timeNearbyStart = 0;
			}

			public override void FixedUpdateState()
			{
				base.FixedUpdateState();

				if (!isServer)
				{
					return;
				}

				if (_sm.Target == null || _sm.Target.IsDead || _sm.Target.IsExtracted)
				{
					return;
				}

				Vector3 targetPosition = _sm.Target.transform.position;
				Vector3 currentPosition = _sm.transform.position;
				Vector3 delta = targetPosition - currentPosition;
				// Once the ghost is within timerFollowRange, the first time is recorded and the
				// ghost must stay in the state rangeTimeBeforeChase seconds past it. With the
				// default 5 and a start at t = 10, the chase is requested at t >= 15.
				if (delta.magnitude <= _settings.timerFollowRange)
				{
					if (timeNearbyStart == 0)
					{
						timeNearbyStart = Time.time;
					}

					if (timeNearbyStart != 0 && Time.time - timeNearbyStart >= _settings.rangeTimeBeforeChase)
					{
						_transitionAction?.Invoke();
						return;
					}
				}
			}
		}

		public class ChaseState : NpcState
		{
			[Serializable]
			public class Settings
			{
				public StateGhostFollowTargetComponent.Settings _followSettings;
				[Tooltip("Range at which the ghost can actually catch the player")]
				public float attackRange = 2f;
			}

			private GhostStateMachine _sm;
			private Settings _settings;
			private Action _transitionAction;

			public ChaseState(GhostStateMachine sm, Settings settings, Action transitionAction)
			{
				_sm = sm;
				_settings = settings;
				_transitionAction = transitionAction;
			}

			public override void EnterState(IState fromState)
			{
				base.EnterState(fromState);
				if (!isServer)
				{
					return;
				}
			}

			public override void FixedUpdateState()
			{
				base.FixedUpdateState();

				if (!isServer)
				{
					return;
				}

				if (_sm.Target == null || _sm.Target.IsDead || _sm.Target.IsExtracted)
				{
					return;
				}

				Vector3 targetPosition = _sm.Target.transform.position;
				Vector3 currentPosition = _sm.transform.position;
				Vector3 delta = targetPosition - currentPosition;
				// Distance is full 3D, so height difference counts too. With attackRange 2, a
				// target 1.5 units away triggers the move to CaughtState.
				if (delta.magnitude <= _settings.attackRange)
				{
					_transitionAction?.Invoke();
					return;
				}
			}
		}

		public class CaughtState : NpcState
		{
			private GhostStateMachine _sm;

			public CaughtState(GhostStateMachine sm)
			{
				_sm = sm;
			}

			public override void ExitState(IState toState)
			{
				base.ExitState(toState);
				if (!isServer)
				{
					return;
				}

				// Clears the target so that FindTargetState, the only exit target wired for this
				// state, chooses afresh instead of reusing the caught pawn.
				_sm.SetTarget(null);
			}
		}
		
		// States Components
		public class StateGhostOnTargetLostComponent : StateComponentBase
		{
			private GhostStateMachine _sm;
			private Action _transitionAction;

			public StateGhostOnTargetLostComponent(GhostStateMachine sm, Action transitionAction)
			{
				_sm = sm;
				_transitionAction = transitionAction;
			}

			/// <summary>
			/// The check is also made on entry, so a state entered while its target is already
			/// missing, dead or extracted leaves at once rather than waiting for the next fixed
			/// step.
			/// </summary>
			public override void OnEnterState(IState fromState = null)
			{
				base.OnEnterState(fromState);
				if (!_sm.isServer)
				{
					return;
				}

				if (_sm.Target == null || _sm.Target.IsDead || _sm.Target.IsExtracted)
				{
					_sm.SetTarget(null);
					_transitionAction?.Invoke();
					return;
				}
			}

			public override void FixedUpdateComponent()
			{
				base.FixedUpdateComponent();
				if (!_sm.isServer)
				{
					return;
				}

				if (_sm.Target == null || _sm.Target.IsDead || _sm.Target.IsExtracted)
				{
					_sm.SetTarget(null);
					_transitionAction?.Invoke();
					return;
				}
			}
		}

		public class StateGhostFollowTargetComponent : StateComponentBase
		{
			[Serializable]
			public class Settings
			{
				[Tooltip("Range at which to position in front of target")]
				public float followRange = 5f;
				public float defaultYOffset = 0.5f;
				public float moveSpeed = 1f;
				public float distanceToTargetSpeedMult = 0.5f;
			}
			
			private GhostStateMachine _sm;
			private Settings _settings;
			
			private Vector3 newPosition;

			public StateGhostFollowTargetComponent(GhostStateMachine sm, Settings settings)
			{
				_sm = sm;
				_settings = settings;
			}
			
			/// <summary>
			/// Seeds the destination with the current position, so the per-frame move has no target
			/// to jump to before the first fixed step computes one.
			/// </summary>
			public override void OnEnterState(IState fromState = null)
			{
				base.OnEnterState(fromState);
				newPosition = _sm.transform.position;
				_sm._npcBehaviour.IsMoving = true;
			}

			public override void FixedUpdateComponent()
			{
				base.FixedUpdateComponent();
				if (!_sm.isServer)
				{
					return;
				}

				if (_sm.Target == null || _sm.Target.IsDead || _sm.Target.IsExtracted)
				{
					return;
				}

				Vector3 targetPosition = _sm.Target.transform.position;
				Vector3 targetForward = _sm.Target.transform.forward;
				// Flattening the target's forward vector keeps the destination horizontal whatever
				// the target's pitch. If the target faces straight up or down, Normalize yields a
				// zero vector and the point falls directly above the target.
				targetForward.y = 0f;
				targetForward.Normalize();
				
				// The destination is followRange units in front of the target on the ground plane.
				// Its height is the target's Y plus defaultYOffset.
				Vector3 targetPos = new Vector3(targetPosition.x, 0, targetPosition.z) + targetForward * _settings.followRange;
				newPosition = new Vector3(targetPos.x, newPosition.y, targetPos.z);
				newPosition.y = targetPosition.y + _settings.defaultYOffset;

				_sm._npcBehaviour.SetDirectionLookAt(targetPosition);
			}

			public override void UpdateComponent()
			{
				base.UpdateComponent();
				
				Vector3 currentPosition = _sm.transform.position;
				Vector3 toTarget = newPosition - currentPosition;
				float distanceToTarget = toTarget.magnitude;
				if (distanceToTarget > 0.001f)
				{
					// Speed grows linearly with the remaining distance. With moveSpeed 1 and
					// distanceToTargetSpeedMult 0.5, a 4-unit gap gives 1 × (1 + 4 × 0.5) = 3
					// units per second.
					float actualMoveSpeed = _settings.moveSpeed * (1f + distanceToTarget * _settings.distanceToTargetSpeedMult);

					Vector3 moveStep = (toTarget.normalized * actualMoveSpeed) * Time.deltaTime;
					// Clamping the step to the remaining vector stops the ghost from overshooting
					// and oscillating around the destination at high speed or on long frames.
					if (moveStep.magnitude > distanceToTarget)
					{
						moveStep = toTarget;
					}
					_sm.transform.position = currentPosition + moveStep;
				}
			}
		}

		public class StateGhostPawnCaughtComponent : StateComponentBase
		{
			[Serializable]
			public class Settings
			{
				public GameObject vfxPrefab;
				public FMODUnity.EventReference sfxEvent;
				public float catchDuration = 2f;
				public float applyHitDuration = 1f;
				public float attackCooldown = 2f;
				public float maxDistanceInterrupt = 2f;
				[Header("FX")]
				public string attackAnimName = "Catch";
				[Header("Hit")]
				public float pushForce = 25f;
			}
			
			private GhostStateMachine _sm;
			private Action _interruptTransitionAction;
			private Settings _settings;
			
			private float applyHitTimer;
			private bool catchFinished;

			private float cdFinishedTime;
			
			/// <summary>
			/// Stays true until attackCooldown seconds after this component's state was last exited
			/// on the server.
			/// </summary>
			public bool IsInCooldown => cdFinishedTime > Time.time;

			public bool IsAbleToAttack => !IsInCooldown;

			public StateGhostPawnCaughtComponent(GhostStateMachine sm, Settings settings, Action interruptTransitionAction)
			{
				_sm = sm;
				_settings = settings;
				_interruptTransitionAction = interruptTransitionAction;
			}
			
			/// <summary>
			/// On the server, faces the target, resets the catch progress and plays the attack
			/// animation through an RPC. It then notifies the caught pawn using the ghost's netId:
			/// AI pawns through their controller's caught state, players through a target RPC.
			/// </summary>
			public override void OnEnterState(IState fromState = null)
			{
				base.OnEnterState(fromState);
				if (!_sm.isServer)
				{
					return;
				}
				_sm._npcBehaviour.SetDirectionLookAt(_sm.Target.transform.position);
				catchFinished = false;
				applyHitTimer = 0;
				_sm._npcBehaviour.RpcPlayAnimation(_settings.attackAnimName);
				if (_sm.Target != null && !_sm.Target.IsDead)
				{
					if(_sm.Target.IsAI)
						_sm.Target.ControllerStateMachine.GetState<ControllerCaughtState>().OnCaught(_sm.netId);
					else
						_sm.Target.TargetRpcOnCaught(_sm.netId);
				}
			}

			public override void FixedUpdateComponent()
			{
				base.FixedUpdateComponent();
				if (!_sm.isServer)
				{
					return;
				}

				if (catchFinished)
				{
					return;
				}

				Pawn target = _sm.Target;
				if (target == null)
				{
					_interruptTransitionAction?.Invoke();
					return;
				}

				// If the target moves more than maxDistanceInterrupt away before the hit lands,
				// the catch is abandoned and the interrupt transition runs.
				float distanceToTarget = (target.transform.position - _sm.transform.position).magnitude;
				if (distanceToTarget > _settings.maxDistanceInterrupt)
				{
					_interruptTransitionAction?.Invoke();
					return;
				}
				
				// Accumulates fixed-step time. With applyHitDuration 1 and a 0.02 s fixed step,
				// the hit lands on the 50th step. catchFinished then stops any further processing
				// in this state.
				applyHitTimer += Time.fixedDeltaTime;
				if (applyHitTimer >= _settings.applyHitDuration)
				{
					ApplyPawnHit();
					catchFinished = true;
				}
			}

			public override void OnExitState(IState toState = null)
			{
				base.OnExitState(toState);
				if (!_sm.isServer)
				{
					return;
				}
				
				// An exit before the hit landed still releases the pawn. Setting the cooldown on
				// every exit covers both finished and interrupted catches.
				if (!catchFinished)
				{
					InterruptCaughtState();
				}
				
				cdFinishedTime = Time.time + _settings.attackCooldown;
			}
			
			private void ApplyPawnHit()
			{
				Pawn target = _sm.Target;
				if (target == null)
				{
					return;
				}

				target.Hurtbox.SvDoKill();
				// The push force is first clamped against the target's rigidbody mass, then scaled
				// by Pawn.MassCorrectedForce. It is applied along the direction from the ghost to
				// the target, so the pawn is thrown away from the ghost.
				float forceClamped = GameManager.GetMassClampedForce(_settings.pushForce, target.Rigidbody.mass);
				forceClamped *= Pawn.MassCorrectedForce;
				Vector3 impulseDirection = (target.transform.position - _sm.transform.position).normalized;
				target.SvAddExternalImpulse(impulseDirection * forceClamped);
				if (_settings.vfxPrefab != null)
				{
					GameManager.Instance.RpcSpawnVfx(VfxManager.Instance.GetVfxId(_settings.vfxPrefab), target.transform.position);
				}
				// The release call returns early when the target reports dead, so after the kill
				// it only reaches the pawn if the pawn is still alive.
				InterruptCaughtState();
			}

			private void InterruptCaughtState()
			{
				Pawn target = _sm.Target;
				if (target == null)
				{
					return;
				}

				if (target.IsDead)
				{
					return;
				}

				// AI pawns are released directly through their controller state machine. Player
				// pawns get a target RPC, mirroring how the catch was announced on entry.
				if(target.IsAI)
					target.ControllerStateMachine.GetState<ControllerCaughtState>().ForceRelease();
				else
					target.TargetRpcReleaseCaught();
			}
		}
	}
}
