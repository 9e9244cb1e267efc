/*
 * Drives a summoned fairy as a networked state machine. The server runs the state machine from
 * Update, FixedUpdate and LateUpdate. While isActive is true it counts lifetime and queues the
 * destroy state once that runs out. Clients handle the visuals and sound: wing visibility through
 * a SyncVar hook, a looping audio event, and light fades started by server RPCs. Initialize
 * records the caster and, when the spell has a wand prop, the wand tip to follow. The states come
 * from FairyFollow.Build and begin at SpawnState.
 */
using System;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using RootMotion.Dynamics;
using UnityEngine;

namespace ZALVIFEN.Npc.Fairy
{
    public class FairyStateMachine : NetworkStateMachine<IState>, ISpellSpawnable
    {
        /// <summary>
        /// Provides the loop and one-shot audio events and is also passed to FairyFollow.Build when
        /// the states are created.
        /// </summary>
        [SerializeField] public SpellData spellData;

        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;
        [SerializeField] public Collider fairyCollider;
        [SerializeField] public Light fairyLight;
        [SerializeField] public Light fairyPointLight;
        [SerializeField] public Transform eyeBone;
        [SerializeField] public Transform leftWingBone;
        [SerializeField] public Transform rightWingBone;
        [SerializeField] public PuppetMasterProp puppetMasterProp;
        [SerializeField] public NetworkPuppetProp networkPuppetProp;
        [SerializeField] public SkinnedMeshRenderer fairyMeshRenderer;
        [SerializeField] public VelocitySfxFmodEvent velocitySfx;

        [Header("Behaviour Config")]
        [SerializeField][BoxAreaContainer("")] private FairyFollow.Settings _fairyFollowSettings;
        [SerializeField] private EventReference lightTimeoutSfx;

        [Header("Config")]
        [SerializeField] public float lifetime = 20f;

        /// <summary>
        /// Index into the renderer's materials array; an index outside that array makes
        /// UpdateWingVisibility skip the material step.
        /// </summary>
        [SerializeField] public int wingMaterialIndex = 1;

        [Header("Collision Settings")]
        [SerializeField] private bool preventDestroyOnEnable = true;

        [Header("Teleport Settings")]
        [SerializeField]
        private GameObject teleportVfxPrefab;

        [SyncVar]
        [NonSerialized]
        public bool isActive;
        public bool NetworkisActive { get => isActive; set => isActive = value; }

        [SyncVar]
        [NonSerialized]
        public NetworkIdentity casterIdentity;
        public NetworkIdentity NetworkcasterIdentity { get => casterIdentity; set => casterIdentity = value; }

        [Header("Point Light Settings")]
        [SerializeField]
        public float pointLightMaxDuration = 18f;

        [SerializeField]
        private float lightFadeSpeed = 2f;

        /// <summary>
        /// The hook runs when the value changes, so broken wings are hidden on clients without an
        /// extra RPC.
        /// </summary>
        [SyncVar(hook = nameof(OnWingsBrokenChanged))]
        [NonSerialized]
        public bool wingsBroken;
        public bool NetworkwingsBroken { get => wingsBroken; set => wingsBroken = value; }

        [SyncVar]
        [NonSerialized]
        public bool hasCollidedOnce;
        public bool NetworkhasCollidedOnce { get => hasCollidedOnce; set => hasCollidedOnce = value; }

        public FairySummonSpell SummoningSpell => _summoningSpell;
        public Transform FollowTransform => _followTransform;
        internal Vector3 _startingPosition;

        /// <summary>
        /// Accumulated only on the server in FixedUpdate, and only while isActive is true.
        /// </summary>
        [HideInInspector] public float lifetimeTimer;
        [HideInInspector] public float pointLightActiveTimer;

        private FairySummonSpell _summoningSpell;
        private float _invulnerableTime;
        private Transform _followTransform;
        private EventInstance _fairyLoopInstance;
        /// <summary>
        /// Captured on client start so that ending a light transition can return the spotlight to
        /// its starting brightness.
        /// </summary>
        private float spotlightInitialIntensity = 0f;
        private float targetSpotlightIntensity = 0f;
        private float targetPointLightIntensity = 0f;
        private bool isLightFadingActive = false;
        private EventInstance _lightTimeoutSfxInstance;

        protected override void Awake()
        {
            base.Awake();
            GameManager.SvOnAlertLevelChanged += OnAlertLevelChanged;
            if (preventDestroyOnEnable)
            {
                // For example, Awake at Time.time 5.00 with a 0.02 fixed step gives 5.02, so
                // collisions before then are ignored.
                _invulnerableTime = Time.time + Time.fixedDeltaTime;
            }
        }

        /// <summary>
        /// The follow transform is set only if ownerSpell has a NetworkPuppetWandProp; otherwise it
        /// stays as it was. This overload does not set the summoning spell.
        /// </summary>
        public void Initialize(NetworkIdentity caster, Spell ownerSpell)
        {
            casterIdentity = caster;
            var prop = ownerSpell.GetComponent<NetworkPuppetWandProp>();
            if (prop != null)
            {
                _followTransform = prop.WandTip;
            }
        }

