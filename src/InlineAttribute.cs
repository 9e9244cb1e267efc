/*
 * Data-free marker attribute for fields, read by property drawers.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class InlineAttribute : PropertyAttribute
{
}
