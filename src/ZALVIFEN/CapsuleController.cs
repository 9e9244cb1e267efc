/*
 * Each frame the side with authority polls the input provider. Each physics step it checks the
 * ground with a downward sphere cast, steers the horizontal velocity towards the camera-relative
 * input and carries out a queued jump. Jump and sprint arrive as provider events, subscribed only
 * while enabled. A jump press is only queued there and applied in the next physics step, and only
 * if grounded. Ground changes go back to the provider through NotifyGroundStateChanged. Without
 * authority, or with a kinematic body, physics is left alone.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    // A plain capsule body driven by an input provider, for controllable things that are not pawns: it walks
    // with the move input (relative to the camera's yaw when there is a camera), sprints, and jumps off the ground.
    public class CapsuleController : NetworkBehaviour
    {
        [Header("Required")]
        [SerializeField] private InputProvider _inputProvider;
        [SerializeField] private Rigidbody _rigidbody;
        [SerializeField] private CapsuleCollider _capsuleCollider;

        [Header("Movement")]
        [SerializeField] private float _moveSpeed = 4f;
        [SerializeField] private float _sprintSpeed = 6f;
        [SerializeField] private float _acceleration = 20f;
        [SerializeField] private float _turnSpeed = 10f;

        [Header("Jump")]
        [SerializeField] private float _jumpVelocity = 5f;

        [Header("Ground")]
        [SerializeField] private LayerMask _groundLayers = ~0;
        [SerializeField] private float _groundCheckDistance = 0.1f;

        private bool _sprinting;
        private bool _jumpQueued;

        public InputProvider InputProvider => _inputProvider;
        public Rigidbody Rigidbody => _rigidbody;
        public bool IsGrounded { get; private set; }

        // The local player steers it; without a client owner the server does (an AI provider).
        public bool HasAuthority => isLocalPlayer || isOwned || (isServer && connectionToClient == null);

        private void Awake()
        {
            // The provider is bound here, before OnEnable subscribes to its events.
            if (_inputProvider != null)
                _inputProvider.Initialize(this);
        }

        private void OnEnable()
        {
            if (_inputProvider == null)
                return;

            _inputProvider.OnJumpE += HandleJumpInput;
            _inputProvider.OnSprintE += HandleSprintInput;
        }

        private void OnDisable()
        {
            if (_inputProvider == null)
                return;

            _inputProvider.OnJumpE -= HandleJumpInput;
            _inputProvider.OnSprintE -= HandleSprintInput;
        }

        private void Update()
        {
            if (HasAuthority && _inputProvider != null)
                _inputProvider.UpdateInput();
        }

        private void FixedUpdate()
        {
            if (!HasAuthority || _rigidbody == null || _rigidbody.isKinematic)
                return;

            UpdateGrounded();
            Move();

            if (_jumpQueued)
            {
                // The queued jump is used up whether or not it fires, so a press in the air is
                // dropped rather than kept until landing.
                _jumpQueued = false;
                if (IsGrounded)
                {
                    Vector3 velocity = _rigidbody.linearVelocity;
                    velocity.y = _jumpVelocity;
                    _rigidbody.linearVelocity = velocity;
                    // IsGrounded is cleared at once, without waiting for the next ground check.
                    IsGrounded = false;
                    _inputProvider.NotifyGroundStateChanged(true, false, false);
                }
            }
        }

        private void UpdateGrounded()
        {
            // For height 2 and radius 0.5, the sphere has radius 0.45, starts at the centre and
            // travels 1 − 0.45 + 0.1 = 0.65. Its lowest point then reaches 0.1 below the capsule
            // bottom. Without a collider, the centre is one unit above the body.
            float radius = _capsuleCollider != null ? _capsuleCollider.radius * 0.9f : 0.25f;
            float halfHeight = _capsuleCollider != null ? _capsuleCollider.height * 0.5f : 1f;
            Vector3 center = _capsuleCollider != null ? _capsuleCollider.transform.TransformPoint(_capsuleCollider.center) : _rigidbody.position + Vector3.up * halfHeight;

            float castDistance = halfHeight - radius + _groundCheckDistance;
            bool grounded = Physics.SphereCast(center, radius, Vector3.down, out RaycastHit hit, castDistance, _groundLayers, QueryTriggerInteraction.Ignore)
                && hit.rigidbody != _rigidbody;

            // The provider is told only about changes.
            if (grounded == IsGrounded)
                return;

            IsGrounded = grounded;
            _inputProvider?.NotifyGroundStateChanged(false, grounded, grounded);
        }

        private void Move()
        {
            Vector3 input = _inputProvider != null ? _inputProvider.Get3DMoveInput() : Vector3.zero;
            // Vertical input is dropped, so gravity alone sets the vertical velocity.
            input.y = 0f;

            Camera camera = CameraManager.Instance != null ? CameraManager.Instance.MainCamera : null;
            // Without a camera, input is taken relative to the body's own facing.
            Quaternion yaw = camera != null ? Quaternion.Euler(0f, camera.transform.eulerAngles.y, 0f) : transform.rotation;
            // Clamping to length 1 keeps a diagonal from moving faster: (1,0,1) becomes about
            // (0.71,0,0.71).
            Vector3 direction = yaw * Vector3.ClampMagnitude(input, 1f);

            float speed = _sprinting ? _sprintSpeed : _moveSpeed;
            Vector3 velocity = _rigidbody.linearVelocity;
            Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);
            // At an acceleration of 20 and a 0.02 s step, velocity changes by at most 0.4 per
            // step, so reaching 4 from rest takes 10 steps.
            horizontal = Vector3.MoveTowards(horizontal, direction * speed, _acceleration * Time.fixedDeltaTime);
            _rigidbody.linearVelocity = new Vector3(horizontal.x, velocity.y, horizontal.z);

            if (direction.sqrMagnitude > 0.0001f)
            {
                Quaternion target = Quaternion.LookRotation(direction, Vector3.up);
                // Slerp by turnSpeed·dt turns a fixed share of the remaining angle each step: 10 ×
                // 0.02 is 20%.
                _rigidbody.MoveRotation(Quaternion.Slerp(_rigidbody.rotation, target, _turnSpeed * Time.fixedDeltaTime));
            }
        }

        private void HandleJumpInput(bool pressed, InputProvider input)
        {
            // Releasing is ignored; only a press queues a jump.
            if (pressed)
                _jumpQueued = true;
        }

        private void HandleSprintInput(bool sprinting, InputProvider input)
        {
            _sprinting = sprinting;
        }
    }
}
