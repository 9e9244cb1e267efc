/*
 * Drives a grabbable frog prop. It hops toward movement input on a cooldown, takes a colour theme
 * from a server-chosen synced byte, and swaps cloth and animations as its prop state changes. On
 * use it drops one weighted-random reward item. The base controller's movement hook runs
 * ApplyMovement, which feeds ExecuteJump and then PerformJump. The server-only use path starts
 * DropCoroutine, which sets _isDroppingItem so that movement and jumps stop until the spawn
 * finishes. _droppedItem makes the reward a one-time event for each frog.
 */
using System;
using System.Collections;
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    [RequireComponent(typeof(Rigidbody))]
    public class FrogRigidbodyController : SimpleRigidbodyController
    {
        [Header("Frog References")]
        [SerializeField] private NetworkPuppetProp _propInteractable;
        [SerializeField] private Renderer[] _materialRenderers;
        [SerializeField] private Material[] _themeMaterials;
        [SerializeField] private GameObject _heldClothSimObj;

        [Header("Hop Settings")]
        [SerializeField] private float forceForwardForceMultiplier = 1f;
        [SerializeField] private float forceUpwardForceMultiplier = 0.5f;
        [SerializeField] private float hopCooldown = 1f;

        [Header("Drop Item Settings")]
        [SerializeField][BoxAreaContainer][Space(12f)] private Npc.Frog.DropItem.Settings _dropItemSettings;
        /// <summary>
        /// Not serialized, because the server picks it at start and Mirror syncs it; the hook
        /// repaints each client when it arrives.
        /// </summary>
        [NonSerialized]
        [SyncVar(hook = nameof(OnThemeIdChanged))]
        public byte themeId;

        /// <summary>
        /// Starting at -1 lets the first hop fire as soon as Time.time + 1 reaches hopCooldown,
        /// which is at once with the default of 1 second.
        /// </summary>
        private float _lastHopTime = -1f;
        private Coroutine _dropCoroutine;
        /// <summary>
        /// True for the whole drop delay; ApplyMovement and ExecuteJump return early while it is
        /// set.
        /// </summary>
        private bool _isDroppingItem = false;
        /// <summary>
        /// Set once and never cleared, so later uses do nothing.
        /// </summary>
        private bool _droppedItem = false;

        protected override void Awake()
        {
            base.Awake();

            if (_propInteractable != null)
            {
                // The same three handlers are removed in OnDestroy.
                _propInteractable.OnGrabEvent += OnGrab;
                _propInteractable.OnReleaseEvent += OnGrabRelease;
                _propInteractable.OnCurrentStateChangedAction += OnPropStateChanged;
            }
            // The held cloth stays hidden until a grab or a held/inventory state shows it.
            _heldClothSimObj.SetActive(false);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();

            // The integer overload of Random.Range excludes the upper bound, so 4 materials give
            // an id from 0 to 3; the server paints its own copy directly.
            themeId = (byte)UnityEngine.Random.Range(0, _themeMaterials.Length);

            ApplyThemeMaterial(themeId);
        }

        private void OnDestroy()
        {
            if (_propInteractable != null)
            {
                _propInteractable.OnGrabEvent -= OnGrab;
                _propInteractable.OnReleaseEvent -= OnGrabRelease;
                _propInteractable.OnCurrentStateChangedAction -= OnPropStateChanged;
            }
        }

        private void ApplyThemeMaterial(byte id)
        {
            // An id past the end clamps to Length and is then rejected by the check below; with 4
            // materials, id 7 becomes 4 and the renderers keep their current material.
            int index = Mathf.Clamp(id, 0, _themeMaterials.Length);

            if(_materialRenderers == null || _themeMaterials == null || index >= _themeMaterials.Length)
            {
                return;
            }

            Material mat = _themeMaterials[index];

            foreach (var renderer in _materialRenderers)
            {
                if (renderer != null)
                {
                    // Reading or assigning Renderer.material works on a per-renderer material
                    // instance, not the shared asset.
                    renderer.material = mat;
                }
            }
        }

        private void OnGrab(NetworkIdentity identity)
        {
            _heldClothSimObj.SetActive(true);
        }

        private void OnGrabRelease(NetworkIdentity identity)
        {
            // A release hides the cloth only once the prop is back to Idle; any other state keeps
            // it visible.
            if (_propInteractable.CurrentState.state == PropState.Idle)
            {
                _heldClothSimObj.SetActive(false);
            }
        }

        private void OnPropStateChanged(NetworkPuppetProp.PropStateData oldState, NetworkPuppetProp.PropStateData newState)
        {
            if (newState.state == PropState.BeingHeld || newState.state == PropState.InInventory)
            {
                // Animator crossfades run only on clients, but the cloth is toggled on every
                // instance.
                if (isClient)
                {
                    Animator.CrossFadeInFixedTime("Held", 0.1f);
                }

                _heldClothSimObj.SetActive(true);
            }
            else if (newState.state == PropState.Idle)
            {
                if (isClient)
                {
                    Animator.CrossFadeInFixedTime("Idle", 0.1f);
                }

                _heldClothSimObj.SetActive(false);
            }
        }

        protected override void OnUse()
        {
            // A drop needs the server, an unused drop, a grounded frog and no drop already
            // running.
            if (!isServer) return;

            if (_droppedItem) return;

            if (isGrounded && _dropCoroutine == null)
            {
                _dropCoroutine = StartCoroutine(DropCoroutine());
            }
        }

        private IEnumerator DropCoroutine()
        {
            _isDroppingItem = true;

            RpcPlayDropAnimation();

            yield return new WaitForSeconds(_dropItemSettings.dropDelayDuration);

            // The spawn happens after the delay, so the drop animation sent to clients plays
            // first.
            DropRewardItem();

            _isDroppingItem = false;
            // Clearing the handle alone does not allow a second drop, because _droppedItem is
            // already set.
            _dropCoroutine = null;
        }

        [ClientRpc]
        private void RpcPlayDropAnimation()
        {
            if (Animator != null)
            {
                Animator.CrossFadeInFixedTime(_dropItemSettings.animationSettings.animState, 0.1f);
            }
        }

        [Server]
        private void DropRewardItem()
        {
            if (_droppedItem) return;
            // The flag is set before the empty-list check, so even an empty list uses up the
            // single drop.
            _droppedItem = true;

            if (_dropItemSettings.dropItems == null || _dropItemSettings.dropItems.Length == 0) return;

            // Calculate random index
            int index = _dropItemSettings.dropItems.GetRandomIndex(x => x.chance);

            if(index == -1) index = 0;

            NetworkIdentity dropItem = _dropItemSettings.dropItems[index].item;

            if (dropItem == null) return;

            Transform dropPoint = _dropItemSettings.dropPoint;

            // The spawned copy gets an impulse along the drop point's forward axis, but only if it
            // has a Rigidbody.
            if (GameManager.SpawnNetworkPrefab(dropItem, dropPoint.position, dropPoint.rotation, true).TryGetComponent(out Rigidbody rb))
            {
                rb.AddForce(_dropItemSettings.dropInitialForce * dropPoint.forward, ForceMode.Impulse);
            }
        }

        protected override void ApplyMovement()
        {
            if (Rigidbody == null) return;
            // The frog neither moves nor turns while an item is being dropped.
            if (_isDroppingItem) return;

            // 1. Calculate movement direction
            var moveDirection = CalculateMoveDirection();

            // Fallback if no input
            if (moveDirection.sqrMagnitude < 0.01f)
                moveDirection = transform.forward;

            // Ensure we only rotate/hop on the horizontal plane
            moveDirection.y = 0;
            moveDirection.Normalize();

            // 2. Continuous Hopping
            // If grounded and moving, and cooldown is ready -> Hop again!
            if (isGrounded && hasMovementInput && Time.time - _lastHopTime >= hopCooldown)
            {
                // Update facing direction before jumping so the hop goes the right way
                targetFacingDirection = moveDirection;

                ExecuteJump();
                _lastHopTime = Time.time;
            }

            // Disable base velocity logic (we rely on jump force & rotation only)
            goalVelocity = Vector3.zero;

            // Kill sideways drift while grounded so the frog doesn't slide
            if (isGrounded)
            {
                Vector3 v = Rigidbody.linearVelocity;
                // Horizontal velocity is cleared while grounded, and vertical speed is kept so
                // gravity and landing still act.
                Rigidbody.linearVelocity = new Vector3(0, v.y, 0);
            }

            // 3. Rotate towards movement direction (Snap-ish rotation)
            if (targetFacingDirection.sqrMagnitude > 0.01f)
            {
                // Calculate rotation difference
                var targetRotation = Quaternion.LookRotation(targetFacingDirection);
                // This is the rotation still needed to go from the current body rotation to the
                // target facing.
                var deltaRotation = targetRotation * Quaternion.Inverse(Rigidbody.rotation);

                // Convert to angle axis to get magnitude
                deltaRotation.ToAngleAxis(out float angle, out Vector3 axis);

                // normalize angle to -180 to 180
                if (angle > 180f) angle -= 360f;

                // Apply Angular Velocity to rotate body
                // Convert degrees to radians for Rigidbody
                Rigidbody.angularVelocity = axis * (angle * Mathf.Deg2Rad * rotationSpeed);
            }
        }

        protected override void ExecuteJump()
        {
            if (_isDroppingItem) return;

            // When called without move input, the hop aims along the look direction flattened onto
            // the ground plane.
            if (currentMoveInput == Vector3.zero)
            {
                targetFacingDirection = new Vector3(lookDirection.x, 0f, lookDirection.z);
            }

            // We override ExecuteJump to update facing direction
            base.ExecuteJump();
        }

        protected override void PerformJump()
        {
            shouldMaintainHeight = false;

            // Facing (0,0,1) with multipliers 1 and 0.5 and jumpForce 10 gives an impulse of
            // (0,5,10).
            var force = targetFacingDirection * forceForwardForceMultiplier + Vector3.up * forceUpwardForceMultiplier;

            _rigidbody.AddForce(force * jumpForce, ForceMode.Impulse);
        }

        /// <summary>
        /// Left empty, so the base moving state never drives the animator; the crossfades in this
        /// class set the animations.
        /// </summary>
        protected override void UpdateAnimatorMoving(bool isMoving)
        {
        }

        private void OnThemeIdChanged(byte oldValue, byte newValue)
        {
            // This runs on clients when the synced theme id changes.
            ApplyThemeMaterial(newValue);
        }
    }
}
