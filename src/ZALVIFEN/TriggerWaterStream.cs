/*
 * Toggles a water stream over the network. Trigger flips the synced isOn on the server and sends
 * RpcOnStart, which plays the start sound on every client whether the stream turns on or off. The
 * isOn hook then, on each client, starts a knob lerp from the knob's current local pose and starts
 * or stops the particles and the looping sound. FixedUpdate advances that lerp on clients and
 * plays the off sound when an off toggle finishes. OnDisable forces the stream off and releases
 * the loop.
 */
using Mirror;
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN
{
    public class TriggerWaterStream : NetworkBehaviour, ITriggereable
    {
        [Header("References")]

        [SerializeField]
        private Transform _knobTarget = null;

        [SerializeField]
        private ParticleSystem _waterStreamPs = null;

        [Header("Settings")]

        [SerializeField]
        private bool _lerpPosition = false;
        [SerializeField]
        private Vector3 _offPosition;
        [SerializeField]
        private Vector3 _onPosition;

        [SerializeField]
        private bool _lerpRotation = false;
        [SerializeField]
        private Vector3 _offRotation;
        [SerializeField]
        private Vector3 _onRotation;

        [SerializeField]
        [Min(0)]
        private float _lerpDelay;

        [SerializeField]
        [Min(0.01f)]
        private float _lerpDuration;

        [Header("Fx")]

        [SerializeField]
        private EventReference _onEvent;
        [SerializeField]
        private EventReference _offEvent;
        [SerializeField]
        private EventReference _onLoopEvent;
        
        [SyncVar(hook = nameof(OnIsOnChanged))]
        private bool isOn = false;

        /// <summary>
        /// Set only by BeginRotationAnim, which the isOn hook calls, and cleared when the lerp
        /// reaches its target.
        /// </summary>
        private bool lerping = false;
        /// <summary>
        /// Counts both the delay and the lerp, so it is measured from the moment the hook fired.
        /// </summary>
        private float rotationTimer = 0f;

        private Quaternion startRotation;
        private Quaternion targetRotation;

        private Vector3 startPosition;
        private Vector3 targetPosition;

        private FMOD.Studio.EventInstance _onLoopInstance;

        private void FixedUpdate()
        {
            // Client manages its own visuals
            if (!isClient)
                return;
            
            // Begin the animated lerp if set
            if (lerping)
            {
                rotationTimer += Time.fixedDeltaTime;
                if (rotationTimer >= _lerpDelay)
                {

                    // With _lerpDelay 0.5 and _lerpDuration 1, a rotationTimer of 1.0 gives lerp
                    // 0.5. Clamp01 makes the last step land exactly on the target.
                    float lerp = (rotationTimer - _lerpDelay) / _lerpDuration;
                    lerp = Mathf.Clamp01(lerp);
                    float smoothLerp = Mathf.SmoothStep(0f, 1f, lerp);

                    if (_lerpRotation)
                        _knobTarget.localRotation = Quaternion.Lerp(startRotation, targetRotation, smoothLerp);

                    if (_lerpPosition)
                        _knobTarget.localPosition = Vector3.Lerp(startPosition, targetPosition, smoothLerp);

                    if (lerp >= 1f)
                    {
                        lerping = false;
                        // Only an off toggle plays a sound here; the on toggle's sounds come from
                        // RpcOnStart and the loop.
                        if (!isOn)
                            OnEnd();
                    }
                }
            }
        }

        private void OnDisable()
        {
            if (isOn)
            {
                // The server clears the SyncVar, and a client runs the off path of the hook
                // itself, which also starts a knob lerp.
                if (isServer)
                    isOn = false;

                if (isClient)
                    OnIsOnChanged(true, false);
            }
            
            // Any loop instance that is still valid is stopped with a fade-out and released.
            if (_onLoopInstance.isValid())
            {
                _onLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _onLoopInstance.release();
            }
        }

        /// <summary>
        /// Refused while this instance is still moving the knob or has no knob. Only the server
        /// flips isOn, so on other peers this has no effect.
        /// </summary>
        public void Trigger()
        {
            // We're already lerping a transform, don't try to sync
            if (lerping)
                return;

            if (_knobTarget == null)
                return;

            if (isServer)
            {
                isOn = !isOn;

                RpcOnStart();
            }
        }

        private void BeginRotationAnim()
        {
            // Check if we want to do a lerp
            lerping = true;
            rotationTimer = 0f;
            if (_lerpRotation)
            {
                // Starting from the current local pose rather than the opposite end avoids a jump
                // if the knob is not at rest.
                startRotation = _knobTarget.localRotation;
                targetRotation = Quaternion.Euler(isOn ? _onRotation : _offRotation);
            }

            if (_lerpPosition)
            {
                startPosition = _knobTarget.localPosition;
                targetPosition = isOn ? _onPosition : _offPosition;
            }
        }

        [ClientRpc]
        private void RpcOnStart()
        {
            // Take a hit from the server, we should start playing SFX and do VFX now
            if (Service.Get(out AudioManager audioManager))
                audioManager.PlayEvent(_onEvent, transform.position);
        }

        private void OnEnd()
        {
            // We've already initiated the change, we can start our off SFX now
            if (Service.Get(out AudioManager audioManager))
                audioManager.PlayEvent(_offEvent, transform.position);
        }

        private void OnIsOnChanged(bool oldValue, bool newValue)
        {
            // Take a hit from the server, we should update visuals now
            if (newValue)
            {
                BeginRotationAnim();

                // A loop is started only when no valid instance exists, so a repeated on change
                // does not stack loops.
                _waterStreamPs.Play();

                // Start a loop event that plays with the waterstream - we'll handle playing the off sfx at the end of the anim
                if (!_onLoopInstance.isValid() && Service.Get(out AudioManager audioManager))
                {
                    _onLoopInstance = audioManager.PlayLoopingEvent(_onLoopEvent, transform.position);
                }
            }
            else
            {
                // Lerp Anim
                BeginRotationAnim();

                _waterStreamPs.Stop();
                
                // Stop loop event
                if (_onLoopInstance.isValid())
                {
                    _onLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    _onLoopInstance.release();
                }
            }
        }
    }
}
