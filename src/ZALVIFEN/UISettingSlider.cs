/*
 * Binds a UI slider to a float setting kept in PlayerPrefs, using the slider's value at Awake as
 * the default. Slider moves go to SetValue. Applied values are pushed back without notify, so they
 * do not re-enter SetValue.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting;
using UnityEngine.UI;

namespace ZALVIFEN
{
    public class UISettingSlider : UISettingElement<float>
    {
        [SerializeField]
        private Slider slider;

        private float defaultValue;

        public override float GetDefaultValue()
        {
            return defaultValue;
        }

        protected override void Awake()
        {
            // The default is whatever the slider holds when Awake runs. It is read before the
            // listener is added and before base.Awake.
            defaultValue = slider.value;
            slider.onValueChanged.AddListener(SetValue);

            base.Awake();
        }

        private void OnDestroy()
        {
            slider.onValueChanged.RemoveListener(SetValue);
        }

        public override void Load()
        {
            // With no settingKey, PlayerPrefs is never read and the default is used.
            if (!string.IsNullOrEmpty(settingKey))
                currentValue = PlayerPrefs.GetFloat(settingKey, defaultValue);
            else
                currentValue = defaultValue;
        }

        public override void Save()
        {
            base.Save();
            PlayerPrefs.SetFloat(settingKey, currentValue);
        }

        protected override void ApplyValue(float value)
        {
            base.ApplyValue(value);
            slider.SetValueWithoutNotify(value);
        }

        public override void SetInteractable(bool isInteractable)
        {
            base.SetInteractable(isInteractable);
            slider.interactable = isInteractable;
        }
    }
}
