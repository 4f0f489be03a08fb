// Engine stand-in: UnityEngine.Time, advanced by a fixed frame time each step of the player loop.
namespace UnityEngine
{
    public static class Time
    {
        public const float frameTime = 1f / 30f;
        static float scale = 1f;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        // The device's clock: it goes on over the game's starts in one process, kept in double so that it does not drift.
        static double device;

        public static float realtimeSinceStartup
        {
            get { return (float)device; }
        }
        public static int frameCount { get; private set; }

        public static float deltaTime
        {
            get { return frameTime * scale; }
        }

        public static float unscaledDeltaTime
        {
            get { return frameTime; }
        }

        public static float timeScale
        {
            get { return scale; }
            set { scale = Mathf.Max(0f, value); }
        }

        internal static void Advance()
        {
            frameCount++;
            time += deltaTime;
            unscaledTime += frameTime;
            device += frameTime;
        }

        /// <summary>The game's start: its time and frames count from zero, at the normal scale.</summary>
        internal static void Restart()
        {
            frameCount = 0;
            time = 0f;
            unscaledTime = 0f;
            scale = 1f;
        }
    }
}
