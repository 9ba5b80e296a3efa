// Part of the stand-in for Unity's engine: Time, kept by the player's frame clock (frames of exactly 1/60 s).
namespace UnityEngine
{
    public static class Time
    {
        internal const float FrameSeconds = 1f / 60f;
        static double scaledTime;

        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        // Fixed at the start of each frame.
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get { return (float)scaledTime; } }
        public static float unscaledTime { get { return frameCount / 60f; } }
        public static float realtimeSinceStartup { get { return unscaledTime; } }

        internal static void Reset()
        {
            frameCount = 0;
            scaledTime = 0;
            timeScale = 1f;
            deltaTime = unscaledDeltaTime = 0f;
        }

        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = FrameSeconds;
            deltaTime = FrameSeconds * timeScale;
            scaledTime += deltaTime;
        }
    }
}
