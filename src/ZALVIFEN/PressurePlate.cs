/*
 * Acts as a pressure plate. On the server, a matching non-trigger collider that enters calls every
 * listed ITriggereable component, raises OnTriggered and has clients animate the plate down. The
 * handle of the running press or reset coroutine also serves as a busy flag, so new presses are
 * ignored while it is set. With autoReset, the plate sinks, waits pressDelay, rises again and
 * clears isPressed. Without it, the plate stays down until ResetPlate runs ResetCoroutine. On a
 * host the ClientRpc already animates locally, so the server starts its own coroutine only when it
 * has no local client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using Unity.Mathematics;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    public class PressurePlate : NetworkBehaviour, ITriggereable
    {
        [Header("Trigger References")]
        [OverrideInstanceField]
        [SerializeField]
        private MonoBehaviour[] triggerableComponents;

        [Header("References")]
        [SerializeField]
        private Transform plateTransform;
        [SerializeField]
        private Collider triggerCollider;

        [Header("Settings")]
        [SerializeField]
        private float pressDuration = 0.5f;
        [SerializeField]
        private float pressDelay = 2f;
        [SerializeField]
        private float pressPositionOffset = 0.15f;
        [SerializeField]
        private LayerMask triggerLayer;
        [SerializeField]
        [Tooltip("If enabled, the pressure plate will automatically reset after a delay.\nIf disabled, the pressure plate will remain pressed until manually reset.")]
        private bool autoReset = true;
        [OverrideInstanceField]
        [SerializeField]
        [Tooltip("If enabled, the pressure plate will only be triggered by players.")]
        private bool onlyPlayers;

        [Header("FX")]
        [SerializeField]
        private EventReference pressSfx;
        [SerializeField]
        private EventReference resetSfx;

        /// <summary>
        /// Holds the running press or reset coroutine. The coroutine itself sets this back to null
        /// when it finishes.
        /// </summary>
        Coroutine pressCoroutine;

        public event Action OnTriggered;

        /// <summary>
        /// True from a press until the plate is fully back up, whether through auto-reset or
        /// ResetPlate.
        /// </summary>
        bool isPressed;

        void OnTriggerEnter(Collider other)
        {
            if (!isServer)
                return;
            if (other.isTrigger)
                return;
            if (!Utility.MaskContainsLayer(triggerLayer, other.gameObject.layer))
                return;
            // A press or reset animation that is still running blocks new presses.
            if (pressCoroutine != null)
                return;

            // A non-resetting plate that is already down ignores further contacts until ResetPlate
            // has run.
            if (!autoReset && isPressed)
                return;

            if (onlyPlayers)
            {
                // The collider's root must carry a Pawn, and that Pawn must not also have an
                // NpcBehaviour.
                if (!other.transform.root.TryGetComponent<Pawn>(out Pawn playerComponent))
                    return;
                // Skip Npc
                if (playerComponent.TryGetComponent<NpcBehaviour>(out _))
                    return;
            }

            Trigger();
        }

        public void Trigger()
        {
            foreach (var component in triggerableComponents)
            {
                // Entries that do not implement ITriggereable are skipped without notice.
                if (component is ITriggereable triggerable)
                {
                    triggerable.Trigger();
                }
            }

            isPressed = true;

            RpcTrigger();

            // On a host, RpcTrigger also runs on the server's own client and starts the animation.
            // Starting it here as well is only needed when there is no local client.
            if (isServerOnly)
            {
                if (pressCoroutine != null)
                    StopCoroutine(pressCoroutine);
                pressCoroutine = StartCoroutine(PressCoroutine());
            }

            OnTriggered?.Invoke();
        }

        IEnumerator PressCoroutine()
        {
            if (isClient)
            {
                if (Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(pressSfx, transform.position);
                }
            }

            // move plate down
            float elapsedTime = 0f;
            Vector3 localPos = plateTransform.localPosition;
            // The animation starts from the current height, so a press that interrupts a reset
            // continues from wherever the plate is.
            float startY = localPos.y;
            // The plate sinks to -pressPositionOffset in local space, which is 0.15 units down
            // with the default.
            float targetY = -pressPositionOffset;
            while (elapsedTime < pressDuration)
            {
                elapsedTime += Time.deltaTime;
                // SmoothStep clamps and eases t. The last frame can overshoot pressDuration, so
                // the exact target is assigned after the loop. A zero duration skips the loop and
                // snaps straight to the target.
                float t = Mathf.SmoothStep(0f, 1f, elapsedTime / pressDuration);
                localPos.y = Mathf.Lerp(startY, targetY, t);
                plateTransform.localPosition = localPos;
                yield return null;
            }
            localPos.y = targetY;
            plateTransform.localPosition = localPos;

            if (autoReset)
            {
                // wait for delay
                yield return new WaitForSeconds(pressDelay);

                // move plate back up
                elapsedTime = 0f;
                while (elapsedTime < pressDuration)
                {
                    elapsedTime += Time.deltaTime;
                    float t = Mathf.SmoothStep(0f, 1f, elapsedTime / pressDuration);
                    localPos.y = Mathf.Lerp(targetY, startY, t);
                    plateTransform.localPosition = localPos;
                    yield return null;
                }
                localPos.y = startY;
                plateTransform.localPosition = localPos;

                // Only the auto-reset path clears isPressed here. Without auto-reset, it stays
                // true after the plate sinks.
                isPressed = false;
            }

            // Clearing the handle allows presses again; a non-resetting plate is still held by
            // isPressed.
            pressCoroutine = null;
        }

        [ClientRpc]
        void RpcTrigger()
        {
            if (pressCoroutine != null)
                StopCoroutine(pressCoroutine);
            pressCoroutine = StartCoroutine(PressCoroutine());
        }

        public void ResetPlate()
        {
            if (autoReset)
            {
                Debug.LogWarning("ResetPlate() called but auto-reset is enabled. Use auto-reset or disable it first.");
                return;
            }
            // A plate that is already up has nothing to reset.
            if (!isPressed)
                return;
            // Only the server starts a reset, so calling this on a client does nothing.
            if (isServer)
            {
                RpcResetPlate();

                if (isServerOnly)
                {
                    if (pressCoroutine != null)
                        StopCoroutine(pressCoroutine);
                    pressCoroutine = StartCoroutine(ResetCoroutine());
                }
            }
        }

        [ClientRpc]
        void RpcResetPlate()
        {
            if (pressCoroutine != null)
                StopCoroutine(pressCoroutine);
            pressCoroutine = StartCoroutine(ResetCoroutine());
        }

        IEnumerator ResetCoroutine()
        {
            if (isClient)
            {
                if (Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(resetSfx, transform.position);
                }
            }

            float elapsedTime = 0f;
            Vector3 localPos = plateTransform.localPosition;
            float currentY = localPos.y;
            // The reset always returns the plate to local y 0, not to the height stored when the
            // press began.
            float targetY = 0f;

            while (elapsedTime < pressDuration)
            {
                elapsedTime += Time.deltaTime;
                float t = Mathf.SmoothStep(0f, 1f, elapsedTime / pressDuration);
                localPos.y = Mathf.Lerp(currentY, targetY, t);
                plateTransform.localPosition = localPos;
                yield return null;
            }
            localPos.y = targetY;
            plateTransform.localPosition = localPos;

            isPressed = false;
            pressCoroutine = null;
        }
    }
}
