// Stand-in for Unity's EventSystem (UnityEngine.EventSystems, Unity UI package).
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static EventSystem _current;
        private GameObject _currentSelected;
        private bool _selecting;

        public static EventSystem current
        {
            get { return _current; }
            set { _current = value; }
        }

        public bool sendNavigationEvents { get; set; } = true;

        public GameObject currentSelectedGameObject => _currentSelected;

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested call made while a selection is in progress is dropped silently here. Unity
            // logs an error for it instead.
            if (_selecting || selected == _currentSelected)
            {
                return;
            }

            _selecting = true;
            GameObject previous = _currentSelected;
            ExecuteEvents.Execute(previous, pointer, ExecuteEvents.deselectHandler);
            _currentSelected = selected;
            ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            _selecting = false;
        }

        protected virtual void OnEnable()
        {
            if (_current == null)
            {
                _current = this;
            }
        }

        protected virtual void OnDisable()
        {
            if (_current == this)
            {
                _current = null;
            }
        }
    }
}
