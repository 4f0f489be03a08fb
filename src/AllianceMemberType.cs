public enum AllianceMemberType
{
    /// <summary>
    /// First value, so every unset role field defaults to it.
    /// </summary>
    NO_ALLIANCE,
    MEMBER,
    OFFICER,
    LEADER
}
