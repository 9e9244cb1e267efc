/*
 * Field property attribute carrying a member name, stored as conditionMember, for a property
 * drawer.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class ShowIfAttribute : PropertyAttribute
{
    public readonly string conditionMember;

    public ShowIfAttribute(string conditionMember)
    {
        this.conditionMember = conditionMember;
    }
}
