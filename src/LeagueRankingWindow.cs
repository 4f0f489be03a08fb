/*
 * Shows the player's current league: a title with the time left, a header for the top player, and
 * ranked rows coloured for promotion, staying or demotion, with rewards taken from league
 * settings. Awake or Init sets the static Instance, and Init caches child references, so it must
 * run before Open or UpdateWindow. Open sends players who have not joined to
 * LeagueInfoOnLoginWindow. Otherwise it renders the cached League, shows the overlay and calls
 * SyncLeagueData, whose coroutine replaces PlayerDataManager.Instance.League and renders again.
 * Row action buttons open one shared panel beside the clicked button with scout or attack actions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExtensionMethods;
using Json;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LeagueRankingWindow : MonoBehaviour {

	public static LeagueRankingWindow Instance;
	public GameObject leagueRankingLinePrefab;
	private Transform leagueRankingsContainer;
	/// <summary>
	/// Pooled rows, reused in order and hidden when unused.
	/// </summary>
	private List<Transform> leagueRankings;
	private GameObject editPlayerPanel;
	private TextMeshProUGUI loadingText;
	/// <summary>
	/// Set while the sync coroutine runs so a second one is not started.
	/// </summary>
	private bool isSyncing;


	/// <summary>
	/// Row background colours; the Player variants mark the local player's row.
	/// </summary>
	public Color promotionColor;
	public Color stayColor;
	public Color demotionColor;
	public Color promotionColorPlayer;
	public Color stayColorPlayer;
	public Color demotionColorPlayer;

	/// <summary>
	/// Set true when a sync attempt ends or is skipped; this class never sets it back to false.
	/// </summary>
	public bool loaded;

	private TitanButton highScoreActionBtn;

	private TextMeshProUGUI titleText;


	internal void Awake() {
		Instance = this;
	}
	
	public void Init() {
		// Keeps an Instance already set by Awake.
		if (Instance == null) {
			Instance = this;
		}

		leagueRankings = new List<Transform>();
		leagueRankingsContainer = transform.Find("ScrollRect/Content/Grid");
		// Instances copy this inactive state until UpdateWindow activates each row it uses.
		leagueRankingLinePrefab.gameObject.SetActive(false);
		loadingText = transform.Find("Loading").GetComponent<TextMeshProUGUI>();
		titleText = transform.Find("Title").GetComponent<TextMeshProUGUI>();
		editPlayerPanel = transform.Find("PlayerActionPanel").gameObject;
		editPlayerPanel.SetActive(false); 
		isSyncing = false;
		highScoreActionBtn = transform.Find("HeaderHighscore/ActionButton").GetComponent<TitanButton>();
	}

	public void Open() {
		if (PlayerDataManager.Instance.League == null) {
			Debug.LogWarning("League button was enabled but player is not in a league");
			MiscButtons.Instance.UpdateButtons();
			return;
		}

		if (!PlayerDataManager.Instance.League.joined) {
			LeagueInfoOnLoginWindow.Instance.Open();
			return;
		}
		
		UpdateWindow();
		CommonUi.Instance.SwitchOverlay(gameObject, true);
		SyncLeagueData();
	}

	public void SyncLeagueData() {
		// Skips the sync if one is already running, or if the ship is loaded and the bridge is
		// below the required level (required 5, bridge 3 skips). Because && binds tighter than ||,
		// the bridge check applies only when Loaded is true. loaded is still set so anything
		// waiting on it continues.
		if (isSyncing || SceneController.Instance.PlayerShip.Loaded && SceneController.Instance.PlayerShip.Bridge.data.upgradeLevel < GameSettingsManager.Instance.GameSettings.leagueSettings.bridgeLevelRequired) {
			loaded = true;
			return;
		}
		SceneController.Instance.StartCoroutine(SyncInternal());
	}

	private IEnumerator SyncInternal() {
		isSyncing = true;
		loadingText.text = LocalizationController.instance.Localize("Application_Loading");
		// The loading text shows only when no league is cached, so cached rows stay visible during
		// a refresh.
		loadingText.gameObject.SetActive(PlayerDataManager.Instance.League == null);

		string url = Properties.instance.urls.client.league.getLeagueData;
		TitanWWW www = new TitanWWW(url);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

		loaded = true;

		if (!www.answer.isSuccess) {
			loadingText.text = LocalizationController.instance.Localize("MsgSystem_Fail_LoadingLeague");
			loadingText.gameObject.SetActive(true);
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_LoadingLeague"));
			if (MiscButtons.Instance != null) MiscButtons.Instance.UpdateButtons();
			isSyncing = false;
			// isSyncing is cleared before the throw so a later call can start again; the exception
			// ends this coroutine.
			throw new TitanException("Failed to load league data", www.answer.statusCode);
		}

		isSyncing = false;
		PlayerDataManager.Instance.League = JsonConvert.DeserializeObject<League>(www.answer.text);
		loadingText.gameObject.SetActive(PlayerDataManager.Instance.League == null);

		// Rows are redrawn only if the window is shown.
		if (gameObject.activeSelf) UpdateWindow();

		// Polls every 0.1 seconds until LeagueInfoOnLoginWindow is closed, then updates the
		// buttons.
		while (LeagueInfoOnLoginWindow.Instance.isActive) {
			yield return new WaitForSeconds(0.1f);
		}
		
		MiscButtons.Instance.UpdateButtons();
	}

	public void UpdateWindow() {
		if (PlayerDataManager.Instance.League == null)
			return;
		
		UpdateTimer();

		int leagueLevel = PlayerDataManager.Instance.League.level;
		// The sprite path comes from the league level, so level 3 loads "League/League_Symbol_3".
		transform.Find("LeagueLogo").GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>("League/League_Symbol_" + leagueLevel);
		
		var highscorePlayer = PlayerDataManager.Instance.League.topPlayer;
		
		// With no top player, a placeholder with level 0, badge 0 and a null id makes the header
		// hide the level, badge and action button and show the no-highscore text.
		if (highscorePlayer == null) {
			highscorePlayer = new LeaguePlayer();
			highscorePlayer.honorPoints = 0;
			highscorePlayer.honorBadge = 0;
			highscorePlayer.encounterData = new EncounterData();
			highscorePlayer.encounterData.level = 0;
			highscorePlayer.encounterData.name = LocalizationController.instance.Localize("League_NoHighscore");
			highscorePlayer.playerId = null;
		}
		TextMeshProUGUI playerLevel = transform.Find("HeaderHighscore/PlayerLevel/Text").GetComponent<TextMeshProUGUI>();
		if (highscorePlayer.encounterData.level > 0) {
			playerLevel.text = highscorePlayer.encounterData.level.ToString();
			playerLevel.transform.parent.gameObject.SetActive(true);
		} else {
			playerLevel.transform.parent.gameObject.SetActive(false);
		}

		Image honorBadgeImage = transform.Find("HeaderHighscore/League").GetComponent<Image>();
		if (highscorePlayer.honorBadge > 0) {
			honorBadgeImage.sprite = ResourceLoader.Instance.Load<Sprite>("League/League_Symbol_" + highscorePlayer.honorBadge);
			honorBadgeImage.gameObject.SetActive(true);
		} else {
			honorBadgeImage.gameObject.SetActive(false);
		}
		
		transform.Find("HeaderHighscore/Name/PlayerName").GetComponent<TextMeshProUGUI>().text = highscorePlayer.encounterData.name;

		TextMeshProUGUI allianceText = transform.Find("HeaderHighscore/Name/PlayerAlliance").GetComponent<TextMeshProUGUI>();
		if (highscorePlayer.alliance != null) {
			allianceText.text = highscorePlayer.alliance.name;
			allianceText.gameObject.SetActive(true);
		} else {
			allianceText.gameObject.SetActive(false);
		}

		transform.Find("HeaderHighscore/HonorPoints/Text").GetComponent<TextMeshProUGUI>().text = highscorePlayer.honorPoints.ToString();
		// leagueLevels is indexed by level minus one, so level 1 reads entry 0.
		transform.Find("HeaderHighscore/Reward/Text").GetComponent<TextMeshProUGUI>().text = GameSettingsManager.Instance.GameSettings.leagueSettings.leagueLevels[leagueLevel - 1].recordBreakRewards.ToString();

		// Shown only for a real top player who is not the local player.
		highScoreActionBtn.gameObject.SetActive(highscorePlayer.playerId != null && highscorePlayer.playerId != PlayerDataManager.Instance.playerUUID);
		
		int usedLeagueRankings = 0;
		if (PlayerDataManager.Instance.League.players != null) {
			foreach (LeaguePlayer player in PlayerDataManager.Instance.League.players) {
				Transform leagueRankingLine;
				if (leagueRankings.Count > usedLeagueRankings) {
					leagueRankingLine = leagueRankings[usedLeagueRankings];
				} else {
					leagueRankingLine = Instantiate(leagueRankingLinePrefab).transform;
					leagueRankingLine.SetParent(leagueRankingsContainer);
					leagueRankingLine.localScale = Vector3.one;

					leagueRankings.Add(leagueRankingLine);
				}

				leagueRankingLine.gameObject.SetActive(true);

				// Ranks are one-based: the first row reads "1.".
				leagueRankingLine.Find("RankNumber").GetComponent<TextMeshProUGUI>().text = (usedLeagueRankings+1) + ".";
				leagueRankingLine.Find("PlayerLevel/Text").GetComponent<TextMeshProUGUI>().text = player.encounterData.level.ToString();
				leagueRankingLine.Find("League").GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>("League/League_Symbol_" + player.honorBadge);
				leagueRankingLine.Find("Name/PlayerName").GetComponent<TextMeshProUGUI>().text = player.encounterData.name;

				Color backGroundColor = player.playerId != PlayerDataManager.Instance.playerUUID ? stayColor : stayColorPlayer;
				// The first nbPromotion rows get the promotion colour and the last nbDemotion rows
				// the demotion colour. With 10 players, nbPromotion 3 and nbDemotion 2, ranks 1 to
				// 3 are promotion and indexes 8 and 9 are demotion, since 10 minus 8 is 2.
				// Promotion is checked first, so it wins where the ranges overlap.
				if (usedLeagueRankings < GameSettingsManager.Instance.GameSettings.leagueSettings.leagueLevels[leagueLevel-1].nbPromotion) {
					backGroundColor = player.playerId != PlayerDataManager.Instance.playerUUID ? promotionColor : promotionColorPlayer;
				} else if ((PlayerDataManager.Instance.League.players.Length - usedLeagueRankings) <= GameSettingsManager.Instance.GameSettings.leagueSettings.leagueLevels[leagueLevel-1].nbDemotion) {
					backGroundColor = player.playerId != PlayerDataManager.Instance.playerUUID ? demotionColor : demotionColorPlayer;
				}
				leagueRankingLine.Find("Background").GetComponent<Image>().color = backGroundColor;

				TextMeshProUGUI playerAllianceText = leagueRankingLine.Find("Name/PlayerAlliance").GetComponent<TextMeshProUGUI>();
				if (player.alliance != null) {
					playerAllianceText.text = player.alliance.name;
					playerAllianceText.gameObject.SetActive(true);
				} else {
					playerAllianceText.gameObject.SetActive(false);
				}

				leagueRankingLine.Find("HonorPoints/Text").GetComponent<TextMeshProUGUI>().text = player.honorPoints.ToString();
				// rankingRewards is indexed by row, so it needs an entry for every listed player.
				leagueRankingLine.Find("Reward/Text").GetComponent<TextMeshProUGUI>().text = GameSettingsManager.Instance.GameSettings.leagueSettings.leagueLevels[leagueLevel-1].rankingRewards[usedLeagueRankings].ToString();

				TitanButton actionBtn = leagueRankingLine.Find("ActionButton").GetComponent<TitanButton>();

				// Other players' rows open the panel in row mode, which offers attack; the local
				// player's row has no button.
				if (player.playerId != PlayerDataManager.Instance.playerUUID) {
					LeaguePlayer tmp = player;
					actionBtn.onClick.RemoveAllListeners();
					actionBtn.onClick.AddListener(() => ActionButtonClicked(tmp, actionBtn.gameObject, false));
					actionBtn.gameObject.SetActive(true);
				} else {
					actionBtn.gameObject.SetActive(false);
				}


				usedLeagueRankings++;
			}
		}

		// Hides rows left over from an earlier, longer list.
		for (; usedLeagueRankings < leagueRankings.Count; usedLeagueRankings++) {
			leagueRankings[usedLeagueRankings].gameObject.SetActive(false);
		}
	}

	public void UpdateTimer() {
		if (PlayerDataManager.Instance.League == null) return;
		
		// The end date is converted to UTC before subtracting TitanUtcNow; the seconds are
		// truncated by the int cast.
		TimeSpan timeLeft = PlayerDataManager.Instance.League.endDate.ToUniversalTime().Subtract(TitanTime.TitanUtcNow());	// convert to UTC
		int timeLeftSeconds = (int)timeLeft.TotalSeconds;

		// The title is the upper-cased localized league name plus " - " and the remaining
		// duration, which is dropped at zero seconds or fewer.
		titleText.text = LocalizationController.instance.Localize("League_Name" + PlayerDataManager.Instance.League.level).ToUpper() + (timeLeftSeconds <= 0 ? String.Empty : " - " + timeLeftSeconds.FormatAsDurationDynamic());
	}

	
	/// <summary>
	/// If the panel is already open at the same height as the clicked button, the click closes it.
	/// Otherwise scout is offered only from the high-score header and attack only from rows, both
	/// are hidden for the local player, and the panel moves to the button's x and y while keeping
	/// its own z.
	/// </summary>
	private void ActionButtonClicked(LeaguePlayer player, GameObject editButton, bool isHighScore) {
		if (editPlayerPanel.activeSelf) {
			if (editPlayerPanel.transform.position.y == editButton.transform.position.y) {
				editPlayerPanel.SetActive(false);
				return;
			}
		}

		TitanButton scoutBtn = editPlayerPanel.transform.Find("Content/Grid/ScoutButton").GetComponent<TitanButton>();
		if (isHighScore && player.playerId != PlayerDataManager.Instance.playerUUID) {
			scoutBtn.gameObject.SetActive(true);
			scoutBtn.onClick.RemoveAllListeners();
			scoutBtn.onClick.AddListener(() => ScoutPlayerClicked(player));
		} else {
			scoutBtn.gameObject.SetActive(false);
		}

		TitanButton attackBtn = editPlayerPanel.transform.Find("Content/Grid/AttackButton").GetComponent<TitanButton>();
		if (!isHighScore && player.playerId != PlayerDataManager.Instance.playerUUID) {
			attackBtn.gameObject.SetActive(true);
			attackBtn.onClick.RemoveAllListeners();
			attackBtn.onClick.AddListener(() => AttackPlayerClicked(player));
		} else {
			attackBtn.gameObject.SetActive(false);
		}

		editPlayerPanel.transform.position = new Vector3(editButton.transform.position.x, editButton.transform.position.y, editPlayerPanel.transform.position.z);
		editPlayerPanel.SetActive(true);
	}

	public void HideActionPanel() {
		editPlayerPanel.SetActive(false);
	}

	private void ScoutPlayerClicked(LeaguePlayer leaguePlayer) {
		// The fake league location carries the player's encounter data and becomes CurrentLocation
		// before the scout starts.
		DiscoveredLocationData dl = new DiscoveredLocationData();
		dl.locationId = StarmapManager.Instance.leagueFakeLocationID;
		dl.encounter = leaguePlayer.encounterData;

		SceneController.Instance.CurrentLocation = dl;
		// The last argument is true when leaguePlayer is not the league's topPlayer.
		SceneController.Instance.ScoutPlayer(leaguePlayer.encounterData.shipId, leaguePlayer.encounterData.name, leaguePlayer.encounterData.level, false, leaguePlayer.encounterData.power, leaguePlayer != PlayerDataManager.Instance.League.topPlayer);
		editPlayerPanel.SetActive(false);
	}

	/// <summary>
	/// Does nothing when the league has no top player.
	/// </summary>
	public void ScoutHighscoreClicked() {
		LeaguePlayer leaguePlayer = PlayerDataManager.Instance.League.topPlayer;
		if (leaguePlayer == null) return;
		ActionButtonClicked(leaguePlayer, highScoreActionBtn.gameObject, true);
	}

	private void AttackPlayerClicked(LeaguePlayer leaguePlayer) {
		// The panel and this window are hidden and CurrentLocation is set before the fight starts.
		editPlayerPanel.SetActive(false);

		DiscoveredLocationData dl = new DiscoveredLocationData();
		dl.locationId = StarmapManager.Instance.leagueFakeLocationID;
		dl.encounter = leaguePlayer.encounterData;

		SceneController.Instance.CurrentLocation = dl;

		gameObject.SetActive(false);
		SceneController.Instance.StartFight();
	}

	public void CloseClicked() {
		CommonUi.Instance.CloseAllOverlays();
	}
}
