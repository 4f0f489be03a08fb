/*
 * Runs the alliance donation popup, which offers a coin, premium-currency or real-money donation.
 * It has a normal layout and, when opened for a boost, a large layout that offers only the premium
 * and money options. Open picks the layout and records the boost type, then UpdateWindow fills in
 * labels, costs and the coin cooldown from the alliance center room's upgrade values at its
 * current level. The click handlers charge the player locally, update the cached alliance treasury
 * and the player's donation totals, and start coroutines on SceneController that send the request
 * to the server. Premium confirmations come back through this class's IConfirmPremiumListener
 * methods, a nested listener, or a callback method.
 */
using System.Collections;
using Assets.Scripts.Utility;
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The class implements IConfirmPremiumListener so that the missing-coins path in
/// CoinDonationClicked can hand the outcome of the premium panel back here. IPointerDownHandler
/// lets a press on this object close the window.
/// </summary>
public class DonationWindow : MonoBehaviour, IPointerDownHandler, ConfirmPremiumPanel.IConfirmPremiumListener
{
	/// <summary>
	/// Instance is assigned in Init rather than in a Unity lifecycle method, so it stays null until
	/// Init has run.
	/// </summary>
	public static DonationWindow Instance;
	/// <summary>
	/// These two layout roots are toggled by Open, so that exactly one of them is active after each
	/// Open call.
	/// </summary>
	private GameObject NormalWindowSize;
	private GameObject LargeWindowSize;
	private AllianceData Alliance;
	/// <summary>
	/// This is set only when Open receives a boost type, and otherwise keeps its previous value.
	/// The boost money purchase id, the boost activation URL and BoostsWindow.addBoost all read it.
	/// </summary>
	private RoomType currentBoostType;

	/// <summary>
	/// Init must run before Open, because Open dereferences both layout fields. Hiding the large
	/// layout here makes the normal layout the starting state.
	/// </summary>
	public void Init()
	{
		Instance = this;

		NormalWindowSize = transform.Find("Content/NormalWindowSize").gameObject;
		LargeWindowSize = transform.Find("Content/LargeWindowSize").gameObject;

		LargeWindowSize.SetActive(false);
	}

