/*
 * Drives the action panel for the room selected in the build view. It shows or hides action
 * buttons based on the room's state, prices and confirms instant finishes, cancels builds,
 * upgrades and armory research, and applies stardust to modules. Every handler, Update and
 * GetFinishCost read the current selection from BuildUi's world input, so a room must be selected
 * before they run. Paid actions go through the confirm-premium panel, which calls
 * PremiumPaymentConfirmed on this panel or on one of the nested stardust listeners. Build and
 * upgrade cancels and stardust change local state before their server request; on failure they
 * resync with the server, and the cancels also throw.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using ExtensionMethods;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.Assertions;

/// <summary>
/// Serves as the confirm listener for instant finishes of builds, upgrades and armory research;
/// stardust offers use the nested listener classes instead.
/// </summary>
public class EditRoomPanel : MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener {
	public RoomInfoPanel roomInfoPanelPrefab;
	public ArmoryWindow armoryWindowPrefab;
	public TechLabWindow techLabWindowPrefab;
	
	/// <summary>
	/// One info panel instance serves both Upgrade and Info clicks; only the bool passed to
	/// UpdateValues differs between them.
	/// </summary>
	private RoomInfoPanel roomInfoPanel;
	private TextMeshProUGUI finishCostText;

	private GameObject upgradeButton;
	private GameObject finishButton;
	private GameObject cancelButton;
	private GameObject armoryButton;
	private GameObject heroButton;
	private GameObject techlabButton;
	private GameObject rotateButton;
	private GameObject stardustButton;
	private GameObject allianceButton;
	private GameObject socialHelpButton;
	private TitanButton collectResourcesButton;

	/// <summary>
	/// Set by UpdateButtons to the first active hero assigned to the selected room, or null;
	/// CommanderClicked opens this hero.
	/// </summary>
	private Hero activeHero;

	/// <summary>
	/// Assigned in Init; the static GetFinishCost reaches UpdateButtons through it.
	/// </summary>
	public static EditRoomPanel Instance { get; private set; }
	public TechLabWindow TechLabWindowInstance { get; private set; }
	public  ArmoryWindow ArmoryWindowInstance { get; private set; }

	/// <summary>
	/// Must run once before anything else uses the panel: it sets Instance, creates the three
	/// windows and caches the child objects the other methods rely on.
	/// </summary>
	public void Init() {
		Instance = this;

		roomInfoPanel = Instantiate(roomInfoPanelPrefab);
		CommonUi.Instance.AddOverlay(roomInfoPanel.gameObject);

		// Each window starts inactive and is initialized before being registered as an overlay, so
		// it appears only when switched to.
		ArmoryWindowInstance = Instantiate(armoryWindowPrefab);
		ArmoryWindowInstance.gameObject.SetActive(false);
		ArmoryWindowInstance.Init();
		CommonUi.Instance.AddOverlay(ArmoryWindowInstance.gameObject);

		TechLabWindowInstance = Instantiate(techLabWindowPrefab);
		TechLabWindowInstance.gameObject.SetActive(false);
		TechLabWindowInstance.Init();
		CommonUi.Instance.AddOverlay(TechLabWindowInstance.gameObject);

		// These child paths must match the prefab hierarchy; a missing child makes Find return
		// null and the chained access throws.
		finishCostText = transform.Find("Buttons/FinishButton/Cost").GetComponent<TextMeshProUGUI>();

		upgradeButton = transform.Find("Buttons/UpgradeButton").gameObject;
		finishButton = transform.Find("Buttons/FinishButton").gameObject;
		cancelButton = transform.Find("Buttons/CancelButton").gameObject;
		armoryButton = transform.Find("Buttons/ArmoryButton").gameObject;
		heroButton = transform.Find("Buttons/HeroButton").gameObject;
		techlabButton = transform.Find("Buttons/TechLabButton").gameObject;
		rotateButton = transform.Find("Buttons/RotateButton").gameObject;
		stardustButton = transform.Find("Buttons/StardustButton").gameObject;
		allianceButton = transform.Find("Buttons/AllianceButton").gameObject;
		socialHelpButton = transform.Find("Buttons/SocialHelp").gameObject;
		collectResourcesButton = transform.Find("Buttons/CollectResourceButton").GetComponent<TitanButton>();
	}

	/// <summary>
	/// Handles confirmation for both an armory research finish and a build or upgrade finish,
	/// branching on the same research test that FinishClicked uses.
	/// </summary>
	public void PremiumPaymentConfirmed(CurrencyBag cost) {
		Room room = BuildUi.Instance.WorldInput.Selected.Room;

		if (room.data.roomType == RoomType.ARMORY && PlayerDataManager.Instance.CurrentResearchType != null) {
			// The gem charge is recomputed with GetFinishCost here rather than taken from cost, so
			// it reflects the time at the moment of confirmation.
			PlayerDataManager.Instance.PayLocal(new CurrencyBag {gems = GetFinishCost()}, CurrencySink.FORCEFINISH_RESEARCH);
			PlayerDataManager.Instance.FinishResearchServer();
			NotificationManager.Instance.CancelNotification(NotificationType.RESEARCH_FINISHED);
			UpdateButtons();
			return;
		}

		// Catches a confirm for a room that finished in the meantime; buttons are refreshed before
		// the throw so the finish button disappears.
		if (room.data.buildFinished) {
			UpdateButtons();
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Construction_Already_Finished"));

			throw new TitanException("Trying to finishButton a room that is already finished", TitanErrorCode.UNKNOWN);
		}

		// Returns silently when the player cannot pay; a free finish arrives here with an empty
		// CurrencyBag.
		if (!PlayerDataManager.Instance.CanPay(cost))
			return;

		// Hosted by SceneController, so deactivating this panel does not stop the finish
		// coroutine.
		SceneController.Instance.StartCoroutine(SceneController.Instance.PlayerShip.BuildShip.FinishRoom(room));

		NotificationManager.Instance.CancelNotification(NotificationType.UPGRADE_FINISHED);

		if(room.data.roomType.IsAbility())
			SceneController.Instance.TriggerSpecialOfferEvent();

		room.BuildRoom.UpdateStatusAfterUpgrade();
		room.BuildRoom.UpdateUpgradeFloater();
		BuildUi.Instance.WorldInput.UpdateRoomInfoText();
		UpdateButtons();
		AllianceButtons.Instance.UpdateButtons();
		room.BuildRoom.PlayFinishSound();

		MiscButtons.Instance.UpdateButtons();

		// Reaching exactly the bridge level that league settings require triggers a league data
		// sync.
		if (room.data.roomType == RoomType.BRIDGE && 
		    room.data.upgradeLevel == GameSettingsManager.Instance.GameSettings.leagueSettings.bridgeLevelRequired) {
			LeagueRankingWindow.Instance.SyncLeagueData();
		}
	}

	public void PremiumPaymentCancelled() {}

	public void CommanderClicked() {
		HeroInfoPanel.Instance.Open(activeHero, HeroInfoPanel.HeroInfoPanelTab.INFO);
	}

	/// <summary>
	/// Opens the shared info panel in upgrade mode (true) for the selected room.
	/// </summary>
	public void UpgradeClicked() {
		CommonUi.Instance.SwitchOverlay(roomInfoPanel.gameObject);
		roomInfoPanel.UpdateValues(BuildUi.Instance.WorldInput.Selected.Room, true);
	}

	/// <summary>
	/// Toggles the room's door, rebuilds corridors for the new layout, unfreezes the crew, and
	/// closes the info and armory windows.
	/// </summary>
	public void RotateClicked() {
		BuildUi.Instance.WorldInput.Selected.Room.ToggleDoor(true);
		SceneController.Instance.PlayerShip.UpdateCorridors();
		SceneController.Instance.PlayerShip.BuildShip.UnfreezeCrew();
		BuildUi.Instance.WorldInput.Selected.PlaySelectionSound();
		roomInfoPanel.gameObject.SetActive(false);
		ArmoryWindowInstance.gameObject.SetActive(false);
	}

	/// <summary>
	/// Opens a confirm dialog for an instant finish, or finishes directly when it costs nothing.
	/// </summary>
	public void FinishClicked() {
		Room room = BuildUi.Instance.WorldInput.Selected.Room;

		// While an armory research runs, finishing the research takes priority over the room's own
		// build state.
		if (room.data.roomType == RoomType.ARMORY && PlayerDataManager.Instance.CurrentResearchType != null) {			
			BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_FinishResearchTitle"), 
				LocalizationController.instance.Localize("ConfirmPremium_FinishResearchMessage"),
				GetFinishCost(), 
				null,
				this, 
				CurrencySink.FORCEFINISH_RESEARCH);
		return;
		}

		if (room.data.buildFinished) {
			UpdateButtons();
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Room_Already_Finished"));
			
			throw new TitanException("Trying to finishButton a room that is already finished", TitanErrorCode.UNKNOWN);
		}

		int cost = GetFinishCost();

		// A zero cost skips the dialog and confirms directly with an empty bag.
		if (cost == 0)
			PremiumPaymentConfirmed(new CurrencyBag());
		else {
			// Level 0 means the room is still under construction, so the build texts are used;
			// higher levels use the upgrade texts.
			var titleKey = room.data.upgradeLevel == 0 ? "ConfirmPremium_FinishBuildTitle" : "ConfirmPremium_FinishUpgradeTitle";
			var messageKey = room.data.upgradeLevel == 0 ? "ConfirmPremium_FinishBuildMessage" : "ConfirmPremium_FinishUpgradeMessage";

			BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize(titleKey), 
				LocalizationController.instance.Localize(messageKey),
				cost, 
				null,
				this, 
				CurrencySink.FORCEFINISH_UPGRADE);
		}
	}

	/// <summary>
	/// Runs every frame. It enables the collect button when the room holds more than 1 resource and
	/// no request is pending, and grays it out when the room holds less than 1. A count of exactly
	/// 1, or a pending request, leaves the button as it is.
	/// </summary>
	void Update()
	{
		if (BuildUi.Instance.WorldInput.Selected.Room.data.resources > 1 
				&& !BuildUi.Instance.WorldInput.Selected.Room.requestPending
		    && !collectResourcesButton.interactable) 
		{
			collectResourcesButton.SetInteractable(true);
			// Clearing the material removes the grayscale look; the true argument also reaches
			// inactive child images.
			foreach(var image in collectResourcesButton.GetComponentsInChildren<Image>(true)) {
				image.material = null;
			}
		} 
		else if (BuildUi.Instance.WorldInput.Selected.Room.data.resources < 1 
		         && collectResourcesButton.interactable) 
		{
			collectResourcesButton.SetInteractable(false);
			foreach(var image in collectResourcesButton.GetComponentsInChildren<Image>(true)) {
				image.material = BuildUi.Instance.uiGrayscaleMaterial;
			}
		}

		// Refreshed every frame because the finish cost depends on the current time.
		UpdateFinishCost();
	}

	/// <summary>
	/// Cancels whatever the selected room has in progress: armory research, a first build, or an
	/// upgrade.
	/// </summary>
	public void CancelClicked() {
		Room room = BuildUi.Instance.WorldInput.Selected.Room;

		// The research branch returns before the shared refresh below; CancelResearch refreshes
		// the buttons itself.
		if (room.data.roomType == RoomType.ARMORY && room.data.buildFinished
		    && PlayerDataManager.Instance.CurrentResearchType != null) {
			CancelResearch();
			return;
		} 
		else {
			// A finished room with no research has nothing to cancel, so the buttons are
			// refreshed, the room is checked against the server, and the method throws.
			if (room.data.buildFinished) {
				UpdateButtons();
				room.CheckConsistencyWithServer();

				throw new TitanException("Trying to cancelButton a room that has nothing in progress.", TitanErrorCode.UNKNOWN);
			}

			if (room.data.upgradeLevel == 0)
				CancelBuild(room);
			else
				CancelUpgrade(room);
		}

		UpdateButtons();
		MiscButtons.Instance.UpdateButtons();

		// Tech lab floaters are refreshed after every build or upgrade cancel.
		foreach (Room techLab in SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.TECH_LAB))
			techLab.BuildRoom.UpdateTextFloater();
	}

	private void CancelResearch() {
		PlayerDataManager.Instance.CancelResearch();
		UpdateButtons();
	}

	private void CancelBuild(Room room) {
		// Hosted by SceneController because the room's GameObject is deactivated in the first
		// step, which would stop a coroutine the room hosted.
		SceneController.Instance.StartCoroutine(CancelBuildInternal(room));
	}

	private IEnumerator CancelBuildInternal(Room room) {
		// The room is removed locally before the server answers: it is hidden, detached, removed
		// from the ship controller, refunded and deselected.
		room.gameObject.SetActive(false);
		room.transform.SetParent(null);
		SceneController.Instance.PlayerShip.Rooms = null;
		SceneController.Instance.PlayerShip.ShipController.RemoveRoom(room.data);

		PlayerDataManager.Instance.GetConstructionCancelResources(room.data.roomId);

		if (SceneController.Instance.CurrentScene == ScenesEnum.BUILD)
			BuildUi.Instance.WorldInput.Deselect();

		SceneController.Instance.PlayerShip.UpdateCorridors();
		BuildMenu.Instance.UpdateBuildNotifications();
		string url = string.Format(Properties.instance.urls.client.rooms.cancelBuild, room.data.roomId);
		TitanWWW www = new TitanWWW(url);

		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

		// On failure, the local removal is undone: the room is shown again, reparented under
		// RoomContainer, its data re-added and corridors rebuilt, while a full sync with the
		// server runs alongside.
		if (!www.answer.isSuccess) {
			SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());

			room.gameObject.SetActive(true);
			room.transform.SetParent(SceneController.Instance.PlayerShip.RoomContainer.transform);
			room.CheckConsistencyWithServer();

			SceneController.Instance.PlayerShip.ShipController.RoomDatas.Add(room.data);
			SceneController.Instance.PlayerShip.UpdateCorridors();
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Cancel_Build"));

			throw new TitanException("Failed to cancelButton build on server" + room.data, www.answer.statusCode);
		}

		// Destroyed only after the server confirms, so the failure path can restore the same
		// object.
		Destroy(room.gameObject);

		Analytics.EventRoomCancelBuild(room.data.upgradeLevel, room.data.roomType, room.data.roomId);
	}

	private void CancelUpgrade(Room room) {
		// Hosted by the room itself, which stays active during an upgrade cancel.
		room.StartCoroutine(CancelUpgradeInternal(room));
	}

	private IEnumerator CancelUpgradeInternal(Room room) {
		// Ends the upgrade locally before the request: the room is marked finished, its model
		// refreshed, resources refunded and the upgrade notification cancelled.
		room.data.buildFinished = true;
		room.UpdateModel();
		PlayerDataManager.Instance.GetConstructionCancelResources(room.data.roomId);

		Analytics.EventRoomCancelUpgrade(room.data.upgradeLevel, room.data.roomType, room.data.roomId);
		NotificationManager.Instance.CancelNotification(NotificationType.UPGRADE_FINISHED);

		string url = string.Format(Properties.instance.urls.client.rooms.cancelUpgrade, room.data.roomId);
		TitanWWW www = new TitanWWW(url);

		yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

		// On failure, a server sync starts, the room is checked for consistency, a message is
		// shown, and the method throws with the server's status code.
		if (!www.answer.isSuccess) {
			SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
			room.CheckConsistencyWithServer();
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("Upgrade_Cancel_Button"));

			throw new TitanException("Failed to cancelButton upgradeButton on server " + room.data, www.answer.statusCode);
		}
	}

	/// <summary>
	/// Sets each button's visibility from the selected room's state; does nothing when no room is
	/// selected.
	/// </summary>
	public void UpdateButtons() {
		if (BuildUi.Instance.WorldInput.Selected == null)
			return;
		RoomData roomData = BuildUi.Instance.WorldInput.Selected.Room.data;
		// Finish and cancel show while a build or upgrade runs, and also on a finished armory with
		// research in progress.
		finishButton.SetActive(!roomData.buildFinished ||
			(roomData.roomType == RoomType.ARMORY && roomData.buildFinished && PlayerDataManager.Instance.CurrentResearchType != null));
		socialHelpButton.SetActive(!roomData.buildFinished);
		cancelButton.SetActive(!roomData.buildFinished ||
			(roomData.roomType == RoomType.ARMORY && roomData.buildFinished && PlayerDataManager.Instance.CurrentResearchType != null));
		upgradeButton.SetActive(roomData.buildFinished && roomData.roomType.GetCategory() != RoomCategory.MODULE);
		// The armory button appears only on a finished armory with no research running, the
		// opposite of the research case above.
		armoryButton.SetActive(roomData.roomType == RoomType.ARMORY && roomData.buildFinished && PlayerDataManager.Instance.CurrentResearchType == null);
		techlabButton.SetActive(roomData.roomType == RoomType.TECH_LAB && roomData.upgradeLevel > 0);
		rotateButton.SetActive(roomData.roomType.GetCategory() != RoomCategory.MODULE);
		// Stardust is offered only on a finished module whose stardust expiry is already past; a
		// module without module data never shows the button.
		stardustButton.SetActive(roomData.roomType.GetCategory() == RoomCategory.MODULE && roomData.moduleData != null &&
		                         roomData.moduleData.stardustExpirationDate.ToUniversalTime() < TitanTime.TitanUtcNow() && roomData.buildFinished);
		allianceButton.SetActive(roomData.roomType == RoomType.ALLIANCE_CENTER && roomData.buildFinished);
		collectResourcesButton.gameObject.SetActive(roomData.roomType == RoomType.TITANIUM_FOUNDRY || roomData.roomType == RoomType.URANIUM_REACTOR || roomData.roomType == RoomType.TRADE_CENTER);

		// The hero button is hidden and the hero cleared first, so a room without an assigned hero
		// keeps nothing from the previous selection; the loop stops at the first match.
		heroButton.SetActive(false);
		activeHero = null;
		foreach (Hero hero in SceneController.Instance.PlayerShip.GetActiveHeroes()) {
			if (hero.GetAssignedRoom() == null ||
			    hero.GetAssignedRoom() != BuildUi.Instance.WorldInput.Selected.Room)
				continue;

			heroButton.transform.Find("Mask/Image").GetComponent<Image>().sprite = hero.GetHeroType().GetSmallImage(true);
			heroButton.SetActive(true);
			activeHero = hero;
			break;
		}
		UpdateCollectResoucesButton ();

		// Runs after the visibility changes, so UpdateFinishCost sees the finish button's new
		// state.
		UpdateFinishCost();
	}

	public void ArmoryClicked() {
		ArmoryWindowInstance.SetupGrid();
		CommonUi.Instance.SwitchOverlay(ArmoryWindowInstance.gameObject);
	}


	/// <summary>
	/// Resets the collect button to interactable and ungrayed, and sets its icon to the currency
	/// the room yields; Update grays it again on the next frame if the room holds less than 1
	/// resource.
	/// </summary>
	private void UpdateCollectResoucesButton() {
		if (!collectResourcesButton.gameObject.activeSelf)
			return;
		
		collectResourcesButton.GetComponent<TitanButton>().SetInteractable(true);

		var room = BuildUi.Instance.WorldInput.Selected.Room.data;

		foreach(var image in collectResourcesButton.GetComponentsInChildren<Image>(true)) {
			image.material = null;
		}

		if (room.roomType == RoomType.TRADE_CENTER) {
			var image = collectResourcesButton.transform.Find("ImageComplete").GetComponent<Image>();
			// The icon is the first display entry of a one-unit bag that holds only that currency.
			image.sprite = new CurrencyBag { coins = 1 }.GetDisplays()[0].icon;
		} else if (room.roomType == RoomType.TITANIUM_FOUNDRY) {
			var image = collectResourcesButton.transform.Find("ImageComplete").GetComponent<Image>();
			image.sprite = new CurrencyBag { titanium = 1 }.GetDisplays()[0].icon;
		} else if (room.roomType == RoomType.URANIUM_REACTOR) {
			var image = collectResourcesButton.transform.Find("ImageComplete").GetComponent<Image>();
			image.sprite = new CurrencyBag { uranium = 1 }.GetDisplays()[0].icon;
		}
	}

	/// <summary>
	/// Skipped while the finish button is hidden, because GetFinishCost throws for a finished room
	/// that is not researching.
	/// </summary>
	private void UpdateFinishCost() {
		if (!finishButton.gameObject.activeSelf)
			return;
		
		int cost = GetFinishCost();
		// Zero shows the localized free label instead of a number.
		finishCostText.text = cost != 0 ? cost.ToString() : LocalizationController.instance.Localize("EditRoom_Free");
	}

	/// <summary>
	/// Prices an instant finish in premium currency from the total duration and the seconds already
	/// spent.
	/// </summary>
	private static int GetFinishCost() {
		Room r = BuildUi.Instance.WorldInput.Selected.Room;
		bool researching = r.data.roomType == RoomType.ARMORY && PlayerDataManager.Instance.CurrentResearchType != null;
		
		if (r.data.buildFinished && !researching) {
			// UpdateButtons hides the finish button before the throw, so its nested
			// UpdateFinishCost returns early instead of calling back into this method.
			Instance.UpdateButtons();
			throw new TitanException("Trying to get finishButton cost of already finished room.", TitanErrorCode.UNKNOWN);
		}

		if (researching) {
			ArmoryResearchType currentResearchType = PlayerDataManager.Instance.CurrentResearchType.Value;
			
			ArmoryResearchUpgrade[] researchUpgrades = ArmoryManager.GetResearchArmoryData()[currentResearchType];
			
			int currentLevel = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[currentResearchType];
			int nextLevel = currentLevel + 1;

			// Example: with 5 research entries, current level 3 gives next level 4 and passes;
			// current level 4 gives next level 5 and throws.
			if (nextLevel >= researchUpgrades.Length) {
				throw new TitanException("Trying to research past max level : " 
				                         + currentResearchType + ", target level : " + nextLevel, TitanErrorCode.UNKNOWN);
			}

			// Elapsed research time is rounded to the nearest second, so 12.6 s counts as 13.
			int consumedTimeSec = Mathf.RoundToInt((float)
			                                       (TitanTime.TitanUtcNow().ToUniversalTime() - 
			                                        PlayerDataManager.Instance.CurrentResearchStartDate.ToUniversalTime()).TotalSeconds);
			return GameSettingsManager.Instance.ConvertSecondsToPremium(PlayerDataManager.Instance.CurrentResearchTime, 
			                                                            consumedTimeSec);
		}
			
		UpgradeValue.RoomProperties roomProp = RoomPropertiesManager.Instance.GetRoomProperties(r.data.roomType);
		// The next level's entry holds the build time, so a level 0 room under construction reads
		// entry 1.
		int buildTimeSec = roomProp.upgradeValues[r.data.upgradeLevel + 1].upgradeTime;
		// Elapsed time is truncated to whole seconds and any speedup already granted is added:
		// 90.7 s elapsed plus a 30 s speedup gives 120.
		int consumedTimeSec0 = (int) (TitanTime.TitanUtcNow().Subtract(r.data.upgradeDate).TotalMilliseconds / 1000) +
			r.data.speedupInSeconds;
		return GameSettingsManager.Instance.ConvertSecondsToPremium(buildTimeSec, consumedTimeSec0, true);
	}

	public void InfoClicked() {
		CommonUi.Instance.SwitchOverlay(roomInfoPanel.gameObject);
		roomInfoPanel.UpdateValues(BuildUi.Instance.WorldInput.Selected.Room, false);
	}

	public void TechLabClicked() {
		CommonUi.Instance.SwitchOverlay(TechLabWindowInstance.gameObject);
	}

	public void AllianceClicked() {
		AllianceButtons.Instance.AllianceInfoClicked();
	}

	/// <summary>
	/// Offers stardust for the selected module: it is paid with one stardust when the player can
	/// afford it, otherwise with the configured gem price.
	/// </summary>
	public void StardustClicked()
	{
		CurrencyBag stardustCost = new CurrencyBag { stardust = 1 };
		
		// Turns the bonus factor into a percentage: a factor of 1.25 becomes 25%.
		string bonus = ((GameSettingsManager.Instance.GameSettings.moduleSettings.stardustBonusFactor - 1f) * 100f).ToString("0") + "%";
		string duration = GameSettingsManager.Instance.GameSettings.moduleSettings.stardustDuration.FormatAsDurationStatic();
		
		if (PlayerDataManager.Instance.CanPay(stardustCost)) {
			BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_ApplyStardustTitle"),
				string.Format(LocalizationController.instance.Localize("ConfirmPremium_ApplyStardustMessage"), bonus, duration),
				stardustCost,
				null,
				new ApplyStardustWithStardustConfirmListener(this),
				CurrencySink.OPEN_STARDUST);
		}
		else {
			// Gem path: the gem price is the cost, the one-stardust bag is passed as the fourth
			// argument, and the confirm goes to ApplyStardustConfirmListener.
			BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_ApplyStardustTitle"), 
				string.Format(LocalizationController.instance.Localize("ConfirmPremium_ApplyStardustMessage"), bonus, duration),
				GameSettingsManager.Instance.GameSettings.moduleSettings.stardustGemPrice,
				stardustCost,
				new ApplyStardustConfirmListener(this), 
				CurrencySink.USE_STARDUST);			
		}
	}

	public void SocialHelpClicked() {
		// Without a Facebook login, this opens the ranking window's login flow instead of the help
		// window.
		if (FacebookManager.Instance.isLoggedIn) {
			SocialHelpWindow.Instance.UpdateUI(false);
			CommonUi.Instance.SwitchOverlay(SocialHelpWindow.Instance.gameObject);
		}
		else {
			MiscButtons.Instance.OpenRankingWindowWithFbLogin();
		}
	}

	/// <summary>
	/// Sends the stardust request after the caller has already charged the player and set the
	/// expiry locally; useGems selects the gem URL.
	/// </summary>
	IEnumerator ApplyStardustInternal(bool useGems) {
		Room selected = BuildUi.Instance.WorldInput.Selected.Room;

		string urlBase = !useGems
			? Properties.instance.urls.client.rooms.applyStardust
			: Properties.instance.urls.client.rooms.applyStardustWithGems;

		string url = string.Format(urlBase, selected.data.roomId);
		TitanWWW www = new TitanWWW(url);

		yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

		// On failure, waits for the full server sync to finish before reapplying module bonuses
		// and refreshing the buttons, so both reflect the synced state.
		if (!www.answer.isSuccess) {
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Apply_Stardust"));
			selected.CheckConsistencyWithServer();
			yield return StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
			BuildUi.Instance.WorldInput.Selected.Room.SetModuleBonuses();
			UpdateButtons();
		}
	}

	public void ResourceCollected() {
		SceneController.Instance.PlayerShip.BuildShip.CollectFrom(BuildUi.Instance.WorldInput.Selected.Room);
	}

	/// <summary>
	/// Charges locally and sets the expiry to now plus the configured duration, which hides the
	/// stardust button on refresh; it then applies the bonuses and sends the gem request from this
	/// panel.
	/// </summary>
	public void ApplyStardustWithGemsConfirmed(CurrencyBag cost) {
		PlayerDataManager.Instance.PayLocal(cost, CurrencySink.USE_STARDUST);
		RoomData data = BuildUi.Instance.WorldInput.Selected.Room.data;
		data.moduleData.stardustExpirationDate =
			TitanTime.TitanUtcNow() + TimeSpan.FromSeconds(GameSettingsManager.Instance.GameSettings.moduleSettings.stardustDuration);
		UpdateButtons();
		BuildUi.Instance.WorldInput.Selected.Room.SetModuleBonuses();
		StartCoroutine(ApplyStardustInternal(true));
	}

	/// <summary>
	/// Listener for the gem-priced stardust offer; forwards the confirmation to
	/// ApplyStardustWithGemsConfirmed.
	/// </summary>
	private class ApplyStardustConfirmListener : ConfirmPremiumPanel.IConfirmPremiumListener
	{
		private EditRoomPanel editRoomPanel;
	
		public ApplyStardustConfirmListener(EditRoomPanel editRoomPanel) {
			this.editRoomPanel = editRoomPanel;
		}

		public void PremiumPaymentCancelled() {}

		public void PremiumPaymentConfirmed(CurrencyBag cost) {
			editRoomPanel.ApplyStardustWithGemsConfirmed(cost);
		}
	}

	/// <summary>
	/// Listener for the stardust-priced offer; repeats the local steps of the gem path but sends
	/// the non-gem request, hosted by SceneController.
	/// </summary>
	private class ApplyStardustWithStardustConfirmListener : ConfirmPremiumPanel.IConfirmPremiumListener
	{
		private EditRoomPanel editRoomPanel;
		
		public ApplyStardustWithStardustConfirmListener(EditRoomPanel editRoomPanel) {
			this.editRoomPanel = editRoomPanel;
		}
		
		public void PremiumPaymentCancelled() {}
		
		public void PremiumPaymentConfirmed(CurrencyBag cost) {
			PlayerDataManager.Instance.PayLocal(cost, CurrencySink.USE_STARDUST);
			RoomData data = BuildUi.Instance.WorldInput.Selected.Room.data;
			data.moduleData.stardustExpirationDate =
				TitanTime.TitanUtcNow() + TimeSpan.FromSeconds(GameSettingsManager.Instance.GameSettings.moduleSettings.stardustDuration);
			BuildUi.Instance.WorldInput.Selected.Room.SetModuleBonuses();
			editRoomPanel.UpdateButtons();
			SceneController.Instance.StartCoroutine(editRoomPanel.ApplyStardustInternal(false));
		}
	}
}
