// Stand-in for Unity's MonoBehaviour (UnityEngine): lifecycle messages by name, coroutines, Invoke.
using System;
using System.Collections;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private CancellationTokenSource _destroyCancellation;

        public bool useGUILayout { get; set; } = true;
        public bool runInEditMode { get; set; }

        public CancellationToken destroyCancellationToken
        {
            get
            {
                _destroyCancellation ??= new CancellationTokenSource();
                if (IsDestroyed)
                {
                    _destroyCancellation.Cancel();
                }
                return _destroyCancellation.Token;
            }
        }

        internal void CancelDestroyToken() => _destroyCancellation?.Cancel();

        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!CanRunCoroutines())
            {
                return null;
            }
            return Scheduler.Start(this, routine, null);
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            if (!CanRunCoroutines())
            {
                return null;
            }
            MethodInfo m = Messages.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            if (m == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            var routine = m.Invoke(this, value == null ? null : new[] { value }) as IEnumerator;
            if (routine == null)
            {
                return null;
            }
            return Scheduler.Start(this, routine, methodName);
        }

        private bool CanRunCoroutines()
        {
            if (IsDestroyed || RawGameObject == null || !RawGameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + DisplayName + "' is inactive!");
                return false;
            }
            return true;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                Scheduler.Stop(routine);
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine != null)
            {
                Scheduler.Stop(this, routine);
            }
        }

        public void StopCoroutine(string methodName) => Scheduler.Stop(this, methodName);

        public void StopAllCoroutines() => Scheduler.StopAll(this);

        public void Invoke(string methodName, float time) => Scheduler.AddInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) => Scheduler.AddInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => Scheduler.CancelInvoke(this, null);

        public void CancelInvoke(string methodName) => Scheduler.CancelInvoke(this, methodName);

        public bool IsInvoking() => Scheduler.IsInvoking(this, null);

        public bool IsInvoking(string methodName) => Scheduler.IsInvoking(this, methodName);
    }
}
