/*
 * Field property attribute carrying the name of another member, stored as prefabField.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class PrefabChancePropertyAttribute : PropertyAttribute
{
    public readonly string prefabField;

    public PrefabChancePropertyAttribute(string prefabField)
    {
        this.prefabField = prefabField;
    }
}
