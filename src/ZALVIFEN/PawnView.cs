/*
 * Drives the client-side presentation of a networked pawn. Each client frame it resets the
 * animator transform, keeps the inactive puppet root on the pawn, runs a looping fall sound for
 * the local player, fades and places a floating name tag over remote pawns, and eases the look-at
 * IK weight toward a target. Handlers that Awake adds to the pawn's death and name events are
 * removed in OnDestroy. A poof effect spawns when the client starts and stops, or on request
 * through a command relayed to every client. The casting methods only raise events for other
 * components to animate.
 */
using System;
using FMODUnity;
using Mirror;
using RootMotion.Dynamics;
using RootMotion.FinalIK;
using TMPro;
using UnityEngine;
using Utilities;

namespace ZALVIFEN;

public class PawnView : NetworkBehaviour
{
    [Header("IK Lerp")] [SerializeField] private float ikWeightLerpSpeed = 2.0f;

    [Header("Player Name")]
    [SerializeField]
    private bool showPlayerName = true;

    /// <summary>
    /// Height of the name tag above the follow transform: min when the follow transform lies
    /// sideways or upside down, max when it is upright.
    /// </summary>
    [SerializeField] private RangeFloat _nameYOffset = new(0.5f, 1.0f);
    /// <summary>
    /// Dead zone for the name tag: it only moves by how far its target lies beyond this distance on
    /// an axis.
    /// </summary>
    [SerializeField] private float _namePositionThreshold = 0.5f;
    [SerializeField] private Color _nameColor = Color.white;
    [SerializeField] private Color _nameDeadColor = Color.red;

    [Header("Required")]
    [SerializeField]
    private Transform _viewRoot;

    [SerializeField] private PawnBlackboard blackboard;
    [SerializeField] private PawnViewStateMachine stateMachine;

    [Header("Optional")]
    [SerializeField]
    private NetworkAnimator _networkAnimator;

    [SerializeField] private NetworkPuppetCustom _networkPuppet;
    [SerializeField] private FullBodyBipedIK fullBodyBipedIK;
    [SerializeField] private GrounderFBBIK grounderFBBIK;
    [SerializeField] private PuppetMaster puppetMaster;
    [SerializeField] private LookAtIK lookAtIK;
    [SerializeField] private LookAtIK targetLookAtIK;
    [SerializeField] private FirstPersonCamFollowIK firstPersonCamFollowIK;
    [SerializeField] private Transform _lookAtTr;
    [SerializeField] private Transform _lookAtTarget;
    [SerializeField] private Transform headBone;
    [SerializeField] private PawnMaterial _pawnMaterial;
    [SerializeField] private AnimationEvents animationEvents;

    /// <summary>
    /// The fall sound starts once vertical velocity drops below this, so the default of -1 means
    /// falling faster than 1 unit per second.
    /// </summary>
    [SerializeField] private float inAirEventVelocityThreshold = -1.0f;

    [SerializeField] private TMP_Text _playerNameText;
    [SerializeField] private Transform _playerNameTransformFollow;
    [SerializeField] private float _screenCenterThreshold;
    [SerializeField] private AnimationCurve _screenCenterFadeCurve;
    [SerializeField] private float _posDistanceThreshold;
    [SerializeField] private AnimationCurve _posDistanceFadeCurve;

    [Header("FX")]
    [SerializeField]
    private GameObject _magicPoofVfxPrefab;

    [SerializeField] private EventReference _inAirFallEvent;

    private Transform animatorTr;
    private Camera mainCam;
    /// <summary>
    /// Looping fall sound, valid only while created here; it is stopped and released in
    /// UpdateInAirSfxEvent and OnDestroy.
    /// </summary>
    private FMOD.Studio.EventInstance fallEventInstance;
    /// <summary>
    /// Weight that UpdateLookAtIKWeight eases both look-at solvers toward; it is forced to 0 while
    /// CamIKDisableOverride is set.
    /// </summary>
    private float targetIKWeight;

    public NetworkAnimator NetworkAnimator => _networkAnimator;
    public NetworkPuppetCustom NetworkPuppet => _networkPuppet;
    public FullBodyBipedIK FullBodyBipedIK => fullBodyBipedIK;
    public GrounderFBBIK GrounderFBBIK => grounderFBBIK;
    public LookAtIK LookAtIK => lookAtIK;
    public LookAtIK TargetLookAtIK => targetLookAtIK;
    public FirstPersonCamFollowIK FirstPersonCamFollowIK => firstPersonCamFollowIK;
    public PuppetMaster PuppetMaster => puppetMaster;
    /// <summary>
    /// Takes the first muscle as the root, so PuppetMaster must be assigned and have at least one
    /// muscle.
    /// </summary>
    public Rigidbody PuppetRootRigidbody => PuppetMaster.muscles[0].rigidbody;

