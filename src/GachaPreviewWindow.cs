/*
 * Drives the gacha preview overlay, which shows the costs, the featured reward and a looping strip
 * of reward cards for one gacha type. Init caches child widgets by path and must run before Setup,
 * Update or any click handler. Setup chooses the single-roll payment and prices from the free-roll
 * timers and the balances, records the type, then starts a coroutine that fills the featured panel
 * and the reward grid with pooled cards and turns on auto-scroll. Update loops the strip until a
 * tooltip or a click stops it. Gem payments go through the confirm panel, which calls back through
 * the listener methods; currentIsMulti carries the single or multi choice across that callback.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GachaPreviewWindow : MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener
{
	/// <summary>
	/// Template that is taken from ObjectPoolManager once per preview entry each time the grid is
	/// rebuilt.
	/// </summary>
	public GachaRewardPreviewCard rewardCardPrefab;

	/// <summary>
	/// Subtracted from the content's anchored x position, scaled by capped frame time, on each
	/// frame while autoScroll is on.
	/// </summary>
	public float autoScrollSpeed;

	private TextMeshProUGUI singleCostText;

	private TextMeshProUGUI multiCostText;

	private Image singleCostIcon;

	private Image multiCostIcon;

	private TitanButton singleButton;

	private TitanButton multiButton;

	private StarContainer featuredStarContainer;

	private Image featuredHeroImage;

	private GameObject featureElite;

	private GameObject featureLegendary;

	private Image featuredCurrencyImage;

	private TextMeshProUGUI featuredText;

	private Transform rewardGrid;

	/// <summary>
	/// Set at the end of Setup; read by both click handlers and by PremiumPaymentConfirmed.
	/// </summary>
	private GachaUi.GachaType currentType;

	/// <summary>
	/// Recorded before the confirm panel opens, so PremiumPaymentConfirmed knows whether to roll
	/// once or multiCount times.
	/// </summary>
	private bool currentIsMulti;

	/// <summary>
	/// Chosen in Setup from the free timer and the balances; passed unchanged to GetGachaCost and
	/// Gacha on a single click.
	/// </summary>
	private GachaUi.GachaPayment singlePaymentType;

	private ScrollRect scrollRect;

	/// <summary>
	/// Set true only when SetupRewardPreview finishes; once cleared by a tooltip or a click, it
	/// stays off until the next Setup.
	/// </summary>
	private bool autoScroll;

	/// <summary>
	/// Pixel width of one grid column, used to shift the content back when the first card is moved
	/// to the end.
	/// </summary>
	private int autoScrollStep;

	private TextMeshProUGUI guaranteedText;

	/// <summary>
	/// Every widget lookup is by path under this object, so renaming a child in the prefab breaks
	/// this method.
	/// </summary>
	public void Init()
	{
		singleCostText = base.transform.Find("SingleCostPanel/Text").GetComponent<TextMeshProUGUI>();
		multiCostText = base.transform.Find("MultiCostPanel/Text").GetComponent<TextMeshProUGUI>();
		singleCostIcon = base.transform.Find("SingleCostPanel/Icon").GetComponent<Image>();
		multiCostIcon = base.transform.Find("MultiCostPanel/Icon").GetComponent<Image>();
		singleButton = base.transform.Find("SingleButton").GetComponent<TitanButton>();
		multiButton = base.transform.Find("MultiButton").GetComponent<TitanButton>();
		featuredStarContainer = base.transform.Find("Featured/StarContainer").GetComponent<StarContainer>();
		featuredHeroImage = base.transform.Find("Featured/Hero").GetComponent<Image>();
		featureElite = base.transform.Find("Featured/Elite").gameObject;
		featureLegendary = base.transform.Find("Featured/Legendary").gameObject;
		featuredCurrencyImage = base.transform.Find("Featured/Currency").GetComponent<Image>();
		featuredText = base.transform.Find("Featured/Text").GetComponent<TextMeshProUGUI>();
		rewardGrid = base.transform.Find("ScrollView/Content/Grid");
		scrollRect = base.transform.Find("ScrollView").GetComponent<ScrollRect>();
		GridLayoutGroup component = rewardGrid.GetComponent<GridLayoutGroup>();
		// Cell width plus spacing, rounded: a 200-wide cell with 20 spacing gives a step of 220.
		autoScrollStep = Mathf.RoundToInt(component.cellSize.x + component.spacing.x);
		base.transform.Find("Featured/Banner/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("GachaPreview_Featured");
		base.transform.Find("SingleButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("GachaPreview_SingleButton");
		// multiCount is placed into the localized label's format placeholder.
		base.transform.Find("MultiButton/Text").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("GachaPreview_MultiButton"), GameSettingsManager.Instance.GameSettings.gacha.multiCount);
		guaranteedText = base.transform.Find("MultiButton/GuaranteedText").GetComponent<TextMeshProUGUI>();
		guaranteedText.text = LocalizationController.instance.Localize("GachaPreview_Guaranteed");
	}

	public void Setup(GachaUi.GachaType type)
	{
		switch (type)
		{
		case GachaUi.GachaType.NORMAL:
			// A one-unit CurrencyBag is built only to read the icon from its first display entry.
			singleCostIcon.overrideSprite = new CurrencyBag { normalGachaTicket = 1 }.GetDisplays()[0].icon;
			multiCostIcon.overrideSprite = new CurrencyBag { normalGachaTicket = 1 }.GetDisplays()[0].icon;
			// A positive wait means the free roll is not ready, so a single costs one ticket; at
			// zero or below it is free.
			if (PlayerDataManager.Instance.SecondsToNextFreeNormalGachaRoll() > 0)
			{
				singleCostText.text = "1";
				singlePaymentType = GachaUi.GachaPayment.TICKET;
				if (PlayerDataManager.Instance.CurrencyBag.normalGachaTicket >= 1)
				{
					singleCostText.color = Color.white;
				}
				else
				{
					singleCostText.color = Properties.instance.notEnoughResourcesColor;
				}
			}
			else
			{
				singleCostText.text = LocalizationController.instance.Localize("Gacha_Free");
				singleCostText.color = Color.white;
				singlePaymentType = GachaUi.GachaPayment.FREE;
			}
			multiCostText.text = GameSettingsManager.Instance.GameSettings.gacha.multiCount.ToString();
			if (PlayerDataManager.Instance.CurrencyBag.normalGachaTicket >= GameSettingsManager.Instance.GameSettings.gacha.multiCount)
			{
				multiCostText.color = Color.white;
			}
			else
			{
				multiCostText.color = Properties.instance.notEnoughResourcesColor;
			}
			// Single is enabled when the free roll is ready or at least one ticket is held; multi
			// needs at least multiCount tickets.
			singleButton.SetInteractable(PlayerDataManager.Instance.SecondsToNextFreeNormalGachaRoll() <= 0 || PlayerDataManager.Instance.CurrencyBag.normalGachaTicket > 0);
			multiButton.SetInteractable(PlayerDataManager.Instance.CurrencyBag.normalGachaTicket >= GameSettingsManager.Instance.GameSettings.gacha.multiCount);
			guaranteedText.gameObject.SetActive(false);
			break;
		// Both buttons are always enabled because gems are the fallback; affordability is not
		// checked here. Single payment priority is free roll, then premium ticket, then gems.
		case GachaUi.GachaType.PREMIUM:
			singleCostText.color = Color.white;
			multiCostText.color = Color.white;
			singleButton.SetInteractable(true);
			multiButton.SetInteractable(true);
			if (PlayerDataManager.Instance.SecondsToNextFreePremiumGachaRoll() <= 0)
			{
				singleCostIcon.overrideSprite = new CurrencyBag { premiumGachaTicket = 1 }.GetDisplays()[0].icon;
				singleCostText.text = LocalizationController.instance.Localize("Gacha_Free");
				singlePaymentType = GachaUi.GachaPayment.FREE;
			}
			else if (PlayerDataManager.Instance.CurrencyBag.premiumGachaTicket > 0)
			{
				singleCostIcon.overrideSprite = new CurrencyBag { premiumGachaTicket = 1 }.GetDisplays()[0].icon;
				singleCostText.text = "1";
				singlePaymentType = GachaUi.GachaPayment.TICKET;
			}
			else
			{
				singleCostIcon.overrideSprite = new CurrencyBag { gems = 1 }.GetDisplays()[0].icon;
				singleCostText.text = GameSettingsManager.Instance.GameSettings.gacha.premiumSingleGemPrice.ToString();
				singlePaymentType = GachaUi.GachaPayment.GEMS;
			}
			multiCostIcon.overrideSprite = new CurrencyBag { gems = 1 }.GetDisplays()[0].icon;
			// Multi price is the single gem price times multiCount, with no discount: 300 gems and
			// a count of 10 show 3000.
			multiCostText.text = (GameSettingsManager.Instance.GameSettings.gacha.multiCount * GameSettingsManager.Instance.GameSettings.gacha.premiumSingleGemPrice).ToString();
			guaranteedText.gameObject.SetActive(true);
			break;
		// Event gacha has no free roll; one event ticket is used when held, otherwise gems.
		case GachaUi.GachaType.EVENT:
			singleCostText.color = Color.white;
			multiCostText.color = Color.white;
			singleButton.SetInteractable(true);
			multiButton.SetInteractable(true);
			if (PlayerDataManager.Instance.CurrencyBag.eventGachaTicket > 0)
			{
				singleCostIcon.overrideSprite = new CurrencyBag { eventGachaTicket = 1 }.GetDisplays()[0].icon;
				singleCostText.text = "1";
				singlePaymentType = GachaUi.GachaPayment.TICKET;
			}
			else
			{
				singleCostIcon.overrideSprite = new CurrencyBag { gems = 1 }.GetDisplays()[0].icon;
				singleCostText.text = GameSettingsManager.Instance.GameSettings.gacha.eventSingleGemPrice.ToString();
				singlePaymentType = GachaUi.GachaPayment.GEMS;
			}
			multiCostIcon.overrideSprite = new CurrencyBag { gems = 1 }.GetDisplays()[0].icon;
			multiCostText.text = (GameSettingsManager.Instance.GameSettings.gacha.multiCount * GameSettingsManager.Instance.GameSettings.gacha.eventSingleGemPrice).ToString();
			guaranteedText.gameObject.SetActive(true);
			break;
		// Shard gachas offer single rolls only; the multi button is disabled and its cost text is
		// left as it was.
		case GachaUi.GachaType.GACHA4STAR:
			singleCostText.color = Color.white;
			multiCostText.color = Color.white;
			singleButton.SetInteractable(true);
			multiButton.SetInteractable(false);
			singleCostText.text = GameSettingsManager.Instance.GameSettings.gacha.gacha4StarCost.ToString();
			singleCostIcon.overrideSprite = new CurrencyBag { gachaShard4 = 1 }.GetDisplays()[0].icon;
			guaranteedText.gameObject.SetActive(false);
			singlePaymentType = GachaUi.GachaPayment.SHARDS;
			break;
		case GachaUi.GachaType.GACHA5STAR:
			singleCostText.color = Color.white;
			multiCostText.color = Color.white;
			singleButton.SetInteractable(true);
			multiButton.SetInteractable(false);
			singleCostText.text = GameSettingsManager.Instance.GameSettings.gacha.gacha5StarCost.ToString();
			singleCostIcon.overrideSprite = new CurrencyBag { gachaShard5 = 1 }.GetDisplays()[0].icon;
			guaranteedText.gameObject.SetActive(false);
			singlePaymentType = GachaUi.GachaPayment.SHARDS;
			break;
		default:
			// Throws before currentType is updated or the preview coroutine starts.
			throw new System.ArgumentOutOfRangeException("type", type, null);
		}
		currentType = type;
		// Started on SceneController rather than on this component, so it runs whether or not this
		// window's object is active.
		SceneController.Instance.StartCoroutine(SetupRewardPreview(type));
	}

	private IEnumerator SetupRewardPreview(GachaUi.GachaType type)
	{
		// Polls every 0.1 s until hero types are loaded, because GetHeroType below needs them.
		while (GachaUi.Instance.HeroTypes == null)
		{
			yield return new WaitForSeconds(0.1f);
		}
		GameSettings.GachaPreview previewSettings;
		// Shard gachas have no preview list of their own; 4-star reuses the premium list and
		// 5-star reuses the event list.
		if (type == GachaUi.GachaType.GACHA4STAR)
		{
			previewSettings = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[GachaUi.GachaType.PREMIUM];
		}
		else if (type == GachaUi.GachaType.GACHA5STAR)
		{
			previewSettings = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[GachaUi.GachaType.EVENT];
		}
		else
		{
			previewSettings = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[type];
		}
		// The first content entry is the featured reward; for the event gacha the current or next
		// event expedition's rewarded hero replaces it when there is one.
		string featured = previewSettings.content[0];
		if (type == GachaUi.GachaType.EVENT)
		{
			GameSettings.ExpeditionSettings currentOrNextEventExpeditionForGacha = GameSettingsManager.Instance.GameSettings.GetCurrentOrNextEventExpeditionForGacha();
			if (currentOrNextEventExpeditionForGacha != null)
			{
				featured = currentOrNextEventExpeditionForGacha.eventExpeditionSettings.rewardedHeroTypeId;
			}
		}
		// An entry is either a currency id or a hero type id, and the featured panel toggles its
		// widgets to match.
		if (CurrencyBag.IsCurrency(featured))
		{
			featuredHeroImage.gameObject.SetActive(false);
			featuredCurrencyImage.gameObject.SetActive(true);
			featuredStarContainer.gameObject.SetActive(false);
			featureElite.SetActive(false);
			featureLegendary.SetActive(false);
			featuredCurrencyImage.overrideSprite = CurrencyBag.GetCurrencyIcon(featured);
			featuredText.text = CurrencyBag.GetLocalizedName(featured);
		}
		else
		{
			featuredHeroImage.gameObject.SetActive(true);
			featuredCurrencyImage.gameObject.SetActive(false);
			Hero.HeroType heroType = GachaUi.Instance.GetHeroType(featured);
			featuredStarContainer.Set(heroType.maxStars, heroType.maxStars);
			featureElite.SetActive(heroType.GetRarityType() == Hero.HeroRarityType.ELITE);
			featureLegendary.SetActive(heroType.GetRarityType() == Hero.HeroRarityType.LEGENDARY);
			featuredStarContainer.gameObject.SetActive(true);
			featuredHeroImage.overrideSprite = heroType.GetFullImage();
			featuredText.text = heroType.GetLocalizedName();
		}
		// Children are collected into a list first, so enumeration of rewardGrid is finished
		// before any pool call can alter its children.
		List<GameObject> list = new List<GameObject>();
		foreach (Transform item in rewardGrid)
		{
			list.Add(item.gameObject);
		}
		foreach (GameObject item2 in list)
		{
			ObjectPoolManager.Instance.Reset(item2);
		}
		string[] content = previewSettings.content;
		// One card per content entry in list order, including the entry that is also featured.
		foreach (string text in content)
		{
			GachaRewardPreviewCard component = ObjectPoolManager.Instance.Get(rewardCardPrefab.gameObject).GetComponent<GachaRewardPreviewCard>();
			component.transform.SetParent(rewardGrid, false);
			component.UpdateDisplay(text);
		}
		// Each rebuild starts the strip from its left edge.
		autoScroll = true;
		scrollRect.horizontalNormalizedPosition = 0f;
	}

	/// <summary>
	/// Endless auto-scroll moves the content left by autoScrollSpeed per second. Delta time is
	/// capped at 0.1 s, so a frame hitch cannot make it jump. cardShare is one card's share of the
	/// normalized range; 10 cards give 0.1.
	/// </summary>
	private void Update()
	{
		float cardShare = 1f / (float)rewardGrid.childCount;
		// An open tooltip clears autoScroll, and this method never sets it back on.
		if (Tooltip.Instance.gameObject.activeSelf)
		{
			autoScroll = false;
		}
		if (!autoScroll)
		{
			return;
		}
		scrollRect.content.anchoredPosition -= new Vector2(autoScrollSpeed * Mathf.Min(Time.deltaTime, 0.1f), 0f);
		// With 10 cards the threshold is 0.8. The first card moves to the end and the content
		// shifts right by one column, so the visible cards stay where they are while the strip
		// loops.
		if (scrollRect.horizontalNormalizedPosition > 1f - cardShare * 2f)
		{
			rewardGrid.GetChild(0).SetAsLastSibling();
			scrollRect.content.anchoredPosition += new Vector2((float)autoScrollStep, 0f);
		}
	}

	public void SingleClicked()
	{
		currentIsMulti = false;
		CurrencyBag gachaCost = GachaUi.GetGachaCost(currentType, singlePaymentType);
		// A gem payment waits for confirmation, and the roll happens in PremiumPaymentConfirmed;
		// free, ticket and shard payments roll immediately.
		if (singlePaymentType == GachaUi.GachaPayment.GEMS)
		{
			BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_GachaSingleTitle"), LocalizationController.instance.Localize("ConfirmPremium_GachaSingleMessage"), gachaCost.gems, null, this, CurrencySink.GACHA_PURCHASE);
			return;
		}
		GachaUi.Instance.Gacha(currentType, singlePaymentType);
		CommonUi.Instance.SwitchOverlay(base.gameObject);
	}

	public void MultiClicked()
	{
		currentIsMulti = true;
		GachaUi.GachaPayment paymentType;
		// Only NORMAL, PREMIUM and EVENT have a multi payment; shard types throw here, and Setup
		// disables their multi button.
		switch (currentType)
		{
		case GachaUi.GachaType.NORMAL:
			paymentType = GachaUi.GachaPayment.TICKET;
			break;
		case GachaUi.GachaType.PREMIUM:
		case GachaUi.GachaType.EVENT:
			paymentType = GachaUi.GachaPayment.GEMS;
			break;
		default:
			throw new System.ArgumentOutOfRangeException();
		}
		CurrencyBag gachaCost = GachaUi.GetGachaCost(currentType, paymentType, multiple: true);
		if (paymentType == GachaUi.GachaPayment.GEMS)
		{
			BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_GachaMultiTitle"), LocalizationController.instance.Localize("ConfirmPremium_GachaMultiMessage"), gachaCost.gems, null, this, CurrencySink.GACHA_PURCHASE);
			return;
		}
		GachaUi.Instance.Gacha(currentType, paymentType, multiple: true);
		CommonUi.Instance.SwitchOverlay(base.gameObject);
	}

	/// <summary>
	/// Returns to the gacha selection overlay without rolling.
	/// </summary>
	public void CloseClicked()
	{
		CommonUi.Instance.SwitchOverlay(GachaUi.Instance.GachaSelectionInstance.gameObject);
	}

	/// <summary>
	/// Rolls with gems, using the type and count recorded before the panel opened.
	/// </summary>
	public void PremiumPaymentConfirmed(CurrencyBag cost)
	{
		GachaUi.Instance.Gacha(currentType, GachaUi.GachaPayment.GEMS, currentIsMulti);
	}

	/// <summary>
	/// On cancel no roll is made, and this window's object is passed to SwitchOverlay.
	/// </summary>
	public void PremiumPaymentCancelled()
	{
		CommonUi.Instance.SwitchOverlay(base.gameObject);
	}

	/// <summary>
	/// Stops auto-scroll so the player can scroll by hand; only the next Setup restarts it.
	/// </summary>
	public void ScrollRectClicked()
	{
		autoScroll = false;
	}
}
