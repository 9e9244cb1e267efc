using UnityEngine;

namespace ZALVIFEN
{
    // Keeps a rigidbody hovering at a height above the ground below it with a damped spring; with no ground
    // in reach it lets the body fall. Disabling it drops the body.
    [RequireComponent(typeof(Rigidbody))]
    public class HeightMaintainer : MonoBehaviour
    {
        [Header("Height")]
        [SerializeField] private float _targetHeight = 1.5f;
        [SerializeField] private LayerMask _groundLayers = ~0;
        [Tooltip("How far down the ground is looked for, beyond the target height")]
        [SerializeField] private float _extraRayLength = 1f;

        [Header("Spring")]
        [SerializeField] private float _springStrength = 30f;
        [SerializeField] private float _springDamper = 5f;

        [Header("Bobbing")]
        [SerializeField] private float _bobAmplitude = 0.1f;
        [SerializeField] private float _bobFrequency = 0.5f;

        private Rigidbody _rigidbody;
        private float _bobPhase;

        public bool IsHovering { get; private set; }
        public float TargetHeight
        {
            get => _targetHeight;
            set => _targetHeight = Mathf.Max(0f, value);
        }

        private void Awake()
        {
            _rigidbody = GetComponent<Rigidbody>();
            _bobPhase = Random.value * Mathf.PI * 2f;
        }

        private void OnDisable()
        {
            IsHovering = false;
        }

        private void FixedUpdate()
        {
            if (_rigidbody == null || _rigidbody.isKinematic)
            {
                IsHovering = false;
                return;
            }

            Vector3 origin = _rigidbody.position;
            float rayLength = _targetHeight + _extraRayLength;
            IsHovering = Physics.Raycast(origin, Vector3.down, out RaycastHit hit, rayLength, _groundLayers, QueryTriggerInteraction.Ignore)
                && hit.rigidbody != _rigidbody;

            if (!IsHovering)
                return;

            float bob = _bobAmplitude * Mathf.Sin((Time.time * _bobFrequency * Mathf.PI * 2f) + _bobPhase);
            float heightError = (_targetHeight + bob) - hit.distance;
            float verticalVelocity = _rigidbody.linearVelocity.y;

            float acceleration = heightError * _springStrength - verticalVelocity * _springDamper;
            if (_rigidbody.useGravity)
                acceleration -= Physics.gravity.y;

            _rigidbody.AddForce(Vector3.up * acceleration, ForceMode.Acceleration);
        }
    }
}
