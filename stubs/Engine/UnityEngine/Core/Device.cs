// Engine stand-in: the device (Input, Screen, Caching). The host is the device: it sets what the input reads.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        Alpha1,
        Alpha2,
        R
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static int downFrame = -1;

        /// <summary>Set by the host while its pointer is down.</summary>
        public static bool pointerDown { get; set; }

        public static int touchCount
        {
            get { return pointerDown ? 1 : 0; }
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return downFrame == Time.frameCount && down.Contains(key);
        }

        /// <summary>The host presses a key: GetKeyDown answers true for it during the next frame.</summary>
        public static void PressKey(KeyCode key)
        {
            if (downFrame != Time.frameCount + 1)
            {
                down.Clear();
            }
            downFrame = Time.frameCount + 1;
            down.Add(key);
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public static class Caching
    {
        public static bool CleanCache()
        {
            return true;
        }
    }
}