    public Transform LookAtTr => _lookAtTr;
    public Transform LookAtTarget => _lookAtTarget;

    public PawnBlackboard Blackboard => blackboard;
    public Transform HeadBone => headBone;
    public PawnViewStateMachine StateMachine => stateMachine;
    public TMP_Text PlayerNameText => _playerNameText;

    public PawnMaterial PawnMaterial => _pawnMaterial;
    public Transform AnimatorTransform => animatorTr;
    public AnimationEvents AnimationEvents => animationEvents;

    public event Action<CastingAnimationType, HandSide, float> OnCastingAnimationTriggered;
    public event Action<CastingAnimationType, bool, float> OnCastingAnimationFreeHandTriggered;
    public event Action OnCastingAnimationStopped;

    public event Action<CastingLoopAnimationType, HandSide> OnCastingLoopAnimationStarted;
    public event Action OnCastingLoopAnimationStopped;

    public event Action<HandSide> OnCastingPrimingStarted;
    public event Action OnCastingPrimingStopped;

    public float NameHeightOffsetModifier { get; set; }
    /// <summary>
    /// Holds the last requested weight even when CamIKDisableOverride makes the real target 0.
    /// </summary>
    public float IKWeight { get; private set; }
    public bool CamIKDisableOverride { get; set; }

    private void Awake()
    {
        // Awake reads the animator through NetworkAnimator and subscribes through the state
        // machine's pawn, so both must be assigned before it runs.
        animatorTr = NetworkAnimator.animator.transform;
        mainCam = CameraManager.Instance.MainCamera;

        stateMachine.Pawn.OnIsDeadChangedEvent += OnIsDeadChanged;
        stateMachine.Pawn.OnPlayerNameChangedEvent += OnPlayerNameChanged;

        // The tag stays hidden until Start, where isLocalPlayer is known and decides visibility.
        if (_playerNameText != null)
            _playerNameText.gameObject.SetActive(false);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        SpawnMagicPoof();
    }

    public override void OnStopClient()
    {
        base.OnStopClient();

        if (_lookAtTr != null)
            Destroy(_lookAtTr.gameObject);

        if (_lookAtTarget != null)
            Destroy(_lookAtTarget.gameObject);

        SpawnMagicPoof();
    }

    private void Start()
    {
        if (_playerNameText != null)
            _playerNameText.gameObject.SetActive(!isLocalPlayer && showPlayerName);
    }

    private void OnDestroy()
    {
        // Stops and releases a fall sound that is still playing so it does not outlive the pawn.
        if (fallEventInstance.isValid())
        {
            fallEventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            fallEventInstance.release();
        }

        stateMachine.Pawn.OnIsDeadChangedEvent -= OnIsDeadChanged;
        stateMachine.Pawn.OnPlayerNameChangedEvent -= OnPlayerNameChanged;
    }

    private void Update()
    {
        if (!isClient)
            return;

        // The animator child snaps back to the root except when this pawn has authority and is
        // emoting, which lets an emote move it.
        if (!stateMachine.Pawn.HasAuthority || !stateMachine.Pawn.Emotes.IsEmoting)
        {
            animatorTr.localPosition = Vector3.zero;
            animatorTr.localRotation = Quaternion.identity;
        }

        // While the puppet is disabled its root is kept on the pawn, so it does not start from a
        // stale place when it is enabled.
        if (!PuppetRootRigidbody.gameObject.activeInHierarchy)
            PuppetRootRigidbody.transform.position = stateMachine.Pawn.transform.position;

        UpdateInAirSfxEvent();
        if (_playerNameText != null)
        {
            UpdatePlayerNameAlpha();
            UpdatePlayerNamePosition();
        }
        UpdateLookAtIKWeight();
    }

    private void UpdateInAirSfxEvent()
    {
        if (!isLocalPlayer)
            return;

        if (!blackboard.IsGrounded && blackboard.Velocity.y < inAirEventVelocityThreshold && !stateMachine.Pawn.IsDead)
        {
            if (!fallEventInstance.isValid())
            {
                // With no audio manager this frame is skipped; the instance stays invalid, so the
                // next frame tries again.
                if (!Service.Get(out AudioManager audioManager))
                    return;

                fallEventInstance = audioManager.PlayLoopingEvent(_inAirFallEvent, transform.position, 1f, false,
                    transform, true);
            }
        }
        else if (fallEventInstance.isValid())
        {
            fallEventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            fallEventInstance.release();
        }
    }

