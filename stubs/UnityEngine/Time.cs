// Stand-in for UnityEngine.Time and the host's frame loop (StandInLoop); not Unity's code.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static float s_Time;
        private static float s_DeltaTime;
        private static float s_UnscaledTime;
        private static float s_UnscaledDeltaTime;
        private static float s_FixedTime;
        private static double s_LastFrameStart = -1;
        internal static bool s_InFixedStep;

        // Inside FixedUpdate, time and deltaTime are the fixed step's, as in Unity.
        public static float time => s_InFixedStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            // Unscaled time is the real clock, as in Unity: the interval since the previous frame began.
            double now = s_Clock.Elapsed.TotalSeconds;
            s_UnscaledDeltaTime = s_LastFrameStart < 0 ? dt : (float)(now - s_LastFrameStart);
            s_LastFrameStart = now;
            s_UnscaledTime += s_UnscaledDeltaTime;
            s_DeltaTime = Math.Min(dt, maximumDeltaTime) * timeScale;
            s_Time += s_DeltaTime;
        }

        // Advances fixed time by one step if the frame's time allows it.
        internal static bool NextFixedStep()
        {
            if (fixedDeltaTime <= 0f || s_FixedTime + fixedDeltaTime > s_Time + 1e-5f) return false;
            s_FixedTime += fixedDeltaTime;
            return true;
        }
    }

    // The host runs the game through this: one call is one frame.
    public static class StandInLoop
    {
        public static bool InFrame { get; private set; }

        // Raised after LateUpdate, before the frame's pending destructions (for the host's own per-frame work).
        public static event Action FrameEnded;

        public static void RunFrame(float dt)
        {
            if (InFrame) throw new InvalidOperationException("RunFrame called from inside a frame");
            Time.BeginFrame(dt);
            InFrame = true;
            try
            {
                RunStarts();
                while (Time.NextFixedStep())
                {
                    Time.s_InFixedStep = true;
                    try
                    {
                        RunStarts();
                        Send(MonoBehaviour.Message.FixedUpdate);
                        Physics.StandInStep(Time.fixedDeltaTime);
                    }
                    finally
                    {
                        Time.s_InFixedStep = false;
                    }
                }
                RunStarts();
                Send(MonoBehaviour.Message.Update);
                ParticleSystem.StandInSimulateAll(Time.deltaTime);
                Send(MonoBehaviour.Message.LateUpdate);
                FrameEnded?.Invoke();
            }
            finally
            {
                InFrame = false;
                StandInLifecycle.FlushScheduled(Time.time);
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in MonoBehaviour.s_All.Snapshot())
            {
                if (mb.m_Started || !mb.m_OnEnableCalled || !Object.IsAlive(mb)) continue;
                mb.m_Started = true;
                mb.StandInSendMessage(MonoBehaviour.Message.Start);
            }
        }

        private static void Send(MonoBehaviour.Message message)
        {
            foreach (MonoBehaviour mb in MonoBehaviour.s_All.Snapshot())
            {
                if (mb.m_Started && mb.m_OnEnableCalled && !mb.m_Destroyed && mb.HasMessage(message)) mb.StandInSendMessage(message);
            }
        }

        // Sends OnApplicationQuit to every live behaviour, as Unity does before it shuts down.
        public static void SendApplicationQuit()
        {
            foreach (MonoBehaviour mb in MonoBehaviour.s_All.Snapshot())
            {
                if (Object.IsAlive(mb)) mb.StandInSendMessage(MonoBehaviour.Message.OnApplicationQuit);
            }
        }
    }
}
