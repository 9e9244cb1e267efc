/*
 * Drives the dungeon generation menu: clicks on the seed, level, layout, debug-room and
 * AI-spawning controls become static events, and public Update and Set methods let other code
 * write state back into the same controls. Most outgoing events fire only while
 * NetworkServer.active is true, so clients can see the panel but only the host sends requests; the
 * layout events have no such check. The write-back methods mostly use the WithoutNotify setters,
 * so echoing state into a control does not raise its event again. Awake wires each control to a
 * private handler.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System;
using Mirror;

namespace ZALVIFEN
{
    public class UIDungeon : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private CanvasGroup generationSettingsCanvasGroup;
        [SerializeField] private GameObject buttonPrefab;
        [SerializeField] private Transform debugOneRoomContentParent;
        
        [Header("Generation Panel")]
        [SerializeField] private GameObject generationPanel;
        [SerializeField] private GameObject generationSettingsPanel;
        [SerializeField] private Toggle useCustomSeedToggle;
        [SerializeField] private TMP_InputField seedInputField;
        [SerializeField] private Button generateButton;
        [SerializeField] private Button playButton;
        [SerializeField] private TMP_Text generationStatusText;
        [SerializeField] private TMP_Text dungeonNameText;

        [Header("Level Override")]
        [SerializeField] private Toggle levelOverrideToggle;
        [SerializeField] private TMP_InputField levelInputField;

        [Header("Layout")]
        [SerializeField] private TMP_Dropdown layoutDropdown;
        [SerializeField] private Toggle useLayoutToggle;
        [SerializeField] private Toggle useLayoutAsCompleteToggle;
        
        // Events
        public static event Action<int> OnGenerateRequested; // -1 for random seed
        public static event Action OnPlayRequested;
        
        [Header("Debug Panel")]
        [SerializeField] private Toggle debugModeToggle;
        [SerializeField] private TMP_InputField debugOneRoomFilterField;

        /// <summary>
        /// Holds one entry per non-null room passed to PopulateDebugRoomDropdown, in array order.
        /// The filter and SetSelectedDebugRoom both work over this list, and originalIndex keeps
        /// the room's position in the source array, which differs from the list position once a
        /// null entry has been skipped.
        /// </summary>
        private List<DebugRoomOption> debugRoomOptions = new List<DebugRoomOption>();

            
        /// <summary>
        /// These events are static, so handlers attach to the type rather than to one menu
        /// instance.
        /// </summary>
        public static event Action<bool> OnDebugModeToggled;
        public static event Action<int> OnDebugRoomSelected;
        public static event Action<int> OnLayoutSelected;
        public static event Action<bool> OnUseLayoutToggled;
        public static event Action<bool> OnUseLayoutAsCompleteToggled;

        [Header("AI Spawning")]
        [SerializeField] private Toggle aiSpawningToggle;
        public static event Action<bool> OnAISpawningToggled;
        public static event Action<bool, int> OnLevelOverrideChanged; // isEnabled, level

        private void Awake()
        {
            // Listener setup
            useCustomSeedToggle.onValueChanged.AddListener(OnSeedModeChanged);
            generateButton.onClick.AddListener(OnGenerateClicked);
            playButton.onClick.AddListener(OnPlayClicked);
            seedInputField.onValueChanged.AddListener(OnSeedInputChanged);
            
            // Level override listeners
            if (levelOverrideToggle != null)
            {
                levelOverrideToggle.onValueChanged.AddListener(OnLevelOverrideToggled);
            }
            if (levelInputField != null)
            {
                levelInputField.onValueChanged.AddListener(OnLevelValueChanged);
            }

            debugModeToggle.onValueChanged.AddListener(OnDebugModeChanged);
            debugOneRoomFilterField.onValueChanged.AddListener(OnDebugRoomFilterChanged);
            
            // Layout listeners
            if (layoutDropdown != null)
            {
                layoutDropdown.onValueChanged.AddListener(OnLayoutChanged);
            }
            if (useLayoutToggle != null)
            {
                useLayoutToggle.onValueChanged.AddListener(OnUseLayoutChanged);
            }
            if (useLayoutAsCompleteToggle != null)
            {
                useLayoutAsCompleteToggle.onValueChanged.AddListener(OnUseLayoutAsCompleteChanged);
            }

            // AI Spawning listener
            if (aiSpawningToggle != null)
            {
                aiSpawningToggle.onValueChanged.AddListener(OnAISpawningChanged);
            }

            // Start in random seed mode
            if (levelInputField != null)
            {
                // The level field stays locked until the override toggle is turned on. The seed
                // field follows whatever state the custom-seed toggle starts in, and Play stays
                // disabled until UpdatePlayButtonState(true) is called.
                levelInputField.interactable = false;
            }
            UpdateSeedInputInteractability();
            UpdatePlayButtonState(false);
        }

        private void OnDestroy()
        {
            useCustomSeedToggle.onValueChanged.RemoveListener(OnSeedModeChanged);
            generateButton.onClick.RemoveListener(OnGenerateClicked);
            playButton.onClick.RemoveListener(OnPlayClicked);
            seedInputField.onValueChanged.RemoveListener(OnSeedInputChanged);

            if (levelOverrideToggle != null)
            {
                levelOverrideToggle.onValueChanged.RemoveListener(OnLevelOverrideToggled);
            }
            if (levelInputField != null)
            {
                levelInputField.onValueChanged.RemoveListener(OnLevelValueChanged);
            }

            debugModeToggle.onValueChanged.RemoveListener(OnDebugModeChanged);
            if (layoutDropdown != null)
            {
                layoutDropdown.onValueChanged.RemoveListener(OnLayoutChanged);
            }
            if (useLayoutToggle != null)
            {
                useLayoutToggle.onValueChanged.RemoveListener(OnUseLayoutChanged);
            }
            if (useLayoutAsCompleteToggle != null)
            {
                useLayoutAsCompleteToggle.onValueChanged.RemoveListener(OnUseLayoutAsCompleteChanged);
            }
            if (aiSpawningToggle != null)
            {
                aiSpawningToggle.onValueChanged.RemoveListener(OnAISpawningChanged);
            }
        }
        
        private void OnLevelOverrideToggled(bool isEnabled)
        {
            // Only the host reacts; on a client the toggle still flips visually, but neither the
            // field nor the event changes.
            if (NetworkServer.active)
            {
                if (levelInputField != null)
                {
                    levelInputField.interactable = isEnabled;
                }
                
                // Parse level value
                int level = -1;
                if (isEnabled && levelInputField != null && int.TryParse(levelInputField.text, out int parsedLevel) && parsedLevel >= 0)
                {
                    level = parsedLevel;
                }
                
                OnLevelOverrideChanged?.Invoke(isEnabled, level);
            }
        }
        
        private void OnLevelValueChanged(string value)
        {
            // Typing reports only while the override is on, so the event can always carry true
            // here.
            if (NetworkServer.active && levelOverrideToggle != null && levelOverrideToggle.isOn)
            {
                // Parse level value
                int level = -1;
                if (int.TryParse(value, out int parsedLevel) && parsedLevel >= 0)
                {
                    level = parsedLevel;
                }
                
                OnLevelOverrideChanged?.Invoke(true, level);
            }
        }

        private void OnDebugModeChanged(bool isEnabled)
        {
            if (NetworkServer.active)
            {
                OnDebugModeToggled?.Invoke(isEnabled);
            }

            // Unlike the event above, this runs on every peer, so the filter field locks and
            // unlocks locally even on clients.
            debugOneRoomFilterField.interactable = isEnabled;
        }

        /// <summary>
        /// index is the room's position in the array given to PopulateDebugRoomDropdown, captured
        /// separately by each button.
        /// </summary>
        private void OnDebugRoomChanged(int index)
        {
            if (NetworkServer.active)
            {
                OnDebugRoomSelected?.Invoke(index);
            }
        }

        private void OnSeedModeChanged(bool useCustomSeed)
        {
            UpdateSeedInputInteractability();
        }

        private void UpdateSeedInputInteractability()
        {
            seedInputField.interactable = useCustomSeedToggle.isOn;
        }

        private void OnGenerateClicked()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("Only the host can generate dungeons!");
                return;
            }
            
            // A custom seed that does not parse as an int, such as "12x" or a number past int
            // range, sends no event at all. A typed -1 sends the same value as random mode.
            if (useCustomSeedToggle.isOn)
            {
                // Parse seed from input field
                if (int.TryParse(seedInputField.text, out int seed))
                {
                    OnGenerateRequested?.Invoke(seed);
                }
            }
            else
            {
                // Random seed mode
                OnGenerateRequested?.Invoke(-1);
            }
        }

        private void OnPlayClicked()
        {
            Debug.Log("[UIDungeon] Play button clicked");
            
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[UIDungeon] Only the host can start the game!");
                return;
            }

            Debug.Log("[UIDungeon] Invoking play requested event");
            OnPlayRequested?.Invoke();
        }

        /// <summary>
        /// Mirrors the host's override state into the controls without running
        /// OnLevelOverrideToggled. When the override is disabled or level is negative, the old text
        /// stays in the field.
        /// </summary>
        public void UpdateLevelOverride(bool isEnabled, int level)
        {
            // Update toggle without triggering event
            if (levelOverrideToggle != null)
            {
                levelOverrideToggle.SetIsOnWithoutNotify(isEnabled);
            }
            
            // Update input field
            if (levelInputField != null)
            {
                levelInputField.interactable = isEnabled;
                
                if (isEnabled && level >= 0)
                {
                    levelInputField.SetTextWithoutNotify(level.ToString());
                }
            }
        }
        
        /// <summary>
        /// Writes the seed without notify, so OnSeedInputChanged does not run, and the custom-seed
        /// toggle is left unchanged.
        /// </summary>
        public void UpdateSeedDisplay(int seed)
        {
            seedInputField.SetTextWithoutNotify(seed.ToString());
        }

        private void OnSeedInputChanged(string value)
        {

        }

        /// <summary>
        /// Pairs showing and hiding with pushing and popping this component on the InputManager
        /// focus stack. Calling Show or Hide directly does not touch the stack.
        /// </summary>
        public void ToggleGenerationSettingsPanel()
        {
            if (generationSettingsPanel.activeSelf)
            {
                HideGenerationSettingsPanel();
                InputManager.Instance.RemoveFromInputFocusStack(this);
            }
            else
            {
                ShowGenerationSettingsPanel();
                InputManager.Instance.AddToInputFocusStack(this);
            }   
        }

        public void ShowGenerationSettingsPanel()
        {
            generationSettingsPanel.SetActive(true);
            // Clients get a visible panel that blocks clicks but cannot be edited; only the host
            // can edit it.
            generationSettingsCanvasGroup.interactable = NetworkServer.active;
            generationSettingsCanvasGroup.blocksRaycasts = true;
        }

        public void HideGenerationSettingsPanel()
        {
            generationSettingsPanel.SetActive(false);
            generationSettingsCanvasGroup.interactable = false;
            generationSettingsCanvasGroup.blocksRaycasts = false;
        }

        public void UpdateGenerationStatus(string status)
        {
            generationStatusText.text = status;
        }

        public void UpdatePlayButtonState(bool canPlay)
        {
            playButton.interactable = canPlay;
        }
        
        public void UpdateDungeonNameDisplay(string name)
        {
            if (dungeonNameText != null)
            {
                dungeonNameText.text = name;
            }
        }

        public void PopulateDebugRoomDropdown(GameObject[] debugRooms)
        {
            // Resets the search text before any buttons are added; if the text actually changes,
            // this runs OnDebugRoomFilterChanged.
            debugOneRoomFilterField.text = "";

            for(int i = 0; i < debugRooms.Length; i++)
            {
                if(debugRooms[i] != null)
                {
                    GameObject go = Instantiate(buttonPrefab, debugOneRoomContentParent);
                    
                    // These markers are removed wherever they occur and underscores become spaces,
                    // for the label only. For example "GENL_Tower_Big_Hall" becomes
                    // "Tower_Big_Hall", then "Big_Hall", then "Big Hall". The full name is kept
                    // for filtering.
                    string simpleName = debugRooms[i].name;
                    simpleName = simpleName.Replace("GENL_", "");
                    simpleName = simpleName.Replace("TWR_ROOM_", "");
                    simpleName = simpleName.Replace("Keep_", "");
                    simpleName = simpleName.Replace("Tower_", "");
                    simpleName = simpleName.Replace("Middle_", "");
                    simpleName = simpleName.Replace("_", " ");

                    go.GetComponentInChildren<TMP_Text>().text = simpleName;
                    // Copied into a local so each lambda keeps its own value; capturing i directly
                    // would make every button send the loop's final value.
                    int index = i;
                    go.GetComponent<Button>().onClick.AddListener(() => OnDebugRoomChanged(index));
                
                    debugRoomOptions.Add(new DebugRoomOption
                    {
                        name = debugRooms[i].name,
                        button = go,
                        originalIndex = i
                    });
                }
            }
        }

        /// <summary>
        /// index addresses debugRoomOptions, not the source array. In range, it turns debug mode on
        /// and writes the room's full name into the filter, which narrows the list to matching
        /// buttons. Out of range (for example -1), it turns debug mode off and clears the filter.
        /// Setting isOn directly notifies, so OnDebugModeChanged runs and, on the host, raises
        /// OnDebugModeToggled.
        /// </summary>
        public void SetSelectedDebugRoom(int index)
        {
            if (index >= 0 && index < debugRoomOptions.Count)
            {
                if (!debugModeToggle.isOn)
                {
                    debugModeToggle.isOn = true;
                }
                
                debugOneRoomFilterField.text = debugRoomOptions[index].name;
            }
            else
            {
                if (debugModeToggle.isOn)
                {
                    debugModeToggle.isOn = false;
                }
                
                debugOneRoomFilterField.text = "";
            }
        }

        /// <summary>
        /// Unlike SetSelectedDebugRoom, this does not run OnDebugModeChanged, so the filter field's
        /// interactable state is not updated.
        /// </summary>
        public void UpdateDebugModeToggle(bool isEnabled)
        {
            debugModeToggle.SetIsOnWithoutNotify(isEnabled);
        }

        private void OnDebugRoomFilterChanged(string value)
        {
            if(string.IsNullOrEmpty(value))
            {
                foreach (DebugRoomOption roomOption in debugRoomOptions)
                {
                    roomOption.button.SetActive(true);
                }
            }
            else
            {
                foreach (DebugRoomOption roomOption in debugRoomOptions)
                {
                    // Case-insensitive substring match against the full prefab name, not the
                    // shortened label; for example "hall" keeps "GENL_Tower_Big_Hall" visible.
                    if(roomOption.name.ToLower().Contains(value.ToLower()))
                    {
                        roomOption.button.SetActive(true);
                    }
                    else
                    {
                        roomOption.button.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one option per array entry, with a placeholder for null entries, so dropdown
        /// index i refers to layouts[i]. That index is what OnLayoutSelected later reports.
        /// </summary>
        public void PopulateLayoutDropdown(DungeonGeneration.LayoutData[] layouts)
        {
            if (layoutDropdown == null)
            {
                return;
            }

            layoutDropdown.ClearOptions();
            var options = new List<TMP_Dropdown.OptionData>();
            
            foreach (var layout in layouts)
            {
                if (layout != null)
                {
                    string displayName = layout.layoutName;
                    // Falls back to the name field when layoutName is null or empty.
                    if (string.IsNullOrEmpty(displayName))
                    {
                        displayName = layout.name;
                    }
                    options.Add(new TMP_Dropdown.OptionData(displayName));
                }
                else
                {
                    // Placeholder option for missing layouts
                    options.Add(new TMP_Dropdown.OptionData("Missing Layout"));
                }
            }
            
            layoutDropdown.AddOptions(options);
        }

        public void SetSelectedLayout(int index)
        {
            // Out-of-range indices are ignored and the current selection is kept.
            if (layoutDropdown != null && index >= 0 && index < layoutDropdown.options.Count)
            {
                layoutDropdown.SetValueWithoutNotify(index);
            }
        }

        public void UpdateLayoutToggles(bool useLayout, bool useAsComplete)
        {
            if (useLayoutToggle != null)
            {
                useLayoutToggle.SetIsOnWithoutNotify(useLayout);
            }
            if (useLayoutAsCompleteToggle != null)
            {
                useLayoutAsCompleteToggle.SetIsOnWithoutNotify(useAsComplete);
            }
        }

        /// <summary>
        /// Unlike the other handlers, the layout handlers fire on every peer, with no
        /// NetworkServer.active check.
        /// </summary>
        private void OnLayoutChanged(int index)
        {
            OnLayoutSelected?.Invoke(index);
        }

        private void OnUseLayoutChanged(bool isEnabled)
        {
            OnUseLayoutToggled?.Invoke(isEnabled);
        }

        private void OnUseLayoutAsCompleteChanged(bool isEnabled)
        {
            OnUseLayoutAsCompleteToggled?.Invoke(isEnabled);
        }

        public void UpdateAISpawningToggle(bool isEnabled)
        {
            if (aiSpawningToggle != null)
            {
                aiSpawningToggle.SetIsOnWithoutNotify(isEnabled);
            }
        }

        private void OnAISpawningChanged(bool isEnabled)
        {
            // As with debug mode, clients can flip the toggle but raise nothing.
            if (NetworkServer.active)
            {
                OnAISpawningToggled?.Invoke(isEnabled);
            }
        }

        /// <summary>
        /// Links a spawned debug-room button to the room's full name, used for filtering, and to
        /// its index in the source array.
        /// </summary>
        private class DebugRoomOption
        {
            public string name;
            public GameObject button;
            public int originalIndex;
        }


    }
}
