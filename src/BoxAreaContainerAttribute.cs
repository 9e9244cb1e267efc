/*
 * A field-only PropertyAttribute that carries a title string, which is empty when none is given.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class BoxAreaContainerAttribute : PropertyAttribute
{
    public readonly string title;

    public BoxAreaContainerAttribute(string title = "")
    {
        this.title = title;
    }
}
