/*
 * Shows a gamepad prompt only when the owner asks for it through SetInputVisibility and the input
 * manager reports gamepad mode. Enabling the component and input mode change events both re-run
 * the same Refresh. Each time the prompt is shown, the icon receives the gamepad mapping of the
 * configured target.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // The gamepad prompt of an action on a menu element (e.g. hold to delete a save); shown only when wanted and a gamepad is in use.
    public class UIControllerButton : MonoBehaviour
    {
        [SerializeField] private UIInputIcon inputIcon;
        [SerializeField] private InputTarget inputTarget = InputTarget.UIClear;
        [SerializeField] private GameObject visual;

        /// <summary>
        /// Holds what the owner last asked for; each refresh combines it with the current input
        /// mode.
        /// </summary>
        private bool _isWanted;

        private void OnEnable()
        {
            UIManager.OnInputModeChangedAction += OnInputModeChanged;
            Refresh();
        }

        private void OnDisable()
        {
            UIManager.OnInputModeChangedAction -= OnInputModeChanged;
        }

        public void SetInputVisibility(bool isVisible)
        {
            _isWanted = isVisible;
            Refresh();
        }

        private void OnInputModeChanged(InputMode inputMode)
        {
            Refresh();
        }

        private void Refresh()
        {
            InputManager inputManager = InputManager.Instance;
            bool onGamepad = inputManager != null && inputManager.InputMode == InputMode.Gamepad;
            bool show = _isWanted && onGamepad;

            // The separate visual root is toggled when it is set; otherwise the icon's own object
            // is toggled.
            GameObject target = visual != null ? visual : (inputIcon != null ? inputIcon.gameObject : null);
            if (target != null)
            {
                target.SetActive(show);
            }

            if (show && inputIcon != null)
            {
                // The mapping is looked up only when shown. inputManager cannot be null here,
                // because show requires gamepad mode from it.
                inputIcon.SetInput(inputManager.GetInputMappingByTarget(inputTarget), InputMode.Gamepad);
            }
        }
    }
}
