/*
 * Shows the player's hero inventory as a horizontally scrolling row of pooled hero cards and turns
 * taps on them into selection events for a listener. SyncHeroInventoryInternal fetches the
 * inventory from the server, rebuilds HeroInventory (reusing the ship's active Hero objects),
 * sorts it and calls UpdateUI. UpdateUI grows or shrinks the pooled cards to match the inventory
 * and refreshes each card's look, gray-out and visibility for the current selection type. Each
 * card's HeroSelectionButton reads selectionType and activeHero through the static Instance, so
 * Init must run before cards are tapped. The class also sells extra inventory slots and acts as
 * the confirm-premium listener for that purchase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HeroSelectionLine : MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener {
	[Serializable]
	public class AllHeroes {
		public Hero.HeroData[] heroes;

		public Hero.HeroType[] heroTypes;
	}

	/// <summary>
	/// Added at runtime to each pooled card object; holds that card's hero and selection flag and
	/// checks selectability against the shared Instance state.
	/// </summary>
	private class HeroSelectionButton : MonoBehaviour {
		public Hero hero;

		public bool isSelected;

		private string notSelectableErrorLocaKey;

		private HeroCard heroCard;

		/// <summary>
		/// An unselectable tap shows the localized reason IsSelectable left, if any. In single and
		/// battle modes a tap on the already selected card does nothing, so those modes never
		/// toggle back to no selection; in fusion mode a tap toggles.
		/// </summary>
		public void Clicked() {
			if (!IsSelectable()) {
				if (!string.IsNullOrEmpty(notSelectableErrorLocaKey)) {
					MessageSystem.Instance.Message(LocalizationController.instance.Localize(notSelectableErrorLocaKey));
				}
				return;
			}
			if (isSelected && (Instance.selectionType == HeroSelectionType.SINGLE_SELECTION || Instance.selectionType == HeroSelectionType.BATTLE_SELECTION)) {
				return;
			}
			isSelected = !isSelected;
			Instance.HeroSelectionChanged(hero, isSelected);
		}

		/// <summary>
		/// Clears the reason key first so a stale reason from an earlier check is never shown, then
		/// returns whether the card may be tapped and leaves the key Clicked reports.
		/// </summary>
		public bool IsSelectable() {
			notSelectableErrorLocaKey = null;
			switch (Instance.selectionType) {
			case HeroSelectionType.BATTLE_SELECTION: {
				if (hero.GetCategory() != HeroCategory.NORMAL_HERO) {
					notSelectableErrorLocaKey = "HeroSelection_HeroUnusableForBattle";
					return false;
				}
				// A hero already active on the ship is blocked unless it is the hero being
				// replaced, so re-picking the current hero stays allowed.
				foreach (Hero activeHero in SceneController.Instance.PlayerShip.GetActiveHeroes()) {
					if (activeHero.GetHeroId() == hero.GetHeroId() && (Instance.activeHero == null || Instance.activeHero.GetHeroId() != hero.GetHeroId())) {
						notSelectableErrorLocaKey = "HeroSelection_HeroAlreadyActive";
						return false;
					}
				}
				// Swapping out an active hero of the same room type frees that hero's room, so the
				// candidate counts as placeable even if no other room of that type is free.
				bool hasUsableRoom = Instance.activeHero != null && hero.GetRoomType() == Instance.activeHero.GetRoomType();
				foreach (Room room in SceneController.Instance.PlayerShip.GetAllRoomsOfType(hero.GetRoomType())) {
					// A room counts only if it is built and either empty or already holding this
					// hero.
					if (room.data.buildFinished && (string.IsNullOrEmpty(room.data.heroId) || room.data.heroId == hero.GetHeroId())) {
						hasUsableRoom = true;
						break;
					}
				}
				if (!hasUsableRoom) {
					notSelectableErrorLocaKey = "HeroSelection_HeroUnusableWeaponType";
					return false;
				}
				// Expedition restrictions list forbidden room types; this is checked only while an
				// expedition id is set.
				if (SceneController.Instance.CurrentExpeditionId != null && GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId].restrictions.Contains(hero.GetRoomType())) {
					notSelectableErrorLocaKey = "HeroSelection_HeroUnusableExpeditionForbidden";
					return false;
				}
				return true;
			}
			case HeroSelectionType.SINGLE_SELECTION:
				return hero.GetHeroId() != Instance.activeHero.GetHeroId();
			case HeroSelectionType.FUSION_MULTI_SELECT:
				// Only the first matching reason is stored for the message; the return value
				// depends on IsActiveHero and FusionPossible, and an already selected card stays
				// tappable so it can be deselected.
				if (IsActiveHero()) {
					notSelectableErrorLocaKey = "HeroSelection_HeroIsFusing";
				} else if (hero.RequiredForMininumTeam(HeroInfoPanel.Instance.SelectedHeroes)) {
					notSelectableErrorLocaKey = "HeroSelection_HeroRequiredForMinimumTeam";
				} else if (Instance.activeHero.GetLevel(HeroInfoPanel.Instance.GetFusionXp()) >= Instance.activeHero.GetMaxLevel(0)) {
					notSelectableErrorLocaKey = "HeroSelection_HeroAlreadyMaxLevel";
				} else if (!Instance.activeHero.CanUpgradeTrait(HeroInfoPanel.Instance.GetFusionTraitLevels())) {
					notSelectableErrorLocaKey = "HeroSelection_HeroAlreadyMaxTraitLevels";
				}
				Debug.Log(hero.GetHeroType().GetLocalizedName() + " isSelectable " + notSelectableErrorLocaKey);
				return !IsActiveHero() && (isSelected || Hero.FusionPossible(hero, Instance.activeHero, HeroInfoPanel.Instance.GetFusionXp(), HeroInfoPanel.Instance.GetFusionTraitLevels(), HeroInfoPanel.Instance.SelectedHeroes));
			default:
				throw new ArgumentOutOfRangeException();
			}
		}

		private bool IsActiveHero() {
			return Instance.activeHero != null && Instance.activeHero.GetHeroId() == hero.GetHeroId();
		}

		/// <summary>
		/// Fetches the HeroCard once and reuses it. Redraws only the active hero (ACTIVE) or a
		/// selected card in fusion mode (SELECTED); other cards keep what UpdateUI drew.
		/// </summary>
		public void UpdateGraphics() {
			if (heroCard == null) {
				heroCard = GetComponent<HeroCard>();
			}
			bool isMultiSelect = Instance.selectionType == HeroSelectionType.FUSION_MULTI_SELECT;
			if (IsActiveHero()) {
				heroCard.UpdateUI(hero, HeroCard.HeroCardType.ACTIVE, true, false);
				return;
			}
			if (isSelected && isMultiSelect) {
				heroCard.UpdateUI(hero, HeroCard.HeroCardType.SELECTED, true, false);
			}
		}
	}

	public enum HeroSelectionType {
		SINGLE_SELECTION,
		FUSION_MULTI_SELECT,
		BATTLE_SELECTION
	}

	public HeroCard heroCardPrefab;

	/// <summary>
	/// Set in Awake; the nested card buttons reach this object through it.
	/// </summary>
	public static HeroSelectionLine Instance;

	private HeroSelectionType selectionType;

	/// <summary>
	/// Hero the selection is made for; in single and battle modes it becomes the last tapped hero.
	/// </summary>
	public Hero activeHero;

	private IHeroSelectionLineListener listener;

	private GameObject activeOverlay;

	public bool Loaded;

	/// <summary>
	/// Prevents SyncHeroInventory from starting a second request while one is running.
	/// </summary>
	private bool syncing;

	/// <summary>
	/// When true, newly won heroes get a marker and the newly won list is cleared when the line is
	/// disabled.
	/// </summary>
	private bool markNewHeroes;

	private ScrollRect scrollRect;

	private Transform cardContainer;

	/// <summary>
	/// UpdateUI keeps this the same length as HeroInventory, with index i showing HeroInventory[i].
	/// </summary>
	private List<HeroSelectionButton> heroCards;

	private Transform inventoryLimit;

	private Coroutine scrollingCoroutine;

	/// <summary>
	/// Must be filled by a sync before UpdateUI or scrolling runs.
	/// </summary>
	public List<Hero> HeroInventory;

	internal void Awake() {
		Instance = this;
		heroCards = new List<HeroSelectionButton>();
		scrollRect = GetComponent<ScrollRect>();
		cardContainer = base.transform.Find("Content/Grid");
		inventoryLimit = cardContainer.Find("InventoryLimit");
	}

	/// <summary>
	/// Stores the mode and context, marks only activeHero's card as selected, then redraws and
	/// shows the line.
	/// </summary>
	public void Init(HeroSelectionType selectionType, IHeroSelectionLineListener listener, Hero activeHero, GameObject activeOverlay, bool markNewHeroes = true) {
		this.selectionType = selectionType;
		this.activeHero = activeHero;
		this.listener = listener;
		this.activeOverlay = activeOverlay;
		this.markNewHeroes = markNewHeroes;
		if (HeroInventory != null) {
			foreach (HeroSelectionButton heroCard in heroCards) {
				foreach (Hero item in HeroInventory) {
					if (item.GetHeroId() == heroCard.hero.GetHeroId()) {
						heroCard.isSelected = activeHero != null && item.GetHeroId() == activeHero.GetHeroId();
						heroCard.UpdateGraphics();
					}
				}
			}
		}
		UpdateUI();
		base.gameObject.SetActive(true);
	}

	public void ScrollDirectlyToHero(Hero scrollToHero) {
		if (scrollingCoroutine != null) {
			StopCoroutine(scrollingCoroutine);
		}
		scrollRect.horizontalNormalizedPosition = GetHeroScrollPosition(scrollToHero);
	}

	public void ScrollSmoothlyToHero(Hero scrollToHero) {
		if (scrollingCoroutine != null) {
			StopCoroutine(scrollingCoroutine);
		}
		scrollingCoroutine = StartCoroutine(ScrollSmoothlyTo(GetHeroScrollPosition(scrollToHero)));
	}

	/// <summary>
	/// Each hero before the target adds one step of 1/(count+3), matching the three limit objects
	/// placed after the cards. Example: 7 heroes, target at index 2 gives 2/10 = 0.2. A null hero
	/// gives 0.
	/// </summary>
	private float GetHeroScrollPosition(Hero scrollToHero) {
		float scrollPosition = 0f;
		if (scrollToHero != null) {
			foreach (Hero item in HeroInventory) {
				if (item.GetHeroId() == scrollToHero.GetHeroId()) {
					break;
				}
				scrollPosition += 1f / (float)(HeroInventory.Count + 3);
			}
		}
		return scrollPosition;
	}

	/// <summary>
	/// Moves 15% of the remaining distance every 0.01 s, so motion slows near the target, and snaps
	/// once within 0.005. Example: 0 toward 0.2 goes 0.03, then 0.0555, and so on.
	/// </summary>
	private IEnumerator ScrollSmoothlyTo(float scrollPos) {
		bool scrollDone = false;
		while (!scrollDone) {
			scrollRect.horizontalNormalizedPosition += (scrollPos - scrollRect.horizontalNormalizedPosition) * 0.15f;
			yield return new WaitForSeconds(0.01f);
			if (Math.Abs(scrollPos - scrollRect.horizontalNormalizedPosition) < 0.005f) {
				scrollRect.horizontalNormalizedPosition = scrollPos;
				scrollDone = true;
			}
		}
		scrollingCoroutine = null;
	}

	/// <summary>
	/// Hiding the line counts as having seen new heroes, so the newly won list is cleared and the
	/// notification badge refreshed.
	/// </summary>
	internal void OnDisable() {
		if (scrollingCoroutine != null) {
			StopCoroutine(scrollingCoroutine);
		}
		if (markNewHeroes) {
			PlayerDataManager.Instance.newlyWonHeroIds.Clear();
			BuildUi.Instance.UpdateHeroNotification();
		}
	}

	public void UpdateUI(HeroSelectionType selectionType) {
		this.selectionType = selectionType;
		UpdateUI();
	}

	public void UpdateUI() {
		// Missing cards come from the object pool; the button component and click listener are
		// added only when the pooled object lacks them.
		if (HeroInventory.Count > heroCards.Count) {
			int missingCards = HeroInventory.Count - heroCards.Count;
			for (int i = 0; i < missingCards; i++) {
				Transform transform = ObjectPoolManager.Instance.Get(heroCardPrefab.gameObject).transform;
				transform.gameObject.SetActive(true);
				transform.SetParent(cardContainer);
				transform.localScale = Vector3.one;
				if (transform.GetComponent<HeroSelectionButton>() == null) {
					HeroSelectionButton item = transform.gameObject.AddComponent<HeroSelectionButton>();
					TitanButton component = transform.GetComponent<TitanButton>();
					component.onClick.AddListener(item.Clicked);
					heroCards.Add(item);
				}
			}
		}
		// Surplus cards leave from the front, lose their button component and any grayscale
		// material, and go back to the pool, so a reused object starts plain.
		if (HeroInventory.Count < heroCards.Count) {
			int surplusCards = heroCards.Count - HeroInventory.Count;
			for (int j = 0; j < surplusCards; j++) {
				GameObject gameObject = heroCards[0].gameObject;
				heroCards.RemoveAt(0);
				UnityEngine.Object.Destroy(gameObject.GetComponent<HeroSelectionButton>());
				Image[] componentsInChildren = gameObject.GetComponentsInChildren<Image>(true);
				for (int k = 0; k < componentsInChildren.Length; k++) {
					componentsInChildren[k].material = null;
				}
				ObjectPoolManager.Instance.Reset(gameObject);
			}
		}
		// Both adjustments must leave the counts equal, since the loop below pairs cards and
		// heroes by index.
		if (HeroInventory.Count != heroCards.Count) {
			throw new TitanException("Messed up card count, inventory:" + HeroInventory.Count + " cards:" + heroCards.Count, TitanErrorCode.UNKNOWN);
		}
		int cardIndex = 0;
		foreach (Hero item in HeroInventory) {
			HeroSelectionButton heroSelectionButton = heroCards[cardIndex];
			Transform cardTransform = heroSelectionButton.transform;
			// Moving each card last in inventory order makes the child order follow HeroInventory.
			cardTransform.SetAsLastSibling();
			cardTransform.GetComponent<HeroCard>().UpdateUI(item, HeroCard.HeroCardType.NORMAL, true, markNewHeroes && PlayerDataManager.Instance.newlyWonHeroIds.Contains(item.GetHeroId()));
			heroSelectionButton.hero = item;
			heroSelectionButton.UpdateGraphics();
			// Fusion grays out unselected heroes that cannot fuse now; battle grays out any
			// unselectable hero; single grays out none.
			bool grayedOut = false;
			switch (selectionType) {
			case HeroSelectionType.FUSION_MULTI_SELECT:
				grayedOut = !heroSelectionButton.isSelected && !Hero.FusionPossible(item, activeHero, HeroInfoPanel.Instance.GetFusionXp(), HeroInfoPanel.Instance.GetFusionTraitLevels(), HeroInfoPanel.Instance.SelectedHeroes);
				break;
			case HeroSelectionType.BATTLE_SELECTION:
				grayedOut = !heroSelectionButton.IsSelectable();
				break;
			}
			Image[] componentsInChildren2 = cardTransform.GetComponentsInChildren<Image>(true);
			foreach (Image image in componentsInChildren2) {
				image.material = (grayedOut ? BuildUi.Instance.uiGrayscaleMaterial : null);
			}
			// In battle mode heroes outside the normal category are hidden instead of grayed out.
			if (selectionType == HeroSelectionType.BATTLE_SELECTION && item.GetCategory() != HeroCategory.NORMAL_HERO) {
				cardTransform.gameObject.SetActive(false);
			} else {
				cardTransform.gameObject.SetActive(true);
			}
			cardIndex++;
		}
		// The slot-limit panel and two placeholders are moved after all cards.
		inventoryLimit.SetAsLastSibling();
		cardContainer.Find("InventoryLimitPlaceholder1").SetAsLastSibling();
		cardContainer.Find("InventoryLimitPlaceholder2").SetAsLastSibling();
		// Current tier is indexed by slot level; the next tier is null at the last level, which
		// hides the buy button and cost. Example: tiers of 20 and 30 slots show "n/20" and a
		// button adding 10.
		GameSettings.InventorySlotProgression inventorySlotProgression = GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel];
		GameSettings.InventorySlotProgression inventorySlotProgression2 = (GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression.Length <= PlayerDataManager.Instance.HeroInventorySlotLevel + 1) ? null : GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel + 1];
		inventoryLimit.Find("SlotsText").GetComponent<TextMeshProUGUI>().text = HeroInventory.Count + "/" + inventorySlotProgression.numberOfSlots;
		if (inventorySlotProgression2 != null) {
			inventoryLimit.Find("AddSlotsButton").gameObject.SetActive(true);
			inventoryLimit.Find("AddSlotsButton/Text").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("HeroInventory_AddSlotsButton"), inventorySlotProgression2.numberOfSlots - inventorySlotProgression.numberOfSlots);
			inventoryLimit.Find("CurrencyPanel").gameObject.SetActive(true);
			inventoryLimit.Find("CurrencyPanel").GetComponent<CostDisplay>().Set(inventorySlotProgression2.cost, false);
		} else {
			inventoryLimit.Find("AddSlotsButton").gameObject.SetActive(false);
			inventoryLimit.Find("CurrencyPanel").gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Gem costs go through premium confirmation and unaffordable costs to the missing-resources
	/// panel; otherwise the purchase starts at once. Confirmation returns through
	/// PremiumPaymentConfirmed, which starts the same purchase.
	/// </summary>
	public void AddInventorySlots() {
		GameSettings.InventorySlotProgression inventorySlotProgression = (GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression.Length <= PlayerDataManager.Instance.HeroInventorySlotLevel + 1) ? null : GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel + 1];
		if (inventorySlotProgression != null) {
			if (inventorySlotProgression.cost != null && inventorySlotProgression.cost.gems > 0) {
				BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_BuyHeroInventorySlotsTitle"), LocalizationController.instance.Localize("ConfirmPremium_BuyHeroInventorySlotsMessage"), inventorySlotProgression.cost.gems, null, this, CurrencySink.BUY_HERO_INVENTORY_SLOTS);
			} else if (inventorySlotProgression.cost != null && !PlayerDataManager.Instance.CanPay(inventorySlotProgression.cost)) {
				BuildUi.Instance.ShowConfirmPremiumPanelMissingResources(inventorySlotProgression.cost, this, CurrencySink.BUY_HERO_INVENTORY_SLOTS);
			} else {
				SceneController.Instance.StartCoroutine(BuyInventorySlotsInternal());
			}
		}
	}

	/// <summary>
	/// Pays and raises the slot level locally first so the UI updates at once, then tells the
	/// server; on failure shows a message and starts a full sync with the server. Runs on
	/// SceneController rather than this object.
	/// </summary>
	private IEnumerator BuyInventorySlotsInternal() {
		GameSettings.InventorySlotProgression nextInventorySlotProgression = GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel + 1];
		if (nextInventorySlotProgression.cost != null) {
			PlayerDataManager.Instance.PayLocal(nextInventorySlotProgression.cost, CurrencySink.BUY_HERO_INVENTORY_SLOTS, true);
		}
		PlayerDataManager.Instance.HeroInventorySlotLevel++;
		UpdateUI();
		ShowActiveOverlayAgain();
		TitanWWW titanWww = new TitanWWW(Properties.instance.urls.client.heroes.addInventorySlots, null, false, false, string.Empty);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(titanWww, false));
		if (!titanWww.answer.isSuccess) {
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_BuyingHeroInventorySlots"));
			SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, false));
			throw new TitanException("Failed to buy hero inventory slots on server.", TitanErrorCode.UNKNOWN);
		}
	}

	public void PremiumPaymentConfirmed(CurrencyBag cost) {
		SceneController.Instance.StartCoroutine(BuyInventorySlotsInternal());
	}

	public void PremiumPaymentCancelled() {
		ShowActiveOverlayAgain();
	}

	/// <summary>
	/// Brings back the overlay hidden while the premium panel was shown, and reactivates this line.
	/// </summary>
	private void ShowActiveOverlayAgain() {
		if (activeOverlay != null && !activeOverlay.activeSelf) {
			Debug.Log("show again " + activeOverlay.name);
			CommonUi.Instance.SwitchOverlay(activeOverlay, true);
			base.gameObject.SetActive(true);
		}
	}

	public void SyncHeroInventory(float delay = 0f, bool updateNewlyWonHeroes = false) {
		if (!syncing) {
			SceneController.Instance.StartCoroutine(SyncHeroInventoryInternal(delay, updateNewlyWonHeroes));
		}
	}

	/// <summary>
	/// syncing and Loaded are set after the request whether or not it succeeded.
	/// </summary>
	public IEnumerator SyncHeroInventoryInternal(float delay = 0f, bool updateNewlyWonHeroes = false) {
		syncing = true;
		yield return new WaitForSeconds(delay);
		TitanWWW titanWww = new TitanWWW(Properties.instance.urls.client.heroes.getHeroInventory, null, false, false, string.Empty);
		yield return CommunicationUtils.Instance.WaitForRequest(titanWww, false);
		Loaded = true;
		syncing = false;
		if (!titanWww.answer.isSuccess) {
			Debug.LogWarning("failed to sync heroes: " + titanWww.answer.error);
			yield break;
		}
		AllHeroes answer = JsonConvert.DeserializeObject<AllHeroes>(titanWww.answer.text);
		// Ids from before the sync, used to spot newly won heroes; empty ids and the listed
		// constant id are left out.
		List<string> oldHeroIds = new List<string>();
		foreach (Hero oldHero in HeroInventory) {
			if (!string.IsNullOrEmpty(oldHero.GetHeroId()) && oldHero.GetHeroId() != "00000000-0000-0000-0000-000000000000") {
				oldHeroIds.Add(oldHero.GetHeroId());
			}
		}
		HeroInventory = new List<Hero>();
		foreach (Hero.HeroData heroData in answer.heroes) {
			Hero hero = null;
			// Heroes already active on the ship keep their object and get the fresh data with
			// recomputed traits and power, so the ship's references keep pointing at inventory
			// entries.
			foreach (Hero activeHero in SceneController.Instance.PlayerShip.GetActiveHeroes()) {
				if (activeHero.GetHeroId() == heroData.heroId) {
					hero = activeHero;
					hero.data = heroData;
					hero.UpdateTraitLevels();
					hero.ResetPower();
					break;
				}
			}
			if (hero == null) {
				hero = new Hero(heroData, SceneController.Instance.PlayerShip);
			}
			if (updateNewlyWonHeroes && !oldHeroIds.Contains(hero.GetHeroId())) {
				PlayerDataManager.Instance.newlyWonHeroIds.Add(hero.GetHeroId());
				BuildUi.Instance.UpdateHeroNotification();
			}
			HeroInventory.Add(hero);
		}
		SortHeroList();
		UpdateUI();
		SceneController.Instance.PlayerShip.LoadExpeditionActiveHeroes();
	}

	/// <summary>
	/// Sorting then reversing yields the comparer's order in descending form.
	/// </summary>
	public void SortHeroList() {
		HeroInventory.Sort(new Hero.HeroComparer());
		HeroInventory.Reverse();
	}

	/// <summary>
	/// Keeps activeHero's card selected; only flags change, and cards are redrawn on the next
	/// UpdateUI.
	/// </summary>
	public void ClearSelection() {
		foreach (HeroSelectionButton heroCard in heroCards) {
			if (activeHero == null || heroCard.hero.GetHeroId() != activeHero.GetHeroId()) {
				heroCard.isSelected = false;
			}
		}
	}

	public void Deselect(Hero hero) {
		foreach (HeroSelectionButton heroCard in heroCards) {
			if (heroCard.hero.GetHeroId() == hero.GetHeroId()) {
				heroCard.isSelected = false;
				break;
			}
		}
	}

	/// <summary>
	/// Notifies the listener, then in single and battle modes makes the tapped hero the only
	/// selected card and the new activeHero. Any selection change also drops the hero's new marker
	/// before the redraw.
	/// </summary>
	private void HeroSelectionChanged(Hero hero, bool isSelected) {
		if (listener != null) {
			if (isSelected) {
				listener.HeroSelected(hero);
			} else {
				listener.HeroDeselected(hero);
			}
		}
		if (selectionType == HeroSelectionType.SINGLE_SELECTION || selectionType == HeroSelectionType.BATTLE_SELECTION) {
			foreach (HeroSelectionButton heroCard in heroCards) {
				heroCard.isSelected = (heroCard.hero.GetHeroId() == hero.GetHeroId());
			}
			activeHero = hero;
		}
		if (markNewHeroes && PlayerDataManager.Instance.newlyWonHeroIds.Contains(hero.GetHeroId())) {
			PlayerDataManager.Instance.newlyWonHeroIds.Remove(hero.GetHeroId());
		}
		UpdateUI();
	}
}
