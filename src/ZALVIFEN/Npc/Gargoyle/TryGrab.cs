/*
 * Build registers TryGrabState, whose work runs only on the server. Entry records the start time,
 * sets flying and kinematic state, aims at the target plus targetPositionOffset, and starts the
 * swoop animation. Each fixed step checks three exits in order: a lost, shrunk or ignored target
 * goes back to Chase; a grab point within grabRadius of the aim point goes to Grab; a timed-out
 * swoop goes to Chase. Only if none applies does it move and turn toward the aim point.
 */
using System;
using UnityEngine;

namespace ZALVIFEN.Npc.Gargoyle
{
    // The swoop at the target once the chase gets close: the gargoyle dives straight at it, grabs it when its
    // grab point comes within reach, and goes back to chasing if the swoop runs out first.
    public static class TryGrab
    {
        public static void Build(GargoyleStateMachine sm, Settings settings)
        {
            sm.RegisterState(new TryGrabState(sm, settings));
        }

        [Serializable]
        public class Settings
        {
            [Header("Swoop")]
            [Tooltip("Speed of the swoop (Grab starts its follow-through at this speed)")]
            public float flySpeed = 12f;
            [Tooltip("How quickly the swoop turns towards the moving target")]
            public float directionSmoothSpeed = 8f;
            [Tooltip("Offset from the target's position to swoop at (in world space)")]
            public Vector3 targetPositionOffset = new Vector3(0f, 1f, 0f);
            public float rotationSpeed = 10f;

            [Header("Grab")]
            [Tooltip("Distance from the grab point to the target at which it is grabbed")]
            public float grabRadius = 1.5f;
            [Tooltip("Seconds before a swoop that has not reached the target counts as a miss")]
            public float maxSwoopDuration = 1.5f;

            [Header("Animation")]
            public string swoopAnimState = "TryGrab";
        }

        public class TryGrabState : NpcState
        {
            private readonly GargoyleStateMachine _sm;
            private readonly Settings _settings;
            private Vector3 _direction;
            private float _startTime;

            public TryGrabState(GargoyleStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (!isServer) return;

                _startTime = Time.time;
                _sm.NetworkisFlying = true;

                if (_sm._npcBehaviour.Rigidbody != null)
                    _sm._npcBehaviour.IsKinematic = true;

                Transform target = _sm._npcBehaviour.CurrentTarget;
                // Without a target, or when the aim point sits on the gargoyle itself, the swoop
                // starts along transform.forward.
                Vector3 toTarget = target != null ? target.position + _settings.targetPositionOffset - transform.position : transform.forward;
                _direction = toTarget.sqrMagnitude > 0.001f ? toTarget.normalized : transform.forward;

                // An empty swoopAnimState skips the animation call and leaves the swoop itself
                // unaffected.
                if (!string.IsNullOrEmpty(_settings.swoopAnimState))
                    _sm._npcBehaviour.RpcPlayAnimation(_settings.swoopAnimState);

                _sm._npcBehaviour.RpcSetAnimationBool("HasTarget", true);
            }

            public override void FixedUpdateState()
            {
                base.FixedUpdateState();
                if (!isServer) return;

                Transform target = _sm._npcBehaviour.CurrentTarget;
                // These exits come before the reach test, so a shrunk npc never grabs and an
                // ignored target is never grabbed, even when in reach.
                if (target == null || _sm._npcBehaviour.IsShrunk || _sm.IsTargetIgnored(target))
                {
                    _sm.EnqueueTransition<Chase.ChaseState>();
                    return;
                }

                Vector3 aimPoint = target.position + _settings.targetPositionOffset;
                // Reach is measured from grabPoint when one is set, otherwise from the body's
                // origin. With grabRadius 1.5 the grab happens once that point is 1.5 units or
                // less from the offset aim point.
                Vector3 grabPosition = _sm.grabPoint != null ? _sm.grabPoint.position : transform.position;
                if (Vector3.Distance(grabPosition, aimPoint) <= _settings.grabRadius)
                {
                    _sm.EnqueueTransition<Grab.GrabState>();
                    return;
                }

                // The reach test runs before the timeout, so a target reached on the last allowed
                // step is still grabbed.
                if (Time.time - _startTime >= _settings.maxSwoopDuration)
                {
                    _sm.EnqueueTransition<Chase.ChaseState>();
                    return;
                }

                Vector3 toTarget = aimPoint - transform.position;
                // directionSmoothSpeed 8 at 0.02 s turns the heading 16% of the way toward the
                // target each step, which lets the dive curve after a moving target. At 12 units
                // per second, a 1.5 s swoop covers at most 18 units.
                if (toTarget.sqrMagnitude > 0.001f)
                    _direction = Vector3.Lerp(_direction, toTarget.normalized, _settings.directionSmoothSpeed * Time.fixedDeltaTime).normalized;

                // The step never exceeds the remaining distance to the aim point.
                float step = Mathf.Min(_settings.flySpeed * Time.fixedDeltaTime, toTarget.magnitude);
                transform.position += _direction * step;

                Vector3 horizontal = new Vector3(_direction.x, 0f, _direction.z);
                if (horizontal.sqrMagnitude > 0.001f)
                {
                    Quaternion desired = Quaternion.LookRotation(horizontal.normalized);
                    transform.rotation = Quaternion.Slerp(transform.rotation, desired, _settings.rotationSpeed * Time.fixedDeltaTime);
                }
            }
        }
    }
}
