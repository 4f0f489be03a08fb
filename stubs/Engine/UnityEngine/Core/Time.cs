// Engine stand-in: UnityEngine.Time, advanced by a fixed frame time each step of the player loop.
namespace UnityEngine
{
    public static class Time
    {
        public const float frameTime = 1f / 30f;
        static float scale = 1f;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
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
            realtimeSinceStartup += frameTime;
        }
    }
}
