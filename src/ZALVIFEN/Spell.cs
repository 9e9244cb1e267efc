/*
 * Base class for networked spells. The server holds charges, cooldown timing, casting state and
 * charge regeneration in synchronized variables, and clients read them to drive cooldown colours,
 * the charge display and animations. A cast runs CastSpell, then CanCast, OnSpellActivate and
 * SetCastData, which marks the spell as casting, stamps the network time and spends the per-cast
 * charges. StopSpell and OnSpellDeactivate end the cast and arm regeneration. On the server,
 * Update drains per-second charges while casting and restores charges while idle, and it stops the
 * spell when the charges run out. Initialize must run before any cast, because CanCast refuses
 * until it has set the caster.
 */
using System;
using System.Collections;
using UnityEngine;
using Mirror;
using FMODUnity;

namespace ZALVIFEN
{
    /// <summary>
    /// Implements IChargeable so that other code can show charges, cooldown and colour without
    /// knowing the concrete spell. Subclasses override the activation, deactivation and client
    /// hooks, and the base class keeps the charge and cooldown arithmetic.
    /// </summary>
    public abstract class Spell : NetworkBehaviour, IChargeable
    {
        [Header("Spell Data")]
        [SerializeField] protected SpellData spellData;
        /// <summary>
        /// When true, PopulateChargesUI and ClearChargesUI do nothing, so the spell stays off the
        /// player's charge display.
        /// </summary>
        [SerializeField] private bool isSecret = false;

        [Header("FX")]
        [SerializeField] private ParticleSystem castVFX;

        /// <summary>
        /// Null until Initialize sets it. CanCast returns false while it is null.
        /// </summary>
        public NetworkIdentity CasterIdentity
        {
            get { return casterIdentity; }
        }
        /// <summary>
        /// Subclasses may override this. The base class always returns true.
        /// </summary>
        public virtual bool IsInstantCast { get => true; }

        public string SpellName => spellData.spellName;
        public CastingAnimationType CastingAnimationType => spellData.castingAnimationType;
        public CastingLoopAnimationType CastingLoopAnimationType => spellData.castingLoopAnimationType;
        public bool IsSecret => isSecret;

        /// <summary>
        /// Network time of the last cast, or 0 if the spell has never been cast. The cooldown
        /// properties treat 0 or less as no cooldown.
        /// </summary>
        [SyncVar(hook = nameof(OnCastTimeChanged))]
        [NonSerialized]
        public double lastCastTime;
        /// <summary>
        /// -1 stands for infinite charges. Otherwise SetCurrentCharges keeps the value at zero or
        /// above. Its hook raises OnChargesChanged.
        /// </summary>
        [SyncVar(hook = nameof(OnCurrentChargesChanged))] protected int currentCharges;
        /// <summary>
        /// Network time that regeneration counts from. 0 means not regenerating. It is set when a
        /// cast ends below max charges and cleared when a cast starts or the charges refill.
        /// </summary>
        [SyncVar(hook = nameof(OnRegenerationStartTimeChanged))] protected double regenerationStartTime;
        /// <summary>
        /// Charge count taken when regeneration started. UpdateRegeneratedCharges adds whole
        /// intervals to this snapshot rather than to currentCharges, so each interval is counted
        /// once.
        /// </summary>
        [SyncVar] protected int chargesAtRegenStart;
        [SyncVar(hook = nameof(OnIsCastingChanged))] protected bool isCasting;
        /// <summary>
        /// The hook refreshes casterPawn whenever the caster changes.
        /// </summary>
        [SyncVar(hook = nameof(OnCasterIdentityChanged))] protected NetworkIdentity casterIdentity;
        /// <summary>
        /// Written by SetWandHeld on the server.
        /// </summary>
        [SyncVar] protected bool isWandActive;

        /// <summary>
        /// These properties read and write the synchronized fields directly, which gives outside
        /// code access to values that are otherwise protected.
        /// </summary>
        public double NetworklastCastTime { get => lastCastTime; set => lastCastTime = value; }
        public int NetworkcurrentCharges { get => currentCharges; set => currentCharges = value; }
        public bool NetworkisCasting { get => isCasting; set => isCasting = value; }
        public NetworkIdentity NetworkcasterIdentity { get => casterIdentity; set => casterIdentity = value; }

        /// <summary>
        /// Cached Pawn of the caster, set by Initialize and by the caster hook. When it is null,
        /// CooldownMultiplier falls back to 1.
        /// </summary>
        protected Pawn casterPawn;

        /// <summary>
        /// Guards the server's one-time charge setup in Initialize, so a later Initialize keeps the
        /// current charges and timing.
        /// </summary>
        protected bool isInitialized = false;

