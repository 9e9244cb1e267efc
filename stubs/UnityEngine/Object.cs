// Stand-in for Unity's Object (UnityEngine): identity, destroyed-object null semantics, Instantiate/Destroy/Find.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException()
        {
        }

        public MissingReferenceException(string message) : base(message)
        {
        }

        public MissingReferenceException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class UnassignedReferenceException : Exception
    {
        public UnassignedReferenceException()
        {
        }

        public UnassignedReferenceException(string message) : base(message)
        {
        }
    }

    public class Object
    {
        private static int _nextInstanceId;
        private readonly int _instanceId;
        private string _name = string.Empty;
        internal bool IsDestroyed;

        public Object()
        {
            _instanceId = ++_nextInstanceId;
        }

        public virtual string name
        {
            get
            {
                CheckAlive();
                return _name;
            }
            set
            {
                CheckAlive();
                _name = value ?? string.Empty;
            }
        }

        internal string RawName
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        internal virtual string DisplayName => _name;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        internal void CheckAlive()
        {
            if (IsDestroyed)
            {
                throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
            }
        }

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = (object)lhs == null;
            bool rhsNull = (object)rhs == null;
            if (lhsNull && rhsNull)
            {
                return true;
            }
            if (rhsNull)
            {
                return lhs.IsDestroyed;
            }
            if (lhsNull)
            {
                return rhs.IsDestroyed;
            }
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => !CompareBaseObjects(exists, null);

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return IsDestroyed;
            }
            return other is Object o && CompareBaseObjects(this, o);
        }

        public override int GetHashCode() => _instanceId;

        public override string ToString()
        {
            if (IsDestroyed)
            {
                return "null";
            }
            return DisplayName + " (" + GetType().FullName + ")";
        }

        // Stand-in only: takes a GameObject tree out of the scene so it acts as a prefab asset (no lifecycle
        // messages, not found by Find*/FindObjectsByType, not in physics). Call it before adding components
        // to the root; objects parented under it later join the prefab. Instantiate gives live clones.
        public static void MarkAsPrefab(GameObject root)
        {
            if (root == null)
            {
                return;
            }
            root.transform.SetParent(null, true);
            World.LeaveScene(root);
        }

        // Stand-in only: whether the object is a prefab asset (taken out of the scene by MarkAsPrefab).
        public static bool IsPrefab(GameObject gameObject) => gameObject != null && gameObject.IsPrefabAsset;

        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Instantiate(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Instantiate(original, parent, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, true, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj == null)
            {
                return;
            }
            World.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => World.DestroyNow(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored, so both overloads make the same World.DestroyNow call.
        /// Unity refuses to destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => World.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null)
            {
                return;
            }
            // For a component or a child object, the whole tree from transform.root moves here.
            // Unity accepts only root objects, or components on them, and leaves a child where it
            // is with a warning.
            World.MoveToDontDestroyOnLoad(go.transform.root.gameObject);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return World.FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID).Cast<T>().ToArray();
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            return World.FindAll(type, findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID).ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object => (T)World.FindAll(typeof(T), false, true).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)World.FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include, true).FirstOrDefault();
        public static Object FindFirstObjectByType(Type type) => World.FindAll(type, false, true).FirstOrDefault();
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive) => World.FindAll(type, findObjectsInactive == FindObjectsInactive.Include, true).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => (T)World.FindAll(typeof(T), false, false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)World.FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include, false).FirstOrDefault();
        public static Object FindAnyObjectByType(Type type) => World.FindAll(type, false, false).FirstOrDefault();

        public static T FindObjectOfType<T>() where T : Object => (T)World.FindAll(typeof(T), false, false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)World.FindAll(typeof(T), includeInactive, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => World.FindAll(type, false, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type, bool includeInactive) => World.FindAll(type, includeInactive, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => World.FindAll(typeof(T), false, false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => World.FindAll(typeof(T), includeInactive, false).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => World.FindAll(type, false, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => World.FindAll(type, includeInactive, false).ToArray();

        internal virtual Object CloneAsset()
        {
            var copy = (Object)Activator.CreateInstance(GetType(), true);
            Cloner.CopySerializedFields(this, copy, new Dictionary<Object, Object> { { this, copy } });
            copy.RawName = RawName + "(Clone)";
            return copy;
        }
    }
}
