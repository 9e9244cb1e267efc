using FMODUnity;
using Mirror;
using RootMotion.Dynamics;
using Utilities;
using UnityEngine;
using System;

namespace ZALVIFEN
{
    // The collider used to take particular hits.
    // Relays damage dependent on the hit properties.
    public class PawnHurtbox : NetworkBehaviour
    {
        [Header("Settings")]
        [Tooltip("Maximum health of the pawn")]
        [SerializeField] [SyncVar(hook = nameof(OnHealthChanged))] private int _maxHealth = 100;
        [Tooltip("Duration of the invulnerability timer after being hit")]
        [SerializeField] private float _hitInvulnerabilityDuration = 1f;
        [Header("Impact Force Settings")]
        [Tooltip("Collision force threshold to ragdoll the pawn")]
        [SerializeField, Min(0)] private float _ragdollImpactForceThreshold = 8f;
        [Tooltip("Collision force threshold to apply a hit")]
        [SerializeField, Min(0)] private float _applyHitImpactForceThreshold = 10f;
        [Tooltip("Damage by impact force multiplier")]
        [SerializeField] private float _damageByImpactForce = 1f;
        [Tooltip("Damage by downwards impact force scale power for fall damage calculation")]
        [SerializeField] private float _damageByDownImpactPow = 2f;
        
        [Header("Damaged Fx Settings")]
        [SerializeField] private string _damageOverlayPropertyName = "_DamageOverlay";
        [SerializeField] private float _damageOverlayDuration = 1f;
        [SerializeField] private float _damageOverlayFlickerRate = 0.25f;

        [SerializeField] private EventReference _hitDamageEvent;
        [SerializeField] private string _hitDamageEventIntensityParameter;

        [Header("Camera Shake Settings")]
        [SerializeField] private RangeFloat _hitCamShakeIntensity = new RangeFloat(0.5f, 1f);
        [SerializeField, Min(1)] private int _hitCamShakeDamageScale = 50;

        [Header("Gamepad Rumble Settings")]
        [SerializeField] private GamepadRumbleController.RumbleSettings _hitGpRumbleSettings = 
            new GamepadRumbleController.RumbleSettings(0.15f, 0.2f, 0.5f);

        [Header("FX References")]
        [SerializeField] private GameObject _skeletonTurnVfx;  // Spawns when pawn turns skeleton
        [SerializeField] private GameObject _protectionBreakVfx; // Played when protected status is broken
            
        // Current health of the pawn
        [SyncVar(hook = nameof(OnHealthChanged))] private int _health = 100;
        public int Health => _health;
        public int MaxHealth => _maxHealth;

        // Increases for each source of invulnerability. 
        // Can be used to check for multiple sources of invulnerability, not just a bool.
        [SyncVar] private byte _invulnerableLocks = 0;
        public bool IsInvulnerable => _invulnerableLocks > 0;
        public bool IsPhysicsInvulnerable => Time.time < _physicsInvulnerableTime;
        
        // Use instead of regular invulnerability when being protected by something else.
        // Usually damage is completely ignored without even a hit.
        // Being protected burns the status and grants another kind of invulnerability that has a higher priority.
        [SyncVar] private byte _protectedLocks = 0;
        public bool IsProtected => _protectedLocks > 0;

        // Used when respawning to prevent being killed on collisions
        [SyncVar] private byte _deathInvulnerableLocks = 0;
        public byte InvulnerableLocks => _invulnerableLocks;
        public byte ProtectedLocks => _protectedLocks;

        public byte DeathInvulnerableLocks
        {
            get => _deathInvulnerableLocks;
            set => _deathInvulnerableLocks = value;
        }

        /// <summary>
        /// This is an absolute Time.time deadline, not a duration.
        /// </summary>
        public float InvulnerableTime
        {
            get => _physicsInvulnerableTime;
            set => _physicsInvulnerableTime = value;
        }

        // Called when the pawn is hit
        public event Action HitEvent;
        public event Action DeathInvulnerableTriggeredEvent;
        
        /// <summary>
        /// Damage and kills are only committed while the round is playing.
        /// </summary>
        private bool AllowDamage => GameManager.Instance.RoundPlaying;
        