        /// <summary>
        /// Local Time.time of the last per-second charge deduction. Update advances it by the
        /// interval instead of setting it to now, so a late frame does not shift later deductions.
        /// </summary>
        private float lastPerSecondChargeTime;
        /// <summary>
        /// When set, replaces spellData.chargeCostUpdateInterval as the drain period in Update.
        /// </summary>
        private float? chargeCostUpdateIntervalOverride = null;

        #region IChargeable
        public string ChargeableName => SpellName;
        public Color ChargeableColor => spellData.chargeColor;
        public float RemainingCooldownAlpha => spellData.remainingCooldownAlpha;
        public int CurrentCharges => currentCharges;
        public int MaxCharges => spellData.charges;
        /// <summary>
        /// A SpellData charge count of -1 marks infinite charges. CanCast and the charge-spending
        /// paths then skip every charge check.
        /// </summary>
        public bool HasInfiniteCharges => MaxCharges == -1;
        public string VoiceCommandKey => spellData.voiceCommandKey;
        public Spell LinkedSpell => linkedSpell;
        /// <summary>
        /// Adds the linked spell's charges. For example, 2 here and 3 on the linked spell gives 5.
        /// </summary>
        public int LinkedTotalCharges => currentCharges + (linkedSpell != null ? linkedSpell.CurrentCharges : 0);
        public int LinkedTotalMaxCharges => MaxCharges + (linkedSpell != null ? linkedSpell.MaxCharges : 0);

        /// <summary>
        /// The caster's multiplier scales both the cooldown and the regeneration interval. For
        /// example, 0.5 turns a 10 s cooldown into 5 s.
        /// </summary>
        public float CooldownMultiplier => casterPawn != null ? casterPawn.EffectiveCDRMultiplier : 1f;

        /// <summary>
        /// Compares the network time elapsed since the last cast with the scaled cooldown. A
        /// lastCastTime of 0 never counts as on cooldown.
        /// </summary>
        public bool IsOnCooldown => lastCastTime > 0 && (NetworkTime.time - lastCastTime) < EffectiveCooldownDuration;
        public float CooldownDuration => spellData.cooldown;
        private float EffectiveCooldownDuration => CooldownDuration * CooldownMultiplier;
        public float RemainingCooldown
        {
            get
            {
                // While casting, this reads 0 even though the cooldown clock started when the cast
                // began.
                if (isCasting) return 0;
                if (lastCastTime <= 0) return 0;
                float effectiveDuration = EffectiveCooldownDuration;
                // Example: a 10 s effective cooldown cast 3 s ago gives 7. The clamp keeps the
                // result between 0 and the duration.
                return Mathf.Clamp((float)(effectiveDuration - (NetworkTime.time - lastCastTime)), 0f, effectiveDuration);
            }
        }
        public float CooldownProgress
        {
            get
            {
                if (isCasting) return 0;
                if (lastCastTime <= 0) return 1;
                // Returns 0 while casting and 1 if the spell has never been cast. Otherwise it is
                // elapsed time over the scaled cooldown, so 4 s of an 8 s cooldown gives 0.5.
                return Mathf.Clamp01((float)((NetworkTime.time - lastCastTime) / EffectiveCooldownDuration));
            }
        }

        public float RegenerationInterval => spellData.chargeRegenInterval;
        private float EffectiveRegenerationInterval => RegenerationInterval * CooldownMultiplier;
        public double RegenerationStartTime => regenerationStartTime;
        public float RemainingChargeRegeneration
        {
            get
            {
                if (isCasting) return 0;
                if (RegenerationStartTime <= 0) return 0; // Not regenerating
                float effectiveInterval = EffectiveRegenerationInterval;
                // Counts down one scaled interval from the start time. For example, a 5 s interval
                // with 2 s elapsed gives 3.
                return Mathf.Clamp((float)(effectiveInterval - (NetworkTime.time - RegenerationStartTime)), 0f, effectiveInterval);
            }
        }
        public float RegenerationProgress
        {
            get
            {
                if (!IsRegenerationEnabled) return 0f;
                // Fraction through the current interval, taken from the remainder. For example, 12
                // s elapsed with a 5 s interval gives 2 / 5 = 0.4.
                return (float)(NetworkTime.time - regenerationStartTime) % EffectiveRegenerationInterval / EffectiveRegenerationInterval;
            }
        }
        public float RegenerationDelay => spellData.chargeRegenDelay;
        /// <summary>
        /// Regeneration is on only when SpellData gives a positive number of charges per interval.
        /// </summary>
        public bool IsRegenerationEnabled => spellData.chargesRegenPerInterval > 0;
        public int ChargesRegenPerInterval => spellData.chargesRegenPerInterval;

