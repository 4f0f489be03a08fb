namespace Titan
{
    /// <summary>
    /// The game's own log, written to the engine's console.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            UnityEngine.Debug.Log(message);
        }
    }
}
