/*
 * Shows one selection-wheel option: Initialize sets its label, icon, fill material and two fill
 * colours, and SetHighlighted swaps the fill between those colours. PlaySelectAnim enlarges the
 * element at once, and Update then eases it back to normal size. Because the stored colours and
 * highlight flag are applied together in RefreshColor, the order of the two setup calls does not
 * matter.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    // One option of a selection wheel: its label, icon and colour, highlighted while hovered.
    // The data argument is what the option stands for (e.g. a spell); the element only shows it.
    public class UISelectionWheelElement : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private TMP_Text label;
        [SerializeField] private Image icon;
        /// <summary>
        /// Tints this image to show the highlight state, and it takes the option's material when
        /// one is given.
        /// </summary>
        [SerializeField] private Image fill;

        [Header("Select Animation")]
        [SerializeField] private float selectAnimDuration = 0.2f;
        [SerializeField] private float selectAnimScale = 1.2f;

        private Color _color = Color.white;
        private Color _highlightColor = Color.white;
        /// <summary>
        /// Seconds left of the select animation; zero or less means Update does nothing.
        /// </summary>
        private float _selectAnimTimeLeft;

        private bool _isHighlighted;

        public void Initialize(object data, string optionName, Sprite optionIcon, Color color, Color highlightColor, Material optionMaterial)
        {
            _color = color;
            _highlightColor = highlightColor;

            if (label != null)
            {
                label.text = optionName;
            }

            if (icon != null)
            {
                icon.sprite = optionIcon;
                // A null sprite hides the icon object, so options without an icon show no empty
                // image.
                icon.gameObject.SetActive(optionIcon != null);
            }

            // A null material leaves the fill's current material in place.
            if (fill != null && optionMaterial != null)
            {
                fill.material = optionMaterial;
            }

            RefreshColor();
        }

        public void SetHighlighted(bool isHighlighted)
        {
            _isHighlighted = isHighlighted;
            RefreshColor();
        }

        public void PlaySelectAnim()
        {
            _selectAnimTimeLeft = selectAnimDuration;
            // Jumps straight to the enlarged scale; Update then shrinks it back over
            // selectAnimDuration.
            transform.localScale = Vector3.one * selectAnimScale;
        }

        private void Update()
        {
            if (_selectAnimTimeLeft <= 0f)
            {
                return;
            }

            // Unscaled time lets the animation finish even while Time.timeScale is zero.
            _selectAnimTimeLeft -= Time.unscaledDeltaTime;
            // With duration 0.2 and 0.15 left, t = 1 - 0.75 = 0.25, giving scale Lerp(1.2, 1,
            // 0.25) = 1.15; a zero duration gives t = 1 and snaps to size 1.
            float t = selectAnimDuration > 0f ? 1f - Mathf.Clamp01(_selectAnimTimeLeft / selectAnimDuration) : 1f;
            transform.localScale = Vector3.one * Mathf.Lerp(selectAnimScale, 1f, t);
        }

        private void RefreshColor()
        {
            if (fill != null)
            {
                fill.color = _isHighlighted ? _highlightColor : _color;
            }
        }
    }
}