        public virtual bool IsCasting => isCasting;

        public Color CurrentSpellColor
        {
            get
            {
                // Returns the cooldown colour when neither this spell nor the linked spell can
                // cast. Returns the idle colour when neither is on cooldown. Otherwise it blends
                // from the cooldown colour toward the chargeable colour by this spell's cooldown
                // progress.
                if (CanCast() == false && (LinkedSpell == null || LinkedSpell.CanCast() == false))
                {
                    return spellData.cooldownColor;
                }
                else if (IsOnCooldown == false && (LinkedSpell == null || LinkedSpell.IsOnCooldown == false))
                {
                    return spellData.idleColor;
                }

                return Color.Lerp(spellData.cooldownColor, ChargeableColor, CooldownProgress);
            }
        }
        public Color UnavailableColor
        {
            get
            {
                return spellData.cooldownColor;
            }
        }
        #endregion

        public bool IsInitialized => isInitialized;
        public SpellData SpellData => spellData;

        /// <summary>
        /// Static, so a single subscription hears every spell instance that activates.
        /// </summary>
        public static event Action<Spell> OnSpellCast;
        /// <summary>
        /// Raised by the currentCharges hook. The flag is true when the charges increased.
        /// </summary>
        public event Action<IChargeable, bool> OnChargesChanged;
        /// <summary>
        /// Raised by the isCasting hook with the new casting state.
        /// </summary>
        public event Action<Spell, bool> OnCastingStateChanged;

        #region Spell Management
        // To be overridden by inherited spells (use NetworkIdentity instead of Pawn for client-side compatibility)
        public virtual void Initialize(NetworkIdentity caster)
        {
            // Assigns the SyncVar. On a client the hook is then called directly, so subclasses
            // that override OnCasterIdentityChanged also run for this caster.
            casterIdentity = caster;
            casterPawn = caster != null ? caster.GetComponent<Pawn>() : null;
            if (isClient)
            {
                OnCasterIdentityChanged(casterIdentity, caster);
            }
            if (isServer)
            {
                if (!isInitialized)
                {
                    // Charges start full: -1 for infinite, otherwise MaxCharges floored at 0.
                    // Regeneration and cooldown start cleared, and then SvUpdateOwnerState may
                    // apply the no-cooldown adjustment.
                    currentCharges = HasInfiniteCharges ? -1 : Mathf.Max(0, MaxCharges);
                    regenerationStartTime = 0;
                    chargesAtRegenStart = currentCharges;
                    lastCastTime = 0;

                    SvUpdateOwnerState();
                }

                // Runs on every Initialize, so the drain timer resets even when the charges are
                // kept.
                lastPerSecondChargeTime = 0;
            }

            isInitialized = true;
        }

        [ServerCallback]
        public virtual void CastSpell()
        {
            // ServerCallback makes this a silent no-op on clients. On the server it activates only
            // when CanCast allows it.
            if (!CanCast()) return;

            OnSpellActivate();
        }

        [ServerCallback]
        public virtual void StopSpell()
        {
            // Deactivates only a spell that is casting, so a second call after deactivation does
            // nothing.
            if (isCasting)
                OnSpellDeactivate();
        }

        /// <summary>
        /// Empty client-side hooks for subclasses.
        /// </summary>
        public virtual void ClCastSpell()
        {

        }

        public virtual void ClStopSpell()
        {

        }

        // Casting can begin
        public virtual bool CanCast()
        {
            // Refused while casting, during cooldown, before Initialize, or when there is no
            // caster.
            if (isCasting || IsOnCooldown || !isInitialized || casterIdentity == null) return false;

            if (!HasInfiniteCharges)
            {
                int chargesRequired = spellData.chargePerCast;
                int chargesRequiredPerSecond = spellData.chargeCostPerSecondCast;

                // Needs at least the per-cast cost and, for per-second spells, one deduction's
                // worth. For example, 3 charges with a per-cast cost of 1 and a per-second cost of
                // 5 is refused.
                if (currentCharges < chargesRequired) return false;
                if (chargesRequiredPerSecond > 0 && currentCharges < chargesRequiredPerSecond) return false;
            }

            return true;
        }

        [ServerCallback]
        public virtual void SetWandHeld(bool active)
        {
            // Releasing the wand stops the casting animation but does not end the spell.
            isWandActive = active;

            if (active && isInitialized)
            {
                // Resets the per-second drain timer to 0 when an initialized spell's wand is taken
                // up.
                lastPerSecondChargeTime = 0;
            }

            if (!active)
            {
                StopCastingAnimation();
            }
        }

