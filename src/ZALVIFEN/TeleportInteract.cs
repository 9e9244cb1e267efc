/*
 * An interactable teleporter that the server resolves. A client sends a command that checks that
 * the caller owns the identity, that CanInteract passes and that it is a Pawn; the server then
 * moves the Pawn and tells clients to play feedback. When a linked teleporter with a target is
 * set, its target is the destination; otherwise this teleporter's own target transform or fixed
 * position is used. A synced isActive flag switches the component, its visual holder and two FMOD
 * loops on or off. A per-peer cooldown timestamp blocks reuse on both ends of a linked pair.
 */
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

namespace ZALVIFEN {
  public class TeleportInteract : Interactable {
    [Header("Teleport Settings")]
    [OverrideInstanceField]
    [SerializeField] public Vector3 teleportPosition;
    [SerializeField] public bool useTransform = true;
    [SerializeField] public Transform teleportTarget;
    [Tooltip("Whether to look towards the teleport forward direction when teleporting")]
    [SerializeField] public bool lookToTeleportTransform = true;
    [OverrideInstanceField]
    [SyncVar(hook = nameof(OnIsActiveChanged))]
    [SerializeField] private bool isActive = true;
    public bool NetworkisActive { get => isActive; set => isActive = value; }

    [Header("Cooldown")]
    [SerializeField, Min(0f)] private float interactCooldown = 1f;

    [Header("References")]
    [SerializeField] private GameObject isActiveHolder;
    [SerializeField] private ParticleSystem teleportedVfx;
    
    [Header("Fx")]
    [SerializeField] private EventReference activeLoopSfx;
    [SerializeField] private EventReference activeLoop2Sfx;
    [SerializeField] private EventReference teleportStartSfx;

    private FMOD.Studio.EventInstance _activeLoopInstance;
    private FMOD.Studio.EventInstance _activeLoop2Instance;

    private float _lastInteractTime;

    public event System.Action<NetworkIdentity> SvOnTeleportedEvent;

    public TeleportInteract LinkedTeleportInteract { get; set; }

    /// <summary>
    /// Writes from clients are dropped; only the server changes the SyncVar, and the hook then
    /// applies the change on clients.
    /// </summary>
    public bool IsActive {
      get => isActive;
      set {
        if (isServer) {
          NetworkisActive = value;
        }
      }
    }

    private void Start() {
      // The hook is called once with the starting value, so the holder, enabled state and loops
      // match isActive before any sync arrives.
      OnIsActiveChanged(isActive, isActive);
    }

    protected override void OnDestroy() {
      base.OnDestroy();
      
      if (_activeLoopInstance.isValid()) {
        _activeLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
        _activeLoopInstance.release();
      }
      
      if (_activeLoop2Instance.isValid()) {
        _activeLoop2Instance.stop(STOP_MODE.ALLOWFADEOUT);
        _activeLoop2Instance.release();
      }
    }

    private void Update() {
      // refresh latch so the UI prompt comes back when cooldown elapses
      if (isClient && _lastInteractTime > 0f && (Time.time - _lastInteractTime) >= interactCooldown) {
        _lastInteractTime = 0f;
        RefreshLocalInteractable();
      }
    }
    
    public override void Interact(NetworkIdentity identity) {
      base.Interact(identity);
      
      if (isServer) {
        SvOnInteract(identity);
      } 
      else if (isClient) {
        CmdOnInteract(identity);
      }
    }
    
    [Command(requiresAuthority = false)]
    private void CmdOnInteract(NetworkIdentity identity, NetworkConnectionToClient sender = null) {
      // The command is rejected for a null identity, for one not owned by the sending connection,
      // when the server's CanInteract fails, or for an object without a Pawn.
      if (identity == null || identity.connectionToClient != sender || !CanInteract(identity) || identity.GetComponent<Pawn>() == null) {
        return;
      }
      SvOnInteract(identity);
    }
    
    [Server]
    private void SvOnInteract(NetworkIdentity identity) {
      SvTeleport(identity);
    }

    public override bool CanInteract(NetworkIdentity identity) {
      if (!isActive) {
        return false;
      }

      // With a cooldown of 1 and a last use at 10.0, use is refused at 10.6 and allowed from 11.0;
      // a cooldown of 0 skips the check.
      if (interactCooldown > 0f && (Time.time - _lastInteractTime) < interactCooldown) {
        return false;
      }

      return true;
    }
    
    private void SvTeleport(NetworkIdentity identity) {
      Vector3 tp;
      
      // The linked teleporter's target overrides this teleporter's own settings; if the link has
      // no target, the fallback is this teleporter's target or position.
      if (LinkedTeleportInteract != null && LinkedTeleportInteract.teleportTarget != null) {
        tp = LinkedTeleportInteract.teleportTarget.position;
      } else {
        tp = useTransform && teleportTarget != null ? teleportTarget.position : teleportPosition;
      }
      
      SetInteractCooldown();
      
      // Both ends get the cooldown and the feedback RPC, so the player cannot bounce straight back
      // from the arrival point.
      if (LinkedTeleportInteract != null) {
        LinkedTeleportInteract.RpcOnTeleported(identity);
        LinkedTeleportInteract.SetInteractCooldown();
      }
      
      // Movement happens on the server before the event and the local RPC fire.
      identity.GetComponent<Pawn>().SvTeleport(tp, true, true);
      SvOnTeleportedEvent?.Invoke(identity);
      RpcOnTeleported(identity);
    }

    public void SetInteractCooldown() {
      _lastInteractTime = Time.time;
    }
    
    [ClientRpc]
    private void RpcOnTeleported(NetworkIdentity identity) {
      // A host already set the cooldown in SvTeleport, so only remote clients set it here.
      if (!isServer) {
        SetInteractCooldown();
      }
      
      if (Service.Get(out AudioManager am)) {
        am.PlayEvent(teleportStartSfx, transform.position, 1f, true);
      }
      
      if (teleportedVfx != null) {
        teleportedVfx.Play();
      }

      // When this RPC runs on the linked teleporter, the camera turns to face that teleporter's
      // forward, which is the arrival side.
      if (lookToTeleportTransform && identity.isLocalPlayer) {
        CameraManager.Instance.ForceLookAtDirection(transform.forward);
      }
    }
    
    private void OnIsActiveChanged(bool oldValue, bool newValue) {
      enabled = newValue;
      isActiveHolder.SetActive(newValue);
      
      if (newValue) {
        // Loops are created only when no valid instance exists, so repeated activations do not
        // stack sounds.
        if (!_activeLoopInstance.isValid() && Service.Get(out AudioManager am)) {
          _activeLoopInstance = am.PlayLoopingEvent(activeLoopSfx, Vector3.zero, 1, true, transform);
        }
        if (!_activeLoop2Instance.isValid() && Service.Get(out AudioManager am2)) {
          _activeLoop2Instance = am2.PlayLoopingEvent(activeLoop2Sfx, Vector3.zero, 1, true, transform);
        }
      } else {
        if (_activeLoopInstance.isValid()) {
          _activeLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
          _activeLoopInstance.release();
        }
        if (_activeLoop2Instance.isValid()) {
          _activeLoop2Instance.stop(STOP_MODE.ALLOWFADEOUT);
          _activeLoop2Instance.release();
        }
      }
    }
  }
}
