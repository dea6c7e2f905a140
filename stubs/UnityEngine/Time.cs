// Stand-in of the game engine's Time: advanced by the player loop (PlayerLoop.RunFrame).
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch _clock = Stopwatch.StartNew();
        static float _timeScale = 1f;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
        public static float timeScale
        {
            get => _timeScale;
            set => _timeScale = value < 0f ? 0f : value;
        }


        internal static void Advance(float unscaled)
        {
            if (unscaled > maximumDeltaTime) unscaled = maximumDeltaTime;
            frameCount++;
            unscaledDeltaTime = unscaled;
            unscaledTime += unscaled;
            deltaTime = unscaled * _timeScale;
            time += deltaTime;
        }
    }
}
