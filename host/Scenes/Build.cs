/*
 * Creates scene objects, prefab objects and ScriptableObject assets at run time, and reaches the
 * game's scripts by reflection over one loaded assembly. Script types are looked up by name and
 * cached. Script and Asset create instances, then FillSerialized gives their strings,
 * one-dimensional arrays, lists and [Serializable] class fields non-null defaults. Set, SetList
 * and Append write fields by name through FindField and Convert. Wire fills empty reference fields
 * with new objects made by MakeFor, while Link and Nearest point them at components already in a
 * prefab's tree. A missing script name gets a warning, and setters then skip its null target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    // What Unity's scene and prefab loading does: creates GameObjects, adds the scripts a scene names
    // and writes their serialized fields. Game scripts are named, as a scene file names them: a script
    // that is not in the game's build is reported missing and the object loads without it.
    public static class Build
    {
        /// <summary>
        /// Every field walk in this class loops only while the type comes from this assembly. Base
        /// classes from other assemblies, such as MonoBehaviour, are therefore never scanned.
        /// </summary>
        private static readonly Assembly _game = Assembly.Load("Assembly-CSharp");
        /// <summary>
        /// Keyed by the name as requested, and null results are stored too, so a name that resolves
        /// to nothing is searched only once.
        /// </summary>
        private static readonly Dictionary<string, Type> _scripts = new Dictionary<string, Type>();
        /// <summary>
        /// Names already warned about in Script, so each missing script is logged once however
        /// often it is asked for.
        /// </summary>
        private static readonly HashSet<string> _reportedMissing = new HashSet<string>();

        public static GameObject Object(string name, GameObject parent = null)
        {
            GameObject go = new GameObject(name);
            if (parent != null)
            {
                // Passing false keeps the new object's local transform values as they are relative
                // to the parent, instead of preserving its world pose.
                go.transform.SetParent(parent.transform, false);
            }
            return go;
        }

        public static GameObject Object(string name, GameObject parent, Vector3 localPosition)
        {
            GameObject go = Object(name, parent);
            // Set after parenting, so the position is relative to the parent, or in world space
            // when no parent is given.
            go.transform.localPosition = localPosition;
            return go;
        }

        // A prefab asset: out of the scene, cloned by Instantiate.
        public static GameObject Prefab(string name)
        {
            GameObject go = new GameObject(name);
            UnityEngine.Object.MarkAsPrefab(go);
            return go;
        }

        public static T Add<T>(GameObject go) where T : Component
        {
            // Reuses a component of type T that is already on the object, so calling this twice
            // does not add a duplicate.
            return go.GetComponent<T>() ?? go.AddComponent<T>();
        }

        // Adds the game script of that class name (with or without its namespace).
        public static Component Script(GameObject go, string typeName)
        {
            Type type = ScriptType(typeName);
            if (type == null)
            {
                // HashSet.Add returns false for a name already reported, which keeps the warning
                // to once per name.
                if (_reportedMissing.Add(typeName))
                {
                    Debug.LogWarning($"The referenced script ({typeName}) on this Behaviour (Game Object '{go.name}') is missing!");
                }
                // Callers may pass this null straight to Set or Append, which ignore a null
                // target.
                return null;
            }
            // An existing instance is returned as it is and is not refilled, so values written
            // between two calls are kept.
            Component existing = go.GetComponent(type);
            if (existing != null)
            {
                return existing;
            }
            Component script = go.AddComponent(type);
            // Depth 0 starts the nesting count for serializable class fields, which FillSerialized
            // stops at 7.
            FillSerialized(script, 0);
            return script;
        }

        public static bool IsScript(Component component)
        {
            // True only when the component's exact type is declared in the game assembly; built-in
            // Unity and plugin components give false.
            return component != null && component.GetType().Assembly == _game;
        }

        // The game's concrete scripts that derive from the named class.
        public static IEnumerable<Type> ScriptSubclasses(string baseName)
        {
            Type baseType = ScriptType(baseName);
            if (baseType == null)
            {
                return Enumerable.Empty<Type>();
            }
            // Keeps concrete, non-generic Component types assignable to the base, which includes
            // the base itself if it is concrete. Sorting by full name gives a stable order, since
            // GetTypes promises none.
            return _game.GetTypes().Where(t => !t.IsAbstract && !t.IsGenericTypeDefinition && baseType.IsAssignableFrom(t) && typeof(Component).IsAssignableFrom(t)).OrderBy(t => t.FullName);
        }

        public static ScriptableObject Asset(string typeName, string name = null)
        {
            Type type = ScriptType(typeName);
            // A name that resolves to a type other than a ScriptableObject is reported as missing
            // too. This warning is not deduplicated.
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type))
            {
                Debug.LogWarning($"The referenced script ({typeName}) on this asset is missing!");
                return null;
            }
            return Asset(type, name);
        }

        public static ScriptableObject Asset(Type type, string name = null)
        {
            ScriptableObject asset = ScriptableObject.CreateInstance(type);
            // When no name is given, the asset takes the type's short name, e.g. "DungeonSet".
            asset.name = name ?? type.Name;
            FillSerialized(asset, 0);
            return asset;
        }

        public static Type ScriptType(string typeName)
        {
            if (_scripts.TryGetValue(typeName, out Type cached))
            {
                return cached;
            }
            // Three lookups are tried in turn: the exact full name, then the name under the fixed
            // "ZALVIFEN." namespace, then the first top-level type with that short name. Nested
            // types match only through the first lookup.
            Type type = _game.GetType(typeName)
                ?? _game.GetTypes().FirstOrDefault(t => t.FullName == "ZALVIFEN." + typeName)
                ?? _game.GetTypes().FirstOrDefault(t => t.Name == typeName && !t.IsNested);
            _scripts[typeName] = type;
            return type;
        }

        // Writes a serialized field as the loader does. A missing script (null target) is skipped; a name
        // that is not a field of the script is reported.
        public static void Set(object target, string field, object value)
        {
            // The second test catches a destroyed Unity object: its overloaded == returns true
            // against null even though the reference is not null.
            if (target == null || (target is UnityEngine.Object unityObject && unityObject == null))
            {
                return;
            }
            // FindField also searches base classes and auto-property backing fields.
            FieldInfo info = FindField(target.GetType(), field);
            if (info == null)
            {
                Debug.LogWarning($"[Host] {target.GetType().Name} has no field '{field}'");
                return;
            }
            // Convert adapts the value to the field type. A value it cannot adapt is passed
            // unchanged, and FieldInfo.SetValue throws on a type mismatch.
            info.SetValue(target, Convert(value, info.FieldType));
        }

        // Several entries of an array or list field.
        public static void SetList(object target, string field, params object[] values)
        {
            // The params array reaches Convert as an IEnumerable and is rebuilt as the field's
            // array or List<T>. Called with no values, it writes an empty collection and clears
            // the field.
            Set(target, field, values);
        }

        // Adds an entry of a [Serializable] class or struct to an array or list field, with its fields.
        public static void Append(object target, string field, params (string name, object value)[] entryFields)
        {
            if (target == null || (target is UnityEngine.Object unityObject && unityObject == null))
            {
                return;
            }
            FieldInfo info = FindField(target.GetType(), field);
            if (info == null)
            {
                Debug.LogWarning($"[Host] {target.GetType().Name} has no field '{field}'");
                return;
            }
            // For a List<T> field the entry type is its first generic argument.
            Type element = info.FieldType.IsArray ? info.FieldType.GetElementType() : info.FieldType.GetGenericArguments()[0];
            // Passing true allows a non-public parameterless constructor. For a struct this gives
            // its default value, boxed.
            object entry = Activator.CreateInstance(element, true);
            if (!element.IsValueType)
            {
                // Depth 1 counts this entry as one level below the target in FillSerialized's
                // nesting limit.
                FillSerialized(entry, 1);
            }
            foreach ((string name, object value) in entryFields)
            {
                FieldInfo inner = FindField(element, name);
                if (inner == null)
                {
                    Debug.LogWarning($"[Host] {element.Name} has no field '{name}'");
                    continue;
                }
                // For a struct, SetValue changes the boxed entry itself, so the values are still
                // there when the box is added below.
                inner.SetValue(entry, Convert(value, inner.FieldType));
            }
            // Existing entries are copied into a new list, or an empty one when the field is null,
            // and the new entry goes last. Convert then builds a fresh collection of the field's
            // type, so a two-entry array is replaced by a new three-entry array.
            List<object> entries = ((IEnumerable)info.GetValue(target))?.Cast<object>().ToList() ?? new List<object>();
            entries.Add(entry);
            info.SetValue(target, Convert(entries, info.FieldType));
        }

        // A prefab's own references: each empty reference field of a game script in the tree that names a
        // component type the tree holds (other than a Transform) gets the nearest such component (its own object, then below it,
        // then above it, then anywhere in the tree), as the prefab's author drags them in.
        public static void Link(GameObject root)
        {
            // DeclaredOnly combined with the BaseType walk reaches each level's private fields,
            // which GetFields on the derived type alone would not return.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // Includes inactive objects and the root's own components.
            foreach (Component script in root.GetComponentsInChildren<Component>(true))
            {
                // A null entry is a component whose script is missing; it is skipped along with
                // non-game components.
                if (script == null || script.GetType().Assembly != _game)
                {
                    continue;
                }
                for (Type t = script.GetType(); t != null && t.Assembly == _game; t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(flags))
                    {
                        // Only fields Unity would serialize are considered: not readonly, not
                        // [NonSerialized], and either public or [SerializeField]. The field must
                        // also be a Component type other than Transform, with no live value
                        // already set.
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)
                            || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true))
                            || !typeof(Component).IsAssignableFrom(f.FieldType) || typeof(Transform).IsAssignableFrom(f.FieldType)
                            || (f.GetValue(script) is UnityEngine.Object existing && existing != null))
                        {
                            continue;
                        }
                        Component found = Nearest(script.gameObject, root, f.FieldType);
                        // A field is never pointed at the script that owns it.
                        if (found != null && found != script)
                        {
                            f.SetValue(script, found);
                        }
                    }
                }
            }
        }

        private static Component Nearest(GameObject from, GameObject root, Type type)
        {
            // GetComponentInChildren checks the object itself and its inactive descendants.
            Component found = from.GetComponent(type) ?? from.GetComponentInChildren(type, true);
            for (Transform up = from.transform.parent; found == null && up != null; up = up.parent)
            {
                found = up.GetComponent(type);
                // The climb stops after checking the root, so it stays inside the prefab when the
                // start lies under the root.
                if (up == root.transform)
                {
                    break;
                }
            }
            // Falls back to anywhere in the root's tree. For example, a Collider field on a child
            // with no collider below or above it gets a sibling's BoxCollider; the result is null
            // if the tree holds none.
            return found ?? root.GetComponentInChildren(type, true);
        }

        // A panel or prefab as its author fills it: for each reference field of the script left empty, a
        // child object named after the field carrying what the field names (a game script is wired the same
        // way; a field named as a prefab, or a network identity to spawn, gets a prefab). Within a prefab
        // (root), a component the prefab already holds is used instead. Fields of the running state
        // ("current...") stay empty, and values of the author's design (texts, numbers, data) at their
        // defaults.
        public static void Wire(Component script, int depth = 3, GameObject root = null)
        {
            if (script == null)
            {
                return;
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = script.GetType(); t != null && t.Assembly == _game; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    // Any UnityEngine.Object reference qualifies here, including GameObject,
                    // Transform and ScriptableObject, unlike Link, which takes only Components.
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)
                        || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true))
                        || !typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType)
                        || (f.GetValue(script) is UnityEngine.Object existing && existing != null))
                    {
                        continue;
                    }
                    // Leading underscores are stripped first, so "_currentTarget" and
                    // "CurrentTarget" are both left empty.
                    if (f.Name.TrimStart('_').StartsWith("current", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // The tree is searched only when a root is given and the field is a component
                    // type other than Transform.
                    Component inTree = root != null && typeof(Component).IsAssignableFrom(f.FieldType) && !typeof(Transform).IsAssignableFrom(f.FieldType)
                        ? Nearest(script.gameObject, root, f.FieldType) : null;
                    // A tree match that is the script itself is ignored, and a new object is made
                    // instead.
                    UnityEngine.Object made = inTree != null && inTree != script ? inTree : MakeFor(f, script.gameObject, depth, root);
                    // MakeFor gives null for an abstract asset type, a type with no concrete
                    // component, or a missing script; the field then stays empty.
                    if (made != null)
                    {
                        f.SetValue(script, made);
                    }
                }
            }
        }

        private static UnityEngine.Object MakeFor(FieldInfo field, GameObject owner, int depth, GameObject root)
        {
            Type type = field.FieldType;
            // For example, "_promptText" becomes an object named "promptText".
            string name = field.Name.TrimStart('_');
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                // Builds a fresh asset named after the field, with its serialized fields filled by
                // Asset.
                return type.IsAbstract ? null : Asset(type, name);
            }
            // A field name containing "prefab" in any case, or a NetworkIdentity field, gets an
            // unparented prefab object instead of a child.
            bool prefab = field.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 || type == typeof(Mirror.NetworkIdentity);
            bool ui = owner.transform is RectTransform;
            // Under a UI owner the new object gets a RectTransform, so it sits in the owner's
            // canvas layout.
            GameObject go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            if (prefab)
            {
                UnityEngine.Object.MarkAsPrefab(go);
            }
            else
            {
                go.transform.SetParent(owner.transform, false);
            }
            if (type == typeof(GameObject))
            {
                return go;
            }
            if (type == typeof(Transform) || type == typeof(RectTransform))
            {
                return go.transform;
            }
            Type concrete = Concrete(type);
            if (concrete == null)
            {
                // When no component can stand for the type (a Material field, for instance), the
                // empty object is destroyed so no stray child is left behind.
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }
            // Game scripts go through Script, so the missing-type warning and FillSerialized
            // apply; other types are added directly.
            Component made = concrete.Assembly == _game ? Script(go, concrete.FullName) : go.AddComponent(concrete);
            // Recursion follows game scripts only. Wire(x, 1) fills x's fields, then calls
            // Wire(made, 0), whose new scripts are not wired further.
            if (made != null && concrete.Assembly == _game && depth > 0)
            {
                Wire(made, depth - 1, root);
            }
            return made;
        }

        private static Type Concrete(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type))
            {
                return null;
            }
            if (!type.IsAbstract)
            {
                return type;
            }
            // Each abstract base listed here is mapped to one concrete component; any other
            // abstract type gets null.
            if (type == typeof(TMPro.TMP_Text))
            {
                return typeof(TMPro.TextMeshProUGUI);
            }
            if (type == typeof(UnityEngine.UI.Graphic) || type == typeof(UnityEngine.UI.MaskableGraphic))
            {
                return typeof(UnityEngine.UI.Image);
            }
            if (type == typeof(Collider))
            {
                return typeof(BoxCollider);
            }
            if (type == typeof(Renderer))
            {
                return typeof(MeshRenderer);
            }
            return null;
        }

        // A loaded script never holds null in a serialized string, array, list or [Serializable] class field.
        private static void FillSerialized(object target, int depth)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = target.GetType(); t != null && t.Assembly == _game; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    // Only fields that are null now are filled, so value-type fields, which are
                    // never null, are skipped.
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)
                        || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) || f.GetValue(target) != null)
                    {
                        continue;
                    }
                    Type type = f.FieldType;
                    if (type == typeof(string))
                    {
                        f.SetValue(target, string.Empty);
                    }
                    else if (type.IsArray && type.GetArrayRank() == 1 && IsSerializable(type.GetElementType()))
                    {
                        f.SetValue(target, Array.CreateInstance(type.GetElementType(), 0));
                    }
                    else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && IsSerializable(type.GetGenericArguments()[0]))
                    {
                        f.SetValue(target, Activator.CreateInstance(type));
                    }
                    else if (depth < 7 && type.IsClass && !typeof(UnityEngine.Object).IsAssignableFrom(type) && IsSerializable(type))
                    {
                        object inner = Activator.CreateInstance(type, true);
                        FillSerialized(inner, depth + 1);
                        f.SetValue(target, inner);
                    }
                }
            }
        }

        private static bool IsSerializable(Type type)
        {
            // Primitives, enums, strings and Unity objects pass, as do concrete non-delegate
            // [Serializable] types that have a parameterless constructor of any visibility.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(UnityEngine.Object).IsAssignableFrom(type)
                || (!type.IsAbstract && !type.IsInterface && !type.IsGenericTypeDefinition && !typeof(Delegate).IsAssignableFrom(type)
                    && type.IsDefined(typeof(SerializableAttribute), false) && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null);
        }

        private static FieldInfo FindField(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // Stops before object and walks every base class, unlike the field walks that stop at
            // the game assembly's edge.
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                // The second name is how the compiler names an auto-property's backing field, so a
                // field-targeted [SerializeField] property can be set by its property name.
                FieldInfo f = t.GetField(name, flags) ?? t.GetField($"<{name}>k__BackingField", flags);
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

        private static object Convert(object value, Type type)
        {
            // A null value, or one that already fits the field type, is returned unchanged.
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            // Strings are excluded so that they are not split into chars.
            if (value is IEnumerable items && !(value is string))
            {
                List<object> list = items.Cast<object>().ToList();
                if (type.IsArray)
                {
                    Type element = type.GetElementType();
                    Array array = Array.CreateInstance(element, list.Count);
                    for (int i = 0; i < list.Count; i++)
                    {
                        // Each element is converted in turn; GameObjects given for a Component
                        // array become their components.
                        array.SetValue(Convert(list[i], element), i);
                    }
                    return array;
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    Type element = type.GetGenericArguments()[0];
                    IList result = (IList)Activator.CreateInstance(type);
                    foreach (object item in list)
                    {
                        result.Add(Convert(item, element));
                    }
                    return result;
                }
            }
            // A component given for a GameObject field yields the object that holds it.
            if (value is Component component && typeof(GameObject).IsAssignableFrom(type))
            {
                return component.gameObject;
            }
            if (value is GameObject go && typeof(Component).IsAssignableFrom(type))
            {
                // A GameObject given for a Component field yields its component of that type, or
                // null if it has none.
                return go.GetComponent(type);
            }
            if (value is Component other && typeof(Component).IsAssignableFrom(type))
            {
                // A component of another type yields the sibling component of the field's type on
                // the same object.
                return other.GetComponent(type);
            }
            if (type.IsEnum && value is string enumName)
            {
                // Enum.Parse matches the name case-sensitively and throws for an unknown name.
                return Enum.Parse(type, enumName);
            }
            if (value is IConvertible && (type.IsPrimitive || type.IsEnum))
            {
                // Numbers are converted by ChangeType, so an int 5 written to a float field
                // becomes 5f; Enum.ToObject maps a number onto an enum.
                return type.IsEnum ? Enum.ToObject(type, value) : System.Convert.ChangeType(value, type);
            }
            return value;
        }
    }
}
