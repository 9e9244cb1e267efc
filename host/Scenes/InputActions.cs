/*
 * Builds one input actions asset from a fixed table of map, action, type and binding rows, and
 * gives it to an input manager together with the mappings that tie the game's input targets to
 * those actions. The asset is made on first use of Asset and cached, so the manager's actions and
 * its mappings come from the same instance. Mappings matches each InputTarget value to the action
 * of the same name through reflection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Host
{
    // The game's input actions asset: one action for each input target of the game (InputTarget), named
    // after it, so that "press Jump" on the host's input reaches the game's jump.
    public static class InputActions
    {
        /// <summary>
        /// The one binding group that every binding is added to.
        /// </summary>
        private const string KeyboardMouse = "Keyboard&Mouse";

        /// <summary>
        /// Rows that share a map name go into one action map, in table order. E and Escape appear
        /// in both Player and UI, but as separate actions in separate maps.
        /// </summary>
        private static readonly (string map, string name, InputActionType type, string binding)[] _actions =
        {
            ("Player", "Move", InputActionType.Value, "<Keyboard>/w"),
            ("Player", "Look", InputActionType.Value, "<Mouse>/delta"),
            ("Player", "Scroll", InputActionType.Value, "<Mouse>/scroll"),
            ("Player", "Jump", InputActionType.Button, "<Keyboard>/space"),
            ("Player", "Crouch", InputActionType.Button, "<Keyboard>/leftCtrl"),
            ("Player", "Sprint", InputActionType.Button, "<Keyboard>/leftShift"),
            ("Player", "Ragdoll", InputActionType.Button, "<Keyboard>/r"),
            ("Player", "Fire", InputActionType.Button, "<Mouse>/leftButton"),
            ("Player", "Interact", InputActionType.Button, "<Keyboard>/e"),
            ("Player", "Drop", InputActionType.Button, "<Keyboard>/g"),
            ("Player", "Use", InputActionType.Button, "<Mouse>/rightButton"),
            ("Player", "View", InputActionType.Button, "<Keyboard>/v"),
            ("Player", "Emote", InputActionType.Button, "<Keyboard>/b"),
            ("Player", "Kick", InputActionType.Button, "<Keyboard>/f"),
            ("Player", "TaskList", InputActionType.Button, "<Keyboard>/tab"),
            ("Player", "SwitchHands", InputActionType.Button, "<Keyboard>/x"),
            ("Player", "Slot1", InputActionType.Button, "<Keyboard>/1"),
            ("Player", "Slot2", InputActionType.Button, "<Keyboard>/2"),
            ("Player", "Slot3", InputActionType.Button, "<Keyboard>/3"),
            ("Player", "PushToTalk", InputActionType.Button, "<Keyboard>/t"),
            ("Player", "Settings", InputActionType.Button, "<Keyboard>/escape"),
            ("UI", "Previous", InputActionType.Button, "<Keyboard>/q"),
            ("UI", "Next", InputActionType.Button, "<Keyboard>/e"),
            ("UI", "Submit", InputActionType.Button, "<Keyboard>/enter"),
            ("UI", "Cancel", InputActionType.Button, "<Keyboard>/escape"),
            ("UI", "UIClear", InputActionType.Button, "<Keyboard>/delete"),
        };

        /// <summary>
        /// Null until Asset is first read; after that every caller gets this same instance.
        /// </summary>
        private static InputActionAsset _asset;

        // The one asset of the project, which every scene that names it shares.
        public static InputActionAsset Asset => _asset != null ? _asset : (_asset = Create());

        private static InputActionAsset Create()
        {
            InputActionAsset asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.name = "PlayerControls";
            // Ensures each map is added to the asset only once. For example, the first "Player"
            // row creates the Player map, the next twenty rows reuse it, and "Previous" creates
            // the UI map.
            var maps = new Dictionary<string, InputActionMap>();
            foreach ((string map, string name, InputActionType type, string binding) in _actions)
            {
                if (!maps.TryGetValue(map, out InputActionMap actionMap))
                {
                    actionMap = asset.AddActionMap(map);
                    maps.Add(map, actionMap);
                }
                // Each action gets exactly one binding, in the Keyboard&Mouse group.
                actionMap.AddAction(name, type).AddBinding(binding, groups: KeyboardMouse);
            }
            return asset;
        }

        // The input manager each content scene holds, made before the scene's UI that reads it on waking: once
        // the scene's scripts are awake it tells the scene's UI the input mode.
        public static Component Manager()
        {
            Component inputManager = Build.Script(Build.Object("InputManager"), "InputManager");
            Build.Set(inputManager, "_inputActions", Asset);
            // Mappings looks up actions in the same cached asset that is set just above.
            Build.Set(inputManager, "_inputMappings", Mappings(Asset));
            return inputManager;
        }

        // The input manager's mappings: each InputTarget to the action of its name.
        private static object[] Mappings(InputActionAsset asset)
        {
            Type target = Build.ScriptType("InputTarget");
            Type mapping = Build.ScriptType("InputMapping");
            // If either script type cannot be found, the manager gets an empty mapping list
            // instead of a failure.
            if (target == null || mapping == null)
            {
                return new object[0];
            }
            var mappings = new List<object>();
            foreach (object value in Enum.GetValues(target))
            {
                // Any target whose name has no matching action in the table is skipped, so it gets
                // no mapping.
                InputAction action = asset.FindAction(value.ToString());
                if (action != null)
                {
                    // Builds an InputMapping by passing the target value and a reference to its
                    // action as constructor arguments.
                    mappings.Add(Activator.CreateInstance(mapping, value, InputActionReference.Create(action)));
                }
            }
            return mappings.ToArray();
        }
    }
}
