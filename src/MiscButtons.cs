using System.Collections;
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
    /// Once the base shows after the start-up, a league that was not joined yet (an invitation or
    /// a new season) shows its result window.
    /// </summary>
    private IEnumerator Start()
    {
        while (!SceneController.Instance.Loaded || SceneController.Instance.LoadingScene)
        {
            yield return null;
        }
        UpdateButtons();
        if (leagueNotification.activeSelf && LeagueInfoOnLoginWindow.Instance != null)
        {
            LeagueInfoOnLoginWindow.Instance.Open();
        }
    }

    /// <summary>
    /// The league button shows for a player in a league whose bridge has the level the league
    /// asks for; its badge while the league was not joined yet. The social badge counts the
    /// friends who can help with the running upgrade.
    /// </summary>
    public void UpdateButtons()
    {
        League league = PlayerDataManager.Instance.League;
        Ship ship = SceneController.Instance.PlayerShip;
        bool bridgeReady = ship != null && ship.Loaded && ship.Bridge != null
            && ship.Bridge.data.upgradeLevel >= GameSettingsManager.Instance.GameSettings.leagueSettings.bridgeLevelRequired;
        leagueButton.SetActive(league != null && bridgeReady);
        leagueNotification.SetActive(league != null && bridgeReady && !league.joined);

        FacebookManager.Instance.GetFriendsListWithInstalledApp(friends =>
        {
            int count = 0;
            foreach (FacebookFriend friend in friends)
            {
                if (friend.buildTimeReductionAvailableAt.ToUniversalTime() <= TitanTime.TitanUtcNow())
                {
                    count++;
                }
            }
            socialWindowNotificationCount.text = count.ToString();
            socialWindowNotificationCount.transform.parent.gameObject.SetActive(count > 0);
        });
    }

    /// <summary>
    /// The social button: opens the rankings.
    /// </summary>
    public void OpenRankingWindow()
    {
        CommonUi.Instance.SwitchOverlay(SocialWindow.Instance.gameObject);
        SocialWindow.Instance.Open();
    }

    /// <summary>
    /// Opens the rankings on the friends tab, asking to log in to the social network first.
    /// </summary>
    public void OpenRankingWindowWithFbLogin()
    {
        CommonUi.Instance.SwitchOverlay(SocialWindow.Instance.gameObject);
        SocialWindow.Instance.OpenWithSocialLogin();
    }
}
