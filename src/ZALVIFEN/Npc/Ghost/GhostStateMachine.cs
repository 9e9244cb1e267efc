/*
 * Runs a networked ghost NPC whose behaviour states come from Chase.Build with the serialized
 * chase settings, starting in Chase.AppearState. On each client it plays a one-shot spawn sound
 * and starts a looping sound attached to the transform, then stops and releases that loop when the
 * client stops. Only the server computes a smoothed roll on the root each frame, tilting toward
 * the side the current target is on. SetTarget stores the target, mirrors whether one exists into
 * the synced hasTarget flag, and aims the look IK at it.
 */
using Mirror;
using UnityEngine;
using Utilities;
using ZALVIFEN;
using FMODUnity;

namespace ZALVIFEN.Npc.Ghost
{
    public class GhostStateMachine : NetworkStateMachine<IState>
    {
        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;
        [SerializeField] private EventReference _ghostSpawnSfx;
        [SerializeField] private EventReference _ghostSfxLoop;

        [Header("Behaviour Config")]
        [SerializeField, BoxAreaContainer, Space(12)] private Chase.Settings _chaseSettings;

        /// <summary>
        /// Synced from server to clients through Mirror. It is set in SetTarget and is true
        /// whenever Target is non-null.
        /// </summary>
        [SyncVar(hook = nameof(OnTargetFoundChanged))]
        [System.NonSerialized] public bool hasTarget;

        [Header("Lean Settings")]
        [SerializeField] private float maxLeanAngle  = 45f;
        [SerializeField] private float leanSmoothSpeed = 10f;

        public Pawn Target { get; private set; }

        FMOD.Studio.EventInstance _ghostSfxLoopInstance;

        public override void OnStartClient()
        {
            base.OnStartClient();
            
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(_ghostSpawnSfx, transform.position, 1f, true, transform);
                
                // Checks that no valid loop instance exists before starting one, so this object
                // never holds two loops at once.
                if (!_ghostSfxLoopInstance.isValid())
                {
                    _ghostSfxLoopInstance = audioManager.PlayLoopingEvent(_ghostSfxLoop, transform.position, 1f, true, transform);
                }
            }
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            
            if (_ghostSfxLoopInstance.isValid())
            {
                // Lets the loop fade out before the instance is released. After release the handle
                // no longer reports valid.
                _ghostSfxLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _ghostSfxLoopInstance.release();
            }
        }

        /// <summary>
        /// Every run of this state machine begins in the chase appear state.
        /// </summary>
        protected override IState GetInitialState() => GetState<Chase.AppearState>();

        protected override void OnInitializeCustomStates()
        {
            Chase.Build(this, _chaseSettings);
        }

        private float currentLeanAngle;

        private void Update()
        {
            // Only the server computes and writes the lean.
            if (isServer)
            {
                float targetLeanAngle = 0f;
                if (Target != null && maxLeanAngle > 0f)
                {
                    Vector3 forward = transform.forward;
                    // Both vectors are flattened to the horizontal plane, so height differences
                    // and pitch do not change the lean angle.
                    forward.y = 0;
                    forward.Normalize();

                    Vector3 toTarget = Target.transform.position - transform.position;
                    toTarget.y = 0;
                    toTarget.Normalize();

                    float sign = Vector3.Cross(forward, toTarget).y;  // +1 right, -1 left
                    // The angle is capped at maxLeanAngle. With a max of 45, a target 90° off to
                    // one side gives an unsigned angle of 45, and the cross-product sign picks the
                    // direction.
                    float unsignedAngle = Mathf.Clamp(
                        Vector3.Angle(forward, toTarget),
                        0f,
                        maxLeanAngle);
                    // Mathf.Sign returns 1 for 0, so a target dead ahead still gives 0 because the
                    // unsigned angle is 0.
                    targetLeanAngle = unsignedAngle * Mathf.Sign(sign);
                }
                // LerpAngle clamps t to 0..1. At a speed of 10 and 60 fps, t is about 0.17, so
                // each frame closes roughly a sixth of the remaining gap. With no target, the roll
                // eases back toward 0.
                currentLeanAngle = Mathf.LerpAngle(currentLeanAngle, targetLeanAngle, leanSmoothSpeed * Time.deltaTime);

                // Apply lean rotation directly to root (no helper empty)
                Vector3 rootEuler = transform.eulerAngles;
                // Pitch and yaw are kept and only the z (roll) component is replaced, so the lean
                // does not fight whatever sets the facing.
                transform.rotation = Quaternion.Euler(rootEuler.x, rootEuler.y, currentLeanAngle);
            }
        }

        public void SetTarget(Pawn target)
        {
            Target    = target;
            hasTarget = target != null;

            // When target is null, the IK target is cleared as well.
            _npcBehaviour.lookTargetIK.Target = target?.transform;
        }

        private void OnTargetFoundChanged(bool oldValue, bool newValue)
        {
        }
    }
}
