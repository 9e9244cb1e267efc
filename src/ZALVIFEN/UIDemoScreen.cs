/*
 * Shows a faded end screen that holds input through the focus stack until its close button is
 * pressed. The _isOpen flag stops a second close from fading out or popping the stack again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    // The end-of-demo screen shown after the demo's last night.
    public class UIDemoScreen : MonoBehaviour
    {
        [SerializeField] private UIFader uiFader;
        [SerializeField] private Button closeButton;

        private bool _isOpen;

        private void Awake()
        {
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(Close);
            }
        }

        public void Open()
        {
            _isOpen = true;
            uiFader.FadeIn();
            InputManager.Instance?.AddToInputFocusStack(this);

            if (closeButton != null)
            {
                // Focusing the close button lets a gamepad dismiss the screen.
                UIManager.Focus(closeButton.gameObject);
            }
        }

        private void Close()
        {
            if (!_isOpen)
            {
                return;
            }

            _isOpen = false;
            uiFader.FadeOut();
            InputManager.Instance?.RemoveFromInputFocusStack(this);
        }
    }
}