        public void Initialize(FairySummonSpell summoningSpell, NetworkIdentity caster)
        {
            _summoningSpell = summoningSpell;
            casterIdentity = caster;
            var prop = summoningSpell.GetComponent<NetworkPuppetWandProp>();
            if (prop != null)
            {
                _followTransform = prop.WandTip;
            }
        }
        public override void OnStartServer()
        {
            // Passes Normal as the old level and the current level as the new one before
            // StartMachine, so the server begins as if the level had just changed.
            OnAlertLevelChanged(GameManager.AlertLevel.Normal, GameManager.Instance.CurrentAlertLevel);
            StartMachine();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            UpdateWingVisibility();
            // The validity check stops a second loop from starting if this runs again; the loop is
            // attached to the fairy's transform so it moves with it.
            if (!spellData.loopEvent.IsNull && _fairyLoopInstance.isValid() == false)
            {
                if (Service.Get<AudioManager>(out var audioManager))
                {
                    _fairyLoopInstance = audioManager.PlayLoopingEvent(spellData.loopEvent, transform.position, 1f, true, transform, true);
                }
            }

            if (fairyLight != null)
            {
                spotlightInitialIntensity = fairyLight.intensity;
                targetSpotlightIntensity = fairyLight.intensity;
            }

            if (fairyPointLight != null)
            {
                // The point light starts off at zero intensity and only lights up once
                // RpcStartLightTransition enables it and fades it in.
                targetPointLightIntensity = 0f;
                fairyPointLight.intensity = 0f;
                fairyPointLight.enabled = false;
            }
        }

        private void OnWingsBrokenChanged(bool oldValue, bool newValue)
        {
            // On a host the hook also runs server-side, but only the client branch touches
            // visuals.
            if (isClient)
            {
                UpdateWingVisibility();
            }
        }

