/*
 * Shows and edits one binding of an input action, identified by a GUID string, as a settings row.
 * Submitting the row clicks the bind button, which starts an interactive rebind with the action's
 * map and an optional UI map disabled. Composite bindings are rebound part by part, with each
 * completed part starting the next. When a new path is already used by another action in the same
 * map, that action takes the replaced path, and resetting swaps paths back the same way. All
 * enabled instances share a static list and one InputSystem.onActionChange handler that refreshes
 * their displays.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Scripting;
using UnityEngine.UI;
using Utilities;

namespace ZALVIFEN
{
    public class UISettingRebind : UISettingElement<object>, ISubmitHandler, ISelectHandler, IDeselectHandler
    {
        [Tooltip("Event that is triggered when an interactive rebind is being initiated. This can be used, for example, to implement custom UI behavior while a rebind is in progress. It can also be used to further customize the rebind.")]
        [SerializeField]
        private InteractiveRebindEvent m_RebindStartEvent;

        [Tooltip("Event that is triggered when an interactive rebind is complete or has been aborted.")]
        [SerializeField]
        private InteractiveRebindEvent m_RebindStopEvent;

        /// <summary>
        /// Non-null only while an interactive rebind runs. OnSubmit and OnInputModeChanged use it
        /// as the in-progress flag, and CleanUp disposes and clears it.
        /// </summary>
        private InputActionRebindingExtensions.RebindingOperation m_RebindOperation;

        [Tooltip("Reference to action that is to be rebound from the UI.")]
        [SerializeField]
        [HideInInspector]
        private InputActionReference m_Action;

        /// <summary>
        /// GUID of the target binding within m_Action, stored as a string. ResolveActionAndBinding
        /// parses it, while UpdateBindingDisplay compares it as text.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private string m_BindingId;

        [SerializeField]
        [HideInInspector]
        private InputBinding.DisplayStringOptions m_DisplayStringOptions;

        [Tooltip("Optional reference to default input actions containing the UI action map. The UI action map is disabled when rebinding is in progress.")]
        [SerializeField]
        private InputActionAsset m_DefaultInputActions;

        /// <summary>
        /// Found in m_DefaultInputActions on the first enable that lacks it. It stays null when
        /// that asset is unset or has no map named UI.
        /// </summary>
        private InputActionMap m_UIInputActionMap;

        [Header("References")]
        [SerializeField]
        private Button bindButton;

        [SerializeField]
        private Button resetButton;

        [SerializeField]
        private UIInputIcon input;

        [SerializeField]
        private TMP_Text pressKeyText;

        [SerializeField]
        private GameObject selectedImage;

        [SerializeField]
        private GameObject ResetControllerButtonVis;


        [Header("Sfx")]
        [SerializeField]
        private EventReference rebindSuccessSfx;

        [Header("Localisation")]
        [SerializeField]
        private string localisedPressKeyTrKey = "SETTINGS_CONTROLS_PRESS_KEY";

        [SerializeField]
        private string localisedPressTrKey = "SETTINGS_CONTROLS_PRESS";

        [SerializeField]
        private string localisedLeftTrKey = "SETTINGS_CONTROLS_DIRECTION_LEFT";

        [SerializeField]
        private string localisedRightStrKey = "SETTINGS_CONTROLS_DIRECTION_RIGHT";

        [SerializeField]
        private string localisedUpTrKey = "SETTINGS_CONTROLS_DIRECTION_UP";

        [SerializeField]
        private string localisedDownTrKey = "SETTINGS_CONTROLS_DIRECTION_DOWN";

        [Serializable]
        public class UpdateBindingUIEvent : UnityEvent<UISettingRebind, string, string, string>
        {
        }

        [Serializable]
        public class InteractiveRebindEvent : UnityEvent<UISettingRebind, InputActionRebindingExtensions.RebindingOperation>
        {
        }

        public static List<UISettingRebind> RebindActionUIs => s_RebindActionUIs;

        /// <summary>
        /// Every currently enabled instance. OnEnable and OnDisable keep it in step and use its
        /// count to add and remove the single onActionChange handler.
        /// </summary>
        private static List<UISettingRebind> s_RebindActionUIs = new List<UISettingRebind>();

        /// <summary>
        /// True while the event system has this row selected. It gates the clear shortcut and the
        /// reset hint visual.
        /// </summary>
        private bool _isHovered = false;

        /// <summary>
        /// Translated prompt format and direction names, filled in by Localise and used when
        /// prompting for composite parts.
        /// </summary>
        private string localisedPressStr;
        private string localisedLeftStr;
        private string localisedRightStr;
        private string localisedUpStr;
        private string localisedDownStr;

        void Update()
        {
            // While the row is selected and its binding differs from the default, the UI clear
            // action presses the reset button, which runs ResetToDefault through the listener
            // added in Awake.
            if (_isHovered && resetButton.interactable && InputManager.Instance.UIClearAction.WasPressedThisFrame())
            {
                resetButton.onClick.Invoke();
            }
        }


        protected override void Awake()
        {
            base.Awake();

            // Set up button callbacks
            bindButton.onClick.AddListener(StartInteractiveRebind);
            resetButton.onClick.AddListener(ResetToDefault);

            // Make sure press key text is inactive
            pressKeyText.gameObject.SetActive(false);

            UIManager.OnInputModeChangedAction += OnInputModeChanged;

            // Translation is applied only when a LocalisationManager service is registered; the
            // binding display is refreshed either way.
            if (Service.Get<LocalisationManager>(out var localisationManager))
                Localise(localisationManager.CurrentTranslator);

            UpdateBindingDisplay();
        }

        private void OnDestroy()
        {
            UIManager.OnInputModeChangedAction -= OnInputModeChanged;
        }

        /// <summary>
        /// Bindings live in the action's overrides rather than PlayerPrefs, so Load reads nothing,
        /// Save only runs the base behaviour and the default value is null.
        /// </summary>
        public override void Load()
        {

        }

        public override void Save()
        {
            base.Save();
        }

        public override object GetDefaultValue()
        {
            return null;
        }

        protected override void UpdateValueLabel(object value)
        {

        }

        /// <summary>
        /// Writes the translated 'press key' prompt straight into the text object, caches the part
        /// prompt format and the four direction names, then redraws the binding in the new
        /// language.
        /// </summary>
        public void Localise(Translator translator)
        {
            pressKeyText.text = translator.Translate(localisedPressKeyTrKey);

            localisedPressStr = translator.Translate(localisedPressTrKey);

            localisedLeftStr = translator.Translate(localisedLeftTrKey);
            localisedRightStr = translator.Translate(localisedRightStrKey);
            localisedUpStr = translator.Translate(localisedUpTrKey);
            localisedDownStr = translator.Translate(localisedDownTrKey);

            UpdateBindingDisplay();
        }

        /// <summary>
        /// Maps part names without regard to case, e.g. 'Left' or 'LEFT' to localisedLeftStr. Any
        /// other name is returned as it is.
        /// </summary>
        private string GetLocalizedPartName(string partName)
        {
            return partName.ToLower() switch
            {
                "left" => localisedLeftStr,
                "right" => localisedRightStr,
                "up" => localisedUpStr,
                "down" => localisedDownStr,
                _ => partName
            };
        }

        private void OnInputModeChanged(InputMode inputMode)
        {
            // Switching input mode mid-rebind cancels the rebind. Its OnCancel handler restores
            // the maps and the row before the display is redrawn for the new mode.
            if (this.m_RebindOperation is not null)
            {
                m_RebindOperation.Cancel();
            }
            UpdateBindingDisplay();
        }

        /// <summary>
        /// Restores the row after a rebind. The key visual replaces the prompt and the reset button
        /// is turned off, then UpdateBindingDisplay re-enables it only when an override differs
        /// from the default. Focus returns to the row's selectable and the selected state is
        /// cleared.
        /// </summary>
        public void OnBindFinished(bool playSfx = true)
        {
            pressKeyText.gameObject.SetActive(false);
            input.gameObject.SetActive(true);

            resetButton.interactable = false;
            bindButton.interactable = true;

            UpdateBindingDisplay();

            if (playSfx && Service.Get<AudioManager>(out var audioManager))
                audioManager.PlayEvent(rebindSuccessSfx, transform.position);

            UIManager.Focus(propertySelectable.gameObject);

            SetSelected(false);
        }

        private void BindSetListenText()
        {
            pressKeyText.gameObject.SetActive(true);
            input.gameObject.SetActive(false);
        }

        private void SetResetButtonEnabled()
        {
            // When the action or binding cannot be resolved, the reset button keeps its current
            // state.
            if (!ResolveActionAndBinding(out var action, out var bindingIndex))
                return;

            bool isChanged = false;
            // A composite's own entry holds no key, so the parts that follow it are checked while
            // isPartOfComposite holds. Any one differing part enables reset.
            if (action.bindings[bindingIndex].isComposite)
            {
                for (int i = bindingIndex + 1; i < action.bindings.Count && action.bindings[i].isPartOfComposite; ++i)
                {
                    if (action.bindings[i].hasOverrides)
                    {
                        // An override whose path equals the default path counts as unchanged.
                        if (action.bindings[i].path != action.bindings[i].overridePath)
                        {
                            isChanged = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                isChanged = action.bindings[bindingIndex].hasOverrides && action.bindings[bindingIndex].path != action.bindings[bindingIndex].overridePath;
            }


            resetButton.interactable = isChanged;
            // The reset hint shows only while the row is selected and there is something to reset.
            ResetControllerButtonVis.SetActive(_isHovered && resetButton.interactable);
        }

        public override void SetInteractable(bool isInteractable)
        {
            base.SetInteractable(isInteractable);
            bindButton.interactable = isInteractable;
        }


        public override void SetSelected(bool isSelected)
        {
            base.SetSelected(isSelected);
            selectedImage.SetActive(isSelected);
        }

        protected void OnEnable()
        {
            // Make sure UI stays up to date.
            s_RebindActionUIs.Add(this);
            // The static handler is added once, when the first instance enables.
            if (s_RebindActionUIs.Count == 1)
                InputSystem.onActionChange += OnActionChange;

            if (m_DefaultInputActions != null && m_UIInputActionMap == null)
            {
                // Make sure we don't accidentally capture navigation actions as they
                // are disabled while rebinding.
                m_UIInputActionMap = m_DefaultInputActions.FindActionMap("UI", throwIfNotFound: false);
            }

            bindButton.interactable = true;

            UpdateBindingDisplay();
        }

        protected void OnDisable()
        {
            m_RebindOperation?.Cancel(); // Runs CleanUp and OnBindFinished via OnCancel.
            m_RebindOperation = null;

            s_RebindActionUIs.Remove(this);
            // The handler is removed when the last instance disables, so no handler stays
            // subscribed while none are enabled.
            if (s_RebindActionUIs.Count == 0)
                InputSystem.onActionChange -= OnActionChange;
        }

        /// <summary>
        /// Returns false with bindingIndex -1 when no action is referenced or no binding ID is set.
        /// It also returns false, after logging an error, when the ID matches no binding of the
        /// action. A string that is not a GUID makes the Guid constructor throw instead.
        /// </summary>
        public bool ResolveActionAndBinding(out InputAction action, out int bindingIndex)
        {
            bindingIndex = -1;

            action = m_Action?.action;
            if (action == null)
                return false;

            if (string.IsNullOrEmpty(m_BindingId))
                return false;

            // Look up binding index.
            var bindingId = new Guid(m_BindingId);
            bindingIndex = action.bindings.IndexOf(x => x.id == bindingId);
            if (bindingIndex == -1)
            {
                Debug.LogError($"Cannot find binding with ID '{bindingId}' on '{action}'", this);
                return false;
            }

            return true;
        }

        public void UpdateBindingDisplay()
        {
            var action = m_Action?.action;

            if (action != null)
            {
                // Compares the stored ID as text with Guid.ToString output. If nothing matches,
                // the key visual is left unchanged.
                var bindingIndex = action.bindings.IndexOf(x => x.id.ToString() == m_BindingId);

                if (bindingIndex != -1)
                {
                    // A composite is shown as one combined display string built from its parts. A
                    // single binding is handed to the input icon together with its action.
                    if (action.bindings[bindingIndex].isComposite)
                    {
                        var displayString = action.GetBindingDisplayString(bindingIndex, out _, out _, m_DisplayStringOptions);
                        input.SetKey(displayString);
                    }
                    else
                    {
                        input.SetInput(action.bindings[bindingIndex], action);
                    }
                }
            }

            // Also runs when no action resolves; SetResetButtonEnabled then returns without
            // touching the reset button.
            SetResetButtonEnabled();
        }

        public void ResetToDefault()
        {
            if (!ResolveActionAndBinding(out var action, out var bindingIndex))
                return;

            // Captures the override before removing it, so an action that took the default path in
            // an earlier swap gets this override back. Example: Jump overridden from Space to E
            // gave Use the path Space. Resetting Jump restores Space, so Use now matches and is
            // overridden with E.
            void DoReset(int index)
            {
                var originalBinding = action.bindings[index];
                var orginalOverridePath = originalBinding.overridePath;

                // Reset the binding override
                action.RemoveBindingOverride(index);

                // Resolve duplicates
                ResolveDuplicateBinding(action, action.bindings[index], orginalOverridePath);
            }

            // Resetting a composite resets each of its parts in order; the composite entry itself
            // is skipped.
            if (action.bindings[bindingIndex].isComposite)
            {
                for (int i = bindingIndex + 1; i < action.bindings.Count && action.bindings[i].isPartOfComposite; ++i)
                    DoReset(i);
            }
            else
            {
                DoReset(bindingIndex);
            }

            UpdateBindingDisplay();
        }

        /// <summary>
        /// Checks only actions in the same map and skips the given action, so parts of one
        /// composite can still share a path. A matching binding takes oldOverridePath, or loses its
        /// override when that is null.
        /// </summary>
        private void ResolveDuplicateBinding(InputAction action, InputBinding newBinding, string oldOverridePath)
        {
            foreach (var otherAction in action.actionMap.actions)
            {
                if (otherAction == action)
                    continue;

                for (int i = 0; i < otherAction.bindings.Count; i++)
                {
                    var otherBinding = otherAction.bindings[i];
                    // effectivePath is the override when one is set and the default path
                    // otherwise.
                    if (otherBinding.effectivePath == newBinding.effectivePath)
                    {
                        if (oldOverridePath != null)
                            otherAction.ApplyBindingOverride(i, oldOverridePath);
                        else
                            otherAction.RemoveBindingOverride(i);
                    }
                }
            }
        }


        public void StartInteractiveRebind()
        {
            if (!ResolveActionAndBinding(out var action, out var bindingIndex))
                return;

            // If the binding is a composite, we need to rebind each part in turn.
            if (action.bindings[bindingIndex].isComposite)
            {
                // The composite entry itself is never rebound. The first part starts a chain in
                // which each completed part starts the next.
                var firstPartIndex = bindingIndex + 1;
                if (firstPartIndex < action.bindings.Count && action.bindings[firstPartIndex].isPartOfComposite)
                    PerformInteractiveRebind(action, firstPartIndex, true);
            }
            else
            {
                PerformInteractiveRebind(action, bindingIndex);
            }
        }

        private void PerformInteractiveRebind(InputAction action, int bindingIndex, bool allCompositeParts = false)
        {
            // Both buttons stay off until OnBindFinished and the reset check turn them back on.
            bindButton.interactable = false;
            resetButton.interactable = false;

            // Update input key visual to show 'Press key...'
            BindSetListenText();

            // The path in effect before the rebind is what a displaced action receives. For
            // example, rebinding Fire from the left mouse button to Space gives another action
            // bound to Space the left mouse button.
            var oldOverridePath = action.bindings[bindingIndex].effectivePath;

            // Configure the rebind.
            m_RebindOperation?.Cancel(); // Will null out m_RebindOperation.

            // Disabling comes after cancelling the previous operation because that operation's
            // CleanUp re-enables the maps. Disabling first would leave them enabled while
            // listening.
            action.actionMap.Disable();
            m_UIInputActionMap?.Disable();

            // Shared by cancel and completion. It releases the operation and turns both maps back
            // on before OnBindFinished runs.
            void CleanUp()
            {
                m_RebindOperation?.Dispose();
                m_RebindOperation = null;

                action.actionMap.Enable();
                m_UIInputActionMap?.Enable();
            }

            m_RebindOperation = action.PerformInteractiveRebinding(bindingIndex)
            .OnCancel(operation =>
            {
                m_RebindStopEvent?.Invoke(this, operation);
                CleanUp();
                OnBindFinished();
            })
            .OnComplete(operation =>
            {
                m_RebindStopEvent?.Invoke(this, operation);
                CleanUp();
                OnBindFinished();

                // Runs after OnBindFinished has drawn this row; the swap only changes other
                // actions' bindings.
                ResolveDuplicateBinding(action, action.bindings[bindingIndex], oldOverridePath);

                // For composites, the next part starts only after this one completes. A cancel
                // ends the chain and keeps the parts already rebound.
                if (allCompositeParts)
                {
                    var nextBindingIndex = bindingIndex + 1;
                    if (nextBindingIndex < action.bindings.Count && action.bindings[nextBindingIndex].isPartOfComposite)
                        PerformInteractiveRebind(action, nextBindingIndex, true);
                }
            });

            // If it's a part binding, show the name of the part in the UI.
            if (action.bindings[bindingIndex].isPartOfComposite)
            {
                // Composite parts replace the generic prompt with the localised format filled with
                // the part's name.
                if (pressKeyText != null)
                {
                    var partName = action.bindings[bindingIndex].name;

                    string localisedPartName = GetLocalizedPartName(partName);
                    pressKeyText.text = Utility.TryFormat(localisedPressStr, localisedPartName) + "...";
                }
            }

            // Give listeners a chance to configure the rebind.
            m_RebindStartEvent?.Invoke(this, m_RebindOperation);

            // Start performing the rebind.
            m_RebindOperation
                .Start();
        }

        /// <summary>
        /// Handles only BoundControlsChanged. The sender may be an action, a map or an asset; the
        /// code walks up from it to its map and asset, so every row whose action shares that asset
        /// is redrawn. Afterwards the current input mode is passed to
        /// UIManager.Instance.OnInputModeChanged.
        /// </summary>
        private static void OnActionChange(object obj, InputActionChange change)
        {
            if (change != InputActionChange.BoundControlsChanged)
                return;

            var action = obj as InputAction;
            var actionMap = action?.actionMap ?? obj as InputActionMap;
            var actionAsset = actionMap?.asset ?? obj as InputActionAsset;

            for (var i = 0; i < s_RebindActionUIs.Count; ++i)
            {
                var component = s_RebindActionUIs[i];
                var referencedAction = component.m_Action?.action;
                if (referencedAction == null)
                    continue;

                if (referencedAction == action ||
                    referencedAction.actionMap == actionMap ||
                    referencedAction.actionMap?.asset == actionAsset)
                    component.UpdateBindingDisplay();
            }

            UIManager.Instance.OnInputModeChanged(InputManager.Instance.InputMode);
        }

        /// <summary>
        /// Selection drives the reset hint, which appears only when there is an override to reset.
        /// </summary>
        public void OnSelect(BaseEventData eventData)
        {
            _isHovered = true;

            if (resetButton.interactable)
                ResetControllerButtonVis.SetActive(_isHovered);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            _isHovered = false;
            ResetControllerButtonVis.SetActive(_isHovered);
        }

        public void OnSubmit(BaseEventData eventData)
        {
            // Submitting does nothing while the row is not interactable or a rebind is already
            // running.
            if (!_interactable)
                return;

            if (m_RebindOperation is not null)
                return;

            // Focus moves to the bind button and the row's selectable is recorded in uiSettings
            // before the click starts the rebind. OnBindFinished later refocuses that selectable
            // and clears the selected state set here.
            UIManager.Focus(bindButton.gameObject);
            UIManager.Instance.uiSettings.LastFocusedSelectable = propertySelectable.gameObject;

            bindButton.onClick.Invoke();

            SetSelected(true);
        }
    }
}
