using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Mirror;
using Photon.Voice.Unity;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    // The Unity player's part: registers the scenes, loads the bootstrap scene, steps frames and passes
    // the player's typed input (buttons, microphone, input actions) to the game.
    public sealed class GamePlayer
    {
        public const string BootstrapSceneName = "Bootstrap";
        public const string MenuSceneName = "Menu";
        public const string GameSceneName = "Game";

        private readonly List<(Action release, int releaseFrame)> _held = new List<(Action, int)>();
        private readonly List<string> _log = new List<string>();
        private bool _quitRequested;
        private bool _shutDown;

        public IReadOnlyList<string> Log => _log;
        public bool Quitting => _quitRequested || _shutDown;

        public void Boot(string dataFolder, string steamUser = null)
        {
            PlayerLoop.Reset();
            ClearStaticEvents();
            NameLayers();
            UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline = Presentation.Pipeline();
            Application.SetDataFolder(dataFolder);
            InstallStreamingAssets();
            Application.logMessageReceived += OnLog;
            Application.quitting += OnQuitting;
            if (!string.IsNullOrEmpty(steamUser))
            {
                SteamAPI.SetLocalUser(steamUser, 0);
            }

            SceneManager.RegisterScene(BootstrapSceneName, () => AsBuilt(BootstrapScene.Create));
            SceneManager.RegisterScene(MenuSceneName, () => AsBuilt(MenuScene.Create));
            SceneManager.RegisterScene(GameSceneName, () => AsBuilt(GameScene.Create));
            SceneManager.LoadScene(BootstrapSceneName);
        }

        public void Step(int frames = 1)
        {
            for (int i = 0; i < frames && !Quitting; i++)
            {
                PlayerLoop.Step();
                ReleaseHeld();
            }
        }

        // A scene as the build holds it: Mirror's scene post-process leaves its networked objects inactive, to
        // wake when the server spawns them.
        private static void AsBuilt(Action create)
        {
            create();
            foreach (NetworkIdentity identity in UnityEngine.Object.FindObjectsByType<NetworkIdentity>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (identity.netId == 0)
                {
                    identity.gameObject.SetActive(false);
                }
            }
        }

        // The project's layers, as its settings name them: the numbers the game's own masks hold (entities 64,
        // ground 1 << 7, props and interactables 256, ragdolls left out of sight lines 512, obstacles 1024).
        private static void NameLayers()
        {
            string[] names = { "Entity", "Ground", "Prop", "Ragdoll", "Obstacles" };
            for (int i = 0; i < names.Length; i++)
            {
                LayerMask.SetLayerName(6 + i, names[i]);
            }
        }

        // A start is a new process: the game's static events keep no handlers from a run before (a task of an
        // abandoned round would answer for prefabs that are gone).
        private static void ClearStaticEvents()
        {
            foreach (Type type in typeof(ZALVIFEN.Interactable).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
            {
                foreach (EventInfo e in type.GetEvents(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    type.GetField(e.Name, BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, null);
                }
            }
        }

        // The build's StreamingAssets (the game's data files, copied beside the host) where the game reads them.
        private static void InstallStreamingAssets()
        {
            string shipped = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
            if (!Directory.Exists(shipped))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(Application.streamingAssetsPath, Path.GetRelativePath(shipped, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        // Carries out one typed line; each line takes at least one frame. Returns false on an unknown line.
        public bool Execute(string line)
        {
            string[] words = (line ?? string.Empty).Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }
            string command = words[0].ToLowerInvariant();
            string rest = words.Length > 1 ? words[1].Trim() : string.Empty;

            switch (command)
            {
                case "click":
                    Click(rest);
                    break;
                case "say":
                    MicWrapper.Say(rest);
                    if (VoskSpeechToText.Say(rest) == 0)
                    {
                        Report("nobody is listening to the microphone");
                    }
                    break;
                case "sing":
                    string[] sing = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (sing.Length != 2 || !TryPitch(sing[0], out float hz) || !int.TryParse(sing[1], out int singFrames) || singFrames < 1)
                    {
                        Report("usage: sing <note as the puzzles show it (E:4, C#:3) or Hz> <frames>");
                        return false;
                    }
                    MicWrapper.Sing(hz, singFrames * PlayerLoop.FrameDeltaTime);
                    break;
                case "press":
                    Hold(rest, 1);
                    break;
                case "hold":
                    string[] hold = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (hold.Length != 2 || !int.TryParse(hold[1], out int holdFrames))
                    {
                        Report("usage: hold <action> <frames>");
                        return false;
                    }
                    Hold(hold[0], holdFrames);
                    break;
                case "set":
                    SetValue(rest);
                    break;
                case "select":
                    Point(rest);
                    break;
                case "key":
                    Key(rest);
                    break;
                case "wait":
                    if (!int.TryParse(rest, out int frames) || frames < 0)
                    {
                        Report("usage: wait <frames>");
                        return false;
                    }
                    Step(frames);
                    return true;
                case "buttons":
                    ListButtons();
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    Report($"unknown line '{line}' (click, select, say, sing, press, hold, key, set, wait, buttons, quit)");
                    return false;
            }

            Step();
            return true;
        }

        // As the player closes: OnApplicationQuit to every script, then every object is destroyed.
        public void Shutdown()
        {
            if (_shutDown)
            {
                return;
            }
            _shutDown = true;

            foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                MethodInfo quit = FindMethod(behaviour.GetType(), "OnApplicationQuit");
                if (quit == null)
                {
                    continue;
                }
                try
                {
                    quit.Invoke(behaviour, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }

            // The newest first: what the game spawned goes before the scenes' managers it reports to.
            Transform[] roots = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(t => t.parent == null)
                .OrderByDescending(t => t.gameObject.GetInstanceID())
                .ToArray();
            foreach (Transform root in roots)
            {
                if (root != null)
                {
                    UnityEngine.Object.DestroyImmediate(root.gameObject);
                }
            }

            Application.logMessageReceived -= OnLog;
            Application.quitting -= OnQuitting;
        }

        // Whether an active, interactable button of that name is there to click.
        public bool CanClick(string name)
        {
            Selectable button = FindButton(name, 1);
            return button != null && button.IsInteractable();
        }

        // The n-th (from 1) button of that name that a pointer reaches; a button made from a prefab answers to the
        // prefab's name too (without "(Clone)").
        private static Selectable FindButton(string name, int n)
        {
            return Clickables().Where(s => Named(s.gameObject, name)).ElementAtOrDefault(n - 1);
        }

        // A button, or else any object a pointer reaches (a setting's row, a panel).
        private static GameObject Target(string name, int n)
        {
            return FindButton(name, n)?.gameObject ?? UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Select(t => t.gameObject).Where(go => Named(go, name) && Reachable(go)).ElementAtOrDefault(n - 1);
        }

        private static bool Named(GameObject go, string name)
        {
            return string.Equals(go.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(go.name, name + "(Clone)", StringComparison.OrdinalIgnoreCase);
        }

        // As Unity's graphic raycaster: a pointer reaches no object that is hidden or under a canvas group that lets raycasts through.
        private static bool Reachable(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.blocksRaycasts)
                {
                    return false;
                }
            }
            return go.activeInHierarchy;
        }

        private void Click(string rest)
        {
            GameObject target = Point(rest);
            if (target != null && !ExecuteEvents.Execute(target, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler))
            {
                Report($"'{rest}' does not take a click");
            }
        }

        // The pointer pressed on "<name> [<n>]", the n-th of that name.
        private GameObject Point(string rest)
        {
            string[] words = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string name = rest;
            int n = 1;
            if (words.Length == 2 && int.TryParse(words[1], out int nth))
            {
                name = words[0];
                n = nth;
            }
            GameObject target = Target(name, n);
            if (target == null)
            {
                Report($"no active button '{rest}' (type 'buttons' for the list)");
            }
            return target != null && Press(target) ? target : null;
        }

        // As a pointer press: a selectable target is selected (anything else deselected); false if it is not interactable.
        private static bool Press(GameObject target)
        {
            Selectable selectable = target.GetComponent<Selectable>();
            if (selectable != null && !selectable.IsInteractable())
            {
                Report($"'{target.name}' is not interactable");
                return false;
            }
            EventSystem.current.SetSelectedGameObject(selectable != null ? target : null);
            return true;
        }

        // A slider moved to a value, a dropdown's option picked by its text or text typed into a field, each found by its
        // name or the name of the setting that holds it. False if there is no such control.
        private static bool SetControl(string name, string value)
        {
            Selectable control = Target(name, 1)?.GetComponentsInChildren<Selectable>().FirstOrDefault(s => s is Slider || s is TMP_Dropdown || s is TMP_InputField);
            if (control == null || !Press(control.gameObject))
            {
                return control != null;
            }
            switch (control)
            {
                case Slider slider when float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number):
                    slider.value = number;
                    break;
                case TMP_Dropdown dropdown when dropdown.options.FindIndex(o => string.Equals(o.text, value, StringComparison.OrdinalIgnoreCase)) is int option && option >= 0:
                    dropdown.value = option;
                    break;
                case TMP_InputField field:
                    field.text = value;
                    break;
                default:
                    Report($"'{name}' takes no '{value}'");
                    break;
            }
            return true;
        }

        // A keyboard key by its name in the Input System ("space", "1", "delete"), pressed for frames (one if not given): the
        // actions bound to it, an interactive rebind waiting for a key and the legacy Input's key all see it.
        private void Key(string rest)
        {
            string[] words = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int frames = 1;
            if (words.Length == 0 || words.Length > 2 || (words.Length == 2 && !int.TryParse(words[1], out frames)) || frames < 1)
            {
                Report("usage: key <name> [<frames>]");
                return;
            }
            string path = "<Keyboard>/" + words[0];
            Enum.TryParse(char.IsDigit(words[0][0]) ? "Alpha" + words[0] : words[0].Replace("Ctrl", "Control"), true, out KeyCode code);
            InputSystem.SetKey(path, true);
            Input.SetKey(code, true);
            _held.Add((() => { InputSystem.SetKey(path, false); Input.SetKey(code, false); }, Time.frameCount + frames));
        }

        private void Hold(string action, int frames)
        {
            if (string.IsNullOrEmpty(action) || frames < 1)
            {
                Report("usage: press <action> | hold <action> <frames>");
                return;
            }
            if (InputSystem.Press(action) == 0)
            {
                Report($"no enabled input action '{action}'");
            }
            _held.Add((() => InputSystem.Release(action), Time.frameCount + frames));
        }

        private void SetValue(string rest)
        {
            string[] parts = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1 && SetControl(parts[0], rest.Substring(parts[0].Length).Trim()))
            {
                return;
            }
            float[] numbers = parts.Skip(1).Select(p => float.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : float.NaN).ToArray();
            if (parts.Length < 2 || parts.Length > 3 || numbers.Any(float.IsNaN))
            {
                Report("usage: set <action> <x> [<y>]");
                return;
            }
            object value = numbers.Length == 1 ? numbers[0] : new Vector2(numbers[0], numbers[1]);
            if (InputSystem.SetValue(parts[0], value) == 0)
            {
                Report($"no enabled input action '{parts[0]}'");
            }
        }

        // A pitch as the pitch puzzles show a note (E:4; the colon may be left out) or a number of Hz.
        private static bool TryPitch(string text, out float hz)
        {
            Match note = Regex.Match(text, "^([A-G]#?):?([0-9])$", RegexOptions.IgnoreCase);
            int name = note.Success ? Enumerable.Range(0, 12).FirstOrDefault(i => ZALVIFEN.PawnVoiceDSP.GetNoteName(i) == note.Groups[1].Value.ToUpperInvariant(), -1) : -1;
            if (name >= 0)
            {
                hz = ZALVIFEN.PawnVoiceDSP.FrequencyFromNoteAndOctave(name, note.Groups[2].Value[0] - '0');
                return true;
            }
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out hz) && hz > 0f;
        }

        private void ReleaseHeld()
        {
            for (int i = _held.Count - 1; i >= 0; i--)
            {
                if (Time.frameCount >= _held[i].releaseFrame)
                {
                    _held[i].release();
                    _held.RemoveAt(i);
                }
            }
        }

        private void ListButtons()
        {
            string[] names = Clickables().Select(s => s.IsInteractable() ? s.gameObject.name : s.gameObject.name + " (not interactable)").ToArray();
            Report(names.Length == 0 ? "no active buttons" : "buttons: " + string.Join(", ", names));
        }

        private static IEnumerable<Selectable> Clickables()
        {
            return UnityEngine.Object.FindObjectsByType<Selectable>(FindObjectsSortMode.None)
                .Where(s => s.isActiveAndEnabled && s is ISubmitHandler && Reachable(s.gameObject));
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }

        private void OnQuitting()
        {
            _quitRequested = true;
        }

        private void OnLog(string message, string stackTrace, LogType type)
        {
            _log.Add(message);
        }

        private static void Report(string message)
        {
            Console.WriteLine("[Host] " + message);
        }
    }
}
