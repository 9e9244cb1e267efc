#region

using System;
using Mirror;
using UnityEngine;

#endregion

namespace ZALVIFEN
{
    /// <summary>
    ///     Puppet prop that can cast spells when held.
    /// </summary>
    public class NetworkPuppetWandProp : NetworkPuppetProp
    {
        /// <summary>
        /// Falls back to the prop's own transform in Awake, so WandTip is never null after that.
        /// </summary>
        [Header("Wand Settings")]
        [SerializeField]
        private Transform wandTip;

        [SerializeField]
        private Transform vfxTip;

        [SerializeField]
        protected Spell spell;

        /// <summary>
        ///     If true, the spell can be cast while the prop is held, regardless of if it was initially called on pickup or
        ///     first use.
        /// </summary>
        [SerializeField]
        private bool castWhileHeld;

        [NonSerialized]
        [SyncVar(hook = nameof(OnSpellCastingChanged))]
        private bool isCastingSpell;
        public bool NetworkisCastingSpell { get => isCastingSpell; set => isCastingSpell = value; }

        /// <summary>
        /// Copied from castWhileHeld once in Awake; later changes to the serialized field do not
        /// affect casting.
        /// </summary>
        private bool _castWhileHeld;

        public Transform WandTip => wandTip;
        public Transform VFXTip => vfxTip;
        public Spell Spell => spell;
        public override bool IsUsable => true;

        protected override void Awake()
        {
            base.Awake();

            if (wandTip == null) wandTip = transform;
            _castWhileHeld = castWhileHeld;

            // Both subscriptions are removed in OnDestroy; the UIManager one is static, so
            // skipping the removal would keep this destroyed prop referenced.
            UIManager.OnInputModeChangedAction += OnInputModeChanged;
            ClOnPropUsed += ClSetSpellCasting;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Only the active server stops the spell and clears the held marker; clients just
            // unsubscribe.
            if (isServer && NetworkServer.active && spell != null)
            {
                spell.StopSpell();
                spell.SetWandHeld(false);
            }

            UIManager.OnInputModeChangedAction -= OnInputModeChanged;
            ClOnPropUsed -= ClSetSpellCasting;
        }

        private void OnInputModeChanged(InputMode inputMode)
        {
        }

        protected override void OnPickedUp(PropStateData stateData)
        {
            base.OnPickedUp(stateData);

            if (stateData.Interactor != null)
            {
                // Bind spell to the interactor
                spell.Initialize(stateData.Interactor.netIdentity);

                if (isServer)
                    // Tell any other held wands that it has a wand in hand now
                    spell.SetWandHeld(true);

                // Removing before adding keeps exactly one subscription when the same interactor
                // picks the wand up again.
                stateData.Interactor.OnHandPropsChanged -= OnHandPropChanged;
                stateData.Interactor.OnHandPropsChanged += OnHandPropChanged;

                spell.OnPickedUpWandsChanged();
            }

            // Populate charges UI for the local player
            if (stateData.Interactor != null && stateData.Interactor.isLocalPlayer)
            {
                // Clear charges UI if there is any from a previous wand
                UIManager.Instance?.uiGame?.uiPlayer?.ClearAllChargesUI();
                spell.PopulateChargesUI();
            }
        }

        protected override void OnDropped(PropStateData stateData)
        {
            base.OnDropped(stateData);

            // Stop casting spell on client
            if (isClient)
            {
                ClSetSpellCasting(false);

                // Only the local player's client holds a voice spell's client-side cast, so only
                // it stops one.
                if (stateData.Interactor != null && stateData.Interactor.isLocalPlayer && spell is VoiceSpell voiceSpell) voiceSpell.ClStopSpell();
            }

            // Clear the wand in hand marker for other wands on server
            if (isServer)
            {
                spell.SetWandHeld(false);
                // Casting is stopped before Initialize(null) clears the caster binding. Once the
                // caster is cleared, SetSpellCasting(true) returns early until the wand is bound
                // again.
                SetSpellCasting(false);
                spell.Initialize(null);
            }

            if (stateData.Interactor != null)
            {
                stateData.Interactor.OnHandPropsChanged -= OnHandPropChanged;

                // Clear charges UI on client
                if (stateData.Interactor.isLocalPlayer) spell.ClearChargesUI();
            }
        }

