using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    // The end-of-demo screen shown after the demo's last night.
    public class UIDemoScreen : MonoBehaviour
    {
        [SerializeField] private UIFader uiFader;
        [SerializeField] private Button closeButton;

        public bool IsOpen { get; private set; }

        private void Awake()
        {
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(Close);
            }
        }

        public void Open()
        {
            IsOpen = true;
            uiFader.FadeIn();
            InputManager.Instance?.AddToInputFocusStack(this);

            if (closeButton != null)
            {
                UIManager.Focus(closeButton.gameObject);
            }
        }

        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            IsOpen = false;
            uiFader.FadeOut();
            InputManager.Instance?.RemoveFromInputFocusStack(this);
        }
    }
}
