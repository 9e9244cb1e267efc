// Part of the Mirror stand-in (Mirror): runs the network's pending events and SyncVar checks from the player loop's hooks.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    internal static class NetworkLoop
    {
        private struct Pending
        {
            public int Frame;
            public Action Action;
        }

        private static readonly List<Pending> _pending = new List<Pending>();
        private static bool _hooked;

        internal static void Ensure()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            PlayerLoop.EarlyUpdate += EarlyUpdate;
            PlayerLoop.PostLateUpdate += SyncVarTracker.CheckAll;
            PlayerLoop.Resetting += Reset;
        }

        internal static void Defer(Action action)
        {
            Ensure();
            _pending.Add(new Pending { Frame = Time.frameCount, Action = action });
        }

        private static void EarlyUpdate()
        {
            RunPending(Time.frameCount);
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

        private static void Reset()
        {
            _pending.Clear();
            NetworkClient.ResetStatics();
            NetworkServer.ResetStatics();
            NetworkManager.ResetStatics();
            Transport.active = null;
        }
    }
}
