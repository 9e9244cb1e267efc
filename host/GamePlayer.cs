using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Mirror;
using Steamworks;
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

        private readonly List<(string action, int releaseFrame)> _held = new List<(string, int)>();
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
                    if (VoskSpeechToText.Say(rest) == 0)
                    {
                        Report("nobody is listening to the microphone");
                    }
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
                    Report($"unknown line '{line}' (click, say, press, hold, set, wait, buttons, quit)");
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
            Selectable button = FindButton(name);
            return button != null && button.IsInteractable();
        }

        private static Selectable FindButton(string name)
        {
            // A button made from a prefab answers to the prefab's name too (without "(Clone)").
            return Clickables().FirstOrDefault(s => s.gameObject.name == name)
                ?? Clickables().FirstOrDefault(s => string.Equals(s.gameObject.name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s.gameObject.name, name + "(Clone)", StringComparison.OrdinalIgnoreCase));
        }

        private void Click(string name)
        {
            GameObject target = FindButton(name)?.gameObject ?? GameObject.Find(name);
            if (target == null)
            {
                Report($"no active button '{name}' (type 'buttons' for the list)");
                return;
            }
            if (!ExecuteEvents.Execute(target, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler))
            {
                Report($"'{name}' does not take a click");
            }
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
            _held.Add((action, Time.frameCount + frames));
        }

        private void SetValue(string rest)
        {
            string[] parts = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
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

        private void ReleaseHeld()
        {
            for (int i = _held.Count - 1; i >= 0; i--)
            {
                if (Time.frameCount >= _held[i].releaseFrame)
                {
                    InputSystem.Release(_held[i].action);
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
                .Where(s => s.isActiveAndEnabled && s is ISubmitHandler);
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
