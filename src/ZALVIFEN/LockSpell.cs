/*
 * Lets a caster freeze one target for lockDuration seconds. On the server, OnSpellActivate arms
 * awaitingLockTarget and sends a TargetRpc to the caster's client. That client aims with
 * FindValidLockTarget and either processes the hit directly (host) or sends it back through
 * CmdLockTarget, which re-checks it with IsLockTargetInReach. ProcessLockTarget then picks a
 * handler for an NPC, a pawn, a door or a plain Rigidbody prop. NPCs, doors and props are tracked
 * in dictionaries keyed by NetworkIdentity, each with a coroutine that releases the target and
 * removes its entry; OnDestroy releases whatever is still held. When nothing valid is hit, the
 * spell fizzles instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN {
public class LockSpell : Spell {
    [Header("Visual Effects")]
    [SerializeField] GameObject lockVFX;
    [SerializeField] EventReference lockSfx;
    [SerializeField] EventReference fizzleSfx;
    [SerializeField()] GameObject fizzleVFX;

    [Header("Lock Settings")]
    [SerializeField] private float maxLockDistance = 20f;
    /// <summary>
    /// A LayerMask of -1 has every bit set, so by default the sphere cast considers all layers.
    /// </summary>
    [SerializeField] private LayerMask lockableLayer = -1;
    [SerializeField] private float sphereCastRadius = 0.5f;
    /// <summary>
    /// The first wall hit on this mask shortens the sphere cast, so lockable objects behind a wall
    /// are not picked.
    /// </summary>
    [SerializeField] private LayerMask wallLayer = -1;
    [SerializeField] private LayerMask playerLayer = -1;
    /// <summary>
    /// Seconds a lock lasts for every target kind; it is also the duration given to the lock VFX
    /// and to the pawn status.
    /// </summary>
    [SerializeField] private float lockDuration = 10f;

    [Header("Door Lock Effects")]
    [SerializeField] EventReference closeDoorSfx;
    /// <summary>
    /// The door-closing loop gives up after twice this many seconds even if the door has not
    /// reached its initial rotation.
    /// </summary>
    [SerializeField] private float doorCloseDuration = 1f;
    /// <summary>
    /// Torque per degree of remaining angle while a door is being swung shut.
    /// </summary>
    [SerializeField] private float doorCloseTorque = 500f;

    [Header("Pawn Lock Effect")]
    [SerializeField] private StatusLockedSO statusLockedSO;

    public override bool IsInstantCast => true;

    /// <summary>
    /// Server-side bookkeeping: an entry exists from the start of a lock until its coroutine
    /// releases it, and its presence blocks a second lock on the same object.
    /// </summary>
    private Dictionary<NetworkIdentity, LockedObjectData> lockedObjects = new();
    private Dictionary<NetworkIdentity, LockedDoorData> lockedDoors = new();
    private Dictionary<NetworkIdentity, LockedNpcData> lockedNpcs = new();
    /// <summary>
    /// Set on the server when the spell activates and cleared by CmdLockTarget or CmdFizzled, so
    /// one activation accepts at most one client lock command.
    /// </summary>
    private bool awaitingLockTarget;

    /// <summary>
    /// Keeps the prop's original constraints so the release can put them back after the freeze.
    /// </summary>
    private class LockedObjectData
    {
        public Rigidbody rigidbody;
        public RigidbodyConstraints originalConstraints;
        public Coroutine lockCoroutine;
    }

    /// <summary>
    /// Like the prop data, plus the door component, which the coroutine and release use to toggle
    /// its frozen state and find its initial rotation.
    /// </summary>
    private class LockedDoorData
    {
        public LockableDoor door;
        public Rigidbody doorRigidbody;
        public RigidbodyConstraints originalConstraints;
        public Coroutine lockCoroutine;
    }

    /// <summary>
    /// Holds no saved physics state, because NPCs are locked and unlocked through the NpcToggler
    /// RPCs.
    /// </summary>
    private class LockedNpcData
    {
        public NpcBehaviour npc;
        public NpcToggler npcToggler;
        public Coroutine lockCoroutine;
    }

    /// <summary>
    /// Stops each pending coroutine before releasing its target, so the target is restored here
    /// exactly once. The release methods do not touch the dictionaries, so iterating them and
    /// clearing afterwards is fine.
    /// </summary>
    protected void OnDestroy()
    {
        foreach (KeyValuePair<NetworkIdentity, LockedObjectData> kvp in lockedObjects)
        {
            if (kvp.Value.lockCoroutine != null)
            {
                StopCoroutine(kvp.Value.lockCoroutine);
            }
            ReleaseLock(kvp.Key, kvp.Value);
        }
        lockedObjects.Clear();

        foreach (KeyValuePair<NetworkIdentity, LockedDoorData> kvp in lockedDoors)
        {
            if (kvp.Value.lockCoroutine != null)
            {
                StopCoroutine(kvp.Value.lockCoroutine);
            }
            ReleaseDoorLock(kvp.Key, kvp.Value);
        }
        lockedDoors.Clear();

        foreach (KeyValuePair<NetworkIdentity, LockedNpcData> kvp in lockedNpcs)
        {
            if (kvp.Value.lockCoroutine != null)
            {
                StopCoroutine(kvp.Value.lockCoroutine);
            }
            ReleaseNpcLock(kvp.Key, kvp.Value);
        }
        lockedNpcs.Clear();
    }

    /// <summary>
    /// Only the server with a known caster arms the spell. The aim is taken on the caster's own
    /// client, because that is where the TargetRpc runs.
    /// </summary>
    public override void OnSpellActivate()
    {
        base.OnSpellActivate();
        Debug.Log("LockSpell OnSpellActivate");

        if (isServer && NetworkcasterIdentity != null)
        {
            awaitingLockTarget = true;
            TargetRpcSpellActivate(NetworkcasterIdentity.connectionToClient);
        }
    }

    /// <summary>
    /// Runs only on the client that owns the given connection. On a host that client is also the
    /// server, which PerformLock checks for.
    /// </summary>
    [TargetRpc]
    private void TargetRpcSpellActivate(NetworkConnection target)
    {
        Debug.Log("LockSpell TargetRpcSpellActivate");
        PerformLock();
    }

    /// <summary>
    /// Aims from the caster's look origin along its aim direction. Every path ends with
    /// OnSpellDeactivate.
    /// </summary>
    private void PerformLock()
    {
        if (casterPawn == null) return;

        Debug.Log("Performing lock on target");

        Vector3 rayOrigin = casterPawn.LookOrigin;
        Vector3 rayDirection = casterPawn.AimDirection;

        NetworkIdentity bestTarget = FindValidLockTarget(rayOrigin, rayDirection);

        if (bestTarget != null)
        {
            // A remote client can only propose a target; the server validates it in CmdLockTarget
            // before anything is locked.
            if (!isServer)
            {
                CmdLockTarget(bestTarget);
                OnSpellDeactivate();
                return;
            }
            else
            {
                // On a host the client is the server, so the target is processed directly without
                // the Command round trip.
                ProcessLockTarget(bestTarget);
                OnSpellDeactivate();
                return;
            }
        }

        // No valid target: CmdFizzled clears the server's pending flag and makes every client play
        // the fizzle effect.
        CmdSetFullCharges();
		CmdFizzled();
        OnSpellDeactivate();
    }

    /// <summary>
    /// Returns the nearest acceptable NetworkIdentity along the aim, or null. Example: with
    /// maxLockDistance 20 and a wall 7 units ahead, the sphere cast only sweeps 7 units, so a prop
    /// at 9 units behind the wall is never considered.
    /// </summary>
    private NetworkIdentity FindValidLockTarget(Vector3 rayOrigin, Vector3 rayDirection)
    {
        float wallDistance = maxLockDistance;
        if (Physics.Raycast(rayOrigin, rayDirection, out RaycastHit wallHit, maxLockDistance, wallLayer))
        {
            wallDistance = wallHit.distance;
        }

        RaycastHit[] hits = Physics.SphereCastAll(
            rayOrigin,
            sphereCastRadius,
            rayDirection,
            wallDistance,
            lockableLayer,
            QueryTriggerInteraction.Ignore
        );

        if (hits.Length == 0) return null;

        // SphereCastAll does not return hits in order, so they are sorted by distance and the
        // first hit that passes every filter below wins.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        foreach (RaycastHit hit in hits)
        {
            // Colliders tagged IgnoreCollision never block or count, so the loop moves on to the
            // next hit behind them.
            if (hit.collider.CompareTag("IgnoreCollision")) continue;

            // Child colliders usually have no NetworkIdentity of their own, so the lookup falls
            // back to the nearest parent that has one.
            NetworkIdentity targetIdentity = hit.collider.GetComponent<NetworkIdentity>();
            if (targetIdentity == null)
            {
                targetIdentity = hit.collider.GetComponentInParent<NetworkIdentity>();
                if (targetIdentity == null) continue;
            }

            // Skips the caster's own colliders, since the cast starts inside the caster's body.
            if (casterPawn != null && hit.collider.transform.IsChildOf(casterPawn.transform))
            {
                continue;
            }

            // Objects tagged Immovable are skipped so the cast can reach something behind them.
            if (targetIdentity.TryGetComponent<TaggableObject>(out var taggableObject))
            {
                if (taggableObject.HasTag(TagReferences.ImmovableTag))
                {
                    continue;
                }
            }


            // Only these four component kinds qualify. IsLockTargetInReach repeats the same list
            // on the server, so the two must stay in step.
            bool isValidTarget = targetIdentity.TryGetComponent<NpcBehaviour>(out var _) ||
                                targetIdentity.TryGetComponent<Pawn>(out var _) ||
                                targetIdentity.TryGetComponent<NetworkPhysicsPropDestroy>(out var _) ||
                                targetIdentity.TryGetComponent<LockableDoor>(out var _);

            if (!isValidTarget) continue;

            // A prop that someone is holding is passed over rather than locked.
            if (targetIdentity.TryGetComponent<NetworkPuppetProp>(out var prop))
            {
                if (prop.CurrentState.state == PropState.BeingHeld) continue;
            }

            return targetIdentity;
        }

        return null;
    }

    /// <summary>
    /// The server guard means a lock command outside an armed activation does nothing, and clearing
    /// the flag first ignores any repeat.
    /// </summary>
    [Command]
    private void CmdLockTarget(NetworkIdentity targetIdentity)
    {
        if (!awaitingLockTarget) return;
        awaitingLockTarget = false;

        if (targetIdentity != null && IsLockTargetInReach(targetIdentity))
        {
            ProcessLockTarget(targetIdentity);
        }
    }

    /// <summary>
    /// Repeats the client's filters on the server, because the identity comes from the client. It
    /// then checks distance from LookOrigin to the closest point on any of the target's collider
    /// bounds. With the defaults, reach is 20 + 0.5 = 20.5, so a collider whose nearest bound point
    /// is 20.3 away passes.
    /// </summary>
    private bool IsLockTargetInReach(NetworkIdentity targetIdentity)
    {
        if (casterPawn == null) return false;
        if (targetIdentity.transform.IsChildOf(casterPawn.transform)) return false;

        if (targetIdentity.TryGetComponent<TaggableObject>(out var taggableObject) &&
            taggableObject.HasTag(TagReferences.ImmovableTag))
        {
            return false;
        }

        bool isValidTarget = targetIdentity.TryGetComponent<NpcBehaviour>(out var _) ||
                            targetIdentity.TryGetComponent<Pawn>(out var _) ||
                            targetIdentity.TryGetComponent<NetworkPhysicsPropDestroy>(out var _) ||
                            targetIdentity.TryGetComponent<LockableDoor>(out var _);
        if (!isValidTarget) return false;

        if (targetIdentity.TryGetComponent<NetworkPuppetProp>(out var prop) &&
            prop.CurrentState.state == PropState.BeingHeld)
        {
            return false;
        }

        Vector3 origin = casterPawn.LookOrigin;
        float reach = maxLockDistance + sphereCastRadius;
        foreach (Collider targetCollider in targetIdentity.GetComponentsInChildren<Collider>())
        {
            if (Vector3.Distance(origin, targetCollider.bounds.ClosestPoint(origin)) <= reach)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The checks run in order: NPC, then pawn, then door, then Rigidbody prop. An object with both
    /// NpcBehaviour and Pawn is treated as an NPC. A LockableDoor that is already Frozen skips the
    /// door branch and reaches the generic Rigidbody path.
    /// </summary>
    private void ProcessLockTarget(NetworkIdentity targetIdentity)
    {
        if (targetIdentity == null) return;
        if (targetIdentity.TryGetComponent<NpcBehaviour>(out NpcBehaviour npc))
        {
            Debug.Log("NPC found: " + targetIdentity.gameObject.name);
            ProcessNpcLock(targetIdentity, npc);
            return;
        }
        if (targetIdentity.TryGetComponent<Pawn>(out Pawn pawn))
        {
            Debug.Log("Player found: " + targetIdentity.gameObject.name);
            ProcessPawnLock(pawn);
            return;
        }
        else if (targetIdentity.TryGetComponent<LockableDoor>(out LockableDoor door) && !door.Frozen)
        {
            Debug.Log("LockableDoor found: " + targetIdentity.gameObject.name);
            ProcessDoorLock(targetIdentity, door);
            return;
        }
        Rigidbody targetRigidbody = targetIdentity.GetComponent<Rigidbody>();
        if (targetRigidbody == null)
        {
            Debug.LogWarning("Target " + targetIdentity.gameObject.name + " has no Rigidbody - cannot lock");
            return;
        }

        Debug.Log("Locking prop: " + targetIdentity.gameObject.name);

        // The effect is sent before the duplicate check, so recasting on a locked prop replays the
        // effect without extending the lock.
        RpcSpawnPropLockVfx(targetIdentity);

        if (!lockedObjects.ContainsKey(targetIdentity))
        {
            LockedObjectData lockData = new LockedObjectData
            {
                rigidbody = targetRigidbody,
                originalConstraints = targetRigidbody.constraints
            };

            // StartCoroutine runs the coroutine up to its first yield immediately, so the freeze
            // happens now. The entry is stored afterwards, and the coroutine only removes it after
            // the wait.
            Coroutine lockCoroutine = StartCoroutine(LockObjectCoroutine(targetIdentity, lockData));
            lockData.lockCoroutine = lockCoroutine;
            lockedObjects[targetIdentity] = lockData;
        }
        else
        {
            Debug.Log("Object " + targetIdentity.gameObject.name + " is already locked");
        }
    }

    /// <summary>
    /// Freezes the prop on the server only and clears its velocities so it stops in place. After
    /// lockDuration it restores the saved constraints and drops the dictionary entry.
    /// </summary>
    [Server]
    private IEnumerator LockObjectCoroutine(NetworkIdentity targetIdentity, LockedObjectData lockData)
    {
        if (lockData.rigidbody == null)
        {
            Debug.LogWarning("Rigidbody is null in LockObjectCoroutine");
            yield break;
        }


        lockData.rigidbody.constraints = RigidbodyConstraints.FreezeAll;
        lockData.rigidbody.linearVelocity = Vector3.zero;
        lockData.rigidbody.angularVelocity = Vector3.zero;

        Debug.Log($"Object {targetIdentity.gameObject.name} frozen - waiting {lockDuration} seconds");


        yield return new WaitForSeconds(lockDuration);

        if (targetIdentity != null)
        {
            ReleaseLock(targetIdentity, lockData);
            lockedObjects.Remove(targetIdentity);
            Debug.Log("Lock released on " + targetIdentity.gameObject.name);
        }
    }

    /// <summary>
    /// Only restores constraints; removing the dictionary entry is left to the caller.
    /// </summary>
    private void ReleaseLock(NetworkIdentity targetIdentity, LockedObjectData lockData)
    {
        if (lockData.rigidbody != null)
        {
            lockData.rigidbody.constraints = lockData.originalConstraints;
            Debug.Log("Restored rigidbody settings for " + targetIdentity.gameObject.name);
        }
    }

    /// <summary>
    /// Needs a Rigidbody on the door's identity object. The lock effect is sent only for a first
    /// lock, unlike props and NPCs.
    /// </summary>
    private void ProcessDoorLock(NetworkIdentity doorIdentity, LockableDoor door)
    {
        if (doorIdentity == null || door == null) return;

        Rigidbody doorRigidbody = doorIdentity.GetComponent<Rigidbody>();
        if (doorRigidbody == null)
        {
            Debug.LogWarning("Door " + doorIdentity.gameObject.name + " has no Rigidbody - cannot lock");
            return;
        }

        Debug.Log("Locking door: " + doorIdentity.gameObject.name);

        if (!lockedDoors.ContainsKey(doorIdentity))
        {
            LockedDoorData lockData = new LockedDoorData
            {
                door = door,
                doorRigidbody = doorRigidbody,
                originalConstraints = doorRigidbody.constraints
            };

            if (door != null)
            {
                RpcPlayLockSpellVfx(door);
            }

            Coroutine lockCoroutine = StartCoroutine(LockDoorCoroutine(doorIdentity, lockData));
            lockData.lockCoroutine = lockCoroutine;
            lockedDoors[doorIdentity] = lockData;
        }
        else
        {
            Debug.Log("Door " + doorIdentity.gameObject.name + " is already locked");
        }
    }

    /// <summary>
    /// Marks the door frozen on clients, then swings it back to its InitialRotation with torque.
    /// The swing runs once per physics step for at most 2 × doorCloseDuration seconds (2 s by
    /// default). It stops early once the remaining angle is under 0.01 degrees, then freezes the
    /// door for lockDuration.
    /// </summary>
    [Server]
    private IEnumerator LockDoorCoroutine(NetworkIdentity doorIdentity, LockedDoorData lockData)
    {
        if (lockData.doorRigidbody == null || lockData.door == null)
        {
            Debug.LogWarning("Door rigidbody or door component is null in LockDoorCoroutine");
            yield break;
        }

        lockData.door.RpcSetDoorFrozen(true);

        Quaternion targetRotation = lockData.door.InitialRotation;


        float tolerance = 0.01f;

        float elapsedTime = 0f;
        float maxDuration = doorCloseDuration * 2f;

        while (elapsedTime < maxDuration)
        {
            if (doorIdentity == null) yield break;

            // Each pass waits one WaitForFixedUpdate, so adding fixedDeltaTime keeps elapsedTime
            // in physics time.
            elapsedTime += Time.fixedDeltaTime;

            Quaternion currentRotation = doorIdentity.transform.rotation;
            // Target times the inverse of current gives the world-space rotation still needed to
            // get from the current rotation to the target.
            Quaternion deltaRotation = targetRotation * Quaternion.Inverse(currentRotation);

            deltaRotation.ToAngleAxis(out float angle, out Vector3 axis);

            // ToAngleAxis gives 0 to 360 degrees. Mapping 350 to -10 reverses the torque about the
            // same axis, so the door takes the short way round.
            if (angle > 180f) angle -= 360f;

            if (Mathf.Abs(angle) < tolerance)
            {
                Debug.Log($"Door reached target rotation at {elapsedTime}s");
                break;
            }

            // The torque is proportional to the remaining angle, for example 10 degrees × 500 =
            // 5000 along the axis, so the push eases off as the door nears closed.
            float forceMagnitude = angle * doorCloseTorque;
            Vector3 torqueVector = axis * forceMagnitude;
            lockData.doorRigidbody.AddTorque(torqueVector, ForceMode.Force);

            // Damps drift by 5% each step so the hinge motion does not build up.
            lockData.doorRigidbody.linearVelocity *= 0.95f;


            yield return new WaitForFixedUpdate();
        }
        if (doorIdentity == null) yield break;
        // These run whether the door reached its rotation or the time ran out. Clients get the
        // close sound and a hard freeze at wherever the door ended up.
        RpcPlayCloseDoorSfx(doorIdentity.transform.position);
        RpcFreezeDoorRigidbody(doorIdentity);

        Debug.Log($"Door frozen {doorIdentity.gameObject.name} - waiting {lockDuration} seconds");


        yield return new WaitForSeconds(lockDuration);

        if (doorIdentity != null)
        {
            ReleaseDoorLock(doorIdentity, lockData);
            lockedDoors.Remove(doorIdentity);
            Debug.Log("Lock released on door " + doorIdentity.gameObject.name);
        }
    }

    /// <summary>
    /// Undoes the freeze on clients with the constraints saved before the lock, then clears the
    /// door's frozen flag and stops the effect.
    /// </summary>
    private void ReleaseDoorLock(NetworkIdentity doorIdentity, LockedDoorData lockData)
    {
        if (lockData.doorRigidbody != null)
        {
            RpcRestoreDoorRigidbody(doorIdentity, lockData.originalConstraints);

            lockData.door.RpcSetDoorFrozen(false);

            RpcLockSpellVfxStop(lockData.door);

            Debug.Log("Restored door rigidbody settings for " + doorIdentity.gameObject.name);
        }
    }

    /// <summary>
    /// Pawns are not tracked in a dictionary; the lock is a status of lockDuration seconds, so
    /// recasting adds the status again and replays the effect.
    /// </summary>
    private void ProcessPawnLock(Pawn pawn)
    {
        if (pawn == null) return;

        if (statusLockedSO == null)
        {
            Debug.LogWarning("StatusLockedSO is not assigned in LockSpell!");
            return;
        }

        Debug.Log("Locking pawn: " + pawn.gameObject.name);

        // Spawn VFX on the pawn
        RpcSpawnLockVfx(pawn.netIdentity);

        if (pawn.PawnStatus != null)
        {
            pawn.PawnStatus.AddStatus(statusLockedSO, lockDuration);
        }
        else
        {
            Debug.LogWarning("Pawn " + pawn.gameObject.name + " has no PawnStatus component!");
        }
    }

    /// <summary>
    /// An NPC without an NpcToggler cannot be locked, because locking and unlocking go through its
    /// RPCs.
    /// </summary>
    private void ProcessNpcLock(NetworkIdentity npcIdentity, NpcBehaviour npc)
    {
        if (npcIdentity == null || npc == null) return;

        NpcToggler npcToggler = npcIdentity.GetComponent<NpcToggler>();
        if (npcToggler == null)
        {
            Debug.LogWarning("NPC " + npcIdentity.gameObject.name + " has no NpcToggler - cannot lock");
            return;
        }

        Debug.Log("Locking NPC: " + npcIdentity.gameObject.name);
        RpcSpawnNpcLockVfx(npc);

        if (!lockedNpcs.ContainsKey(npcIdentity))
        {
            LockedNpcData lockData = new LockedNpcData
            {
                npc = npc,
                npcToggler = npcToggler
            };

            Coroutine lockCoroutine = StartCoroutine(LockNpcCoroutine(npcIdentity, lockData));
            lockData.lockCoroutine = lockCoroutine;
            lockedNpcs[npcIdentity] = lockData;
        }
        else
        {
            Debug.Log("NPC " + npcIdentity.gameObject.name + " is already locked");
        }
    }

    /// <summary>
    /// Sends one lock RPC and then checks every frame. Whenever the NPC's agent is enabled again,
    /// it resends the lock, so anything that turns the agent back on is overridden within a frame.
    /// If the NPC or toggler is destroyed mid-lock, the coroutine ends without the unlock or
    /// removal below.
    /// </summary>
    [Server]
    private IEnumerator LockNpcCoroutine(NetworkIdentity npcIdentity, LockedNpcData lockData)
    {
        if (npcIdentity == null || lockData.npc == null || lockData.npcToggler == null)
        {
            Debug.LogWarning("NPC or NpcToggler is null in LockNpcCoroutine");
            yield break;
        }

        if (isServer)
        {
            lockData.npcToggler.RpcLockNpc();
        }

        Debug.Log($"NPC {npcIdentity.gameObject.name} frozen - waiting {lockDuration} seconds");

        float elapsedTime = 0f;
        while (elapsedTime < lockDuration)
        {
            // Time.deltaTime per frame sums to the lock length, for example about 10 s across
            // frames with the default.
            elapsedTime += Time.deltaTime;

            if (lockData.npcToggler == null || lockData.npc == null)
            {
                yield break;
            }

            if (lockData.npc.Agent != null && lockData.npc.Agent.enabled)
            {
                lockData.npcToggler.RpcLockNpc();
            }

            yield return null;
        }

        if (npcIdentity != null)
        {
            ReleaseNpcLock(npcIdentity, lockData);
            lockedNpcs.Remove(npcIdentity);
            Debug.Log("Lock released on NPC " + npcIdentity.gameObject.name);
        }
    }

    /// <summary>
    /// The unlock RPC is sent only from the server; elsewhere the call only logs.
    /// </summary>
    private void ReleaseNpcLock(NetworkIdentity npcIdentity, LockedNpcData lockData)
    {
        if (lockData.npcToggler != null)
        {
            if (isServer)
            {
                lockData.npcToggler.RpcUnlockNpc();
            }
            Debug.Log("Restored NPC settings for " + npcIdentity.gameObject.name);
        }
    }

    /// <summary>
    /// Runs on every client and attaches the effect to the pawn's root transform, with lockDuration
    /// as its duration argument.
    /// </summary>
    [ClientRpc]
    private void RpcSpawnLockVfx(NetworkIdentity targetIdentity)
    {
        if (targetIdentity == null) return;
        Vector3 lockPosition = targetIdentity.transform.position;

        if (Service.Get<AudioManager>(out AudioManager audioManager))
        {
            audioManager.PlayEvent(lockSfx, targetIdentity.transform.position);
        }

        VfxManager.Instance.SpawnVfx(lockVFX, lockPosition, Quaternion.identity, targetIdentity.transform, lockDuration);
    }

    /// <summary>
    /// Uses the NPC's CenterPosition rather than its transform origin for both the sound and the
    /// effect.
    /// </summary>
    [ClientRpc]
    private void RpcSpawnNpcLockVfx(NpcBehaviour npc)
    {
        if (npc == null) return;
        Vector3 lockPosition = npc.CenterPosition;

        if (Service.Get<AudioManager>(out AudioManager audioManager))
        {
            audioManager.PlayEvent(lockSfx, lockPosition);
        }

        VfxManager.Instance.SpawnVfx(lockVFX, lockPosition, Quaternion.identity, npc.transform, lockDuration);
    }

    /// <summary>
    /// Places the sound and effect at the centre of the prop's combined renderer bounds instead of
    /// its pivot.
    /// </summary>
    [ClientRpc]
    private void RpcSpawnPropLockVfx(NetworkIdentity targetIdentity)
    {
        if (targetIdentity == null) return;
        Vector3 center = Utilities.Utility.GetRenderersWorldBounds(targetIdentity.transform).center;

        if (Service.Get<AudioManager>(out AudioManager audioManager))
        {
            audioManager.PlayEvent(lockSfx, center);
        }

        VfxManager.Instance.SpawnVfx(lockVFX, center, Quaternion.identity, targetIdentity.transform, lockDuration);
    }

    /// <summary>
    /// centerOfMass is in the door's local space, hence TransformPoint. A door without a Rigidbody
    /// uses its own origin.
    /// </summary>
    [ClientRpc]
    private void RpcPlayLockSpellVfx(LockableDoor door)
    {
        if (door == null) return;
        Vector3 closeTargetPosition;
        // if rigidbody, use centerOfMass
        closeTargetPosition = door.TryGetComponent(out Rigidbody doorRigidbody) ? doorRigidbody.centerOfMass : Vector3.zero;

        // Transform by door position and rotation
        Vector3 effectPosition = door.transform.TransformPoint(closeTargetPosition);

        VfxManager.Instance.SpawnVfx(lockVFX, effectPosition, door.transform.rotation, door.transform, lockDuration);
    }

    [ClientRpc]
    private void RpcLockSpellVfxStop(LockableDoor door)
    {
        if (door == null) return;
    }

    [ClientRpc]
    private void RpcPlayCloseDoorSfx(Vector3 position)
    {
        if (Service.Get<AudioManager>(out AudioManager audioManager))
        {
            audioManager.PlayEvent(closeDoorSfx, position);
        }
    }

    /// <summary>
    /// Each client zeroes the door's motion and freezes all axes so it stays shut for the lock.
    /// </summary>
    [ClientRpc]
    private void RpcFreezeDoorRigidbody(NetworkIdentity doorIdentity)
    {
        if (doorIdentity != null && doorIdentity.TryGetComponent<Rigidbody>(out Rigidbody doorRigidbody))
        {
            doorRigidbody.linearVelocity = Vector3.zero;
            doorRigidbody.angularVelocity = Vector3.zero;
            doorRigidbody.constraints = RigidbodyConstraints.FreezeAll;
        }
    }

    /// <summary>
    /// Puts back the constraints the server recorded before the lock.
    /// </summary>
    [ClientRpc]
    private void RpcRestoreDoorRigidbody(NetworkIdentity doorIdentity, RigidbodyConstraints originalConstraints)
    {
        if (doorIdentity != null && doorIdentity.TryGetComponent<Rigidbody>(out Rigidbody doorRigidbody))
        {
            doorRigidbody.constraints = originalConstraints;
        }
    }
	
	/// <summary>
	/// Each client rebuilds the spot from its own copy of the caster's aim. Because the direction
	/// is normalised, the fizzle appears one unit in front of the look origin, and its effect is
	/// given a 2 second destroy delay.
	/// </summary>
	[ClientRpc]
	private void RpcFizzled()
	{
		if (casterPawn == null) return;

        Vector3 rayOrigin = casterPawn.LookOrigin;
        Vector3 rayDirection = casterPawn.AimDirection;

        // Spawn VFX slightly in front of the caster
        Vector3 spawnPosition = rayOrigin + rayDirection.normalized;
		
		if (fizzleVFX != null)
        {
            VfxManager.Instance.SpawnVfx(fizzleVFX, spawnPosition, Quaternion.identity, destroyDelay: 2f);
        }

        // Play fizzle sound
        if (Service.Get<AudioManager>(out AudioManager audioManager))
        {
            audioManager.PlayEvent(fizzleSfx, spawnPosition);
        }
	}

    /// <summary>
    /// Clearing the flag means a later CmdLockTarget from this activation is ignored.
    /// </summary>
    [Command]
    private void CmdFizzled()
    {
        awaitingLockTarget = false;
        RpcFizzled();
    }
}
}
