using TMPro;
using UnityEngine;

/// <summary>
/// The social and league buttons of the common UI. The social button's badge
/// (socialWindowNotificationCount and its parent) tells how many friends there are to see.
/// </summary>
public class MiscButtons : MonoBehaviour
{
    public static MiscButtons Instance { get; private set; }

    public GameObject leagueButton;

    public GameObject leagueNotification;

    public TextMeshProUGUI socialWindowNotificationCount;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// The league button shows for a player in a league; its badge while the league was not joined
    /// yet.
    /// </summary>
    public void UpdateButtons()
    {
        League league = PlayerDataManager.Instance.League;
        leagueButton.SetActive(league != null);
        leagueNotification.SetActive(league != null && !league.joined);
    }

    /// <summary>
    /// Opens the rankings, asking to log in to the social network first.
    /// </summary>
    public void OpenRankingWindowWithFbLogin()
    {
        SocialWindow.Instance.OpenWithSocialLogin();
    }
}
