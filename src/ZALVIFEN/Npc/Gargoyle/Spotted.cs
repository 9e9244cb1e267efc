/*
 * Build registers SpottedState, whose work runs only on the server. Entry checks for a usable
 * target, sets flying and kinematic state, plays the takeoff animation and records when takeoff
 * ends. Each fixed step raises the gargoyle at takeoffSpeed, yaws it toward the target, and queues
 * Chase once takeoffDuration has passed. A missing or ignored target on entry sends it straight
 * back to Idle.
 */
using System;
using UnityEngine;

namespace ZALVIFEN.Npc.Gargoyle
{
    // The gargoyle wakes on its perch and takes off: it rises while turning to its target, then chases.
    public static class Spotted
    {
        public static void Build(GargoyleStateMachine sm, Settings settings)
        {
            sm.RegisterState(new SpottedState(sm, settings));
        }

        [Serializable]
        public class Settings
        {
            [Tooltip("Time spent waking up and taking off before the chase starts")]
            public float takeoffDuration = 1f;

            [Tooltip("Upward speed while taking off")]
            public float takeoffSpeed = 3f;

            [Tooltip("Rotation speed toward the target while taking off")]
            public float rotationSpeed = 5f;
        }

        public class SpottedState : NpcState
        {
            private GargoyleStateMachine _sm;
            private Settings _settings;
            private float _takeoffEndTime;

            public SpottedState(GargoyleStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer)
                    return;

                Transform target = _sm._npcBehaviour.CurrentTarget;
                // An ignored target, such as one dropped by Return or TeleportStuck, does not wake
                // the gargoyle.
                if (target == null || _sm.IsTargetIgnored(target))
                {
                    _sm.EnqueueTransition<Idle.IdleState>();
                    return;
                }

                _sm.NetworkisFlying = true;
                // The body is made kinematic only when a Rigidbody exists; a kinematic body is not
                // moved by physics, so the direct position writes below hold.
                if (_sm._npcBehaviour.Rigidbody != null)
                {
                    _sm._npcBehaviour.IsKinematic = true;
                }

                _sm.RpcPlayFlyingStartAnimation();
                // With takeoffDuration 1 and takeoffSpeed 3, the gargoyle climbs about 3 units
                // before Chase is queued.
                _takeoffEndTime = Time.time + _settings.takeoffDuration;
                _sm.currentFlyDirection = Vector3.up;
                _sm.currentFlySpeed = _settings.takeoffSpeed;
            }

            public override void FixedUpdateState()
            {
                base.FixedUpdateState();

                if (!isServer)
                    return;

                transform.position += Vector3.up * _settings.takeoffSpeed * Time.fixedDeltaTime;

                Transform target = _sm._npcBehaviour.CurrentTarget;
                // The target is not required after entry: if it goes null, the climb continues and
                // Chase is still queued on time.
                if (target != null)
                {
                    Vector3 flat = target.position - transform.position;
                    flat.y = 0f;
                    if (flat.sqrMagnitude > 0.001f)
                    {
                        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flat.normalized),
                            _settings.rotationSpeed * Time.fixedDeltaTime);
                    }
                }

                if (Time.time >= _takeoffEndTime)
                {
                    _sm.EnqueueTransition<Chase.ChaseState>();
                }
            }
        }
    }
}
