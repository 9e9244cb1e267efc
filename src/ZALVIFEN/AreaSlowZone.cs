/*
 * Keeps a table of non-trigger rigidbodies that overlap a trigger collider. Each physics step it
 * carries them along with the zone's movement and yaw, pulls them toward its center and updates
 * per-body effects. Trigger callbacks feed EnterZone, which registers the body with
 * IRigidbodyDragTracker, spawns client visuals, adds a pawn air-movement lock and plays a sound;
 * ExitZone undoes these. FixedUpdate queues bodies that became invalid and exits them after its
 * loop, then stores the zone pose the next step measures motion from. One snapshot instance is
 * shared, used only for the local player's pawn.
 */
namespace ZALVIFEN
{
    using System.Collections.Generic;
    using FMOD.Studio;
    using FMODUnity;
    using Mirror;
    using UnityEngine;
    using UnityEngine.Serialization;
    using STOP_MODE = FMOD.Studio.STOP_MODE;

    /// <summary>
    /// 减速区域，进入该区域会改变刚体的阻力
    /// </summary>
    public class AreaSlowZone : NetworkBehaviour, IRigidbodyDragTracker
    {
        /// <summary>
        /// Per-body state, created fresh on each entry and discarded on exit.
        /// </summary>
        private class InZoneData
        {
            public GameObject vfxInstance;
            public Pawn pawn;
            public bool playingSnapshot = false;
            /// <summary>
            /// Starts at 1, so the enter sound plays on entry whenever sfxCooldown is at most 1. It
            /// is reset to 0 after the enter sound and grows by fixedDeltaTime while the body stays
            /// inside, so the exit sound needs at least sfxCooldown seconds in the zone (0.2 s is
            /// 10 steps at 0.02 s).
            /// </summary>
            public float sfxCdTimer = 1f;
        }

        [FormerlySerializedAs("boxCollider")]
        [SerializeField] private Collider areaCollider;
        [Header("Slow Zone")]
        [SerializeField] private float dragModifier = 5f;
        [SerializeField] private float pullCenterForce = 5f;
        [Header("FX")]
        [SerializeField] private GameObject inZoneVfx;
        [SerializeField] private EventReference enterExitEvent;
        [SerializeField] private float sfxCooldown = 0.2f;
        [SerializeField] private EventReference snapshotEvent;
        [SerializeField] private bool applyBurnOnContact;

        /// <summary>
        /// Keys are the bodies currently in the zone; a key's presence is what makes EnterZone
        /// return early for repeat calls.
        /// </summary>
        private Dictionary<Rigidbody, InZoneData> _rbInZone = new Dictionary<Rigidbody, InZoneData>();

        // 用于fixedupdate中移除的临时变量
        private List<Rigidbody> _toRemove = new List<Rigidbody>();

        // 区域上一次的位置和旋转值，用于tp area时刚体的移动
        private Vector3 _prevPos;
        /// <summary>
        /// Updated only at the end of FixedUpdate, so TranslateRigidbody always compares against
        /// the pose from the previous physics step.
        /// </summary>
        private Quaternion _prevRot;
        /// <summary>
        /// The one snapshot started for the local player's pawn; it is stopped and released when
        /// the pawn leaves the bounds or exits.
        /// </summary>
        private EventInstance _activeSnapshot;

        public float DragModifier => dragModifier;

        public bool ApplyBurnOnContact
        {
            get => applyBurnOnContact;
            set => applyBurnOnContact = value;
        }

        /// <summary>
        /// Seeds the previous pose so the first FixedUpdate produces no carry movement.
        /// </summary>
        private void Start()
        {
            _prevPos = transform.position;
            _prevRot = transform.rotation;
        }

        public void OnTriggerEnter(Collider other)
        {
            // Entry is ignored while disabled, trigger colliders never enter, and colliders with
            // either of the two tags opt out.
            if (!enabled) return;
            if (other.isTrigger) return;
            if (other.CompareTag("IgnoreCollision") || other.CompareTag("EntityBlocker")) return;

            if (other.attachedRigidbody != null)
            {
                EnterZone(other.attachedRigidbody);
            }
        }

        /// <summary>
        /// Runs every physics step for overlapping colliders, but EnterZone returns for bodies
        /// already tracked. So this only adds bodies that OnTriggerEnter missed, such as ones still
        /// inside when the component is re-enabled after OnDisable emptied the table.
        /// </summary>
        public void OnTriggerStay(Collider other)
        {
            // 触发器一直呆在区域内
            if (!enabled) return;
            if (other.isTrigger) return;
            if (other.CompareTag("IgnoreCollision") || other.CompareTag("EntityBlocker")) return;

            if (other.attachedRigidbody != null)
            {
                EnterZone(other.attachedRigidbody);
            }
        }

        public void OnTriggerExit(Collider other)
        {
            // Unlike entry, exit is processed even while disabled; trigger colliders exit only if
            // they carry a Pawn.
            if (other.isTrigger && !other.TryGetComponent<Pawn>(out _)) return;
            if (other.attachedRigidbody != null)
            {
                ExitZone(other.attachedRigidbody);
            }
        }

