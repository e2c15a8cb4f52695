// Stand-in for the Unity engine (not Unity's code): UnityEngine.Time. Game time advances only in StandInPlayerLoop.Tick;
// the realtime values read a real clock.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static Stopwatch realClock = Stopwatch.StartNew();
        private static double currentTime;
        private static double currentUnscaledTime;
        private static float currentDeltaTime;
        private static float currentUnscaledDeltaTime;
        private static float currentSmoothDeltaTime;
        private static int currentFrameCount;

        public static int frameCount
        {
            get { return currentFrameCount; }
        }

        public static float time
        {
            get { return (float)currentTime; }
        }

        public static double timeAsDouble
        {
            get { return currentTime; }
        }

        public static float deltaTime
        {
            get { return currentDeltaTime; }
        }

        public static float smoothDeltaTime
        {
            get { return currentSmoothDeltaTime; }
        }

        public static float unscaledTime
        {
            get { return (float)currentUnscaledTime; }
        }

        public static double unscaledTimeAsDouble
        {
            get { return currentUnscaledTime; }
        }

        public static float unscaledDeltaTime
        {
            get { return currentUnscaledDeltaTime; }
        }

        public static float realtimeSinceStartup
        {
            get { return (float)realClock.Elapsed.TotalSeconds; }
        }

        public static double realtimeSinceStartupAsDouble
        {
            get { return realClock.Elapsed.TotalSeconds; }
        }

        // Stand-in: called by StandInPlayerLoop.Tick at the start of a frame.
        internal static void BeginFrame(float delta)
        {
            currentFrameCount++;
            // There is no timeScale and no maximumDeltaTime cap, so scaled and unscaled values
            // always stay equal. Unity scales deltaTime by Time.timeScale and caps it.
            currentDeltaTime = delta;
            currentUnscaledDeltaTime = delta;
            currentSmoothDeltaTime = currentFrameCount <= 1 ? delta : currentSmoothDeltaTime + (delta - currentSmoothDeltaTime) * 0.2f;
            currentTime += delta;
            currentUnscaledTime += delta;
        }

        internal static void ResetClock()
        {
            // realtimeSinceStartup restarts from zero here, which Unity's never does.
            realClock = Stopwatch.StartNew();
            currentTime = 0d;
            currentUnscaledTime = 0d;
            currentDeltaTime = 0f;
            currentUnscaledDeltaTime = 0f;
            currentSmoothDeltaTime = 0f;
            currentFrameCount = 0;
        }
    }
}
