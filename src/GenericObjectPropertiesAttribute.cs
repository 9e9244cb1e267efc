/*
 * Field attribute that stores one string naming a label field, for property drawers.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class GenericObjectPropertiesAttribute : PropertyAttribute
{
    public readonly string labelField;

    public GenericObjectPropertiesAttribute(string labelField)
    {
        this.labelField = labelField;
    }
}
