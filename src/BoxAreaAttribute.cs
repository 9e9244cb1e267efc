/*
 * A field-only PropertyAttribute that carries no data of its own.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class BoxAreaAttribute : PropertyAttribute
{
}
