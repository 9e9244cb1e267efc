// Stand-in for Unity's Slider (UnityEngine.UI, Unity UI package).
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField]
        private float m_MinValue;

        [SerializeField]
        private float m_MaxValue = 1f;

        [SerializeField]
        private bool m_WholeNumbers;

        [SerializeField]
        protected float m_Value;

        [SerializeField]
        private SliderEvent m_OnValueChanged = new SliderEvent();

        public float minValue
        {
            get { return m_MinValue; }
            set { m_MinValue = value; Set(m_Value, true); }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set { m_MaxValue = value; Set(m_Value, true); }
        }

        public bool wholeNumbers
        {
            get { return m_WholeNumbers; }
            set { m_WholeNumbers = value; Set(m_Value, true); }
        }

        public virtual float value
        {
            get { return m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; }
            set { Set(value, true); }
        }

        public SliderEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public virtual void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        /// <summary>
        /// In this stub this only clamps the value, stores it and may raise onValueChanged. Unity's
        /// Slider also moves its fill and handle rects here, and this stub has neither.
        /// </summary>
        protected virtual void Set(float input, bool sendCallback = true)
        {
            float clamped = ClampValue(input);
            if (m_Value == clamped)
            {
                return;
            }

            m_Value = clamped;
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(clamped);
            }
        }

        private float ClampValue(float input)
        {
            float low = Mathf.Min(m_MinValue, m_MaxValue);
            float high = Mathf.Max(m_MinValue, m_MaxValue);
            float clamped = Mathf.Clamp(input, low, high);
            return m_WholeNumbers ? Mathf.Round(clamped) : clamped;
        }
    }
}