	/// <summary>
	/// Each handler and coroutine calls this with no arguments, which refreshes only the normal
	/// layout, even while the boost layout is showing. Only Open passes allianceBoost as true.
	/// </summary>
	public void UpdateWindow(bool allianceBoost = false, string boostDescription = null)
	{
		// This takes the first alliance center room on the player's ship, and the indexing throws
		// if there is none. Every handler repeats this lookup, so the amounts always follow the
		// room's current upgrade level.
		var allianceCenter = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data;
		var allianceUpgradeValues =
			RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.AllianceCenterRoomUpgradeValue>(RoomType.ALLIANCE_CENTER, allianceCenter.upgradeLevel);
		var donationAmountCoins = allianceUpgradeValues.donationAmountCoins;
		var donationAmountGems = allianceUpgradeValues.donationAmountGems;
		var donationAmountPurchase = allianceUpgradeValues.donationAmountPurchase;
		// The premium price is derived from the gem donation amount, not stored.
		// GemDonationClicked and GemDonationForBoostClicked charge this same converted value.
		var itemCostInPremium = GameSettingsManager.Instance.ConvertResourcesToPremium(allianceUpgradeValues.donationAmountGems);
		// Only the chosen layout's children are written; the labels in the other layout keep
		// whatever they last showed.
		if (!allianceBoost)
		{
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonCoins/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance
				.Localize("DonationWindow_DonationCoinType");
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonGems/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance
				.Localize("DonationWindow_DonationGemType");
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonMoney/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController
				.instance.Localize("DonationWindow_DonationGemType");

			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonCoins/Description").GetComponent<TextMeshProUGUI>().text =
				string.Format(LocalizationController.instance.Localize("DonationWindow_DonatateButtonDescription"), donationAmountCoins);
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonGems/Description").GetComponent<TextMeshProUGUI>().text =
				string.Format(LocalizationController.instance.Localize("DonationWindow_DonatateButtonDescription"), donationAmountGems);
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonMoney/Description").GetComponent<TextMeshProUGUI>().text =
				string.Format(LocalizationController.instance.Localize("DonationWindow_DonatateButtonDescription"), donationAmountPurchase);

			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonCoins/CostContainer/CoinButton/CostLabel").GetComponent<TextMeshProUGUI>().text =
				donationAmountCoins.ToString();
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonGems/CostContainer/PremiumButton/CostLabel")
				.GetComponent<TextMeshProUGUI>().text = itemCostInPremium.ToString();

			// The money button is hidden when there is no current donation IAP, and its price
			// label is emptied so no stale price remains.
			var iap = PlayerDataManager.Instance.GetCurrentAllianceDonationIAP();
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonMoney").gameObject.SetActive(iap != null);
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonMoney/Price").GetComponent<TextMeshProUGUI>().text = iap == null ? string.Empty : iap.price;

			var coinDonationButton = transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonCoins").GetComponent<TitanButton>();

			// Remaining cooldown is the last donation time plus donationCooldown seconds, minus
			// now. For example, if the last donation was 600 seconds ago and donationCooldown is
			// 3600, timeToCooldown is 3000 seconds, so onCooldown is true.
			var cooldownEnd = PlayerDataManager.Instance.LatestAllianceDonation.AddSeconds(GameSettingsManager.Instance.GameSettings.allianceSettings.donationCooldown);
			var timeToCooldown = cooldownEnd.Subtract(TitanTime.TitanUtcNow());
			var onCooldown = timeToCooldown.TotalSeconds > 0;
			if (onCooldown)
			{
				// The int cast drops the fractional part, so 2999.7 remaining seconds is shown as
				// 2999.
				var timeToCooldownString = Utils.FormatAsDurationStatic((int) timeToCooldown.TotalSeconds);
				transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonCoins/Cooldown").GetComponent<TextMeshProUGUI>().text =
					string.Format(LocalizationController.instance.Localize("DonationWindow_CoolDownRemaining"), timeToCooldownString);
				coinDonationButton.SetInteractable(false);
			}
			else
			{
				// When the button is ready, the label shows the full cooldown length, which is the
				// wait the player will face after donating.
				var donationCooldown = GameSettingsManager.Instance.GameSettings.allianceSettings.donationCooldown;
				transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonCoins/Cooldown").GetComponent<TextMeshProUGUI>().text =
					string.Format(LocalizationController.instance.Localize("DonationWindow_CoolDown"), Utils.FormatAsDurationStatic(donationCooldown));
			}

			// Passing true includes inactive children, so hidden images are greyed too. A null
			// material returns each image to the default UI material.
			var coinDonationButtonImages = coinDonationButton.GetComponentsInChildren<UnityEngine.UI.Image>(true);
			for (var index = 0; index < coinDonationButtonImages.Length; index++)
			{
				var image = coinDonationButtonImages[index];
				image.material = onCooldown ? BuildUi.Instance.uiGrayscaleMaterial : null;
			}

			// In both branches, the final interactable state is set by this line.
			coinDonationButton.SetInteractable(!onCooldown);

			// Gem and money donations have no cooldown, so their labels are fixed text.
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonGems/Cooldown").GetComponent<TextMeshProUGUI>().text =
				LocalizationController.instance.Localize("DonationWindow_NoCoolDown");
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonMoney/Cooldown").GetComponent<TextMeshProUGUI>().text =
				LocalizationController.instance.Localize("DonationWindow_NoCoolDown");
		}
		else if (allianceBoost)
		{
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonGems/Title").GetComponent<TextMeshProUGUI>().text =
				LocalizationController.instance.Localize("DonationWindow_DonationGemType");
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonMoney/Title").GetComponent<TextMeshProUGUI>().text =
				LocalizationController.instance.Localize("DonationWindow_DonationGemType");
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonGems/Description").GetComponent<TextMeshProUGUI>().text =
				string.Format(LocalizationController.instance.Localize("DonationWindow_DonatateButtonDescription"), donationAmountGems);
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonMoney/Description").GetComponent<TextMeshProUGUI>().text =
				string.Format(LocalizationController.instance.Localize("DonationWindow_DonatateButtonDescription"), donationAmountPurchase);
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonGems/CostContainer/PremiumButton/CostLabel")
				.GetComponent<TextMeshProUGUI>().text = itemCostInPremium.ToString();

			var iap = PlayerDataManager.Instance.GetCurrentAllianceDonationIAP();
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonMoney").gameObject.SetActive(iap != null);
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonMoney/Price").GetComponent<TextMeshProUGUI>().text = iap == null ? string.Empty : iap.price;
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonGems/Cooldown").GetComponent<TextMeshProUGUI>().text =
				LocalizationController.instance.Localize("DonationWindow_NoCoolDown");
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonMoney/Cooldown").GetComponent<TextMeshProUGUI>().text =
				LocalizationController.instance.Localize("DonationWindow_NoCoolDown");
			transform.Find("Content/LargeWindowSize/Description").GetComponent<TextMeshProUGUI>().text = boostDescription;
		}
	}