        private void FixedUpdate()
        {
            // With the area collider switched off no exit callbacks arrive, so every tracked body
            // is queued. The loop below may queue some again, which is harmless because ExitZone
            // returns once an entry is gone.
            if (!areaCollider.enabled && _rbInZone.Count > 0)
            {
                _toRemove.AddRange(_rbInZone.Keys);
            }

            foreach (Rigidbody rb in _rbInZone.Keys)
            {
                // Unity's null check is also true for destroyed bodies, whose dictionary keys
                // still exist; they are queued so ExitZone can drop them.
                if (rb == null)
                {
                    _toRemove.Add(rb);
                    continue;
                }

                if (!rb.gameObject.activeInHierarchy || !rb.detectCollisions)
                {
                    _toRemove.Add(rb);
                    continue;
                }

                // Kinematic bodies stay tracked but are not moved, pulled or tagged, and their
                // sound timer does not advance.
                if (rb.isKinematic)
                {
                    continue;
                }

                var inzoneData = _rbInZone[rb];
                // When burning is on, the server adds both tags to the body's root every step the
                // body stays inside, not only on first contact.
                inzoneData.sfxCdTimer += Time.fixedDeltaTime;

                // Apply burn on contact
                if (ApplyBurnOnContact && isServer && rb.transform.root.TryGetComponent<TaggableObject>(out var taggableObject))
                {
                    // apply burning and burnt tags
                    taggableObject.AddTag(TagReferences.BurningTag);
                    taggableObject.AddTag(TagReferences.BurntTag);
                }

                // Order per body: carry it with the zone's motion, add the pull, then refresh the
                // local snapshot.
                TranslateRigidbody(rb);
                PullRigidbodyTowardsCenter(rb);
                UpdateLocalSnapshotSfx(inzoneData);
            }

            // Exits are deferred until after the loop because removing from _rbInZone while
            // enumerating its keys would invalidate the enumeration.
            if (_toRemove.Count > 0)
            {
                foreach (Rigidbody rb in _toRemove)
                {
                    ExitZone(rb);
                }

                _toRemove.Clear();
            }

            // Saved after all bodies are moved, so the next step sees exactly one step's worth of
            // zone motion.
            _prevPos = transform.position;
            _prevRot = transform.rotation;
        }

        /// <summary>
        /// Keeps the body fixed relative to the zone by expressing its offset in the zone's old
        /// frame and mapping it into the new one. Example: the zone moves from (0,0,0) to (2,0,0)
        /// without rotating and the body sits at (1,0,0); the local offset is (1,0,0) and the new
        /// position is (3,0,0). Only the yaw part of the zone's rotation change is added to the
        /// body's rotation.
        /// </summary>
        private void TranslateRigidbody(Rigidbody rb)
        {
            // 获取相对于旧区域的相对位置
            Vector3 localPositionRelativeToPrevZone = Quaternion.Inverse(_prevRot) * (rb.position - _prevPos);

            // 计算新的位置
            Vector3 newPosition = transform.position + transform.rotation * localPositionRelativeToPrevZone;
            rb.MovePosition(newPosition);

            // 计算旋转的变化
            Quaternion rotationDifference = transform.rotation * Quaternion.Inverse(_prevRot);
            // eulerAngles.y lies in 0–360, so a small turn the other way reads as, for example,
            // 350, which Euler treats as the same −10 degree yaw.
            float yRotationDifference = rotationDifference.eulerAngles.y;

            // 更新刚体的旋转
            Quaternion newRotation = rb.rotation * Quaternion.Euler(0f, yRotationDifference, 0f);
            rb.MoveRotation(newRotation);
        }

        /// <summary>
        /// Adds acceleration toward the zone's pivot, scaled by distance and capped at 1 unit. A
        /// body 3 units away has its direction clamped to length 1, so with pullCenterForce 5 it
        /// accelerates at 5 units/s²; at 0.5 units away it gets 2.5. Within about 0.32 units
        /// (squared distance 0.1) nothing is applied, and a force of 0 skips the work.
        /// </summary>
        private void PullRigidbodyTowardsCenter(Rigidbody rb)
        {
            if (pullCenterForce != 0)
            {
                // 计算刚体到中心的方向向量
                var direction = transform.position - rb.position;

                // 如果刚体与中心的位置差异很小，则不需要施加拉力
                if (direction.sqrMagnitude > 0.1f)
                {
                    // 限制方向向量的最大长度，以避免过大的力
                    direction = Vector3.ClampMagnitude(direction, 1f);

                    // 施加拉力
                    rb.AddForce(direction * pullCenterForce, ForceMode.Acceleration);
                }
            }
        }

