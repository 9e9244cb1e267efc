// Stand-in for Unity's by-name message dispatch (UnityEngine): lifecycle methods and SendMessage found by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string, int), MethodInfo> _cache = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (_cache.TryGetValue(key, out MethodInfo cached))
            {
                return cached;
            }
            MethodInfo found = Search(type, name, argCount);
            if (found == null && argCount == 1)
            {
                found = Search(type, name, 0);
            }
            _cache[key] = found;
            return found;
        }

        private static MethodInfo Search(Type type, string name, int argCount)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == argCount)
                    {
                        return m;
                    }
                }
            }
            return null;
        }

        internal static bool Has(object target, string name) => FindMethod(target.GetType(), name, 0) != null;

        internal static object Call(object target, MethodInfo method, object arg)
        {
            object result;
            try
            {
                result = method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
            catch (ArgumentException e)
            {
                Debug.LogException(e);
                return null;
            }
            if (result is IEnumerator routine && target is MonoBehaviour mb && mb.RawGameObject != null && mb.RawGameObject.activeInHierarchy)
            {
                Scheduler.Start(mb, routine, method.Name);
            }
            return result;
        }

        internal static bool Invoke(object target, string name)
        {
            MethodInfo m = FindMethod(target.GetType(), name, 0);
            if (m == null)
            {
                return false;
            }
            Call(target, m, null);
            return true;
        }

        internal static bool Invoke(object target, string name, object arg)
        {
            MethodInfo m = FindMethod(target.GetType(), name, 1);
            if (m == null)
            {
                return false;
            }
            Call(target, m, arg);
            return true;
        }

        internal static bool Send(GameObject go, string name, object value)
        {
            bool received = false;
            foreach (Component c in go.Components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.IsDestroyed)
                {
                    MethodInfo m = FindMethod(mb.GetType(), name, 1);
                    if (m == null)
                    {
                        continue;
                    }
                    received = true;
                    Call(mb, m, value);
                }
            }
            return received;
        }
    }
}
