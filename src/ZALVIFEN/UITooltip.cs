/*
 * Shows an interaction tooltip with up to three input prompts, then fades it in or out. Each
 * prompt has text, a colour and an input icon for an InputTarget. ShowTooltip stores the targets
 * and hold flags, and UpdateInputKey reads them to pick each icon's mapping, both at show time and
 * whenever the input mode changes. SetInteractHoldProgress fills only the prompts marked as held.
 * The default, grab and inventory-full strings are translated again on every language change and
 * exposed through read-only properties.
 */
using FMODUnity;
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    public class UITooltip : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private UIFader tooltipFader = null;

        [Header("Input Prompts")]
        [SerializeField] private UIInputPrompt inputPrompt = null;
        [SerializeField] private UIInputPrompt inputPrompt2 = null;
        [SerializeField] private UIInputPrompt inputPrompt3 = null;

        [SerializeField] private string defaultInteractKey = null;
        [SerializeField] private string defaultGrabKey  = null;
        [SerializeField] private string inventoryFullKey  = null;
        [SerializeField] public EventReference defaultInteractEvent;
        [SerializeField] public EventReference defaultHoverEvent;
        
        /// <summary>
        /// These defaults match ShowTooltip's parameter defaults.
        /// </summary>
        private InputTarget currentInputTarget = InputTarget.Interact;
        private InputTarget currentInputTarget2 = InputTarget.Fire;
        private InputTarget currentInputTarget3 = InputTarget.Use;
        
        private bool currentInputIsHeld = false;
        private bool currentInputIsHeld2 = false;
        private bool currentInputIsHeld3 = false;

        private string defaultInteractStr = null;
        private string defaultGrabStr = null;
        private string inventoryFullStr = null;
        
        public string DefaultInteractStr => defaultInteractStr;
        public string DefaultGrabStr => defaultGrabStr;
        public string InventoryFullStr => inventoryFullStr;

        private void Awake()
        {
            UIManager.OnInputModeChangedAction += UpdateInputKey;
            // Draws the icons for the current mode now, before any mode change arrives.
            UpdateInputKey(InputManager.Instance.InputMode);

            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged += OnLanguageChanged;
                OnLanguageChanged(localisationManager.CurrentTranslator);
            }

            // Starts inactive. The subscriptions above are plain C# events, so they keep firing
            // while the object is inactive.
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            UIManager.OnInputModeChangedAction -= UpdateInputKey;

            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged -= OnLanguageChanged;
            }
        }

        private void OnLanguageChanged(Translator translator)
        {
            defaultInteractStr = translator.Translate(defaultInteractKey);
            defaultGrabStr = translator.Translate(defaultGrabKey);
            inventoryFullStr = translator.Translate(inventoryFullKey);
        }

        /// <summary>
        /// The targets and hold flags are stored before UpdateInputKey so the icons use the new
        /// targets. The first prompt always shows. A disabled prompt turns red and hides its icon
        /// through alpha 0. All three hold bars reset to 0.
        /// </summary>
        public void ShowTooltip(
            string str,
            InputTarget inputTarget = InputTarget.Interact,
            bool interactEnabled = true,
            bool isHeld = false,
            
            string str2 = null,
            InputTarget inputTarget2 = InputTarget.Fire,
            bool interactEnabled2 = true,
            bool isHeld2 = false,
            
            string str3 = null,
            InputTarget inputTarget3 = InputTarget.Use,
            bool interactEnabled3 = true,
            bool isHeld3 = false)
        {
            currentInputTarget = inputTarget;
            currentInputTarget2 = inputTarget2;
            currentInputTarget3 = inputTarget3;
            
            currentInputIsHeld = isHeld;
            currentInputIsHeld2 = isHeld2;
            currentInputIsHeld3 = isHeld3;
            
            UpdateInputKey(InputManager.Instance.InputMode);
            
            // A null or empty string falls back to the translated default interact text, for
            // example when an interactable supplies no label.
            inputPrompt.Text.text = string.IsNullOrEmpty(str) ? defaultInteractStr : str;
            inputPrompt.Text.color = interactEnabled ? Color.white : Color.red;
            inputPrompt.InputCanvasGroup.alpha = interactEnabled ? 1f : 0f;
            inputPrompt.SetHoldProgress(0f);
            
            inputPrompt2.SetHoldProgress(0f);
            inputPrompt3.SetHoldProgress(0f);

            // Show and set up inputPrompt2
            bool hasPrompt2 = !string.IsNullOrEmpty(str2);
            // The second and third prompts are active only when their string is non-empty, so
            // passing null hides them.
            inputPrompt2.gameObject.SetActive(hasPrompt2);
            if (hasPrompt2)
            {
                inputPrompt2.Text.text = string.IsNullOrEmpty(str2) ? defaultInteractStr : str2;
                inputPrompt2.Text.color = interactEnabled2 ? Color.white : Color.red;
                inputPrompt2.InputCanvasGroup.alpha = interactEnabled2 ? 1f : 0f;
            }

            // Show and set up inputPrompt3
            bool hasPrompt3 = !string.IsNullOrEmpty(str3);
            inputPrompt3.gameObject.SetActive(hasPrompt3);
            if (hasPrompt3)
            {
                inputPrompt3.Text.text = string.IsNullOrEmpty(str3) ? defaultInteractStr : str3;
                inputPrompt3.Text.color = interactEnabled3 ? Color.white : Color.red;
                inputPrompt3.InputCanvasGroup.alpha = interactEnabled3 ? 1f : 0f;
            }

            tooltipFader.FadeIn();
        }

        /// <summary>
        /// Prompts that are not marked held keep the 0 that ShowTooltip set.
        /// </summary>
        public void SetInteractHoldProgress(float progress)
        {
            if (currentInputIsHeld)
            {
                inputPrompt.SetHoldProgress(progress);
            }
            if (currentInputIsHeld2)
            {
                inputPrompt2.SetHoldProgress(progress);
            }
            if (currentInputIsHeld3)
            {
                inputPrompt3.SetHoldProgress(progress);
            }
        }

        /// <summary>
        /// Only icons whose own object is active are refreshed. An inactive icon keeps its old
        /// mapping until a later call finds it active.
        /// </summary>
        private void UpdateInputKey(InputMode inputMode)
        {
            if (inputPrompt.InputIcon.gameObject.activeSelf)
            {
                InputMapping inputMap = InputManager.Instance.GetInputMappingByTarget(currentInputTarget);
                inputPrompt.InputIcon.SetInput(inputMap, inputMode);
            }
            
            if (inputPrompt2.InputIcon.gameObject.activeSelf)
            {
                InputMapping inputMap2 = InputManager.Instance.GetInputMappingByTarget(currentInputTarget2);
                inputPrompt2.InputIcon.SetInput(inputMap2, inputMode);
            }
            
            if (inputPrompt3.InputIcon.gameObject.activeSelf)
            {
                InputMapping inputMap3 = InputManager.Instance.GetInputMappingByTarget(currentInputTarget3);
                inputPrompt3.InputIcon.SetInput(inputMap3, inputMode);
            }
        }

        /// <summary>
        /// Only fades out. The prompt text and hold state stay as they are until the next
        /// ShowTooltip.
        /// </summary>
        public void HideTooltip()
        {
            tooltipFader.FadeOut();
        }
    }
}
