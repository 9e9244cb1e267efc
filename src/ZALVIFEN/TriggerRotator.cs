using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// A component that rotates a Rigidbody step by step when triggered.
    /// </summary>
    public class TriggerRotator : NetworkBehaviour, ITriggereable
    {
        [Header("References")]
        [SerializeField] private Rigidbody _target;
        [Header("Settings")]
        [SerializeField] private Vector3[] _rotationSteps;
        [SerializeField, Min(0)] private float _rotationDelay = 0;
        [SerializeField, Min(0.01f)] private float _rotationDuration;
        [Header("Fx")]
        [SerializeField] private EventReference _onStartEvent;
        [SerializeField] private EventReference _onEndEvent;

        // Internal state for rotation animation
        private bool rotating = false;
        private float rotationTimer = 0f;
        private int currentStep = 0;
        private Quaternion startRotation;
        private Quaternion targetRotation;

        protected override void OnValidate()
        {
            base.OnValidate();

            // Array length must be at least 2 
            if (_rotationSteps.Length <= 1)
                System.Array.Resize(ref _rotationSteps, 2);
        }

        // On Awake, check that the rotationSteps array has at least two elements
        void Awake()
        {
            if (_rotationSteps.Length <= 1)
            {
                Debug.LogError("TriggerRotator: _rotationSteps must have at least 2 steps");
            }
        }

        // Handle smooth rotation animation in FixedUpdate
        void FixedUpdate()
        {
            if (rotating)
            {
                rotationTimer += Time.fixedDeltaTime;

                // Wait for the initial delay to pass
                if (rotationTimer >= _rotationDelay)
                {
                    // For example, delay 0.5 and duration 2 at timer 1.5 gives t 0.5.
                    float t = (rotationTimer - _rotationDelay) / _rotationDuration;
                    t = Mathf.Clamp01(t);
                    float smoothT = Mathf.SmoothStep(0f, 1f, t); // smooth interpolation
                    // Sets the Rigidbody rotation directly on each fixed step, not through physics
                    // torque.
                    _target.rotation = Quaternion.Lerp(startRotation, targetRotation, smoothT);

                    if (t >= 1f)
                    {
                        rotating = false;
                        // Call Rpc that indicates rotation has ended
                        if (isServer)
                        {
                            RpcOnEnd();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Trigger the rotation sequence.
        /// </summary>
        public void Trigger()
        {
            // Trigger does not check isServer. Each peer that calls it animates its own copy, and
            // only the server sends the start RPC.
            if (rotating) return; // don't trigger if already rotating
            if (_target == null) return;// require a target
            if (_rotationSteps.Length == 0) // require at least one rotation step
                return;

            // Initialize rotation state
            rotating = true;
            rotationTimer = 0f;
            StartNextRotation();
            // Call Rpc that indicates rotation has started
            if (isServer)
            {
                RpcOnStart();
            }
        }

        // Start the next rotation step
        private void StartNextRotation()
        {
            // The step advances before it is used, so step 0 acts as the rest pose. With 3 steps,
            // triggers visit 1, 2, 0, 1 and so on.
            currentStep++;

            // Handle wrapping back to start
            if (currentStep >= _rotationSteps.Length)
            {
                currentStep = 0; // restart from first step
            }

            startRotation = _target.rotation;
            GetTargetRotation(currentStep);
            rotationTimer = 0f;
        }

        // Calculate target rotation relative to Rigidbody's parent
        private void GetTargetRotation(int step)
        {
            // Angles are relative to the parent's world rotation, so the Rigidbody must have a
            // parent.
            targetRotation = _target.transform.parent.rotation * Quaternion.Euler(_rotationSteps[step]);
        }

        /// <summary>
        /// Leaves the target mid-way with the step already advanced, and sends no end RPC.
        /// </summary>
        public void StopRotation()
        {
            rotating = false;
        }

        /// <summary>
        /// Snaps instantly to step 0. The next Trigger then goes to step 1.
        /// </summary>
        public void ResetRotation()
        {
            if (_target == null) return; // require a target
            if (_rotationSteps.Length == 0) // require at least one rotation step
                return;

            // Stop rotation and reset to first step
            rotating = false;
            currentStep = 0;
            GetTargetRotation(currentStep);
            _target.rotation = targetRotation;
        }

        [ClientRpc]
        void RpcOnStart()
        {
            if (Service.Get<AudioManager>(out var audioManager))
                audioManager.PlayEvent(_onStartEvent, transform.position, 1f, true);
        }

        [ClientRpc]
        void RpcOnEnd()
        {
            if (Service.Get<AudioManager>(out var audioManager))
                audioManager.PlayEvent(_onEndEvent, transform.position, 1f, true);
        }
    }
}
