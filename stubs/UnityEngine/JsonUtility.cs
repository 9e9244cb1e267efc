// Stand-in for Unity's JsonUtility (UnityEngine): JSON of an object's serialized fields, by Unity's field rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Turns objects into JSON and back by walking the fields that Cloner.SerializedFields gives
    /// for each type, writing with Utf8JsonWriter and reading from a JsonDocument. Writing recurses
    /// through WriteObject and WriteValue: null strings, lists and Unity objects get placeholder
    /// values, Unity objects become an object holding only instanceID, and enums and other
    /// primitives are written as numbers. Reading recurses through ReadInto and ReadValue, which
    /// fill only the fields named in the JSON and leave Unity object fields as they were.
    /// </summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return string.Empty;
            }
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint }))
            {
                WriteObject(writer, obj);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        private static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Cloner.SerializedFields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, object value, Type type)
        {
            switch (value)
            {
                case null:
                    if (type == typeof(string))
                    {
                        w.WriteStringValue(string.Empty);
                    }
                    else if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
                    {
                        w.WriteStartArray();
                        w.WriteEndArray();
                    }
                    else if (typeof(Object).IsAssignableFrom(type))
                    {
                        w.WriteStartObject();
                        w.WriteNumber("instanceID", 0);
                        w.WriteEndObject();
                    }
                    else
                    {
                        w.WriteStartObject();
                        // A null plain class field becomes an empty object here, whereas Unity
                        // serializes such a field as a fresh instance with its fields at their
                        // defaults.
                        w.WriteEndObject();
                    }
                    return;
                case Object uo:
                    w.WriteStartObject();
                    w.WriteNumber("instanceID", uo.GetInstanceID());
                    w.WriteEndObject();
                    return;
                case string s:
                    w.WriteStringValue(s);
                    return;
                case bool b:
                    w.WriteBooleanValue(b);
                    return;
                case Enum e:
                    w.WriteNumberValue(Convert.ToInt64(e, CultureInfo.InvariantCulture));
                    return;
                case float f:
                    w.WriteNumberValue(f);
                    return;
                case double d:
                    w.WriteNumberValue(d);
                    return;
                case char c:
                    w.WriteNumberValue(c);
                    return;
                case IList list:
                    w.WriteStartArray();
                    Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    foreach (object item in list)
                    {
                        WriteValue(w, item, element);
                    }
                    w.WriteEndArray();
                    return;
            }
            if (value.GetType().IsPrimitive)
            {
                w.WriteNumberValue(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
                return;
            }
            WriteObject(w, value);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }
            object target = Cloner.CreateInstance(type);
            using JsonDocument doc = JsonDocument.Parse(json);
            ReadInto(doc.RootElement, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null)
            {
                return;
            }
            using JsonDocument doc = JsonDocument.Parse(json);
            ReadInto(doc.RootElement, objectToOverwrite);
        }

        private static void ReadInto(JsonElement e, object target)
        {
            if (e.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            foreach (FieldInfo f in Cloner.SerializedFields(target.GetType()))
            {
                if (e.TryGetProperty(f.Name, out JsonElement v))
                {
                    f.SetValue(target, ReadValue(v, f.FieldType, f.GetValue(target)));
                }
            }
        }

        private static object ReadValue(JsonElement v, Type type, object existing)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                return existing;
            }
            if (type == typeof(string))
            {
                return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
            }
            if (type == typeof(bool))
            {
                return v.ValueKind == JsonValueKind.True;
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0L);
            }
            if (type.IsPrimitive)
            {
                if (v.ValueKind != JsonValueKind.Number)
                {
                    return Activator.CreateInstance(type);
                }
                if (type == typeof(char))
                {
                    return (char)v.GetInt32();
                }
                return Convert.ChangeType(v.GetDouble(), type, CultureInfo.InvariantCulture);
            }
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                var items = new List<object>();
                if (v.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in v.EnumerateArray())
                    {
                        items.Add(ReadValue(item, element, null));
                    }
                }
                Array arr = Array.CreateInstance(element, items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    arr.SetValue(items[i], i);
                }
                return arr;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                if (v.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in v.EnumerateArray())
                    {
                        list.Add(ReadValue(item, element, null));
                    }
                }
                return list;
            }
            object target = existing ?? Cloner.CreateInstance(type);
            if (type.IsValueType)
            {
                target = System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(target);
            }
            ReadInto(v, target);
            return target;
        }
    }
}
