/*
 * Shows one alliance in two panels: a member list sorted leader first, then officers, then the
 * rest, each group by donations, with pending join requests shown to the leader; and an info panel
 * with language, invite type, ranking-point bonus progress and treasury level-up progress. Init
 * must run before anything else, because it looks up every child object the other methods use.
 * UpdateWindow refreshes the header, then rebuilds only the active panel from
 * PlayerDataManager.Instance.Alliance and the alliance progression table, reusing pooled row
 * objects. Member actions change the local alliance data and redraw at once, then send a request
 * in a coroutine. On failure they show a message and reload everything through SyncAllianceData.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The general info and handler window for an alliance
/// </summary>
public class AllianceWindow : MonoBehaviour
{
    /// <summary>
    /// Static handle assigned in Init, so it stays null until Init has run, and a later Init on
    /// another instance replaces it.
    /// </summary>
    public static AllianceWindow Instance;

    //Used for showing alliance members
    public GameObject AllianceMemberLinePrefab;

    //Used for showing alliance requests
    public GameObject AlliancRequestLinePrefab;

    //Used to show donation information
    private GameObject MemberContainer;

    //Used to show alliance info and edit menu
    private GameObject InfoContainer;

    //Used to show progress slider for allianc elevel up
    private GameObject ProgressSliderContainer;

    //Use to show level up button for alliance when ready
    private GameObject LevelUpContainer;

    //Parent object of all member lines
    private Transform allianceMemberContainer;

    //The instantiated member line prefabs
    private List<GameObject> allianceMemberLines;

    //Parent object of all request lines
    private Transform allianceRequestContainer;

    //The instantiated request line prefabs
    private List<GameObject> allianceRequestLines;

    //Panel for editing of individual members
    private GameObject editPlayerPanel;

    //Button for editing alliance
    private TitanButton editAllianceButton;

    /// <summary>
    /// Member picked for kicking, kept between KickPlayerClicked and the argument-less confirm
    /// callback KickPlayerConfirmed, which reads its playerId; it is not cleared afterwards.
    /// </summary>
    private AllianceMemberData editedAllianceMember;

    /// <summary>
    /// Every private container and row list is assigned here with Transform.Find on fixed child
    /// paths. A renamed child in the prefab makes Find return null, and the chained .gameObject or
    /// GetComponent then throws. The window is left on the member panel with the edit-member panel
    /// hidden.
    /// </summary>
    public void Init()
    {
        Instance = this;

        //Grab all components
        MemberContainer = transform.Find("MembersContainer").gameObject;
        InfoContainer = transform.Find("InfoContainer").gameObject;
        // The progress slider and the level-up button share the donation box; UpdateWindow and
        // levelUpClicked switch them as a pair so that normally only one of them is visible.
        ProgressSliderContainer = transform.Find("InfoContainer/DonationBox/ProgressSlider").gameObject;
        LevelUpContainer = transform.Find("InfoContainer/DonationBox/LevelUpSlider").gameObject;

        MemberContainer.SetActive(true);
        InfoContainer.SetActive(false);

        // Member rows, request rows and the member-list footer all live under this one grid, so
        // their sibling order decides what the player sees.
        allianceMemberContainer = transform.Find("MembersContainer/ScrollRect/Content/Grid");
        allianceMemberLines = new List<GameObject>();

        allianceRequestLines = new List<GameObject>();

        editPlayerPanel = transform.Find("MembersContainer/EditMemberPanel").gameObject;
        editPlayerPanel.SetActive(false);

        // Cached so UpdateWindow can set its interactable state from the viewer's role on every
        // refresh.
        editAllianceButton = transform.Find("InfoContainer/EditAllianceButton").GetComponent<TitanButton>();
    }

    /// <summary>
    /// Updates the info on the window
    /// </summary>
    public void UpdateWindow()
    {
        // The alliance is dereferenced straight away, so this must not run while the player has no
        // alliance. The title, edit button, notification dots and logo are refreshed on every
        // call; after that, only the body of the active panel is rebuilt.
        AllianceData alliance = PlayerDataManager.Instance.Alliance;

        // Progression table indexed by alliance level: the entry at level holds the current member
        // cap, and the entry at level + 1 holds the cost of reaching the next level. For example,
        // at level 2 the cap is alProg[2].maxMembers and the next cost is alProg[3].levelUpCost.
        GameSettings.AllianceProgression[] alProg = GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression;

        transform.Find("Title").GetComponent<TextMeshProUGUI>().text = alliance.name;

        //Member Container and Header
        editAllianceButton.SetInteractable(PlayerDataManager.Instance.AllianceRole == AllianceMemberType.OFFICER || PlayerDataManager.Instance.AllianceRole == AllianceMemberType.LEADER);

        //Check for donate notification every time we open this window.
        MemberContainer.transform.Find("DonateButton/Notification").gameObject.SetActive(PlayerDataManager.Instance.CoinDonationReady());
        // The info dot shows only when a next level exists, the treasury covers its cost and the
        // viewer is leader. The length test comes first, so && stops before alProg[level + 1] is
        // read: with 5 entries at level 4, 5 > 5 is false and index 5 is never touched.
        MemberContainer.transform.Find("InfoButton/Notification").gameObject.SetActive(alProg.Length > alliance.level + 1 
            && (alliance.treasury >= alProg[alliance.level + 1].levelUpCost)
            && PlayerDataManager.Instance.AllianceRole == AllianceMemberType.LEADER);

        Image bg1 = transform.Find("InfoPanel/Logo/Background1").GetComponent<Image>();
        // The two background halves share the pattern angle, and the second is turned a further
        // 180 degrees; logoPattern 45 gives Z rotations of 45 and 225.
        bg1.transform.eulerAngles = new Vector3(0, 0, alliance.logoPattern);
        bg1.color = GameSettings.AllianceSettings.GetColor(alliance.logoColor1);

        Image bg2 = transform.Find("InfoPanel/Logo/Background2").GetComponent<Image>();
        bg2.transform.eulerAngles = new Vector3(0, 0, alliance.logoPattern + 180);
        bg2.color = GameSettings.AllianceSettings.GetColor(alliance.logoColor2);

        Image symbol = transform.Find("InfoPanel/Logo/Symbol").GetComponent<Image>();
        symbol.sprite = alliance.GetSymbol();

        Image frame = transform.Find("InfoPanel/Logo/Frame").GetComponent<Image>();
        frame.sprite = alliance.GetFrame();

        //Member Container Body
        if (MemberContainer.gameObject.activeSelf)
        {
            // The footer is a child of the same grid as the rows, so it must be moved to the end
            // after the rows are written.
            Transform memberListFooter = allianceMemberContainer.Find("MemberListFooter");

            // Counts the rows written. After the loop it marks where the row pool is cut back, so
            // it stays 0 when members is null and every pooled member row is destroyed.
            int memberIndex = 0;

            //Fill in member list
            if (alliance.members != null)
            {
                //First order by donations, then sort by officer / elider                
                List<AllianceMemberData> membersList = new List<AllianceMemberData>();
                // Insert position just past the last leader or officer placed so far; it counts
                // officers as well as leaders.
                int leaderIndex = 0;
                // Members are visited from highest to lowest donations. A leader is inserted at
                // the front, an officer at leaderIndex, and anyone else is appended. Example: A
                // officer 50, B member 40, C leader 30. A goes to 0, B is appended, and C is
                // inserted at 0, giving C, A, B. Each later officer lands after the officers
                // already placed, so officers keep descending donation order.
                foreach (AllianceMemberData data in alliance.members.OrderBy((data) => { return data.donations; }).Reverse().ToList())
                {
                    if (data.allianceRole == AllianceMemberType.LEADER)
                    {
                        membersList.Insert(0, data);
                        leaderIndex++;
                    }
                    else if (data.allianceRole == AllianceMemberType.OFFICER)
                    {
                        membersList.Insert(leaderIndex, data);
                        leaderIndex++;
                    }
                    else
                    {
                        membersList.Add(data);
                    }
                }


                //Loop over members and write line for each
                foreach (AllianceMemberData member in membersList)
                {
                    Transform allianceMemberLine;
                    // Rows are reused by position: an existing row is rewritten, and a new one is
                    // instantiated only when the pool runs short. SetParent keeps the world
                    // transform by default, so localScale is reset to one afterwards.
                    if (allianceMemberLines.Count > memberIndex)
                    {
                        allianceMemberLine = allianceMemberLines[memberIndex].transform;
                    }
                    else
                    {
                        allianceMemberLine = Instantiate(AllianceMemberLinePrefab).transform;
                        allianceMemberLine.SetParent(allianceMemberContainer);
                        allianceMemberLine.localScale = Vector3.one;
                        allianceMemberLines.Add(allianceMemberLine.gameObject);
                    }

                    allianceMemberLine.Find("PlayerLevel/PlayerLevelText").GetComponent<TextMeshProUGUI>().text = member.level.ToString();
                    allianceMemberLine.Find("PlayerName").GetComponent<TextMeshProUGUI>().text = member.name;
                    // The role label key is "AllianceRole_" plus the camel-cased enum name of the
                    // member's role.
                    allianceMemberLine.Find("PlayerRole").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("AllianceRole_" + Utils.EnumNameToCamelCase(member.allianceRole.ToString()));
                    allianceMemberLine.Find("PlayerRankingPoints/PlayerRankingPointsText").GetComponent<TextMeshProUGUI>().text = member.score.ToString();
                    // Donations go through FormatBigNumber, while level and ranking points are
                    // shown as plain ToString.
                    allianceMemberLine.Find("PlayerDonations/PlayerDonationsText").GetComponent<TextMeshProUGUI>().text = Utils.FormatBigNumber(member.donations);
                    allianceMemberLine.Find("DonatedIcon").gameObject.SetActive(member.recentlyDonated);

                    // The listener below captures this member and this row's button.
                    AllianceMemberData data = member;
                    TitanButton editBtn = allianceMemberLine.Find("EditMemberButton").GetComponent<TitanButton>();
                    // The viewer's own row gets no edit button. Listeners are cleared before
                    // adding because rows are reused; without this, a reused button would also
                    // fire the handler for whichever member sat on that row before.
                    if (member.playerId != PlayerDataManager.Instance.playerUUID)
                    {
                        editBtn.onClick.RemoveAllListeners();
                        editBtn.onClick.AddListener(() => { EditPlayerClicked(data, editBtn.gameObject); });
                        editBtn.gameObject.SetActive(true);
                    }
                    else
                    {
                        editBtn.gameObject.SetActive(false);
                    }
                    memberIndex++;
                }

                // Fills the localized format with the current member count and the cap from the
                // current-level entry, for example 12 and 20.
                memberListFooter.Find("MemberCount").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("AllianceWindow_FooterMemberCount"), alliance.members.Length, alProg[alliance.level].maxMembers);
                // The next-level line is written only when a further level exists, and shows how
                // many slots it adds: caps of 20 and then 25 give 5. At the last level this text
                // is not rewritten.
                if (alliance.level < alProg.Length - 1)
                {
                    memberListFooter.Find("NextLevel").GetComponent<TextMeshProUGUI>().text = alliance.level < alProg.Length ? string.Format(LocalizationController.instance.Localize("AllianceWindow_FooterMembersAdded"), alProg[alliance.level + 1].maxMembers - alProg[alliance.level].maxMembers) : string.Empty; ;
                }

                //Make sure that the footer is enabled
                memberListFooter.gameObject.SetActive(true);

            }
            else
            {
                // With no member data the footer is hidden, and memberIndex stays 0 for the
                // trimming below.
                memberListFooter.gameObject.SetActive(false);
            }

            //Destroy excess members
            while (memberIndex < allianceMemberLines.Count)
            {
                // Trims from the end so the list and the scene stay in step. Destroy takes effect
                // at the end of the frame, but the row leaves the list at once, so it is never
                // reused.
                Destroy(allianceMemberLines[allianceMemberLines.Count - 1]);
                allianceMemberLines.RemoveAt(allianceMemberLines.Count - 1);
            }
            // Places the footer below the member rows; request rows moved to the end later come
            // after it.
            memberListFooter.SetAsLastSibling();

            //Fill in request list, if this player has authority to see it
            int requestIndex = 0;
            // Request rows are rebuilt or trimmed only when the viewer is found in the member
            // list. A leader sees every pending request; for any other role requestIndex stays 0,
            // so every pooled request row is destroyed below.
            AllianceMemberData player = alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID);
            if (alliance.members != null && player != null)
            {
                if (player.allianceRole == AllianceMemberType.LEADER)
                {
                    // Read from PlayerDataManager.Instance.Alliance, the same object as alliance
                    // above.
                    AllianceMemberData[] requests = PlayerDataManager.Instance.Alliance.memberRequests;
                    if (requests != null)
                    {
                        foreach (AllianceMemberData member in requests)
                        {
                            Transform allianceRequestLine;
                            // Uses the same position-based pooling as member rows, in the same
                            // grid.
                            if (allianceRequestLines.Count > requestIndex)
                            {
                                allianceRequestLine = allianceRequestLines[requestIndex].transform;
                            }
                            else
                            {
                                allianceRequestLine = Instantiate(AlliancRequestLinePrefab).transform;
                                allianceRequestLine.SetParent(allianceMemberContainer);
                                allianceRequestLine.localScale = Vector3.one;
                                allianceRequestLines.Add(allianceRequestLine.gameObject);
                            }
                            // Each request row is moved to the end, so requests follow the footer
                            // in the order of memberRequests.
                            allianceRequestLine.SetAsLastSibling();

                            allianceRequestLine.Find("PlayerLevel/PlayerLevelText").GetComponent<TextMeshProUGUI>().text = member.level.ToString();
                            allianceRequestLine.Find("PlayerName").GetComponent<TextMeshProUGUI>().text = member.name;
                            allianceRequestLine.Find("PlayerRankingPoints/PlayerRankingPointsText").GetComponent<TextMeshProUGUI>().text = member.score.ToString();

                            // tmp is the request object itself; the accept and decline handlers
                            // remove it from memberRequests by passing this same instance to
                            // List.Remove.
                            AllianceMemberData tmp = member;
                            TitanButton acceptBtn = allianceRequestLine.Find("AcceptPlayerButton").GetComponent<TitanButton>();
                            acceptBtn.onClick.RemoveAllListeners();
                            // Listeners are cleared first for the same reuse reason as the member
                            // edit button.
                            acceptBtn.onClick.AddListener(() => { AcceptPlayerClicked(allianceRequestLine, tmp, acceptBtn); });
                            acceptBtn.gameObject.SetActive(true);


                            TitanButton declineBtn = allianceRequestLine.Find("DeclinePlayerButton").GetComponent<TitanButton>();
                            declineBtn.onClick.RemoveAllListeners();
                            declineBtn.onClick.AddListener(() => { DeclinePlayerClicked(allianceRequestLine, tmp, declineBtn); });
                            declineBtn.gameObject.SetActive(true);



                            requestIndex++;
                        }
                    }
                }

                //Destroy extra requests
                while (requestIndex < allianceRequestLines.Count)
                {
                    // Same end-first trimming as the member rows.
                    Destroy(allianceRequestLines[allianceRequestLines.Count - 1]);
                    allianceRequestLines.RemoveAt(allianceRequestLines.Count - 1);
                }
            }
        }
        else if (InfoContainer.activeSelf && alliance.members != null)
        {
            //Fill in info container
            transform.Find("InfoContainer/Language/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("EditAlliance_Language") + ":"
                + Environment.NewLine + LocalizationController.instance.Localize("Language_" + alliance.language.ToString());

            // The info panel is filled only when it is active and member data is loaded. The
            // invite-type key is built from the camel-cased enum name, in the same way as the role
            // label.
            transform.Find("InfoContainer/Type/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("InfoAlliance_InviteType") + ":"
               + Environment.NewLine + LocalizationController.instance.Localize("EditAlliance_InviteType_" + Utils.EnumNameToCamelCase(alliance.inviteType.ToString()));

            transform.Find("InfoContainer/Description/Text").GetComponent<TextMeshProUGUI>().text = alliance.description.ToString();

            // A rank of 0 or below is shown as an empty label.
            transform.Find("InfoContainer/MemberListHeader/AllianceRank").GetComponent<TextMeshProUGUI>().text = alliance.rank <= 0 ? string.Empty : LocalizationController.instance.Localize("InfoAlliance_AllianceRank") + ": " + alliance.rank;

            // Header count such as "12/20" plus a localized word, with the cap taken from the
            // current-level progression entry.
            transform.Find("InfoContainer/MemberListHeader/MemberCount").GetComponent<TextMeshProUGUI>().text = alliance.members.Length.ToString() + "/" + alProg[alliance.level].maxMembers + " " + LocalizationController.instance.Localize("AllianceWindow_HeaderMembers");

            transform.Find("InfoContainer/DonationBox/AllianceLevel").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("InfoAlliance_AllianceLevel") + ": " + alliance.level.ToString();
            transform.Find("InfoContainer/DonationBox/AllPlayerDonations/PlayerDonationsText").GetComponent<TextMeshProUGUI>().text = alliance.treasury.ToString();
            transform.Find("InfoContainer/DonationBox/DonateButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("InfoAlliance_DonateAlliance");
            transform.Find("InfoContainer/EditAllianceButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("InfoAlliance_EditAlliance");

            // GetResourceBonus is called with false for the current bonus and true for the next
            // one. resourceBonus is multiplied by 100 for display, so 0.05 shows as 5%.
            var resourceBonus = GameSettingsManager.Instance.GameSettings.allianceSettings.GetResourceBonus(PlayerDataManager.Instance.Alliance, false);
            double resourceBonusPct = resourceBonus.resourceBonus * 100;
            transform.Find("InfoContainer/ResourceBonusBox/ResourceBonus").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("InfoAlliance_ResourceBonus") + ": " + resourceBonusPct + "%";

            var nextResourceBonus = GameSettingsManager.Instance.GameSettings.allianceSettings.GetResourceBonus(PlayerDataManager.Instance.Alliance, true);
            double nextResourceBonusPct = nextResourceBonus.resourceBonus * 100;
            transform.Find("InfoContainer/ResourceBonusBox/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("InfoAlliance_MemberRecieve") + " " + nextResourceBonusPct + "% " + LocalizationController.instance.Localize("InfoAlliance_BonusResources");

            transform.Find("InfoContainer/ResourceBonusBox/RankingPoints/RankingPointsText").GetComponent<TextMeshProUGUI>().text = alliance.rankingPoints.ToString();


            var sliderText = transform.Find("InfoContainer/ResourceBonusBox/Slider/Text").GetComponent<TextMeshProUGUI>();

            // Remaining points are the next requirement minus the current points: a requirement of
            // 1000 with 700 points leaves 300. rankingPoints is nullable and is read with .Value,
            // which throws if it holds no value.
            int rankingPointsNeeded = nextResourceBonus.rankingPointsRequirement;
            int relativeRankingPointsNeeded = rankingPointsNeeded - alliance.rankingPoints.Value;
            // A positive remainder shows the "to level up" text. Zero or less blanks the
            // description and shows the maxed text instead.
            if (relativeRankingPointsNeeded > 0)
            {
                transform.Find("InfoContainer/ResourceBonusBox/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("InfoAlliance_MemberRecieve") + " " + nextResourceBonusPct + "% " + LocalizationController.instance.Localize("InfoAlliance_BonusResources");
                sliderText.text = relativeRankingPointsNeeded + " " + LocalizationController.instance.Localize("InfoAlliance_RankingPtsToLvlUp");
            }
            else
            {
                transform.Find("InfoContainer/ResourceBonusBox/Text").GetComponent<TextMeshProUGUI>().text = string.Empty;
                sliderText.text = LocalizationController.instance.Localize("InfoAlliance_RankingPointsMaxed");
            }
            var slider = transform.Find("InfoContainer/ResourceBonusBox/Slider").GetComponent<Slider>();
            // Fill is points over requirement, clamped to 0..1: 700/1000 gives 0.7, and anything
            // above the requirement stays at 1.
            slider.value = Mathf.Clamp01((float)alliance.rankingPoints.Value / (float)rankingPointsNeeded);


            var allianceSettings = GameSettingsManager.Instance.GameSettings.allianceSettings;
            var allianceProgression = allianceSettings.allianceProgression;

            // The viewer's own entry. It is dereferenced in the level-up check below, so the
            // viewer must be present in the member list.
            AllianceMemberData member = PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID);

            var donationLevelUpSlider = transform.Find("InfoContainer/DonationBox/ProgressSlider/Slider").GetComponent<Slider>();
            var donationLevelUpSliderText = transform.Find("InfoContainer/DonationBox/ProgressSlider/Slider/Text").GetComponent<TextMeshProUGUI>();

            // Treasury progress exists only while a next level is defined in the progression
            // table.
            if (alliance.level < allianceProgression.Length - 1)
            {
                // Coins still needed are the next level's cost minus the treasury: a cost of 5000
                // with 3200 in the treasury leaves 1800.
                int coinsToLevelUp = allianceProgression[alliance.level + 1].levelUpCost - alliance.treasury;

                if (coinsToLevelUp < 0)
                {
                    //< 0 can happen if the alliance is currently working on its level up
                    coinsToLevelUp = 0;
                }

                donationLevelUpSliderText.text = coinsToLevelUp + " " + LocalizationController.instance.Localize("InfoAlliance_CoinsToLvlUp");
                // Fill is treasury over cost, clamped to 0..1: 3200/5000 gives 0.64.
                donationLevelUpSlider.value = Mathf.Clamp01((float)alliance.treasury / (float)allianceProgression[alliance.level + 1].levelUpCost);

                // When the cost is covered and the viewer leads, the level-up button replaces the
                // progress slider. This branch only ever turns the button on; levelUpClicked
                // switches the slider back.
                if(alliance.treasury >= allianceProgression[alliance.level + 1].levelUpCost && member.allianceRole == AllianceMemberType.LEADER)
                {
                    LevelUpContainer.SetActive(true);
                    ProgressSliderContainer.SetActive(false);
                }
            }
            else
            {
                // At the top level both the level-up button and the slider object are hidden,
                // while the surrounding progress container keeps its state.
                LevelUpContainer.SetActive(false);
                donationLevelUpSlider.gameObject.SetActive(false);
            }

            // Looked up again and made visible on every info refresh; its interactable state was
            // already set from the viewer's role at the top.
            var editAllianceButtonNew = transform.Find("InfoContainer/EditAllianceButton").GetComponent<TitanButton>();
            editAllianceButtonNew.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// For member edit clicked by an authorized user, show the details
    /// </summary>
    /// <param name="member"></param>
    /// <param name="editButton"></param>
    private void EditPlayerClicked(AllianceMemberData member, GameObject editButton)
    {
        //Toggle the menu
        if (editPlayerPanel.activeSelf && editPlayerPanel.transform.position.y == editButton.transform.position.y)
        {
            // A second click on the same row closes the panel. That row is recognised because the
            // panel is open and its y still equals this button's y, copied at the end of this
            // method. MemberListScrolled closes the panel on drag, so a position from before a
            // scroll is not compared.
            editPlayerPanel.SetActive(false);
            return;
        }

        // The viewer's own entry decides which actions show: promote, demote and kick all require
        // the viewer to be leader.
        AllianceMemberData selfData = PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID);

        TitanButton scoutBtn = editPlayerPanel.transform.Find("Content/Grid/ScoutButton").GetComponent<TitanButton>();
        // Scout is offered for anyone but the viewer; the listener is replaced on each open so it
        // targets the clicked member.
        if (member.playerId != PlayerDataManager.Instance.playerUUID)
        {
            scoutBtn.gameObject.SetActive(true);
            scoutBtn.onClick.RemoveAllListeners();
            scoutBtn.onClick.AddListener(() => { ScoutPlayerClicked(member); });
        }
        else
        {
            scoutBtn.gameObject.SetActive(false);
        }

        TitanButton promoteBtn = editPlayerPanel.transform.Find("Content/Grid/PromoteButton").GetComponent<TitanButton>();
        // A leader may promote any non-leader. A member becomes officer, and an officer becomes
        // leader after the confirmation in PromotePlayerClicked.
        if (selfData.allianceRole == AllianceMemberType.LEADER && member.allianceRole != AllianceMemberType.LEADER)
        {
            promoteBtn.gameObject.SetActive(true);
            promoteBtn.onClick.RemoveAllListeners();
            promoteBtn.onClick.AddListener(() => { PromotePlayerClicked(member); });
        }
        else
        {
            promoteBtn.gameObject.SetActive(false);
        }

        TitanButton demoteBtn = editPlayerPanel.transform.Find("Content/Grid/DemoteButton").GetComponent<TitanButton>();
        // Demote is offered only for officers other than the viewer, matching the single
        // officer-to-member step in DemoteAllianceMemberInternal.
        if (selfData.allianceRole == AllianceMemberType.LEADER && member.playerId != PlayerDataManager.Instance.playerUUID && member.allianceRole == AllianceMemberType.OFFICER)
        {
            demoteBtn.gameObject.SetActive(true);
            demoteBtn.onClick.RemoveAllListeners();
            demoteBtn.onClick.AddListener(() => { DemotePlayerClicked(member); });
        }
        else
        {
            demoteBtn.gameObject.SetActive(false);
        }

        TitanButton kickBtn = editPlayerPanel.transform.Find("Content/Grid/KickButton").GetComponent<TitanButton>();
        // Kick is offered for any non-leader other than the viewer.
        if (selfData.allianceRole == AllianceMemberType.LEADER && member.playerId != PlayerDataManager.Instance.playerUUID && member.allianceRole != AllianceMemberType.LEADER)
        {
            kickBtn.gameObject.SetActive(true);
            kickBtn.onClick.RemoveAllListeners();
            kickBtn.onClick.AddListener(() => { KickPlayerClicked(member); });
        }
        else
        {
            kickBtn.gameObject.SetActive(false);
        }

        //Show the full panel
        editPlayerPanel.transform.position = new Vector3(editPlayerPanel.transform.position.x, editButton.transform.position.y, editPlayerPanel.transform.position.z);
        editPlayerPanel.SetActive(true);
    }

    /// <summary>
    /// Go to scout the ship of the chosen player
    /// </summary>
    /// <param name="member"></param>
    private void ScoutPlayerClicked(AllianceMemberData member)
    {
        // Passes the member's ship id, name, level and power to the scout view, then hides the
        // edit panel.
        SceneController.Instance.ScoutPlayer(member.shipId, member.name, member.level, true, member.power, false);
        editPlayerPanel.SetActive(false);
    }

    /// <summary>
    /// Promote the member to a higher position
    /// </summary>
    /// <param name="member">The member to promote</param>
    private void PromotePlayerClicked(AllianceMemberData member)
    {
        editPlayerPanel.SetActive(false);

        // Handing leadership to an officer needs a confirm dialog. Both callbacks call
        // SwitchOverlay on this window, and the coroutine runs on SceneController.Instance. A
        // member-to-officer promotion starts the coroutine here directly, with no dialog.
        if (member.allianceRole == AllianceMemberType.OFFICER)
        {
            ConfirmWindow.Instance.Pop(LocalizationController.instance.Localize("Alliance_Promote"), string.Format(LocalizationController.instance.Localize("Alliance_ConfirmLeaderPromotionText"), member.name),
            () =>
            {
                CommonUi.Instance.SwitchOverlay(this.gameObject, true);
                SceneController.Instance.StartCoroutine(PremoteAllianceMemberInternal(member.playerId));
            }
            , () =>
            {
                CommonUi.Instance.SwitchOverlay(this.gameObject, true);
            }
            , false);
        }
        else
        {
            StartCoroutine(PremoteAllianceMemberInternal(member.playerId));
        }
    }

    /// <summary>
    /// Demote the member to a lower position
    /// </summary>
    /// <param name="member">The member to demote</param>
    private void DemotePlayerClicked(AllianceMemberData member)
    {
        editPlayerPanel.SetActive(false);
        // Demotion runs without confirmation, on this component's coroutine runner.
        StartCoroutine(DemoteAllianceMemberInternal(member.playerId));
    }

    /// <summary>
    /// Kick the member from the alliance
    /// </summary>
    /// <param name="member">The member to kick</param>
    private void KickPlayerClicked(AllianceMemberData member)
    {
        // Stored because the confirm callbacks take no arguments. This window is deactivated while
        // the dialog is up, and both callbacks call SwitchOverlay on it.
        editedAllianceMember = member;
        editPlayerPanel.SetActive(false);
        gameObject.SetActive(false);

        ConfirmWindow.Instance.Pop(LocalizationController.instance.Localize("Confirm_Title_KickAllianceMember"), LocalizationController.instance.Localize("Confirm_Message_KickAllianceMember"), KickPlayerConfirmed, KickPlayerNotConfirmed, false);
    }

    private void KickPlayerConfirmed()
    {
        CommonUi.Instance.SwitchOverlay(gameObject, true);
        // This coroutine runs on this component, which Unity allows only while its GameObject is
        // active, so the SwitchOverlay call before it must leave the window active.
        StartCoroutine(KickAllianceMemberInternal(editedAllianceMember.playerId));
    }

    private void KickPlayerNotConfirmed()
    {
        CommonUi.Instance.SwitchOverlay(gameObject, true);
    }

    /// <summary>
    /// Accept the incoming request to join the player's alliance
    /// </summary>
    /// <param name="member">The member with the request to accept</param>
    private void AcceptPlayerClicked(Transform requestLine, AllianceMemberData player, TitanButton acceptBtn)
    {
        //Update Local Alliance Result
        player.allianceRole = AllianceMemberType.MEMBER;

        // Local update before the server call: the request object gets the member role and is
        // appended to members, and the arrays are rebuilt through lists. The window redraws with
        // the new state before any answer arrives.
        List<AllianceMemberData> newMemberList = new List<AllianceMemberData>(PlayerDataManager.Instance.Alliance.members);
        newMemberList.Add(player);
        PlayerDataManager.Instance.Alliance.members = newMemberList.ToArray();

        List<AllianceMemberData> newRequestList = new List<AllianceMemberData>(PlayerDataManager.Instance.Alliance.memberRequests);
        // List.Remove deletes the first entry Equals to player; player is the same instance taken
        // from memberRequests when the row was built.
        newRequestList.Remove(player);
        PlayerDataManager.Instance.Alliance.memberRequests = newRequestList.ToArray();

        UpdateWindow();

        // Any failure is handled inside the coroutine, which reloads from the server instead of
        // undoing the change here.
        StartCoroutine(AcceptAllianceMemberInternal(player.playerId));
        // Refreshes the alliance button's notification from the now shorter request list.
        AllianceButtons.Instance.UpdateAllianceNotification();
    }

    /// <summary>
    /// Decline the incoming request to join the player's alliance
    /// </summary>
    /// <param name="requestLine">The line of the window containing the request</param>
    /// <param name="member">The member with the request to decline</param>
    private void DeclinePlayerClicked(Transform requestLine, AllianceMemberData player, TitanButton declineBtn)
    {
        // Same local removal as accepting, but the player is not added to members.
        List<AllianceMemberData> newRequestList = new List<AllianceMemberData>(PlayerDataManager.Instance.Alliance.memberRequests);
        newRequestList.Remove(player);
        PlayerDataManager.Instance.Alliance.memberRequests = newRequestList.ToArray();

        UpdateWindow();

        // As with accept, a failure is handled by a full resync inside the coroutine.
        StartCoroutine(DeclineAllianceMemberInternal(player.playerId));
        AllianceButtons.Instance.UpdateAllianceNotification();
    }


    /// <summary>
    /// Contact server to premote
    /// </summary>
    /// <param name="targetedPlayerId">The player to premote</param>
    /// <returns></returns>
    private IEnumerator PremoteAllianceMemberInternal(string targetedPlayerId)
    {
        //Update local result
        List<AllianceMemberData> newMemberList = new List<AllianceMemberData>(PlayerDataManager.Instance.Alliance.members);
        // The list copy holds the same member objects, so setting allianceRole changes the
        // alliance's data directly. MEMBER becomes OFFICER. OFFICER becomes LEADER and the viewer
        // drops to OFFICER. Any other role only shows a message, but the request is still sent
        // afterwards.
        foreach (AllianceMemberData allianceMember in newMemberList)
        {
            if (allianceMember.playerId == targetedPlayerId)
            {
                if (allianceMember.allianceRole == AllianceMemberType.MEMBER)
                {
                    //Premote to Officer
                    allianceMember.allianceRole = AllianceMemberType.OFFICER;
                    break;
                }
                else if (allianceMember.allianceRole == AllianceMemberType.OFFICER)
                {
                    //Premote to Leader
                    allianceMember.allianceRole = AllianceMemberType.LEADER;

                    //Update self like well
                    AllianceMemberData playerAllianceMember = PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID);
                    // Leadership passes to the target, so the viewer's own entry becomes officer
                    // locally.
                    playerAllianceMember.allianceRole = AllianceMemberType.OFFICER;
                    break;
                }
                else
                {
                    MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Unable_To_Premote"));
                    break;
                }
            }
        }
        // The array is rebuilt from the list and the window redrawn before the request is sent, so
        // the player sees the change at once.
        PlayerDataManager.Instance.Alliance.members = newMemberList.ToArray();
        UpdateWindow();

        // The target id is formatted into the configured URL template.
        string url = string.Format(Properties.instance.urls.client.alliance.premoteAllianceMember, targetedPlayerId);
        TitanWWW newRequest = new TitanWWW(url);
        // The wait runs as a coroutine owned by SceneController; answer.isSuccess is read only
        // after it completes.
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(newRequest));

        // On failure the local change is not undone directly: the whole alliance is fetched again,
        // and the window redraws only if it is still open.
        if (!newRequest.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Premote"));
            yield return SceneController.Instance.StartCoroutine(SyncAllianceData());
            if (gameObject.activeSelf)
            {
                UpdateWindow();
            }
        }
        else
        {
            //Success
            yield break;
        }
    }

    /// <summary>
    /// Contact server to demote
    /// </summary>
    /// <param name="playerId">The player to demote</param>
    /// <returns></returns>
    private IEnumerator DemoteAllianceMemberInternal(string playerId)
    {
        //Update local result
        List<AllianceMemberData> newMemberList = new List<AllianceMemberData>(PlayerDataManager.Instance.Alliance.members);
        // Only an officer can be demoted to member. Any other role shows a message, and the
        // request is still sent.
        foreach (AllianceMemberData allianceMember in newMemberList)
        {
            if (allianceMember.playerId == playerId)
            {
                if (allianceMember.allianceRole == AllianceMemberType.OFFICER)
                {
                    allianceMember.allianceRole = AllianceMemberType.MEMBER;
                    break;
                }
                else
                {
                    MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Unable_To_Demote"));
                    break;
                }
            }
        }
        // Rebuilt and redrawn before the server call, as in the promote path.
        PlayerDataManager.Instance.Alliance.members = newMemberList.ToArray();
        UpdateWindow();

        // The target id is formatted into the demote URL template.
        string url = string.Format(Properties.instance.urls.client.alliance.demoteAllianceMember, playerId);
        TitanWWW newRequest = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(newRequest));

        // Failure recovery is the same as in the promote path: a message, a full resync, and a
        // redraw if the window is open.
        if (!newRequest.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Demote"));
            yield return SceneController.Instance.StartCoroutine(SyncAllianceData());
            if (gameObject.activeSelf)
            {
                UpdateWindow();
            }
        }
        else
        {
            //Success
            yield break;
        }
    }

    /// <summary>
    /// Contact server to kick a member from the alliance
    /// </summary>
    /// <param name="playerId">The member to kick</param>
    /// <returns></returns>
    private IEnumerator KickAllianceMemberInternal(string playerId)
    {
        //Update Local Result
        List<AllianceMemberData> newMemberList = new List<AllianceMemberData>(PlayerDataManager.Instance.Alliance.members);
        // The member is removed from the list inside the foreach, and the break right after means
        // the enumerator is never advanced again, which would otherwise throw for a modified list.
        foreach (AllianceMemberData allianceMember in newMemberList)
        {
            if (allianceMember.playerId == playerId)
            {
                newMemberList.Remove(allianceMember);
                break;
            }
        }
        // Kicked member disappears locally before the request; a failed request brings them back
        // only through the resync.
        PlayerDataManager.Instance.Alliance.members = newMemberList.ToArray();
        UpdateWindow();

        // The kicked player's id is formatted into the kick URL template.
        string url = string.Format(Properties.instance.urls.client.alliance.kickAllianceMember, playerId);
        TitanWWW newRequest = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(newRequest));

        // Same failure recovery as the other member actions.
        if (!newRequest.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Kick"));
            yield return SceneController.Instance.StartCoroutine(SyncAllianceData());
            if (gameObject.activeSelf)
            {
                UpdateWindow();
            }
        }
        else
        {
            //Success
            yield break;
        }
    }

    /// <summary>
    /// Contact server to accept a request to join the alliance
    /// </summary>
    /// <param name="playerId">The player to accept</param>
    /// <returns></returns>
    private IEnumerator AcceptAllianceMemberInternal(string playerId)
    {
        // No local change here; AcceptPlayerClicked already moved the player into members.
        string url = string.Format(Properties.instance.urls.client.alliance.acceptAllianceMember, playerId);
        TitanWWW newRequest = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(newRequest));

        // On failure the resync replaces the optimistic member list with the server's data.
        if (!newRequest.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Accept"));
            yield return SceneController.Instance.StartCoroutine(SyncAllianceData());
            if (gameObject.activeSelf)
            {
                UpdateWindow();
            }
        }
        else
        {
            //Success
            yield break;
        }
    }

    /// <summary>
    /// Contact server to decline a request to join the alliance
    /// </summary>
    /// <param name="playerId">The player to decline</param>
    /// <returns></returns>
    private IEnumerator DeclineAllianceMemberInternal(string playerId)
    {
        // No local change here; DeclinePlayerClicked already removed the request.
        string url = string.Format(Properties.instance.urls.client.alliance.declineAllianceMember, playerId);
        TitanWWW newRequest = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(newRequest));

        // A failed decline resyncs, which for a leader also refetches the pending request list.
        if (!newRequest.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Decline"));
            yield return SceneController.Instance.StartCoroutine(SyncAllianceData());
            if (gameObject.activeSelf)
            {
                UpdateWindow();
            }
        }
        else
        {
            //Success
            yield break;
        }
    }

    /// <summary>
    /// Sends the level-up request after levelUpClicked has already raised the local level and
    /// lowered the treasury. alliance is captured before the wait, so the analytics call reads that
    /// object even if a sync replaces PlayerDataManager.Instance.Alliance in the meantime.
    /// </summary>
    private IEnumerator levelUpAlliance()
    {
        AllianceData alliance = PlayerDataManager.Instance.Alliance;

        string url = Properties.instance.urls.client.alliance.levelUpAlliance;

        TitanWWW newRequest = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(newRequest));

        if (!newRequest.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_LevelUp_Alliance"));
            yield return SceneController.Instance.StartCoroutine(SyncAllianceData());
            if (gameObject.activeSelf)
            {
                UpdateWindow();
            }
        }
        else
        {
            // Reports the level as already raised locally by levelUpClicked.
            Analytics.AllianceLevelUp(alliance.level);
        }
    }

    /// <summary>
    /// Opens the alliance window
    /// </summary>
    /// <param name="originalWindow">True: Donation Window False: Alliance Edit Window</param>
    public void Open(bool originalWindow)
    {
        //Switch between windows when opening
        if (originalWindow)
        {
            // True shows the member list and false shows the info panel; the else-if branch covers
            // every false value.
            MemberContainer.SetActive(true);
            InfoContainer.SetActive(false);
        }
        else if (!originalWindow)
        {
            MemberContainer.SetActive(false);
            InfoContainer.SetActive(true);
        }

        //Close the edit player panel at all times during opening
        editPlayerPanel.SetActive(false);

        // Draws at once from cached data, then SyncAllianceData fetches fresh data and draws
        // again.
        UpdateWindow();
        CommonUi.Instance.SwitchOverlay(this.gameObject, true);

        // The sync coroutine runs on this component, so it starts only if the window is active
        // after SwitchOverlay.
        if (gameObject.activeSelf)
        {
            StartCoroutine(SyncAllianceData());
        }
    }


    /// <summary>
    /// Public coroutine that every failure path waits on. It fetches the alliance and replaces the
    /// stored object; for a leader it then fetches pending join requests into memberRequests, and
    /// it finally redraws if the window is visible.
    /// </summary>
    public IEnumerator SyncAllianceData()
    {
        string url;
        if (PlayerDataManager.Instance.Alliance != null)
        {
            url = string.Format(Properties.instance.urls.client.alliance.getAllianceInfo, PlayerDataManager.Instance.Alliance.allianceId);
        }
        else
        {
            // Because this is an iterator method, the exception is raised when the coroutine is
            // first advanced, not when SyncAllianceData() is called.
            throw new TitanException("syncing alliance data although player is not in an alliance!", TitanErrorCode.UNKNOWN);
        }

        TitanWWW allianceInfoRequest = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(allianceInfoRequest));

        if (!allianceInfoRequest.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Sync_Alliance"));
            // If the alliance fetch fails, a full player sync is run instead.
            yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
        }
        else
        {
            AllianceData allianceData = JsonConvert.DeserializeObject<AllianceData>(allianceInfoRequest.answer.text);
            // The deserialized object replaces the old one, so any reference to the previous
            // AllianceData no longer reflects the stored data.
            PlayerDataManager.Instance.Alliance = allianceData;

            //Update alliance chat too, if it's open
            if (ChatOverlay.Instance.gameObject.activeSelf)
            {
                ChatOverlay.Instance.UpdateWindow();
            }
        }

        // Uses PlayerDataManager.AllianceRole rather than the member list, and runs whether or not
        // the alliance fetch above succeeded.
        if (PlayerDataManager.Instance.AllianceRole == AllianceMemberType.LEADER)
        {
            //Also grab pending join requests
            string url2 = string.Format(Properties.instance.urls.client.alliance.getPendingAllianeRequests, PlayerDataManager.Instance.Alliance.allianceId);

            TitanWWW allianceRequestListRequest = new TitanWWW(url2);
            yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(allianceRequestListRequest));

            if (!allianceRequestListRequest.answer.isSuccess)
            {
                MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Get_Requests"));
            }
            else
            {
                AllianceMemberData[] allianceRequestList = JsonConvert.DeserializeObject<AllianceMemberData[]>(allianceRequestListRequest.answer.text);
                // Overwrites the request list on the current alliance object, which is what
                // UpdateWindow and the accept and decline handlers read.
                PlayerDataManager.Instance.Alliance.memberRequests = allianceRequestList;
                //Update notification on the alliacne button
                AllianceButtons.Instance.UpdateAllianceNotification();
            }
        }

        // Redraws only when visible; a hidden window is rebuilt on its next Open.
        if (gameObject.activeSelf)
        {
            UpdateWindow();
        }
    }

    /// <summary>
    /// Raises the local level by one and takes the next level's cost from the treasury before the
    /// request is sent. For example, level 3 with a treasury of 6000 and a cost of 5000 becomes
    /// level 4 with 1000. At the top level nothing changes and no request is sent.
    /// </summary>
    public void levelUpClicked()
    {
        var alliance = PlayerDataManager.Instance.Alliance;
        var allianceSettings = GameSettingsManager.Instance.GameSettings.allianceSettings;
        var allianceProgression = allianceSettings.allianceProgression;

        if (alliance.level < allianceProgression.Length - 1)
        {
            var nextLevel = allianceProgression[alliance.level + 1];
            alliance.level++;
            alliance.treasury -= nextLevel.levelUpCost;                     //temporarily only for ui which is wrong anyway

            StartCoroutine(levelUpAlliance());
        }

        // Runs even at the top level, putting the progress slider back in place of the level-up
        // button.
        LevelUpContainer.SetActive(false);
        ProgressSliderContainer.SetActive(true);

        // Redraw and notification update use the already raised level and reduced treasury.
        UpdateWindow();
        AllianceButtons.Instance.UpdateAllianceNotification();
    }

    /// <summary>
    /// The player has clicked the Info button
    /// </summary>
    public void InfoClicked()
    {
        // The panels are switched before redrawing, because UpdateWindow fills only the active
        // one.
        MemberContainer.SetActive(false);
        InfoContainer.SetActive(true);
        UpdateWindow();
    }

    /// <summary>
    /// The player has clicked the Boosts button
    /// </summary>
    public void BoostsClicked()
    {
        // Opens the boosts window and hides this one.
        BoostsWindow.Instance.Open();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// The player has clicked the Leave Alliance button, ask for confirmation
    /// </summary>
    public void LeaveAllianceClicked()
    {
        // Confirm leads to LeaveAllianceConfirmed, cancel to LeaveAllianceCancelled.
        ConfirmWindow.Instance.Pop(LocalizationController.instance.Localize("Confirm_Title_LeaveAlliance"), LocalizationController.instance.Localize("Confirm_Content_LeaveAlliance"), LeaveAllianceConfirmed, LeaveAllianceCancelled, false);
    }

    /// <summary>
    /// It is confirmed that the player wants to leave alliance
    /// </summary>
    public void LeaveAllianceConfirmed()
    {
        // Runs on SceneController.Instance, so it keeps going whatever CloseAllOverlays does to
        // this window.
        SceneController.Instance.StartCoroutine(LeaveAllianceInternal());
        CommonUi.Instance.CloseAllOverlays();
    }

    /// <summary>
    /// Confirmation that the player does not want to leave alliance
    /// </summary>
    public void LeaveAllianceCancelled()
    {
        // Cancelling brings this window back through SwitchOverlay.
        CommonUi.Instance.SwitchOverlay(this.gameObject, true);
    }

    /// <summary>
    /// Local state is cleared before the server call: boosts are cleared, Alliance is set to null
    /// and the buttons are updated. On failure a full player sync and a second button update
    /// follow. AllianceRole becomes NO_ALLIANCE after the wait in both outcomes.
    /// </summary>
    private IEnumerator LeaveAllianceInternal()
    {
        //Update local result
        BoostsWindow.Instance.clearActiveBoosts();
        // With Alliance null, UpdateWindow and SyncAllianceData would fail, so neither may run
        // after this point.
        PlayerDataManager.Instance.Alliance = null;
        AllianceButtons.Instance.UpdateButtons();

        //Update server
        string url = Properties.instance.urls.client.alliance.leaveAlliance;
        TitanWWW newRequest = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(newRequest));

        if (!newRequest.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Leave_Alliance"));
            yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            AllianceButtons.Instance.UpdateButtons();
        }
        PlayerDataManager.Instance.AllianceRole = AllianceMemberType.NO_ALLIANCE;
    }

    /// <summary>
    /// The player has clicked the Donate button
    /// </summary>
    public void DonateClicked()
    {
        // Donations are handled by DonationWindow; this window only opens it.
        DonationWindow.Instance.Open();
    }

    /// <summary>
    /// The player has clicked the Edit button
    /// </summary>
    public void EditAllianceClicked()
    {
        // Editing is handled by EditAllianceWindow; the edit button's interactable state already
        // limits this to officers and the leader.
        EditAllianceWindow.Instance.Open(false);
    }

    /// <summary>
    /// The player has clicked the Cancel button
    /// </summary>
    public void CancelClicked()
    {
        // Returns from the info panel to the member list; the redraw rebuilds the member rows.
        MemberContainer.SetActive(true);
        InfoContainer.SetActive(false);
        UpdateWindow();
    }

    /// <summary>
    /// The player has scrolled the member list by dragging
    /// </summary>
    public void MemberListScrolled()
    {
        // The edit panel is placed at a row's y, which dragging moves, so it is closed instead of
        // being left beside the wrong row.
        editPlayerPanel.SetActive(false);
    }

    /// <summary>
    /// The player has clicked the X Close button
    /// </summary>
    public void CloseClicked()
    {
        // Closes this window together with every other overlay.
        CommonUi.Instance.CloseAllOverlays();
    }
}
