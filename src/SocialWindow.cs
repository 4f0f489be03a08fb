/*
 * Builds the in-game social window with three ranking tabs: global players, alliances, and
 * Facebook friends. Init resolves every child reference once, and Open or OpenWithSocialLogin
 * start a coroutine that fills the headers from local player data. That coroutine then fetches the
 * player and alliance top lists one after the other, caching each and redrawing after each
 * arrives. UpdateUI renders whichever panel is active, reusing pooled line objects. For friends it
 * asks FacebookManager for the list and registers cooldown labels in a timer map, which
 * TriggerAtInterval counts down and refreshes when a cooldown ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Database;
using JetBrains.Annotations;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SocialPlatforms;
using UnityEngine.UI;
using ExtensionMethods;
using Random = UnityEngine.Random;

/// <summary>
/// Init must run before Open, any tab toggle or UpdateUI, because every panel, label and container
/// field is only assigned there.
/// </summary>
public class SocialWindow : TimedScript
{
    /// <summary>
    /// Template for player and alliance lines, cloned by GetRankingLine when the pool has too few
    /// lines.
    /// </summary>
    [SerializeField]
    private Transform rankingPrefabNormal;
    /// <summary>
    /// Template for friend lines, cloned by GetFriendRankingLine; it carries avatar, visit and skip
    /// elements the normal line lacks.
    /// </summary>
    [SerializeField]
    private Transform rankingPrefabFB;
    /// <summary>
    /// Background tint marking the local player's own line, or own alliance, in every tab; other
    /// lines are reset to white.
    /// </summary>
    [SerializeField]
    private Color playerBackgroundColor;

    private Toggle friendsButton;
 
    private Transform playersPanel;
    private Transform alliancesPanel;
    private Transform friendsPanelConnected;
    private Transform friendsPanelDisconnected;

    private TextMeshProUGUI loadingText;

    private TextMeshProUGUI playerName;
    private TextMeshProUGUI playerScoreLabel;
    private TextMeshProUGUI allianceTopPlayers;
    private TextMeshProUGUI allianceName;
    private TextMeshProUGUI playerRankingLabel;
    private TextMeshProUGUI playerPowerLabel;

    private TextMeshProUGUI allianceRankingLabel;
    private TextMeshProUGUI alliancePowerLabel;

    private TextMeshProUGUI facebookRewardGems;
    /// <summary>
    /// Maps each friend's skip-button label to the UTC time its cooldown ends. It is null unless
    /// the friends tab was last built, which makes TriggerAtInterval do nothing.
    /// </summary>
    private Dictionary<TextMeshProUGUI, System.DateTime> timers;

    private TextMeshProUGUI friendNotificationCountText;

    /// <summary>
    /// One pool of lines shared by the player and alliance grids; GetRankingLine moves a line to
    /// whichever grid is being filled, indexed by rank minus one.
    /// </summary>
    private List<Transform> playerRankingItems;

    /// <summary>
    /// Null until the first successful global list download, then kept between openings so a tab
    /// can draw the last result at once.
    /// </summary>
    private Ranking[] rankings;
    private AllianceData[] allianceRankings;

    private Transform playerRankingContainer;
    private Transform allianceRankingContainer;
    private Transform friendsRankingContainer;

    public static SocialWindow Instance { get; private set; }

    /// <summary>
    /// Publishes the singleton as soon as the object loads and sets the inherited interval to 1,
    /// the period used with TriggerAtInterval for the countdowns.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        interval = 1f;
    }

    public void Init()
    {
        // Resolves children by fixed hierarchy paths; any renamed object makes Find return null
        // and the GetComponent call after it throw.
        playerRankingItems = new List<Transform>();
        friendsButton = transform.Find("Tabs/FriendRankingsTab").GetComponent<Toggle>();
        friendNotificationCountText = friendsButton.transform.Find("Notification/Text").GetComponent<TextMeshProUGUI>();
        // The tab's badge starts hidden and is later mirrored from MiscButtons in UpdateUI.
        friendNotificationCountText.transform.parent.gameObject.SetActive(false);

        playersPanel = transform.Find("PlayersContainer");
        playersPanel.gameObject.SetActive(false);
        alliancesPanel = transform.Find("AlliancesContainer");
        alliancesPanel.gameObject.SetActive(false);
        friendsPanelConnected = transform.Find("FriendsContainerConnected");
        // The friends tab starts as the visible tab, in its connected variant; OpenInternal swaps
        // it to the disconnected variant when not logged in.
        friendsPanelConnected.gameObject.SetActive(true);
        friendsPanelDisconnected = transform.Find("FriendsContainerDisconnected");
        friendsPanelDisconnected.gameObject.SetActive(false);

        loadingText = transform.Find("LoadingText").GetComponent<TextMeshProUGUI>();
        loadingText.gameObject.SetActive(false);

        playerName = transform.Find("PlayersContainer/HeaderHighscore/Name/PlayerName").GetComponent<TextMeshProUGUI>();
        allianceName = transform.Find("AlliancesContainer/HeaderHighscore/Name/AllianceName").GetComponent<TextMeshProUGUI>();
        playerScoreLabel = transform.Find("PlayersContainer/HeaderHighscore/PlayerLevel/PlayerLevelText").GetComponent<TextMeshProUGUI>();
        allianceTopPlayers = transform.Find("PlayersContainer/HeaderHighscore/Name/PlayerAlliance").GetComponent<TextMeshProUGUI>();

        playerRankingLabel = transform.Find("PlayersContainer/HeaderHighscore/PlayerRankingPoints/PlayerRankingPointsText").GetComponent<TextMeshProUGUI>();
        playerPowerLabel = transform.Find("PlayersContainer/HeaderHighscore/PlayerPower/PlayerPowerText").GetComponent<TextMeshProUGUI>();

        allianceRankingLabel = transform.Find("AlliancesContainer/HeaderHighscore/PlayerRankingPoints/PlayerRankingPointsText").GetComponent<TextMeshProUGUI>();
        alliancePowerLabel = transform.Find("AlliancesContainer/HeaderHighscore/PlayerPower/PlayerPowerText").GetComponent<TextMeshProUGUI>();

        playerRankingContainer = transform.Find("PlayersContainer/ScrollRect/Content/Grid");
        allianceRankingContainer = transform.Find("AlliancesContainer/ScrollRect/Content/Grid");
        friendsRankingContainer = transform.Find("FriendsContainerConnected/ScrollRect/Content/Grid");

        facebookRewardGems = transform.Find("FriendsContainerDisconnected/ConnectPanel/Bonus3/InvitePanelText")
            .GetComponent<TextMeshProUGUI>();
    }

    public void Open()
    {
        // Unity can only start a coroutine on an active object, so an inactive window is skipped
        // rather than loaded.
        if (gameObject.activeSelf)
        {
            StartCoroutine(OpenInternal());
        }
    }

    public void OpenWithSocialLogin()
    {
        if (gameObject.activeSelf)
        {
            StartCoroutine(OpenInternal(true));
        }
      
    }

    /// <summary>
    /// With openSocialTab true, the friends toggle is switched on first and the loading message
    /// check is skipped. Each download that fails shows a localized error and then throws, which
    /// ends the coroutine there. So a failed player list also leaves the alliance list unfetched.
    /// </summary>
    private IEnumerator OpenInternal(bool openSocialTab = false)
    {
        if (openSocialTab)
        {
            friendsButton.isOn = true;
        }

        // Only when the friends tab is showing does the login state decide between the connected
        // and disconnected variants; other tabs are left as they are.
        if (friendsPanelConnected.gameObject.activeSelf)
        {
            if (FacebookManager.Instance.isLoggedIn)
            {
                friendsPanelConnected.gameObject.SetActive(true);
                friendsPanelDisconnected.gameObject.SetActive(false);
            }
            else
            {
                friendsPanelDisconnected.gameObject.SetActive(true);
                friendsPanelConnected.gameObject.SetActive(false);
 
            }
        }
        
        // The reward amount from game settings is placed into the localized template, so the
        // invite text matches the configured gem count.
        facebookRewardGems.text = string.Format(LocalizationController.instance.Localize("fb_bonus3"),
            GameSettingsManager.Instance.GameSettings.connectToFacebookReward.gems);

        playerName.text = PlayerDataManager.Instance.PlayerName;

        AllianceData alliance = PlayerDataManager.Instance.Alliance;

        var playersHeaderLogo = transform.Find("PlayersContainer/HeaderHighscore/AllianceLogo");
        var alliancesHeaderLogo = transform.Find("AlliancesContainer/HeaderHighscore/AllianceLogo");

        //Player part
        playerScoreLabel.text = PlayerDataManager.Instance.Level.ToString();
        playerRankingLabel.text = PlayerDataManager.Instance.Score.ToString();
        // Power is computed from the live ship rather than read from stored data.
        playerPowerLabel.text = SceneController.Instance.PlayerShip.GetPower().ToString();

        //Alliance part
        if (alliance == null)
        {
            // Without an alliance the alliance tab shows its alternate header, and the player
            // header hides its logo and alliance name.
            transform.Find("AlliancesContainer/HeaderHighscore").gameObject.SetActive(false);
            transform.Find("AlliancesContainer/HeaderHighscoreNA").gameObject.SetActive(true);
            playersHeaderLogo.gameObject.SetActive(false);
            allianceTopPlayers.text = string.Empty;
        }
        else
        {
            transform.Find("AlliancesContainer/HeaderHighscore").gameObject.SetActive(true);
            transform.Find("AlliancesContainer/HeaderHighscoreNA").gameObject.SetActive(false);
            // rankingPoints can be null, in which case "n/a" is shown; otherwise concatenating
            // with string.Empty turns the value into text.
            allianceRankingLabel.text = alliance.rankingPoints == null ? "n/a" : string.Empty + alliance.rankingPoints.Value;

            transform.Find("AlliancesContainer/HeaderHighscore/AllianceLevel/Text").GetComponent<TextMeshProUGUI>().text = alliance.level.ToString();
            transform.Find("AlliancesContainer/HeaderHighscore/RewardText").gameObject.SetActive(false);
            transform.Find("AlliancesContainer/HeaderHighscore/PlayerPower").gameObject.SetActive(false);
            alliance.FillCompleteIcon(playersHeaderLogo);
            alliance.FillCompleteIcon(alliancesHeaderLogo);

            allianceTopPlayers.text = alliance.name;
            allianceName.text = alliance.name;
        }

        //Loading message
        if (!openSocialTab)
        {
            // The loading message appears only when the tab now visible has no cached list yet.
            // With cached data the old list stays on screen until the new one replaces it.
            if ((rankings == null && playersPanel.gameObject.activeSelf) || (allianceRankings == null && alliancesPanel.gameObject.activeSelf))
            {
                loadingText.gameObject.SetActive(true);
            }
        }

        //Get Ranking
        string url = Properties.instance.urls.client.toplistGlobal;
        TitanWWW tWww = new TitanWWW(url);
        // The request runs on SceneController's coroutine runner and this coroutine waits for it,
        // so the alliance request below only starts after this one finishes.
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(tWww, false));
        if (!tWww.answer.isSuccess)
        {
            loadingText.text = LocalizationController.instance.Localize("Ranking_LoadingFailedError");
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("Ranking_LoadingFailedError"));
            throw new TitanException("Failed to load player ranking list", tWww.answer.statusCode);
        }

        rankings = JsonConvert.DeserializeObject<Ranking[]>(tWww.answer.text);
   
        // Drawing here lets the players tab fill before the alliance list has arrived; the second
        // UpdateUI then covers the alliances tab.
        UpdateUI();
        
        url = Properties.instance.urls.client.toplistAlliances;
        tWww = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(tWww, false));
        if (!tWww.answer.isSuccess)
        {
            loadingText.text = LocalizationController.instance.Localize("Ranking_LoadingFailedError");
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("Ranking_LoadingFailedError"));
            throw new TitanException("Failed to load alliance ranking list", tWww.answer.statusCode);
        }

        allianceRankings = JsonConvert.DeserializeObject<AllianceData[]>(tWww.answer.text);
     
        UpdateUI();
     
    }

    private void UpdateUI()
    {
        // The loading message is hidden first and shown again further down only when the active
        // tab's list is still null.
        loadingText.gameObject.SetActive(false);
        // Clearing the timers stops the countdowns from writing to friend lines that are about to
        // be rebuilt or hidden; only the friends branch creates a new map.
        timers = null;
        MiscButtons.Instance.UpdateButtons();
        // The badge copies the text and visibility of MiscButtons' social counter right after
        // UpdateButtons has refreshed it.
        friendNotificationCountText.text = MiscButtons.Instance.socialWindowNotificationCount.text;
        friendNotificationCountText.transform.parent.gameObject.SetActive(MiscButtons.Instance.socialWindowNotificationCount.transform.parent.gameObject.activeSelf);

        // Panels are checked in a fixed order (players, alliances, connected friends), so only the
        // first active one is drawn.
        if (playersPanel.gameObject.activeSelf)
        {
        
            if (rankings != null)
            {
                int index = 1;
                // Execute bindings
                foreach (var ranking in rankings)
                {
                    // The local player's line is found by matching the entry's ship id to the
                    // local ship's id.
                    bool isMyself = ranking.ship == SceneController.Instance.PlayerShip.ShipController.ShipData.shipId;
                   
                    Transform line = GetRankingLine(index, playerRankingContainer);

                    line.Find("RankNumber").GetComponent<TextMeshProUGUI>().text = index + ".";
                    line.Find("PlayerLevel/PlayerLevelText").GetComponent<TextMeshProUGUI>().text = string.Empty + ranking.level;
                    line.Find("Name/PlayerName").GetComponent<TextMeshProUGUI>().text = ranking.name;
                    line.Find("PlayerRankingPoints/PlayerRankingPointsText").GetComponent<TextMeshProUGUI>().text = string.Empty + ranking.score;
                    // Other players show the server's power value; the player's own line uses the
                    // live value so it agrees with the header.
                    line.Find("PlayerPower/PlayerPowerText").GetComponent<TextMeshProUGUI>().text = !isMyself ? ranking.power.ToString() : SceneController.Instance.PlayerShip.GetPower().ToString();
                    line.Find("ActionButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Ranking_ButtonScout");
                    line.Find("Background").GetComponent<Image>().color = isMyself ? playerBackgroundColor : Color.white;

                    var alliance = line.Find("Name/PlayerAlliance").GetComponent<TextMeshProUGUI>();
                    var allianceLogo = line.Find("AllianceLogo");
                    
                    if (ranking.alliance != null)
                    {
                        ranking.alliance.FillCompleteIcon(allianceLogo);
                        allianceLogo.gameObject.SetActive(true);
                        alliance.text = ranking.alliance.name;
                        alliance.gameObject.SetActive(true);
                    }
                    else
                    {
                        allianceLogo.gameObject.SetActive(false);
                        alliance.gameObject.SetActive(false);
                    }

                    TitanButton scoutButton = line.Find("ActionButton").GetComponent<TitanButton>();
                    scoutButton.SetInteractable(!isMyself);
                    // Listeners are replaced rather than added, so a reused line never keeps the
                    // scout target of its previous rank.
                    AddScoutButtonListeners(scoutButton, ranking.ship, ranking.name, ranking.level, ranking.power, false);
                    index++;
                }

                // After the loop index is the list length plus one. Stepping back gives the first
                // unused pool slot: with 3 rankings and 5 pooled lines, slots 3 and 4 (ranks 4 and
                // 5) are hidden.
                index--;
                for (; index < playerRankingItems.Count; index++)
                {
                    playerRankingItems[index].gameObject.SetActive(false);
                }
            }
            else
            {
              
                loadingText.gameObject.SetActive(true);
              
            }

            // The friends panels are hidden whenever a ranking tab is drawn, so they cannot
            // overlap it.
            friendsPanelConnected.gameObject.SetActive(false);
            friendsPanelDisconnected.gameObject.SetActive(false);
        }
        else if (alliancesPanel.gameObject.activeSelf)
        { 
            if (allianceRankings != null)
            {
                int index = 1;
                // Execute bindings
                foreach (var ranking in allianceRankings)
                {
                    Transform line = GetRankingLine(index, allianceRankingContainer);

                    line.Find("RankNumber").GetComponent<TextMeshProUGUI>().text = index + ".";
                    line.Find("PlayerLevel/PlayerLevelText").GetComponent<TextMeshProUGUI>().text = string.Empty + ranking.level;
                    line.Find("Name/PlayerName").GetComponent<TextMeshProUGUI>().text = ranking.name;
                    // Alliance lines reuse the player layout, so the alliance-name slot under the
                    // name is hidden.
                    line.Find("Name/PlayerAlliance").gameObject.SetActive(false);
                    line.Find("PlayerRankingPoints/PlayerRankingPointsText").GetComponent<TextMeshProUGUI>().text = ranking.rankingPoints != null ? string.Empty + ranking.rankingPoints.Value : string.Empty;
                    // Nullable ranking points and power are left blank when the server sends none;
                    // power is shortened through FormatBigNumber.
                    line.Find("PlayerPower/PlayerPowerText").GetComponent<TextMeshProUGUI>().text = ranking.power != null ? string.Empty + ranking.power.Value.FormatBigNumber() : string.Empty;
                    line.Find("ActionButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Ranking_ButtonScout");
                    // The player's own alliance is matched by alliance id and tinted, but it stays
                    // clickable unless the checks below disable it.
                    bool isMyself = PlayerDataManager.Instance.Alliance != null && PlayerDataManager.Instance.Alliance.allianceId == ranking.allianceId;
                    line.Find("Background").GetComponent<Image>().color = isMyself ? playerBackgroundColor : Color.white;

                    var allianceLogo = line.Find("AllianceLogo");
                    
                    ranking.FillCompleteIcon(allianceLogo);
                    allianceLogo.gameObject.SetActive(true);

                    TitanButton button = line.Find("ActionButton").GetComponent<TitanButton>();
                    button.SetInteractable(true);
                    var text = button.transform.Find("Text").GetComponent<TextMeshProUGUI>();

                    // Joining needs no current alliance, a bridge at least at the configured
                    // level, and an alliance center room whose first instance is upgraded above
                    // level 0. The Count check comes first, so the [0] index is only reached when
                    // such a room exists.
                    bool canJoinAlliance = PlayerDataManager.Instance.Alliance == null
                                           && SceneController.Instance.PlayerShip.Bridge.data.upgradeLevel >= GameSettingsManager.Instance.GameSettings.allianceSettings.requiredBridgeLevel
                                           && SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER).Count > 0
                                           && SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data.upgradeLevel > 0;

                    // The button is also disabled for closed alliances, full ones, or ones the
                    // player has already asked to join. Fullness uses the member limit of the
                    // alliance's own level: at a limit of 10, an alliance with 10 members is full.
                    if (!canJoinAlliance || ranking.inviteType == AllianceType.CLOSED || ranking.members.Length >= GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression[ranking.level].maxMembers
                        || PlayerDataManager.Instance.AllianceRequests.Contains(ranking.allianceId))
                    {
                        button.SetInteractable(false);
                    }

                    // FREE alliances get a join label; REQUEST_ONLY and CLOSED get an apply label.
                    // Any other type throws and stops drawing the remaining lines.
                    if (ranking.inviteType == AllianceType.FREE)
                    {
                        text.text = LocalizationController.instance.Localize("AllianceWindow_JoinAllianceButton");
                    }else if (ranking.inviteType == AllianceType.REQUEST_ONLY || ranking.inviteType == AllianceType.CLOSED)
                    {
                        text.text = LocalizationController.instance.Localize("AllianceWindow_ApplyAllianceButton");

                    }
                    else
                    {
                        throw new TitanException("Unexpected alliance invite type " + ranking.inviteType, TitanErrorCode.UNKNOWN);
                    }

                    button.onClick.RemoveAllListeners();
                    // Each pass of the loop captures its own ranking and button, so every line's
                    // click acts on its own alliance.
                    button.onClick.AddListener(()=>JoinOrApplyToAllianceClicked(ranking, button));

                    index++;
                }

                index--;
                for (; index < playerRankingItems.Count; index++)
                {

                    playerRankingItems[index].gameObject.SetActive(false);
                }

            }
            else
            {
                
                loadingText.gameObject.SetActive(true);
              

            }

            friendsPanelConnected.gameObject.SetActive(false);
            friendsPanelDisconnected.gameObject.SetActive(false);
        }
        else if (friendsPanelConnected.gameObject.activeSelf)
        {
            // The loading text is shown before the asynchronous friend request and is hidden
            // inside its callback once the list arrives.
            loadingText.text = LocalizationController.instance.Localize("Application_Loading");
            loadingText.gameObject.SetActive(true);

            FacebookManager.Instance.GetFriendsListWithInstalledApp((friendsList => 
            {
                int index = 0;
                // All friend lines are hidden first; GetFriendRankingLine then reactivates only as
                // many as there are entries, so leftovers from a longer earlier list stay hidden.
                for (var i = 0; i < friendsRankingContainer.childCount; i++)
                {
                    friendsRankingContainer.GetChild(i).gameObject.SetActive(false);
                }
                loadingText.gameObject.SetActive(false);

                // Builds the Graph API picture address from the logged-in user's Facebook id, used
                // as the avatar of the player's own entry.
                string mypicurl = string.Format("https://graph.facebook.com/{0}/picture?type=square", FacebookManager.Instance.facebookUserID);

                // The player is added to the friend list as a synthetic entry so they are ranked
                // among their friends; later code finds it by reference equality.
                FacebookFriend myFriend = new FacebookFriend(LocalizationController.instance.Localize("fb_you"), string.Empty, mypicurl);
                myFriend.xp = PlayerDataManager.Instance.Xp;
                if (PlayerDataManager.Instance.Alliance != null)
                {
                    myFriend.allianceData = PlayerDataManager.Instance.Alliance;
                }
                myFriend.name = PlayerDataManager.Instance.PlayerName;
                myFriend.score = PlayerDataManager.Instance.Score;
                myFriend.power = SceneController.Instance.PlayerShip.GetPower();


                friendsList.Add(myFriend);
                // OrderByDescending is stable, so ties keep list order. Because the player was
                // appended last, they place below friends with equal score: with friends at 120
                // and 80 and the player at 80, the player ranks third.
                friendsList = friendsList.OrderByDescending(o => o.score).ToList();

                // The upgrading room is read once per rebuild and shared by every skip button.
                // When it is null, skip buttons are disabled even if available.
                Room currentlyUpgradingRoom = SceneController.Instance.PlayerShip.BuildShip.GetCurrentlyUpgradingRoom();

                // A fresh map is built for this rebuild, and only cooldowns still running are
                // added to it.
                timers =new Dictionary<TextMeshProUGUI, System.DateTime>();
                // Execute bindings
                foreach (var friend in friendsList)
                {
                    Debug.Log(friend.ToString());
                    Transform line = GetFriendRankingLine(index);

                    line.Find("RankNumber").GetComponent<TextMeshProUGUI>().text = (index + 1) + ".";
                    // Friends carry xp rather than a level, so the level shown and the level
                    // passed when scouting are both derived from xp through game settings.
                    line.Find("PlayerLevel/PlayerLevelText").GetComponent<TextMeshProUGUI>().text = GameSettingsManager.Instance.GameSettings.Xp2Level(friend.xp).ToString();
                    line.Find("Name/PlayerName").GetComponent<TextMeshProUGUI>().text = friend.name;
                    line.Find("PlayerRankingPoints/PlayerRankingPointsText").GetComponent<TextMeshProUGUI>().text = friend.score.ToString();
                    line.Find("PlayerPower/PlayerPowerText").GetComponent<TextMeshProUGUI>().text = friend.power.ToString();

                    var alliance = line.Find("Name/PlayerAlliance").GetComponent<TextMeshProUGUI>();
                    var allianceLogo = line.Find("AllianceLogo");
                    if (friend.allianceData != null)
                    {
                        friend.allianceData.FillCompleteIcon(allianceLogo);

                        alliance.text = friend.allianceData.name;
                        allianceLogo.gameObject.SetActive(true);
                        alliance.gameObject.SetActive(true);
                    }
                    else
                    {
                        allianceLogo.gameObject.SetActive(false);
                        alliance.gameObject.SetActive(false);
                    }

                
                    line.Find("FBAvatar/FriendFirstName").GetComponent<TextMeshProUGUI>().text = friend.friendName;
                    RawImage avatar = line.Find("FBAvatar/AvatarImage").GetComponent<RawImage>();

                    FacebookManager.Instance.SetFriendsPicture(friend, avatar);
                    if (friend == myFriend)
                    {
                        line.Find("Background").GetComponent<Image>().color = playerBackgroundColor;
                        line.Find("VisitButton").gameObject.SetActive(false); //Cannot Visit Myself
                        line.Find("SkipButton").gameObject.SetActive(false); //Cannot Skip Myself
                    }
                    else
                    {
                        // A named local holds the current friend so the scout and skip lambdas
                        // below keep a fixed reference to this friend.
                        var myFriendsFinalCopy = friend;
                        TitanButton scoutButton = line.Find("VisitButton").GetComponent<TitanButton>();
                        scoutButton.gameObject.SetActive(true);
                        AddScoutButtonListeners(scoutButton, myFriendsFinalCopy.shipID, myFriendsFinalCopy.name, GameSettingsManager.Instance.GameSettings.Xp2Level(myFriendsFinalCopy.xp), myFriendsFinalCopy.power, true);
                        // The visit button is disabled for the friend whose id equals
                        // FacebookManager's LunaFacebookId, though the line is still listed.
                        scoutButton.SetInteractable(myFriendsFinalCopy.facebookId != FacebookManager.Instance.LunaFacebookId);

                        // buildTimeReduction is in minutes; the label shows it in seconds, so 15
                        // becomes 900 passed to FormatAsDurationStatic.
                        TimeSpan reductionTime = TimeSpan.FromMinutes(myFriendsFinalCopy.buildTimeReduction);

                        TitanButton skipButton = line.Find("SkipButton").GetComponent<TitanButton>();
                        skipButton.gameObject.SetActive(true);

                        TextMeshProUGUI skipTimeText = skipButton.GetComponentInChildren<TextMeshProUGUI>();

                        // The skip counts as ready when its time has passed or is
                        // DateTime.MaxValue. MaxValue is tested separately because it is not
                        // compared after the UTC conversion. A MaxValue entry shows the reduction
                        // label but the button stays disabled.
                        if (myFriendsFinalCopy.buildTimeReductionAvailableAt.ToUniversalTime() <= TitanTime.TitanUtcNow() || myFriendsFinalCopy.buildTimeReductionAvailableAt == DateTime.MaxValue)
                        {

                            skipTimeText.text = string.Format(LocalizationController.instance.Localize("buildTimeBooster_SkipTime"),
                                ((int)reductionTime.TotalSeconds).FormatAsDurationStatic());
                            skipButton.onClick.RemoveAllListeners();
                            skipButton.onClick.AddListener(() =>
                            {
                                SocialHelpWindow.Instance.ReductionButtonListener(skipButton, myFriendsFinalCopy, reductionTime,
                                    currentlyUpgradingRoom);
                                // After a skip, the whole view is rebuilt, which requests the
                                // friend list again and redraws every line's cooldown.
                                UpdateUI();
                            });
                            skipButton.SetInteractable(myFriendsFinalCopy.buildTimeReductionAvailableAt != DateTime.MaxValue && currentlyUpgradingRoom != null);
                        }
                        else
                        {
                            skipButton.SetInteractable(false);
                            // Cooling-down labels are registered with their UTC end time;
                            // TriggerAtInterval rewrites them and rebuilds once one expires.
                            timers.Add(skipTimeText, myFriendsFinalCopy.buildTimeReductionAvailableAt.ToUniversalTime());
                        }

                        line.Find("Background").GetComponent<Image>().color = Color.white;
                    }

                    index++;
                }
                // Called once right away so the new countdown labels show the remaining time
                // without waiting for the first interval.
                TriggerAtInterval();

            }));

        }
    }

    private Transform GetFriendRankingLine(int index)
    {
        Transform panelTransform;
        // Friend lines are pooled by child position in their own grid, so the first line drawn
        // reuses child 0 and so on. A new clone is added only once the grid runs out of children.
        if (index < friendsRankingContainer.childCount)
        {
            panelTransform = friendsRankingContainer.GetChild(index);
          
        }
        else
        {
            panelTransform = Instantiate(rankingPrefabFB);
            panelTransform.SetParent(friendsRankingContainer);
            // SetParent keeps world transform by default, so the scale is reset to one to undo any
            // canvas scaling picked up on reparenting.
            panelTransform.localScale = Vector3.one;
          
        }

        panelTransform.gameObject.SetActive(true);
        return panelTransform;
    }

    private Transform GetRankingLine(int rank, Transform container)
    {

        Transform panelTransform;
        // rank is 1-based and maps to pool slot rank minus one. Rank 1 reuses slot 0 when any line
        // exists; rank 4 with three pooled lines instantiates and appends a fourth.
        if (playerRankingItems.Count >= rank)
        {
         
            panelTransform = playerRankingItems[rank - 1];
        
        }
        else
        {
            panelTransform = Instantiate(rankingPrefabNormal);
            playerRankingItems.Add(panelTransform);
            
        }

        if (panelTransform.parent != container)
        {
            // Passing false keeps the prefab's local layout. A moved line takes its rank's place,
            // so the lines that stayed keep their ranks' order around it.
            panelTransform.SetParent(container, false);
            panelTransform.SetSiblingIndex(rank - 1);
        }


        panelTransform.gameObject.SetActive(true);
        return panelTransform;
    }

    /// <summary>
    /// isFriend and the level and power values are passed through to SceneController.ScoutPlayer,
    /// which receives them in a different order than this method's parameters.
    /// </summary>
    private void AddScoutButtonListeners(TitanButton scoutButton, string shipId, string playerName, int level, int power, bool isFriend)
    {
        scoutButton.onClick.RemoveAllListeners();
        scoutButton.onClick.AddListener(()=>
        {
            Debug.Log(string.Format("Scouting ship with the ID: {0} of the player: {1}", shipId, playerName));
            SceneController.Instance.ScoutPlayer(shipId, playerName, level, isFriend, power);
        });
    }

    private void JoinOrApplyToAllianceClicked(AllianceData alliance, TitanButton button)
    {
        // The join or apply request goes through JoinAllianceWindow. Only FREE alliances are
        // treated as joined at once here.
        JoinAllianceWindow.Instance.JoinOrApplySelectedAlliance(alliance, button.gameObject);

        if (alliance.inviteType == AllianceType.FREE)
        {
            // Setting the local alliance right away makes canJoinAlliance false for every line in
            // the redraw, disabling all join buttons.
            PlayerDataManager.Instance.Alliance = alliance;
            UpdateUI();
        }
    
    }

    public void OnPlayersTabToggle(bool toggle)
    {
        // Each tab toggle only shows or hides its own panel and then redraws; UpdateUI draws
        // whichever panel its fixed check order finds active.
        playersPanel.gameObject.SetActive(toggle ? true : false);
        UpdateUI();
    }

    public void OnAlliancesTabToggle(bool toggle)
    {
        alliancesPanel.gameObject.SetActive(toggle ? true : false);
        UpdateUI();
    }

    public void OnFriendsTabToggle(bool toggle)
    {
        if (toggle)
        {
            // Login state picks which friends variant the toggle controls, so logging in or out
            // between toggles can leave the other variant visible.
            if (FacebookManager.Instance.isLoggedIn)
            {
                friendsPanelConnected.gameObject.SetActive(true);
            }
            else
            {
                friendsPanelDisconnected.gameObject.SetActive(true);
            }
        }
        else
        {
            if (FacebookManager.Instance.isLoggedIn)
            {
                friendsPanelConnected.gameObject.SetActive(false);
            }
            else
            {
                friendsPanelDisconnected.gameObject.SetActive(false);
            }
        }

        UpdateUI();
    }

    public void ConnectToFacebook()
    {
        // The connected variant and loading text are shown before the login result is known. The
        // callback reapplies the friends toggle state, which picks the variant from the login
        // result and redraws.
        friendsPanelConnected.gameObject.SetActive(true);
        friendsPanelDisconnected.gameObject.SetActive(false);


        loadingText.gameObject.SetActive(true);
        loadingText.text = LocalizationController.instance.Localize("Application_Loading");

        FacebookManager.Instance.LoginToFB((() =>
        {
            Debug.Log("fb login callback ");
            OnFriendsTabToggle(friendsButton.isOn);
        }));
    }

    public void InviteFriends()
    {
        FacebookManager.Instance.InviteFriends();
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }

    public override void TriggerAtInterval()
    {
        // Labels are rewritten but keys are not added or removed inside the loop, so enumerating
        // Keys stays valid.
        if (timers != null)
        {
            bool needRefresh = false;
            foreach (var timer in timers.Keys)
            {
                // The remaining time is truncated to whole seconds: 89.7 gives 89, and a time
                // already passed gives zero or less.
                var seconds = (int)timers[timer].Subtract(TitanTime.TitanUtcNow()).TotalSeconds;

                timer.text = string.Format(LocalizationController.instance.Localize("DonationWindow_CoolDownRemaining"), seconds.FormatAsDurationDynamic());

                // One expired cooldown is enough to flag a rebuild, and the rebuild runs once
                // after all labels are updated. UpdateUI then clears the timers and, for the
                // friends tab, rebuilds them from fresh data.
                if (seconds <= 0)
                {
                    needRefresh = true;
                }

            }

            //We need a refresh
            if (needRefresh)
            {
                UpdateUI();
            }
        }
    }

    /// <summary>
    /// Shape of one global top-list entry, filled by JsonConvert from the server response by field
    /// name. UsedImplicitly tells JetBrains analysis that its fields are set through reflection.
    /// </summary>
    [UsedImplicitly]
    private class Ranking
    {

        public string name;
        public int level;
        public int xp;
        public int score;
        public string ship;
        public int power;
        public AllianceData alliance;
    }
}
