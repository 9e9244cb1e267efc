/*
 * Builds one element per option around a circle and, while the wheel is open, turns the look input
 * into a pointer whose angle picks a segment. Gamepad input sets the pointer directly from the
 * stick, scaled to pointerRadius. Mouse input adds up the deltas and clamps the total to that same
 * radius. Hover changes highlight elements and raise the hover and unhover callbacks with segment
 * numbers, while selectAction receives option indices, which are the segment minus one. Elements
 * are rebuilt whenever the option count changes. Opening and closing reset the hover to the
 * centre, and closing without cancelling reports the hovered option.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZALVIFEN
{
    // A radial menu: options laid out on a circle, one hovered by pointing the look input at it, picked on release or submit.
    // Segments are numbered from 1 (option 0); segment 0 is the centre, where nothing is hovered.
    public class UISelectionWheel : MonoBehaviour
    {
        [Serializable]
        public class OptionData
        {
            public string optionName;
            public Sprite optionIcon;
            public Color color;
            public Color highlightColor;
            public Material optionMaterial;

            public OptionData(string optionName, Sprite optionIcon, Color color, Color highlightColor, Material optionMaterial)
            {
                this.optionName = optionName;
                this.optionIcon = optionIcon;
                this.color = color;
                this.highlightColor = highlightColor;
                this.optionMaterial = optionMaterial;
            }
        }

        [Header("References")]
        [SerializeField] private UIFader wheelFader;
        [SerializeField] private UISelectionWheelElement elementPrefab;
        [SerializeField] private RectTransform elementParent;
        [SerializeField] private UIInputIcon selectInputIcon;

        [Header("Layout")]
        [SerializeField] private float elementRadius = 150f;

        [Header("Selection")]
        [SerializeField] private bool selectEnabled = true;
        [Tooltip("Share of the pointer radius around the centre where no option is hovered.")]
        [SerializeField, Range(0f, 1f)] private float deadZone = 0.35f;
        [SerializeField] private float pointerRadius = 100f;
        [SerializeField] private float mouseSensitivity = 1f;

        /// <summary>
        /// Receives the option index, starting at 0.
        /// </summary>
        public Action<int> selectAction;
        /// <summary>
        /// This and the unhover callback receive segment numbers, starting at 1, not option
        /// indices.
        /// </summary>
        public Action<int> hoverOptionAction;
        public Action<int> unhoverOptionAction;

        private readonly List<UISelectionWheelElement> _elements = new List<UISelectionWheelElement>();
        /// <summary>
        /// An array copy of the list, refreshed on each rebuild and exposed through WheelElements.
        /// </summary>
        private UISelectionWheelElement[] _elementArray = new UISelectionWheelElement[0];
        private InputMapping _selectInput;
        /// <summary>
        /// In mouse mode this position persists across frames; it is reset each time the wheel
        /// opens.
        /// </summary>
        private Vector2 _pointer;
        private int _hoveredSegment;

        public bool SelectEnabled
        {
            get => selectEnabled;
            set => selectEnabled = value;
        }

        public bool WheelIsActive { get; private set; }

        public UISelectionWheelElement[] WheelElements => _elementArray;

        /// <summary>
        /// Is -1 while the centre is hovered.
        /// </summary>
        public int SelectedOptionIndex => _hoveredSegment - 1;

        public void InitializeWheel(int optionCount, InputMapping selectInput)
        {
            _selectInput = selectInput;
            BuildElements(optionCount);
            RefreshInputIcon();
        }

        public void UpdateWheel(int optionCount, InputMapping selectInput)
        {
            _selectInput = selectInput;
            // A count change rebuilds the elements; the same count keeps the existing elements and
            // their contents.
            if (optionCount != _elements.Count)
            {
                BuildElements(optionCount);
            }
            RefreshInputIcon();
        }

        public void LoadOptions(OptionData[] options)
        {
            if (options == null)
            {
                return;
            }

            if (options.Length != _elements.Count)
            {
                BuildElements(options.Length);
            }

            for (int i = 0; i < options.Length; i++)
            {
                OptionData option = options[i];
                // A null entry leaves its element as it is, which after a rebuild is a fresh
                // prefab copy.
                if (option == null)
                {
                    continue;
                }
                _elements[i].Initialize(null, option.optionName, option.optionIcon, option.color, option.highlightColor, option.optionMaterial);
            }
        }

        public void ExternalOpenWheel()
        {
            if (WheelIsActive)
            {
                return;
            }

            WheelIsActive = true;
            // Resetting the pointer makes the wheel open with nothing hovered, and earlier mouse
            // motion does not carry over.
            _pointer = Vector2.zero;
            SetHoveredSegment(0);
            RefreshInputIcon();

            if (wheelFader != null)
            {
                wheelFader.FadeIn();
            }
            else
            {
                gameObject.SetActive(true);
            }
        }

        // Closes the wheel; unless cancelled, the hovered option is picked.
        public void EndWheelSelect(bool cancel = false)
        {
            if (!WheelIsActive)
            {
                return;
            }

            if (!cancel)
            {
                // The selection is taken before the hover reset below, because after the reset
                // SelectedOptionIndex is -1.
                TryInvokeCurrentSelection(false);
            }

            SetHoveredSegment(0);
            WheelIsActive = false;

            if (wheelFader != null)
            {
                wheelFader.FadeOut();
            }
        }

        public bool TryInvokeCurrentSelection(bool playSelectAnim)
        {
            if (!WheelIsActive || !selectEnabled)
            {
                return false;
            }

            int optionIndex = SelectedOptionIndex;
            // A centre hover (-1) or an index outside the elements returns false without calling
            // selectAction.
            if (optionIndex < 0 || optionIndex >= _elements.Count)
            {
                return false;
            }

            if (playSelectAnim)
            {
                PlayOptionSelectAnim(_hoveredSegment);
            }

            selectAction?.Invoke(optionIndex);
            return true;
        }

        public void PlayOptionSelectAnim(int segment)
        {
            int optionIndex = segment - 1;
            if (optionIndex >= 0 && optionIndex < _elements.Count)
            {
                _elements[optionIndex].PlaySelectAnim();
            }
        }

        private void Update()
        {
            // Pointer tracking stops while selection is disabled or the wheel has no elements;
            // GetSegment also relies on a count above zero.
            if (!WheelIsActive || !selectEnabled || _elements.Count == 0)
            {
                return;
            }

            InputManager inputManager = InputManager.Instance;
            InputAction look = inputManager != null ? inputManager.LookAction : null;
            if (look == null)
            {
                return;
            }

            Vector2 input = look.ReadValue<Vector2>();
            if (inputManager.InputMode == InputMode.Gamepad)
            {
                // A stick at (0.6, 0.8) with radius 100 places the pointer at (60, 80). Releasing
                // the stick returns the pointer to the centre.
                _pointer = Vector2.ClampMagnitude(input, 1f) * pointerRadius;
            }
            else
            {
                // A pointer at (90, 0) plus a delta of (20, 0) is clamped to (100, 0).
                _pointer = Vector2.ClampMagnitude(_pointer + input * mouseSensitivity, pointerRadius);
            }

            SetHoveredSegment(GetSegment(_pointer));
        }

        private int GetSegment(Vector2 pointer)
        {
            // With the defaults, any pointer shorter than 35 units hovers nothing.
            if (pointer.magnitude < pointerRadius * deadZone)
            {
                return 0;
            }

            float segmentAngle = 360f / _elements.Count;
            // Atan2(x, y) measures the angle clockwise from straight up. This matches
            // BuildElements, which places element i at the sine and cosine of its angle, so option
            // 0 sits at the top.
            float angle = Mathf.Atan2(pointer.x, pointer.y) * Mathf.Rad2Deg;
            if (angle < 0f)
            {
                angle += 360f;
            }

            // Adding 0.5 centres each segment on its element. With 4 options, each segment is 90
            // degrees: an angle of 50 gives floor(0.56 + 0.5) = 1, which is option 1 and segment
            // 2. An angle of 350 gives 4, which wraps to option 0.
            int optionIndex = Mathf.FloorToInt(angle / segmentAngle + 0.5f) % _elements.Count;
            return optionIndex + 1;
        }

        private void SetHoveredSegment(int segment)
        {
            if (segment == _hoveredSegment)
            {
                return;
            }

            int previous = _hoveredSegment;
            _hoveredSegment = segment;

            if (previous > 0)
            {
                // The previous index is bounds-checked before its element is unhighlighted. The
                // unhover callback still fires whether or not that element exists.
                if (previous - 1 < _elements.Count)
                {
                    _elements[previous - 1].SetHighlighted(false);
                }
                unhoverOptionAction?.Invoke(previous);
            }

            if (segment > 0)
            {
                // Segments from GetSegment are always between 1 and the element count, so no check
                // is made here.
                _elements[segment - 1].SetHighlighted(true);
                hoverOptionAction?.Invoke(segment);
            }
        }

        private void BuildElements(int optionCount)
        {
            // The hover is cleared before the elements are destroyed, so the old element is
            // unhighlighted and unhover is raised while it still exists.
            SetHoveredSegment(0);

            foreach (UISelectionWheelElement element in _elements)
            {
                if (element != null)
                {
                    Destroy(element.gameObject);
                }
            }
            _elements.Clear();

            Transform parent = elementParent != null ? elementParent : transform;
            // Without a prefab, no elements are created, and Update then does nothing.
            for (int i = 0; i < optionCount && elementPrefab != null; i++)
            {
                UISelectionWheelElement element = Instantiate(elementPrefab, parent);
                float angle = i * (360f / optionCount) * Mathf.Deg2Rad;
                // With 4 options and radius 150, element 1 is at 90 degrees, giving (150, 0), to
                // the right of the centre.
                element.transform.localPosition = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), 0f) * elementRadius;
                element.gameObject.SetActive(true);
                _elements.Add(element);
            }

            _elementArray = _elements.ToArray();
        }

        private void RefreshInputIcon()
        {
            if (selectInputIcon != null && _selectInput != null && InputManager.Instance != null)
            {
                selectInputIcon.SetInput(_selectInput, InputManager.Instance.InputMode);
            }
        }
    }
}
