/*
 * Manages the props a pawn holds in its left and right hands: it passes interaction and use input
 * on to interactables and props, works out where items land when dropped or thrown, and handles
 * server-side drop and throw requests. Client-side entry points return early unless the owning
 * Pawn reports authority. Server commands act only on props that this pawn holds, and they clamp
 * thrown force to a bound derived from the throw settings. The two hand slots are SyncVars whose
 * hooks raise C# events that other components subscribe to. Awake must run before any aim-based
 * method, because those methods read the cached blackboard.
 */
using System;
using UnityEngine;
using Mirror;
using Utilities;
using RootMotion.Dynamics;
using FMODUnity;

namespace ZALVIFEN
{
public class PawnPropInteractions : NetworkBehaviour
{
    /// <summary>
    /// Returns null when the vision component is null.
    /// </summary>
    public Interactable CurrentInteractable => _pawn.ControllerStateMachine.VisionComponent?.NearestInteractable.interactable;

    [Header("References")]
    [SerializeField] private PawnViewStateMachine pawnViewStateMachine;
    [SerializeField] PuppetMaster puppetMaster;
    [SerializeField] PropMuscle leftHandPropMuscle;
    [SerializeField] PropMuscle rightHandPropMuscle;
    [SerializeField] LayerMask collisionLayerMask;

    // Cached private references
    PawnBlackboard pawnBlackboard;
    Pawn _pawn;

    [Header("Drop Config")]
    [SerializeField] private Vector3 dropPositionOffset = new Vector3(0f, 0.5f, 1f);
    [SerializeField] private float dropCollisionRadius = 0.25f;

    [Header("Throw Config")]
    [SerializeField] private Vector3 throwPositionOffset = new Vector3(0f, 0.5f, 1f);
    [SerializeField] private RangeFloat throwForceRange = new RangeFloat(5f, 30f);
    [SerializeField] private float holdForceMultiplier = 1f;
    [SerializeField] private float throwUpwardsForceMultiplier = 0.2f;

    [SerializeField] private float throwCamKickPower = 0.5f;

    [SerializeField] private EventReference sfxEventThrowRelease;

    [Space(10f)]
    [SyncVar(hook = nameof(OnLeftHandPropChanged))]
    [ReadOnly] public NetworkPuppetProp CurrentLeftHandNetworkProp;
    [SyncVar(hook = nameof(OnRightHandPropChanged))]
    [ReadOnly] public NetworkPuppetProp CurrentRightHandNetworkProp;

    public NetworkPuppetProp NetworkCurrentLeftHandNetworkProp
    {
        get => CurrentLeftHandNetworkProp;
        set => CurrentLeftHandNetworkProp = value;
    }

    public NetworkPuppetProp NetworkCurrentRightHandNetworkProp
    {
        get => CurrentRightHandNetworkProp;
        set => CurrentRightHandNetworkProp = value;
    }

    public Action<NetworkPuppetProp> OnLeftHandChanged;
    public Action<NetworkPuppetProp> OnRightHandChanged;
    public Action<NetworkPuppetProp, NetworkPuppetProp> OnHandPropsChanged;
    public Action<GameObject> OnPawnItemDropped;

    public PropMuscle LeftHandPropMuscle => leftHandPropMuscle;
    public PropMuscle RightHandPropMuscle => rightHandPropMuscle;

    /// <summary>
    /// Authority comes from the Pawn, not from Mirror's own ownership flags, and every
    /// client-facing entry point below checks it.
    /// </summary>
    private bool HasAuthority => _pawn.HasAuthority;

    private RaycastHit _hit;

    private void Awake()
    {
        // GetComponent requires the Pawn to sit on the same GameObject, and the blackboard is read
        // only once here.
        _pawn = GetComponent<Pawn>();
        pawnBlackboard = _pawn.Blackboard;
    }

    private void OnDestroy()
    {
        // Clearing the delegates drops this component's references to its subscribers.
        OnLeftHandChanged = null;
        OnRightHandChanged = null;
        OnHandPropsChanged = null;
        OnPawnItemDropped = null;
    }

    /// <summary>
    /// Interaction goes through only if the interactable accepts this pawn's identity, which is
    /// passed as the interactor.
    /// </summary>
    public void HandleInteract(IInteractable<NetworkIdentity> interactable)
    {
        if (!HasAuthority) return;

        if (interactable.CanInteract(this.netIdentity))
        {
            interactable.Interact(this.netIdentity);
        }
    }

    public void HandleHoldInteract(IInteractable<NetworkIdentity> interactable)
    {
        if (!HasAuthority) return;

        if (interactable.CanHoldInteract(this.netIdentity))
        {
            interactable.HoldInteract(this.netIdentity);
        }
    }

