// Part of the Mirror stand-in (Mirror): finds [SyncVar] fields and calls their hooks when it sees a value change.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    internal static class SyncVarTracker
    {
        private sealed class SyncVarField
        {
            public FieldInfo Field;
            public MethodInfo Hook;
        }

        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static readonly Dictionary<Type, SyncVarField[]> _fieldsByType = new Dictionary<Type, SyncVarField[]>();

        internal static void Snapshot(NetworkBehaviour behaviour)
        {
            SyncVarField[] fields = FieldsOf(behaviour.GetType());
            object[] values = new object[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                values[i] = fields[i].Field.GetValue(behaviour);
            }
            behaviour.syncVarSnapshot = values;
        }

        internal static void CheckAll()
        {
            if (!NetworkServer.active && !NetworkClient.active)
            {
                return;
            }
            List<NetworkIdentity> identities = new List<NetworkIdentity>(NetworkServer.spawned.Values);
            foreach (NetworkIdentity identity in NetworkClient.spawned.Values)
            {
                if (!NetworkServer.spawned.ContainsKey(identity.netId))
                {
                    identities.Add(identity);
                }
            }
            foreach (NetworkIdentity identity in identities)
            {
                Check(identity);
            }
        }

        /// <summary>
        /// Mirror's Weaver turns each [SyncVar] into a property whose setter calls the hook. Here a
        /// change is seen only when this compares the field with its last snapshot. So a hook runs
        /// only at a check, once per field, with the values from the earlier snapshot and now, even
        /// if several assignments came in between.
        /// </summary>
        internal static void Check(NetworkIdentity identity)
        {
            if (identity == null)
            {
                return;
            }
            bool callHooks = identity.isClient || (NetworkClient.active && NetworkClient.isHostClient && identity.isServer);
            foreach (NetworkBehaviour behaviour in identity.NetworkBehaviours)
            {
                if (behaviour == null || behaviour.syncVarSnapshot == null)
                {
                    continue;
                }
                SyncVarField[] fields = FieldsOf(behaviour.GetType());
                object[] values = behaviour.syncVarSnapshot;
                for (int i = 0; i < fields.Length; i++)
                {
                    object current = fields[i].Field.GetValue(behaviour);
                    object previous = values[i];
                    if (Same(previous, current))
                    {
                        continue;
                    }
                    values[i] = current;
                    if (callHooks && fields[i].Hook != null)
                    {
                        try
                        {
                            fields[i].Hook.Invoke(behaviour, new[] { previous, current });
                        }
                        catch (TargetInvocationException e)
                        {
                            Debug.LogException(e.InnerException ?? e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reference values other than strings compare by identity. So two distinct instances that
        /// a class's Equals calls equal still count as a change and fire the hook, whereas Mirror
        /// tests with the type's default equality comparer.
        /// </summary>
        private static bool Same(object a, object b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            if (a.GetType().IsValueType || a is string)
            {
                return a.Equals(b);
            }
            return ReferenceEquals(a, b);
        }

        private static SyncVarField[] FieldsOf(Type type)
        {
            if (_fieldsByType.TryGetValue(type, out SyncVarField[] cached))
            {
                return cached;
            }
            List<SyncVarField> fields = new List<SyncVarField>();
            for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(Members))
                {
                    SyncVarAttribute attribute = field.GetCustomAttribute<SyncVarAttribute>();
                    if (attribute == null)
                    {
                        continue;
                    }
                    fields.Add(new SyncVarField
                    {
                        Field = field,
                        Hook = string.IsNullOrEmpty(attribute.hook) ? null : FindHook(type, field, attribute.hook)
                    });
                }
            }
            SyncVarField[] result = fields.ToArray();
            _fieldsByType[type] = result;
            return result;
        }

        private static MethodInfo FindHook(Type type, FieldInfo field, string hookName)
        {
            for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(Members))
                {
                    if (method.Name != hookName)
                    {
                        continue;
                    }
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 2
                        && parameters[0].ParameterType.IsAssignableFrom(field.FieldType)
                        && parameters[1].ParameterType.IsAssignableFrom(field.FieldType))
                    {
                        return method;
                    }
                }
            }
            Debug.LogWarning($"SyncVar {type.Name}.{field.Name}: hook {hookName}(old, new) not found");
            return null;
        }
    }
}
