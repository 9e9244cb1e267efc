/*
 * A networked healing fairy whose state machine runs only on the server. Update, FixedUpdate and
 * LateUpdate tick the machine only when isServer is true. FixedUpdate also counts lifetime while
 * isActive and queues the destroy state once lifetime is reached. The states come from
 * HealFairyFollow.Build and start at its spawn state; StartController starts the machine and
 * StopController queues destruction. Server helpers pick the nearest hurt pawn, keep it as a
 * synced identity and launch heal projectiles, while clients hide or show the wings from the
 * synced wingsBroken flag and play the fairy's sounds from spellData.
 */
using Mirror;
using RootMotion.Dynamics;
using UnityEngine;
using ZALVIFEN;

namespace ZALVIFEN.Npc.HealFairy
{
    public class HealFairyStateMachine : NetworkStateMachine<IState>, IChanneledSpellSpawnable
    {
        // ===== CONFIG =====
        [SerializeField]
        public SpellData spellData;
        [Header("Config")]
        [SerializeField]
        public float lifetime = 30f;
        [SerializeField]
        public int wingMaterialIndex = 1; 


        [Header("Healing Config")]
        [SerializeField]
        public float playerDetectionDistance = 15f;
        [SerializeField]
        public float targetFollowDistance = 2f;
        [SerializeField]
        public float followDistanceToHeal = 3f;
        [SerializeField]
        public float healTick = 1f;
        /// <summary>
        /// Copied onto the server-side heal projectile; the client copies from RpcSpawnHealVfx
        /// never receive it.
        /// </summary>
        [SerializeField]
        public int healAmount = 10;

        [Header("References")]
        [SerializeField]
        public NpcBehaviour _npcBehaviour;
        [SerializeField]
        public Transform eyeBone;
        [SerializeField]
        public Transform leftWingBone;
        [SerializeField]
        public Transform rightWingBone;
        [SerializeField]
        public PuppetMasterProp puppetMasterProp;
        [SerializeField]
        public NetworkPuppetProp networkPuppetProp;
        [SerializeField]
        public SkinnedMeshRenderer fairyMeshRenderer;
        [SerializeField]
        public VelocitySfxFmodEvent velocitySfx;
        [SerializeField]
        public GameObject healVfxPrefab;

        [Header("Behaviour Config")]
        [SerializeField]
        [BoxAreaContainer("")]
        private HealFairyFollow.Settings _healFairyFollowSettings;

        [System.NonSerialized]
        [SyncVar]
        public bool isActive;
        public bool NetworkisActive { get => isActive; set => isActive = value; }
        [System.NonSerialized]
        [SyncVar]
        public NetworkIdentity casterIdentity;
        public NetworkIdentity NetworkcasterIdentity { get => casterIdentity; set => casterIdentity = value; }
        [System.NonSerialized]
        [SyncVar(hook = nameof(OnWingsBrokenChanged))]
        public bool wingsBroken;
        [System.NonSerialized]
        [SyncVar]
        public NetworkIdentity currentTargetPawnIdentity;
        internal Vector3 _startingPosition;
        [HideInInspector]
        public float lifetimeTimer;
        private HealFairySummonSpell _summoningSpell;
        private float _invulnerableTime;
        private FMOD.Studio.EventInstance _fairyLoopInstance;

        public HealFairySummonSpell SummoningSpell => _summoningSpell;
        public Pawn CurrentTargetPawn
        {
            get
            {
                // Resolves the identity through the server's spawned table, so a despawned pawn
                // gives null even when the field still holds a reference.
                if (currentTargetPawnIdentity != null && NetworkServer.spawned.TryGetValue(currentTargetPawnIdentity.netId, out NetworkIdentity identity))
                {
                    return identity.GetComponent<Pawn>();
                }
                return null;
            }
        }

