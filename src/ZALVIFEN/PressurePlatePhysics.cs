/*
 * Runs a pressure plate whose button is a jointed rigidbody. On the server, the button body
 * entering the press trigger fires each linked ITriggereable and the OnTriggered event, and asks
 * clients to play the press sound. Trigger presses the plate remotely and also animates the button
 * down, holds it and raises it again with a coroutine. That coroutine runs on clients through
 * RpcTrigger, or directly on a dedicated server. While pressCoroutine is set, both physical and
 * remote presses are ignored.
 */
using System;
using System.Collections;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class PressurePlatePhysics : NetworkBehaviour, ITriggereable
    {
        [Header("References")]

        [SerializeField]
        private Rigidbody buttonRigidbody;

        [SerializeField]
        private ConfigurableJoint buttonJoint;

        [SerializeField]
        private Collider pressTriggerCollider;
        
        [Header("Settings")]

        [SerializeField]
        private float pressDuration = 0.5f;

        [SerializeField]
        private float pressDelay = 2f;

        [Header("FX")]

        [SerializeField]
        private EventReference pressSfx;

        [SerializeField]
        private EventReference resetSfx;

        private Coroutine pressCoroutine = null;
        /// <summary>
        /// Time of the last Awake or OnEnable. Presses within ENABLE_TIME_DELAY of it are dropped:
        /// if the plate is enabled at 10.0 s, a contact at 10.1 s is ignored and one at 10.3 s
        /// counts.
        /// </summary>
        private float enableTime;

        [HeaderAttribute("Trigger References")]
        [OverrideInstanceFieldAttribute]
        [SerializeField]
        private MonoBehaviour[] triggerableComponents;

        private const float ENABLE_TIME_DELAY = 0.25f;
        public event Action OnTriggered;

        private void Awake()
        {
            enableTime = Time.time;
        }

        private void OnEnable()
        {
            enableTime = Time.time;
        }

        private void OnTriggerEnter(Collider other)
        {
            Debug.Log($"[{gameObject.name}] - OnTriggerEnter: {other.gameObject.name}");

            if (!isServer)
                return;

            if (pressCoroutine != null)
                return;

            if (Time.time - enableTime < ENABLE_TIME_DELAY)
                return;

            if (other.isTrigger)
                return;

            // Only the button's own rigidbody counts as a press; any other body touching the
            // collider is ignored.
            if (other.attachedRigidbody != buttonRigidbody)
            {
                Debug.Log($"[{gameObject.name}] - OnTriggerEnter: {other.gameObject.name} is not button rigidbody transform");
                return;
            }

            OnPressed();
        }

        public void Trigger()
        {
            if (pressCoroutine != null)
                return;

            // The RPC is sent first so every client animates the button. On a dedicated server the
            // RPC does not run locally, so the coroutine is started here instead.
            RpcTrigger();

            if (isServerOnly)
            {
                if (pressCoroutine != null)
                    StopCoroutine(pressCoroutine);
                
                pressCoroutine = StartCoroutine(PressCoroutine());
            }
            
            OnPressed();
        }

        /// <summary>
        /// Fans the press out to linked components and listeners, then has every client play the
        /// press sound through RpcOnPressed.
        /// </summary>
        private void OnPressed()
        {
            Debug.Log($"[{gameObject.name}] - OnPressed");

            foreach (MonoBehaviour component in triggerableComponents)
            {
                if (component is ITriggereable triggereable)
                    triggereable.Trigger();
            }

            OnTriggered?.Invoke();

            RpcOnPressed();
        }

        private IEnumerator PressCoroutine()
        {
            // We stop the joint from constantly removing the displacement when we move the button down - there's probably a better way to do this
            buttonRigidbody.isKinematic = true;

            Vector3 localPos = buttonRigidbody.transform.localPosition;
            float startY = localPos.y;
            // The button is driven down to the joint's negative linear limit; a limit of 0.05
            // moves localPosition.y from its start to -0.05.
            float targetY = -buttonJoint.linearLimit.limit;
            float elapsedTime = 0f;

            // Move down
            while (elapsedTime < pressDuration)
            {
                elapsedTime += Time.deltaTime;
                // SmoothStep clamps its input, so a frame that overshoots pressDuration still
                // gives t = 1. The snap after the loop then makes the end position exact.
                float t = Mathf.SmoothStep(0f, 1f, elapsedTime / pressDuration);
                localPos.y = Mathf.Lerp(startY, targetY, t);
                buttonRigidbody.transform.localPosition = localPos;
                yield return null;
            }
            localPos.y = targetY;
            buttonRigidbody.transform.localPosition = localPos;

            // Wait
            yield return new WaitForSeconds(pressDelay);

            // Move up
            elapsedTime = 0f;
            // The plate stays busy for about 2 × pressDuration + pressDelay, which is 3 s with the
            // defaults.
            while (elapsedTime < pressDuration)
            {
                elapsedTime += Time.deltaTime;
                float t = Mathf.SmoothStep(0f, 1f, elapsedTime / pressDuration);
                localPos.y = Mathf.Lerp(targetY, startY, t);
                buttonRigidbody.transform.localPosition = localPos;
                yield return null;
            }
            localPos.y = startY;
            buttonRigidbody.transform.localPosition = localPos;

            // Hands the button back to the joint and physics, and clears pressCoroutine so the
            // plate can be pressed again.
            buttonRigidbody.isKinematic = false;
            pressCoroutine = null;
        }

        [ClientRpc]
        private void RpcTrigger()
        {
            if (pressCoroutine != null)
                StopCoroutine(pressCoroutine);

            pressCoroutine = StartCoroutine(PressCoroutine());
        }

        [ClientRpc]
        private void RpcOnPressed()
        {
            if (Service.Get(out AudioManager audioManager))
                audioManager.PlayEvent(pressSfx, transform.position);
        }
    }
}
