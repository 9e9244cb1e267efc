/*
 * Build registers TeleportStuckState together with a wait component that queues Idle after
 * settleDuration. Entry, which acts only on the server, drops and ignores any carried target and
 * moves the gargoyle straight to its stored perch pose. It also zeroes the published flight
 * direction and speed and sends the teleport effect with the old and new positions.
 */
using System;
using UnityEngine;

namespace ZALVIFEN.Npc.Gargoyle
{
    // A gargoyle that cannot fly home is teleported back to its perch (with its effect at both ends)
    // and settles there before going idle.
    public static class TeleportStuck
    {
        public static void Build(GargoyleStateMachine sm, Settings settings)
        {
            sm.RegisterState(new TeleportStuckState(sm)
                .AddComponent(new StateWaitComponent(settings.settleDuration, sm.EnqueueTransition<Idle.IdleState>)));
        }

        [Serializable]
        public class Settings
        {
            [Tooltip("Time spent on the perch after the teleport before going idle")]
            public float settleDuration = 0.5f;
        }

        public class TeleportStuckState : NpcState
        {
            private GargoyleStateMachine _sm;

            public TeleportStuckState(GargoyleStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer)
                    return;

                // Unlike Return, this state clears the Carrying flag only when something was
                // actually held.
                if (_sm.grabbedTarget != null)
                {
                    _sm.AddIgnoredTarget(_sm.grabbedTarget);
                    _sm.ReleaseGrabbedTarget();
                    _sm._npcBehaviour.RpcSetAnimationBool("Carrying", false);
                }

                // The position is captured before the move so the effect can also play at the spot
                // the gargoyle left.
                Vector3 fromPosition = transform.position;
                transform.position = _sm.OriginalPosition;
                transform.rotation = _sm.OriginalRotation;
                _sm.currentFlyDirection = Vector3.zero;
                _sm.currentFlySpeed = 0f;

                _sm.RpcPlayTeleportVfx(fromPosition, _sm.OriginalPosition);
                Debug.Log($"[Gargoyle] Stuck on the way home, teleported from {fromPosition} to {_sm.OriginalPosition}");
            }
        }
    }
}
