/*
 * Converts asset ids, vectors and quaternions to invariant-culture text and back. It also stores a
 * prop's marked fields in SaveManager as JSON. Saving and loading walk the same reflected field
 * list and build each key from the prefix, the component type name and the field name, so a value
 * is read back into the field it came from. The parse methods return false and leave a default out
 * value on malformed text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Save-data helpers for props: asset ids as text, transforms as text, and the prop's per-instance data
    /// (its components' [OverrideInstanceField] fields of simple types) under a key prefix.
    /// </summary>
    public static class PropPersistence
    {
        /// <summary>
        /// With these flags, GetFields returns the type's own private fields and inherited public
        /// or protected ones, but not private fields declared on base classes.
        /// </summary>
        private const BindingFlags FieldFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        public static string AssetIdToString(uint assetId)
        {
            // Zero-padded, eight uppercase hex digits: 255 becomes "000000FF".
            return assetId.ToString("X8", CultureInfo.InvariantCulture);
        }

        public static bool TryParseAssetId(string text, out uint assetId)
        {
            assetId = 0;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            // HexNumber accepts either letter case but rejects a "0x" prefix or a sign.
            return uint.TryParse(text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out assetId);
        }

        public static string VectorToString(Vector3 v)
        {
            // "R" keeps enough digits to parse back to the same float, and semicolons separate the
            // parts, so (1, 0.5, -2) becomes "1;0.5;-2".
            return string.Join(";", v.x.ToString("R", CultureInfo.InvariantCulture), v.y.ToString("R", CultureInfo.InvariantCulture), v.z.ToString("R", CultureInfo.InvariantCulture));
        }

        public static bool TryParseVector(string text, out Vector3 v)
        {
            v = Vector3.zero;
            float[] parts = ParseFloats(text, 3);
            if (parts == null)
            {
                return false;
            }
            v = new Vector3(parts[0], parts[1], parts[2]);
            return true;
        }

        public static string QuaternionToString(Quaternion q)
        {
            return string.Join(";", q.x.ToString("R", CultureInfo.InvariantCulture), q.y.ToString("R", CultureInfo.InvariantCulture),
                q.z.ToString("R", CultureInfo.InvariantCulture), q.w.ToString("R", CultureInfo.InvariantCulture));
        }

        public static bool TryParseQuaternion(string text, out Quaternion q)
        {
            q = Quaternion.identity;
            float[] parts = ParseFloats(text, 4);
            if (parts == null)
            {
                return false;
            }
            // The parsed components are used as they are, without normalizing.
            q = new Quaternion(parts[0], parts[1], parts[2], parts[3]);
            return true;
        }

        /// <summary>
        /// Writes the prop's per-instance field values to the save. False when the prop has none or there is no save.
        /// </summary>
        public static bool TrySerializeCustomPropData(string keyPrefix, NetworkPuppetProp prop)
        {
            if (prop == null || !Service.Get(out SaveManager save))
            {
                return false;
            }

            bool wrote = false;
            foreach ((Component component, FieldInfo field) in GetPersistentFields(prop))
            {
                // Each value goes through JSON, so a string is stored quoted and an int[] as
                // "[1,2]".
                string json = JsonConvert.SerializeObject(field.GetValue(component));
                save.SetString(GetDataKey(keyPrefix, component, field), json);
                // True once any field is written, even if its value is a default.
                wrote = true;
            }
            return wrote;
        }

        /// <summary>
        /// Reads back what TrySerializeCustomPropData wrote. False when nothing was saved for the prop.
        /// </summary>
        public static bool TryDeserializeCustomPropData(string keyPrefix, NetworkPuppetProp prop)
        {
            if (prop == null || !Service.Get(out SaveManager save))
            {
                return false;
            }

            bool read = false;
            foreach ((Component component, FieldInfo field) in GetPersistentFields(prop))
            {
                // A missing or empty entry leaves the field at its current value.
                if (!save.TryGetString(GetDataKey(keyPrefix, component, field), out string json) || string.IsNullOrEmpty(json))
                {
                    continue;
                }

                try
                {
                    field.SetValue(component, JsonConvert.DeserializeObject(json, field.FieldType));
                    read = true;
                }
                catch (JsonException e)
                {
                    Debug.LogWarning($"[PropPersistence] Could not restore {field.Name} of {component.GetType().Name} on {prop.name}: {e.Message}");
                }
            }

            // The callback is looked up on the prop's own GameObject and runs only if at least one
            // field was restored.
            if (read && prop.TryGetComponent(out IOverrideFieldsInitialized callback))
            {
                callback.OnOverrideFieldsInitialized();
            }
            return read;
        }

        private static IEnumerable<(Component, FieldInfo)> GetPersistentFields(NetworkPuppetProp prop)
        {
            foreach (Component component in prop.GetComponents<Component>())
            {
                if (component == null)
                {
                    continue;
                }

                foreach (FieldInfo field in component.GetType().GetFields(FieldFlags))
                {
                    // Keys come from names, so the order in which fields are found doesn't affect
                    // which value each field receives.
                    if (Attribute.IsDefined(field, typeof(OverrideInstanceFieldAttribute)) && IsSimpleType(field.FieldType))
                    {
                        yield return (component, field);
                    }
                }
            }
        }

        private static bool IsSimpleType(Type type)
        {
            // Primitives, enums, string and decimal qualify. Arrays and List<T> qualify when their
            // element type does, so int[][] and List<string> pass but Vector3 or a Dictionary
            // don't.
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal))
            {
                return true;
            }

            if (type.IsArray)
            {
                return IsSimpleType(type.GetElementType());
            }

            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && IsSimpleType(type.GetGenericArguments()[0]);
        }

        private static string GetDataKey(string keyPrefix, Component component, FieldInfo field)
        {
            // Example: prefix "Props.3", component type Door and field isOpen give
            // "Props.3.DATA.Door.isOpen".
            return $"{keyPrefix}.DATA.{component.GetType().Name}.{field.Name}";
        }

        private static float[] ParseFloats(string text, int count)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            string[] parts = text.Split(';');
            // A wrong number of parts fails, so "1;2" isn't a vector.
            if (parts.Length != count)
            {
                return null;
            }

            var values = new float[count];
            for (int i = 0; i < count; i++)
            {
                // A single part that doesn't parse makes the whole text fail.
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return null;
                }
            }
            return values;
        }
    }
}
