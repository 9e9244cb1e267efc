/*
 * Binds a Unity slider to an integer setting stored in PlayerPrefs under settingKey. When the key
 * is empty or missing, the setting falls back to defaultValue. Slider moves are rounded and passed
 * to SetValue. ApplyValue writes values back to the slider without notifying, so that path does
 * not trigger OnSliderChanged again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    // A whole-number setting on a slider (volumes, sensitivity, field of view, brightness).
    public class UICustomSlider : UISettingElement<int>
    {
        [SerializeField]
        private Slider slider;
        [SerializeField]
        private int defaultValue = 100;

        public override int GetDefaultValue()
        {
            return defaultValue;
        }

        protected override void Awake()
        {
            slider.onValueChanged.AddListener(OnSliderChanged);

            base.Awake();
        }

        private void OnDestroy()
        {
            slider.onValueChanged.RemoveListener(OnSliderChanged);
        }

        private void OnSliderChanged(float value)
        {
            // The slider reports floats, so a value of 42.6 is stored as 43.
            SetValue(Mathf.RoundToInt(value));
        }

        public override void Load()
        {
            // With an empty key, the setting always starts at the default, and Save below writes
            // nothing.
            currentValue = string.IsNullOrEmpty(settingKey) ? defaultValue : PlayerPrefs.GetInt(settingKey, defaultValue);
        }

        public override void Save()
        {
            base.Save();
            if (!string.IsNullOrEmpty(settingKey))
            {
                PlayerPrefs.SetInt(settingKey, currentValue);
            }
        }

        protected override void ApplyValue(int value)
        {
            base.ApplyValue(value);
            if (slider != null)
            {
                // Setting the slider without notification keeps this write from calling
                // OnSliderChanged and SetValue again.
                slider.SetValueWithoutNotify(value);
            }
        }

        public override void SetInteractable(bool isInteractable)
        {
            base.SetInteractable(isInteractable);
            slider.interactable = isInteractable;
        }
    }
}
