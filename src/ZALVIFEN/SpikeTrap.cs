/*
 * Cycles a spike trap on the server. FixedUpdate counts up while no cycle is running and calls
 * Trigger once waitDuration has passed; Trigger then restarts SpikeCoroutine. The coroutine steps
 * the synced _state through Raising, Raised and Reset and back to Idle. The state hook plays the
 * matching animator state and sounds on clients, and only the server toggles the spike collider.
 */
using System.Collections;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class SpikeTrap : NetworkBehaviour, ITriggereable
    {
        [Header("References")]

        [SerializeField]
        private Collider spikeCollider;

        [SerializeField]
        private Animator spikeAnimator;
        
        [Header("Settings")]

        [OverrideInstanceFieldAttribute]
        [SerializeField]
        private bool disableColliderAfterRaised = true;

        [OverrideInstanceFieldAttribute]
        [SerializeField]
        private float waitDuration = 2f;

        [OverrideInstanceFieldAttribute]
        [SerializeField]
        private float spikeDelayDuration = 0.5f;

        [OverrideInstanceFieldAttribute]
        [SerializeField]
        private float spikeDuration = 2f;

        [OverrideInstanceFieldAttribute]
        [SerializeField]
        private float spikeResetDuration = 1f;

        [Header("Anims")]

        [SerializeField]
        private string idleStateName;

        [SerializeField]
        private string raisingStateName;

        [SerializeField]
        private string raisedStateName;

        [SerializeField]
        private string resetStateName;

        [Header("FX")]

        [SerializeField]
        private EventReference spikeStartSfx;

        [SerializeField]
        private EventReference spikeEndSfx;
        
        private enum State
        {
            Idle,
            Raising,
            Raised,
            Reset
        }

        [SyncVar(hook = nameof(OnStateChanged))]
        private State _state = State.Idle;

        /// <summary>
        /// Time since the last cycle ended. It does not advance while a cycle is running and is
        /// reset to zero on each Trigger.
        /// </summary>
        private float _timer = 0f;
        private Coroutine coroutine = null;

        private void FixedUpdate()
        {
            if (!isServer)
                return;

            // Only run the trap if it isn't already doing it
            if (coroutine != null)
                return;

            _timer += Time.fixedDeltaTime;

            if (_timer >= waitDuration)
            {
                Trigger();
            }
        }

        /// <summary>
        /// Calling this mid-cycle stops the running coroutine and starts over from Raising.
        /// </summary>
        public void Trigger()
        {
            _timer = 0f;

            if (coroutine != null)
                StopCoroutine(coroutine);
            
            coroutine = StartCoroutine(SpikeCoroutine());
        }   

        /// <summary>
        /// With the defaults, a cycle lasts 0.5 s Raising, 2 s Raised and 1 s Reset, 3.5 s in all.
        /// With waitDuration at 2, the trap fires about every 5.5 s.
        /// </summary>
        private IEnumerator SpikeCoroutine()
        {
            _state = State.Raising;
            yield return new WaitForSeconds(spikeDelayDuration);

            _state = State.Raised;
            if (isServer)
                spikeCollider.enabled = true;

            // The collider is live for a 0.1 s hit window. With disableColliderAfterRaised it is
            // turned off right after; otherwise it stays on for the whole Raised phase.
            yield return new WaitForSeconds(0.1f);

            if (isServer && disableColliderAfterRaised)
                spikeCollider.enabled = false;
            
            // Subtracting the hit window keeps the Raised phase at spikeDuration in total.
            yield return new WaitForSeconds(spikeDuration - 0.1f);

            if (isServer && !disableColliderAfterRaised)
                spikeCollider.enabled = false;

            _state = State.Reset;
            yield return new WaitForSeconds(spikeResetDuration);

            _state = State.Idle;
            coroutine = null;
        }

        /// <summary>
        /// Runs as the SyncVar hook on clients, so animations and sounds follow the server's state
        /// changes rather than local timers.
        /// </summary>
        private void OnStateChanged(State oldState, State newState)
        {
            // Synced up FX and cinematic anims
            Service.Get(out AudioManager audioManager);

            switch (newState)
            {
                case State.Idle:
                    spikeAnimator.Play(idleStateName);
                    break;

                case State.Raising:
                    audioManager.PlayEvent(spikeStartSfx, transform.position);
                    spikeAnimator.Play(raisingStateName);
                    break;

                case State.Raised:
                    audioManager.PlayEvent(spikeEndSfx, transform.position);
                    spikeAnimator.Play(raisedStateName);
                    break;

                case State.Reset:
                    spikeAnimator.Play(resetStateName);
                    break;

                default:
                    // Invalid, do nothing
                    break;
            }
        }
    }
}