        protected override void OnEnteredInventory(PropStateData stateData)
        {
            base.OnEnteredInventory(stateData);

            if (isClient)
                // Stop casting spell on client
                ClSetSpellCasting(false);

            if (isServer)
            {
                // Set Data
                spell.SetWandHeld(false);
                SetSpellCasting(false);
                spell.Initialize(null);
            }

            // Unsub from hand prop change events
            if (stateData.Interactor != null)
            {
                stateData.Interactor.OnHandPropsChanged -= OnHandPropChanged;

                // Clear charges UI on client
                if (stateData.Interactor.isLocalPlayer) spell.ClearChargesUI();
            }
        }

        protected override void OnExitedInventory(PropStateData stateData)
        {
            base.OnExitedInventory(stateData);

            if (isClient)
                // Stop casting spell on client
                ClSetSpellCasting(false);

            // This checks the prop's current state. The charges UI check further down uses the
            // incoming stateData.state instead.
            if (currentState.state == PropState.BeingHeld && stateData.Interactor != null)
            {
                spell.Initialize(stateData.Interactor.netIdentity);

                if (isServer)
                {
                    // Tell any other held wands that it has a wand in hand now
                    spell.SetWandHeld(true);
                    SetSpellCasting(false);
                }
            }
            else if (isServer)
            {
                // Clear spell initialization on server
                spell.Initialize(null);
            }

            if (stateData.Interactor != null && stateData.Interactor.isLocalPlayer && stateData.state == PropState.BeingHeld)
            {
                // Clear charges UI if there is any from a previous wand
                UIManager.Instance?.uiGame?.uiPlayer?.ClearAllChargesUI();
                spell.PopulateChargesUI();
            }
        }

        private void OnHandPropChanged(NetworkPuppetProp oldProp, NetworkPuppetProp newProp)
        {
            // If either the old or new prop is a wand, notify the spell of the change
            if (oldProp is NetworkPuppetWandProp || newProp is NetworkPuppetWandProp) spell.OnPickedUpWandsChanged();
        }

        public bool IsSameTypeWand(NetworkIdentity wandIdentity)
        {
            // Mirror gives every instance spawned from the same prefab the same assetId, so this
            // matches wands of one kind.
            return netIdentity.assetId == wandIdentity.assetId;
        }

        /// <summary>
        ///     Use event needs to twerk out a little bit to handle both input systems
        /// </summary>
        [Server]
        protected override void OnPropUsed(bool useInput)
        {
            // If _castWhileHeld is false, just return, unless it's a held spell and trigger has been released
            if (!_castWhileHeld && useInput == false) return;

            SetSpellCasting(useInput);
        }

        private void ClSetSpellCasting(bool useInput)
        {
            // Only client with authority can manipulate cast state
            if (spell.CasterIdentity == null || !spell.CasterIdentity.isLocalPlayer) return;

            if (useInput)
                spell.ClCastSpell();
            else
                spell.ClStopSpell();
        }

        [Server]
        public void SetSpellCasting(bool wantsToCast)
        {
            // Repeated calls with the same value do nothing, so a held trigger never casts twice.
            if (isCastingSpell == wantsToCast)
                return;

            if (wantsToCast)
            {
                // An unbound wand cannot cast.
                if (spell.CasterIdentity == null) return;
                // The flag is set only if the cast actually started. A refused cast leaves it
                // false, so the next press tries again.
                if (spell.CanCast())
                {
                    spell.CastSpell();
                    NetworkisCastingSpell = true;
                }
            }
            else
            {
                spell.StopSpell();

                NetworkisCastingSpell = false;
            }
        }

        private void OnSpellCastingChanged(bool oldValue, bool newValue)
        {
        }
    }
}
