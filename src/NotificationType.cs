/// <summary>
/// Kinds of notification, such as RESEARCH_FINISHED, which cancelling a research withdraws.
/// </summary>
public enum NotificationType
{
    BUILD_FINISHED,
    UPGRADE_FINISHED,
    RESEARCH_FINISHED,
    STORAGE_FULL
}
