// Stand-in for TextMeshPro's TMP_Dropdown (TMPro): keeps its options and value; a submit opens its list (Show) until Hide.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable, ISubmitHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField]
            private string m_Text;

            public OptionData()
            {
            }

            public OptionData(string text)
            {
                m_Text = text;
            }

            public string text
            {
                get { return m_Text; }
                set { m_Text = value; }
            }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField]
        private List<OptionData> m_Options = new List<OptionData>();

        [SerializeField]
        private int m_Value;

        [SerializeField]
        private DropdownEvent m_OnValueChanged = new DropdownEvent();

        private bool _expanded;

        public List<OptionData> options
        {
            get { return m_Options; }
            set { m_Options = value ?? new List<OptionData>(); }
        }

        public int value
        {
            get { return m_Value; }
            set { SetValue(value, true); }
        }

        public DropdownEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public bool IsExpanded => _expanded;

        public void SetValueWithoutNotify(int input)
        {
            SetValue(input, false);
        }

        /// <summary>
        /// No caption text is refreshed here, unlike TextMeshPro, which updates the shown label
        /// whenever the value or options change.
        /// </summary>
        private void SetValue(int input, bool sendCallback)
        {
            int clamped = m_Options.Count == 0 ? 0 : Math.Clamp(input, 0, m_Options.Count - 1);
            if (m_Value == clamped)
            {
                return;
            }

            m_Value = clamped;
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(m_Value);
            }
        }

        public void AddOptions(List<OptionData> options)
        {
            m_Options.AddRange(options);
        }

        public void AddOptions(List<string> options)
        {
            foreach (string option in options)
            {
                m_Options.Add(new OptionData(option));
            }
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
        }

        /// <summary>
        /// This only sets a flag and builds or draws no item list, unlike TextMeshPro, which
        /// creates the list objects.
        /// </summary>
        public void Show()
        {
            if (IsActive() && IsInteractable())
            {
                _expanded = true;
            }
        }

        public void Hide()
        {
            _expanded = false;
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            Show();
        }
    }
}
