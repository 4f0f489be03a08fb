using UnityEngine;

// The game's wrapper of Google Play games. None is available here.
public class GooglePlayManager
{
    public static GooglePlayManager Instance { get; } = new GooglePlayManager();

    public void ShowAchievementPanel()
    {
        Debug.Log("Achievements: no Google Play service");
    }
}
