/*
 * Gives a world-space menu button the behaviour of a selectable UI control. Select and deselect
 * events set a flag, and RefreshVisuals turns that flag and the interactable state into a scale on
 * the visual and a colour on the label. A submit event runs onClick only while the component is
 * active and interactable.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZALVIFEN
{
    // A button standing in the 3D main menu scene: grows while selected, clicked by submit.
    public class UIButton3D : Selectable, ISubmitHandler
    {
        [Header("Visuals")]
        [SerializeField] private Transform visual;
        [SerializeField] private TMP_Text label;
        /// <summary>
        /// Multiplier for the visual's local scale while highlighted: 1.1 makes it 10% larger, and
        /// any other state resets the scale to one.
        /// </summary>
        [SerializeField] private float selectedScale = 1.1f;
        [SerializeField] private Color normalColor = Color.white;
        [SerializeField] private Color selectedColor = Color.yellow;
        [SerializeField] private Color disabledColor = Color.gray;

        public Button.ButtonClickedEvent onClick = new Button.ButtonClickedEvent();

        private bool _isSelected;

        public void ToggleInteractable(bool isInteractable)
        {
            interactable = isInteractable;
            // Clearing the flag on disable means that a re-enabled button shows the normal look
            // until a new select event arrives.
            if (!isInteractable)
            {
                _isSelected = false;
            }
            RefreshVisuals();
        }

        public void OnSubmit(BaseEventData eventData)
        {
            Press();
        }

        private void Press()
        {
            // An inactive or non-interactable button ignores submits, so onClick never fires from
            // those states.
            if (!IsActive() || !IsInteractable())
            {
                return;
            }

            onClick.Invoke();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            _isSelected = true;
            RefreshVisuals();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            _isSelected = false;
            RefreshVisuals();
        }

        private void RefreshVisuals()
        {
            // A highlight needs both selection and interactability, so a selected but disabled
            // button keeps scale 1.
            bool highlighted = _isSelected && IsInteractable();

            if (visual != null)
            {
                visual.localScale = Vector3.one * (highlighted ? selectedScale : 1f);
            }

            if (label != null)
            {
                // The disabled colour takes priority over the selected colour, and the selected
                // colour over the normal one.
                label.color = !IsInteractable() ? disabledColor : highlighted ? selectedColor : normalColor;
            }
        }
    }
}
