// Stand-in for Unity's UnityEvent and UnityAction (UnityEngine.Events).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public enum UnityEventCallState
    {
        Off = 0,
        EditorAndRuntime = 1,
        RuntimeOnly = 2
    }

    [Serializable]
    internal class PersistentCall
    {
        [SerializeField] internal Object m_Target;
        [SerializeField] internal string m_MethodName;
        [SerializeField] internal UnityEventCallState m_CallState = UnityEventCallState.RuntimeOnly;
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField] private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        public int GetPersistentEventCount() => m_PersistentCalls.Count;

        public Object GetPersistentTarget(int index) => m_PersistentCalls[index].m_Target;

        public string GetPersistentMethodName(int index) => m_PersistentCalls[index].m_MethodName;

        public void SetPersistentListenerState(int index, UnityEventCallState state) => m_PersistentCalls[index].m_CallState = state;

        public UnityEventCallState GetPersistentListenerState(int index) => m_PersistentCalls[index].m_CallState;

        // Stand-in only: a listener set up as in the Inspector (target object and method name). Unlike
        // AddListener, it is serialized, so Instantiate copies it and points it at the clone of its target.
        public void AddPersistentListener(Object target, string methodName)
        {
            m_PersistentCalls.Add(new PersistentCall { m_Target = target, m_MethodName = methodName });
        }

        public abstract void RemoveAllListeners();

        protected void InvokePersistent(object[] args)
        {
            foreach (PersistentCall call in m_PersistentCalls.ToArray())
            {
                if (call.m_CallState == UnityEventCallState.Off || call.m_Target == null)
                {
                    continue;
                }
                // Persistent calls hold no stored argument, so a method that takes parameters
                // always receives the event's own arguments, while Unity's Inspector calls can
                // pass a fixed argument value instead.
                MethodInfo m = FindMethod(call.m_Target.GetType(), call.m_MethodName, args.Length);
                if (m == null)
                {
                    continue;
                }
                try
                {
                    m.Invoke(call.m_Target, m.GetParameters().Length == 0 ? null : args);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        /// <summary>
        /// Matching here goes by method name and parameter count only, falling back to a
        /// parameterless method of that name; Unity also requires the parameter types to fit the
        /// event's arguments.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            MethodInfo fallback = null;
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name)
                    {
                        continue;
                    }
                    int n = m.GetParameters().Length;
                    if (n == argCount)
                    {
                        return m;
                    }
                    if (n == 0)
                    {
                        fallback = m;
                    }
                }
            }
            return fallback;
        }

        public override string ToString() => base.ToString() + " " + GetType().FullName;
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] private List<UnityAction> _listeners = new List<UnityAction>();

        private List<UnityAction> Listeners => _listeners ??= new List<UnityAction>();

        public void AddListener(UnityAction call) => Listeners.Add(call);
        public void RemoveListener(UnityAction call) => Listeners.Remove(call);
        public override void RemoveAllListeners() => Listeners.Clear();

        public void Invoke()
        {
            InvokePersistent(Array.Empty<object>());
            foreach (UnityAction a in Listeners.ToArray())
            {
                a();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] private List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        private List<UnityAction<T0>> Listeners => _listeners ??= new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => Listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => Listeners.Remove(call);
        public override void RemoveAllListeners() => Listeners.Clear();

        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (UnityAction<T0> a in Listeners.ToArray())
            {
                a(arg0);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        [NonSerialized] private List<UnityAction<T0, T1>> _listeners = new List<UnityAction<T0, T1>>();

        private List<UnityAction<T0, T1>> Listeners => _listeners ??= new List<UnityAction<T0, T1>>();

        public void AddListener(UnityAction<T0, T1> call) => Listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Listeners.Remove(call);
        public override void RemoveAllListeners() => Listeners.Clear();

        public void Invoke(T0 arg0, T1 arg1)
        {
            InvokePersistent(new object[] { arg0, arg1 });
            foreach (UnityAction<T0, T1> a in Listeners.ToArray())
            {
                a(arg0, arg1);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        [NonSerialized] private List<UnityAction<T0, T1, T2>> _listeners = new List<UnityAction<T0, T1, T2>>();

        private List<UnityAction<T0, T1, T2>> Listeners => _listeners ??= new List<UnityAction<T0, T1, T2>>();

        public void AddListener(UnityAction<T0, T1, T2> call) => Listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Listeners.Remove(call);
        public override void RemoveAllListeners() => Listeners.Clear();

        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            InvokePersistent(new object[] { arg0, arg1, arg2 });
            foreach (UnityAction<T0, T1, T2> a in Listeners.ToArray())
            {
                a(arg0, arg1, arg2);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        [NonSerialized] private List<UnityAction<T0, T1, T2, T3>> _listeners = new List<UnityAction<T0, T1, T2, T3>>();

        private List<UnityAction<T0, T1, T2, T3>> Listeners => _listeners ??= new List<UnityAction<T0, T1, T2, T3>>();

        public void AddListener(UnityAction<T0, T1, T2, T3> call) => Listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => Listeners.Remove(call);
        public override void RemoveAllListeners() => Listeners.Clear();

        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3)
        {
            InvokePersistent(new object[] { arg0, arg1, arg2, arg3 });
            foreach (UnityAction<T0, T1, T2, T3> a in Listeners.ToArray())
            {
                a(arg0, arg1, arg2, arg3);
            }
        }
    }
}
