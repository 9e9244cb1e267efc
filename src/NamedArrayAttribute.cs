/*
 * Field attribute that stores the member names of the enum type it is given.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class NamedArrayAttribute : PropertyAttribute
{
    public readonly string[] names;

    public NamedArrayAttribute(Type enumType)
    {
        names = Enum.GetNames(enumType);
    }
}
