// Stand-in only: the Unity player's frame loop, which the host and tests step by hand (no Unity counterpart in UnityEngine).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private static float _frameDeltaTime = 0.02f;

        // Stand-in only: the fixed time one Step advances (default 0.02 s, one FixedUpdate a frame).
        public static float FrameDeltaTime
        {
            get => _frameDeltaTime;
            set => _frameDeltaTime = value > 0f ? value : 0.02f;
        }

        // Stand-in only: hooks for other stand-ins (input, networking) to run once a frame.
        public static event Action EarlyUpdate;
        public static event Action PreLateUpdate;
        public static event Action PostLateUpdate;

        // Stand-in only: raised by Reset so other stand-ins can drop their state too.
        public static event Action Resetting;

        // Stand-in only: one frame. Time advances by FrameDeltaTime; pending scene loads; Start; FixedUpdate
        // (+ physics step and trigger/collision messages, WaitForFixedUpdate); Update; Invoke and coroutines;
        // objects Destroyed so far go (as in Unity, after the Update loop); Start of what they brought to life;
        // LateUpdate; end of frame (WaitForEndOfFrame, then objects Destroyed since go).
        internal static bool InFrame;

        public static void Step()
        {
            InFrame = true;
            try
            {
                RunFrame();
            }
            finally
            {
                InFrame = false;
            }
        }

        private static void RunFrame()
        {
            float unscaled = _frameDeltaTime;
            float scaled = Math.Min(unscaled * Time.timeScale, Time.maximumDeltaTime);
            Time.frameCount++;
            Time.UnscaledFrameDelta = unscaled;
            Time.FrameDelta = scaled;
            Time.UnscaledTimeD += unscaled;
            Time.RealtimeD += unscaled;
            Time.TimeD += scaled;

            SceneManager.ProcessPending();
            EarlyUpdate?.Invoke();
            RunStarts();

            double fixedStep = Time.fixedDeltaTime;
            while (Time.FixedTimeD + fixedStep <= Time.TimeD + 1e-7)
            {
                Time.FixedTimeD += fixedStep;
                Time.InFixedStep = true;
                try
                {
                    Broadcast("FixedUpdate");
                    if (Physics.simulationMode == SimulationMode.FixedUpdate)
                    {
                        Physics.StepSimulation((float)fixedStep);
                    }
                    Scheduler.RunKind(Scheduler.WaitKind.FixedUpdate);
                }
                finally
                {
                    Time.InFixedStep = false;
                }
                RunStarts();
            }

            Broadcast("Update");
            Scheduler.RunInvokes();
            Scheduler.RunFrame();
            World.ProcessPendingDestroys();
            RunStarts();
            PreLateUpdate?.Invoke();
            Broadcast("LateUpdate");
            ParticleSystem.UpdateAll();
            AudioSource.UpdateAll();
            CullingGroup.UpdateAll();
            PostLateUpdate?.Invoke();

            Scheduler.RunKind(Scheduler.WaitKind.EndOfFrame);
            World.ProcessPendingDestroys();
        }

        // Stand-in only: steps the given number of frames.
        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Step();
            }
        }

        // Stand-in only: destroys every object and clears scenes, registered scenes, physics state and time,
        // so that a test can start clean.
        public static void Reset()
        {
            World.Clear();
            Scheduler.Reset();
            SceneManager.Reset();
            Physics.ResetState();
            Time.ResetAll();
            Input.Reset();
            Resetting?.Invoke();
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in World.Behaviours.ToArray())
            {
                if (!mb.StartCalled && mb.EnableCalled && mb.isActiveAndEnabled)
                {
                    mb.StartCalled = true;
                    Messages.Invoke(mb, "Start");
                }
            }
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in World.Behaviours.ToArray())
            {
                if (mb.StartCalled && mb.EnableCalled && mb.isActiveAndEnabled)
                {
                    Messages.Invoke(mb, message);
                }
            }
        }
    }
}
