/*
 * Field property attribute with no data; the marker alone carries meaning.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class NormalizedPercentAttribute : PropertyAttribute
{
}
