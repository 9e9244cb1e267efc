/*
 * Mirrors one pawn's inventory onto a fixed set of slot views and shows an entry for each active
 * effect. Authority callbacks switch which inventory is watched. Start unbinds the old inventory,
 * subscribes to the new one's update event and redraws. Stop clears the binding and the effects
 * only when the stopping pawn owns the watched inventory. Inventory changes and effect updates
 * call Show, which fades the bar in and restarts the hide timer. Update counts that timer down
 * only while auto hide is on.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    // The inventory bar of the viewed pawn: an icon per slot, the main hand slot marked, and the active item effects.
    // With auto hide on, it fades out a while after the inventory last changed.
    public class UIInventory : MonoBehaviour
    {
        [Serializable]
        public class SlotView
        {
            public Image icon;
            /// <summary>
            /// Active only on the slot that matches the inventory's main hand slot.
            /// </summary>
            public GameObject selectedMarker;
        }

        [Serializable]
        public class EffectView
        {
            public EffectType effectType;
            public GameObject root;
            public TMP_Text valueText;
        }

        [Header("References")]
        [SerializeField] private UIFader fader;
        [SerializeField] private SlotView[] slots = new SlotView[0];
        [SerializeField] private EffectView[] effects = new EffectView[0];

        [Header("Auto Hide")]
        [SerializeField] private float autoHideDelay = 3f;

        /// <summary>
        /// Holds one value per effect type; a later update for the same type replaces the earlier
        /// value.
        /// </summary>
        private readonly Dictionary<EffectType, float> _activeEffects = new Dictionary<EffectType, float>();
        private PawnInventory _inventory;
        private bool _autoHide;
        private float _hideTimer;

        public void OnStartPawnAuthorityChanged(Pawn pawn)
        {
            // Unbinding first stops the previous inventory's event from reaching this view.
            Unbind();

            _inventory = pawn != null ? pawn.Inventory : null;
            if (_inventory != null)
            {
                _inventory.OnInventoryUpdated += OnInventoryUpdated;
            }

            Show();
            Refresh();
        }

        public void OnStopPawnAuthorityChanged(Pawn pawn)
        {
            // A null pawn always clears the view. A stop from a pawn whose inventory is not the
            // watched one is ignored, so the current binding stays.
            if (pawn != null && pawn.Inventory != _inventory)
            {
                return;
            }

            Unbind();
            _activeEffects.Clear();
            Refresh();
        }

        public void UpdateEffect(EffectType effectType, float value)
        {
            _activeEffects[effectType] = value;
            RefreshEffects();
            // RemoveEffect does not call Show, so removing an effect does not bring a hidden bar
            // back.
            Show();
        }

        public void RemoveEffect(EffectType effectType)
        {
            if (_activeEffects.Remove(effectType))
            {
                RefreshEffects();
            }
        }

        public void SetAutoHide(bool autoHide)
        {
            _autoHide = autoHide;
            Show();
        }

        private void OnInventoryUpdated()
        {
            Refresh();
            Show();
        }

        private void Update()
        {
            // Nothing happens while auto hide is off or the timer has already run out; only Show
            // sets the timer again.
            if (!_autoHide || _hideTimer <= 0f)
            {
                return;
            }

            _hideTimer -= Time.deltaTime;
            // The fade out fires once, when the timer crosses zero. The timer then stays at or
            // below zero, so later frames return early.
            if (_hideTimer <= 0f && fader != null)
            {
                fader.FadeOut();
            }
        }

        private void Show()
        {
            // With the default 3 seconds, every change restarts the countdown, and the bar fades 3
            // seconds after the most recent change.
            _hideTimer = autoHideDelay;
            if (fader != null)
            {
                fader.FadeIn();
            }
        }

        private void Unbind()
        {
            if (_inventory != null)
            {
                _inventory.OnInventoryUpdated -= OnInventoryUpdated;
            }
            _inventory = null;
        }

        private void Refresh()
        {
            for (int i = 0; i < slots.Length; i++)
            {
                SlotView slot = slots[i];
                if (slot == null)
                {
                    continue;
                }

                NetworkPuppetProp prop = null;
                // Slots past the item count show as empty. With no inventory, every slot is empty
                // and unmarked.
                if (_inventory != null && i < _inventory.Items.Count)
                {
                    prop = _inventory.Items[i].PropInstance;
                }

                // A slot whose item has no prop or no item data gets a null icon, and its image is
                // then disabled rather than left blank.
                Sprite icon = prop != null && prop.ItemData != null ? prop.ItemData.icon : null;
                if (slot.icon != null)
                {
                    slot.icon.sprite = icon;
                    slot.icon.enabled = icon != null;
                }

                if (slot.selectedMarker != null)
                {
                    slot.selectedMarker.SetActive(_inventory != null && _inventory.CurrentMainHandSlot == i);
                }
            }

            RefreshEffects();
        }

        private void RefreshEffects()
        {
            foreach (EffectView effect in effects)
            {
                if (effect == null)
                {
                    continue;
                }

                // An effect entry is shown only while its type is in the dictionary, and its text
                // is updated only then.
                bool isActive = _activeEffects.TryGetValue(effect.effectType, out float value);
                if (effect.root != null)
                {
                    effect.root.SetActive(isActive);
                }

                if (isActive && effect.valueText != null)
                {
                    effect.valueText.text = FormatEffect(effect.effectType, value);
                }
            }
        }

        private static string FormatEffect(EffectType effectType, float value)
        {
            switch (effectType)
            {
                case EffectType.CooldownReduction:
                    // Shown as a multiplier with up to two decimals: 0.5 gives "x0.5" and 1.25
                    // gives "x1.25".
                    return $"x{value:0.##}";
                case EffectType.DoubleJump:
                    // Rounded to a whole count, so 2.4 gives "+2".
                    return $"+{Mathf.RoundToInt(value)}";
                default:
                    // Up to two decimals with no trailing zeros, so 1.5 gives "1.5" and 3 gives
                    // "3".
                    return value.ToString("0.##");
            }
        }

        private void OnDestroy()
        {
            // Unsubscribing stops the inventory event from calling a destroyed view.
            Unbind();
        }
    }
}