        protected override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// Keeps the summoning spell only when ownerSpell is a HealFairySummonSpell; otherwise
        /// _summoningSpell keeps whatever value it already had.
        /// </summary>
        public void Initialize(NetworkIdentity caster, Spell ownerSpell)
        {
            casterIdentity = caster;
            if (ownerSpell is HealFairySummonSpell summoningSpell)
            {
                _summoningSpell = summoningSpell;
            }
        }

        public void Initialize(HealFairySummonSpell summoningSpell, NetworkIdentity caster)
        {
            _summoningSpell = summoningSpell;
            casterIdentity = caster;
        }

        public override void OnStartServer()
        {
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Applies the current wingsBroken value as soon as the client starts, so a fairy that
            // arrives with broken wings shows them hidden.
            UpdateWingVisibility();
            // The isValid check stops the looping sound from being started a second time.
            if (!spellData.loopEvent.IsNull && !_fairyLoopInstance.isValid() && Service.Get<AudioManager>(out var audioManager))
            {
                _fairyLoopInstance = audioManager.PlayLoopingEvent(spellData.loopEvent, transform.position, 1f, is3D: true, transform);
            }
        }

        private void OnWingsBrokenChanged(bool oldValue, bool newValue)
        {
            if (isClient)
            {
                UpdateWingVisibility();
            }
        }

        private void UpdateWingVisibility()
        {
            bool showWings = !wingsBroken;
            if (leftWingBone != null)
            {
                leftWingBone.gameObject.SetActive(showWings);
            }
            if (rightWingBone != null)
            {
                rightWingBone.gameObject.SetActive(showWings);
            }
            // When the wings are hidden the alpha is set to 0 on the chosen material; restoring
            // them sets it back to 1.
            if (fairyMeshRenderer != null && wingMaterialIndex >= 0 && wingMaterialIndex < fairyMeshRenderer.materials.Length)
            {
                Material wingMaterial = fairyMeshRenderer.materials[wingMaterialIndex];
                if (wingMaterial != null)
                {
                    Color color = wingMaterial.color;
                    color.a = (showWings ? 1f : 0f);
                    wingMaterial.color = color;
                }
            }
        }

        private void OnDestroy()
        {
            if (_fairyLoopInstance.isValid())
            {
                _fairyLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _fairyLoopInstance.release();
            }
            // On the server, a fairy destroyed while its prop is still in the BeingHeld state
            // forces a drop first.
            if (base.isServer && networkPuppetProp != null && networkPuppetProp.gameObject != null && networkPuppetProp.enabled && networkPuppetProp.CurrentState.state == PropState.BeingHeld)
            {
                networkPuppetProp.ServerHandleDrop(false, default(Vector3));
            }
        }

        protected override IState GetInitialState()
        {
            return GetState<HealFairyFollow.SpawnState>();
        }

        protected override void OnInitializeCustomStates()
        {
            HealFairyFollow.Build(this, _healFairyFollowSettings, spellData);
        }

        private void FixedUpdate()
        {
            if (!isServer)
            {
                return;
            }
            // The machine ticks before the timer, so the destroy transition is enqueued after this
            // step's tick. While isActive stays true, it is enqueued again on every later step.
            // With lifetime 30 and a fixedDeltaTime of 0.02, the threshold is reached after 1500
            // active steps.
            FixedUpdateMachine();
            if (isActive)
            {
                lifetimeTimer += Time.fixedDeltaTime;
                if (lifetimeTimer >= lifetime)
                {
                    EnqueueTransition<HealFairyFollow.DestroyState>();
                }
            }
        }

        private void Update()
        {
            if (isServer)
            {
                UpdateMachine();
            }
        }

        private void LateUpdate()
        {
            if (isServer)
            {
                LateUpdateMachine();
            }
        }

        /// <summary>
        /// Enables or disables both prop components together, so pickup and puppet physics stay in
        /// step.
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

        [Server]
        public void SetTargetPawn(Pawn targetPawn)
        {
            // Passing null clears the target, and CurrentTargetPawn then returns null.
            currentTargetPawnIdentity = ((targetPawn != null) ? targetPawn.netIdentity : null);
        }

