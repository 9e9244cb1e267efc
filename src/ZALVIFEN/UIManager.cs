/*
 * Acts as the scene-wide UI hub. PreAwake registers the newest instance in the static Instance and
 * destroys any earlier one, and other code then reaches panels, cursors, costume data and random
 * names through it. Each frame, Update flips a tab-visibility flag when Tab is pressed, unless
 * chat is focused or the debug log console is shown. Input-mode changes are broadcast to listeners
 * and decide whether the event system sends UI navigation events. Static helpers submit to or
 * select UI objects and pick colors from threshold tables.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ZALVIFEN.Debugging;

namespace ZALVIFEN
{
    /// <summary>
    /// The negative order runs this component's Unity callbacks ahead of scripts that keep the
    /// default order of zero.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public class UIManager : MonoBehaviour, IPreAwake
    {
        [Header("Components")]
        [SerializeField] public Canvas mainCanvas;
        [SerializeField] public UISettings uiSettings;
        [SerializeField] public UITooltip uiTooltip;
        [SerializeField] public UIChat uiChat;
        [SerializeField] public UIGame uiGame;

        [Header("Cursor")]
        [SerializeField] public Texture2D cursorNormal;
        [SerializeField] public Texture2D cursorInteract;

        [Header("Costume")]
        [SerializeField] public CostumeLibrarySO costumeLibrary;

        [Header("Random Names")]
        [SerializeField] public string[] randomNames;

        [Header("System Messages")]
        [SerializeField] private string versionMismatchMessageKey = "VERSION_MISMATCH";
        [SerializeField] public string playerKickedMessageKey = "PLAYER_KICKED";

        public static UIManager Instance;
        public static event Action<InputMode> OnInputModeChangedAction;

        /// <summary>
        /// Not serialized, so it starts at 1 on every run instead of keeping a value set in the
        /// Inspector.
        /// </summary>
        [NonSerialized] public float uiScale = 1f;

        /// <summary>
        /// Starts true, so the first Tab press turns the tab UI flag off.
        /// </summary>
        private bool tabUIActive = true;

        public void PreAwake()
        {
            if (Instance != null)
            {
                // The older instance's whole GameObject is destroyed, so the most recently
                // initialised manager wins.
                Destroy(Instance.gameObject);
            }

            Instance = this;
        }

        public void Awake()
        {
        }

        private void OnDestroy()
        {
            // Only clears the static reference if it still points here, so destroying a replaced
            // instance does not wipe out its successor.
            if (Instance == this)
                Instance = null;
        }

        private void Update()
        {
            // A missing chat panel also blocks all shortcuts, not only a focused one.
            if (uiChat == null || uiChat.IsFocused)
            {
                // dont allow any key shortcuts when chat is focused
                return;
            }

            // Dont show tab ui when console is open
            if (DebugManager.Instance != null && DebugManager.Instance.LogConsoleIsShown)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Tab))
            {
                // toggle the active state of the tab ui
                tabUIActive = !tabUIActive;
                // The flag was already flipped above; this call stores the same value again
                // through the public setter.
                ToggleTabUI(tabUIActive);
            }
        }

        public void ToggleTabUI(bool active)
        {
            tabUIActive = active;
        }

        public void OnInputModeChanged(InputMode inputMode)
        {
            // Listeners run before navigation events are switched, so they still see the previous
            // sendNavigationEvents setting.
            OnInputModeChangedAction?.Invoke(inputMode);

            // Gamepad's should be able to interact with the UI
            // So we can just send Navigation Events with the event system <- The event system manages UI interaction
            // And mouse and keyboard  should not be able to interact with the UI, so we don't send any nav events from event system
            EventSystem.current.sendNavigationEvents = inputMode == InputMode.Gamepad;
        }

        public static void Submit(Selectable selectable)
        {
            // Skips null, hidden or non-interactable controls; the GameObject overload below does
            // none of these checks.
            if (selectable == null || !selectable.gameObject.activeInHierarchy || !selectable.IsInteractable())
            {
                return;
            }

            Submit(selectable.gameObject);
        }

        public static void Submit(GameObject selectableObj)
        {
            // Raises the submit event directly on the object, using fresh event data from the
            // current event system.
            ExecuteEvents.Execute(selectableObj, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
        }

        public static void Focus(GameObject selectableObj)
        {
            // Makes the object the event system's selected element, so later navigation and submit
            // input target it.
            EventSystem.current.SetSelectedGameObject(selectableObj);
        }

        public void SetNormalCursor()
        {
            // A hotspot of Vector2.zero is the texture's top-left corner.
            Cursor.SetCursor(cursorNormal, Vector2.zero, CursorMode.Auto);
        }

        public void SetInteractCursor()
        {
            Cursor.SetCursor(cursorInteract, Vector2.zero, CursorMode.Auto);
        }

        public void SendVersionMismatchMessage(int senderPlayerId)
        {
            // Does nothing when no GameManager exists.
            if (GameManager.Instance != null)
            {
                GameManager.Instance.CmdSendLocalisedMessage(UIChat.ChatType.System, senderPlayerId, versionMismatchMessageKey);
            }
        }

        public static Color GetStatusColor(InfoStatus[] status, float value)
        {
            // Returns the color of the first entry whose threshold is above value, which assumes
            // ascending thresholds; for example, thresholds 0.3, 0.7 and 1 with value 0.5 give the
            // second color.
            for (int i = 0; i < status.Length; i++)
            {
                if (value < status[i].threshold)
                {
                    return status[i].color;
                }
            }

            // Values at or above every threshold fall back to the last entry's color.
            return status[status.Length - 1].color;
        }

        #region Costume

        public Color GetPawnCostumeColor(int costumeIndex)
        {
            // Out-of-range indices, including -1, fall back to the first costume's color.
            if (costumeIndex < 0 || costumeIndex >= costumeLibrary.costumes.Length)
            {
                return costumeLibrary.costumes[0].costumeUIColor;
            }

            return costumeLibrary.costumes[costumeIndex].costumeUIColor;
        }

        public List<string> GetAvailableCostumeLocalisationKeys()
        {
            var localisationKeys = new List<string>();

            // A missing library or costume array yields an empty list instead of an error.
            if (costumeLibrary == null || costumeLibrary.costumes == null)
            {
                return localisationKeys;
            }

            // Keys keep the library's order, so a key's list index matches its costume index.
            foreach (var costume in costumeLibrary.costumes)
            {
                localisationKeys.Add(costume.localisationKey);
            }

            return localisationKeys;
        }

        public int CostumeCount => costumeLibrary.costumes.Length;

        #endregion

        #region Name

        public string GetRandomPlayerName()
        {
            // The integer overload of Random.Range excludes the maximum, so the index stays
            // between 0 and Length - 1.
            return randomNames[UnityEngine.Random.Range(0, randomNames.Length)];
        }

        #endregion
    }
}
