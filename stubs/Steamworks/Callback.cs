// Stand-in for Steamworks.NET's callback registration (Callback<T>, CallResult<T>). Results are queued in this process
// and handed to the registered delegates by SteamAPI.RunCallbacks, as Steam does.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate _func;

        private Callback(DispatchDelegate func)
        {
            _func = func;
            SteamDispatcher.Register(this);
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T>(func);
        }

        public void Unregister()
        {
            SteamDispatcher.Unregister(this);
        }

        public void Register(DispatchDelegate func)
        {
            _func = func;
            SteamDispatcher.Register(this);
        }

        public void Dispose()
        {
            Unregister();
            _func = null;
        }

        internal void Dispatch(T param)
        {
            _func?.Invoke(param);
        }
    }

    public sealed class CallResult<T> : IDisposable where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate _func;
        private SteamAPICall_t _call = SteamAPICall_t.Invalid;

        private CallResult(APIDispatchDelegate func)
        {
            _func = func;
        }

        public static CallResult<T> Create(APIDispatchDelegate func = null)
        {
            return new CallResult<T>(func);
        }

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null)
            {
                _func = func;
            }

            Cancel();
            _call = hAPICall;
            if (hAPICall != SteamAPICall_t.Invalid)
            {
                SteamDispatcher.Await(hAPICall, this);
            }
        }

        public bool IsActive()
        {
            return _call != SteamAPICall_t.Invalid;
        }

        public void Cancel()
        {
            if (IsActive())
            {
                SteamDispatcher.Forget(_call);
                _call = SteamAPICall_t.Invalid;
            }
        }

        public void Dispose()
        {
            Cancel();
            _func = null;
        }

        internal void Complete(T param)
        {
            _call = SteamAPICall_t.Invalid;
            // The I/O failure flag is always false here, while Steamworks.NET passes true when
            // Steam reports an I/O failure for the call.
            _func?.Invoke(param, false);
        }
    }

    internal static class SteamDispatcher
    {
        private static readonly List<object> _callbacks = new List<object>();
        private static readonly Dictionary<ulong, object> _awaiting = new Dictionary<ulong, object>();
        private static readonly Dictionary<ulong, object> _results = new Dictionary<ulong, object>();
        private static readonly List<object> _posted = new List<object>();
        private static ulong _nextCall = 1;

        internal static void Register<T>(Callback<T> callback) where T : struct
        {
            if (!_callbacks.Contains(callback))
            {
                _callbacks.Add(callback);
            }
        }

        internal static void Unregister<T>(Callback<T> callback) where T : struct
        {
            _callbacks.Remove(callback);
        }

        internal static void Await<T>(SteamAPICall_t call, CallResult<T> callResult) where T : struct
        {
            _awaiting[call.m_SteamAPICall] = callResult;
        }

        internal static void Forget(SteamAPICall_t call)
        {
            _awaiting.Remove(call.m_SteamAPICall);
        }

        // Queues a callback for every Callback<T> registered when callbacks are next run.
        internal static void Post<T>(T param) where T : struct
        {
            _posted.Add(param);
        }

        // Starts an asynchronous call whose result is handed to the CallResult<T> set on it.
        internal static SteamAPICall_t Call<T>(T result) where T : struct
        {
            SteamAPICall_t call = new SteamAPICall_t(_nextCall++);
            _results[call.m_SteamAPICall] = result;
            return call;
        }

        internal static void Run()
        {
            List<KeyValuePair<ulong, object>> results = new List<KeyValuePair<ulong, object>>(_results);
            _results.Clear();
            foreach (KeyValuePair<ulong, object> result in results)
            {
                if (_awaiting.TryGetValue(result.Key, out object callResult))
                {
                    _awaiting.Remove(result.Key);
                    Deliver(callResult, result.Value);
                }
            }

            object[] posted = _posted.ToArray();
            _posted.Clear();
            foreach (object param in posted)
            {
                foreach (object callback in _callbacks.ToArray())
                {
                    Deliver(callback, param);
                }
            }
        }

        internal static void Clear()
        {
            _callbacks.Clear();
            _awaiting.Clear();
            _results.Clear();
            _posted.Clear();
        }

        private static void Deliver(object target, object param)
        {
            // Only the eight struct types listed below reach a Callback<T> or CallResult<T>, and
            // any other posted or returned struct is dropped, while Steamworks.NET dispatches
            // every callback type that has a registration.
            switch (param)
            {
                case LobbyCreated_t p: Deliver(target, p); break;
                case LobbyEnter_t p: Deliver(target, p); break;
                case LobbyDataUpdate_t p: Deliver(target, p); break;
                case LobbyChatUpdate_t p: Deliver(target, p); break;
                case LobbyChatMsg_t p: Deliver(target, p); break;
                case GameLobbyJoinRequested_t p: Deliver(target, p); break;
                case GetAuthSessionTicketResponse_t p: Deliver(target, p); break;
                case ValidateAuthTicketResponse_t p: Deliver(target, p); break;
            }
        }

        private static void Deliver<T>(object target, T param) where T : struct
        {
            if (target is Callback<T> callback)
            {
                callback.Dispatch(param);
            }
            else if (target is CallResult<T> callResult)
            {
                callResult.Complete(param);
            }
        }
    }
}