        private Pawn pawn;
        private PawnMaterial pawnMaterial;
        private ControllerStateRagdoll ragdollState;

        private bool _isHitInvulnerability = false;
        private float _hitInvulnerabilityTimer = 0f;
        private float _damageOverlayTimer = 0f;
        private int _damageOverlayPropertyID = 0;

        private float _physicsInvulnerableTime;
        private float _clientHitWaitingToRagdollTime;

        // Setup references
        public void Awake()
        {
            pawn = GetComponent<Pawn>();
            pawnMaterial = GetComponent<PawnMaterial>();
            ragdollState = GetComponentInChildren<ControllerStateRagdoll>();

            // The shader property ID is resolved once and then reused for every overlay update.
            if (_damageOverlayPropertyID == 0)
            {
                _damageOverlayPropertyID = Shader.PropertyToID(_damageOverlayPropertyName);
            }

            // Paired with the unsubscribe in OnDestroy.
            pawn.OnStartViewAuthority += OnStartViewAuthority;
            OnColliderEnabled();
        }

        private void OnDestroy()
        {
            pawn.OnStartViewAuthority -= OnStartViewAuthority;
        }

        // Called when the server starts
        public override void OnStartServer()
        {
            SvSetHealth(_maxHealth);

            // Register collision impact for puppet colliders
            foreach (Muscle puppetMuscle in pawn.View.PuppetMaster.muscles)
            {
                // Reuses an existing relay component so muscles never get a duplicate one.
                // Subscription happens on the server only.
                if (!puppetMuscle.rigidbody.gameObject.TryGetComponent(out OnCollisionEnterEvent onCollisionEvent))
                {
                    onCollisionEvent = puppetMuscle.rigidbody.gameObject.AddComponent<OnCollisionEnterEvent>();
                }

                onCollisionEvent.OnImpactAction += OnPuppetCollision;
            }
        }

        // Called when the client starts
        public override void OnStartClient()
        {
            base.OnStartClient();

            // Initialize the health display for the local player
            if (isLocalPlayer)
            {
                UIManager.Instance.uiGame.uiPlayer.InitializeHp(_health, _maxHealth);
            }
        }

        private void OnStartViewAuthority(Pawn pawn)
        {
            UIManager.Instance.uiGame.uiPlayer.InitializeHp(_health, _maxHealth);
        }
        
        // Decreases invulnerability timer
        private void FixedUpdate()
        {
            // The timer is only set by server-side OnHit, so on a pure client it stays 0 and this
            // block does nothing.
            if (_hitInvulnerabilityTimer > 0)
            {
                _hitInvulnerabilityTimer -= Time.fixedDeltaTime;

                if (_hitInvulnerabilityTimer <= 0)
                {
                    _isHitInvulnerability = false;
                    SvDecreaseInvulnerableLocks();
                }
            }

            // Timer on the client from hit to wait for puppet to ragdoll
            // Prevents weird velocities on client
            if (_clientHitWaitingToRagdollTime > 0)
            {
                if (Time.time > _clientHitWaitingToRagdollTime)
                {
                    // Once the deadline has passed, the wait is cleared and velocity is left alone
                    // from this step on.
                    _clientHitWaitingToRagdollTime = 0;
                    return;
                }

                // Set puppet velocity to zero. Not the pawn, as the puppet handles the velocity in ragdoll state
                foreach (Muscle puppetMuscle in pawn.View.PuppetMaster.muscles)
                {
                    puppetMuscle.rigidbody.linearVelocity = Vector3.zero;
                }
            }
        }

        private void Update()
        {
            if (isClient)
            {
                UpdateDamageOverlay();
            }
        }

        private void UpdateDamageOverlay()
        {
            if (_damageOverlayTimer <= 0)
            {
                return;
            }

            _damageOverlayTimer -= Time.deltaTime;
            // The overlay is on during the upper half of each flicker period. With rate 0.25,
            // timer 0.9 leaves 0.15, which is on, and 0.8 leaves 0.05, which is off. The final
            // frame at or below 0 writes off.
            bool flicker = _damageOverlayTimer > 0 && (_damageOverlayTimer % _damageOverlayFlickerRate) > (_damageOverlayFlickerRate * 0.5f);

            if (pawnMaterial != null)
            {
                pawnMaterial.SetFloatProperty(_damageOverlayPropertyID, flicker ? 1f : 0f);
            }
        }
        
