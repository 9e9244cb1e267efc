/*
 * Scenes loaded through any instance are tracked in one static list, which Single mode uses to
 * choose what to unload. Each asynchronous load or unload adds an interceptor to Trigger that
 * reports done only when its operation finishes. A loaded scene becomes the active scene once its
 * load completes.
 */
using System.Collections.Generic;
using BAP.HFSM;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZALVIFEN.Prototype
{
    // Loads a content scene next to the bootstrap scene while the state runs, as the active scene. The
    // state's enter waits until the scene has loaded (or unloaded).
    //   Additive: load on enter, unload on exit.
    //   Single:   unload the other content scenes loaded this way, load this one, keep it on exit.
    //   Unload:   unload the scene on enter.
    public class SceneLoadAdditive : StateBehaviour
    {
        public enum Mode
        {
            Additive,
            Single,
            Unload
        }

        /// <summary>
        /// Static, so it is shared by every instance and outlives any single state.
        /// </summary>
        private static readonly List<string> _contentScenes = new List<string>();

        private readonly string _sceneName;
        private Mode _mode = Mode.Additive;

        public SceneLoadAdditive(string sceneName)
        {
            _sceneName = sceneName;
        }

        /// <summary>
        /// Returns this so the mode can be chained after the constructor.
        /// </summary>
        public SceneLoadAdditive SetMode(Mode mode)
        {
            _mode = mode;
            return this;
        }

        public override void OnEnter()
        {
            if (string.IsNullOrEmpty(_sceneName))
            {
                Debug.LogError("[SceneLoadAdditive] No scene name set");
                return;
            }

            switch (_mode)
            {
                case Mode.Additive:
                    Load();
                    break;

                case Mode.Single:
                    // Iterates over a copy because Unload removes entries from the list.
                    foreach (string other in _contentScenes.ToArray())
                    {
                        if (other != _sceneName)
                            Unload(other, false);
                    }
                    Load();
                    break;

                case Mode.Unload:
                    Unload(_sceneName, false);
                    break;
            }
        }

        public override void OnExit()
        {
            if (_mode == Mode.Additive && !string.IsNullOrEmpty(_sceneName))
                Unload(_sceneName, true);
        }

        private void Load()
        {
            // Added before the isLoaded check, so an already loaded scene is still tracked for
            // later Single unloads.
            if (!_contentScenes.Contains(_sceneName))
                _contentScenes.Add(_sceneName);

            if (SceneManager.GetSceneByName(_sceneName).isLoaded)
                return;

            AsyncOperation operation = SceneManager.LoadSceneAsync(_sceneName, LoadSceneMode.Additive);
            if (operation == null)
            {
                Debug.LogError($"[SceneLoadAdditive] Could not load scene '{_sceneName}'");
                // Dropped from tracking so a failed load is never targeted by an unload.
                _contentScenes.Remove(_sceneName);
                return;
            }

            // Activated only on completion, since a scene must be loaded before it can become
            // active.
            operation.completed += _ => SceneManager.SetActiveScene(SceneManager.GetSceneByName(_sceneName));
            Trigger.AddEnterInterceptor(() => operation.isDone);
        }

        private void Unload(string sceneName, bool onExit)
        {
            // Removed from tracking even if the scene isn't currently loaded.
            _contentScenes.Remove(sceneName);

            if (!SceneManager.GetSceneByName(sceneName).isLoaded)
                return;

            AsyncOperation operation = SceneManager.UnloadSceneAsync(sceneName);
            if (operation == null)
                return;

            // On exit the wait holds the exit. Otherwise it joins the enter's waits, so Single
            // mode waits for both the unloads and the new load.
            if (onExit)
                Trigger.AddExitInterceptor(() => operation.isDone);
            else
                Trigger.AddEnterInterceptor(() => operation.isDone);
        }
    }
}
