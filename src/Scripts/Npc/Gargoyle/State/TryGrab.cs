using System;
using UnityEngine;

namespace ZALVIFEN.Npc.Gargoyle
{
    // The swoop: the gargoyle dives straight at its target and grabs it once close enough. A swoop
    // that takes too long goes back to the chase; a lost, ignored or shrunk-away target ends it.
    public static class TryGrab
    {
        public static void Build(GargoyleStateMachine sm, Settings settings)
        {
            sm.RegisterState(new TryGrabState(sm, settings));
        }

        [Serializable]
        public class Settings
        {
            [Tooltip("Speed of the swoop (Grab's flySpeed should match it)")]
            public float flySpeed = 12f;

            [Tooltip("Rotation speed during the swoop")]
            public float rotationSpeed = 8f;

            [Tooltip("How quickly the swoop direction follows the target")]
            public float directionSmoothSpeed = 8f;

            [Tooltip("Offset from the target position to aim at (in world space)")]
            public Vector3 targetPositionOffset = new Vector3(0f, 1f, 0f);

            [Tooltip("Distance to the aim point at which the target is grabbed")]
            public float grabDistance = 1.5f;

            [Tooltip("Longest swoop before going back to the chase")]
            public float maxSwoopDuration = 2f;
        }

        public class TryGrabState : NpcState
        {
            private GargoyleStateMachine _sm;
            private Settings _settings;
            private Vector3 _smoothedDirection;
            private float _swoopEndTime;

            public TryGrabState(GargoyleStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer)
                    return;

                _sm.NetworkisFlying = true;
                _sm._npcBehaviour.RpcSetAnimationBool("HasTarget", true);
                _swoopEndTime = Time.time + _settings.maxSwoopDuration;
                _smoothedDirection = _sm.currentFlyDirection.sqrMagnitude > 0.001f ? _sm.currentFlyDirection.normalized : transform.forward;
            }

            public override void FixedUpdateState()
            {
                base.FixedUpdateState();

                if (!isServer)
                    return;

                Transform target = _sm._npcBehaviour.CurrentTarget;
                if (target == null || _sm.IsTargetIgnored(target) || _sm._npcBehaviour.IsShrunk)
                {
                    _sm._npcBehaviour.RpcSetAnimationBool("HasTarget", false);
                    _sm.EnqueueTransition<Return.ReturnState>();
                    return;
                }

                Vector3 aimPoint = target.position + _settings.targetPositionOffset;
                Vector3 toTarget = aimPoint - transform.position;
                if (toTarget.magnitude <= _settings.grabDistance)
                {
                    _sm.EnqueueTransition<Grab.GrabState>();
                    return;
                }

                if (Time.time >= _swoopEndTime)
                {
                    _sm.EnqueueTransition<Chase.ChaseState>();
                    return;
                }

                Vector3 direction = toTarget.normalized;
                _smoothedDirection = Vector3.Lerp(_smoothedDirection, direction, _settings.directionSmoothSpeed * Time.fixedDeltaTime);
                if (_smoothedDirection.sqrMagnitude < 0.001f)
                {
                    _smoothedDirection = direction;
                }

                float step = Mathf.Min(_settings.flySpeed * Time.fixedDeltaTime, toTarget.magnitude);
                transform.position += _smoothedDirection.normalized * step;

                _sm.currentFlyDirection = _smoothedDirection.normalized;
                _sm.currentFlySpeed = _settings.flySpeed;

                Vector3 flat = new Vector3(direction.x, 0f, direction.z);
                if (flat.sqrMagnitude > 0.001f)
                {
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flat.normalized),
                        _settings.rotationSpeed * Time.fixedDeltaTime);
                }
            }
        }
    }
}
