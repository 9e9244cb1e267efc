/*
 * Plays a looping FMOD event attached to this transform while the component is enabled and feeds a
 * named parameter with the object's speed, scaled to 0..1 and eased each frame. The speed comes
 * from the rigidbody when it is non-kinematic, or else from how far the transform moved since the
 * last frame. OnEnable starts the loop through the AudioManager service, and OnDisable stops it
 * with a fade and releases it.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN
{
    // A looping sound whose parameter follows how fast a rigidbody moves (whooshes of thrown props, flying fairies).
    // Runs while the component is enabled.
    public class VelocitySfxFmodEvent : MonoBehaviour
    {
        [SerializeField] private EventReference loopEvent;
        [SerializeField] private string velocityParameter = "Velocity";
        [SerializeField] private Rigidbody body;
        [Tooltip("Speed that maps to a parameter value of 1.")]
        [SerializeField] private float maxSpeed = 10f;
        [SerializeField] private float smoothing = 8f;

        private EventInstance _instance;
        private Vector3 _lastPosition;
        private float _value;

        private void Awake()
        {
            if (body == null)
            {
                body = GetComponentInParent<Rigidbody>();
            }
        }

        private void OnEnable()
        {
            // The sampled position is reset so the first fallback speed ignores movement made
            // while disabled.
            _lastPosition = transform.position;
            _value = 0f;

            if (!loopEvent.IsNull && Service.Get(out AudioManager audioManager))
            {
                _instance = audioManager.PlayLoopingEvent(loopEvent, transform.position, 1f, true, transform);
                _instance.setParameterByName(velocityParameter, 0f);
            }
        }

        private void OnDisable()
        {
            if (_instance.isValid())
            {
                _instance.stop(STOP_MODE.ALLOWFADEOUT);
                _instance.release();
            }
            // Clearing the handle makes Update skip parameter writes until OnEnable starts a new
            // instance.
            _instance = default;
        }

        private void Update()
        {
            float speed = CurrentSpeed();
            // A speed of 5 with maxSpeed 10 gives 0.5, and any speed at or above maxSpeed gives 1.
            // A zero or negative maxSpeed keeps the target at 0.
            float target = maxSpeed > 0f ? Mathf.Clamp01(speed / maxSpeed) : 0f;
            // Easing is frame-rate independent: with smoothing 8 at 60 fps, t = 1 - e^(-8/60) ≈
            // 0.125 of the remaining gap each frame.
            _value = Mathf.Lerp(_value, target, 1f - Mathf.Exp(-smoothing * Time.deltaTime));

            if (_instance.isValid())
            {
                _instance.setParameterByName(velocityParameter, _value);
            }
        }

        private float CurrentSpeed()
        {
            if (body != null && !body.isKinematic)
            {
                return body.linearVelocity.magnitude;
            }

            Vector3 position = transform.position;
            // A zero frame time, as when paused, yields 0 instead of dividing by zero.
            float speed = Time.deltaTime > 0f ? (position - _lastPosition).magnitude / Time.deltaTime : 0f;
            _lastPosition = position;
            return speed;
        }
    }
}