    private void OnIsDeadChanged(bool oldValue, bool newValue)
    {
        if (!isClient)
            return;

        SetPlayerNameDeathState(newValue);
    }

    private void OnPlayerNameChanged(string newName)
    {
        if (_playerNameText != null)
            _playerNameText.text = newName;
    }

    private void UpdatePlayerNameAlpha()
    {
        if (isLocalPlayer)
            return;

        Pawn localPawn = Pawn.LocalInstance;

        if (localPawn == null)
            return;

        var color = _playerNameText.color;

        // While the local player spectates, every remote name is hidden.
        if (localPawn.Spectate.SpectatorEnabled)
        {
            color.a = 0.0f;
        }
        else
        {
            // how centered the view is
            Vector2 viewportPoint = mainCam.WorldToViewportPoint(HeadBone.transform.position);
            // The screen center in viewport space is (0.5, 0.5), so the distance is 0 at the
            // center and about 0.71 at a corner.
            float distanceFromCenter = Vector2.Distance(new Vector2(0.5f, 0.5f), viewportPoint);
            // InverseLerp clamps to 0..1: with a threshold of 0.2, a distance of 0.1 gives 0.5 and
            // anything past 0.2 gives 1.
            float closeToCenter = Mathf.InverseLerp(0.0f, _screenCenterThreshold, distanceFromCenter);

            // how close the players are
            float playerDistance = Vector3.Distance(localPawn.transform.position, _viewRoot.position);
            float closeByPosition = Mathf.InverseLerp(0.0f, _posDistanceThreshold, playerDistance);

            float screenCenterAlpha = _screenCenterFadeCurve.Evaluate(closeToCenter);
            float posDistanceAlpha = _posDistanceFadeCurve.Evaluate(closeByPosition);
            // The two curve values are summed and clamped, so either one alone can make the name
            // fully visible.
            color.a = Mathf.Clamp01(screenCenterAlpha + posDistanceAlpha);
        }

        _playerNameText.color = color;
    }

    private void UpdatePlayerNamePosition()
    {
        if (isLocalPlayer)
            return;

        //dot product of rotation of the _playerrnamefollow
        Vector3 followUpVector = _playerNameTransformFollow.up;

        // 1 when the follow transform is upright, 0 when it is sideways; negative values from
        // tilting past horizontal are clamped to 0.
        float dotProduct = Mathf.Max(0.0f, Vector3.Dot(followUpVector, Vector3.up));

        // With the default range of 0.5 to 1.0, a dot of 0.5 gives an offset of 0.75.
        float newYOffset = Mathf.Lerp(_nameYOffset.min, _nameYOffset.max, dotProduct);

        //if we have a height offset modifier (used by spectator)
        if (NameHeightOffsetModifier != 0.0f)
            newYOffset += NameHeightOffsetModifier;

        // Target in this transform's local space, the space the text's localPosition is compared
        // in below.
        Vector3 targetPos = transform.InverseTransformPoint(_playerNameTransformFollow.position);

        targetPos.y += newYOffset;

        Vector3 currentPos = _playerNameText.transform.localPosition;
        Vector3 diff = targetPos - currentPos;

        Vector3 absDiff = new(Mathf.Abs(diff.x), Mathf.Abs(diff.y), Mathf.Abs(diff.z));

        Vector3 newPos = currentPos;

        // Example with threshold 0.5: current y 1.0 and target 2.0 give a diff of 1, so y moves to
        // 1.5 and trails the target by the threshold. Inside the threshold y does not move.
        if (absDiff.y >= _namePositionThreshold)
            newPos.y = currentPos.y + Mathf.Sign(diff.y) * (absDiff.y - _namePositionThreshold);
        else if (absDiff.y > 0.0f)
            newPos.y = currentPos.y;

        // In ragdoll mode x and z follow with the same dead zone; otherwise the tag is kept
        // centered horizontally.
        if (blackboard.IsRagdollMode)
        {
            if (absDiff.x >= _namePositionThreshold)
                newPos.x = currentPos.x + Mathf.Sign(diff.x) * (absDiff.x - _namePositionThreshold);

            if (absDiff.z >= _namePositionThreshold)
                newPos.z = currentPos.z + Mathf.Sign(diff.z) * (absDiff.z - _namePositionThreshold);
        }
        else
        {
            newPos.x = 0.0f;
            newPos.z = 0.0f;
        }

        _playerNameText.transform.localPosition = newPos;
    }

