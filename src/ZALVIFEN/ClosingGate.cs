/*
 * Networked gate that slides a visual transform vertically between a closed height of 0 and an
 * open height of minus gateHeight. A collision blocker follows the state. The server calls Close
 * or Open, which sets the synced isClosed flag and animates locally. A client RPC then repeats the
 * animation on pure clients and plays the matching sound on every client. Start snaps the gate
 * into place with no animation, from the current isClosed value.
 */
using System.Collections;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class ClosingGate : NetworkBehaviour
    {
        [Header("References")]
        [SerializeField] private GameObject blockerObject;
        [SerializeField] private Transform gateAnimTransform;

        [Header("Settings")]
        [SyncVar]
        [SerializeField]
        private bool isClosed;

        [Header("FX")]
        [SerializeField] private EventReference openSfx;
        [SerializeField] private EventReference closeSfx;

        [SerializeField] private float openTime = 1f;
        [SerializeField] private float closeTime = 1f;
        [SerializeField] private float gateHeight = 10f;

        public override void OnStartClient()
        {
            base.OnStartClient();

            // Passes the current value as both old and new, so a joining client shows the blocker
            // in the synced state.
            OnIsClosedChanged(isClosed, isClosed);
        }

        private void Start()
        {
            // With gateHeight 10, a closed gate sits at local Y 0 and an open gate at Y -10.
            float gateAnimY = isClosed ? 0f : -gateHeight;
            gateAnimTransform.localPosition = new Vector3(
                gateAnimTransform.localPosition.x,
                gateAnimY,
                gateAnimTransform.localPosition.z);

            blockerObject.SetActive(isClosed);
        }

        [Server]
        public void Close()
        {
            isClosed = true;

            // The blocker stays on while the gate moves. GateCoroutine sets its final state when
            // the motion ends.
            blockerObject.SetActive(true);
            StartCoroutine(GateCoroutine(true, closeTime));

            RpcClose();
        }

        [Server]
        public void Open()
        {
            isClosed = false;

            // Opening also keeps the blocker on until the animation finishes, so the passage only
            // clears once the gate has fully lowered.
            blockerObject.SetActive(true);
            StartCoroutine(GateCoroutine(false, openTime));

            RpcOpen();
        }

        [ClientRpc]
        private void RpcClose()
        {
            // On a host, Close or Open has already started the coroutine, so only pure clients
            // start it here. This keeps the host from running two animations at once.
            if (isClientOnly)
            {
                blockerObject.SetActive(true);
                StartCoroutine(GateCoroutine(true, closeTime));
            }

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(closeSfx, transform.position);
            }
        }

        [ClientRpc]
        private void RpcOpen()
        {
            if (isClientOnly)
            {
                blockerObject.SetActive(true);
                StartCoroutine(GateCoroutine(false, openTime));
            }

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(openSfx, transform.position);
            }
        }

        /// <summary>
        /// Eases the gate toward the target height over duration seconds. It then sets the blocker
        /// to the closed state.
        /// </summary>
        private IEnumerator GateCoroutine(bool closed, float duration)
        {
            float elapsedTime = 0f;

            while (elapsedTime < duration)
            {
                elapsedTime += Time.deltaTime;
                float t = elapsedTime / duration;
                float targetY = closed ? 0f : -gateHeight;
                // The start value is read again every frame, so the gate moves a shrinking share
                // of the remaining distance. SmoothStep clamps t, so the frame where t passes 1
                // lands exactly on the target.
                float localY = Mathf.SmoothStep(gateAnimTransform.localPosition.y, targetY, t);

                gateAnimTransform.localPosition = new Vector3(
                    gateAnimTransform.localPosition.x,
                    localY,
                    gateAnimTransform.localPosition.z);

                yield return null;
            }

            blockerObject.SetActive(closed);
        }

        private void OnIsClosedChanged(bool oldValue, bool newValue)
        {
            blockerObject.SetActive(newValue);
        }
    }
}