        private void UpdateWingVisibility()
        {
            // Show wings when not broken, hide when broken
            bool showWings = !wingsBroken;

            // Hides the wings in two ways: deactivates the bone objects and sets the material
            // alpha to 0, or reverses both to show them.
            if (leftWingBone != null)
            {
                leftWingBone.gameObject.SetActive(showWings);
            }
            if (rightWingBone != null)
            {
                rightWingBone.gameObject.SetActive(showWings);
            }

            // Set shader transparency on wing material
            if (fairyMeshRenderer != null && wingMaterialIndex >= 0 && wingMaterialIndex < fairyMeshRenderer.materials.Length)
            {
                // Renderer.materials gives this renderer its own material instances, so the alpha
                // change affects only this fairy.
                Material wingMaterial = fairyMeshRenderer.materials[wingMaterialIndex];
                if (wingMaterial != null)
                {
                    Color matColor = wingMaterial.color;
                    matColor.a = showWings ? 1f : 0f;
                    wingMaterial.color = matColor;
                }
            }
        }
        public void HandleCollision(float impactMagnitude)
        {
            if (!isServer)
            {
                return;
            }
        }
        private void OnDestroy()
        {
            // Unsubscribes from the static event so it no longer calls into a destroyed object.
            GameManager.SvOnAlertLevelChanged -= OnAlertLevelChanged;
            if (_fairyLoopInstance.isValid())
            {
                _fairyLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
                _fairyLoopInstance.release();
            }
            if (_lightTimeoutSfxInstance.isValid())
            {
                _lightTimeoutSfxInstance.stop(STOP_MODE.ALLOWFADEOUT);
                _lightTimeoutSfxInstance.release();
            }
            // If the fairy is held when destroyed, the server forces a drop so the prop's held
            // state is released.
            if (isServer && networkPuppetProp != null && networkPuppetProp.gameObject != null && networkPuppetProp.enabled)
            {
                if (networkPuppetProp.CurrentState.state == PropState.BeingHeld)
                {
                    networkPuppetProp.ServerHandleDrop(false, default);
                }
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (!isServer)
            {
                return;
            }

            if (Time.time < _invulnerableTime)
            {
                return;
            }
            // The impulse magnitude from the contact is what HandleCollision receives as the
            // impact.
            float collisionImpact = collision.impulse.magnitude;
            HandleCollision(collisionImpact);
        }
        private void OnAlertLevelChanged(GameManager.AlertLevel oldLevel, GameManager.AlertLevel newLevel)
        {
        }

        protected override IState GetInitialState() => GetState<FairyFollow.SpawnState>();

        protected override void OnInitializeCustomStates()
        {
            FairyFollow.Build(this, _fairyFollowSettings, spellData);
        }

        private void FixedUpdate()
        {
            if (!isServer)
            {
                return;
            }
            // The state machine's fixed step runs before the lifetime check, so a state may change
            // isActive in the same step.
            FixedUpdateMachine();

            if (isActive == true)
            {
                // Track lifetime
                lifetimeTimer += Time.fixedDeltaTime;
                if (lifetimeTimer >= lifetime)
                {
                    EnqueueTransition<FairyFollow.DestroyState>();
                }
            }
        }

        /// <summary>
        /// Switches both prop components together so pickup is either fully on or fully off.
        /// </summary>
        public void SetPickupable(bool isPickupable)
        {
            if (networkPuppetProp != null && networkPuppetProp.gameObject != null)
            {
                networkPuppetProp.enabled = isPickupable;
            }

            if (puppetMasterProp != null && puppetMasterProp.gameObject != null)
            {
                puppetMasterProp.enabled = isPickupable;
            }
        }

        /// <summary>
        /// Plays the one-shot at the current position with no parent, so the sound does not follow
        /// the fairy.
        /// </summary>
        [ClientRpc]
        public void RpcPlayFlappingSound()
        {
            if (!spellData.customEvent.IsNull)
            {
                if (Service.Get<AudioManager>(out var audioManager))
                {
                    audioManager.PlayEvent(spellData.customEvent, transform.position, 1f, true, null, true);
                }
            }
        }

        [ClientRpc]
        public void RpcStartLightTransition(bool toPointLight, float spotlightTarget, float pointLightTarget)
        {
            // Fading stays on once started; Update then lerps both lights every client frame
            // toward the targets set below.
            isLightFadingActive = true;

            // Toward the point light, the server supplies both targets. The point light is
            // switched on first so its fade-in is visible, and the timeout sound is attached to
            // the fairy.
            if (toPointLight)
            {
                targetSpotlightIntensity = spotlightTarget;
                targetPointLightIntensity = pointLightTarget;

                if (fairyPointLight != null)
                {
                    fairyPointLight.enabled = true;
                }

                if (!lightTimeoutSfx.IsNull)
                {
                    if (Service.Get<AudioManager>(out var audioManager))
                    {
                        _lightTimeoutSfxInstance = audioManager.PlayEvent(lightTimeoutSfx, transform.position, 1f, true, transform, true);
                    }
                }
            }
            else
            {
                // Going back restores the captured spotlight intensity and fades the point light
                // to zero. The spotlight is re-enabled because an earlier fade may have turned it
                // off. Any timeout sound is stopped with a fade-out.
                targetSpotlightIntensity = spotlightInitialIntensity;
                targetPointLightIntensity = 0f;

                if (fairyLight != null)
                {
                    fairyLight.enabled = true;
                }

                if (_lightTimeoutSfxInstance.isValid())
                {
                    _lightTimeoutSfxInstance.stop(STOP_MODE.ALLOWFADEOUT);
                    _lightTimeoutSfxInstance.release();
                }
            }
        }

        /// <summary>
        /// On a host both branches run in the same frame: the machine ticks and the lights fade.
        /// </summary>
        private void Update()
        {
            if (isServer)
            {
                UpdateMachine();
            }

            if (isClient && isLightFadingActive)
            {
                UpdateLightFading();
            }
        }

        private void LateUpdate()
        {
            if (isServer)
            {
                LateUpdateMachine();
            }
        }

        private void UpdateLightFading()
        {
            if (fairyLight != null)
            {
                // Each frame moves a fraction deltaTime × lightFadeSpeed of the remaining gap. At
                // 60 fps with speed 2 that is about 0.033, so an intensity of 3 fading to 0 drops
                // to about 2.9 after one frame.
                fairyLight.intensity = Mathf.Lerp(fairyLight.intensity, targetSpotlightIntensity, Time.deltaTime * lightFadeSpeed);

                // A light is switched off only when both its current intensity and its target are
                // below 0.01, so a light still fading in is never disabled.
                if (fairyLight.intensity < 0.01f && targetSpotlightIntensity < 0.01f)
                {
                    fairyLight.enabled = false;
                }
            }

            if (fairyPointLight != null)
            {
                fairyPointLight.intensity = Mathf.Lerp(fairyPointLight.intensity, targetPointLightIntensity, Time.deltaTime * lightFadeSpeed);

                if (fairyPointLight.intensity < 0.01f && targetPointLightIntensity < 0.01f)
                {
                    fairyPointLight.enabled = false;
                }
            }
        }

        public void ToggleLightState()
        {
            if (!isServer)
            {
                return;
            }

            // Swaps between following and a stationary light; in any other state the call does
            // nothing.
            if (currentState is FairyFollow.FollowState)
            {
                EnqueueTransition<FairyFollow.StationaryLightState>();
                return;
            }

            if (currentState is FairyFollow.StationaryLightState)
            {
                EnqueueTransition<FairyFollow.FollowState>();
            }
        }

        [ClientRpc]
        public void RpcTeleportVfx(Vector3 fromPosition, Vector3 toPosition)
        {
            if (teleportVfxPrefab != null)
            {
                // A result of -1 means the prefab is not registered. Otherwise one effect spawns
                // at each end of the teleport.
                int vfxId = VfxManager.Instance.GetVfxId(teleportVfxPrefab);
                if (vfxId != -1)
                {
                    VfxManager.Instance.SpawnVfx(vfxId, fromPosition, Quaternion.identity);
                    VfxManager.Instance.SpawnVfx(vfxId, toPosition, Quaternion.identity);
                }
            }
        }
    }
}
