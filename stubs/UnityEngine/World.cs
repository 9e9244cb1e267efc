// Stand-in for Unity's native object registry (UnityEngine): live objects, scenes, destruction.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps static lists of GameObjects, MonoBehaviours and ScriptableObjects, plus a queue of
    /// destructions that come due at a later Time.TimeD. Each behaviour is inserted after the
    /// entries whose DefaultExecutionOrder is lower or equal, so the list stays sorted by that
    /// order and keeps arrival order within it. Scene moves set IsPrefabAsset and SceneData across
    /// a whole tree gathered by GameObject.CollectTree; prefab assets stay registered, but
    /// LiveGameObjects and FindAll skip them. Destroying a GameObject runs three passes over its
    /// tree: Lifecycle.Disable for behaviours with EnableCalled, then OnDestroy for awakened ones,
    /// then unparenting and marking each component and object destroyed.
    /// </summary>
    internal static class World
    {
        private sealed class PendingDestroy
        {
            public Object Target;
            public double Due;
        }

        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<ScriptableObject> ScriptableObjects = new List<ScriptableObject>();
        private static readonly List<PendingDestroy> _pending = new List<PendingDestroy>();
        private static readonly Dictionary<Type, int> _executionOrder = new Dictionary<Type, int>();

        internal static int ExecutionOrder(Type t)
        {
            if (!_executionOrder.TryGetValue(t, out int order))
            {
                order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                _executionOrder[t] = order;
            }
            return order;
        }

        internal static IEnumerable<GameObject> LiveGameObjects()
        {
            foreach (GameObject go in GameObjects.ToArray())
            {
                if (!go.IsDestroyed && !go.IsPrefabAsset)
                {
                    yield return go;
                }
            }
        }

        internal static void EnterScene(GameObject go, SceneData scene)
        {
            go.IsPrefabAsset = false;
            go.SceneData = scene;
            if (!GameObjects.Contains(go))
            {
                GameObjects.Add(go);
            }
        }

        internal static void Register(GameObject go)
        {
            if (!GameObjects.Contains(go))
            {
                GameObjects.Add(go);
            }
        }

        internal static void LeaveScene(GameObject root)
        {
            bool wasActive = root.activeInHierarchy;
            var tree = new List<GameObject>();
            GameObject.CollectTree(root, tree);
            foreach (GameObject go in tree)
            {
                go.IsPrefabAsset = true;
                go.SceneData = null;
            }
            if (wasActive)
            {
                Lifecycle.DeactivateTree(root);
            }
        }

        internal static void SetTreeScene(GameObject root, bool prefab, SceneData scene)
        {
            var tree = new List<GameObject>();
            GameObject.CollectTree(root, tree);
            foreach (GameObject go in tree)
            {
                go.IsPrefabAsset = prefab;
                go.SceneData = prefab ? null : scene;
                Register(go);
            }
        }

        internal static void MoveToDontDestroyOnLoad(GameObject root)
        {
            if (root.IsPrefabAsset)
            {
                return;
            }
            SetTreeScene(root, false, SceneManager.DontDestroyScene);
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                int order = ExecutionOrder(mb.GetType());
                int index = Behaviours.Count;
                while (index > 0 && ExecutionOrder(Behaviours[index - 1].GetType()) > order)
                {
                    index--;
                }
                Behaviours.Insert(index, mb);
            }
            c.OnStandInAdded();
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            _pending.Add(new PendingDestroy { Target = obj, Due = Time.TimeD + Math.Max(0f, delay) });
        }

        internal static void ProcessPendingDestroys()
        {
            if (_pending.Count == 0)
            {
                return;
            }
            foreach (PendingDestroy p in _pending.ToArray())
            {
                if (p.Due <= Time.TimeD + 1e-5)
                {
                    _pending.Remove(p);
                    DestroyNow(p.Target);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject '" + t.DisplayName + "' instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    DestroyScriptableObject(so);
                    break;
                default:
                    obj.IsDestroyed = true;
                    break;
            }
        }

        private static void DestroyGameObject(GameObject root)
        {
            var tree = new List<GameObject>();
            GameObject.CollectTree(root, tree);
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.Components.ToArray())
                {
                    if (c is Behaviour b && b.EnableCalled)
                    {
                        Lifecycle.Disable(b);
                    }
                }
            }
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.Components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.AwakeCalled && !mb.IsDestroyed)
                    {
                        Messages.Invoke(mb, "OnDestroy");
                    }
                }
            }
            Transform parent = root.RawTransform.ParentRaw;
            if (parent != null)
            {
                parent.ChildrenRaw.Remove(root.RawTransform);
            }
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.Components.ToArray())
                {
                    RemoveComponent(c);
                }
                go.IsDestroyed = true;
                GameObjects.Remove(go);
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Behaviour b && b.EnableCalled)
            {
                Lifecycle.Disable(b);
            }
            if (c is MonoBehaviour mb && mb.AwakeCalled && !mb.IsDestroyed)
            {
                Messages.Invoke(mb, "OnDestroy");
            }
            RemoveComponent(c);
            c.RawGameObject?.Components.Remove(c);
        }

        private static void RemoveComponent(Component c)
        {
            if (c.IsDestroyed)
            {
                return;
            }
            if (c is MonoBehaviour mb)
            {
                Scheduler.StopOwnedBy(mb);
                Behaviours.Remove(mb);
                mb.CancelDestroyToken();
            }
            c.OnStandInRemoved();
            c.IsDestroyed = true;
        }

        private static void DestroyScriptableObject(ScriptableObject so)
        {
            if (so.EnableCalled)
            {
                so.EnableCalled = false;
                Messages.Invoke(so, "OnDisable");
            }
            Messages.Invoke(so, "OnDestroy");
            so.IsDestroyed = true;
            ScriptableObjects.Remove(so);
        }

        internal static List<Object> FindAll(Type type, bool includeInactive, bool sortById)
        {
            var result = new List<Object>();
            bool wantGameObjects = type.IsAssignableFrom(typeof(GameObject));
            bool wantComponents = type.IsInterface || typeof(Component).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(Component));
            bool wantScriptables = type.IsInterface || typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(ScriptableObject));
            foreach (GameObject go in GameObjects.ToArray())
            {
                if (go.IsDestroyed || go.IsPrefabAsset || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }
                if (wantGameObjects)
                {
                    result.Add(go);
                }
                if (wantComponents)
                {
                    foreach (Component c in go.Components)
                    {
                        if (!c.IsDestroyed && type.IsInstanceOfType(c))
                        {
                            result.Add(c);
                        }
                    }
                }
            }
            if (wantScriptables)
            {
                foreach (ScriptableObject so in ScriptableObjects)
                {
                    if (!so.IsDestroyed && type.IsInstanceOfType(so))
                    {
                        result.Add(so);
                    }
                }
            }
            if (sortById)
            {
                result.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            }
            return result;
        }

        internal static void Clear()
        {
            foreach (GameObject go in GameObjects.ToArray())
            {
                if (!go.IsDestroyed && go.RawTransform.ParentRaw == null)
                {
                    DestroyNow(go);
                }
            }
            foreach (ScriptableObject so in ScriptableObjects.ToArray())
            {
                DestroyNow(so);
            }
            GameObjects.Clear();
            Behaviours.Clear();
            ScriptableObjects.Clear();
            _pending.Clear();
        }
    }
}
