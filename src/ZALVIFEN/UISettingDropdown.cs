/*
 * Connects a TMP_Dropdown to the generic setting base, storing the chosen option's index in
 * PlayerPrefs under settingKey. User picks arrive through onValueChanged, which calls SetValue.
 * Value pushes back to the dropdown use SetValueWithoutNotify, so they never fire that listener
 * again. Option lists can be rebuilt, for example after localisation, and the stored index is then
 * shown again.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ZALVIFEN
{
    // A setting chosen from a dropdown, stored as the index of the chosen option.
    public class UISettingDropdown : UISettingElement<int>, ISubmitHandler
    {
        [SerializeField]
        private TMP_Dropdown dropdown;
        [SerializeField]
        private int defaultValue;

        public override int GetDefaultValue()
        {
            return defaultValue;
        }

        protected override void Awake()
        {
            // The listener is added before base.Awake so it is present from the start;
            // base.Awake's ApplyValue sets the dropdown without notifying, so it does not echo
            // back into SetValue.
            dropdown.onValueChanged.AddListener(SetValue);

            base.Awake();
        }

        private void OnDestroy()
        {
            dropdown.onValueChanged.RemoveListener(SetValue);
        }

        public void PopulateOptions(List<string> options)
        {
            if (dropdown == null)
            {
                return;
            }

            // ClearOptions and AddOptions change the dropdown's shown selection, so the stored
            // index is applied again afterwards; an index past the new list leaves the dropdown
            // alone and blanks the label.
            dropdown.ClearOptions();
            dropdown.AddOptions(options);
            ApplyValue(GetValue());
        }

        // Option texts are localisation keys: shows each in the current language, keeping the choice.
        public void Localise(Translator translator, List<string> keys)
        {
            if (dropdown == null || translator == null || keys == null)
            {
                return;
            }

            List<string> translated = new List<string>(keys.Count);
            foreach (string key in keys)
            {
                translated.Add(translator.Translate(key));
            }

            PopulateOptions(translated);
        }

        // Shows an option without changing the stored setting (e.g. a mode another setting overrides).
        public void DisplayValue(int index)
        {
            // An out-of-range index leaves the dropdown unchanged but still sets the value label,
            // which then goes blank.
            if (dropdown != null && index >= 0 && index < dropdown.options.Count)
            {
                dropdown.SetValueWithoutNotify(index);
            }

            UpdateValueLabel(index);
        }

        public override void Load()
        {
            // Without a key nothing is read, and the value starts at defaultValue.
            currentValue = string.IsNullOrEmpty(settingKey) ? defaultValue : PlayerPrefs.GetInt(settingKey, defaultValue);
        }

        public override void Save()
        {
            base.Save();
            if (!string.IsNullOrEmpty(settingKey))
            {
                // Saving is skipped without a key, so such a dropdown keeps its value only for
                // this session.
                PlayerPrefs.SetInt(settingKey, currentValue);
            }
        }

        protected override void ApplyValue(int value)
        {
            if (dropdown != null && value >= 0 && value < dropdown.options.Count)
            {
                dropdown.SetValueWithoutNotify(value);
            }

            base.ApplyValue(value);
        }

        protected override void UpdateValueLabel(int value)
        {
            if (valueLabel == null)
            {
                return;
            }

            bool inRange = dropdown != null && value >= 0 && value < dropdown.options.Count;
            // With three options, index 2 shows the third option's text, while 3 or -1 shows an
            // empty label.
            valueLabel.text = inRange ? dropdown.options[value].text : string.Empty;
        }

        public void OnSubmit(BaseEventData eventData)
        {
            // Submit is passed to UIManager with the dropdown itself rather than this element.
            UIManager.Submit(dropdown);
        }

        public override void SetInteractable(bool isInteractable)
        {
            base.SetInteractable(isInteractable);
            // Unlike the base class, this uses dropdown without a null check, so the reference
            // must be set.
            dropdown.interactable = isInteractable;
        }
    }
}
