using System;
using UnityEngine;

// Marks a field whose value on a room's source instance is copied onto the spawned network instance
// (see GameplayRoom.ProcessOverrideInstanceField).
[AttributeUsage(AttributeTargets.Field)]
public class OverrideInstanceFieldAttribute : PropertyAttribute
{
}
