/*
 * Shows the league window after login. Open chooses between a first-time invitation
 * (previousLeagueRank 0) and a result screen with the gem reward for the last rank, shows it as an
 * overlay and marks the player as joined. When the window is disabled, OnDisable credits that
 * reward locally, opens the ranking window if still in the startup scene, and starts claimReward
 * on SceneController. claimReward claims the rewards from the server and replaces the cached
 * League with the reply. isActive stays true from Open until that request finishes.
 */
using Newtonsoft.Json;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LeagueInfoOnLoginWindow : MonoBehaviour {
    public const string FIRST_LEAGUE = "firstLeagueEver";

    public static LeagueInfoOnLoginWindow Instance;
    public bool isActive;

    public void Init() {
        Instance = this;
        transform.Find("BottomTextInvitation").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("League_Invite_Info");
        transform.Find("LetsGoButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("League_Reward_Button");
        isActive = false;
    }

    public void Open() {
        bool firstLeague = PlayerDataManager.Instance.League.previousLeagueRank == 0;

        if (!firstLeague) {
            LoadRewardLeagueWindow();
        } else {
            LoadFirstInviteLeagueWindow();//if first time joining league, have no data, so no reward to show and need to show invite for first time.
        }
        CommonUi.Instance.SwitchOverlay(gameObject, true);
        isActive = true;
        // joined is set before the analytics event and before UpdateButtons runs.
        PlayerDataManager.Instance.League.joined = true;
        Analytics.EventLeagueJoined(PlayerDataManager.Instance.League.level);
        MiscButtons.Instance.UpdateButtons();
    }

    private void LoadFirstInviteLeagueWindow() {
        transform.Find("LeagueLogo").GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>("League/League_Symbol_" + PlayerDataManager.Instance.League.level);
        transform.Find("Image/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("League_Invite_Title");
        transform.Find("TopText").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("League_Invite");
        transform.Find("BottomText").gameObject.SetActive(false);
        transform.Find("Reward").gameObject.SetActive(false);
        transform.Find("BottomTextInvitation").gameObject.SetActive(true);
    }

    private void LoadRewardLeagueWindow() {
        transform.Find("LeagueLogo").GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>("League/League_Symbol_" + PlayerDataManager.Instance.League.level);
        transform.Find("Image/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("League_Name" + PlayerDataManager.Instance.League.level);
        // Compares the current level with last season's: equal means stayed, lower means demoted,
        // higher means promoted. The rank is shown with a trailing dot, so rank 3 becomes "3.".
        if (PlayerDataManager.Instance.League.level == PlayerDataManager.Instance.League.previousLeagueLevel) {
            transform.Find("TopText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("League_YouFinished"), PlayerDataManager.Instance.League.previousLeagueRank + ".");
            transform.Find("BottomText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("League_Reward_Stay"), LocalizationController.instance.Localize("League_Name" + PlayerDataManager.Instance.League.level).ToUpper());
        } else if (PlayerDataManager.Instance.League.level < PlayerDataManager.Instance.League.previousLeagueLevel) {
            transform.Find("TopText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("League_YouFinished"), PlayerDataManager.Instance.League.previousLeagueRank + ".");
            transform.Find("BottomText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("League_Reward_Demoted"), LocalizationController.instance.Localize("League_Name" + PlayerDataManager.Instance.League.level).ToUpper());
        } else {
            transform.Find("TopText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("League_Congratulations"), PlayerDataManager.Instance.League.previousLeagueRank + ".");
            transform.Find("BottomText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("League_Reward_Promoted"), LocalizationController.instance.Localize("League_Name" + PlayerDataManager.Instance.League.level).ToUpper());
        }
        // The settings arrays are zero-based while level and rank start at 1, hence the -1.
        // Previous level 2 and rank 5 read leagueLevels[1].rankingRewards[4].
        int rewardCount = GameSettingsManager.Instance.GameSettings.leagueSettings.leagueLevels[PlayerDataManager.Instance.League.previousLeagueLevel - 1].rankingRewards[PlayerDataManager.Instance.League.previousLeagueRank - 1];
        // A record score replaces the top text and adds recordBreakRewards. For example, 50 rank
        // gems plus 20 record gems shows +70.
        if (PlayerDataManager.Instance.League.previousLeagueHighScore) {
            transform.Find("TopText").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("League_CongratulationsHighScore");
            rewardCount += GameSettingsManager.Instance.GameSettings.leagueSettings.leagueLevels[PlayerDataManager.Instance.League.previousLeagueLevel - 1].recordBreakRewards;
        }
        transform.Find("Reward/CostLabel").GetComponent<TextMeshProUGUI>().text = "+" + rewardCount;
        transform.Find("BottomText").gameObject.SetActive(true);
        transform.Find("Reward").gameObject.SetActive(true);
        transform.Find("BottomTextInvitation").gameObject.SetActive(false);
    }

    public void LetsGoButtonClicked() {
        CommonUi.Instance.CloseAllOverlays();
    }

    /// <summary>
    /// Recomputes the reward with the same formula as LoadRewardLeagueWindow and credits it locally
    /// without waiting for the server.
    /// </summary>
    private void OnDisable() {
        League previousLeague = PlayerDataManager.Instance.League;
        PlayerDataManager.Instance.League.joined = true;

        if (SceneController.Instance.CurrentScene == Scene.STARTUP) {
            LeagueRankingWindow.Instance.Open();
        }
        if (previousLeague.previousLeagueRank > 0) { //means already in league, so has reward
            int rewardCount = GameSettingsManager.Instance.GameSettings.leagueSettings.leagueLevels[previousLeague.previousLeagueLevel - 1].rankingRewards[previousLeague.previousLeagueRank - 1];
            if (previousLeague.previousLeagueHighScore) {
                rewardCount += GameSettingsManager.Instance.GameSettings.leagueSettings.leagueLevels[previousLeague.previousLeagueLevel - 1].recordBreakRewards;
            }
            PlayerDataManager.Instance.WinResourcesLocal(new CurrencyBag { gems = rewardCount }, CurrencySource.LEAGUE_REWARD, false);
        }

        // Started on SceneController rather than this window, so the request is not stopped when
        // this object becomes inactive.
        SceneController.Instance.StartCoroutine(claimReward());
    }

    /// <summary>
    /// Posts to the claim URL with no form data. On failure it shows a message, clears isActive and
    /// throws TitanException with the status code, which ends the coroutine with League unchanged.
    /// </summary>
    private IEnumerator claimReward() {
        string url = Properties.instance.urls.client.league.claimLeagueRewards;
        TitanWWW www = new TitanWWW(url, null);

        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

        if (!www.answer.isSuccess) {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Claim_League"));
            isActive = false;
            throw new TitanException("Failed to claim league data", www.answer.statusCode);
        }

        // On success, the reply body is deserialized into a new League that replaces the cached
        // one.
        PlayerDataManager.Instance.League = JsonConvert.DeserializeObject<League>(www.answer.text);

        isActive = false;
    }
}
