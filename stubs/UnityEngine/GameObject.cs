// Stand-in for Unity's GameObject (UnityEngine).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// A GameObject owns an ordered component list whose first entry is its Transform, and it
    /// registers with World on creation, in the creation scene or, for prefab assets, outside any
    /// scene. AddComponent handles Transform and RectTransform specially and honors
    /// DisallowMultipleComponent and RequireComponent. It then reports the new component to World,
    /// and to Lifecycle when the object is active. Lookups skip destroyed components, and the
    /// children and parent searches walk the Transform hierarchy depth-first or upward. SetActive
    /// notifies Lifecycle only when activeInHierarchy flips, and the static Find methods scan
    /// World's live objects.
    /// </summary>
    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private Transform _transform;
        private bool _activeSelf = true;
        private string _tag = "Untagged";
        private int _layer;
        internal bool IsPrefabAsset;
        internal SceneData SceneData;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0)
        {
            foreach (Type t in components)
            {
                if (t != typeof(Transform) && t != typeof(RectTransform))
                {
                    AddComponent(t);
                }
            }
        }

        internal GameObject(string name, bool rectTransform, bool outOfScene = false)
        {
            RawName = name;
            IsPrefabAsset = outOfScene;
            _transform = rectTransform ? new RectTransform() : new Transform();
            _transform.Attach(this);
            Components.Add(_transform);
            if (outOfScene)
            {
                World.Register(this);
            }
            else
            {
                World.EnterScene(this, SceneManager.CreationSceneData);
            }
        }

        public Transform transform
        {
            get
            {
                CheckAlive();
                return _transform;
            }
        }

        internal Transform RawTransform => _transform;

        public GameObject gameObject => this;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => !IsDestroyed && !IsPrefabAsset && IsActiveChain;

        internal bool IsActiveChain => _activeSelf && (_transform.ParentRaw == null || _transform.ParentRaw.RawGameObject.IsActiveChain);

        public bool isStatic { get; set; }

        public string tag
        {
            get
            {
                CheckAlive();
                return _tag;
            }
            set
            {
                CheckAlive();
                // Any string is stored here, while Unity throws for a tag that is not defined in
                // the Tag Manager.
                _tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
            }
        }

        internal string RawTag
        {
            get => _tag;
            set => _tag = value;
        }

        public int layer
        {
            get => _layer;
            // Any int is stored here, while Unity logs an error for a layer outside 0 to 31.
            set => _layer = value;
        }

        public Scene scene => new Scene(IsPrefabAsset ? null : SceneData);

        public ulong sceneCullingMask => ulong.MaxValue;

        /// <summary>
        /// Compares the stored string only, while Unity also logs an error when the tag is not
        /// defined.
        /// </summary>
        public bool CompareTag(string tag) => _tag == tag;

        public void SetActive(bool value)
        {
            CheckAlive();
            if (_activeSelf == value)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            bool nowActive = activeInHierarchy;
            if (wasActive != nowActive)
            {
                Lifecycle.ActivationChanged(this, nowActive);
            }
        }

        internal void SetActiveRaw(bool value) => _activeSelf = value;

        internal void ReplaceTransform(Transform replacement)
        {
            Transform old = _transform;
            replacement.Attach(this);
            replacement.CopyPlacementFrom(old);
            int index = Components.IndexOf(old);
            Components[index] = replacement;
            _transform = replacement;
            old.IsDestroyed = true;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            CheckAlive();
            if (componentType == typeof(Transform))
            {
                return _transform;
            }
            if (componentType == typeof(RectTransform))
            {
                if (!(_transform is RectTransform))
                {
                    ReplaceTransform(new RectTransform());
                }
                return _transform;
            }
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError("AddComponent: cannot add a component of type " + componentType.Name + ".");
                return null;
            }
            if (componentType.GetCustomAttribute<DisallowMultipleComponent>(true) != null && GetComponent(componentType) != null)
            {
                Debug.LogWarning("The component " + componentType.Name + " can't be added because " + RawName + " already contains the same component.");
                return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (needed != null && !needed.IsAbstract && GetComponent(needed) == null)
                    {
                        AddComponent(needed);
                    }
                }
            }
            Component c = CreateComponentRaw(componentType);
            World.ComponentAdded(c);
            if (activeInHierarchy)
            {
                Lifecycle.ComponentAddedToActive(c);
            }
            return c;
        }

        internal Component CreateComponentRaw(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
            {
                if (c is T t && !c.IsDestroyed)
                {
                    return t;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in Components)
            {
                if (type.IsInstanceOfType(c) && !c.IsDestroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in Components)
            {
                if (c.GetType().Name == type && !c.IsDestroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in Components)
            {
                if (c is T t && !c.IsDestroyed)
                {
                    results.Add(t);
                }
            }
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in Components)
            {
                if (type.IsInstanceOfType(c) && !c.IsDestroyed)
                {
                    list.Add(c);
                }
            }
            return list.ToArray();
        }

        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            results.AddRange(GetComponents(type));
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        // The object itself is searched even when inactive; its children only when active, unless includeInactive.
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (T t in includeInactive || IsActiveChain ? EnumerateInChildren<T>(this, includeInactive) : GetComponents<T>())
            {
                return t;
            }
            return default;
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (Component c in includeInactive || IsActiveChain ? EnumerateInChildren<Component>(this, includeInactive) : GetComponents<Component>())
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return new List<T>(EnumerateInChildren<T>(this, includeInactive)).ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(EnumerateInChildren<T>(this, includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            foreach (Component c in EnumerateInChildren<Component>(this, includeInactive))
            {
                if (type.IsInstanceOfType(c))
                {
                    list.Add(c);
                }
            }
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (T t in EnumerateInParent<T>(this, includeInactive))
            {
                return t;
            }
            return default;
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            foreach (Component c in EnumerateInParent<Component>(this, includeInactive))
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive) => new List<T>(EnumerateInParent<T>(this, includeInactive)).ToArray();

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(EnumerateInParent<T>(this, includeInactive));
        }

        internal static IEnumerable<T> EnumerateInChildren<T>(GameObject root, bool includeInactive)
        {
            if (!includeInactive && !root.IsActiveChain)
            {
                yield break;
            }
            var stack = new Stack<GameObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                GameObject go = stack.Pop();
                foreach (Component c in go.Components.ToArray())
                {
                    if (c is T t && !c.IsDestroyed)
                    {
                        yield return t;
                    }
                }
                List<Transform> children = go._transform.ChildrenRaw;
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    GameObject child = children[i].RawGameObject;
                    if (includeInactive || child._activeSelf)
                    {
                        stack.Push(child);
                    }
                }
            }
        }

        internal static IEnumerable<T> EnumerateInParent<T>(GameObject start, bool includeInactive)
        {
            Transform t = start._transform;
            while (t != null)
            {
                GameObject go = t.RawGameObject;
                if (includeInactive || go.IsActiveChain)
                {
                    foreach (Component c in go.Components.ToArray())
                    {
                        if (c is T found && !c.IsDestroyed)
                        {
                            yield return found;
                        }
                    }
                }
                t = t.ParentRaw;
            }
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = Messages.Send(this, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        public void SendMessageUpwards(string methodName) => SendMessageUpwards(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessageUpwards(string methodName, object value) => SendMessageUpwards(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessageUpwards(string methodName, SendMessageOptions options) => SendMessageUpwards(methodName, null, options);

        public void SendMessageUpwards(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            for (Transform t = _transform; t != null; t = t.ParentRaw)
            {
                received |= Messages.Send(t.RawGameObject, methodName, value);
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        public void BroadcastMessage(string methodName) => BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void BroadcastMessage(string methodName, object parameter) => BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver);
        public void BroadcastMessage(string methodName, SendMessageOptions options) => BroadcastMessage(methodName, null, options);

        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
        {
            bool received = false;
            var all = new List<GameObject>();
            CollectTree(this, all);
            foreach (GameObject go in all)
            {
                if (go.activeInHierarchy)
                {
                    received |= Messages.Send(go, methodName, parameter);
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
            }
        }

        internal static void CollectTree(GameObject root, List<GameObject> into)
        {
            into.Add(root);
            foreach (Transform child in root._transform.ChildrenRaw)
            {
                CollectTree(child.RawGameObject, into);
            }
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string first = name.TrimStart('/');
            int slash = first.IndexOf('/');
            string head = slash < 0 ? first : first.Substring(0, slash);
            string rest = slash < 0 ? null : first.Substring(slash + 1);
            foreach (GameObject go in World.LiveGameObjects())
            {
                if (!go.activeInHierarchy || go.RawName != head)
                {
                    continue;
                }
                if (name.StartsWith("/") && go._transform.ParentRaw != null)
                {
                    continue;
                }
                if (rest == null)
                {
                    return go;
                }
                Transform found = go._transform.Find(rest);
                if (found != null && found.RawGameObject.activeInHierarchy)
                {
                    return found.RawGameObject;
                }
            }
            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        /// <summary>
        /// An unknown tag just gives null here, while Unity throws for a tag that is not defined.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in World.LiveGameObjects())
            {
                if (go.activeInHierarchy && go._tag == tag)
                {
                    return go;
                }
            }
            return null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var list = new List<GameObject>();
            foreach (GameObject go in World.LiveGameObjects())
            {
                if (go.activeInHierarchy && go._tag == tag)
                {
                    list.Add(go);
                }
            }
            return list.ToArray();
        }
    }
}
