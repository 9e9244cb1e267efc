/*
 * Binds a toggle to a boolean setting kept in PlayerPrefs as 1 or 0. Toggle clicks go to SetValue.
 * Applied values are set without notify and then refreshed through ExternalUpdate. The label shows
 * plain On/Off text and, when a localised label is set, swaps between an enabled key and a
 * disabled key.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Scripting;
using UnityEngine.UI;

namespace ZALVIFEN
{
    public class UISettingToggle : UISettingElement<bool>, ISubmitHandler
    {
        [SerializeField]
        private MultiGraphicToggle toggle;

        [SerializeField]
        private bool defaultValue;

        [Header("Localisation")]
        [SerializeField]
        private LocalisedTMP localisedLabelText;
        [SerializeField]
        private string toggleEnabledKey;
        [SerializeField]
        private string toggleDisabledKey;

        private void OnValidate()
        {
            // In the editor, a change to defaultValue is mirrored onto the toggle so the scene
            // shows the default.
            if (toggle != null)
            {
                toggle.SetIsOnWithoutNotify(defaultValue);
                toggle.ExternalUpdate();
            }
        }

        public override bool GetDefaultValue()
        {
            return defaultValue;
        }

        protected override void Awake()
        {
            toggle.onValueChanged.AddListener(SetValue);

            base.Awake();
        }

        private void OnDestroy()
        {
            toggle.onValueChanged.RemoveListener(SetValue);
        }

        public override void Load()
        {
            // Only a stored 1 reads as true; any other stored integer, e.g. 2, reads as false.
            currentValue = PlayerPrefs.GetInt(settingKey, defaultValue ? 1 : 0) == 1;
        }

        public override void Save()
        {
            base.Save();
            PlayerPrefs.SetInt(settingKey, currentValue ? 1 : 0);
        }

        protected override void ApplyValue(bool value)
        {
            base.ApplyValue(value);
            // Setting without notify keeps the toggle from calling SetValue again. ExternalUpdate
            // is then called explicitly, as in OnValidate.
            toggle.SetIsOnWithoutNotify(value);
            toggle.ExternalUpdate();
        }

        protected override void UpdateValueLabel(bool value)
        {
            if (valueLabel != null)
                valueLabel.text = value ? "On" : "Off";

            if (localisedLabelText != null)
            {
                // The localised label switches between two keys rather than translating the On/Off
                // text.
                string key = (value ? toggleEnabledKey : toggleDisabledKey);
                localisedLabelText.SetKey(key);
            }
        }

        public void OnSubmit(BaseEventData eventData)
        {
            // Submit is forwarded to UIManager with the toggle as its target.
            UIManager.Submit(toggle);
        }

        public override void SetInteractable(bool isInteractable)
        {
            base.SetInteractable(isInteractable);
            toggle.interactable = isInteractable;
        }
    }
}
