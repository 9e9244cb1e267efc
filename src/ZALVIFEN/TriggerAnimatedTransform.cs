/*
 * Toggles an animated object between open and closed when triggered. The server owns the state and
 * enforces a cooldown. Open and Close set the synced isClosed flag, play the animation and switch
 * an optional NavMeshObstacle. They then send a ClientRpc that plays sound and particles and, on
 * pure clients, the same animation. A client that starts while the object is closed jumps straight
 * to the end pose of the close animation.
 */
using System.Collections;
using FMODUnity;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace ZALVIFEN
{
    public class TriggerAnimatedTransform : NetworkBehaviour, ITriggereable
    {
        [Header("References")]
        [SerializeField]
        private Animator transformAnimator;
        [SerializeField]
        private NavMeshObstacle navMeshObstacle;
        [SerializeField]
        private ParticleSystem openParticleSystem;

        [Header("Settings")]
        [SerializeField]
        private float duration = 1f;
        [SerializeField]
        private string openStateName = "Open";
        [SerializeField]
        private string closeStateName = "Close";
        [SerializeField]
        [SyncVar]
        private bool isClosed = false;
        public bool NetworkisClosed { get => isClosed; set => isClosed = value; }
        [SerializeField]
        private bool onlyPlayOnce = false;

        [Header("FX")]
        [SerializeField]
        private EventReference openSfx;
        [SerializeField]
        private EventReference closeSfx;
        [OverrideInstanceField]
        [SerializeField]
        private EventReference optionalOpenFinishSfx;
        [SerializeField]
        private bool optionalOpenFinishPlayOnce;

        /// <summary>
        /// Holds the Time.time before which Open and Close do nothing. Each successful call moves
        /// it duration seconds ahead.
        /// </summary>
        private float cooldownTime;
        private bool optionalOpenFinishPlayed;

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Only the closed state gets a snap. An open object keeps whatever pose the animator
            // starts in.
            if (isClosed)
                OnIsClosedChanged(isClosed, isClosed);
        }

        public void Trigger()
        {
            // With onlyPlayOnce, a closed object can still open, but once it is open Trigger never
            // closes it again.
            if (onlyPlayOnce && !isClosed)
                return;
            if (isClosed) Open();
            else Close();
        }

        [Server]
        public void Close()
        {
            if (Time.time < cooldownTime)
                return;
            // With duration 1, a Close at time 10 blocks both Open and Close until time 11. A
            // Trigger during that window is dropped, not queued.
            cooldownTime = Time.time + duration;

            NetworkisClosed = true;
            // On a host, the server plays the animation here and RpcClose skips it through
            // isClientOnly, so it plays only once.
            PlayCloseAnimation();

            RpcClose();

            if (navMeshObstacle != null)
            {
                // While closed, an enabled NavMeshObstacle makes navigation agents treat the
                // object as blocking.
                navMeshObstacle.enabled = true;
            }
        }

        [Server]
        public void Open()
        {
            if (Time.time < cooldownTime)
                return;
            cooldownTime = Time.time + duration;

            NetworkisClosed = false;
            PlayOpenAnimation();

            RpcOpen();

            if (navMeshObstacle != null)
            {
                navMeshObstacle.enabled = false;
            }
        }

        [ClientRpc]
        void RpcClose()
        {
            // Pure clients need the animation from the RPC, since only the server played it inside
            // Close.
            if (isClientOnly)
            {
                PlayCloseAnimation();
            }

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(closeSfx, transform.position);
            }

            if (navMeshObstacle != null)
            {
                navMeshObstacle.enabled = true;
            }
        }

        [ClientRpc]
        void RpcOpen()
        {
            if (isClientOnly)
            {
                PlayOpenAnimation();
            }

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(openSfx, transform.position);
            }
            // The finish sound is scheduled only when optionalOpenFinishPlayOnce is set, and at
            // most once for each instance.
            if (optionalOpenFinishPlayOnce && !optionalOpenFinishPlayed)
            {
                optionalOpenFinishPlayed = true;
                StopCoroutine(PlayOptionalOpenFinishSfx());
                StartCoroutine(PlayOptionalOpenFinishSfx());
            }

            if (navMeshObstacle != null)
            {
                navMeshObstacle.enabled = false;
            }

            if (openParticleSystem != null)
                openParticleSystem.Play();
        }

        IEnumerator PlayOptionalOpenFinishSfx()
        {
            // Waits the same duration as the cooldown, so the finish sound follows the start of
            // the open by that time.
            yield return new WaitForSeconds(duration);
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(optionalOpenFinishSfx, transform.position);
            }
        }

        void PlayOpenAnimation() => transformAnimator.Play(openStateName);

        void PlayCloseAnimation() => transformAnimator.Play(closeStateName);

        void OnIsClosedChanged(bool oldValue, bool newValue)
        {
            // A normalized time of 1 jumps to the last frame of the state instead of playing it.
            // The branch reads the field rather than newValue.
            if (isClosed)
                transformAnimator.Play(closeStateName, 0, 1f);
            else
                transformAnimator.Play(openStateName, 0, 1f);
        }
    }
}