        [ServerCallback]
        public virtual void OnSpellActivate()
        {
            // Cast data is set first, so OnSpellCast listeners see the casting state and the
            // charges already spent.
            SetCastData();
            OnSpellCast?.Invoke(this);

            GetSpawnPositionRotation(out Vector3 pos, out Quaternion rot);
            RpcPlayEffect(SpellEffectType.Cast, pos, rot);
        }

        [ServerCallback]
        public virtual void OnSpellDeactivate()
        {
            // Clearing the flag switches Update from draining charges to regenerating them.
            isCasting = false;
            lastPerSecondChargeTime = 0;

            // Start regeneration if not full
            if (!HasInfiniteCharges && IsRegenerationEnabled && currentCharges < MaxCharges)
            {
                // Regeneration counts from now and from the charges left, and
                // UpdateRegeneratedCharges adds whole intervals to this snapshot.
                regenerationStartTime = NetworkTime.time;
                chargesAtRegenStart = currentCharges;
            }
            else
            {
                // Infinite, non-regenerating or full spells clear the start time, which the
                // regeneration properties read as not regenerating.
                regenerationStartTime = 0;
            }

            // For a no-cooldown caster this replaces the start time with 0.01. The next
            // regeneration pass then treats nearly the whole network time as elapsed, which
            // usually refills the charges to the cap.
            SvUpdateOwnerState();

            StopCastingLoopAnimation();
            // The End effect plays at the caster, not at the spawn point used for the Cast effect.
            if (casterIdentity != null)
                RpcPlayEffect(SpellEffectType.End, casterIdentity.transform.position, casterIdentity.transform.rotation);
        }

        public virtual void SetCastData()
        {
            // Clearing regenerationStartTime pauses regeneration for the whole cast.
            isCasting = true;
            lastCastTime = NetworkTime.time;

            regenerationStartTime = 0;
            // The per-second drain counts from the start of the cast, so the first deduction comes
            // one interval later.
            lastPerSecondChargeTime = Time.time;

            // Runs before the charges are spent. For a no-cooldown caster it moves lastCastTime
            // back by one unscaled cooldown, which clears the cooldown whenever the multiplier is
            // 1 or less.
            SvUpdateOwnerState();

            if (!HasInfiniteCharges)
            {
                int chargesRequired = spellData.chargePerCast;
                // Floors the charges at 0 and writes them only when they change, so no hook fires
                // for a zero cost. For example, 1 charge with a cost of 2 becomes 0.
                int newCharges = Mathf.Max(0, currentCharges - chargesRequired);
                if (newCharges != currentCharges) SetCurrentCharges(newCharges);
            }
        }

        public void AdjustRegenerationStartTime(double adjustment)
        {
            // A positive adjustment delays the next restored charge by that many seconds, and a
            // negative one brings it closer. A start time of 0 that is shifted above zero is read
            // as active regeneration.
            regenerationStartTime = regenerationStartTime + adjustment;
        }

        [ServerCallback]
        public void SvUpdateOwnerState()
        {
            // Acts only when the caster's pawn reports NoCooldown.
            if (casterPawn != null && casterPawn.NoCooldown)
            {
                lastCastTime = lastCastTime - CooldownDuration;
                // 0.01 is above zero, so UpdateRegeneratedCharges treats regeneration as running
                // from near the start of network time.
                regenerationStartTime = 0.01f;
            }
        }
        #endregion

        #region Monobehaviour

        protected virtual void Awake()
        {
            // Nearly every property would throw without SpellData, so the component disables
            // itself, which stops Unity calling Update.
            if (spellData == null)
            {
                Debug.LogError($"Spell {name} is missing SpellData reference. Please assign it in the inspector.");
                this.enabled = false;
                return;
            }
        }