	/// <summary>
	/// The checks run in order: cooldown first, then affordability, then payment. A player on
	/// cooldown therefore only sees the wait message, even if they are short of coins.
	/// </summary>
	public void CoinDonationClicked()
	{
		var allianceCenter = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data;
		var allianceUpgradeValues =
			RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.AllianceCenterRoomUpgradeValue>(RoomType.ALLIANCE_CENTER, allianceCenter.upgradeLevel);

		var cost = new CurrencyBag
		{
			coins = allianceUpgradeValues.donationAmountCoins
		};

		// This readiness check is made by PlayerDataManager, separately from the onCooldown value
		// that UpdateWindow computed for display.
		if (!PlayerDataManager.Instance.CoinDonationReady())
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("Alliance_WaitForCooldown"));
		}
		else if (!PlayerDataManager.Instance.CanPay(cost))
		{
			// no coins left
			gameObject.SetActive(false);
			// Both windows are hidden before the premium panel opens. Because this object is
			// passed as the listener, PremiumPaymentConfirmed or PremiumPaymentCancelled below
			// handles the result.
			AllianceWindow.Instance.gameObject.SetActive(false);
			BuildUi.Instance.ShowConfirmPremiumPanelMissingResources(cost, this, CurrencySink.ALLIANCE_DONATION);
		}
		else
		{
			// Coins are deducted locally before the server call. The coroutine runs on
			// SceneController because Unity stops coroutines owned by a deactivated object, and
			// this object is deactivated just below.
			PlayerDataManager.Instance.PayLocal(cost, CurrencySink.ALLIANCE_DONATION);
			SceneController.Instance.StartCoroutine(CoinDonationAlliance(false));

			gameObject.SetActive(false);
			AllianceWindow.Instance.UpdateWindow();
		}
	}

	public void GemDonationClicked()
	{
		var allianceCenter = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data;
		var allianceUpgradeValues =
			RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.AllianceCenterRoomUpgradeValue>(RoomType.ALLIANCE_CENTER, allianceCenter.upgradeLevel);
		// The gem donation amount becomes coinsAdded for the listener, so the treasury is credited
		// with this amount while the player is charged the converted premium price.
		var donationAmountGems = allianceUpgradeValues.donationAmountGems;
		var itemCostInPremium = GameSettingsManager.Instance.ConvertResourcesToPremium(allianceUpgradeValues.donationAmountGems);

		var cost = new CurrencyBag
		{
			gems = itemCostInPremium
		};

		Debug.Log("This is the gem value!!: " + allianceUpgradeValues.donationAmountGems);
		// Overlays are closed before the panel opens; both confirm and cancel later switch back to
		// the alliance window.
		CommonUi.Instance.CloseAllOverlays();
		BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_AllianceDonationTitle"),
			LocalizationController.instance.Localize("ConfirmPremium_AllianceDonationMessage"), cost.gems, null, new DonateWithPremiumListener(this, donationAmountGems), CurrencySink.ALLIANCE_DONATION);
	}

	public void GemDonationForBoostClicked()
	{
		var allianceCenter = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data;
		var allianceUpgradeValues =
			RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.AllianceCenterRoomUpgradeValue>(RoomType.ALLIANCE_CENTER, allianceCenter.upgradeLevel);
		
		var itemCostInPremium = GameSettingsManager.Instance.ConvertResourcesToPremium(allianceUpgradeValues.donationAmountGems);
		var cost = new CurrencyBag
		{
			gems = itemCostInPremium
		};

		// This uses the callback overload of the panel, so the result arrives in
		// GemDonationForBoostPremiumConfirmation instead of a listener object.
		BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_AllianceDonationTitle"),
			LocalizationController.instance.Localize("ConfirmPremium_AllianceDonationForBoostMessage"), cost, null, CurrencySink.ALLIANCE_DONATION, GemDonationForBoostPremiumConfirmation);

		UpdateWindow();
	}

	/// <summary>
	/// This runs when the premium panel closes. If success is false, nothing is charged or
	/// credited, but the boosts window is still shown again.
	/// </summary>
	private void GemDonationForBoostPremiumConfirmation(bool success, CurrencyBag premiumCost)
	{
		if (success)
		{
			// get Pricing based on the Room Level
			// Add all that Gold to the server Alliance Variable
			// set the Boost on the server Alliance Variable
			var allianceCenter = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data;
			var allianceUpgradeValues =
				RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.AllianceCenterRoomUpgradeValue>(RoomType.ALLIANCE_CENTER, allianceCenter.upgradeLevel);

			// The alliance level is used directly as the index into allianceProgression, so a
			// level with no matching entry throws here.
			var requiredTreasury = GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression[PlayerDataManager.Instance.Alliance.level].boostCost;

			PlayerDataManager.Instance.PayLocal(premiumCost, CurrencySink.ALLIANCE_DONATION);
			// The coroutine reads currentBoostType to build its URL, so that field must still hold
			// the boost chosen in Open.
			SceneController.Instance.StartCoroutine(GemDonationForBoostAlliance());

			// The treasury changes by the donation minus the boost cost. For example, a donation
			// of 500 and a boostCost of 800 lowers the treasury by 300, while the player's
			// donations total still rises by 500.
			PlayerDataManager.Instance.Alliance.treasury += allianceUpgradeValues.donationAmountGems - requiredTreasury;
			PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID).donations += allianceUpgradeValues.donationAmountGems;
			PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID).recentlyDonated = true;

			BoostsWindow.Instance.addBoost(currentBoostType);
			BoostsWindow.Instance.UpdateWindow();
		}
		CommonUi.Instance.SwitchOverlay(BoostsWindow.Instance.gameObject, true);
	}

	/// <summary>
	/// This is reached through DonateWithPremiumListener. The cost is the premium amount the panel
	/// confirmed, and the local treasury and donation changes are made before the server answers.
	/// </summary>
	private void ConfirmPremiumDonation(CurrencyBag cost, int coinsAdded)
	{
		PlayerDataManager.Instance.PayLocal(cost, CurrencySink.ALLIANCE_DONATION);
		SceneController.Instance.StartCoroutine(GemDonationAlliance());

		PlayerDataManager.Instance.Alliance.treasury += coinsAdded;
		PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID).donations += coinsAdded;
		PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID).recentlyDonated = true;

		AllianceWindow.Instance.UpdateWindow();

		// The notification is refreshed because the recentlyDonated flag just changed.
		AllianceButtons.Instance.UpdateAllianceNotification();
		CommonUi.Instance.SwitchOverlay(AllianceWindow.Instance.gameObject, true);
	}

	public void MoneyDonationClicked()
	{
		// Get the appropriate Item Id from Whatever currently on server
		var currentDonationID = PlayerDataManager.Instance.GetCurrentAllianceDonationTitanId();
		// This only starts the store purchase; nothing is credited here, so any reward or donation
		// is applied outside this method.
		IapController.Instance.Purchase(currentDonationID);
		CommonUi.Instance.SwitchOverlay(AllianceWindow.Instance.gameObject, true);
	}

	public void MoneyDonationForBoostClicked()
	{
		// The product id is the current donation id, an underscore, and the enum name. For
		// example, id d1 with boost ALLIANCE_CENTER gives d1_ALLIANCE_CENTER.
		var currentDonationID = PlayerDataManager.Instance.GetCurrentAllianceDonationTitanId() + "_" + currentBoostType;
		IapController.Instance.Purchase(currentDonationID);
		gameObject.SetActive(false);
	}

	/// <summary>
	/// Local effects come first: treasury, player donations, the recentlyDonated flag and the
	/// donation timestamp. The server call follows. The flag chooses between the plain coin URL and
	/// the URL for paying the rest with premium.
	/// </summary>
	private IEnumerator CoinDonationAlliance(bool usePremiumForMissingResources)
	{
		var allianceCenter = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data;
		var allianceUpgradeValues =
			RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.AllianceCenterRoomUpgradeValue>(RoomType.ALLIANCE_CENTER, allianceCenter.upgradeLevel);

		PlayerDataManager.Instance.Alliance.treasury += allianceUpgradeValues.donationAmountCoins;
		PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID).donations += allianceUpgradeValues.donationAmountCoins;
		PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID).recentlyDonated = true;
		// Setting this timestamp starts the cooldown that UpdateWindow displays and the coin
		// button respects.
		PlayerDataManager.Instance.LatestAllianceDonation = TitanTime.TitanUtcNow();

		UpdateWindow();

		AllianceButtons.Instance.UpdateAllianceNotification();

		var url = usePremiumForMissingResources ? Properties.instance.urls.client.alliance.coinDonationToAllianceRestWithPremium : Properties.instance.urls.client.alliance.coinDonationToAlliance;
		var www = new TitanWWW(url);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
		// On failure, a full sync replaces the local state with the server's, and the window is
		// refreshed only if it is still open.
		if (!www.answer.isSuccess)
		{
			yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
			if (gameObject.activeSelf)
			{
				UpdateWindow();
			}
		}
		else
		{
			Analytics.AllianceDonationCoins();
		}
	}

	private IEnumerator GemDonationAlliance()
	{
		// The window is refreshed before the request is sent; on failure it is refreshed again,
		// and unlike the coin path there is no sync.
		UpdateWindow();

		var url = Properties.instance.urls.client.alliance.gemDonationToAlliance;
		var www = new TitanWWW(url);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
		if (!www.answer.isSuccess)
		{
			if (gameObject.activeSelf)
			{
				UpdateWindow();
			}
		}
		else
		{
			Analytics.AllianceDonationGems();
		}
	}

	private IEnumerator GemDonationForBoostAlliance()
	{
		UpdateWindow();
		// The boost type's enum name is formatted into the URL template.
		var url = string.Format(Properties.instance.urls.client.alliance.activateBoostWithGems, currentBoostType);
		var www = new TitanWWW(url);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
		if (!www.answer.isSuccess)
		{
			if (gameObject.activeSelf)
			{
				UpdateWindow();
			}
		}
		else
		{
			Analytics.AllianceDonationGems();
			Analytics.AllianceBoostUsed(currentBoostType);
		}
	}

	/// <summary>
	/// This runs on this object's own StartCoroutine, so it stops if the window is deactivated. A
	/// failed request triggers a sync.
	/// </summary>
	private IEnumerator coinTimerSkipWithGems()
	{
		var url = Properties.instance.urls.client.alliance.skipDonationCooldownWithGems;
		var www = new TitanWWW(url);
		yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
		if (!www.answer.isSuccess)
		{
			yield return StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
		}
	}

	public void Open(string boostDescription = null, RoomType? boostType = null)
	{
		gameObject.SetActive(true);
		// Moving the window to the last sibling draws it above the other children of its parent.
		gameObject.transform.SetAsLastSibling();

		var isForBoost = boostType != null;

		if (isForBoost)
		{
			LargeWindowSize.SetActive(true);
			NormalWindowSize.SetActive(false);
			// The cast is safe from null because isForBoost is true only when boostType has a
			// value.
			currentBoostType = (RoomType) boostType;
		}
		else
		{
			LargeWindowSize.SetActive(false);
			NormalWindowSize.SetActive(true);
		}

		UpdateWindow(isForBoost, boostDescription);
	}

	public void CloseClicked()
	{
		gameObject.SetActive(false);
	}

	public void CancelClicked()
	{
		gameObject.SetActive(false);
	}

	/// <summary>
	/// The first PayLocal charges the confirmed premium cost. The second charges the player's whole
	/// current coin balance. The coroutine is then started with true so that it uses the
	/// with-premium URL, and it credits the full coin donation amount.
	/// </summary>
	public void PremiumPaymentConfirmed(CurrencyBag cost)
	{
		PlayerDataManager.Instance.PayLocal(cost, CurrencySink.ALLIANCE_DONATION);
		PlayerDataManager.Instance.PayLocal(new CurrencyBag {coins = PlayerDataManager.Instance.Coins}, CurrencySink.ALLIANCE_DONATION);
		SceneController.Instance.StartCoroutine(CoinDonationAlliance(true));

		CommonUi.Instance.SwitchOverlay(AllianceWindow.Instance.gameObject, true);
		AllianceWindow.Instance.UpdateWindow();
	}

	public void PremiumPaymentCancelled()
	{
		// Cancelling only returns to the alliance window, with nothing charged.
		CommonUi.Instance.SwitchOverlay(AllianceWindow.Instance.gameObject, true);
	}

	public void OnPointerDown(PointerEventData eventData)
	{
		// A pointer press that reaches this object closes the window without any donation.
		gameObject.SetActive(false);
	}

	/// <summary>
	/// This separate listener carries the gem donation amount through the premium panel to
	/// ConfirmPremiumDonation. The outer class's own listener methods are kept for the
	/// coin-shortfall flow.
	/// </summary>
	private class DonateWithPremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener
	{
		private readonly DonationWindow parent;
		/// <summary>
		/// This holds the amount added to the treasury and to the player's donations once payment
		/// is confirmed.
		/// </summary>
		private readonly int coinsAdded;

		public DonateWithPremiumListener(DonationWindow parent, int coinsAdded)
		{
			this.parent = parent;
			this.coinsAdded = coinsAdded;
		}

		public void PremiumPaymentConfirmed(CurrencyBag cost)
		{
			parent.ConfirmPremiumDonation(cost, coinsAdded);
		}

		public void PremiumPaymentCancelled()
		{
			CommonUi.Instance.SwitchOverlay(AllianceWindow.Instance.gameObject, true);
		}
	}
}
