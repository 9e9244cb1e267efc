/*
 * Builds UI GameObjects for the scenes, each starting from Node, which gives a RectTransform and
 * an optional parent. The settings builders all go through Setting, which adds the setting script,
 * a "Value" text label and the shared fields, after which each builder wires the fields specific
 * to its own control. SettingRebind reuses Button and InputIcon for its parts.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    // The UI pieces the scenes hold: canvas objects, texts, buttons, faders and the settings widgets
    // (each setting script with the control it drives as a child).
    public static class Ui
    {
        public static GameObject Node(string name, GameObject parent)
        {
            // The RectTransform is passed at construction, so the object is a UI node from the
            // start instead of having its Transform replaced later.
            GameObject go = new GameObject(name, typeof(RectTransform));
            if (parent != null)
            {
                // Passing false keeps the new node's local position and size as they are instead
                // of adjusting them to keep a world position under the parent.
                go.transform.SetParent(parent.transform, false);
            }
            return go;
        }

        public static GameObject Canvas(string name, GameObject parent = null)
        {
            GameObject go = Node(name, parent);
            Build.Add<Canvas>(go);
            return go;
        }

        public static TextMeshProUGUI Text(string name, GameObject parent, string text = "")
        {
            TextMeshProUGUI tmp = Build.Add<TextMeshProUGUI>(Node(name, parent));
            tmp.text = text;
            return tmp;
        }

        public static Image Image(string name, GameObject parent)
        {
            return Build.Add<Image>(Node(name, parent));
        }

        public static Button Button(string name, GameObject parent)
        {
            GameObject go = Node(name, parent);
            Build.Add<Image>(go);
            Button button = Build.Add<Button>(go);
            // The label is a child text named "Label" whose text is the button's own name.
            Text("Label", go, name);
            return button;
        }

        // A button that is its own label, so the label is found on it even while it is hidden.
        public static Button TextButton(string name, GameObject parent)
        {
            GameObject go = Node(name, parent);
            Build.Add<TextMeshProUGUI>(go).text = name;
            return Build.Add<Button>(go);
        }

        // A panel shown and hidden by a UIFader over its CanvasGroup (a field of either type takes it).
        public static GameObject Fader(string name, GameObject parent)
        {
            return Fader(Node(name, parent));
        }

        /// <summary>
        /// This overload turns an existing object into a fader, for panels created elsewhere.
        /// </summary>
        public static GameObject Fader(GameObject go)
        {
            Build.Add<CanvasGroup>(go);
            Build.Script(go, "UIFader");
            return go;
        }

        public static Component SettingSlider(string name, GameObject parent, string key, int defaultValue, float max = 100f)
        {
            GameObject go = Node(name, parent);
            Slider slider = Build.Add<Slider>(Node("Slider", go));
            // The slider runs in whole steps from 0 to max; with the default max of 100 it can
            // take 101 values, 0 through 100.
            slider.minValue = 0f;
            slider.maxValue = max;
            slider.wholeNumbers = true;
            Component setting = Setting(go, "UICustomSlider", key, slider);
            Build.Set(setting, "slider", slider);
            Build.Set(setting, "defaultValue", defaultValue);
            return setting;
        }

        public static Component SettingDropdown(string name, GameObject parent, string key, int defaultValue = 0)
        {
            GameObject go = Node(name, parent);
            TMP_Dropdown dropdown = Build.Add<TMP_Dropdown>(Node("Dropdown", go));
            Component setting = Setting(go, "UISettingDropdown", key, dropdown);
            Build.Set(setting, "dropdown", dropdown);
            Build.Set(setting, "defaultValue", defaultValue);
            return setting;
        }

        /// <summary>
        /// Unlike the int dropdown, no defaultValue is written here, so the script keeps its own
        /// default.
        /// </summary>
        public static Component SettingDropdownString(string name, GameObject parent, string key)
        {
            GameObject go = Node(name, parent);
            TMP_Dropdown dropdown = Build.Add<TMP_Dropdown>(Node("Dropdown", go));
            Component setting = Setting(go, "UISettingDropdownString", key, dropdown);
            Build.Set(setting, "dropdown", dropdown);
            return setting;
        }

        public static Component SettingToggle(string name, GameObject parent, string key, bool defaultValue)
        {
            GameObject go = Node(name, parent);
            GameObject toggleObject = Node("Toggle", go);
            // The control is the MultiGraphicToggle script, not a UnityEngine.UI.Toggle, and it is
            // what gets passed on as the setting's selectable.
            Component toggle = Build.Script(toggleObject, "MultiGraphicToggle");
            Component setting = Setting(go, "UISettingToggle", key, toggle);
            Build.Set(setting, "toggle", toggle);
            Build.Set(setting, "defaultValue", defaultValue);
            return setting;
        }

        // A key binding of one action: its bind and reset buttons and the prompt shown while it waits.
        public static Component SettingRebind(string name, GameObject parent, UnityEngine.InputSystem.InputActionAsset actions, string action)
        {
            GameObject go = Node(name, parent);
            Button bind = Button("Bind", go);
            // The rebind setting gets an empty setting key; it is tied to its action through the
            // fields set below instead.
            Component setting = Setting(go, "UISettingRebind", "", bind);
            UnityEngine.InputSystem.InputAction bound = actions.FindAction(action);
            Build.Set(setting, "m_Action", UnityEngine.InputSystem.InputActionReference.Create(bound));
            // Only the action's first binding is targeted, stored by its id as a string.
            Build.Set(setting, "m_BindingId", bound.bindings[0].id.ToString());
            Build.Set(setting, "m_DefaultInputActions", actions);
            Build.Set(setting, "bindButton", bind);
            Build.Set(setting, "resetButton", Button("Reset", go));
            // InputIcon builds both a key text and a button image, and UIInputIcon gets both so
            // either one can be used.
            Build.Set(setting, "input", InputIcon("Input", go));
            Build.Set(setting, "pressKeyText", Text("PressKey", go));
            Build.Set(setting, "selectedImage", Node("Selected", go));
            Build.Set(setting, "ResetControllerButtonVis", Node("ResetControllerButton", go));
            return setting;
        }

        // The icon or key name of an input prompt.
        public static Component InputIcon(string name, GameObject parent)
        {
            GameObject go = Node(name, parent);
            Component icon = Build.Script(go, "UIInputIcon");
            TextMeshProUGUI key = Text("Key", go);
            Build.Set(icon, "keyObj", key.gameObject);
            Build.Set(icon, "keyText", key);
            Image button = Image("Button", go);
            Build.Set(icon, "buttonObj", button.gameObject);
            Build.Set(icon, "buttonIcon", button);
            return icon;
        }

        /// <summary>
        /// Every setting widget gets its "Value" label as a child of its own root object, beside
        /// the control node made by its caller.
        /// </summary>
        private static Component Setting(GameObject go, string script, string key, Component control)
        {
            Component setting = Build.Script(go, script);
            Build.Set(setting, "settingKey", key);
            Build.Set(setting, "valueLabel", Text("Value", go));
            Build.Set(setting, "propertySelectable", control);
            return setting;
        }
    }
}