    public void TryUseMainHandProp(bool isHeld)
    {
        if (!HasAuthority) return;

        // Logic prioritises using the right hand prop over the left hand prop.
        if (CurrentRightHandNetworkProp != null && CurrentRightHandNetworkProp.gameObject != null)
        {
            TryUseProp(CurrentRightHandNetworkProp, isHeld);
            return;
        }

        //Ranged weapon support
        if (CurrentLeftHandNetworkProp != null && CurrentLeftHandNetworkProp.gameObject != null)
        {
            // A left-hand prop is used only when it is a wand, and any other left-hand item is
            // ignored.
            if (CurrentLeftHandNetworkProp is NetworkPuppetWandProp)
                TryUseProp(CurrentLeftHandNetworkProp, isHeld);
        }
    }

    /// <summary>
    /// Returns whether Use was called, though TryUseMainHandProp discards the result.
    /// </summary>
    bool TryUseProp(NetworkPuppetProp prop, bool useInput)
    {
        if (prop == null) return false;

        if (prop.CanUse(this.netIdentity))
        {
            prop.Use(this.netIdentity, useInput);
            return true;
        }
        else
            return false;
    }

    public Vector3 GetDropPosition()
    {
        return InternalGetDropPosition(dropPositionOffset);
    }

    public Vector3 GetThrowPosition()
    {
        return InternalGetDropPosition(throwPositionOffset);
    }

    /// <summary>
    /// Example: aim (0,0,1), up (0,1,0), offset (0,0.5,1) gives a target of pos+(0,0.5,1) and a ray
    /// from pos+(0,0.5,0) of length 1. With no hit, the result is pos+(0,0.5,0.9). If the ray hits
    /// at 0.6, the point is pulled back by the 0.25 radius to 0.35, then by 0.1 to 0.25.
    /// </summary>
    private Vector3 InternalGetDropPosition(Vector3 localOffset)
    {
	    Vector3 aimingDirection = pawnBlackboard.AimDirection;
	    if (aimingDirection == Vector3.zero)
		    aimingDirection = this.transform.forward;

	    Vector3 worldPositionOffset = Quaternion.LookRotation(aimingDirection.normalized, this.transform.up) * localOffset;
	    Vector3 nonCollisionDropPoint = this.transform.position + worldPositionOffset;

        Vector3 raycastStart = this.transform.position + new Vector3(0, localOffset.y, 0);
        Vector3 raycastDirection = (nonCollisionDropPoint - raycastStart);
        Vector3 raycastDir = raycastDirection.normalized;
	    float raycastLength = raycastDirection.magnitude;

        // Single raycast as opposed to a balloon, to account for if the player is directly in front of a wall
	    if (Physics.Raycast(raycastStart, raycastDir, out _hit, raycastLength, collisionLayerMask, QueryTriggerInteraction.Ignore))
	    {
		    // Stepping back by the radius leaves room for an object of that size in front of the
		    // surface.
		    nonCollisionDropPoint = _hit.point - raycastDir * dropCollisionRadius;
	    }
        // Sphere cast if any walls were directly behind the player
        else if (Physics.SphereCast(raycastStart, dropCollisionRadius, raycastDir, out _hit, raycastLength, collisionLayerMask, QueryTriggerInteraction.Ignore))
        {
            nonCollisionDropPoint = _hit.point - raycastDir * dropCollisionRadius;
        }

	    // Remove a little bit from the return value, to fix the floating prop bug
	    nonCollisionDropPoint -= raycastDir * 0.1f;
	    return nonCollisionDropPoint;
    }

    /// <summary>
    /// Mathf.Lerp clamps the hold time to [0,1]. With the default range and hold 0.5, the force is
    /// 17.5, giving aim*17.5 plus up*3.5. The aim direction is not normalized here, so its length
    /// scales the force.
    /// </summary>
    private Vector3 GetThrowForce(float normalizedHoldTime)
    {
	    var forceToApply = Mathf.Lerp(throwForceRange.min, throwForceRange.max, normalizedHoldTime);
	    forceToApply *= holdForceMultiplier;

	    Vector3 aimingDirection = pawnBlackboard.AimDirection;
	    if (aimingDirection == Vector3.zero) aimingDirection = this.transform.forward;

	    return aimingDirection * forceToApply + this.transform.up * forceToApply * throwUpwardsForceMultiplier;
    }

    /// <summary>
    /// Upper bound on GetThrowForce's magnitude for a unit-length aim direction: the largest range
    /// end times the hold multiplier times (1 + upward multiplier). With the defaults this is
    /// 30*1*1.2 = 36.
    /// </summary>
    private float GetMaxThrowForceMagnitude()
    {
        float maxForce = Mathf.Max(Mathf.Abs(throwForceRange.min), Mathf.Abs(throwForceRange.max)) * Mathf.Abs(holdForceMultiplier);
        return maxForce * (1f + Mathf.Abs(throwUpwardsForceMultiplier));
    }

    private bool IsHeldByThisPawn(NetworkPuppetProp prop)
    {
        // Used by the server commands to reject props that belong to other pawns or to no one.
        return prop == CurrentRightHandNetworkProp || prop == CurrentLeftHandNetworkProp;
    }

    [Command]
    public void CmdDropAllProps()
    {
        SvDropAllHandProps();
    }