        // Stops push-back for like 5 fixed frames
        public void OnColliderEnabled()
        {
            // Five fixed steps from now. With a fixedDeltaTime of 0.02 that is 0.1 s.
            _physicsInvulnerableTime = Time.time + Time.fixedDeltaTime * 5;
        }
        
        // Perform hit with the collider
        private void OnCollisionEnter(Collision collision)
        {
            // Ragdoll handles impacts via pawn puppet rigidbodies
            // Unparent ragdoll from pawn on death begins to not process pawn collider's collisions
            if (pawn.Blackboard.IsRagdollMode)
                return;
            
            // Pawn-collider impacts only arrive here while not ragdolled. Puppet impacts take the
            // other path.
            OnCollision(collision);
        }

        private void OnPuppetCollision(Collision collision)
        {
            // Process puppet impacts only while not unparented on death
            if (!ragdollState.IsActive)
                return;
            
            OnCollision(collision);
        }

        private void OnCollision(Collision collision)
        {
            // Process collision damage only on server and local player
            // To not process local environment collisions for remote player on a different context
            // And prevent double applying the damage by both server and local player
            if (!isServer && !isLocalPlayer)
                return;
            
            OnCollision(collision.collider, collision.relativeVelocity, collision.impulse);
        }

        // Handle collision impact
        private void OnCollision(Collider collider, Vector3 relativeVelocity, Vector3 impulse)
        {
            // Collision handling is invalid during physics invulnerability period
            if (IsPhysicsInvulnerable)
                return;
            
            // Nothing collided
            if (collider == null)
                return;
            
            if (collider.CompareTag("IgnoreCollision"))
                return;
            
            // Colliding with gibs
            if (collider.gameObject.layer == TagLayerManager.GibsLayer)
                return;
            
            // Colliding with ragdoll that belongs to another player
            if (collider.gameObject.layer == TagLayerManager.RagdollLayer)
                return;
            
            // Colliding with an entity (platforms, cages, etc), which doesn't deal self-inflicted damage
            if (collider.attachedRigidbody != null && 
                collider.attachedRigidbody.TryGetComponent(out RigidbodyConfig collisionTogglerConfig) &&
                collisionTogglerConfig.preventEntityDamage)
            {
                return;
            }
            
            // Colliding with a hitbox, which is currently in a physics invulnerable state
            if (collider.TryGetComponent(out PawnHurtbox otherHurtbox) && otherHurtbox.IsPhysicsInvulnerable)
            {
                return;
            }

            // Ragdoll calls OnCollisionEnter on puppet's collider which is a child of the same pawn.
            // Or a puppet collision on a different pawn.
            if (collider.gameObject.layer == TagLayerManager.RagdollLayer &&
                collider.transform.root.TryGetComponent(out PuppetMaster puppetMaster) &&
                puppetMaster.targetRoot.root.TryGetComponent(out PawnHurtbox otherPawn) && otherPawn.IsPhysicsInvulnerable)
            {
                return;
            }
            
            float impactMagnitude = relativeVelocity.magnitude;

            // An impact equal to the threshold is ignored, so the power base below is always
            // positive.
            if (impactMagnitude <= _applyHitImpactForceThreshold)
                return;
            
            float damageByImpactForce = _damageByImpactForce * impactMagnitude;
            
            // Fall damage grows with the excess over the hit threshold, capped at 150, but never
            // drops below the raw impact. With threshold 10 and power 2: impact 14 gives max(14,
            // min(150, 16)) = 16; impact 11 gives max(11, 1) = 11; impact 25 gives max(25, 150) =
            // 150.
            float normalDamage = Mathf.Max(impactMagnitude, Mathf.Min(150f, Mathf.Pow(impactMagnitude - _applyHitImpactForceThreshold, _damageByDownImpactPow)));
            // This is the upward share of the relative velocity direction. Straight up gives 1,
            // horizontal or any downward direction gives 0.
            float downwardsDot = Mathf.Clamp01(-Vector3.Dot(relativeVelocity.normalized, Vector3.down));
            // Blends force damage toward fall damage by that share, then truncates. With
            // multiplier 1, an impact of 14 deals 14 when horizontal and 16 when straight up.
            int damageByImpact = (int)Mathf.Lerp(damageByImpactForce, normalDamage, downwardsDot);
            
            // Commit damage only on local player, as enemy players don't have this collider process property
            // Server accepts, verifies, and applies the hit
            if (!isServer && isLocalPlayer)
            {
                // The client only requests the hit. Damage is applied when the server accepts the
                // command.
                CmdApplyCollisionHit(damageByImpact, impactMagnitude, impulse);
                
                // Force enter ragdoll on the client to hot shit on geometry for more appealing environment interactions, even if the server didn't forced the ragdoll
                if (impactMagnitude > _ragdollImpactForceThreshold && !pawn.IsDead && !pawn.IsPolymorphed)
                {
                    pawn.ControllerStateMachine.EnqueueTransition<ControllerStateRagdoll>();
                        
                    // Force zero puppet velocity for rtt time, as ragdoll is transitioning through
                    _clientHitWaitingToRagdollTime = Time.time + (float)NetworkTime.rtt;
                    Debug.Log($"[PawnHurtbox] OnCollision client wait for ragdoll (impactMagnitude: {impactMagnitude})");
                }
            }
            else if (isServer)
            {
                ApplyCollisionHit(damageByImpact, impactMagnitude, impulse);
            }
        }