    private void SetPlayerNameDeathState(bool isDead)
    {
        if (_playerNameText != null)
            _playerNameText.color = isDead ? _nameDeadColor : _nameColor;
    }

    private void UpdateLookAtIKWeight()
    {
        // Exact float comparison; the snap below makes the weight reach the target exactly so the
        // easing stops.
        if (lookAtIK.solver.IKPositionWeight != targetIKWeight)
        {
            // Moves a fixed fraction of the remaining gap each frame: speed 2 at 0.016 s per frame
            // covers about 3.2%, so the approach slows as it nears the target.
            float newWeight = Mathf.Lerp(lookAtIK.solver.IKPositionWeight, targetIKWeight,
                ikWeightLerpSpeed * Time.deltaTime);

            InternalSetLookAtIKWeight(newWeight);

            // Snaps to the target once within 0.01, since the easing alone only nears it.
            if (Mathf.Abs(lookAtIK.solver.IKPositionWeight - targetIKWeight) < 0.01f)
                InternalSetLookAtIKWeight(targetIKWeight);
        }
    }

    /// <summary>
    /// Runs on the server and relays to every client through the ClientRpc, where each client
    /// spawns the effect locally.
    /// </summary>
    [Command]
    public void CmdSpawnMagicPoof()
    {
        RpcSpawnMagicPoof();
    }

    [ClientRpc]
    public void RpcSpawnMagicPoof()
    {
        SpawnMagicPoof();
    }

    public void SpawnMagicPoof()
    {
        VfxManager.Instance.SpawnVfx(_magicPoofVfxPrefab, transform.position, transform.rotation, null, 2.0f);
    }

    public void SetLookAtIKWeight(float weight, bool immediate = false)
    {
        // A request is ignored when the look-at component exists but is inactive; a null component
        // does not block it.
        if (stateMachine.MoveJumpState.LookAtIKComponent != null && !stateMachine.MoveJumpState.LookAtIKComponent.IsActive)
            return;

        IKWeight = weight;

        if (CamIKDisableOverride)
            targetIKWeight = 0.0f;
        else
            targetIKWeight = weight;

        // An immediate set skips the easing; otherwise UpdateLookAtIKWeight moves the weight over
        // frames.
        if (immediate)
            InternalSetLookAtIKWeight(targetIKWeight);
    }

    /// <summary>
    /// Does not set the target, sets directly
    /// </summary>
    private void InternalSetLookAtIKWeight(float weight)
    {
        // Both solvers always get the same weight.
        lookAtIK.solver.IKPositionWeight = weight;
        targetLookAtIK.solver.IKPositionWeight = weight;

        // At zero weight both solvers are marked dirty and FixTransforms is called on each.
        if (weight <= 0.0f)
        {
            lookAtIK.solver.SetDirty();
            targetLookAtIK.solver.SetDirty();
            lookAtIK.solver.FixTransforms();
            targetLookAtIK.solver.FixTransforms();
        }
    }

    public void PlayCastingAnimation(
        CastingAnimationType animationType,
        HandSide hand = HandSide.Right,
        float playTime = 0f)
    {
        // Each casting method only raises its event; with no subscribers nothing happens.
        OnCastingAnimationTriggered?.Invoke(animationType, hand, playTime);
    }

    public void PlayCastingAnimationFreeHand(
        CastingAnimationType animationType,
        bool freeHand = true,
        float playTime = 0f)
    {
        OnCastingAnimationFreeHandTriggered?.Invoke(animationType, freeHand, playTime);
    }

    public void StopCastingAnimation()
    {
        OnCastingAnimationStopped?.Invoke();
    }

    public void StartCastingLoopAnimation(CastingLoopAnimationType animationType, HandSide hand = HandSide.Right)
    {
        OnCastingLoopAnimationStarted?.Invoke(animationType, hand);
    }

    public void StopCastingLoopAnimation()
    {
        OnCastingLoopAnimationStopped?.Invoke();
    }

    public void StartPrimingAnimation(HandSide hand = HandSide.Right)
    {
        OnCastingPrimingStarted?.Invoke(hand);
    }

    public void StopPrimingAnimation()
    {
        OnCastingPrimingStopped?.Invoke();
    }
}
