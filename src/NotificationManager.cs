/*
 * Turns build, upgrade, research and reactor states into fire times by adding the seconds left to
 * TitanTime.TitanNow. It passes each time, with localized texts, to FireNotification.
 * CancelNotification takes only the notification type.
 */
using System;
using UnityEngine;

// The game's wrapper of local notifications. No notification service is available here: each
// notification is written to the log.
public class NotificationManager
{
    public static NotificationManager Instance { get; } = new NotificationManager();

    public void FireNotification(string message, string title, DateTime fireDate, NotificationType type, bool playSound, bool vibrate)
    {
        Debug.Log("Notification " + type + " at " + fireDate + ": " + title + " - " + message);
    }

    public void CancelNotification(NotificationType type)
    {
        Debug.Log("Notification " + type + " cancelled");
    }

    /// <summary>
    /// For a room just started at level 0, finishing when level 1's upgrade time has passed.
    /// </summary>
    public void SetBuildFinishedNotification(RoomType type)
    {
        FireFinishedNotification("Notification_BuildFinished", type, 1, NotificationType.BUILD_FINISHED);
    }

    public void SetUpgradeFinishedNotification(RoomType roomType, int upgradeLevel)
    {
        FireFinishedNotification("Notification_UpgradeFinished", roomType, upgradeLevel, NotificationType.UPGRADE_FINISHED);
    }

    public void SetResearchFinishedNotification()
    {
        PlayerDataManager player = PlayerDataManager.Instance;
        // Research length minus the time elapsed since its start, both in UTC. For example, a 3600
        // s research started 600 s ago leaves 3000. Overdue research gives a negative value and so
        // a fire date in the past.
        double secondsLeft = player.CurrentResearchTime - TitanTime.TitanUtcNow().Subtract(player.CurrentResearchStartDate.ToUniversalTime()).TotalSeconds;
        FireNotification(LocalizationController.instance.Localize("Notification_ResearchFinished"), LocalizationController.instance.Localize("Notification_Title"),
            TitanTime.TitanNow().AddSeconds(secondsLeft), NotificationType.RESEARCH_FINISHED, true, false);
    }

    /// <summary>
    /// For when every uranium reactor is full again. Production speed is per hour.
    /// </summary>
    public void SetUraniumReactorFullNotification()
    {
        // Starts at 0, so with no reactor, or none with positive speed, the notification fires
        // now.
        double secondsToFull = 0;
        foreach (Room reactor in SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.URANIUM_REACTOR))
        {
            UpgradeValue.RoomUpgradeValue values = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RoomUpgradeValue>(RoomType.URANIUM_REACTOR, reactor.data.upgradeLevel);
            if (values.speed > 0)
            {
                // Seconds until this reactor fills: missing resources divided by the hourly speed.
                // For example, capacity 1000, resources 400 and speed 200 give 600 * 3600 / 200 =
                // 10800. The slowest reactor to fill sets the time.
                secondsToFull = Math.Max(secondsToFull, (values.capacity - reactor.data.resources) * 3600.0 / values.speed);
            }
        }
        FireNotification(LocalizationController.instance.Localize("Notification_UraniumReactorFull"), LocalizationController.instance.Localize("Notification_Title"),
            TitanTime.TitanNow().AddSeconds(secondsToFull), NotificationType.STORAGE_FULL, true, false);
    }

    private void FireFinishedNotification(string messageKey, RoomType type, int upgradeLevel, NotificationType notificationType)
    {
        // The fire time is that level's whole upgrade time counted from now, so it fits only a
        // build or upgrade that has just started.
        int upgradeTime = RoomPropertiesManager.Instance.GetRoomProperties(type).upgradeValues[upgradeLevel].upgradeTime;
        // The localized message gets the room type's localized name as its first format argument.
        FireNotification(string.Format(LocalizationController.instance.Localize(messageKey), type.GetLocalizedName()), LocalizationController.instance.Localize("Notification_Title"),
            TitanTime.TitanNow().AddSeconds(upgradeTime), notificationType, true, false);
    }
}
