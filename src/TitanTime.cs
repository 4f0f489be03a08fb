using System;
using UnityEngine;

/// <summary>
/// The game's clock. It starts at the device's UTC time and then runs with the engine's real time
/// since startup, so game-time expiries follow the frames the player loop has run.
/// </summary>
public static class TitanTime
{
    private static bool started;
    private static DateTime startUtc;

    public static DateTime TitanUtcNow()
    {
        if (!started)
        {
            startUtc = DateTime.UtcNow - TimeSpan.FromSeconds(Time.realtimeSinceStartup);
            started = true;
        }
        return startUtc + TimeSpan.FromSeconds(Time.realtimeSinceStartup);
    }

    /// <summary>
    /// The same clock in the device's local time.
    /// </summary>
    public static DateTime TitanNow()
    {
        return TitanUtcNow().ToLocalTime();
    }
}