        public virtual void Update()
        {
            // Only the server changes charges here. Clients see the results through the
            // synchronized fields.
            if (isServer)
            {
                // An idle spell regenerates, and a casting spell pays its per-second cost instead,
                // so the two never run in the same frame.
                if (isCasting == false)
                {
                    if (IsRegenerationEnabled)
                        UpdateRegeneratedCharges();
                }
                else
                {
                    int chargesRequiedPerSecond = spellData.chargeCostPerSecondCast;
                    if (chargesRequiedPerSecond > 0 && HasInfiniteCharges == false)
                    {
                        float chargeCostUpdateInterval = chargeCostUpdateIntervalOverride ?? spellData.chargeCostUpdateInterval;
                        // Example: with a 1 s interval and a cast at 10.0, a deduction runs at
                        // 11.02 and the mark moves to 11.0, so the next deduction is due at 12.0
                        // rather than 12.02.
                        if (Time.time - lastPerSecondChargeTime >= chargeCostUpdateInterval)
                        {
                            lastPerSecondChargeTime += chargeCostUpdateInterval;

                            // Not floored here, because SetCurrentCharges floors the value at 0.
                            int newCharges = currentCharges - chargesRequiedPerSecond;
                            if (newCharges != currentCharges) SetCurrentCharges(newCharges);
                        }
                    }

                    // Running out of charges ends the cast, and OnSpellDeactivate then starts
                    // regeneration.
                    if (currentCharges <= 0 && HasInfiniteCharges == false)
                    {
                        StopSpell();
                    }
                }
            }
        }

        /// <summary>
        /// Empty hook for subclasses.
        /// </summary>
        public virtual void OnPickedUpWandsChanged()
        {
        }
        #endregion

        #region SyncVar Hooks

        protected virtual void OnCastTimeChanged(double oldValue, double newValue)
        {

        }
        protected virtual void OnCurrentChargesChanged(int oldValue, int newValue)
        {
            // Reports whether the charges rose. For example, 2 to 3 gives true and 3 to 2 gives
            // false.
            OnChargesChanged?.Invoke(this, newValue > oldValue);
        }
        protected virtual void OnRegenerationStartTimeChanged(double oldValue, double newValue)
        {

        }
        protected virtual void OnIsCastingChanged(bool oldValue, bool newValue)
        {
            OnCastingStateChanged?.Invoke(this, newValue);
        }
        protected virtual void OnCasterIdentityChanged(NetworkIdentity oldCaster, NetworkIdentity newCaster)
        {
            // Keeps casterPawn in step with the synced caster, so CooldownMultiplier on clients
            // uses that caster's pawn.
            casterPawn = newCaster != null ? newCaster.GetComponent<Pawn>() : null;
        }
        #endregion

        #region Casting Animation

        /// <summary>
        /// Gets the hand side the current caster is holding their wand with.
        /// Returns Right if not a wand or hand side cannot be determined.
        /// </summary>
        protected HandSide GetCastingHoldingHand()
        {
            // Check if this is a wand prop
            ZALVIFEN.NetworkPuppetProp puppetProp= GetComponent<ZALVIFEN.NetworkPuppetProp>();
            if (puppetProp == null)
            {
                return HandSide.Right;
            }

            // Get the caster's pawn
            Pawn casterPawn = casterIdentity?.GetComponent<Pawn>();
            // Looks up the pawn again instead of using the cached field. A missing pawn or missing
            // prop interactions falls back to Right.
            if (casterPawn?.PropInteractions == null)
            {
                return HandSide.Right;
            }

            // Check which hand is holding this wand
            if (casterPawn.PropInteractions.NetworkCurrentRightHandNetworkProp == puppetProp)
            {
                return HandSide.Right;
            }
            else if (casterPawn.PropInteractions.NetworkCurrentLeftHandNetworkProp == puppetProp)
            {
                return HandSide.Left;
            }

            // A wand held in neither hand also defaults to Right.
            return HandSide.Right;
        }

        /// <summary>
        /// Subclasses may return false. The base class always returns true.
        /// </summary>
        public virtual bool ShouldTriggerCastingAnimations()
        {
            return true;
        }

        [Server]
        public virtual void PlayCastingAnimation(float playTime = 0f)
        {
            if (!isServer)
            {
                return;
            }
            // Nothing plays without a caster, because clients look up the PawnView on it.
            if (!casterIdentity)
            {
                return;
            }

            // Nothing is sent when SpellData has no casting animation. The hand is resolved on the
            // server and sent along with the RPC.
            if (CastingAnimationType != CastingAnimationType.None)
            {
                RpcPlayCastingAnimation(playTime, GetCastingHoldingHand());
            }
        }

        [Server]
        public virtual void StopCastingAnimation()
        {
            if (!isServer)
            {
                return;
            }
            if (!casterIdentity)
            {
                return;
            }

            if (CastingAnimationType != CastingAnimationType.None)
            {
                RpcStopCastingAnimation();
                // On a host, the local client also stops right away instead of waiting for the
                // RPC.
                if (isClient) ClStopCastingAnimation();
            }
        }

