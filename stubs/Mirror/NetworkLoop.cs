// Part of the Mirror stand-in (Mirror): a hidden object whose frame updates run the network's pending events and SyncVar checks.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    internal sealed class NetworkLoop : MonoBehaviour
    {
        private struct Pending
        {
            public int Frame;
            public Action Action;
        }

        private static readonly List<Pending> _pending = new List<Pending>();
        private static NetworkLoop _instance;
        private static int _lastTickFrame = -1;

        internal static void Ensure()
        {
            if (_instance != null)
            {
                return;
            }
            GameObject go = new GameObject("[Mirror NetworkLoop]");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<NetworkLoop>();
        }

        internal static void Defer(Action action)
        {
            Ensure();
            _pending.Add(new Pending { Frame = Time.frameCount, Action = action });
        }

        internal static void Tick()
        {
            int frame = Time.frameCount;
            if (frame == _lastTickFrame)
            {
                return;
            }
            _lastTickFrame = frame;
            RunPending(frame);
            SyncVarTracker.CheckAll();
        }

        private static void RunPending(int frame)
        {
            List<Action> due = null;
            for (int i = 0; i < _pending.Count; i++)
            {
                if (_pending[i].Frame < frame)
                {
                    (due ??= new List<Action>()).Add(_pending[i].Action);
                    _pending.RemoveAt(i--);
                }
            }
            if (due == null)
            {
                return;
            }
            foreach (Action action in due)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private void Update()
        {
            Tick();
        }

        private void LateUpdate()
        {
            SyncVarTracker.CheckAll();
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }
    }
}
