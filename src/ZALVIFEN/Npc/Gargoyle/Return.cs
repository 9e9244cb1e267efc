/*
 * Build registers one ReturnState with the gargoyle machine, and all of the state's work runs on
 * the server. On entry it drops any carried target and marks it ignored, clears targeting and
 * animation flags, starts the loop sound, and records the starting distance to the perch. Each
 * fixed step then does one of three things: it snaps onto the perch and queues Idle; it queues
 * TeleportStuck after NoProgressTimeout seconds without beating the best distance by
 * ProgressThreshold; or it moves homeward along a smoothed, wall-steered direction. Leaving the
 * state stops the loop sound.
 */
using System;
using UnityEngine;

namespace ZALVIFEN.Npc.Gargoyle
{
    // The flight home: the gargoyle lets go of anything it still holds and flies back to its perch,
    // steering along walls. Making no progress for too long sends it to TeleportStuck.
    public static class Return
    {
        public static void Build(GargoyleStateMachine sm, Settings settings)
        {
            sm.RegisterState(new ReturnState(sm, settings));
        }

        [Serializable]
        public class Settings
        {
            [Tooltip("Speed of the flight home")]
            public float flySpeed = 6f;

            [Tooltip("Rotation speed during the flight home")]
            public float rotationSpeed = 3f;

            [Tooltip("How quickly the flight direction changes")]
            public float directionSmoothSpeed = 4f;

            [Tooltip("Distance to the perch at which the gargoyle lands")]
            public float arrivalDistance = 0.5f;
        }

        public class ReturnState : NpcState
        {
            private GargoyleStateMachine _sm;
            private Settings _settings;
            private Vector3 _smoothedDirection;
            private float _bestDistance;
            private float _lastProgressTime;

            public ReturnState(GargoyleStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer)
                    return;

                // A target still held is added to the ignore list before release, and Spotted and
                // TryGrab both check that list.
                if (_sm.grabbedTarget != null)
                {
                    _sm.AddIgnoredTarget(_sm.grabbedTarget);
                    _sm.ReleaseGrabbedTarget();
                }

                _sm.NetworkisFlying = true;
                _sm._npcBehaviour.targeting.SetTarget(null);
                _sm._npcBehaviour.RpcSetAnimationBool("Carrying", false);
                _sm._npcBehaviour.RpcSetAnimationBool("HasTarget", false);
                _sm.RpcPlayReturnLoopSfx();

                // Smoothing starts from the last published flight direction, so the turn toward
                // home blends from the current heading. A near-zero direction (squared length at
                // most 0.001) can't be normalized usefully, so forward is used instead.
                _smoothedDirection = _sm.currentFlyDirection.sqrMagnitude > 0.001f ? _sm.currentFlyDirection.normalized : transform.forward;
                // Progress is measured against the closest distance reached so far, not against
                // the previous step.
                _bestDistance = Vector3.Distance(transform.position, _sm.OriginalPosition);
                _lastProgressTime = Time.time;
            }

            public override void FixedUpdateState()
            {
                base.FixedUpdateState();

                if (!isServer)
                    return;

                Vector3 toHome = _sm.OriginalPosition - transform.position;
                float distance = toHome.magnitude;

                // Arrival snaps to the exact stored pose, so Idle starts on the perch rather than
                // anywhere within arrivalDistance of it.
                if (distance <= _settings.arrivalDistance)
                {
                    transform.position = _sm.OriginalPosition;
                    transform.rotation = _sm.OriginalRotation;
                    _sm.EnqueueTransition<Idle.IdleState>();
                    return;
                }

                // Progress only counts when the distance beats the best by more than
                // ProgressThreshold. With best 10 and threshold 0.5, reaching 9.6 leaves the timer
                // running and 9.4 resets it, so sliding along a wall without closing in eventually
                // runs out the timeout.
                if (distance < _bestDistance - _sm.ProgressThreshold)
                {
                    _bestDistance = distance;
                    _lastProgressTime = Time.time;
                }
                else if (Time.time - _lastProgressTime >= _sm.NoProgressTimeout)
                {
                    _sm.EnqueueTransition<TeleportStuck.TeleportStuckState>();
                    return;
                }

                // With a non-negative arrivalDistance the early return above leaves distance
                // positive here, so toHome / distance is the unit direction home.
                Vector3 desired = SteerAlongWalls(toHome / distance);
                // The lerp factor is directionSmoothSpeed * fixedDeltaTime, e.g. 4 * 0.02 = 0.08,
                // so the heading moves 8% of the way to desired each step. Lerping between nearly
                // opposite directions can pass close to zero, which the fallback below covers.
                _smoothedDirection = Vector3.Lerp(_smoothedDirection, desired, _settings.directionSmoothSpeed * Time.fixedDeltaTime);
                if (_smoothedDirection.sqrMagnitude < 0.001f)
                {
                    _smoothedDirection = desired;
                }

                // The step is capped at the remaining distance. At flySpeed 6 and a 0.02 s step it
                // is 0.12, and inside that range only the rest of the distance is used.
                float step = Mathf.Min(_settings.flySpeed * Time.fixedDeltaTime, distance);
                transform.position += _smoothedDirection.normalized * step;

                // Enter reads currentFlyDirection back the next time this state starts, and
                // Spotted and TeleportStuck also write these fields.
                _sm.currentFlyDirection = _smoothedDirection.normalized;
                _sm.currentFlySpeed = _settings.flySpeed;

                // Only yaw follows the flight, because the vertical part is dropped before
                // LookRotation; a nearly vertical heading leaves rotation unchanged.
                Vector3 flat = new Vector3(_smoothedDirection.x, 0f, _smoothedDirection.z);
                if (flat.sqrMagnitude > 0.001f)
                {
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flat.normalized),
                        _settings.rotationSpeed * Time.fixedDeltaTime);
                }
            }

            // Slides the direction along a wall ahead, pushed off it by the machine's avoidance strength.
            private Vector3 SteerAlongWalls(Vector3 direction)
            {
                // The sphere of WallCheckRadius is swept WallCheckDistance ahead on
                // WallAvoidanceLayer, ignoring triggers; with no hit the direction comes back
                // unchanged.
                if (!Physics.SphereCast(transform.position, _sm.WallCheckRadius, direction, out RaycastHit hit,
                        _sm.WallCheckDistance, _sm.WallAvoidanceLayer, QueryTriggerInteraction.Ignore))
                {
                    return direction;
                }

                // slide removes the part of the direction that points into the wall. The push off
                // grows from 0 at the end of the check range to full at contact: a hit at 1 of 4
                // gives closeness 0.75, and with strength 10 and step 0.02 it adds 0.15 of the
                // normal.
                Vector3 slide = Vector3.ProjectOnPlane(direction, hit.normal);
                float closeness = 1f - hit.distance / _sm.WallCheckDistance;
                Vector3 steered = slide + hit.normal * closeness * _sm.WallAvoidanceStrength * Time.fixedDeltaTime;
                // Heading straight into a distant wall can leave steered near zero, in which case
                // the unsteered direction is returned.
                return steered.sqrMagnitude > 0.001f ? steered.normalized : direction;
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                if (!isServer)
                    return;

                _sm.RpcStopReturnLoopSfx();
            }
        }
    }
}