        [Server]
        public virtual void StartCastingLoopAnimation()
        {
            if (!isServer)
            {
                return;
            }
            if (!casterIdentity)
            {
                return;
            }

            if (CastingLoopAnimationType != CastingLoopAnimationType.None)
            {
                // The loop uses the same hand lookup as the one-shot casting animation.
                RpcStartCastingLoopAnimation(GetCastingHoldingHand());
            }
        }

        [Server]
        public virtual void StopCastingLoopAnimation()
        {
            if (!isServer)
            {
                return;
            }
            if (!casterIdentity)
            {
                return;
            }

            if (CastingLoopAnimationType != CastingLoopAnimationType.None)
            {
                // Skipped when SpellData has no loop animation.
                RpcStopCastingLoopAnimation();
            }
        }

        [ClientRpc]
        public virtual void RpcPlayCastingAnimation(float playTime, HandSide hand)
        {
            if (!casterIdentity)
            {
                return;
            }

            // Each client plays the animation on its own copy of the caster's PawnView, and skips
            // it when the view is missing.
            PawnView pawnView = casterIdentity.GetComponent<PawnView>();
            if (pawnView != null)
            {
                pawnView.PlayCastingAnimation(CastingAnimationType, hand, playTime);
            }
        }

        [ClientRpc]
        public virtual void RpcStopCastingAnimation()
        {
            // Shares the client-side stop with the direct host call in StopCastingAnimation.
            ClStopCastingAnimation();
        }

        public virtual void ClStopCastingAnimation()
        {
            if (!casterIdentity)
            {
                return;
            }

            PawnView pawnView = casterIdentity.GetComponent<PawnView>();
            if (pawnView != null)
            {
                pawnView.StopCastingAnimation();
            }
        }

        [ClientRpc]
        public virtual void RpcStartCastingLoopAnimation(HandSide hand)
        {
            if (!casterIdentity)
            {
                return;
            }

            // Plays on the client's own PawnView for the caster, using the hand the server sent.
            PawnView pawnView = casterIdentity.GetComponent<PawnView>();
            if (pawnView != null)
            {
                pawnView.StartCastingLoopAnimation(CastingLoopAnimationType, hand);
            }
        }

        [ClientRpc]
        public virtual void RpcStopCastingLoopAnimation()
        {
            if (!casterIdentity)
            {
                return;
            }

            // Stops the loop on each client's copy of the caster's PawnView.
            PawnView pawnView = casterIdentity.GetComponent<PawnView>();
            if (pawnView != null)
            {
                pawnView.StopCastingLoopAnimation();
            }
        }

        #endregion

        #region VFX

        [ClientRpc]
        public virtual void RpcPlayEffect(SpellEffectType effectType, Vector3 position, Quaternion rotation)
        {
            GameObject vfxPrefab = null;
            // Every spawned prefab is scaled to twice its own scale. For example, a prefab at 0.5
            // spawns at 1.
            float vfxScaleMultiplier = 2f;
            // The default reference is null, so no sound plays unless a case below assigns an
            // event.
            EventReference fmodEventReference = default;

            switch (effectType)
            {
                case SpellEffectType.Cast:
                    vfxPrefab = spellData.castVFXPrefab;
                    if (!spellData.castEvent.IsNull)
                        fmodEventReference = spellData.castEvent;
                    break;
                case SpellEffectType.Spawn:
                    vfxPrefab = spellData.spawnVFXPrefab;
                    if (!spellData.startEvent.IsNull)
                        fmodEventReference = spellData.startEvent;
                    break;
                case SpellEffectType.End:
                    vfxPrefab = spellData.endVFXPrefab;
                    if (!spellData.endEvent.IsNull)
                        fmodEventReference = spellData.endEvent;
                    break;
                case SpellEffectType.Impact:
                    vfxPrefab = spellData.impactVFXPrefab;
                    if (!spellData.impactEvent.IsNull)
                        fmodEventReference = spellData.impactEvent;
                    break;
                // Destroy spawns no prefab and reuses the End sound.
                case SpellEffectType.Destroy:
                    if (!spellData.endEvent.IsNull)
                        fmodEventReference = spellData.endEvent;
                    break;
            }

            // Play spell VFX
            if (vfxPrefab != null)
                VfxManager.Instance.SpawnVfx(vfxPrefab, position, rotation).transform.localScale = vfxPrefab.transform.localScale * vfxScaleMultiplier;

            // Handle castVFX ParticleSystem
            if (effectType == SpellEffectType.Cast && castVFX != null)
                castVFX.Play();
            else if (effectType == SpellEffectType.End && castVFX != null)
                castVFX.Stop();

            // On a Cast effect, only the client whose caster Pawn reports HasAuthority starts the
            // casting loop here.
            if (effectType == SpellEffectType.Cast)
            {
                if (CastingLoopAnimationType != CastingLoopAnimationType.None && casterIdentity != null)
                {
                    Pawn pawn = casterIdentity.GetComponent<Pawn>();
                    if (pawn != null && pawn.HasAuthority)
                    {
                        PawnView pawnView = casterIdentity.GetComponent<PawnView>();
                        if (pawnView != null)
                        {
                            pawnView.StartCastingLoopAnimation(CastingLoopAnimationType, GetCastingHoldingHand());
                        }
                    }
                }
            }

            // Play Sound Effect
            if (!fmodEventReference.IsNull && Service.Get<AudioManager>(out AudioManager audioManager))
            {
                // Sound plays only when an event was chosen and an AudioManager service can be
                // found.
                audioManager.PlayEvent(fmodEventReference, position);
            }
        }

