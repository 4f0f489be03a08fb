/*
 * Runs a premium shop overlay with three tabs. The gem tab sells gem packs and loyalty cards
 * through in-app purchases. The crew tab sells an extra builder and ship skins for gems. The
 * offers tab shows timed special offers that are fetched from a server. Init must run first;
 * OpenTab then selects a tab with SetTab and uses Open to fill that tab's containers from game
 * settings and player data, reusing pooled buttons. A callback passed to OpenTab runs later from
 * PurchaseCompleted or OnDisable, but only if the scene has not changed since it was set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

/// <summary>
/// Inherits from TimedScript, and its TriggerAtInterval override refreshes the countdown labels on
/// the offers tab.
/// </summary>
public class PremiumShopMenu : TimedScript {

	/// <summary>
	/// Assigned in Init rather than on load, so it stays null until Init has run.
	/// </summary>
	public static PremiumShopMenu Instance { get; private set; }

	/// <summary>
	/// Prefabs for the gem packs, loyalty cards and offers; each is instantiated only when its tab
	/// needs more buttons than its pool already holds.
	/// </summary>
	public GameObject premiumPackageButtonPrefab;
	public GameObject loyaltyCardButtonPrefab;
	public GameObject offerButtonPrefab;

	//- Special Offer panel customizable ------------
	public Sprite currentSpecialOfferButtonBackground;
	/// <summary>
	/// These two sprites override the background and banner of the first offer button only while
	/// the player has a personal special offer, which is always placed at index 0.
	/// </summary>
	public Sprite currentSpecialOfferButtonBonusBanner;
	//-----------------------------------------------

	public GameObject crewButtonPrefab;

	/// <summary>
	/// Prefab instantiated ten times on the first crew open: once for the default skin and once for
	/// each skin index 0 to 8.
	/// </summary>
	public GameObject shipSkinButton;

	/// <summary>
	/// Looked up by child path in Init; each Open method activates exactly one of these three
	/// containers and hides the other two.
	/// </summary>
	Transform buttonContainerOffers;
	Transform buttonContainerGems;
	Transform buttonContainerCrew;

	/// <summary>
	/// Button pools indexed like their source lists, so the same button is refilled each time the
	/// tab reopens.
	/// </summary>
	List<GameObject> premiumPackageButtons;
	List<GameObject> offerButtons;
	List<TitanButton> loyaltyCardButtons;
	/// <summary>
	/// Null until the crew tab first opens; index 0 holds the default skin, and index i holds skin
	/// i-1.
	/// </summary>
	List<TitanButton> shipSkinsButtons;

	TitanButton buildCommanderButton;
	TitanButton buildPremiumCommanderButton;
	/// <summary>
	/// Created lazily in OpenCrew and reassigned by UpdateBuilderButton.
	/// </summary>
	TitanButton buildBuilderButton;

	/// <summary>
	/// Snapshot of the owned skins, taken on the first crew open; after that it only grows through
	/// SkinPurchased.
	/// </summary>
	HashSet<string> availableShipSkins;

	/// <summary>
	/// Maps each visible countdown label to its offer; updateOfferButtons rebuilds it, and Init
	/// resets it to null.
	/// </summary>
	Dictionary<TextMeshProUGUI, SpecialOffer> specialOfferTimers;

	/// <summary>
	/// DEFAULT means no tab is selected; Open throws if asked to show it.
	/// </summary>
	public enum ShopTab {
		GEMS,
		CREW,
		OFFERS,
		DEFAULT
	}
	/// <summary>
	/// Remembers the shown tab, so SetTab skips toggling when asked for the same tab again.
	/// </summary>
	private ShopTab lastTab = ShopTab.DEFAULT;

	public ToggleGroup tGroup;
	public Toggle gemToggle;
	/// <summary>
	/// Each toggle has an "Inactive" child that is shown while its tab is not selected.
	/// </summary>
	private GameObject gemToggleInactive;
	public Toggle crewToggle;
	private GameObject crewToggleInactive;
	public Toggle offersToggle;
	private GameObject offersToggleInactive;
	public GameObject constructionTab;

	/// <summary>
	/// Always clears browsingSpecialOffers. When the tab changes, it turns every toggle off and
	/// shows every inactive overlay, then turns on only the chosen one. Passing DEFAULT leaves them
	/// all off. The Open methods call it again after lastTab already matches, so that second call
	/// only clears the flag.
	/// </summary>
	private void SetTab(ShopTab tab) {
		browsingSpecialOffers = false;
		if (lastTab != tab) {
			lastTab = tab;
			tGroup.SetAllTogglesOff();
			gemToggleInactive.SetActive(true);
			crewToggleInactive.SetActive(true);
			offersToggleInactive.SetActive(true);
			switch (tab)
			{
				case ShopTab.GEMS:
					gemToggle.isOn = true;
					gemToggleInactive.SetActive(false);
					break;
				case ShopTab.CREW:
					crewToggle.isOn = true;
					crewToggleInactive.SetActive(false);
					break;
				case ShopTab.OFFERS:
					offersToggle.isOn = true;
					offersToggleInactive.SetActive(false);
					break;
			}
		}
	}

	/// <summary>
	/// Must run before any other member, because every Open path uses the containers, pools and
	/// overlay objects found here. It resets the offer data to null so the offers tab waits for a
	/// fresh sync. The ship skin button list and owned skins are not reset.
	/// </summary>
	public void Init() {
		PremiumShopMenu.Instance = this;

		buttonContainerOffers = transform.Find("Content/Offers");
		buttonContainerCrew = transform.Find("Content/Crew");
		buttonContainerGems = transform.Find("Content/Gems");
		premiumPackageButtons = new List<GameObject>();
		offerButtons = new List<GameObject>();
		loyaltyCardButtons = new List<TitanButton>();
		lastTab = ShopTab.DEFAULT;
		// The inspector value of this public field is replaced by the child found at this path.
		constructionTab = transform.Find("Navigation/ConstructionTab").gameObject;

		gemToggleInactive = gemToggle.transform.Find("Inactive").gameObject;
		crewToggleInactive = crewToggle.transform.Find("Inactive").gameObject;
		offersToggleInactive = offersToggle.transform.Find("Inactive").gameObject;

		// With specialOffers null, updateOfferButtonsAfterLoadingOfferData either waits for a
		// running sync or gives up.
		specialOffers = null;
		specialOfferTimers = null;

		// Sets the interval field inherited from TimedScript.
		interval = 1.0f;
	}

	/// <summary>
	/// Starts the coroutine on SceneController's MonoBehaviour, so it is tied to that object rather
	/// than to this menu.
	/// </summary>
	public void SyncSpecialOffers(){
		SceneController.Instance.StartCoroutine (syncSpecialOffersInternal ());
	}

	/// <summary>
	/// Keeps syncingSpecialOffers true while the request runs, so the offers tab can wait on it. On
	/// success the list is replaced with the server's JSON array; on failure the list is left as it
	/// was.
	/// </summary>
	private IEnumerator syncSpecialOffersInternal() {
		syncingSpecialOffers = true;
		string url = Properties.instance.urls.client.getSpecialOffersForShop;
		TitanWWW www = new TitanWWW (url, null, false, false, string.Empty);
		yield return SceneController.Instance.StartCoroutine (CommunicationUtils.Instance.WaitForRequest (www, false));
		if (!www.answer.isSuccess) {
			MessageSystem.Instance.Message (LocalizationController.instance.Localize ("MsgSystem_Fail_Snyc_SpecialOffers"));
			syncingSpecialOffers = false;
			// Throwing ends the coroutine. The flag was cleared first, so any waiter stops polling
			// and sees specialOffers unchanged, which is still null after Init.
			throw new TitanException ("Failed to load special offers from server.", www.answer.statusCode);
		}
		specialOffers = new List<SpecialOffer> (JsonConvert.DeserializeObject<SpecialOffer[]> (www.answer.text));
		syncingSpecialOffers = false;

	}

	/// <summary>
	/// Filled only by a successful sync; null means the offers tab has nothing to show.
	/// </summary>
	public List<SpecialOffer> specialOffers;
	private bool syncingSpecialOffers = false;

	/// <summary>
	/// Fills the crew tab's builder button with its icon, title and description, and routes clicks
	/// to BuyBuilderClicked. Old listeners are removed first because the same button is refilled on
	/// every crew open.
	/// </summary>
	void UpdateBuilderButton(GameObject buttonGo) {
		TitanButton commandButton = buttonGo.GetComponent<TitanButton>();
		TextMeshProUGUI title = buttonGo.transform.FindChild("Title").GetComponent<TextMeshProUGUI>();
		TextMeshProUGUI description = buttonGo.transform.FindChild("Description").GetComponent<TextMeshProUGUI>();

		Sprite buildSprite = ResourceLoader.Instance.Load<Sprite>("Rooms/Textures/ShopIcons/Graphic_Builder_1");
		buttonGo.transform.Find("Visual").GetComponent<Image>().sprite = buildSprite;

		title.text = LocalizationController.instance.Localize("Shop_Builder");
		description.text = LocalizationController.instance.Localize("Shop_InfoBuilder");

		commandButton.onClick.RemoveAllListeners();
		commandButton.onClick.AddListener(BuyBuilderClicked);

		buildBuilderButton = commandButton;
	}

	/// <summary>
	/// A pack counts as special when the current discount offer has an entry for the pack's
	/// titanId; that entry is a multiplier on the gem amount. The icon is chosen by position, so
	/// the third pack loads Graphic_Premium_Package_2. The visibility set just below is set again
	/// inside each branch.
	/// </summary>
	void UpdatePremiumPackageButton(GameSettings.StandardPack standardPack, GameObject buttonGo, int index, InAppPurchase iap) {
		SpecialOffer currentDiscountOffer = PlayerDataManager.Instance.GetCurrentDiscountOffer();
		bool special = currentDiscountOffer != null && currentDiscountOffer.discounts.ContainsKey(standardPack.titanId);

		buttonGo.name = standardPack.titanId;
		buttonGo.transform.Find("PackageName").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(standardPack.titanId);
		Sprite packageIcon = ResourceLoader.Instance.Load<Sprite>("Premium/Textures/ShopIcons/Graphic_Premium_Package_" + index);

		buttonGo.transform.Find("Visual").GetComponent<Image>().sprite = packageIcon;
		TextMeshProUGUI normalDescription = buttonGo.transform.Find("Description").GetComponent<TextMeshProUGUI>();
		GameObject saleDescriptionContainer = buttonGo.transform.Find("SaleDescription").gameObject;
		TextMeshProUGUI normalPrice = buttonGo.transform.Find("Price").GetComponent<TextMeshProUGUI>();
		GameObject salePrice = buttonGo.transform.Find("PriceBonus").gameObject;

		normalDescription.gameObject.SetActive(!special);
		normalPrice.gameObject.SetActive(!special);
		saleDescriptionContainer.gameObject.SetActive(special);
		salePrice.gameObject.SetActive(special);

		buttonGo.transform.Find("BonusBanner").gameObject.SetActive(special);

		if (special)
		{
			TextMeshProUGUI oldDescirption = saleDescriptionContainer.transform.Find("OldDescription").GetComponent<TextMeshProUGUI>();
			TextMeshProUGUI bonusDescription = saleDescriptionContainer.transform.Find("BonusDescription").GetComponent<TextMeshProUGUI>();

			oldDescirption.text = standardPack.amount.ToString();

			// The multiplier is applied and rounded: an amount of 1000 with a factor of 1.2 gives
			// a bonus amount of 1200.
			int bonusAmount = Mathf.RoundToInt(standardPack.amount*currentDiscountOffer.discounts[standardPack.titanId]);
			bonusDescription.text = bonusAmount.ToString();

			normalPrice.text = iap == null ? string.Empty : iap.price;

			// Gain as a rounded percentage of the base amount: (1200 - 1000) / 1000 * 100 = 20,
			// shown as "+20%".
			buttonGo.transform.Find("BonusBanner/Text").GetComponent<TextMeshProUGUI>().text = "+" + Mathf.RoundToInt(((float) (bonusAmount - standardPack.amount))/standardPack.amount*100) + "%";

			// In the sale layout the normal price label stays visible and the PriceBonus object is
			// hidden, which overrides the earlier SetActive(special).
			normalDescription.gameObject.SetActive(false);
			normalPrice.gameObject.SetActive(true);
			saleDescriptionContainer.gameObject.SetActive(true);
			salePrice.gameObject.SetActive(false);
		}
		else
		{
			normalDescription.text = standardPack.amount.ToString();
			normalPrice.text = iap == null ? string.Empty : iap.price;

			normalDescription.gameObject.SetActive(true);
			normalPrice.gameObject.SetActive(true);
			saleDescriptionContainer.gameObject.SetActive(false);
			salePrice.gameObject.SetActive(false);
		}

		// Writes the base amount to Description in both branches; in the sale layout that label is
		// hidden.
		buttonGo.transform.Find("Description").GetComponent<TextMeshProUGUI>().text = standardPack.amount.ToString();

		TitanButton button = buttonGo.GetComponent<TitanButton>();
		// Pooled buttons keep their earlier listeners unless cleared; the lambda captures this
		// pack and its IAP, which may be null.
		button.onClick.RemoveAllListeners();
		button.onClick.AddListener(() => { PremiumPackageClicked(standardPack, iap); });
	}

	/// <summary>
	/// Shows the coin icon only when coins &gt; 0 and the gem icon only when gems &gt; 0. The label
	/// shows their sum, so a cost of 50 gems and 0 coins reads "50", and an all-zero cost hides
	/// both icons and reads "0".
	/// </summary>
	private static void SetButtonPrices(Transform button, CurrencyBag cost) {
		bool coinCostVisible = (cost.coins > 0);
		bool gemCostVisible = (cost.gems > 0);

		button.Find("CostContainer/CoinButton").gameObject.SetActive(coinCostVisible);
		button.Find("CostContainer/PremiumButton").gameObject.SetActive(gemCostVisible);
		button.Find("CostContainer/CostLabel").GetComponent<TextMeshProUGUI>().text = (cost.coins + cost.gems)+"";
	}

	/// <summary>
	/// When canBuy is false, it hides the cost and disables the button. It greys out every Image,
	/// including inactive children, and writes the reason into the first text of the
	/// UpgradeBridgePanel. When canBuy is true, the material is set back to null and the panel is
	/// hidden.
	/// </summary>
	private static void SetButtonCanBuy(TitanButton button, bool canBuy, string reason = "") {
		button.transform.Find("CostContainer").gameObject.SetActive(canBuy);
		button.SetInteractable(canBuy);

		Image[] allImages = button.GetComponentsInChildren<Image>(true);
		foreach(var image in allImages) {
			image.material = canBuy ? null : BuildUi.Instance.uiGrayscaleMaterial;
		}

		GameObject bridgeWarningPanel = button.transform.Find("UpgradeBridgePanel").gameObject;
		bridgeWarningPanel.SetActive(!canBuy);
		if (!canBuy)
			bridgeWarningPanel.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = reason;
	}

	/// <summary>
	/// Colours the cost label with notEnoughResourcesColor if either currency exceeds the player's
	/// balance, and white otherwise.
	/// </summary>
	private static void SetButtonCostColor(Transform button, CurrencyBag cost) {
		TextMeshProUGUI costLabel = button.Find("CostContainer/CostLabel").GetComponent<TextMeshProUGUI>();

		if ((cost.gems > PlayerDataManager.Instance.Premium)
			|| (cost.coins > PlayerDataManager.Instance.Coins))
			costLabel.color = Properties.instance.notEnoughResourcesColor;
		else
			costLabel.color = Color.white;
	}

	/// <summary>
	/// A null callback leaves any previously stored callback in place. The scene is recorded so the
	/// callback can be skipped after a scene change. SetTab must run before Open, because Open
	/// dispatches on lastTab and each tab method returns early unless its toggle is on.
	/// </summary>
	public void OpenTab(ShopTab tab, string origin, UnityEngine.Events.UnityAction callbackOnFinish = null) {
		if (callbackOnFinish != null) {
			callbackOnPurchaseFinish = callbackOnFinish;
			sceneWhenCallbackWasSet = SceneController.Instance.CurrentScene;
		}

		if (!gameObject.activeSelf)
			CommonUi.Instance.SwitchOverlay(gameObject);
		
		SetTab(tab);
		Open(origin);
		// Any scene other than the base, starmap or expedition counts as outposting, and the crew
		// toggle is hidden there.
		bool outposting = SceneController.Instance.CurrentScene != Scene.BASE && SceneController.Instance.CurrentScene != Scene.STARMAP && SceneController.Instance.CurrentScene != Scene.EXPEDITION;
		constructionTab.SetActive(false);
		crewToggle.gameObject.SetActive(!outposting);
	}

	/// <summary>
	/// Dispatches on lastTab, which is always DEFAULT after Init until SetTab picks a real tab.
	/// </summary>
	private void Open(string origin) {
		switch (lastTab)
		{
		case ShopTab.GEMS:
			OpenGems(origin);
			break;
		case ShopTab.CREW:
			OpenCrew();
			break;
		case ShopTab.OFFERS:
			OpenOffers();
			break;
		default:
			throw new TitanException("Unknown shop tab " + lastTab, TitanErrorCode.UNKNOWN);
		}
	}

	/// <summary>
	/// Returns without changes unless the gem toggle is on. Buttons are still built when billing is
	/// unavailable: their prices come out empty and a click shows the billing message.
	/// </summary>
	private void OpenGems(string origin) {
		if (!gemToggle.isOn)
		{
			return;
		}
		ResourcesPanel.Instance.ShowGemMeter();

		// GemShopOpen is reported only when the offers container was not showing, so moving over
		// from the offers tab is not logged as a new shop open.
		if (!buttonContainerOffers.gameObject.activeSelf)
		  Analytics.GemShopOpen();

		buttonContainerGems.gameObject.SetActive(true);
		buttonContainerCrew.gameObject.SetActive(false);
		buttonContainerOffers.gameObject.SetActive(false);
		SetTab (ShopTab.GEMS);

		if (!IapController.Instance.PurchasingAvailable)
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("PremiumShop_BillingNotAvailable"));
		}

		int standardPackageIndex = 0;
		foreach (GameSettings.StandardPack standardPack in GameSettingsManager.Instance.GameSettings.store.standardPacks)
		{
			InAppPurchase iap = PlayerDataManager.Instance.GetIAP (standardPack.titanId);

			GameObject buttonGo;
			// Grows the pool only when there are more packs than pooled buttons, so one button is
			// created per pack index the first time that index appears.
			if (standardPackageIndex >= premiumPackageButtons.Count) {
				buttonGo = Instantiate(premiumPackageButtonPrefab);
				buttonGo.transform.SetParent(buttonContainerGems, false);
				premiumPackageButtons.Add(buttonGo);
			} else {
				buttonGo = premiumPackageButtons[standardPackageIndex];
			}

			UpdatePremiumPackageButton(standardPack, buttonGo, standardPackageIndex, iap);
			standardPackageIndex++;
		}

		standardPackageIndex = 0;
		// One button per loyalty card key; the pool is grown here, and the next lookup reads from
		// it for both new and reused buttons.
		if (GameSettingsManager.Instance.GameSettings.loyaltyCardSettings != null && GameSettingsManager.Instance.GameSettings.loyaltyCardSettings.Count > 0){
			foreach (string id in GameSettingsManager.Instance.GameSettings.loyaltyCardSettings.Keys)
			{
				InAppPurchase iap = PlayerDataManager.Instance.GetIAP (id);
				
				GameSettings.LoyaltyCardParameter p = GameSettingsManager.Instance.GameSettings.loyaltyCardSettings[id];

				TitanButton button;
				if (standardPackageIndex >= loyaltyCardButtons.Count) {
					button = Instantiate(loyaltyCardButtonPrefab).GetComponent<TitanButton>();
					button.transform.SetParent(buttonContainerGems, false);
					loyaltyCardButtons.Add(button);
				}

				TitanButton btn = loyaltyCardButtons[standardPackageIndex];
				btn.transform.Find("Description").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("LoyaltyCard_PremiumButton_Description"), p.dailyReward.currencyBag.gems, p.durationInDays, p.instantReward.currencyBag.gems);
				btn.transform.Find("PackageName").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("LoyaltyCard_PremiumButton_Name_"+id);
				// While any card is active, every card button is disabled and moved to the end of
				// the list. The active card shows the days it has left, and the others say another
				// card is active.
				if (PlayerDataManager.Instance.CurrentLoyaltyCard != null) {
					btn.SetInteractable(false);
					if (PlayerDataManager.Instance.CurrentLoyaltyCard.titanId == id) {
						// Truncates the remaining days and adds one: 2.5 days left gives (int)2.5
						// + 1 = 3.
						int days = (int)PlayerDataManager.Instance.CurrentLoyaltyCard.loyaltyCardEnd.Subtract(TitanTime.TitanUtcNow()).TotalDays + 1;
						btn.transform.Find("Price").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("LoyaltyCard_PremiumButton_DaysRemaining"), days);
					} else {
						btn.transform.Find("Price").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("LoyaltyCard_PremiumButton_OtherCardAlreadyActive");
					}
					btn.transform.SetAsLastSibling();
				} else {
					btn.onClick.RemoveAllListeners();
					btn.SetInteractable(true);
					btn.transform.Find("Price").GetComponent<TextMeshProUGUI>().text = iap == null ? string.Empty : iap.price;
					// A local copy gives each listener its own card id.
					string titanId = id;
					btn.onClick.AddListener(() => { LoyaltyCardInfoWindow.Instance.Show(titanId, true, false); });
					btn.transform.SetAsFirstSibling();
				}
				standardPackageIndex++;
			}
		}
		// Reported with an empty offer name when the player has no personal special offer.
		string specialOfferName = PlayerDataManager.Instance.SpecialOffer == null ? string.Empty : PlayerDataManager.Instance.SpecialOffer.titanId;
		Analytics.EventShopFunnel("Shop_IAP", "open_shop", origin, 0, specialOfferName);
	}

	/// <summary>
	/// Returns unless the offers toggle is on. The button fill is left to a coroutine because the
	/// offer data may still be loading.
	/// </summary>
	public void OpenOffers() {
		if (!offersToggle.isOn)
		{
			return;
		}
		ResourcesPanel.Instance.ShowGemMeter();

		buttonContainerGems.gameObject.SetActive(false);
		buttonContainerCrew.gameObject.SetActive(false);
		buttonContainerOffers.gameObject.SetActive(true);
		SetTab (ShopTab.OFFERS);

		if (!IapController.Instance.PurchasingAvailable)
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("PremiumShop_BillingNotAvailable"));
		}
		SceneController.Instance.StartCoroutine (updateOfferButtonsAfterLoadingOfferData ());
	}

	private IEnumerator updateOfferButtonsAfterLoadingOfferData() {
		// Set only if the loop had to poll, so the wheel is switched off only when this coroutine
		// switched it on. The loop checks every 0.1 s; if specialOffers is still null afterwards,
		// because the sync failed or never started, the buttons are left as they were.
		bool waitingForSpecialOfferLoading = false;
		// specialOffers stays null until a sync succeeds, so the loading wheel spins while a sync runs.
		while (specialOffers == null && syncingSpecialOffers) {
			waitingForSpecialOfferLoading = true;
			CommonUi.Instance.ToggleServerRequestLoadingWheel (true);
			yield return new WaitForSeconds(0.1f);
		}
		if (waitingForSpecialOfferLoading) {
			CommonUi.Instance.ToggleServerRequestLoadingWheel (false);
		}
		if (specialOffers == null) {
			yield break;
		}
		updateOfferButtons ();
	}

	/// <summary>
	/// Lists the player's personal offer first, then the server offers, and gives each one the
	/// pooled button at the same index.
	/// </summary>
	private void updateOfferButtons() {
		List<SpecialOffer> availableOffers = new List<SpecialOffer> ();
		if (PlayerDataManager.Instance.SpecialOffer != null)
		{
			availableOffers.Add(PlayerDataManager.Instance.SpecialOffer);
		}
		availableOffers.AddRange(specialOffers);
		specialOfferTimers = new Dictionary<TextMeshProUGUI, SpecialOffer>();

		int offerIndex = 0;
		for(; offerIndex < availableOffers.Count; offerIndex++)
		{
			var specialOffer = availableOffers[offerIndex];
			// An offer expires at its UTC start plus its duration in seconds; one starting at
			// 10:00 with a duration of 3600 expires after 11:00. An expired offer still uses up
			// its index, and its pooled button, if any, is hidden.
			if(specialOffer.startDate.ToUniversalTime().AddSeconds(specialOffer.duration) < TitanTime.TitanUtcNow()) {
				// offer expired
				if (offerIndex < offerButtons.Count)
					offerButtons[offerIndex].SetActive(false);
				continue;
			}

			Transform buttonTransform;
			if(offerIndex >= offerButtons.Count)
			{
				buttonTransform = Instantiate(offerButtonPrefab).transform;
				buttonTransform.SetParent(buttonContainerOffers, false);
				offerButtons.Add(buttonTransform.gameObject);
			}
			else
			{
				buttonTransform = offerButtons[offerIndex].transform;
			}
			buttonTransform.gameObject.SetActive(true);

			InAppPurchase iap = PlayerDataManager.Instance.GetIAP(specialOffer.titanId);

			// The custom sprites go only on button 0 and only when that slot is the personal
			// offer; a null override falls back to the prefab's sprite.
			buttonTransform.GetComponent<Image>().overrideSprite = offerIndex == 0 && PlayerDataManager.Instance.SpecialOffer != null ? currentSpecialOfferButtonBackground : null;
			// A non-empty banner key shows the banner and the Title label; otherwise only
			// TitleWithoutBanner is shown.
			var showBanner = !String.IsNullOrEmpty(specialOffer.bannerLocalizationKey);
			buttonTransform.Find("Banner").GetComponent<Image>().overrideSprite = offerIndex == 0 && PlayerDataManager.Instance.SpecialOffer != null ? currentSpecialOfferButtonBonusBanner : null;
			buttonTransform.Find("Banner").gameObject.SetActive(showBanner);
			buttonTransform.Find("Banner/Text").GetComponent<TextMeshProUGUI>().text =
				!showBanner ? string.Empty : LocalizationController.instance.Localize(specialOffer.bannerLocalizationKey);
			buttonTransform.Find("Title").GetComponent<TextMeshProUGUI>().text =
				specialOffer.GetLocalizedTitle();
			buttonTransform.Find("Title").gameObject.SetActive(showBanner);
			buttonTransform.Find("TitleWithoutBanner").GetComponent<TextMeshProUGUI>().text =
				specialOffer.GetLocalizedTitle();
			buttonTransform.Find("TitleWithoutBanner").gameObject.SetActive(!showBanner);
			buttonTransform.Find("Price").GetComponent<TextMeshProUGUI>().text = iap == null ? string.Empty : iap.price;

			// Visual section
			Image offerVisual = buttonTransform.Find("Visual").GetComponent<Image>();
			// GetLargeImage also returns the scale that the visual must use.
			Vector3 imageBaseScale;
			offerVisual.sprite = specialOffer.GetLargeImage(out imageBaseScale);
			offerVisual.transform.localScale = imageBaseScale;

			// Timer section
			buttonTransform.Find("Timer").gameObject.SetActive(specialOffer.displayTimer);
			// Only offers that show a timer are registered, so TriggerAtInterval updates only
			// those labels.
			if (specialOffer.displayTimer) {
				specialOfferTimers.Add(buttonTransform.Find("Timer/Text").GetComponent<TextMeshProUGUI>(), specialOffer);
			} else {
				buttonTransform.Find("Timer").gameObject.SetActive(false);
			}

			// Discount section
			int discount = 0;
			// Pack and material offers show the saving as a share of their original worth,
			// truncated: a factor of 2 gives 100 - 50 = 50, and a factor of 3 gives 66.67,
			// truncated to 66. Other categories show 0%.
			if (specialOffer.offerCategory == OfferCategory.MATERIAL || specialOffer.offerCategory == OfferCategory.PACK_SMALL || specialOffer.offerCategory == OfferCategory.PACK_LARGE ) {
				discount = (int)(100f - 100f/specialOffer.originalWorthFactor);
			}
			// Discount offers show the largest multiplier as a bonus: 1.25 gives (int)(100 * 0.25)
			// = 25, labelled with the bonus text instead of "off".
			if (specialOffer.offerCategory == OfferCategory.DISCOUNT) {
				float mostDiscounted = 0f;
		        foreach(var discountEntry in specialOffer.discounts.Values) {
					float discountFloat = discountEntry;
					if (discountFloat > mostDiscounted) mostDiscounted = discountFloat;
				}
				discount = (int)(100*(mostDiscounted-1));
			}
			buttonTransform.Find("Discount/Percentage").GetComponent<TextMeshProUGUI>().text = discount + "%";
			buttonTransform.Find("Discount/Text").GetComponent<TextMeshProUGUI>().text =
				specialOffer.offerCategory == OfferCategory.DISCOUNT
					? LocalizationController.instance.Localize("Expedition_Bonus") : LocalizationController.instance.Localize("SpecialOffer_Off");

			TitanButton button = buttonTransform.GetComponent<TitanButton>();
			button.onClick.RemoveAllListeners();
			// Sets browsingSpecialOffers before switching overlays, so OnDisable, if it runs
			// during the switch, keeps the pending purchase callback.
			button.onClick.AddListener(() => {
				browsingSpecialOffers = true;
				SpecialOfferWindow.Instance.UpdateUI(specialOffer);
				CommonUi.Instance.SwitchOverlay(SpecialOfferWindow.Instance.gameObject);
			});
		}
		// offerIndex now equals the offer count, so any pooled buttons left over from a longer
		// earlier list are hidden.
		for (int i = offerIndex; i < offerButtons.Count; i++)
		{
			offerButtons[i].gameObject.SetActive(false);
		}
		// Called directly so the timer labels are filled immediately instead of waiting for the
		// next tick.
		TriggerAtInterval ();
	}

	/// <summary>
	/// Returns unless the crew toggle is on. The builder button is created once and refilled on
	/// every open, while ship skin buttons are created only on the first open.
	/// </summary>
	private void OpenCrew() {
		if (!crewToggle.isOn)
		{
			return;
		}
		ResourcesPanel.Instance.CloseGemMeter();

		buttonContainerCrew.gameObject.SetActive(true);
		buttonContainerOffers.gameObject.SetActive(false);
		buttonContainerGems.gameObject.SetActive(false);
		SetTab (ShopTab.CREW);
		string outpostLockedError = string.Empty;

		if (buildBuilderButton == null) {
			buildBuilderButton = Instantiate(crewButtonPrefab).GetComponent<TitanButton>();
			buildBuilderButton.transform.SetParent(buttonContainerCrew, false);
		}
		buildBuilderButton.gameObject.SetActive(true);
		UpdateBuilderButton(buildBuilderButton.gameObject);
		// builderCost is indexed by the number of builders owned. With costs [100, 200] and 1
		// builder, the price is 200; with 2 builders the button is locked with the max-built
		// message.
		bool builderButtonAvailable = PlayerDataManager.Instance.BuilderCount < GameSettingsManager.Instance.GameSettings.builderCost.Length;
		outpostLockedError = string.Empty;
		if (builderButtonAvailable) {
			SetButtonPrices(buildBuilderButton.transform, new CurrencyBag {gems = GameSettingsManager.Instance.GameSettings.builderCost[PlayerDataManager.Instance.BuilderCount] });
			SetButtonCostColor(buildBuilderButton.transform, new CurrencyBag {gems = GameSettingsManager.Instance.GameSettings.builderCost[PlayerDataManager.Instance.BuilderCount] });
		} else {
			outpostLockedError = LocalizationController.instance.Localize("BuildMenu_MaxAmountBuilt");
		}
		SetButtonCanBuy(buildBuilderButton, builderButtonAvailable, outpostLockedError);

		// populate ship skins once.
		if (availableShipSkins == null) {
			// Captured only once, so later changes to the player's skins reach this set only
			// through SkinPurchased.
			availableShipSkins = PlayerDataManager.Instance.ShipSkins == null ? new HashSet<string>() : new HashSet<string>(PlayerDataManager.Instance.ShipSkins);
		}
		if (shipSkinsButtons == null) {
			// Calls GetShipSkinButton with -1 first, so the default skin lands at list index 0 and
			// skin k at index k+1. Reopening the tab only refreshes textures.
			shipSkinsButtons = new List<TitanButton>(9);
			//add default skin first
			for (int i = -1; i < 9 ; i++) {
				var skinButton = GetShipSkinButton(i);
				skinButton.SetParent(buttonContainerCrew, false);
			}
		} else {
			RefreshShipIcons();
		}
	}

	/// <summary>
	/// Uses the same icon mapping as creation: button i gets icon i-1, and the default button gets
	/// icon 9.
	/// </summary>
	void RefreshShipIcons() {
		for (int i = 1; i < shipSkinsButtons.Count; i++) {
			shipSkinsButtons[i].transform.Find("Visual").GetComponent<RawImage>().texture =
				ShipIconRenderer.Instance.GetShipIconWithIndex(i - 1);
		}

		shipSkinsButtons[0].transform.Find("Visual").GetComponent<RawImage>().texture =
			ShipIconRenderer.Instance.GetShipIconWithIndex(9);
	}

	/// <summary>
	/// Adds the new button to shipSkinsButtons, so the order of calls sets its list index. Index -1
	/// is the default skin, which is always available. Other indices use the cost from settings and
	/// ownership from availableShipSkins.
	/// </summary>
	Transform GetShipSkinButton(int index) {
		var template = Instantiate(shipSkinButton);
		TitanButton button = template.GetComponent<TitanButton>();
		shipSkinsButtons.Add(button);
		// Read once per button, so the labels reflect the skin in use when the button was built.
		string currentSkin = SceneController.Instance.PlayerShip.GetCurrentSkinName();

		if (index == -1) //default skin
		{
			//set UI stuff
			template.transform.Find("Visual").GetComponent<RawImage>().texture = ShipIconRenderer.Instance.GetShipIconWithIndex(9);
			template.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(string.Format("default"));
			template.transform.Find("Description").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(string.Format("Skin_description_default"));

			// is activated
			if (currentSkin == "default") {
				SetShipSkinLabel(template.transform, true, true);
			} else {
				SetShipSkinLabel(template.transform, true, false);
			}
			// add onclick
			button.onClick.RemoveAllListeners();
			// Resets the ship, stores "default" as the chosen skin, and relabels every skin
			// button.
			button.onClick.AddListener(() =>
			{
				SceneController.Instance.PlayerShip.ResetShipSkin();
				PlayerDataManager.Instance.SetShipSkin("default");
				RefreshShipButtons();
			});
		}
		else
		{
			int cost = GameSettingsManager.Instance.GetSkinCostbyId(ShipSkin.GetSkinNameByIndex(index));
			// Captured by the click listener below, so a skin bought later needs the listener
			// replaced, which SkinPurchased does.
			bool available = availableShipSkins.Contains(ShipSkin.GetSkinNameByIndex(index));

			if (ShipSkin.GetSkinNameByIndex(index) == currentSkin) {
				SetShipSkinLabel(template.transform, available, true, cost);
			} else {
				SetShipSkinLabel(template.transform, available, false, cost);
			}

			template.transform.Find("Visual").GetComponent<RawImage>().texture = ShipIconRenderer.Instance.GetShipIconWithIndex(index);
			template.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = string.Format("{0}", LocalizationController.instance.Localize(ShipSkin.GetSkinNameByIndex(index)));
			template.transform.Find("Description").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(string.Format("Skin_description_{0}", ShipSkin.GetSkinNameByIndex(index)));

			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(() =>
			{
				if (available)
				{
					SceneController.Instance.PlayerShip.SetShipSkin (GameSettingsManager.Instance.GameSettings.offeredShipSkins[index].shipSkinID);
					PlayerDataManager.Instance.SetShipSkin (GameSettingsManager.Instance.GameSettings.offeredShipSkins[index].shipSkinID);
					RefreshShipButtons ();
				}
				else
				{
					// The confirm panel reports back through BuyShipSkinListener, which carries
					// this skin name and this button.
					BuildUi.Instance.ShowConfirmPremiumPanel(
						LocalizationController.instance.Localize("Purchase_skin_title"),
						string.Format(LocalizationController.instance.Localize("Purchase_skin_confirmation"), LocalizationController.instance.Localize(ShipSkin.GetSkinNameByIndex(index))) ,
						cost, null, new BuyShipSkinListener(this, ShipSkin.GetSkinNameByIndex(index), button), CurrencySink.PURCHASE_SKIN);
				}
			});

		}

		return template.transform;
	}

	/// <summary>
	/// An owned skin shows "Active" with its highlight image, or "Available" without it. An unowned
	/// skin shows only its cost, and the activated flag is ignored.
	/// </summary>
	void SetShipSkinLabel(Transform shipButton, bool available, bool activated, int cost = 0) {
		if(available){
			shipButton.transform.Find("IsActive").gameObject.SetActive(true);
			shipButton.transform.Find("CostContainer").gameObject.SetActive(false);
			shipButton.transform.Find("IsActive/Label").GetComponent<TextMeshProUGUI>().text = activated ? LocalizationController.instance.Localize("Active") : LocalizationController.instance.Localize("Available");
			shipButton.transform.Find("IsActive/Background/Image").gameObject.SetActive(activated);
		} else {
			shipButton.transform.Find("CostContainer").gameObject.SetActive(true);
			shipButton.transform.Find("CostContainer/CostLabel").GetComponent<TextMeshProUGUI>().text = cost.ToString();
			shipButton.transform.Find("IsActive").gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Only relabels the buttons; textures stay unchanged. When the current skin is not the
	/// default, the first two index entries give a flat skin index: {2, 1} gives 2 * 3 + 1 = 7,
	/// which marks list button 8 as active.
	/// </summary>
	void RefreshShipButtons() {
		int[] activatedIndexes = ShipSkin.GetSkinIndicesbyName(SceneController.Instance.PlayerShip.GetCurrentSkinName());

		if (SceneController.Instance.PlayerShip.GetCurrentSkinName() == "default") {
			SetShipSkinLabel(shipSkinsButtons[0].transform, true, true);

			for (int i = 1; i < shipSkinsButtons.Count; i++) {
				int cost = GameSettingsManager.Instance.GetSkinCostbyId(ShipSkin.GetSkinNameByIndex(i-1));
				SetShipSkinLabel(shipSkinsButtons[i].transform, availableShipSkins.Contains(ShipSkin.GetSkinNameByIndex(i-1)), false, cost);
			}
		} else {
			SetShipSkinLabel(shipSkinsButtons[0].transform, true, false);
			var activatedIndex = activatedIndexes[0] * 3 + activatedIndexes[1];

			for (int i = 1; i < shipSkinsButtons.Count; i++) {
				int cost = GameSettingsManager.Instance.GetSkinCostbyId(ShipSkin.GetSkinNameByIndex(i - 1));
				bool available = availableShipSkins.Contains(ShipSkin.GetSkinNameByIndex(i - 1));
				if (activatedIndex == i-1) {
					SetShipSkinLabel(shipSkinsButtons[i].transform, available, true, cost);
				} else {
					SetShipSkinLabel(shipSkinsButtons[i].transform, available, false, cost);
				}
			}
		}
	}

	/// <summary>
	/// Stored by OpenTab together with the scene it was set in.
	/// </summary>
	private UnityEngine.Events.UnityAction callbackOnPurchaseFinish = null;
	private Scene sceneWhenCallbackWasSet;

	/// <summary>
	/// Runs the callback only if the scene has not changed, and clears it in every case, so it
	/// fires at most once.
	/// </summary>
	public void PurchaseCompleted() {
		if (callbackOnPurchaseFinish != null && SceneController.Instance.CurrentScene == sceneWhenCallbackWasSet) {
			callbackOnPurchaseFinish ();
		}
		callbackOnPurchaseFinish = null;
	}

	/// <summary>
	/// True while a special offer window opened from this menu is showing; SetTab clears it.
	/// </summary>
	bool browsingSpecialOffers = false;
	/// <summary>
	/// Always closes the gem meter. The callback fires only when the shop closes in the same scene
	/// with no monetization or IAP flow running, the gem meter details closed, and no special offer
	/// being browsed. Otherwise it waits for PurchaseCompleted or a later disable.
	/// </summary>
	internal void OnDisable(){
		if (ResourcesPanel.Instance != null) {
			ResourcesPanel.Instance.CloseGemMeter ();
		}
		if (callbackOnPurchaseFinish != null && SceneController.Instance.CurrentScene == sceneWhenCallbackWasSet && !MonetizationManager.Instance.InProgress && !IapController.Instance.PurchaseInProgress && !GemMeterInfoPopup.Instance.gemMeterDetailsOpen && !browsingSpecialOffers) {
			Debug.Log ("premium shop callback");
			callbackOnPurchaseFinish ();
			callbackOnPurchaseFinish = null;
		}
	}

	/// <summary>
	/// A confirmed payment buys the builder; a cancel reopens the shop, which BuyBuilderClicked had
	/// hidden.
	/// </summary>
	private class BuyBuilderWithPremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener {

		private readonly PremiumShopMenu parent;

		public BuyBuilderWithPremiumListener(PremiumShopMenu parent) {
			this.parent = parent;
		}

		public void PremiumPaymentConfirmed(CurrencyBag cost) {
			parent.ConfirmBuilderBought();
		}

		public void PremiumPaymentCancelled() {
			CommonUi.Instance.SwitchOverlay( parent.gameObject);
		}
	}

	/// <summary>
	/// Carries the skin name and its button, so a confirmed purchase can rewire that exact button.
	/// </summary>
	private class BuyShipSkinListener : ConfirmPremiumPanel.IConfirmPremiumListener {

		private readonly PremiumShopMenu parent;

		private readonly string skinId;

		private readonly TitanButton button;

		public BuyShipSkinListener(PremiumShopMenu parent, string skinId, TitanButton button)
		{
			this.parent = parent;
			this.skinId = skinId;
			this.button = button;
		}

		public void PremiumPaymentCancelled()
		{
			CommonUi.Instance.SwitchOverlay(parent.gameObject);
		}

		public void PremiumPaymentConfirmed(CurrencyBag premiumCost)
		{
			parent.SkinPurchased(skinId, button);
		}
	}

	/// <summary>
	/// The cost is indexed by the current builder count, which stays in range only because OpenCrew
	/// disables the button once every listed builder is bought. The menu is hidden after the
	/// confirm panel is shown.
	/// </summary>
	public void BuyBuilderClicked () {
		CurrencyBag cost = new CurrencyBag { gems = GameSettingsManager.Instance.GameSettings.builderCost[PlayerDataManager.Instance.BuilderCount] };
		BuildUi.Instance.ShowConfirmPremiumPanel(
			LocalizationController.instance.Localize("ConfirmPremium_BuyBuilderTitle"),
			LocalizationController.instance.Localize("ConfirmPremium_BuyBuilderMessage"),
			cost.gems, null, new BuyBuilderWithPremiumListener(this), CurrencySink.PURCHASE_BUILDER);
		gameObject.SetActive(false);
	}

	/// <summary>
	/// A null IAP shows the billing message and buys nothing. When the current discount offer
	/// covers this pack, the purchase uses the offer's titanId together with the pack's iapId;
	/// otherwise it uses the pack's titanId and a null iap id. The offer name is logged whenever a
	/// discount offer exists, even one that does not cover this pack.
	/// </summary>
	public static void PremiumPackageClicked (GameSettings.StandardPack package, InAppPurchase iap) {
		if (iap == null)
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("PremiumShop_BillingNotAvailable"));
			return;
		}

		string specialOfferName = string.Empty;
		string offerIapIdToUse = null;
		string titanIdToUse = package.titanId;
		SpecialOffer currentDiscountOffer = PlayerDataManager.Instance.GetCurrentDiscountOffer();
		if (currentDiscountOffer != null)
		{
			specialOfferName = currentDiscountOffer.titanId;
			if (currentDiscountOffer.discounts.ContainsKey(package.titanId))
			{
				offerIapIdToUse = iap.iapId;
				titanIdToUse = currentDiscountOffer.titanId;
			}
		}

		Analytics.EventShopFunnel("Shop_IAP","select_pack", iap.iapId, iap.priceInMinorUnits, specialOfferName);
		IapController.Instance.Purchase (titanIdToUse, offerIapIdToUse);
		Analytics.GemPackSelected (package);
	}

	public void ConstructionClicked () {
		BuildMenu.Instance.Open();
	}

	void ConfirmBuilderBought() {
		PlayerDataManager.Instance.BuyBuilder();
	}

	/// <summary>
	/// Does nothing when BuySkin returns false. Otherwise it records the skin as owned, applies it,
	/// and replaces the button's purchase listener with one that only applies the skin.
	/// </summary>
	public void SkinPurchased(string skinId, TitanButton button) {
		if (!PlayerDataManager.Instance.BuySkin(skinId)) return;
		availableShipSkins.Add(skinId);
		SceneController.Instance.PlayerShip.SetShipSkin(skinId);
		PlayerDataManager.Instance.SetShipSkin(skinId);
		button.onClick.RemoveAllListeners();
		button.onClick.AddListener(() =>
		{
			SceneController.Instance.PlayerShip.SetShipSkin(skinId);
			PlayerDataManager.Instance.SetShipSkin(skinId);
			RefreshShipButtons();
		});
		RefreshShipButtons();
	}

	/// <summary>
	/// Works only on the offers tab after the buttons have been built. Seconds left are the start
	/// plus the duration minus now, so 90.4 s rounds to 90. A negative value restarts the rebuild,
	/// which hides the expired offer.
	/// </summary>
	public override void TriggerAtInterval()
	{
		if (lastTab == ShopTab.OFFERS && specialOfferTimers != null) {
			foreach (var text in specialOfferTimers.Keys) {
				var currentOffer = specialOfferTimers [text];
				double secondsLeft = (currentOffer.startDate.ToUniversalTime () + TimeSpan.FromSeconds (currentOffer.duration) - TitanTime.TitanUtcNow ()).TotalSeconds;
				text.text = String.Format (LocalizationController.instance.Localize ("SpecialOffer_TimeLeft"), Utils.FormatAsDurationDynamic (Mathf.RoundToInt ((float)secondsLeft)));
				if (secondsLeft < 0) {
					StartCoroutine(updateOfferButtonsAfterLoadingOfferData());
				}
			}
		}
	}
}