        [Server]
        public Pawn FindClosestPawnWithMissingHealth(float detectionDistance)
        {
            Pawn closestPawn = null;
            float closestDistance = float.MaxValue;
            Vector3 fairyPosition = transform.position;
            // Every collider in the sphere is checked, and the pawn is taken from the collider
            // itself or from its parents.
            Collider[] overlaps = Physics.OverlapSphere(fairyPosition, detectionDistance);
            foreach (var col in overlaps)
            {
                Pawn pawn = col.GetComponent<Pawn>();
                if (pawn == null)
                {
                    pawn = col.GetComponentInParent<Pawn>();
                }
                // Skips pawns that are dead, have no hurtbox or are at full health, so the result
                // is null when nobody nearby is hurt.
                if (pawn == null || pawn.IsDead || pawn.Hurtbox == null || pawn.Hurtbox.Health >= pawn.Hurtbox.MaxHealth)
                {
                    continue;
                }
                // Distance is measured to the pawn's transform rather than to the collider that
                // overlapped, so it can exceed detectionDistance. A pawn with several colliders is
                // compared more than once, but always at the same distance.
                float distance = Vector3.Distance(fairyPosition, pawn.transform.position);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestPawn = pawn;
                }
            }
            return closestPawn;
        }

        [Server]
        public void HealTargetPawn()
        {
            // Checks run in order: a valid target, missing health, then range. Any failure returns
            // without sending anything.
            Pawn target = CurrentTargetPawn;
            if (target == null || target.Hurtbox == null)
            {
                return;
            }
            if (target.Hurtbox.Health >= target.Hurtbox.MaxHealth)
            {
                return;
            }
            float distance = Vector3.Distance(transform.position, target.transform.position);
            if (distance > followDistanceToHeal)
            {
                return;
            }
            // Both the heal and its visual depend on healVfxPrefab. The server projectile carries
            // healAmount toward the target, and the RPC only asks clients to show a visual copy.
            if (healVfxPrefab != null)
            {
                GameObject vfx = Instantiate(healVfxPrefab, transform.position, Quaternion.identity);
                ProjectileGoToTarget projectile = vfx.GetComponent<ProjectileGoToTarget>();
                if (projectile != null)
                {
                    projectile.Target = target.transform;
                    projectile.HealAmount = healAmount;
                }
                RpcSpawnHealVfx(target.netId);
            }
        }

        [ClientRpc]
        private void RpcSpawnHealVfx(uint pawnNetId)
        {
            // Returns when the pawn's netId is not spawned on this client, so no visual appears
            // for it.
            if (!NetworkClient.spawned.TryGetValue(pawnNetId, out NetworkIdentity pawnIdentity))
            {
                return;
            }
            Pawn pawn = pawnIdentity.GetComponent<Pawn>();
            if (pawn != null && healVfxPrefab != null)
            {
                GameObject vfx = Instantiate(healVfxPrefab, transform.position, Quaternion.identity);
                ProjectileGoToTarget projectile = vfx.GetComponent<ProjectileGoToTarget>();
                if (projectile != null)
                {
                    // The client copy is given only a target and no heal amount.
                    projectile.Target = pawn.transform;
                }
            }
        }

        [ClientRpc]
        public void RpcPlayFlappingSound()
        {
            // Plays once at the fairy's position; it is skipped when the event is unset or no
            // AudioManager is registered.
            if (!spellData.customEvent.IsNull && Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(spellData.customEvent, transform.position, 1f, is3D: true, null);
            }
        }

        [Server]
        public void StartController()
        {
            // machineStarted prevents the machine from being started twice, so calling this again
            // only sets isActive back to true.
            if (!machineStarted)
            {
                StartMachine();
            }
            isActive = true;
        }

        [Server]
        public void StopController()
        {
            // Clearing isActive stops the lifetime timer before the destroy transition is queued.
            isActive = false;
            EnqueueTransition<HealFairyFollow.DestroyState>();
        }
    }
}
