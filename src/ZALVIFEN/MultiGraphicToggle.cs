using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    // A toggle that shows one set of graphics when on and another when off.
    public class MultiGraphicToggle : Toggle
    {
        [Header("Graphics")]
        [SerializeField]
        private Graphic[] onGraphics = new Graphic[0];
        [SerializeField]
        private Graphic[] offGraphics = new Graphic[0];

        private void Awake()
        {
            // Applies the current isOn at once so the graphics match before the first change
            // event.
            onValueChanged.AddListener(OnToggled);
            ExternalUpdate();
        }

        private void OnToggled(bool isOnNow)
        {
            ExternalUpdate();
        }

        // Refreshes the graphics after isOn was set without notification.
        public void ExternalUpdate()
        {
            SetGraphicsEnabled(onGraphics, isOn);
            SetGraphicsEnabled(offGraphics, !isOn);
        }

        private static void SetGraphicsEnabled(Graphic[] graphics, bool isEnabled)
        {
            // A null array or null entries are skipped, so unassigned slots are allowed.
            if (graphics == null)
            {
                return;
            }

            foreach (Graphic graphic in graphics)
            {
                if (graphic != null)
                {
                    graphic.enabled = isEnabled;
                }
            }
        }
    }
}
