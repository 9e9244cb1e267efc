namespace ZALVIFEN {
    using System;
    using System.Collections.Generic;
    using FMOD.Studio;
    using FMODUnity;
    using Mirror;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using ZALVIFEN.Debugging;

    /// <summary>
    /// A wand spell that holds a set of inner spells, chosen from a selection wheel or by spoken or
    /// typed words. The server runs the cast and the delay; the owning client runs the wheel and
    /// the word matching.
    /// </summary>
    public class VoiceSpell : Spell {
        [Header("Settings")]
        [SerializeField]
        private Spell[] spells;

        [SerializeField]
        private float castDelayDuration = 0.5f;

        [Header("FX")]
        [SerializeField]
        private MeshRenderer activeEffectRenderer;

        [SerializeField]
        private Material activeEffectMaterial;

        [SerializeField]
        private Material inactiveEffectMaterial;

        [Header("Select Wheel")]
        [SerializeField]
        private EventReference wheelOpenEvent;
        [SerializeField]
        private EventReference wheelSelectLoopEvent;

        #region Event Stuff

        /// <summary>
        /// Sorted and ordered spells based off the <see cref="VoiceManager"/>.VOICE_COMMANDS keys AND visibility.
        /// </summary>
        List<Spell> sortedSpells = new();

        /// <summary>
        /// Maps <see cref="sortedSpells"/> indices to the corresponding indices in the actual spells array, note that <see cref="sortedSpells"/> is an excluded copy of the spells array.
        /// </summary>
        List<int> visibleSpellIndices = new();

        [SyncVar]
        private Spell currentSpell;
        public Spell NetworkcurrentSpell { get => currentSpell; set => currentSpell = value; }

        /// <summary>
        /// Stores <see cref="Spell"/>[] spells AND linked <see cref="VoiceSpell"/>[] spells EVEN IF the instance [this] is not actively held OR two <see cref="VoiceSpell"/>s exist in the inventory.    
        /// </summary>
        List<Spell> allSpells = new();

        /// <summary>
        /// Caches direct-input (PC) words as they arrive, allowing partial sequences to accumulate across multiple words (e.g. "bunny" + "hop"). Cleared on each voice result or after a successful cast.
        /// </summary>
        List<string> cachedWords = new();

        #endregion

        #region Networked Events

        /// <summary>
        /// Prevents UI hud spells from continuously usign voice results if the feature is on.
        /// </summary>
        bool clSpellUIActive = false;

        /// <summary>
        /// Suppresses duplicate charge-check and cast events when the direct-input keystroke system fires multiple times for the same spell match.
        /// </summary>
        bool hasMatched;

        #endregion

        #region Logic

        /// <summary>
        /// A running inner spell keeps the wrapper reported as casting.
        /// </summary>
        public override bool IsCasting => base.IsCasting || this.NetworkcurrentSpell != null && this.NetworkcurrentSpell.IsCasting;
        bool isLinkedWithSameTypeWand = false; // Cached as to not "recollect" all spells when we can just add/remove one's network identity
        Pawn pawn;
        PawnVoice localPawnVoice;
        bool castingDelay = false;
        float castDelayTimer = 0f;
        EventInstance wheelSelectLoopInstance;

        #endregion

        /// <summary>
        /// Inner spells share this wand's caster. CastChosenSpell initializes the chosen spell
        /// again before casting it.
        /// </summary>
        public override void Initialize(NetworkIdentity caster) {
            base.Initialize(caster);

            foreach (Spell spell in this.spells)
                spell.Initialize(caster);
        }

        public override void Update() {
            base.Update();

            // This runs only on the local caster while casting. It refreshes the wheel labels
            // every frame so charge and cooldown text stays current.
            if (this.NetworkcasterIdentity == null || !this.NetworkcasterIdentity.isLocalPlayer || !this.isCasting || !Service.Get(out UIManager uiManager))
                return;

            this.UpdateWheelState(uiManager);
        }

        void FixedUpdate() {
            // End the UI immediately when the player is, by whatever means, unable to cast the voice spell
            if (this.NetworkcasterIdentity != null && this.NetworkcasterIdentity.isLocalPlayer && this.clSpellUIActive && !this.CanCast()) {
                this.ClStopSpell();
                return;
            }

            if (!this.isServer) {
                return;
            }

            // If the caster becomes unable to cast, a pending delayed cast is dropped. The timer
            // is left as is, because CastChosenSpell sets it again before the next cast.
            if (!this.CanCast()) {
                this.castingDelay = false;
                return;
            }

            if (this.castingDelay) {
                this.castDelayTimer += Time.fixedDeltaTime;

                if (this.castDelayTimer >= this.castDelayDuration) {
                    // We've un-held the wand whilst waiting for the delay!
                    if (!this.isWandActive) {
                        this.NetworkcurrentSpell = null;
                        this.castingDelay = false;
                        this.NetworkisCasting = false;
                        StopPrimingAnimation();
                        return;
                    }

                    // Cast the currently selected spell when duration expires
                    if (this.NetworkcurrentSpell != null) {
                        if (this.NetworkcurrentSpell.CanCast()) {
                            this.NetworkcurrentSpell.CastSpell(); // Cast locally, not ClRpcCast which will cause a loop
                            this.castingDelay = false;

                            // Instant spells end at once. Other spells keep this wrapper's
                            // isCasting set, so IsCasting stays true while they run.
                            if (this.NetworkcurrentSpell.IsInstantCast) {
                                this.NetworkcurrentSpell.StopSpell();
                                this.NetworkisCasting = false; // The rain spell keeps casting so we exlcude it
                            }
                        }
                        else {
                            // The spell can become uncastable during the delay, for example when
                            // its charges are spent. The selection is then cleared instead of
                            // retried.
                            this.NetworkcurrentSpell = null;
                            this.NetworkisCasting = false;
                        }
                    }
                }
            }
        }

        #region Logic

        protected override void OnCasterIdentityChanged(NetworkIdentity oldCaster, NetworkIdentity newCaster) {
            base.OnCasterIdentityChanged(oldCaster, newCaster);

            // Until a pawn is set, CanCast returns false and CollectHeldSpells gathers nothing.
            this.pawn = newCaster != null ? newCaster.GetComponent<Pawn>() : null;

            // Only the local player's instance listens to voice input. Any other owner, or none,
            // detaches the handlers.
            if (newCaster != null && newCaster.isLocalPlayer)
                this.StartVoiceListening();
            else
                this.StopVoiceListening();
        }

        // When IsSameTypeWand is true:
        //  We combine the Spell instance of OnPickedWandsChanged with the already existing one of the VoiceSpell in the item slot
        //  If it's false:
        //  The call is good to go as usual with no problems
        public override void OnPickedUpWandsChanged() {
            if (this.pawn == null) return;
            // This uses Unity's overloaded null check, which is also true for a destroyed
            // component that is still referenced by the event.
            if (this == null || this.gameObject == null) return;

            base.OnPickedUpWandsChanged();
            this.CollectHeldSpells();
        }

        private void CollectHeldSpells() {
            this.allSpells.Clear();

            if (this.pawn == null) {
                Debug.LogWarning("[VoiceSpell] CollectHeldSpells - pawn is null");
                return;
            }

            // Check if we're holding another VoiceSpell wand (to combine with)
            var leftWand = this.pawn.PropInteractions.NetworkCurrentLeftHandNetworkProp;
            var rightWand = this.pawn.PropInteractions.NetworkCurrentRightHandNetworkProp;

            NetworkPuppetWandProp partnerWandProp = null;

            // Check left hand for another VoiceSpell
            if (leftWand != null) {
                var wandComponent = leftWand.GetComponent<NetworkPuppetWandProp>();

                if (wandComponent != null && wandComponent.Spell != null && wandComponent.Spell is VoiceSpell)
                    partnerWandProp = wandComponent;
            }

            NetworkPuppetWandProp partnerWandProp2 = null;

            // Check right hand for another VoiceSpell
            if (rightWand != null) {
                var wandComponent = rightWand.GetComponent<NetworkPuppetWandProp>();

                if (wandComponent != null && wandComponent.Spell != null && wandComponent.Spell is VoiceSpell)
                    partnerWandProp2 = wandComponent;
            }

            // If both hands have a VoiceSpell wand and the left one is this wand, skip collecting
            if (partnerWandProp != null && partnerWandProp2 != null && this.gameObject == partnerWandProp.gameObject)
                return;

            // Collect own spells
            if (this.spells != null)
                foreach (Spell spell in this.spells)
                    if (spell != null)
                        this.allSpells.Add(spell);

            // Collect and combine with first partner wand (if it exists and is different from this one)
            if (partnerWandProp != null && !partnerWandProp.IsSameTypeWand(this.netIdentity)) {
                var partnerVoiceSpell = partnerWandProp.Spell as VoiceSpell;

                if (partnerVoiceSpell != null && partnerVoiceSpell.spells != null)
                    foreach (Spell spell in partnerVoiceSpell.spells)
                        if (spell != null)
                            this.allSpells.Add(spell);
            }

            // Collect and combine with second partner wand (if it exists and is different from this one and the first partner)
            if (partnerWandProp2 != null && !partnerWandProp2.IsSameTypeWand(this.netIdentity)) {
                var partnerVoiceSpell = partnerWandProp2.Spell as VoiceSpell;

                if (partnerVoiceSpell != null && partnerVoiceSpell.spells != null)
                    foreach (Spell spell in partnerVoiceSpell.spells)
                        if (spell != null)
                            this.allSpells.Add(spell);
            }

            // Sort the combined spell list
            this.SortSpells();
        }

        private void SortSpells() {
            this.sortedSpells.Clear();

            if (this.allSpells == null || this.allSpells.Count == 0) return;

            // Add all valid spells to the sorted list
            foreach (Spell spell in this.allSpells)
                if (spell != null && !string.IsNullOrWhiteSpace(spell.VoiceCommandKey))
                    this.sortedSpells.Add(spell);

            // Sort by voice command length (longest first)
            // This creates a descending order with spell names of longer command lengths first
            this.sortedSpells.Sort((a, b) => {
                if (TryGetVoiceCommand(a.VoiceCommandKey, out string commandA) &&
                    TryGetVoiceCommand(b.VoiceCommandKey, out string commandB)) {
                    // These are the lengths of the joined command strings, spaces included, so
                    // "bunny hop" counts as 9.
                    int lengthA = commandA.Length;
                    int lengthB = commandB.Length;

                    // Primary sort: by length (descending - longest first)
                    int lengthComparison = lengthB.CompareTo(lengthA);

                    if (lengthComparison != 0)
                        return lengthComparison;

                    // For equal lengths this also yields 0. List<T>.Sort is unstable, so
                    // equal-length commands have no fixed relative order.
                    return commandB.Length.CompareTo(commandA.Length); // This should never happen but keeping it incase localization curveballs
                }
                else return 0;
            });
        }

        /// <summary>
        /// Command words, and so their lengths, depend on the language, so the order is rebuilt on
        /// a language change.
        /// </summary>
        private void OnLanguageChanged(SystemLanguage language)
            => this.SortSpells();

        private void CombineWithSameTypeWand(VoiceSpell partnerVoiceSpell) {
            if (partnerVoiceSpell == null || partnerVoiceSpell.spells == null) return;

            // Link each spell in our spells array with the corresponding spell in the partner's spells array
            // This assumes both arrays have the same order and corresponding spells
            for (int i = 0; i < this.spells.Length && i < partnerVoiceSpell.spells.Length; i++)
                if (this.spells[i] != null && partnerVoiceSpell.spells[i] != null)
                    this.spells[i].AddLinkedSpell(partnerVoiceSpell.spells[i]);

            this.isLinkedWithSameTypeWand = true;
        }

        private void UncombineSameTypeWand() {
            // Links are removed only if CombineWithSameTypeWand set them.
            if (!this.isLinkedWithSameTypeWand) return;

            foreach (Spell s in this.spells)
                s?.RemoveLinkedSpell();

            this.isLinkedWithSameTypeWand = false;
        }

        public override bool CanCast() {
            if (this.pawn == null) return false;
            if (this.pawn.SilencedLocks > 0) return false;
            if (this.pawn.InputLock > 0) return false;
            if (this.pawn.IsPolymorphed || this.pawn.Blackboard.IsRagdollMode) return false;

            // The controller state is checked only where the pawn is the local player. For any
            // other pawn, passing the lock checks is enough.
            if (this.pawn.isLocalPlayer) {
                // Feels shit to cast/unharm in these states to be honest
                if (this.pawn.ControllerStateMachine.CurrentState is not
                    // Standing states
                    ControllerStateMoveJump
                    // Lmao state for grabbed state
                    and not ControllerGrabbedState
                    // Puppet state
                    and not ControllerDrivingState)
                    return false;
            }

            return true;
        }

        [Server]
        public override void CastSpell() { // This means our wand is supposed to be held
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.VoiceSpell::CastSpell()' called when server was not active");
                return;
            }

            if (!this.CanCast())
                return;

            // Stop CURRENT spell if we wish to cast a different one
            if (this.NetworkcurrentSpell != null) { // I also call another stopspell for GameObject (not-Wand/PuppetWand) spells specifically (not grouped)
                // The running inner spell is stopped before base.CastSpell starts the new cast.
                this.NetworkcurrentSpell.StopSpell();
                this.NetworkcurrentSpell = null;
                this.castingDelay = false;
                this.NetworkisCasting = false;
            }

            base.CastSpell();
        }

        [Server]
        public override void StopSpell() {
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.VoiceSpell::StopSpell()' called when server was not active");
                return;
            }

            if (this.NetworkcurrentSpell != null) {
                this.NetworkcurrentSpell.StopSpell();
                this.NetworkcurrentSpell = null;
                this.castingDelay = false;
            }

            // So this spell would say it's casting furteh after CurrentSpell's being null (new check, it's not going to trigger this.NetworkisCasting = false watch for it)
            base.StopSpell();
        }

        public override void ClCastSpell() {
            if (!this.CanCast())
                return;

            // The priming pose starts locally at once, without waiting for the server's RPC.
            if (this.NetworkcasterIdentity != null && this.NetworkcasterIdentity.TryGetComponent<PawnView>(out PawnView _pv))
                _pv.StartPrimingAnimation(this.GetCastingHoldingHand());

            this.ClSetUpSpellUI();
        }

        public override void ClStopSpell() {
            if (this.NetworkcasterIdentity != null && this.NetworkcasterIdentity.TryGetComponent<PawnView>(out PawnView _pv))
                _pv.StopPrimingAnimation();

            this.ClCleanupSpellUI();
        }

        #endregion

        #region UI

        [TargetRpc]
        void TargetSetupSpellUI(NetworkConnectionToClient conn) => this.ClSetUpSpellUI();

        [TargetRpc]
        void TargetCleanupSpellUI(NetworkConnectionToClient conn) => this.ClCleanupSpellUI();

        private void ClSetUpSpellUI() {
            // If any service is missing, nothing is set up and clSpellUIActive stays false.
            if (!Service.Get<InputManager>(out var inputManager) || !Service.Get<UIManager>(out var uiManager) || !Service.Get<AudioManager>(out var audioManager))
                return;

            this.clSpellUIActive = true;
            uiManager.uiGame.uiSpellVoiceText.text = string.Empty;

            if (this.activeEffectRenderer != null)
                this.activeEffectRenderer.sharedMaterial = this.activeEffectMaterial;

            // On client-side (if statement)
            if (this.NetworkcasterIdentity != null && this.NetworkcasterIdentity.isLocalPlayer) {
                audioManager.PlayEvent(this.wheelOpenEvent, this.transform.position, parent: this.transform);

                // Input focus is taken only when wheel selection is enabled.
                if (uiManager.uiGame.uiSpellVoiceWheel.SelectEnabled)
                    inputManager.AddToInputFocusStack(this);

                // Fade in
                if (uiManager.uiGame.uiSpellVoiceFader != null) {
                    uiManager.uiGame.uiSpellVoiceFader.delay = 0;
                    uiManager.uiGame.uiSpellVoiceFader.FadeIn(false);
                }

                this.UpdateWheelOptions(inputManager, uiManager);

                if (uiManager.uiGame.uiSpellVoiceWheel != null)
                    uiManager.uiGame.uiSpellVoiceWheel.ExternalOpenWheel();

                uiManager.uiGame.uiPlayer.ShowChargesUI();

                // PC shortcuts
                inputManager.SubmitAction.performed -= this.OnSubmitPerformed;
                // Removing before adding keeps one subscription when the UI is set up more than
                // once.
                inputManager.SubmitAction.performed += this.OnSubmitPerformed;

                inputManager.UseAction.performed -= this.OnSubmitPerformed;
                inputManager.UseAction.performed += this.OnSubmitPerformed;

                // Any earlier loop instance is stopped and released before a new one is started,
                // so only one plays.
                if (this.wheelSelectLoopInstance.isValid()) {
                    this.wheelSelectLoopInstance.stop(STOP_MODE.IMMEDIATE);
                    this.wheelSelectLoopInstance.release();
                }

                this.wheelSelectLoopInstance = audioManager.PlayLoopingEvent(this.wheelSelectLoopEvent, this.transform.position, parent: this.transform);
            }

            // This runs for non-local callers as well, but UpdateWheelState does nothing unless
            // the wheel is active.
            this.UpdateWheelState(uiManager);
        }

        private void ClCleanupSpellUI() {
            if (!Service.Get<InputManager>(out var inputManager) || !Service.Get<UIManager>(out var uiManager))
                return;

            this.clSpellUIActive = false;

            if (this.activeEffectRenderer != null)
                this.activeEffectRenderer.sharedMaterial = this.inactiveEffectMaterial; // Lower emmisions!

            // Note that we don't invoke uiSpellVoiceWheel.OnSpellChangePressed

            if (this.wheelSelectLoopInstance.isValid()) {
                this.wheelSelectLoopInstance.stop(STOP_MODE.IMMEDIATE);
                this.wheelSelectLoopInstance.release();
            }

            inputManager.RemoveFromInputFocusStack(this);

            // PC shortcuts
            inputManager.SubmitAction.performed -= this.OnSubmitPerformed;
            inputManager.UseAction.performed -= this.OnSubmitPerformed;

            // Reset Fader
            if (uiManager.uiGame.uiSpellVoiceFader != null) {
                uiManager.uiGame.uiSpellVoiceFader.delay = 0;
                uiManager.uiGame.uiSpellVoiceFader.FadeOut(false);
            }

            // Reset the Element sheesh
            if (uiManager.uiGame.uiSpellVoiceWheel != null)
                uiManager.uiGame.uiSpellVoiceWheel.EndWheelSelect(true);

            // Reset input-based select action to prevent duplicate selections
            if (uiManager.uiGame.uiSpellVoiceWheel != null)
                uiManager.uiGame.uiSpellVoiceWheel.selectAction -= OnSpellNameSelected;
        }

        private void UpdateWheelOptions(InputManager inputManager, UIManager uiManager) {
            // With no sorted spells, the method returns before touching the wheel or
            // visibleSpellIndices.
            if (this.sortedSpells.Count == 0) return;

            UISelectionWheel spellWheel = uiManager.uiGame.uiSpellVoiceWheel;
            if (spellWheel == null) return;

            // Build visible spell indices
            this.visibleSpellIndices.Clear();
            for (int i = 0; i < this.sortedSpells.Count; i++) {
                // If we don't override the secret property in the debugging panel, and either the spell isn't a secret or the debug setting to show secret spells is on
                if (!this.sortedSpells[i].OverrideSecret && (!this.sortedSpells[i].IsSecret || (DebugManager.Instance != null && DebugManager.Instance.showSecretSpells)))
                    this.visibleSpellIndices.Add(i);
            }

            // Build options array from visible spells
            UISelectionWheel.OptionData[] dataArray = new UISelectionWheel.OptionData[this.visibleSpellIndices.Count];

            for (int i = 0; i < this.visibleSpellIndices.Count; i++) {
                int sortedIndex = this.visibleSpellIndices[i];
                Spell spell = this.sortedSpells[sortedIndex];
                string command;

                if (!TryGetVoiceCommand(spell.VoiceCommandKey, out command))
                    command = spell.SpellName;

                dataArray[i] = new UISelectionWheel.OptionData(
                    command, // Just the voice command
                    null, // No icon sprite
                    Color.white, // Default fill color
                    Color.white, // Default selected color
                    null // Default material
                );
            }

            // Update the wheel with current animation state
            spellWheel.UpdateWheel(dataArray.Length, inputManager.GetInputMappingByTarget(InputTarget.Fire));

            // Load the options
            spellWheel.LoadOptions(dataArray);

            // Remove any existing selection action we put in
            spellWheel.selectAction -= OnSpellNameSelected;

            // Set up the selection action
            spellWheel.selectAction += OnSpellNameSelected;
        }

        private void UpdateWheelState(UIManager uiManager) {
            UISelectionWheel spellWheel = uiManager.uiGame.uiSpellVoiceWheel;

            if (spellWheel == null) return;
            if (!spellWheel.WheelIsActive) return;
            if (this.sortedSpells == null || this.sortedSpells.Count == 0) return;
            if (this.visibleSpellIndices == null || this.visibleSpellIndices.Count == 0) return;

            // The loop stops at whichever is smaller, the wheel's element count or the visible
            // spell count.
            for (int i = 0; i < spellWheel.WheelElements.Length && i < this.visibleSpellIndices.Count; i++) {
                int sortedIndex = this.visibleSpellIndices[i];
                if (sortedIndex >= 0 && sortedIndex < this.sortedSpells.Count) {
                    Spell spell = this.sortedSpells[sortedIndex];
                    if (spell == null) continue;

                    // With the charges
                    string command;

                    if (TryGetVoiceCommand(spell.VoiceCommandKey, out string _command))
                        command = _command;
                    else
                        command = spell.SpellName;

                    string chargeCdStr = this.GetSpellChargeCdStr(spell);
                    if (chargeCdStr != string.Empty)
                        command += " " + chargeCdStr;

                    Color color = spell.CurrentSpellColor;
                    spellWheel.WheelElements[i].Initialize(spell, command, null, color, Color.white, null);
                }
            }
        }

        private string GetSpellChargeCdStr(Spell spell) {
            if (spell == null) return string.Empty;

            // The timer text appears only when the spell, or its linked spell, cannot cast and has
            // zero charges.
            if ((!spell.CanCast() && spell.CurrentCharges == 0) || (spell.LinkedSpell != null && !spell.LinkedSpell.CanCast() && spell.LinkedSpell.CurrentCharges == 0)) {
                // The cooldown here means the inpending chargeRegeneration of the spell if we had no charges left
                float cd = spell.RemainingChargeRegeneration;
                if (cd > 0f) {
                    // Under one second one decimal is shown; otherwise F0 rounds to whole seconds.
                    // 0.43 shows as "0.4s" and 3.7 as "4s".
                    string cdStr = cd < 1f ? $"{cd:F1}s" : $"{cd:F0}s"; // Keeps whole second intervals (no more floating point uncertainities)
                    // The closing alpha tag returns the following text to full opacity.
                    return $"<alpha=#{spell.RemainingCooldownAlpha * 100}>({cdStr})<alpha=#FF>";
                }
            }

            return string.Empty;
        }

        private void OnSpellNameSelected(int index) {
            // Get the spell from visibleSpellIndices
            if (index < 0 || index >= this.visibleSpellIndices.Count) return;

            int sortedIndex = this.visibleSpellIndices[index];
            if (sortedIndex >= 0 && sortedIndex < this.sortedSpells.Count) {
                Spell s = this.sortedSpells[sortedIndex];
                // Find the index in allSpells array
                int allSpellsIndex = this.allSpells.IndexOf(s);

                if (allSpellsIndex == -1) return;
                // Picking the spell that is already casting toggles it off instead of recasting.
                if (this.NetworkcurrentSpell == s && s.IsCasting)
                    CmdStopCurrentSpell();
                else CmdCastSpellByIndex(allSpellsIndex, false);
            }
        }

        #endregion

        private void OnDestroy() {
            if (this.wheelSelectLoopInstance.isValid()) {
                this.wheelSelectLoopInstance.stop(STOP_MODE.IMMEDIATE);
                this.wheelSelectLoopInstance.release();
            }

            // Stopping and unlinking are server work, so they run only while the server is active.
            if (this.isServer && NetworkServer.active) {
                // Stop spell if casting
                this.StopSpell();
                // Clean up linked spells
                this.UncombineSameTypeWand();
            }

            // Clean up UI block

            if (this.NetworkcasterIdentity != null && this.NetworkcasterIdentity.isLocalPlayer
                && this.spells != null && Service.Get<UIManager>(out var uiManager)) {
                // Clear charges UI for all spells
                foreach (Spell s in this.spells)
                    if (s != null) uiManager.uiGame.uiPlayer.ClearChargesUI(s);

                // Remove select action to prevent memory leaks
                if (uiManager.uiGame.uiSpellVoiceWheel != null)
                    uiManager.uiGame.uiSpellVoiceWheel.selectAction -= OnSpellNameSelected;

                // Unsubscribe from voice events
                if (this.localPawnVoice != null) {
                    this.localPawnVoice.OnVoiceWord -= this.OnVoiceWord;
                    this.localPawnVoice.OnVoiceResult -= this.OnVoiceResult;

                    if (UIManager.Instance?.uiChat != null)
                        UIManager.Instance.uiChat.OnMessageSendVoice -= this.OnVoiceResult;

                    this.localPawnVoice = null;
                }
            }
        }

        private void OnSubmitPerformed(InputAction.CallbackContext context) {
            // The action fires on press only; a zero value on release is ignored.
            if (context.ReadValue<float>() > 0f)
                if (Service.Get(out UIManager uiManager))
                    uiManager.uiGame.uiSpellVoiceWheel.TryInvokeCurrentSelection(true);
        }

        /// <summary>
        /// Any client may call this without authority over the object. The index is bounds-checked
        /// against the server's allSpells before use.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdCastSpellByIndex(int index, bool voiceCasted) {
            // Cancel casting motion if chosen spell to fire is different than the one already firing
            if (this.NetworkcurrentSpell != null) { // I also call another stopspell for GameObject (not-Wand/PuppetWand) spells specifically (not grouped)
                this.NetworkcurrentSpell.StopSpell();
                this.NetworkcurrentSpell = null;
                this.castingDelay = false;
                this.NetworkisCasting = false;
            }

            if (index >= 0 && index < this.allSpells.Count) // Make sure the index points at a collected spell
                this.CastChosenSpell(index, voiceCasted);

            // Turn off the priming animation if we fail casting the chosen spell
            if (this.NetworkcurrentSpell == null)
                this.StopPrimingAnimation();
        }

        [Command(requiresAuthority = false)]
        void CmdStopCurrentSpell() {
            if (this.NetworkcurrentSpell != null) {
                this.NetworkcurrentSpell.StopSpell();
                this.NetworkcurrentSpell = null;
                this.castingDelay = false;
                this.NetworkisCasting = false;
                this.StopPrimingAnimation();
            }
        }

        private bool TryGetVoiceSpell(string input, out int index) {
            // Iterate through the same order as the UI wheel (sortedSpells)
            if (this.sortedSpells != null) {
            // Try to cast first spell by comparing against with the user input
            for (int i = 0; i < this.sortedSpells.Count; i++) {
                Spell spell = this.sortedSpells[i];

                // Handle Multiple words for spells (potentially islagnd (their languagaes), anticyclone (two words), broadcast (two words))
                if (!string.IsNullOrEmpty(spell.VoiceCommandKey)
                    && Service.Get<VoiceManager>(out VoiceManager vm)
                    && vm.TryGetVoiceCommand(spell.VoiceCommandKey, out string[] words)) {
                    // Follow words in correct sequence to prevent the CINAR, CARIN, RICAN bug

                    // Find each word independantly (rather than what a spell's spellName reads in it's entirety!)
                    int previousIndex = -1;
                    bool sequenceFound = true;

                    foreach (string word in words) {
                        // Each command word is searched for only after the end of the previous
                        // match, so the words must appear in order. For ["bunny","hop"] and input
                        // "hop bunny hop", "bunny" is found at 4, the search resumes at 9, and
                        // "hop" is found at 10, so it matches; "hop bunny" does not. The
                        // comparison is ordinal, so it is case-sensitive. It also matches inside
                        // longer words, so "hop" is found in "shopping".
                        int currentIndex = input.IndexOf(word, previousIndex + 1, StringComparison.Ordinal);

                        if (currentIndex == -1) {
                            sequenceFound = false;
                            break;
                        }

                        // This points at the last character of the matched word, and the next
                        // search starts one past it. For "bunny" at 4, the result is 4 + 5 - 1 =
                        // 8.
                        previousIndex = currentIndex + word.Length - 1;
                    }

                    if (sequenceFound) {
                        index = i;
                        return true;
                    }
                }
            }
            }

            index = -1;
            return false;
        }
        // Same matching, also reports whether the matched spell is the one currently casting
        private bool TryGetVoiceSpell(string input, out int index, out bool isCurrentlyCasting) {
            if (this.TryGetVoiceSpell(input, out index)) {
                // index refers to sortedSpells, not allSpells.
                Spell spell = this.sortedSpells[index];
                // Check if this spell is currently casting
                isCurrentlyCasting = (this.NetworkcurrentSpell == spell) && spell.IsCasting;
                return true;
            }

            isCurrentlyCasting = false;
            index = -1;
            return false;
        }

        private bool TryGetVoiceCommand(string key, out string command) {
            if (Service.Get(out VoiceManager vm) && vm.TryGetVoiceCommand(key, out var words)) {
                // Words are joined with single spaces. On failure, callers rely on the return
                // value, not on the placeholder text.
                command = string.Join(" ", words);
                return true;
            }

            command = "Null";
            return false;
        }

        [Server]
        void CastChosenSpell(int index, bool voiceCasted) {
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.VoiceSpell::CastChosenSpell(System.Int32,System.Boolean)' called when server was not active");
                return;
            }

            if (this.NetworkcasterIdentity == null)
                return;

            if (index < 0 || index >= this.allSpells.Count)
                return;

            // Cast the chosen spell BUT CHECK FOR IF IT'S IN CAST COOLDOWN OR NO CHARGES
            Spell spellToTrigger = this.allSpells[index];

            if (spellToTrigger == null)
                return;

            // Check if the spell can be cast before casting
            if (!spellToTrigger.CanCast()) {
                // Check if linked spell can be cast instead
                if (spellToTrigger.LinkedSpell != null && spellToTrigger.LinkedSpell.CanCast())
                    spellToTrigger = spellToTrigger.LinkedSpell;
                else if (this.NetworkcasterIdentity != null) {
                    // Spell can't be cast, send negative feedback to client
                    TargetOnCastFailed(this.NetworkcasterIdentity.connectionToClient, index, voiceCasted);
                    return;
                }
                else
                    // No caster identity, just return silently
                    return;
            }

            // Every setup step is skipped only when the chosen entry is this VoiceSpell itself. In
            // that case only the charge data updates.
            if (spellToTrigger != this) {
                this.NetworkcurrentSpell = spellToTrigger;
                this.NetworkcurrentSpell.Initialize(this.NetworkcasterIdentity);

                // Set delay duration on local machine
                this.castDelayTimer = voiceCasted ? this.castDelayDuration : 0f;
                this.castingDelay = true;
                this.NetworkisCasting = true;

                // Release the wand holding animation
                this.NetworkcurrentSpell.PlayCastingAnimation(this.castDelayTimer);

                // The holding *glow* for special core inlaid wands
                this.NetworkcurrentSpell.StartCastingLoopAnimation();
            }
            // else, we're casting the same wand, it'll just update the charge data

            // Turn off priming animation
            this.StopPrimingAnimation();

            if (this.NetworkcasterIdentity != null) {
                // The owning client's wheel closes after any successful pick, including the
                // same-wand case.
                TargetCleanupSpellUI(this.NetworkcasterIdentity.connectionToClient);

                TargetOnCastSpell(this.NetworkcasterIdentity.connectionToClient, index, voiceCasted);
            }
        }

        [TargetRpc]
        private void TargetOnCastFailed(NetworkConnection target, int index, bool wasVoiceCast) {
            // This runs on the owning client and reads that client's allSpells with the server's
            // index.
            if (index < 0 || index >= this.allSpells.Count) return;

            Spell s = this.allSpells[index];
            if (s == null) return; // Not yet intialized, not in array, and ofc wont throw index error

            if (!Service.Get<UIManager>(out var uiManager)) return;

            if (this.TryGetVoiceCommand(s.VoiceCommandKey, out string voiceInfo)) { // To preserve the (n) multiple charges text
                string displayText = voiceInfo; // The voice command

                string chargeCdStr = this.GetSpellChargeCdStr(s);
                if (chargeCdStr != string.Empty)
                    displayText += " " + chargeCdStr;

                uiManager.uiGame.uiSpellVoiceText.color = s.UnavailableColor;
                uiManager.uiGame.uiSpellVoiceText.text = displayText;
                uiManager.uiGame.uiSpellVoiceFader.FadeOut(true, 1f);
            }
        }

        [TargetRpc]
        private void TargetOnCastSpell(NetworkConnection target, int index, bool wasVoiceCast) {
            // Only voice casts show the green confirmation text, because wheel picks already show
            // their choice.
            if (!wasVoiceCast)
                return;

            if (index < 0 || index >= this.allSpells.Count) return; // If there's no spell to cast wtf are we doing?
            Spell s = this.allSpells[index];
            if (s == null) return; // Not yet intialized, not in array, and ofc wont throw index error

            if (!Service.Get<UIManager>(out var uiManager)) return;

            if (this.TryGetVoiceCommand(s.VoiceCommandKey, out string voiceInfo)) {
                uiManager.uiGame.uiSpellVoiceText.color = Color.green;
                uiManager.uiGame.uiSpellVoiceText.text = voiceInfo;
                uiManager.uiGame.uiSpellVoiceFader.FadeOut(true, 1f);
            }
        }

        #region Voice

        private void OnVoiceResult(string input) {
            // Only allow voice-activation with key-hold (prev-impl setting)
            if (UIManager.Instance != null && UIManager.Instance.uiSettings.OnlyVoiceCastHold && !this.clSpellUIActive)
                return;

            // The same destroyed-object check applies because this handler can outlive the
            // component. It clears the cache and the guard so no partial sequence survives.
            if (this == null || !this.isWandActive || string.IsNullOrEmpty(input)) {
                this.cachedWords.Clear();
                this.hasMatched = false;
                return;
            }

            // hasMatched is set when OnVoiceWord has already acted on the partial words. The final
            // result for the same utterance is then ignored, so one utterance casts only once.
            if (!this.hasMatched && !string.IsNullOrEmpty(input) && this.TryGetVoiceSpell(input, out int index, out bool isCurrentlyCasting)) {
                // Cast / Stop the spell locally, server applies its magic, and mirror/network gets sent to all client's
                // Cast the spell (works for both new casts and stops)
                Spell s = this.sortedSpells[index];

                if (isCurrentlyCasting) { // Spell is currently casting-> stop it
                    CmdStopCurrentSpell();
                }
                else {
                    // The wheel and the matcher work in sortedSpells order, but the server command
                    // takes an allSpells index. The server reads its own allSpells, so the index
                    // only names the same spell when both sides collected their spells in the same
                    // order.
                    int allSpellsIndex = this.allSpells.IndexOf(s);
                    if (allSpellsIndex != -1) {
                        // We found a match, break if the command index is cached/invalid (-1)
                        CmdCastSpellByIndex(allSpellsIndex, true);
                    }
                }
            }

            // Clear the cached words regardless of match outcome to prevent duplicate casting
            this.cachedWords.Clear();
            // Reset hasMatched guard for the next OnVoiceResult call
            this.hasMatched = false;
        }

        private void OnVoiceWord(string input) {
            // Only allow voice-activation with key-hold (prev-impl setting)
            if (UIManager.Instance != null && UIManager.Instance.uiSettings.OnlyVoiceCastHold && !this.clSpellUIActive)
                return;

            // Unlike OnVoiceResult, this returns without touching the cache.
            if (this == null || !this.isWandActive || string.IsNullOrEmpty(input))
                return;

            if (!this.CanCast())
                return;

            if (this.localPawnVoice == null) {
                Debug.LogWarning($"[VoiceSpell] localPawnVoice is null.");
                return;
            }

            Debug.Log($"[VoiceSpell] OnDirectVoiceInput received: '{input}'");

            // Cache the incoming word so sequences can span multiple words
            this.cachedWords.Add(input);

            // Build the combined phrase from all cached words
            string combinedInput = string.Join(" ", this.cachedWords);

            if (this.TryGetVoiceSpell(combinedInput, out int index, out bool isCurrentlyCasting)) {
                if (Service.Get(out VoiceManager vm) && vm.TryGetVoiceCommand(this.sortedSpells[index].VoiceCommandKey, out string[] words)) {
                    // Remove the matched command's words from the cache (latest occurrence first)
                    foreach (string word in words)
                        for (int i = this.cachedWords.Count - 1; i >= 0; i--)
                            if (string.Equals(this.cachedWords[i], word, StringComparison.Ordinal)) {
                                this.cachedWords.RemoveAt(i);
                                break;
                            }

                    // Cast / Stop the spell locally, server applies its magic, and mirror/network gets sent to all client's
                    // We found a match, break if the command index is cached/invalid (-1)
                    int allSpellsIndex = this.allSpells.IndexOf(this.sortedSpells[index]);

                    if (allSpellsIndex != -1) {
                        if (isCurrentlyCasting) { // Spell is currently casting-> stop it
                            this.hasMatched = true; // lil marker to signify we're casted a spell and discount the final result
                            CmdStopCurrentSpell();
                            return;
                        }

                        this.hasMatched = true; // lil marker to signify we're casted a spell and discount the final result
                        CmdCastSpellByIndex(allSpellsIndex, true);
                    }
                }
            }
        }

        #endregion

        #region Animating

        private void StartVoiceListening() {
            if (this.NetworkcasterIdentity == null || !this.NetworkcasterIdentity.isLocalPlayer) return;

            Pawn pawn = ((Component)this.NetworkcasterIdentity).GetComponent<Pawn>();
            if (pawn?.Voice == null) return;

            // Hook up to PawnVoice events for this player
            this.localPawnVoice = pawn.Voice;
            // Removing before adding keeps one handler if listening starts twice.
            this.localPawnVoice.OnVoiceWord -= this.OnVoiceWord; // still gotta +- cus i nested something that may trigger it twice
            this.localPawnVoice.OnVoiceWord += this.OnVoiceWord;
            this.localPawnVoice.OnVoiceResult -= this.OnVoiceResult;
            this.localPawnVoice.OnVoiceResult += this.OnVoiceResult;

            if (UIManager.Instance?.uiChat != null) {
                UIManager.Instance.uiChat.OnMessageSendVoice -= this.OnVoiceResult;
                UIManager.Instance.uiChat.OnMessageSendVoice += this.OnVoiceResult;
            }

            // Re-sorting on a language change is only hooked up for the local caster.
            if (Service.Get<VoiceManager>(out var vm)) {
                vm.OnLanguageChanged -= this.OnLanguageChanged;
                vm.OnLanguageChanged += this.OnLanguageChanged;
            }
        }

        private void StopVoiceListening() {
            if (this.localPawnVoice != null) {
                this.localPawnVoice.OnVoiceWord -= this.OnVoiceWord;
                this.localPawnVoice.OnVoiceResult -= this.OnVoiceResult;

                if (UIManager.Instance?.uiChat != null)
                    UIManager.Instance.uiChat.OnMessageSendVoice -= this.OnVoiceResult;

                if (Service.Get<VoiceManager>(out var vm))
                    vm.OnLanguageChanged -= this.OnLanguageChanged;

                this.localPawnVoice = null;
            }
        }

        public override void PopulateChargesUI() {
            foreach (Spell s in this.spells)
                s.PopulateChargesUI();
        }

        public override void ClearChargesUI() {
            foreach (Spell s in this.spells)
                s.ClearChargesUI();
        }

        /// <summary>
        /// The wrapper opts out of casting animations; the chosen inner spell plays them in
        /// CastChosenSpell.
        /// </summary>
        public override bool ShouldTriggerCastingAnimations()
            => false;

        #endregion

        [Server]
        /// <summary>
        /// Called when the wand is being held, this is -not- <see cref="Spell.IsActive"/>
        /// </summary>
        public override void SetWandHeld(bool active) {
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.VoiceSpell::SetWandHeld(System.Boolean)' called when server was not active");
                return;
            }

            base.SetWandHeld(active);

            // Propagate held state to all spells inside the VoiceSpell
            foreach (Spell s in this.spells)
                s.SetWandHeld(active);

            // If the wand is put down, then stop the spell and priming animation, we're fiddling with buggy behaviour on the client when they release
            if (this.NetworkcurrentSpell != null && this.isServer) {
                this.NetworkcurrentSpell.StopSpell();
                this.NetworkcurrentSpell = null;
                this.castingDelay = false;
                this.NetworkisCasting = false; // Since we're out of the loop
            }

            if (!active)
                this.StopPrimingAnimation();
        }

        #region RPCs

        [Server]
        public virtual void StartPrimingAnimation() {
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.VoiceSpell::StartPrimingAnimation()' called when server was not active");
                return;
            }

            if (!this.isServer) return;
            if (this.NetworkcasterIdentity == null) return;

            // The priming pose is sent to every client with the hand holding the wand.
            this.RpcStartPrimingAnimation(this.GetCastingHoldingHand());
        }

        [Server]
        public virtual void StopPrimingAnimation() {
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.VoiceSpell::StopPrimingAnimation()' called when server was not active");
                return;
            }

            if (!this.isServer) return;
            if (this.NetworkcasterIdentity == null) return;

            this.RpcStopPrimingAnimation();
        }

        // Our PawnView and Instances are not to be networked, as such, RPCs are used to run them locally
        // Animations should always be ran in the view! They are too complex to be server to client networked without a LOT of per-frame bandwidth consumption.

        [ClientRpc]
        protected virtual void RpcStartPrimingAnimation(HandSide hand) {
            if (this.NetworkcasterIdentity != null && this.NetworkcasterIdentity.TryGetComponent<PawnView>(out PawnView _pv))
                _pv.StartPrimingAnimation(hand);
        }

        [ClientRpc]
        protected virtual void RpcStopPrimingAnimation() {
            if (this.NetworkcasterIdentity != null && this.NetworkcasterIdentity.TryGetComponent<PawnView>(out PawnView _pv))
                _pv.StopPrimingAnimation();
        }

        #endregion
    }
}
