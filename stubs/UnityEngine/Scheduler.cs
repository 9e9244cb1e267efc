// Stand-in for Unity's coroutine and Invoke scheduling (UnityEngine), driven by PlayerLoop.Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Scheduler
    {
        internal enum WaitKind
        {
            None,
            NextFrame,
            Seconds,
            EndOfFrame,
            FixedUpdate,
            Poll,
            Child,
            Async
        }

        private sealed class InvokeEntry
        {
            public MonoBehaviour Owner;
            public string Method;
            public double Due;
            public float Repeat;
            public bool Cancelled;
        }

        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> _invokes = new List<InvokeEntry>();

        internal static void Reset()
        {
            _coroutines.Clear();
            _invokes.Clear();
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var co = new Coroutine { Owner = owner, Routine = routine, MethodName = methodName };
            _coroutines.Add(co);
            Advance(co);
            return co;
        }

        private static void Advance(Coroutine co)
        {
            while (true)
            {
                if (co.Done)
                {
                    return;
                }
                bool more;
                try
                {
                    more = co.Routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                }
                if (co.Done)
                {
                    return;
                }
                if (!more)
                {
                    Finish(co);
                    return;
                }
                if (!SetWait(co, co.Routine.Current))
                {
                    return;
                }
            }
        }

        private static bool SetWait(Coroutine co, object current)
        {
            co.WaitTarget = null;
            switch (current)
            {
                case null:
                    co.Wait = WaitKind.NextFrame;
                    co.ResumeFrame = Time.frameCount + 1;
                    return false;
                case WaitForSeconds w:
                    co.Wait = WaitKind.Seconds;
                    co.ResumeTime = Time.TimeD + w.Seconds;
                    co.ResumeFrame = Time.frameCount + 1;
                    return false;
                case WaitForEndOfFrame _:
                    co.Wait = WaitKind.EndOfFrame;
                    return false;
                case WaitForFixedUpdate _:
                    co.Wait = WaitKind.FixedUpdate;
                    return false;
                case Coroutine child:
                    if (child.Finished)
                    {
                        return true;
                    }
                    child.Parent = co;
                    co.Wait = WaitKind.Child;
                    co.WaitTarget = child;
                    return false;
                case AsyncOperation op:
                    if (op.isDone)
                    {
                        return true;
                    }
                    co.Wait = WaitKind.Async;
                    co.WaitTarget = op;
                    return false;
                case CustomYieldInstruction custom:
                    if (!KeepWaiting(custom))
                    {
                        return true;
                    }
                    co.Wait = WaitKind.Poll;
                    co.WaitTarget = custom;
                    return false;
                case IEnumerator nested:
                    Coroutine sub = Start(co.Owner, nested, null);
                    if (sub.Finished)
                    {
                        return true;
                    }
                    sub.Parent = co;
                    co.Wait = WaitKind.Child;
                    co.WaitTarget = sub;
                    return false;
                default:
                    co.Wait = WaitKind.NextFrame;
                    co.ResumeFrame = Time.frameCount + 1;
                    return false;
            }
        }

        private static bool KeepWaiting(CustomYieldInstruction custom)
        {
            try
            {
                return custom.keepWaiting;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        private static void Finish(Coroutine co)
        {
            co.Done = true;
            co.Finished = true;
            _coroutines.Remove(co);
            Coroutine parent = co.Parent;
            if (parent != null && !parent.Done && parent.Wait == WaitKind.Child && parent.WaitTarget == co)
            {
                parent.Wait = WaitKind.None;
                Advance(parent);
            }
        }

        internal static void Stop(Coroutine co)
        {
            co.Done = true;
            _coroutines.Remove(co);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (co.Owner == (object)owner && co.Routine == routine)
                {
                    Stop(co);
                }
            }
        }

        internal static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (co.Owner == (object)owner && co.MethodName == methodName)
                {
                    Stop(co);
                }
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (co.Owner == (object)owner)
                {
                    Stop(co);
                }
            }
        }

        private static bool OwnerGone(Coroutine co)
        {
            MonoBehaviour o = co.Owner;
            return o.IsDestroyed || o.RawGameObject == null || !o.RawGameObject.activeInHierarchy;
        }

        private static void Resume(Coroutine co)
        {
            co.Wait = WaitKind.None;
            Advance(co);
        }

        internal static void RunFrame()
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (co.Done)
                {
                    continue;
                }
                if (OwnerGone(co))
                {
                    Stop(co);
                    continue;
                }
                switch (co.Wait)
                {
                    case WaitKind.NextFrame:
                        if (Time.frameCount >= co.ResumeFrame)
                        {
                            Resume(co);
                        }
                        break;
                    case WaitKind.Seconds:
                        if (Time.frameCount >= co.ResumeFrame && Time.TimeD >= co.ResumeTime - 1e-5)
                        {
                            Resume(co);
                        }
                        break;
                    case WaitKind.Poll:
                        if (!KeepWaiting((CustomYieldInstruction)co.WaitTarget))
                        {
                            Resume(co);
                        }
                        break;
                    case WaitKind.Async:
                        if (((AsyncOperation)co.WaitTarget).isDone)
                        {
                            Resume(co);
                        }
                        break;
                }
            }
        }

        internal static void RunKind(WaitKind kind)
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (co.Done || co.Wait != kind)
                {
                    continue;
                }
                if (OwnerGone(co))
                {
                    Stop(co);
                    continue;
                }
                Resume(co);
            }
        }

        internal static void StopOwnedBy(MonoBehaviour owner)
        {
            StopAll(owner);
            CancelInvoke(owner, null);
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            _invokes.Add(new InvokeEntry { Owner = owner, Method = method, Due = Time.TimeD + Math.Max(0f, time), Repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            foreach (InvokeEntry e in _invokes)
            {
                if (e.Owner == (object)owner && (method == null || e.Method == method))
                {
                    e.Cancelled = true;
                }
            }
            _invokes.RemoveAll(e => e.Cancelled);
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method)
        {
            foreach (InvokeEntry e in _invokes)
            {
                if (!e.Cancelled && e.Owner == (object)owner && (method == null || e.Method == method))
                {
                    return true;
                }
            }
            return false;
        }

        internal static void RunInvokes()
        {
            foreach (InvokeEntry e in _invokes.ToArray())
            {
                if (e.Cancelled || Time.TimeD < e.Due - 1e-5)
                {
                    continue;
                }
                if (e.Owner.IsDestroyed)
                {
                    e.Cancelled = true;
                    continue;
                }
                if (e.Repeat > 0f)
                {
                    e.Due += e.Repeat;
                }
                else
                {
                    e.Cancelled = true;
                }
                if (e.Repeat > 0f && !e.Owner.isActiveAndEnabled)
                {
                    continue;
                }
                MethodInfo m = Messages.FindMethod(e.Owner.GetType(), e.Method, 0);
                if (m == null)
                {
                    Debug.LogError("Trying to Invoke method: " + e.Owner.GetType().Name + "." + e.Method + " couldn't be called.");
                    continue;
                }
                Messages.Call(e.Owner, m, null);
            }
            _invokes.RemoveAll(e => e.Cancelled);
        }
    }
}