        [Command]
        private void CmdApplyCollisionHit(int damage, float impactForce, Vector3 forceDir)
        {
            // The server re-checks every client-reported value against its own physics window and
            // threshold before applying the hit.
            if (IsPhysicsInvulnerable)
                return;

            // Collision damage is always a positive hit above the impact threshold
            if (damage < 0)
                return;

            if (float.IsNaN(impactForce) || float.IsInfinity(impactForce) || impactForce <= _applyHitImpactForceThreshold)
                return;

            // Rejects non-finite components because forceDir is multiplied into the external
            // impulse.
            if (float.IsNaN(forceDir.x) || float.IsInfinity(forceDir.x) ||
                float.IsNaN(forceDir.y) || float.IsInfinity(forceDir.y) ||
                float.IsNaN(forceDir.z) || float.IsInfinity(forceDir.z))
                return;
            
            ApplyCollisionHit(damage, impactForce, forceDir);
        }

        [ClientRpc]
        private void RpcOnCollisionDamage()
        {
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(_hitDamageEvent, transform.position);
            }
        }

        private void ApplyCollisionHit(int damage, float impactForce, Vector3 forceDir)
        {
            if (OnHit(damage, impactForce, forceDir))
            {
                RpcOnCollisionDamage();
            }
        }
        
        [ServerCallback]
        public bool OnHitboxHit(HitboxBase.HitInfo hitInfo)
        {
            if (pawn.IsDead)
            {
                return false;
            }

            // Directional hits push along the source's forward. Other hits push straight away from
            // the source.
            Vector3 forceDir = hitInfo.isDirectional
                ? hitInfo.sourceTransform.forward
                : -(hitInfo.sourceTransform.position - transform.position).normalized;
            
            // The hit info stores a "prevent" flag, so it is inverted here.
            return OnHit(hitInfo.damage, hitInfo.impactForce, forceDir, hitInfo.status, 
                hitInfo.forceRagdoll, !hitInfo.preventHitInvulnerabilityTimer, 
                hitInfo.setSkeletonOnKill, hitInfo.ownerNetId);
        }