        [Server]
        protected virtual void GetSpawnPositionRotation(out Vector3 position, out Quaternion rotation)
        {
            // Read once for the wand tip cases below. It stays null when the spell is not on a
            // wand prop.
            NetworkPuppetWandProp wand = GetComponent<NetworkPuppetWandProp>();

            // CastSpell reaches this only after CanCast has confirmed a caster. With
            // applyLookTransform it starts from the look origin and aim direction, and falls back
            // to the caster's rotation when the aim is zero, because LookRotation needs a non-zero
            // vector.
            if (spellData.applyLookTransform && casterIdentity.TryGetComponent<Pawn>(out Pawn casterPawn))
            {
                position = casterPawn.LookOrigin;
                if (casterPawn.Blackboard.AimDirection != Vector3.zero)
                {
                    rotation = Quaternion.LookRotation(casterPawn.Blackboard.AimDirection);
                }
                else
                {
                    rotation = casterIdentity.transform.rotation;
                }
            }
            else
            {
                position = casterIdentity.transform.position;
                rotation = casterIdentity.transform.rotation;
            }

            // A wand tip location replaces the base pose when the wand and that tip exist.
            // Afterwards the spawn offset is rotated by the caster's rotation, not by the chosen
            // rotation.
            switch (spellData.spawnLocation)
            {
                case SpawnLocation.WandVFXTip:
                    if (wand != null && wand.VFXTip != null)
                    {
                        position = wand.VFXTip.position;
                        rotation = wand.VFXTip.rotation;
                    }
                    break;
                case SpawnLocation.WandTip:
                    if (wand != null && wand.WandTip != null)
                    {
                        position = wand.WandTip.position;
                        rotation = wand.WandTip.rotation;
                    }
                    break;
                case SpawnLocation.OnCaster:
                default:
                    break;
            }

            // Apply spell data specified offset
            position += casterIdentity.transform.rotation * spellData.spawnOffset;
        }
        #endregion

        #region Charges & Regeneration

        [Server]
        public virtual void SetCurrentCharges(int newCharges)
        {
            // Floors at 0, so an overdrawn per-second deduction ends at 0 instead of going
            // negative. There is no upper cap here.
            currentCharges = Mathf.Max(0, newCharges);
        }

        [Server]
        public void UpdateRegeneratedCharges()
        {
            // Runs only while idle and with a start time set.
            if (IsRegenerationEnabled && HasInfiniteCharges == false && isCasting == false && regenerationStartTime > 0d)
            {
                // Stop regenerating at max charge
                if (currentCharges >= MaxCharges)
                {
                    // A spell that is already full clears its start time and stops checking.
                    regenerationStartTime = 0;
                    return;
                }

                double regenTime = NetworkTime.time - regenerationStartTime;
                if (regenTime >= RegenerationDelay)
                {
                    // Example: delay 2 s, scaled interval 3 s, 1 charge per interval, started with
                    // 1 charge 9 s ago. (9 − 2) / 3 gives 2 whole intervals, so the charges become
                    // 3, capped at MaxCharges.
                    int intervalMult = (int)((regenTime - RegenerationDelay) / EffectiveRegenerationInterval);
                    int regenCharges = intervalMult * ChargesRegenPerInterval;

                    int newCharges = chargesAtRegenStart + regenCharges;
                    int cappedNewCharges = Mathf.Min(MaxCharges, newCharges);
                    // Only ever raises the charges, so a lower computed total leaves the current
                    // value alone.
                    if (cappedNewCharges > currentCharges) SetCurrentCharges(cappedNewCharges);

                    // Check again for when new restored charges are calculated
                    if (currentCharges >= MaxCharges)
                    {
                        // Regeneration ends on the same pass that reaches max.
                        regenerationStartTime = 0;
                    }
                }
            }
        }

