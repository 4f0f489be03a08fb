/// <summary>
/// How a battle ended. The defeat screen's title key is "Fight_" followed by the name.
/// </summary>
public enum EndGameReason
{
    VICTORY,
    DEBUG_VICTORY,
    DEFEAT,
    RETREAT,
    TIME_OUT
}
