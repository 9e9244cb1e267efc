// Stand-in for Unity's SceneManager, Scene and AsyncOperation (UnityEngine.SceneManagement, UnityEngine):
// scenes are builders the host registers by name; loading runs the builder.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public enum LocalPhysicsMode
    {
        None = 0,
        Physics2D = 1,
        Physics3D = 2
    }

    public enum UnloadSceneOptions
    {
        None = 0,
        UnloadAllEmbeddedSceneObjects = 1
    }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LocalPhysicsMode localPhysicsMode;

        public LoadSceneParameters(LoadSceneMode mode)
        {
            loadSceneMode = mode;
            localPhysicsMode = LocalPhysicsMode.None;
        }

        public LoadSceneParameters(LoadSceneMode mode, LocalPhysicsMode physicsMode)
        {
            loadSceneMode = mode;
            localPhysicsMode = physicsMode;
        }
    }

    internal sealed class SceneData
    {
        private static int _nextHandle;

        internal SceneData(string name, int buildIndex)
        {
            Handle = ++_nextHandle;
            Name = name;
            BuildIndex = buildIndex;
        }

        internal readonly int Handle;
        internal string Name;
        internal int BuildIndex;
        internal bool IsLoaded = true;
        internal bool IsDontDestroy;

        internal List<GameObject> Roots()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in World.GameObjects)
            {
                if (!go.IsDestroyed && !go.IsPrefabAsset && go.SceneData == this && go.RawTransform.ParentRaw == null)
                {
                    roots.Add(go);
                }
            }
            return roots;
        }
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly SceneData _data;

        internal Scene(SceneData data)
        {
            _data = data;
        }

        internal SceneData Data => _data;

        public int handle => _data?.Handle ?? 0;
        public string name => _data?.Name;
        /// <summary>
        /// The folder is fixed in this stub, unlike Unity, which gives the scene asset's real path.
        /// </summary>
        public string path => _data == null ? string.Empty : "Assets/Scenes/" + _data.Name + ".unity";
        public int buildIndex => _data?.BuildIndex ?? -1;
        public bool isLoaded => _data != null && _data.IsLoaded;
        /// <summary>
        /// isDirty and isSubScene are always false here.
        /// </summary>
        public bool isDirty => false;
        public bool isSubScene => false;
        public int rootCount => _data?.Roots().Count ?? 0;

        public bool IsValid() => _data != null;

        public GameObject[] GetRootGameObjects() => _data == null ? new GameObject[0] : _data.Roots().ToArray();

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            if (_data != null)
            {
                rootGameObjects.AddRange(_data.Roots());
            }
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.handle == rhs.handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.handle != rhs.handle;

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private sealed class PendingLoad
        {
            public string Name;
            public LoadSceneMode Mode;
            public AsyncOperation Operation;
            public SceneData Unload;
            public int RequestFrame;
        }

        private static readonly List<string> _buildOrder = new List<string>();
        private static readonly Dictionary<string, Action> _builders = new Dictionary<string, Action>();
        private static readonly List<SceneData> _loaded = new List<SceneData>();
        private static readonly List<PendingLoad> _pending = new List<PendingLoad>();
        private static SceneData _active;
        private static SceneData _building;
        private static SceneData _dontDestroy;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneData ActiveSceneData
        {
            get
            {
                if (_active == null)
                {
                    _active = new SceneData("Untitled", -1);
                    _loaded.Add(_active);
                }
                return _active;
            }
        }

        internal static SceneData CreationSceneData => _building ?? ActiveSceneData;

        internal static SceneData DontDestroyScene
        {
            get
            {
                if (_dontDestroy == null)
                {
                    _dontDestroy = new SceneData("DontDestroyOnLoad", -1) { IsDontDestroy = true };
                }
                return _dontDestroy;
            }
        }

        // Stand-in only: the host registers each scene by name as a builder that creates the scene's
        // GameObjects; registration order gives the build index (Unity's build settings).
        public static void RegisterScene(string name, Action build)
        {
            if (!_builders.ContainsKey(name))
            {
                _buildOrder.Add(name);
            }
            _builders[name] = build;
        }

        /// <summary>
        /// Both counts are the same list here. In Unity, sceneCount also counts scenes that are
        /// still loading or unloading.
        /// </summary>
        public static int sceneCount => _loaded.Count;
        public static int loadedSceneCount => _loaded.Count;
        public static int sceneCountInBuildSettings => _buildOrder.Count;

        public static Scene GetActiveScene() => new Scene(ActiveSceneData);

        public static bool SetActiveScene(Scene scene)
        {
            if (scene.Data == null || !_loaded.Contains(scene.Data))
            {
                return false;
            }
            SceneData previous = ActiveSceneData;
            _active = scene.Data;
            if (previous != _active)
            {
                activeSceneChanged?.Invoke(new Scene(previous), scene);
            }
            return true;
        }

        public static Scene GetSceneAt(int index) => new Scene(_loaded[index]);

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData s in _loaded)
            {
                if (s.Name == name)
                {
                    return new Scene(s);
                }
            }
            return new Scene(null);
        }

        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            foreach (SceneData s in _loaded)
            {
                if (s.BuildIndex == buildIndex)
                {
                    return new Scene(s);
                }
            }
            return new Scene(null);
        }

        public static Scene CreateScene(string sceneName)
        {
            var s = new SceneData(sceneName, -1);
            _loaded.Add(s);
            return new Scene(s);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go != null && scene.Data != null && go.RawTransform.ParentRaw == null)
            {
                World.SetTreeScene(go, false, scene.Data);
            }
        }

        private static string NameOf(int sceneBuildIndex)
        {
            return sceneBuildIndex >= 0 && sceneBuildIndex < _buildOrder.Count ? _buildOrder[sceneBuildIndex] : null;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Queue(sceneName, mode, null);
        }

        /// <summary>
        /// The returned Scene is always invalid here, unlike Unity, which returns the scene being
        /// loaded. The local physics mode is ignored.
        /// </summary>
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters)
        {
            Queue(sceneName, parameters.loadSceneMode, null);
            return new Scene(null);
        }

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            string name = NameOf(sceneBuildIndex);
            if (name == null)
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            Queue(name, mode, null);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            if (!Queue(sceneName, mode, op))
            {
                return null;
            }
            return op;
        }

        /// <summary>
        /// The local physics mode in the parameters is dropped.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => LoadSceneAsync(sceneName, parameters.loadSceneMode);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            string name = NameOf(sceneBuildIndex);
            if (name == null)
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            return LoadSceneAsync(name, mode);
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        /// <summary>
        /// The options are ignored in this stub.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options) => UnloadSceneAsync(scene);

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            // Unlike Unity, which refuses to unload the only loaded scene, this stub unloads it.
            // The active scene then becomes null until ActiveSceneData creates a new "Untitled"
            // scene.
            if (scene.Data == null || !_loaded.Contains(scene.Data))
            {
                Debug.LogError("Scene to unload is invalid");
                return null;
            }
            var op = new AsyncOperation();
            _pending.Add(new PendingLoad { Unload = scene.Data, Operation = op, RequestFrame = Time.frameCount });
            return op;
        }

        private static bool Queue(string sceneName, LoadSceneMode mode, AsyncOperation op)
        {
            string resolved = Resolve(sceneName);
            if (resolved == null)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return false;
            }
            _pending.Add(new PendingLoad { Name = resolved, Mode = mode, Operation = op, RequestFrame = Time.frameCount });
            return true;
        }

        private static string Resolve(string sceneName)
        {
            if (sceneName == null)
            {
                return null;
            }
            if (_builders.ContainsKey(sceneName))
            {
                return sceneName;
            }
            foreach (string n in _buildOrder)
            {
                if (sceneName.EndsWith("/" + n) || sceneName.EndsWith("/" + n + ".unity") || sceneName == n + ".unity")
                {
                    return n;
                }
            }
            return null;
        }

        // Called once a frame by PlayerLoop.Step: loads requested on an earlier frame are carried out.
        internal static void ProcessPending()
        {
            foreach (PendingLoad p in _pending.ToArray())
            {
                if (p.RequestFrame >= Time.frameCount)
                {
                    continue;
                }
                if (p.Operation != null)
                {
                    if (p.Unload == null && !p.Operation.allowSceneActivation)
                    {
                        p.Operation.SetProgress(0.9f);
                        continue;
                    }
                    if (p.Operation.progress < 0.9f && p.Unload == null)
                    {
                        p.Operation.SetProgress(0.9f);
                        continue;
                    }
                }
                _pending.Remove(p);
                if (p.Unload != null)
                {
                    Unload(p.Unload);
                }
                else
                {
                    Load(p.Name, p.Mode);
                }
                p.Operation?.Complete();
            }
        }

        private static void Unload(SceneData scene)
        {
            foreach (GameObject root in scene.Roots())
            {
                World.DestroyNow(root);
            }
            scene.IsLoaded = false;
            _loaded.Remove(scene);
            if (_active == scene)
            {
                _active = _loaded.Count > 0 ? _loaded[0] : null;
            }
            sceneUnloaded?.Invoke(new Scene(scene));
        }

        private static void Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData s in _loaded.ToArray())
                {
                    Unload(s);
                }
                Time.LevelLoadTime = Time.TimeD;
            }
            var scene = new SceneData(name, _buildOrder.IndexOf(name));
            _loaded.Add(scene);
            SceneData previousActive = _active;
            if (mode == LoadSceneMode.Single || _active == null)
            {
                _active = scene;
            }
            SceneData previousBuilding = _building;
            _building = scene;
            Lifecycle.Suspended++;
            try
            {
                _builders[name]?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                Lifecycle.Suspended--;
                _building = previousBuilding;
            }
            foreach (GameObject root in scene.Roots())
            {
                Lifecycle.ActivateTree(root);
            }
            if (previousActive != _active)
            {
                activeSceneChanged?.Invoke(new Scene(previousActive), new Scene(_active));
            }
            sceneLoaded?.Invoke(new Scene(scene), mode);
        }

        internal static void Reset()
        {
            _pending.Clear();
            _loaded.Clear();
            _builders.Clear();
            _buildOrder.Clear();
            _active = null;
            _building = null;
            _dontDestroy = null;
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private float _progress;
        private bool _isDone;
        private Action<AsyncOperation> _completed;

        public bool isDone => _isDone;
        public float progress => _progress;
        /// <summary>
        /// Stored only: ProcessPending never orders loads by priority.
        /// </summary>
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (_isDone)
                {
                    value(this);
                }
                else
                {
                    _completed += value;
                }
            }
            remove => _completed -= value;
        }

        internal void SetProgress(float value) => _progress = value;

        internal void Complete()
        {
            _progress = 1f;
            _isDone = true;
            Action<AsyncOperation> handlers = _completed;
            _completed = null;
            handlers?.Invoke(this);
        }
    }
}
