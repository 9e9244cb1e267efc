// Stand-in for Unity's Instantiate (UnityEngine): clones objects through their serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Cloner
    {
        private const int MaxDepth = 10;
        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> _serializable = new Dictionary<Type, bool>();

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            switch (original)
            {
                case GameObject go:
                    return CloneGameObject(go, parent, worldSpace, position, rotation, out _);
                case Component c:
                    CloneGameObject(c.RawGameObject, parent, worldSpace, position, rotation, out Dictionary<Object, Object> map);
                    return map[c];
                case ScriptableObject so:
                    var copy = (ScriptableObject)CreateInstance(so.GetType());
                    CopySerializedFields(so, copy, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance) { { so, copy } });
                    copy.RawName = so.RawName + "(Clone)";
                    copy.Initialize();
                    return copy;
                default:
                    return original.CloneAsset();
            }
        }

        private static GameObject CloneGameObject(GameObject original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = BuildTree(original, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component)
                {
                    CopySerializedFields(pair.Key, pair.Value, map);
                }
            }
            root.RawName = original.RawName + "(Clone)";
            Transform source = original.RawTransform;
            Transform target = root.RawTransform;
            if (parent != null)
            {
                target.SetParentRaw(parent);
            }
            if (position.HasValue)
            {
                target.position = position.Value;
                target.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent == null || worldSpace)
            {
                target.position = source.position;
                target.rotation = source.rotation;
            }
            bool prefab = parent != null && parent.RawGameObject.IsPrefabAsset;
            SceneData scene = parent != null ? parent.RawGameObject.SceneData : SceneManager.CreationSceneData;
            World.SetTreeScene(root, prefab, scene);
            if (root.activeInHierarchy)
            {
                Lifecycle.ActivateTree(root);
            }
            return root;
        }

        private static GameObject BuildTree(GameObject original, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(original.RawName, original.RawTransform is RectTransform, true);
            clone.RawTag = original.RawTag;
            clone.layer = original.layer;
            clone.isStatic = original.isStatic;
            clone.hideFlags = original.hideFlags;
            clone.SetActiveRaw(original.activeSelf);
            map[original] = clone;
            map[original.RawTransform] = clone.RawTransform;
            foreach (Component c in original.Components.ToArray())
            {
                if (c is Transform || c.IsDestroyed)
                {
                    continue;
                }
                Component cc = clone.CreateComponentRaw(c.GetType());
                World.ComponentAdded(cc);
                map[c] = cc;
            }
            foreach (Transform child in original.RawTransform.ChildrenRaw.ToArray())
            {
                GameObject childClone = BuildTree(child.RawGameObject, map);
                childClone.RawTransform.SetParentRaw(clone.RawTransform);
            }
            return clone;
        }

        internal static void CopySerializedFields(object source, object target, Dictionary<Object, Object> map)
        {
            CopyFields(source, target, map, 0);
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in SerializedFields(source.GetType()))
            {
                f.SetValue(target, CopyValue(f.GetValue(source), map, depth));
            }
        }

        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (_fields)
            {
                if (_fields.TryGetValue(type, out FieldInfo[] cached))
                {
                    return cached;
                }
            }
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsSerializedField(f))
                    {
                        list.Add(f);
                    }
                }
            }
            FieldInfo[] result = list.ToArray();
            lock (_fields)
            {
                _fields[type] = result;
            }
            return result;
        }

        private static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false))
            {
                return false;
            }
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true))
            {
                return false;
            }
            return IsSerializableType(f.FieldType, true);
        }

        private static bool IsSerializableType(Type t, bool allowCollections)
        {
            if (typeof(Object).IsAssignableFrom(t) || t.IsPrimitive || t.IsEnum || t == typeof(string))
            {
                return true;
            }
            if (t.IsArray)
            {
                return allowCollections && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return allowCollections && IsSerializableType(t.GetGenericArguments()[0], false);
            }
            lock (_serializable)
            {
                if (_serializable.TryGetValue(t, out bool known))
                {
                    return known;
                }
            }
            bool ok = !t.IsPointer && !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t)
                && t.Assembly != typeof(object).Assembly && !t.IsGenericTypeDefinition
                && t.IsDefined(typeof(SerializableAttribute), false);
            lock (_serializable)
            {
                _serializable[t] = ok;
            }
            return ok;
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // A null field of a plain [Serializable] class type stays null in the copy in this
            // stub, unlike Unity, whose serializer gives such a field a new default instance when
            // it clones.
            if (value == null)
            {
                return null;
            }
            if (value is Object uo)
            {
                return map.TryGetValue(uo, out Object mapped) ? mapped : uo;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string)
            {
                return value;
            }
            if (value is Array array)
            {
                Type element = t.GetElementType();
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)value;
                var copy = (IList)Activator.CreateInstance(t, list.Count);
                foreach (object item in list)
                {
                    copy.Add(CopyValue(item, map, depth + 1));
                }
                return copy;
            }
            if (depth > MaxDepth || !IsSerializableType(t, false))
            {
                return value;
            }
            if (t.IsValueType)
            {
                object box = RuntimeHelpers.GetObjectValue(value);
                CopyFields(value, box, map, depth + 1);
                return box;
            }
            object instance = CreateInstance(t);
            CopyFields(value, instance, map, depth + 1);
            return instance;
        }

        internal static object CreateInstance(Type t)
        {
            try
            {
                return Activator.CreateInstance(t, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(t);
            }
        }
    }
}
