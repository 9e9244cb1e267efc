/*
 * Holds the parts of an input prompt and drives its hold-to-confirm fill bar.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;
using Unity.Collections;

namespace ZALVIFEN
{
    public class UIInputPrompt : MonoBehaviour
    {
        [SerializeField] public UIInputIcon InputIcon;
        [SerializeField] public CanvasGroup InputCanvasGroup;
        
        [SerializeField] public TMP_Text Text;
        [SerializeField] private Image _holdProgress;

        public void SetHoldProgress(float progress)
        {
            // Skips unchanged values. The bar is hidden at 0 or below: 0.5 fills it halfway and
            // shows it, while 0 hides it.
            if(_holdProgress.fillAmount == progress) { return; }

            _holdProgress.fillAmount = progress;
            _holdProgress.enabled = progress > 0f;
        }
    }
}