    [Server]
    public void SvDropAllHandProps()
    {
        if (CurrentRightHandNetworkProp != null && CurrentRightHandNetworkProp.gameObject != null)
        {
            CurrentRightHandNetworkProp.ServerHandleDrop(true, default(Vector3));
        }

        if (CurrentLeftHandNetworkProp != null && CurrentLeftHandNetworkProp.gameObject != null)
        {
            CurrentLeftHandNetworkProp.ServerHandleDrop(true, default(Vector3));
        }
    }

    [Server]
    public void DropLeftHandProp()
    {
        if (!HasAuthority) return;

        if (CurrentLeftHandNetworkProp == null) return;

        if (CurrentLeftHandNetworkProp != null && CurrentLeftHandNetworkProp.gameObject != null)
            CurrentLeftHandNetworkProp.HandleDrop(this.netIdentity);
    }

    [Command]
    public void CmdRequestDrop(uint propNetId)
    {
        // Net ids that are not spawned, objects without a prop, and props not held in either hand
        // are all silently ignored.
        if (NetworkServer.spawned.TryGetValue(propNetId, out NetworkIdentity identity))
        {
            var prop = identity.GetComponent<NetworkPuppetProp>();
            if (prop != null && prop.gameObject != null && IsHeldByThisPawn(prop))
            {
                prop.ServerHandleDrop(true, default(Vector3));
            }
        }
    }

    /// <summary>
    /// Cmd function that throws the held item
    /// </summary>
    [Command]
    public void CmdRequestThrow(uint propNetId, Vector3 throwForce)
    {
        if (NetworkServer.spawned.TryGetValue(propNetId, out NetworkIdentity identity))
        {
            var prop = identity.GetComponent<NetworkPuppetProp>();
            if (prop != null && prop.gameObject != null && IsHeldByThisPawn(prop))
            {
                // A NaN component would poison the clamp, so the whole force falls back to zero
                // before clamping.
                if (float.IsNaN(throwForce.x) || float.IsNaN(throwForce.y) || float.IsNaN(throwForce.z))
                    throwForce = default(Vector3);
                // Limits client-supplied force to the bound computed from server-side settings.
                throwForce = Vector3.ClampMagnitude(throwForce, GetMaxThrowForceMagnitude());
                prop.ServerHandleDrop(true, throwForce);
            }
        }
    }

    /// <summary>
    /// Only the right-hand prop can be thrown. The force is computed locally from hold progress and
    /// passed to the prop's HandleThrow.
    /// </summary>
    public void ThrowMainHand(float normHoldProgress)
    {
        if (!HasAuthority) return;

        if (CurrentRightHandNetworkProp != null && CurrentRightHandNetworkProp.gameObject != null)
        {
            Vector3 throwForce = GetThrowForce(normHoldProgress);

            CurrentRightHandNetworkProp.HandleThrow(this.netIdentity, throwForce);

            // The camera kick applies only to the local player's own view.
            if (isLocalPlayer)
            {
                CameraManager.Instance.screenShake.DoKick(throwCamKickPower, Vector3.left);
            }

            // The release sound plays only if an AudioManager service is registered, and it is
            // parented to the pawn so it follows it.
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(
                    eventReference: sfxEventThrowRelease,
                    position: transform.position,
                    parent: transform);
            }
        }
    }

    /// <summary>
    /// Drops only the right-hand prop, and does nothing when that hand is empty.
    /// </summary>
    public void DropMainHand()
    {
        if (!HasAuthority) return;

        if (CurrentRightHandNetworkProp != null && CurrentRightHandNetworkProp.gameObject != null)
            CurrentRightHandNetworkProp.HandleDrop(this.netIdentity);
    }

    /// <summary>
    /// Runs on every client and forwards to the view's hand IK component.
    /// </summary>
    [ClientRpc]
    public void RpcOnHandItemSwapped()
    {
        _pawn.View.StateMachine.HandIKComponent.OnHandItemSwapped();
    }

    [ClientRpc]
    public void RpcOnMainHandSlotChanged()
    {
        _pawn.View.StateMachine.HandIKComponent.OnMainHandSlotChanged();
    }

    /// <summary>
    /// Fires the hand-specific event with the new prop, then the shared event with old and new. The
    /// shared event does not say which hand changed.
    /// </summary>
    void OnLeftHandPropChanged(NetworkPuppetProp oldProp, NetworkPuppetProp newProp)
    {
        OnLeftHandChanged?.Invoke(newProp);
        OnHandPropsChanged?.Invoke(oldProp, newProp);
    }

    void OnRightHandPropChanged(NetworkPuppetProp oldProp, NetworkPuppetProp newProp)
    {
        OnRightHandChanged?.Invoke(newProp);
        OnHandPropsChanged?.Invoke(oldProp, newProp);

        // A change in the right hand also refreshes the nearest interactable.
        if (CurrentInteractable != null)
        {
            CurrentInteractable.RefreshLocalInteractable();
        }
    }
}
}