        [ServerCallback]
        public bool OnHit(int damage, float impactForce = 0f, Vector3 forceDir = default,
            StatusSO status = null, bool forceRagdoll = false, bool doHitInvulnerabilityTimer = true,
            bool setSkeletonOnKill = false, uint ownerNetId = 0)
        {
            if (!isServer)
            {
                return false;
            }

            if (pawn.IsDead)
            {
                return false;
            }
            
            // Invulnerability prevents any damage and hit force
            if (IsInvulnerable)
            {
                return false;
            }

            // We're not getting hurt, we're getting healed
            if (damage < 0)
            {
                // Negative damage heals instead and returns false, so no hit effects run.
                // Invulnerable or dead pawns are not healed through this path.
                SvApplyHeal(-damage);
                return false;
            }

            // Outside a playing round health is untouched, but the hit effects, status, impulse,
            // ragdoll and invulnerability below still apply.
            if (AllowDamage)
            {
                // Consume protected buff as a hit preventor
                if (IsProtected)
                {
                    StatusProtection protectedStatus = pawn.PawnStatus.GetLastStatus<StatusProtection>();
                    protectedStatus?.OnConsumed();
                
                    // Returning true skips the hit effects, status, impulse, ragdoll and hit
                    // invulnerability. Collision callers still play the damage sound on a true
                    // result.
                    return true;
                }
                
                SvModifyHealth(-damage);
            
                // Kill by a weapon turns the player to skeleton if the caller required it
                if (pawn.IsDead)
                {
                    if (setSkeletonOnKill)
                    {
                        pawn.IsSkeleton = true;
                        RpcOnSkeletonEnabled();
                    }

                    if (ownerNetId != 0)
                    {
                        GameManager.OnPlayerKilled?.Invoke(pawn, ownerNetId);
                    }
                }
            }

            // Zero-damage hits skip the hit effects but still apply status, impulse, ragdoll and
            // invulnerability.
            if (damage > 0)
            {
                // Run hit effects on client
                RpcOnHit(damage);
                HitEvent?.Invoke();
            }

            // Add status effect if specified
            if (status != null)
            {
                pawn.PawnStatus.AddStatus(status, status.defaultDuration, 0f);
            }

            // Apply external hit force
            if (impactForce != 0)
            {
                pawn.SvAddExternalImpulse(forceDir * impactForce);
            }

            // Ragdoll handling
            if (!pawn.IsDead && !pawn.IsPolymorphed && impactForce > _ragdollImpactForceThreshold | forceRagdoll)
            {
                // `|` binds tighter than `&&`, so forceRagdoll still needs the pawn alive and not
                // polymorphed.
                pawn.SvSetRagdoll(Vector3.zero);
            }

            // Increase invulnerability time
            if (doHitInvulnerabilityTimer)
            {
                // Only the first hit in a window adds a lock. Later hits just restart the timer,
                // so FixedUpdate releases exactly one lock when the timer runs out.
                if (!_isHitInvulnerability)
                {
                    _isHitInvulnerability = true;
                    SvIncreaseInvulnerableLocks();
                }

                _hitInvulnerabilityTimer = _hitInvulnerabilityDuration;
            }

            return true;
        }

        // Heals the pawn by delta
        [ServerCallback]
        public void SvApplyHeal(int delta)
        {
            if (!isServer)
            {
                // Prevent calling from client
                return;
            }
            
            if (pawn.IsDead)
            {
                return;
            }

            if (delta <= 0)
            {
                return;
            }

            SvModifyHealth(delta);
            RpcOnHeal();
        }

        // Increases the max health and heals the pawn by delta
        [ServerCallback]
        public void SvModifyMaxHp(int delta)
        {
            if (!isServer)
            {
                // Prevent calling from client
                return;
            }
            
            if (pawn.IsDead)
            {
                return;
            }

            if (delta <= 0)
            {
                return;
            }

            // Max health is raised before healing so the clamp in SvSetHealth lets the full delta
            // through. With 100/100 and delta 20, the result is 120/120.
            _maxHealth = _maxHealth + delta;
            SvModifyHealth(delta);
            RpcOnHeal();

            // Persist MAX_HP through DDOL (prevents reward system overwrite)
            SvPersistMaxHp();
        }

        // Modifies the pawn's health by delta
        [ServerCallback]
        private void SvModifyHealth(int delta)
        {
            SvSetHealth(_health + delta);
        }

