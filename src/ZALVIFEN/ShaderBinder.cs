using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ZALVIFEN
{
    // Attribute to mark fields as shader properties along with their names.
    [AttributeUsage(AttributeTargets.Field)]
    public class ShaderPropertyAttribute : Attribute
    {
        public string PropertyName { get; private set; }
        public string Keyword { get; private set; }
        public string Header { get; private set; }
        public string ConditionalKeyword { get; private set; }

        /// <summary>
        /// Constructor that takes the property name and optionally a keyword.
        /// </summary>
        /// <param name="propertyName">The shader property name.</param>
        /// <param name="keyword">Optional shader keyword for toggles.</param>
        public ShaderPropertyAttribute(string propertyName, string keyword = null, string conditionalKeyword = null)
        {
            PropertyName = propertyName;
            Keyword = keyword;
            ConditionalKeyword = conditionalKeyword;
        }
    }

    public static class ShaderBinder
    {
        // Cache for attribute fields by type to avoid repeated reflection.
        private class FieldData
        {
            public FieldInfo Field;
            public ShaderPropertyAttribute Attribute;
            public int PropertyID;
        }

        // Caches the list of FieldData for each type to avoid repeated reflection
        // and GetCustomAttribute calls. Shader.PropertyToID is also called only once per field.
        private static Dictionary<Type, List<FieldData>> _cache = new Dictionary<Type, List<FieldData>>();

        private static List<FieldData> GetFieldData(Type type)
        {
            if (_cache.TryGetValue(type, out var cached)) return cached;

            var list = new List<FieldData>();
            // Private fields declared on base types are not returned here, so they are never
            // bound.
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var attr = field.GetCustomAttribute<ShaderPropertyAttribute>();
                if (attr != null)
                {
                    list.Add(new FieldData
                    {
                        Field = field,
                        Attribute = attr,
                        PropertyID = Shader.PropertyToID(attr.PropertyName)
                    });
                }
            }
            _cache[type] = list;
            return list;
        }

        /// <summary>
        /// Applies shader properties to the given material based on attributes in fields.
        /// Supports keyword binding for toggles.
        /// </summary>
        public static void ApplyProperties(object target, Material material)
        {
            if (target == null || material == null) return;

            foreach (var fd in GetFieldData(target.GetType()))
            {
                object value = fd.Field.GetValue(target);
                // Fields bound to _SpecularModel are never written by this method.
                if (fd.Attribute.PropertyName == "_SpecularModel") continue;

                // A bool with a keyword toggles the keyword and sets the float only if the
                // material has it, then skips the switch below. A bool without a keyword falls
                // through and is written as a float.
                if (value is bool boolValue)
                {
                    // If a keyword is specified, enable/disable it accordingly.
                    if (!string.IsNullOrEmpty(fd.Attribute.Keyword))
                    {
                        if (boolValue)
                            material.EnableKeyword(fd.Attribute.Keyword);
                        else
                            material.DisableKeyword(fd.Attribute.Keyword);

                        // Set float if this keyword is mapped to a corresponding
                        // shader float property (e.g. toggle keyword + hidden _FLAG toggle).
                        if (material.HasProperty(fd.PropertyID))
                            material.SetFloat(fd.PropertyID, boolValue ? 1f : 0f);
                        continue;
                    }
                }

                // Other fields whose property the material lacks are skipped without error.
                if (!material.HasProperty(fd.PropertyID)) continue;

                // A null texture, sprite or other reference value matches no typed case. In that
                // case the material keeps its current value.
                switch (value)
                {
                    case float floatValue:
                        material.SetFloat(fd.PropertyID, floatValue);
                        break;
                    case int intValue:
                        material.SetInt(fd.PropertyID, intValue);
                        break;
                    case Color colorValue:
                        material.SetColor(fd.PropertyID, colorValue);
                        break;
                    // Vector2 and Vector3 widen to Vector4 with zero-filled components, e.g. (1,2)
                    // becomes (1,2,0,0).
                    case Vector2 vector2Value:
                        material.SetVector(fd.PropertyID, vector2Value);
                        break;
                    case Vector3 vector3Value:
                        material.SetVector(fd.PropertyID, vector3Value);
                        break;
                    case Vector4 vector4Value:
                        material.SetVector(fd.PropertyID, vector4Value);
                        break;
                    case Texture textureValue:
                        material.SetTexture(fd.PropertyID, textureValue);
                        break;
                    case Sprite spriteValue:
                        if (spriteValue != null && spriteValue.texture != null)
                            material.SetTexture(fd.PropertyID, spriteValue.texture);
                        break;
                    case bool boolToFloat:
                        material.SetFloat(fd.PropertyID, boolToFloat ? 1f : 0f);
                        break;
                    // Convert.ToInt32 throws OverflowException for enum values outside the int
                    // range, such as large ulong-backed members.
                    case Enum enumValue:
                        material.SetInt(fd.PropertyID, Convert.ToInt32(enumValue));
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
