/*
 * Opens and closes a faded credits panel from two buttons and tracks IsOpen for outside callers.
 * Opening moves UI focus to the close button, so a gamepad can leave the panel.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    // The credits panel of the settings menu.
    public class UICredits : MonoBehaviour
    {
        [SerializeField] private UIFader fader;
        [SerializeField] private Button openButton;
        [SerializeField] private Button closeButton;

        public bool IsOpen { get; private set; }

        private void Awake()
        {
            if (openButton != null)
            {
                openButton.onClick.AddListener(Open);
            }
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(Close);
            }
        }

        private void Open()
        {
            IsOpen = true;
            if (fader != null)
            {
                fader.FadeIn();
            }
            if (closeButton != null)
            {
                UIManager.Focus(closeButton.gameObject);
            }
        }

        public void Close()
        {
            // Closing an already closed panel does nothing, so outside callers can call Close
            // whenever the settings menu shuts.
            if (!IsOpen)
            {
                return;
            }

            IsOpen = false;
            if (fader != null)
            {
                fader.FadeOut();
            }
        }
    }
}