        // Sets the health value and kills if needed
        [ServerCallback]
        public void SvSetHealth(int newHealth)
        {
            // Health is always kept within 0 to _maxHealth.
            _health = Mathf.Clamp(newHealth, 0, _maxHealth);

            // Prevent death (like when respawning) until death invulnerability is over
            if (_deathInvulnerableLocks > 0 && _health == 0)
            {
                Debug.Log($"[PawnHurtbox] SvSetHealth playerId {pawn.netId} ({pawn.PlayerName}) prevent death (deathInvulnerableLocks {_deathInvulnerableLocks})");

                // While any death-invulnerability lock is held, a lethal value leaves 1 health and
                // raises the event instead of killing.
                _health = 1;
                DeathInvulnerableTriggeredEvent?.Invoke();
                return;
            }

            if (_health == 0)
            {
                SvDoKill();
            }
        }

        // Increases the invulnerability lock count
        [ServerCallback]
        public void SvIncreaseInvulnerableLocks()
        {
            // Lock counts are bytes. Each increase must be matched by exactly one decrease.
            _invulnerableLocks = (byte)(_invulnerableLocks + 1);
        }

        // Decreases the invulnerability lock count
        [ServerCallback]
        public void SvDecreaseInvulnerableLocks()
        {
            if (_invulnerableLocks > 0)
            {
                _invulnerableLocks = (byte)(_invulnerableLocks - 1);
                return;
            }
            
            Debug.LogWarning("[PawnHurtbox] SvDecreaseInvulnerableLocks called when locks already 0 on " + gameObject.name);
        }

        // Protected locks are used independently for the performance
        [Server]
        public void SvIncreaseProtectedLocks()
        {
            _protectedLocks = (byte)(_protectedLocks + 1);
        }

        [Server]
        public void SvDecreaseProtectedLocks()
        {
            // Unlike the invulnerable count, this has no zero check, so every call must follow an
            // increase.
            _protectedLocks = (byte)(_protectedLocks - 1);
        }

        // Kills the pawn
        [ServerCallback]
        public void SvDoKill()
        {
            // Outside a playing round the kill is skipped entirely, and health stays at whatever
            // value was set.
            if (!AllowDamage)
            {
                return;
            }

            Debug.Log($"[PawnHurtbox] playerId {pawn.netId} ({pawn.PlayerName}) SvDoKill");

            // Forces 0 when the kill is called directly on a living pawn, so health agrees with
            // the death state.
            if (_health != 0)
            {
                // Setting the value forcefully
                _health = 0;
            }

            // Death handling and the kill RPC run only once per death. The spectator wait is
            // requested on every call.
            if (!pawn.IsDead)
            {
                pawn.IsDead = true;
                GameManager.Instance.HandlePlayerDeath(pawn);
                RpcOnKilled();
            }

            pawn.Spectate.WaitToSetSpectator();
        }

        // Revives the pawn
        [ServerCallback]
        public void SvDoRevive()
        {
            // The revive event fires only for a pawn that was dead. SvResurrect itself also runs
            // for living pawns.
            if (pawn.IsDead)
            {
                SvResurrect();
                GameManager.OnPlayerRevived?.Invoke(pawn);
            }
        }

        [ServerCallback]
        public void SvResurrect()
        {
            Debug.Log($"[PawnHurtbox] playerId {pawn.netId} ({pawn.PlayerName}) SvResurrect");

            // Health is restored before IsDead is cleared. A nonzero value never triggers the kill
            // path in SvSetHealth.
            SvSetHealth(_maxHealth);

            if (pawn.IsDead)
            {
                pawn.IsDead = false;
                pawn.LateJoinedActiveRound = false;

                RpcOnRevived();
                pawn.PawnMaterial.SetVisibility(true);
            }

            pawn.Spectate.DisableSpectator();

            if (GameManager.Instance != null)
            {
                GameManager.Instance.HandlePlayerRevived(pawn);
            }
        }

