/*
 * Runs a networked body that a polymorphed pawn is tied to while the spell lasts. On the server,
 * Initialize marks the pawn, writes its net id, the duration and the start time into sync vars,
 * gives the pawn's owner client authority and starts a timer coroutine. On clients the net id hook
 * finds the pawn and, for its owner, sends input to the movement controller. Each frame the pawn
 * is moved onto this object and its voice pitch follows a curve. Revert undoes the link when the
 * timer ends, when the id is cleared on clients, and on destroy.
 */
using System.Collections;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class PolymorphFollower : NetworkBehaviour
    {
        [Header("References")]
        [SerializeField] private SimpleRigidbodyController movementController;
        [SerializeField] private Transform ikLookTarget;

        [Header("Voice Effects")]
        [SerializeField] private AnimationCurve voiceCurve = AnimationCurve.Linear(0, 1, 1, 1);
        /// <summary>
        /// Base pitch scaled by the curve; with the default curve every frame sends 2.0.
        /// </summary>
        [SerializeField] private float pitch = 2.0f;
        [SerializeField] private float wobble = 0.3f;
        /// <summary>
        /// Rate per second for the IK target lerp; at 5 and 60 fps each frame closes about 8% of
        /// the remaining gap.
        /// </summary>
        [SerializeField] private float ikTargetLerpSpeed = 5f;

        [Header("VFX")]
        [SerializeField] private GameObject transformVfx;

        [Header("Audio")]
        [SerializeField] private EventReference revertAudioEvent;

        // --- Syncvars ---
        [SyncVar] private float duration;
        [SyncVar] private float startTime;
        /// <summary>
        /// Clients run OnTargetPawnNetIdChanged when this changes; zero means no target.
        /// </summary>
        [SyncVar(hook = nameof(OnTargetPawnNetIdChanged))]
        private uint targetPawnNetId;
        public float Networkduration { get => duration; set => duration = value; }
        public float NetworkstartTime { get => startTime; set => startTime = value; }
        public uint NetworktargetPawnNetId { get => targetPawnNetId; set => targetPawnNetId = value; }

        /// <summary>
        /// Set on the server in Initialize and on clients in Apply; Update and LateUpdate skip all
        /// work until it is true.
        /// </summary>
        private bool isInitialized = false;
        private Vector3 currentRawInput = Vector3.zero;
        private Pawn targetPawn;

        private void OnDestroy()
        {
            // On the server, the timer's Revert has already cleared the cached pawn and the net
            // id, so this call finds nothing left to undo.
            Revert();
        }

        [Server]
        public void Initialize(Pawn pawn, float polymorphDuration)
        {
            if (pawn == null) return;

            // Do not allow polymorph on polymorphed targets.
            if (pawn.IsPolymorphed)
            {
                Debug.Log($"[PolymorphFollower] Initialize: target is already polymorphed. Destroying this object.");
                // The target is already marked, so this second follower is despawned before
                // touching any state.
                NetworkServer.Destroy(gameObject);
                return;
            }

            targetPawn = pawn;
            NetworktargetPawnNetId = pawn.netId;
            // Lets the pawn's owning client send commands on this object, which the move and
            // sprint handlers rely on.
            netIdentity.AssignClientAuthority(pawn.connectionToClient);
            Networkduration = polymorphDuration;
            // Start time is the server's Time.time, while clients compare it with their own
            // Time.time in Update.
            NetworkstartTime = Time.time;

            // Server logic
            isInitialized = true;
            // Checked at the top of this method to refuse a second polymorph; it and the
            // hiding-lock increment below are undone on the server in Revert.
            pawn.IsPolymorphed = true;

            // Prevent shared networked pawn state when polymorphed (e.g. Name tag)
            targetPawn.Blackboard.IsHidingLocks++;

            // Link to the target's Pawn component (target can find us)
            pawn.PolymorphFollower = transform;

            // Start timer
            StartCoroutine(PolymorphDurationCoroutine());

            // Transform effect
            if (transformVfx != null && GameManager.Instance != null)
            {
                int vfxId = VfxManager.Instance.GetVfxId(transformVfx);
                // A negative id means the prefab has no VFX id, so no RPC is sent.
                if (vfxId >= 0)
                {
                    GameManager.Instance.RpcSpawnVfx(vfxId, transform.position);
                }
            }
        }

        /// <summary>
        /// Finds the pawn in Mirror's spawned table; if it isn't spawned here yet, targetPawn and
        /// isInitialized keep their old values.
        /// </summary>
        private void Apply(uint pawnNetId)
        {
            if (NetworkClient.spawned.TryGetValue(pawnNetId, out var id))
            {
                targetPawn = id.GetComponent<Pawn>();
                isInitialized = true;
            }

            if (targetPawn != null && targetPawn.isLocalPlayer)
            {
                InputProvider provider = targetPawn.GetComponent<InputProvider>();
                if (provider != null)
                {
                    // Each subscription has a matching unsubscribe in Revert, which must run
                    // before the handlers are added again.
                    provider.OnMoveE += HandleInputMove;
                    provider.OnJumpE += HandleInputJump;
                    provider.OnUseE += HandleInputUse;
                    provider.OnSprintE += HandleInputSprint;
                }
            }
        }

        /// <summary>
        /// Once targetPawn is null and the net id is zero, a further call does nothing.
        /// </summary>
        private void Revert()
        {
            // Resolve the target pawn from the synced net id if it is not cached yet
            if (targetPawn == null && targetPawnNetId != 0 && GameManager.TryGetPawnByNetId(targetPawnNetId, out var pawn))
            {
                targetPawn = pawn;
            }

            // Revert effect
            if (isClient && targetPawn != null)
            {
                if (transformVfx != null)
                {
                    VfxManager.Instance.SpawnVfx(transformVfx, transform.position, Quaternion.identity, null, -1);
                }
                if (!revertAudioEvent.IsNull)
                {
                    if (Service.Get<AudioManager>(out var audioManager))
                    {
                        audioManager.PlayEvent(revertAudioEvent, transform.position);
                    }
                }
            }

            // Unhook input and release the target pawn
            if (targetPawn != null)
            {
                if (targetPawn.isLocalPlayer)
                {
                    InputProvider provider = targetPawn.GetComponent<InputProvider>();
                    if (provider != null)
                    {
                        provider.OnMoveE -= HandleInputMove;
                        provider.OnJumpE -= HandleInputJump;
                        provider.OnUseE -= HandleInputUse;
                        provider.OnSprintE -= HandleInputSprint;
                    }
                }

                // Only the server clears the sync var and the pawn flags, keeping the increment in
                // Initialize and this decrement paired.
                if (isServer)
                {
                    NetworktargetPawnNetId = 0;
                    targetPawn.IsPolymorphed = false;

                    // Prevent shared networked pawn state when polymorphed (e.g. Name tag)
                    targetPawn.Blackboard.IsHidingLocks--;
                }

                // Cleared on every peer so the pawn no longer points at this object.
                targetPawn.PolymorphFollower = null;
                targetPawn = null;
            }
        }

        private void Update()
        {
            if (!isInitialized || targetPawn == null) return;

            if (movementController != null)
            {
                movementController.SetLookDirection(targetPawn.AimDirection);
            }

            // IK Look target
            if (ikLookTarget != null)
            {
                Vector3 targetPos = GetIkLookTargetPosition();
                ikLookTarget.position = Vector3.Lerp(ikLookTarget.position, targetPos, ikTargetLerpSpeed * Time.deltaTime);
            }

            // Voice effect
            float progress = duration > 0 ? (Time.time - startTime) / duration : 0f;
            // Progress is elapsed time over duration, e.g. 3 s into a 10 s polymorph gives 0.3; a
            // zero duration pins it to 0.
            float pitchMultiplier = voiceCurve.Evaluate(progress);
            float currentPitch = pitchMultiplier * pitch;

            // Written every frame, so the pitch follows the curve as progress rises.
            targetPawn.Voice.SetPitchEffect(currentPitch);
            targetPawn.Voice.SetWobbleEffect(wobble);
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update, so the pawn is snapped onto this object after
            // this frame's movement.
            if (!isInitialized || targetPawn == null) return;

            // Follow
            targetPawn.transform.position = transform.position;
        }

        /// <summary>
        /// Tries the nearest entity's Pawn head bone, then an NPC's look target, then the entity's
        /// own transform; with no entity it picks a point 4 units ahead and 0.5 up.
        /// </summary>
        private Vector3 GetIkLookTargetPosition()
        {
            // Look at pawn or any entity if available
            if (targetPawn.Blackboard.NearestEntity != null)
            {
                if (targetPawn.Blackboard.NearestEntity.TryGetComponent<Pawn>(out Pawn pawn))
                {
                    return pawn.HeadBone.position;
                }
                if (targetPawn.Blackboard.NearestEntity.TryGetComponent<NpcBehaviour>(out NpcBehaviour npc))
                {
                    return npc.LookTargetTransform.position;
                }
                return targetPawn.Blackboard.NearestEntity.transform.position;
            }

            // Return a forward look target
            return transform.position + Vector3.up * 0.5f + transform.forward * 4.0f;
        }

        private void HandleInputMove(Vector3 moveInput, InputProvider input)
        {
            currentRawInput = moveInput;
            // A command, so it needs the authority given to the owning client in Initialize.
            movementController.CmdSetMoveInput(currentRawInput);
        }

        private void HandleInputJump(bool isJumping, InputProvider input)
        {
            if (isJumping && movementController != null)
            {
                movementController.Jump();
            }
        }

        private void HandleInputUse(bool isUsing, InputProvider input)
        {
            if (isUsing && movementController != null)
            {
                movementController.Use();
            }
        }

        private void HandleInputSprint(bool isSprinting, InputProvider input)
        {
            if (movementController != null)
            {
                // Also a command, sent for both pressing and releasing sprint, unlike jump and
                // use, which act only when true.
                movementController.CmdSetSprinting(isSprinting);
            }
        }

        /// <summary>
        /// Counts frame time on the server up to the synced duration and stops early if the pawn
        /// dies. If the object is destroyed first, Unity stops the coroutine and OnDestroy does the
        /// revert.
        /// </summary>
        private IEnumerator PolymorphDurationCoroutine()
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                if (targetPawn != null && targetPawn.IsDead)
                {
                    break;
                }
                elapsed += Time.deltaTime;
                yield return null;
            }

            Revert();
            // Despawning runs OnDestroy on clients, which reverts their side too.
            NetworkServer.Destroy(gameObject);
        }

        private void OnTargetPawnNetIdChanged(uint oldNetId, uint newNetId)
        {
            // A nonzero id binds the pawn; zero unbinds only on clients, since the server already
            // ran Revert itself.
            if (newNetId != 0)
            {
                Apply(newNetId);
            }
            else if (!isServer)
            {
                Revert();
            }
        }
    }
}
