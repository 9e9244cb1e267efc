/*
 * Plays a prop's audio on clients: a sound on each use press, looping sounds while the prop is
 * held, and a one-shot sound at random intervals while it is held. An extra loop plays only when
 * the local player is the one holding it. State changes from the prop drive the loops and the held
 * flag, and Update schedules the random one-shot from that flag. OnStartClient replays the current
 * state so that a prop already held when it spawns on a client starts its loops.
 */
using FMODUnity;
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    [RequireComponent(typeof(NetworkPuppetProp))]
    public class PropSfxEventPlay : NetworkBehaviour
    {
        private NetworkPuppetProp puppetProp;
        [SerializeField] private EventReference useEvent;
        [SerializeField] private EventReference heldLoopEvent;
        [SerializeField] private EventReference heldLoopLocalPlayerEvent;
        [SerializeField] private EventReference heldRandomEvent;
        /// <summary>
        /// Random delay in seconds between held one-shots, drawn between min and max.
        /// </summary>
        [SerializeField] private RangeFloat heldRandomEventRateRange = new RangeFloat(5, 10);

        private bool isHeld;
        private FMOD.Studio.EventInstance _heldLoopInstance;
        private FMOD.Studio.EventInstance _heldLoopLocalPlayerInstance;
        private bool hasHeldRandomEvent;
        /// <summary>
        /// Time.time at which the next held one-shot is due; 0 marks a fresh pick-up.
        /// </summary>
        private float nextHeldRandomEventTime;

        private void Awake()
        {
            puppetProp = GetComponent<NetworkPuppetProp>();
            puppetProp.OnCurrentStateChangedAction += OnPropStateChanged;
            puppetProp.ClOnPropUsed += ClOnPropUsed;
            hasHeldRandomEvent = !heldRandomEvent.IsNull;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Force retrigger
            OnPropStateChanged(puppetProp.CurrentState, puppetProp.CurrentState);
        }

        private void OnDestroy()
        {
            puppetProp.OnCurrentStateChangedAction -= OnPropStateChanged;
            puppetProp.ClOnPropUsed -= ClOnPropUsed;
            // Any loops still playing when the component is destroyed are faded out and released
            // here.
            if (_heldLoopInstance.isValid())
            {
                _heldLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _heldLoopInstance.release();
            }
            if (_heldLoopLocalPlayerInstance.isValid())
            {
                _heldLoopLocalPlayerInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _heldLoopLocalPlayerInstance.release();
            }
        }

        private void Update()
        {
            if (isHeld && hasHeldRandomEvent && Time.time >= nextHeldRandomEventTime)
            {
                // The first pass after a pick-up only schedules a time. If the prop is picked up
                // at time 20 and the drawn delay is 7, the first one-shot plays at 27, not at 20.
                if (nextHeldRandomEventTime != 0f
                    && Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(heldRandomEvent, transform.position, 1f, true, transform, true);
                }
                nextHeldRandomEventTime = Time.time + Random.Range(heldRandomEventRateRange.min, heldRandomEventRateRange.max);
            }
        }

        private void OnPropStateChanged(
            NetworkPuppetProp.PropStateData oldState,
            NetworkPuppetProp.PropStateData newState
        )
        {
            if (newState.state == PropState.BeingHeld)
            {
                // Play loop event
                if (!heldLoopEvent.IsNull
                    && !_heldLoopInstance.isValid()
                    && Service.Get(out AudioManager audioManager))
                {
                    // A loop is only started if none is already playing, so replaying the state in
                    // OnStartClient, or a held-to-held change, doesn't start a second instance.
                    _heldLoopInstance = audioManager.PlayLoopingEvent(heldLoopEvent, transform.position, 1f, true, transform, true);
                }
                // Interactor is local player, play local event
                if (newState.InteractorIdentity != null
                    && newState.InteractorIdentity.isLocalPlayer
                    && !heldLoopLocalPlayerEvent.IsNull
                    && !_heldLoopLocalPlayerInstance.isValid()
                    && Service.Get(out AudioManager audioManagerLocalPlayer))
                {
                    _heldLoopLocalPlayerInstance = audioManagerLocalPlayer.PlayLoopingEvent(heldLoopLocalPlayerEvent, transform.position, 1f, true, transform, true);
                }

                // Resetting the due time to 0 makes Update schedule a fresh delay instead of using
                // a time left over from an earlier hold.
                isHeld = true;
                nextHeldRandomEventTime = 0f;
            }
            else
            {
                // Stop loop event
                if (!heldLoopEvent.IsNull)
                {
                    if (_heldLoopInstance.isValid())
                    {
                        _heldLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                        _heldLoopInstance.release();
                    }
                }
                if (!heldLoopLocalPlayerEvent.IsNull)
                {
                    if (_heldLoopLocalPlayerInstance.isValid())
                    {
                        _heldLoopLocalPlayerInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                        _heldLoopLocalPlayerInstance.release();
                    }
                }
                // Clearing the flag stops Update from playing further random one-shots until the
                // prop is held again.
                isHeld = false;
            }
        }

        private void ClOnPropUsed(bool useInput)
        {
            // Only presses count; a false use input plays nothing.
            if (!useInput) return;
            if (!useEvent.IsNull && Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(useEvent, transform.position, 1f, true, null, true);
            }
        }
    }
}