        /// <summary>
        /// Only for the local player's pawn. It starts the snapshot when the pawn's LookOrigin
        /// enters the collider's world bounding box and stops it when LookOrigin leaves;
        /// playingSnapshot prevents repeated starts.
        /// </summary>
        private void UpdateLocalSnapshotSfx(InZoneData data)
        {
            if (data.pawn != null && data.pawn.isLocalPlayer)
            {
                var isContainPos = areaCollider.bounds.Contains(data.pawn.LookOrigin);
                if (isContainPos && !data.playingSnapshot)
                {
                    var instance = RuntimeManager.CreateInstance(snapshotEvent);
                    if (instance.isValid())
                    {
                        instance.start();
                        _activeSnapshot = instance;
                        data.playingSnapshot = true;
                    }
                }
                else if (!isContainPos && data.playingSnapshot)
                {
                    if (_activeSnapshot.isValid())
                    {
                        _activeSnapshot.stop(STOP_MODE.ALLOWFADEOUT);
                        _activeSnapshot.release();
                    }

                    data.playingSnapshot = false;
                }
            }
        }

        /// <summary>
        /// Null, already-tracked and hinge-jointed bodies are ignored.
        /// </summary>
        private void EnterZone(Rigidbody rb)
        {
            if (rb == null) return;
            if (_rbInZone.ContainsKey(rb)) return;

            if (rb.TryGetComponent<HingeJoint>(out _)) return;

            IRigidbodyDragTracker.Add(this, rb);

            var inZoneData = new InZoneData();

            // 进入减速区域的特效
            if (isClient && inZoneVfx != null)
            {
                // The visual is parented to the body and scaled by the diagonal of its collider's
                // bounds, so a 1×1×1 box gives about 1.73; without a collider the scale is 1.
                var vfx = GameManager.SpawnPrefab(inZoneVfx, rb.transform.position, rb.transform.rotation, rb.transform);
                vfx.transform.localScale = Vector3.one * (rb.TryGetComponent<Collider>(out var collider)
                    ? collider.bounds.size.magnitude
                    : 1);
                inZoneData.vfxInstance = vfx;
            }

            if (rb.TryGetComponent<Pawn>(out var pawn))
            {
                inZoneData.pawn = pawn;
                if (pawn.ControllerStateMachine.machineStarted)
                {
                    // This is a counted lock, so overlapping zones stack; ExitZone decrements it
                    // under the same machineStarted check.
                    pawn.ControllerStateMachine.JumpComponent.airMovementLocks++;
                }

                if (isClient && inZoneData.sfxCdTimer >= sfxCooldown && Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(enterExitEvent, rb.transform.position);
                    inZoneData.sfxCdTimer = 0f;
                }
            }

            // Stored last, so the early returns leave nothing partly registered.
            _rbInZone[rb] = inZoneData;
        }

        private void ExitZone(Rigidbody rb)
        {
            // Destroyed bodies compare equal to null yet still work as keys, so their data is
            // looked up to stop a running snapshot. Pawn locks, the drag tracker and visuals are
            // not touched on this path.
            if (rb == null)
            {
                if (_rbInZone.TryGetValue(rb, out var lostData) && lostData.playingSnapshot && _activeSnapshot.isValid())
                {
                    _activeSnapshot.stop(STOP_MODE.ALLOWFADEOUT);
                    _activeSnapshot.release();
                }

                _rbInZone.Remove(rb);
                return;
            }

            if (!_rbInZone.TryGetValue(rb, out var inZoneData))
                return;

            if (inZoneData.pawn != null)
            {
                if (inZoneData.pawn.ControllerStateMachine.machineStarted)
                {
                    inZoneData.pawn.ControllerStateMachine.JumpComponent.airMovementLocks--;
                }
            }

            IRigidbodyDragTracker.Remove(this, rb);

            // 销毁特效
            if (isClient)
            {
                GameManager.DespawnPrefabInstance(inZoneData.vfxInstance);

                if (inZoneData.pawn != null && inZoneData.pawn.isLocalPlayer &&
                    inZoneData.playingSnapshot && _activeSnapshot.isValid())
                {
                    _activeSnapshot.stop(STOP_MODE.ALLOWFADEOUT);
                    _activeSnapshot.release();
                }

                // The exit sound plays only for pawns that stayed at least sfxCooldown seconds.
                if (inZoneData.pawn != null && inZoneData.sfxCdTimer >= sfxCooldown &&
                    Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(enterExitEvent, rb.transform.position);
                }
            }

            _rbInZone.Remove(rb);
        }

        /// <summary>
        /// Exits every tracked body through the shared list so the loop does not enumerate the
        /// dictionary that ExitZone modifies, then calls IRigidbodyDragTracker.Clear for this zone.
        /// </summary>
        private void OnDisable()
        {
            if (_rbInZone.Count > 0)
            {
                _toRemove.AddRange(_rbInZone.Keys);
                foreach (Rigidbody rb in _toRemove)
                {
                    ExitZone(rb);
                }

                _toRemove.Clear();
            }

            IRigidbodyDragTracker.Clear(this);
        }

        public override bool Weaved() => true;
    }
}
