/*
 * Binds a TMP dropdown to a string setting kept in PlayerPrefs under settingKey. Options are
 * supplied at runtime through PopulateOptions, which reselects the current value or falls back to
 * the first option. User picks reach SetValue as option text, and ApplyValue pushes values back
 * without raising the dropdown's change event. Selecting the dropdown's own object while its list
 * is open refocuses the setting's selectable at the end of the frame, and any input mode change
 * closes an open list.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Scripting;
using UnityEngine.UI;

namespace ZALVIFEN
{
    public class UISettingDropdownString : UISettingElement<string>, ISubmitHandler
    {
        [SerializeField]
        private TMP_Dropdown dropdown;
        [SerializeField]
        private string defaultValue;

        public override string GetDefaultValue()
        {
            return defaultValue;
        }

        protected override void Awake()
        {
            dropdown.onValueChanged.AddListener(OnDropdownChanged);

            base.Awake();

            // Reuses an EventTrigger already on the dropdown or adds one, then hooks its Select
            // event to OnHide.
            if (!dropdown.TryGetComponent<EventTrigger>(out var eventTrigger))
                eventTrigger = dropdown.gameObject.AddComponent<EventTrigger>();

            EventTrigger.Entry entry = new EventTrigger.Entry();
            entry.eventID = EventTriggerType.Select;
            entry.callback.AddListener((data) => { OnHide(); });
            eventTrigger.triggers.Add(entry);

            UIManager.OnInputModeChangedAction += OnInputModeChanged;
        }

        private void OnDestroy()
        {
            dropdown.onValueChanged.RemoveListener(OnDropdownChanged);
            UIManager.OnInputModeChangedAction -= OnInputModeChanged;
        }

        private void OnInputModeChanged(InputMode inputMode)
        {
            if (dropdown.IsExpanded)
                dropdown.Hide();
        }

        public void PopulateOptions(List<string> options)
        {
            if (dropdown == null)
                return;

            dropdown.ClearOptions();
            dropdown.AddOptions(options);

            // Keeps the stored value when it is among the new options; otherwise the first option
            // is applied, e.g. options A and B with stored value C applies A. An empty list leaves
            // the value untouched.
            int idx = options.IndexOf(currentValue);
            if (idx >= 0)
                dropdown.SetValueWithoutNotify(idx);
            else if (options.Count > 0)
                ApplyValue(options[0]);
        }

        private void OnDropdownChanged(int index)
        {
            // Out-of-range indexes are ignored. A valid one stores that option's text, so the
            // setting holds the label rather than the index.
            if (index >= 0 && index < dropdown.options.Count)
                SetValue(dropdown.options[index].text);
        }

        public override void Load()
        {
            currentValue = PlayerPrefs.GetString(settingKey, GetDefaultValue());
        }

        public override void Save()
        {
            base.Save();
            PlayerPrefs.SetString(settingKey, currentValue);
        }

        protected override void ApplyValue(string value)
        {
            base.ApplyValue(value);
            // Matches by exact option text; a value not in the list leaves the dropdown's
            // selection as it was.
            int idx = dropdown.options.FindIndex(o => o.text == value);
            if (idx >= 0) dropdown.SetValueWithoutNotify(idx);
        }

        protected override void UpdateValueLabel(string value)
        {
            if (valueLabel != null) valueLabel.text = value;
        }

        public void OnSubmit(BaseEventData eventData)
        {
            UIManager.Submit(dropdown);
        }

        public void OnHide()
        {
            // Acts only while the list is open; the refocus is deferred to the end of the frame in
            // Delay.
            if (!dropdown.IsExpanded) return;
            StartCoroutine(Delay());
        }

        private System.Collections.IEnumerator Delay()
        {
            yield return new WaitForEndOfFrame();

            UIManager.Focus(propertySelectable.gameObject);
        }

        public override void SetInteractable(bool isInteractable)
        {
            base.SetInteractable(isInteractable);
            dropdown.interactable = isInteractable;
        }
    }

}