        // Runs client side functions when hit
        [ClientRpc]
        private void RpcOnHit(int damage)
        {
            _damageOverlayTimer = _damageOverlayDuration;

            if (pawn.HasViewAuthority)
            {
                UIManager.Instance.uiGame.uiOverlayEffects.OnDamaged();

                // With scale 50, a hit of 25 damage gives ratio 0.5 and shake 0.75 on a 0.5 to 1
                // range. Lerp clamps, so 50 or more damage gives the maximum. The Min(1) on the
                // scale keeps this division defined.
                float shakeRatio = (float)damage / _hitCamShakeDamageScale;
                float shakeValue = Mathf.Lerp(_hitCamShakeIntensity.min, _hitCamShakeIntensity.max, shakeRatio);
                CameraManager.Instance.screenShake.AddShakeTrauma(shakeValue);

                if (InputManager.Instance.InputMode == InputMode.Gamepad)
                {
                    GamepadRumbleController.Instance.DoRumble(_hitGpRumbleSettings);
                }
            }
        }

        // Runs client side functions when healed
        [ClientRpc]
        private void RpcOnHeal()
        {
            if (pawn.HasViewAuthority)
            {
                UIManager.Instance.uiGame.uiOverlayEffects.OnHealed();
            }
        }

        private void OnHealthChanged(int oldValue, int newValue)
        {
            if (pawn.HasViewAuthority)
            {
                // Reads the fields rather than the hook arguments, because the same hook serves
                // both _health and _maxHealth.
                UIManager.Instance.uiGame.uiPlayer.OnHpChanged(this._health, this._maxHealth);
            }
        }

        // Runs client side functions when killed
        [ClientRpc]
        private void RpcOnKilled()
        {
            if (pawn.HasViewAuthority)
            {
                UIManager.Instance.uiGame.uiPlayer.OnDeath();

                // Clip highlight moment
                if (Service.Get(out MedalManager medalManager))
                {
                    medalManager.ClipOnDeath();
                }
            }
        }

        // Runs client side functions when revived
        [ClientRpc]
        private void RpcOnRevived()
        {
            if (pawn.HasViewAuthority)
            {
                UIManager.Instance.uiGame.uiPlayer.InitializeHp(_health, _maxHealth);

                // Clip highlight moment
                if (Service.Get(out MedalManager medalManager))
                {
                    medalManager.ClipOnRevive();
                }
            }
        }
        
        // Runs client side functions when turned into skeleton
        [ClientRpc]
        private void RpcOnSkeletonEnabled()
        {
            VfxManager.Instance.SpawnVfx(_skeletonTurnVfx, transform.position, transform.rotation);
        }

        // Runs when pawn's skeleton protection is consumed
        [ClientRpc]
        public void RpcOnProtectionConsumed()
        {
            if (_protectionBreakVfx == null)
            {
                return;
            }

            VfxManager.Instance.SpawnVfx(_protectionBreakVfx, transform.position, Quaternion.identity, transform, 2f);
        }

        [Server]
        private void SvPersistMaxHp()
        {
            // Persist through DDOL SaveManager (server-side)
            // Format: PLAYER.{playerId}.STAT.MAX_HP
            if (!string.IsNullOrEmpty(pawn?.PlayerId) && Service.Get(out SaveManager saveManager))
            {
                // Must match the key built in ServerTryRestorePermanentStats.
                string key = $"PLAYER.{pawn.PlayerId}.STAT.MAX_HP";
                saveManager.SetInt(key, _maxHealth);
            }
        }

        [Server]
        public void ServerTryRestorePermanentStats(string playerId)
        {
            if (!isServer) return;
            if (string.IsNullOrEmpty(playerId)) return;

            if (!Service.Get(out SaveManager saveManager)) return;

            string key = $"PLAYER.{playerId}.STAT.MAX_HP";
            // Only raises max health, never lowers it. Going through SvModifyMaxHp also heals by
            // the same delta and saves the value again, and it is skipped if the pawn is dead.
            if (saveManager.TryGetInt(key, out int savedMax) && savedMax > _maxHealth)
            {
                int delta = savedMax - _maxHealth;
                SvModifyMaxHp(delta);
                Debug.Log($"[PawnHurtbox] Restored max_health for {playerId}: {_maxHealth} (delta +{delta})");
            }
        }
    }
}