        [Command(requiresAuthority = false)]
        public void CmdSetFullCharges(NetworkConnectionToClient sender = null)
        {
            // Only the caster's own client, or the server, may refill the charges.
            if (!IsCasterConnection(sender)) return;
            SetFullCharges();
        }

        // A call made on the server itself comes without a sender.
        protected bool IsCasterConnection(NetworkConnectionToClient sender)
        {
            return sender == null || (casterIdentity != null && casterIdentity.connectionToClient == sender);
        }

        // Whether one of the target's colliders lies within reach of the caster's eyes.
        protected bool IsWithinReach(NetworkIdentity target, float reach)
        {
            // Uses the cached casterPawn. Distances are squared, so a reach of 2 accepts bounds
            // within 4 squared units.
            Vector3 origin = casterPawn.LookOrigin;
            foreach (Collider collider in target.GetComponentsInChildren<Collider>())
            {
                if (collider.bounds.SqrDistance(origin) <= reach * reach)
                    return true;
            }
            return false;
        }

        public void SetFullCharges()
        {
            // Writes MaxCharges directly, without SetCurrentCharges. For an infinite spell this
            // writes -1.
            currentCharges = MaxCharges;
        }

        [Command(requiresAuthority = false)]
        public void CmdSetCurrentCharges(int charges, NetworkConnectionToClient sender = null)
        {
            if (!IsCasterConnection(sender)) return;
            // SetCurrentCharges floors the requested value at 0.
            SetCurrentCharges(charges);
        }

        [Command(requiresAuthority = false)]
        public void CmdSetCasting(bool c, NetworkConnectionToClient sender = null)
        {
            if (!IsCasterConnection(sender)) return;
            // Changes only the casting flag. No charges are spent and no effects play.
            isCasting = c;
        }

        [Command(requiresAuthority = false)]
        public void CmdSetCastDataTime(NetworkConnectionToClient sender = null)
        {
            if (!IsCasterConnection(sender)) return;
            // Does the timing part of SetCastData without spending charges or setting isCasting.
            lastCastTime = NetworkTime.time;
            regenerationStartTime = 0;
            lastPerSecondChargeTime = Time.time;
        }
        #endregion

        #region Spell UI

        // Mirror hands a host's own client its RPCs after the server's update, not within the cast
        protected void AfterServerUpdate(Action send)
        {
            // Defers the send to the end of the current frame through a coroutine, so this
            // component's GameObject must be active.
            StartCoroutine(AfterEndOfFrame(send));
        }

        private static IEnumerator AfterEndOfFrame(Action send)
        {
            // Waits until the frame's updates and rendering have run before calling the action.
            yield return new WaitForEndOfFrame();
            send();
        }

        public virtual void PopulateChargesUI()
        {
            // Secret spells stay off the display, and the call is skipped when no UIManager
            // instance exists.
            if (!isSecret)
                UIManager.Instance?.uiGame.uiPlayer.PopulateChargesUI(this);
        }

        public virtual void ClearChargesUI()
        {
            // Mirrors PopulateChargesUI, so a secret spell is never added to the display or
            // removed from it.
            if (!isSecret)
                UIManager.Instance?.uiGame.uiPlayer.ClearChargesUI(this);
        }
        #endregion

        // Wand Modifiers

        public void SetChargeCostUpdateIntervalOverride(float interval)
        {
            // Takes effect on the next casting Update. ResetChargeCostUpdateIntervalOverride
            // returns to the SpellData value.
            chargeCostUpdateIntervalOverride = interval;
        }

        public void ResetChargeCostUpdateIntervalOverride()
        {
            chargeCostUpdateIntervalOverride = null;
        }


        // Linked spell system
        [HideInInspector] public bool OverrideSecret = false;

        /// <summary>
        /// Holds at most one linked spell. Its charges feed the linked totals and its state feeds
        /// CurrentSpellColor.
        /// </summary>
        private Spell linkedSpell = null;
        public void AddLinkedSpell(Spell _linkedSpell)
        {
            // Null and repeated links are ignored.
            if (_linkedSpell == null)
            {
                return;
            }

            if (linkedSpell == _linkedSpell)
            {
                return;
            }

            // Linking a different spell first drops the old one. The link is one-way, and the
            // other spell is not changed.
            if (linkedSpell != null)
            {
                RemoveLinkedSpell();
            }

            linkedSpell = _linkedSpell;
        }

        public void RemoveLinkedSpell()
        {
            // Clears the link, so the linked totals fall back to this spell's own values.
            if (linkedSpell != null)
            {
                linkedSpell = null;
            }
        }
    }   
}
