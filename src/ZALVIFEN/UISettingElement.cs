/*
 * Base for persisted settings: a value of type T is loaded once, shown, saved on each change and
 * announced through OnSettingChanged. Subclasses choose the storage in Load and Save and how the
 * value is shown in ApplyValue and UpdateValueLabel. Every public read or write calls EnsureLoaded
 * first, so a value set or read before Awake works on the stored value rather than on default(T).
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ZALVIFEN
{
    // One persisted setting of the settings menu: loads its value by key, shows it, saves it and tells listeners when it changes.
    public abstract class UISettingElement<T> : MonoBehaviour
    {
        [Header("Setting")]
        [SerializeField]
        protected string settingKey;

        [Header("References")]
        [SerializeField]
        protected TMP_Text valueLabel;
        [SerializeField]
        protected Selectable propertySelectable;

        /// <summary>
        /// Fires only from SetValue, and only when the value really changes.
        /// </summary>
        public UnityEvent<T> OnSettingChanged = new UnityEvent<T>();

        protected T currentValue;
        protected bool _interactable = true;
        protected bool _isSelected;

        private bool _isLoaded;

        public Selectable PropertySelectable => propertySelectable;

        protected virtual void Awake()
        {
            EnsureLoaded();
            // Shows the loaded value once the component wakes, whether or not it was already read
            // earlier.
            ApplyValue(currentValue);
        }

        public abstract T GetDefaultValue();

        public abstract void Load();

        public virtual void Save()
        {
        }

        public T GetValue()
        {
            EnsureLoaded();
            return currentValue;
        }

        public void SetValue(T value)
        {
            EnsureLoaded();
            // Setting the current value again does not apply, save or notify anything.
            if (EqualityComparer<T>.Default.Equals(currentValue, value))
            {
                return;
            }

            currentValue = value;
            ApplyValue(value);
            Save();
            OnSettingChanged.Invoke(value);
        }

        /// <summary>
        /// Unlike SetValue, this always applies and saves, even for an equal value, but never
        /// invokes OnSettingChanged.
        /// </summary>
        public void SetValueNoNotify(T value)
        {
            EnsureLoaded();
            currentValue = value;
            ApplyValue(value);
            Save();
        }

        protected virtual void ApplyValue(T value)
        {
            UpdateValueLabel(value);
        }

        protected virtual void UpdateValueLabel(T value)
        {
            if (valueLabel != null)
            {
                // A null value shows an empty label; anything else shows its ToString text.
                valueLabel.text = value != null ? value.ToString() : string.Empty;
            }
        }

        public virtual void SetInteractable(bool isInteractable)
        {
            _interactable = isInteractable;
            if (propertySelectable != null)
            {
                propertySelectable.interactable = isInteractable;
            }
        }

        public virtual void SetSelected(bool isSelected)
        {
            _isSelected = isSelected;
        }

        // Settings read before their panel was first shown (Awake not yet run) still get the stored value.
        private void EnsureLoaded()
        {
            if (_isLoaded)
            {
                return;
            }

            _isLoaded = true;
            Load();
        }
    }
}
