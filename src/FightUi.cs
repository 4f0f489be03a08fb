/*
 * Runs the in-battle HUD. It builds one queue button per crew hero and one button per premium
 * ability type, turns clicks on the world into room or premium shots once the target passes
 * validation, keeps the battle and countdown timers and the health and shield bars current, and
 * handles a two-step retreat plus the end, defeat and revive overlays. Init must run before
 * BuildFightUi and Update, because it resolves the child transforms, creates the overlay panels
 * and records the slide-animation groups. The selection fields are shared state: SetSelected and
 * SetSelectedPremium each clear the other kind, and SortAbilityButtons reselects the front of the
 * queue after every shot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;

public class FightUi : MonoBehaviour {

	public AbilityButton abilityButtonPrefab;
	public PremiumAbilityButton premiumAbilityButtonPrefab;
	public Sprite confirmButtonSprite;
	public Sprite defaultButtonSprite;
	public float reviveCoolDownTime = 10f;
	public EndgamePanel endGamePanelPrefab;
	public DefeatScreen defeatScreenPrefab;
	public FightHeroSelectionUI FightHeroSelectionUiPrefab;
	public Sprite enemyRoomHealthBar;
	public Sprite playerRoomHealthBar;
	/// <summary>
	/// Duration in seconds of each LeanTween slide. The two fields below set the stagger between
	/// starts and the horizontal offset, in world position units, that HUD elements travel.
	/// </summary>
	public float uiAnimationSpeed;
	public float uiAnimationDelayPerElement;
	public float uiAnimationDistance;
	public AudioSource defeatSound;

	/// <summary>
	/// Holds one button per crew hero in crew order. SortAbilityButtons changes each button's
	/// on-screen position and its index, but never the order of this array.
	/// </summary>
	AbilityButton[] abilityButtons;
	PremiumAbilityButton[] premiumAbilityButtons;
	public RevivePanel revivePanelPrefab;
	/// <summary>
	/// Side length of a queue button in sizeDelta units. The front button is drawn at 1.2 times
	/// this size, and buttons are spaced by this size plus 10.
	/// </summary>
	public float abilitySize = 84.8f;

	Transform abilityPanel;
	Transform premiumAbilityPanel;

	public EndgamePanel endGamePanel;
	public RevivePanel revivePanel;
	public static FightUi Instance { get; private set; }
	public Transform EndGamePanel { get { return endGamePanel.transform; } }

	ShipHealthBar enemyHealthBar;
	ShipHealthBar enemyShieldBar;
	ShipHealthBar playerHealthBar;
	ShipHealthBar playerShieldBar;
	public TextMeshProUGUI preparationTimer;
	public TitanButton retreatButton;
	/// <summary>
	/// Set by the first retreat click, so the second click actually retreats. CancelRetreat clears
	/// it and restores the button's look.
	/// </summary>
	bool retreatMustConfirm;
	TextMeshProUGUI retreatText;

	/// <summary>
	/// At most one of these two fields is non-null after SetSelected or SetSelectedPremium runs.
	/// WorldClicked checks the premium one first.
	/// </summary>
	AbilityButton selectedButton;
	PremiumAbilityButton selectedPremiumButton;

	TextMeshProUGUI timer;
	public TutoFightActionListener FightActionListener { get; set; }

	/// <summary>
	/// Holds the children that HideUi deactivated, so ShowUi can reactivate exactly those. It stays
	/// null until HideUi first runs.
	/// </summary>
	List<GameObject> hiddenGameObjects;
	/// <summary>
	/// Compared against Time.realtimeSinceStartup. While this value lies in the future, Update
	/// shows it as a countdown, and because it uses real time, Time.timeScale does not affect it.
	/// </summary>
	public float reviveStartTime;
	/// <summary>
	/// Maps each button to its running moveAbilityInQueue coroutine, so a new sort can stop the old
	/// one before two coroutines animate the same rect.
	/// </summary>
	Dictionary<AbilityButton, Coroutine> abilityCoroutines;
	/// <summary>
	/// Keys are animation groups. HideUi and ShowUi loop i = 1..Count, so the keys must stay
	/// contiguous from 1.
	/// </summary>
	Dictionary<int, List<Transform>> movingElements;
	Dictionary<Transform, Vector3> movingElementsDefaultPos;
	/// <summary>
	/// Captured when the app pauses and read on resume to measure how long the fight was suspended.
	/// </summary>
	DateTime fightPausedTime;

	/// <summary>
	/// Creates the overlay panels, caches the child bars, texts and buttons, and records the slide
	/// groups with their default positions. The child names passed to Find must exist, or the
	/// GetComponent calls that follow throw.
	/// </summary>
	public void Init() {
		Instance = this;
		abilityPanel = transform.Find("AbilityPanel");
		premiumAbilityPanel = transform.Find("PremiumAbilityPanel");

		endGamePanel = Instantiate(endGamePanelPrefab);
		endGamePanel.Init();
		endGamePanel.gameObject.SetActive(false);

		CommonUi.Instance.AddOverlay(endGamePanel.gameObject);

		var defeatScreen = Instantiate(defeatScreenPrefab);
		defeatScreen.Init();
		defeatScreen.gameObject.SetActive(false);

		CommonUi.Instance.AddOverlay(defeatScreen.gameObject);

		revivePanel = Instantiate(revivePanelPrefab);
		revivePanel.gameObject.SetActive(false);

		CommonUi.Instance.AddOverlay(revivePanel.gameObject);

		var newFightHeroSelectionUi = Instantiate(FightHeroSelectionUiPrefab);
		newFightHeroSelectionUi.gameObject.SetActive(false);

		CommonUi.Instance.AddOverlay(newFightHeroSelectionUi.gameObject);
		newFightHeroSelectionUi.Init();
		
		playerHealthBar = transform.Find("PlayerHealthBar").GetComponent<ShipHealthBar>();
		playerHealthBar.Init();
		enemyHealthBar = transform.Find("EnemyHealthBar").GetComponent<ShipHealthBar>();
		enemyHealthBar.Init();
		playerShieldBar = transform.Find("PlayerShieldBar").GetComponent<ShipHealthBar>();
		playerShieldBar.Init();
		enemyShieldBar = transform.Find("EnemyShieldBar").GetComponent<ShipHealthBar>();
		enemyShieldBar.Init();
		// Takes the first TextMeshProUGUI under TimerPanel, including inactive ones, as the battle
		// clock text.
		timer = transform.Find("TimerPanel").GetComponentsInChildren<TextMeshProUGUI>(true)[0];
		preparationTimer = transform.Find("PreparationPhaseCounter").GetComponent<TextMeshProUGUI>();
		preparationTimer.gameObject.SetActive(true);
		transform.Find("BattleStartsInText").gameObject.SetActive(true);
		transform.Find("BattleStartsInText").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("BATTLE_STARTS_IN");
		retreatButton = transform.Find("RetreatButton").GetComponent<TitanButton>();
		retreatText = retreatButton.GetComponentsInChildren<TextMeshProUGUI>(true)[0];
		// Zero is never later than realtimeSinceStartup, so the revive countdown branch in Update
		// stays off until something sets a future time.
		reviveStartTime = 0f;
		retreatButton.SetInteractable(true);

		abilityCoroutines = new Dictionary<AbilityButton, Coroutine>();

		movingElements = new Dictionary<int, List<Transform>>();
		// Group 1 slides first, then group 2, then group 3. Elements inside a group share a start
		// delay in HideUi.
		for (int i = 1; i <= 3; i++) {
			movingElements.Add(i, new List<Transform>());
		}
		movingElements[1].Add(transform.Find("PlayerHealthBar"));
		movingElements[1].Add(transform.Find("EnemyHealthBar"));
		movingElements[1].Add(transform.Find("TimerPanel"));

		movingElements[2].Add(transform.Find("PlayerShieldBar"));
		movingElements[2].Add(transform.Find("EnemyShieldBar"));
		movingElements[2].Add(transform.Find("RetreatButton"));

		movingElements[3].Add(transform.Find("AbilityPanel"));
		movingElements[3].Add(transform.Find("PremiumAbilityPanel"));

		movingElementsDefaultPos = new Dictionary<Transform, Vector3>();
		foreach (var elements in movingElements.Values) {
			foreach (var element in elements) {
				// These are world positions. Dictionary.Add throws if the same transform appears
				// in two groups.
				movingElementsDefaultPos.Add(element, element.position);
			}
		}
	}

	/// <summary>
	/// Refreshes the battle clock and the countdown label every frame.
	/// </summary>
	void Update() {
		
		// battle timer
		if (float.IsPositiveInfinity(FightController.Instance.maxBattleTime)) {
			timer.text = "∞";
		} else {
			// The clock freezes once the end panel is showing.
			if (!endGamePanel.gameObject.activeSelf) {
				int min;
				int sec;
				if (FightController.Instance.FightStarted) {
					// RoundToInt is applied before integer division. For example, a max of 180
					// with 65.4 s elapsed leaves 114.6, which rounds to 115 and displays as 1:55.
					// An overrun of -3 gives min 0 and sec -3, which the clamps below turn into
					// 0:00.
					min = Mathf.RoundToInt(FightController.Instance.maxBattleTime - (Time.time - FightController.Instance.FightStartTime)) / 60;
					sec = Mathf.RoundToInt(FightController.Instance.maxBattleTime - (Time.time - FightController.Instance.FightStartTime)) % 60;
				} else {
					min = Mathf.RoundToInt(FightController.Instance.maxBattleTime) / 60;
					sec = Mathf.RoundToInt(FightController.Instance.maxBattleTime) % 60;
				}
				min = Mathf.Max(0, min);
				sec = Mathf.Max(0, sec);
				// The "00" format pads seconds, so 5 seconds displays as 1:05 rather than 1:5.
				timer.text = String.Format("{0}:{1}", min, sec.ToString("00"));
			}
		}

		//preparation timer / revive&prepare timer
		if (!FightController.Instance.FightStarted && !float.IsPositiveInfinity(Properties.instance.preparationPhaseLength)) {
			preparationTimer.text = Mathf.RoundToInt(Properties.instance.preparationPhaseLength - (Time.time - FightController.Instance.PreparationStartTime)).ToString();
		} else if (FightController.Instance.FightStarted && !float.IsPositiveInfinity(Properties.instance.preparationPhaseLength) && reviveStartTime > Time.realtimeSinceStartup) {
			preparationTimer.gameObject.SetActive(true);
			transform.Find("BattleStartsInText").gameObject.SetActive(true);
			preparationTimer.text = Mathf.RoundToInt(reviveStartTime - Time.realtimeSinceStartup).ToString();
		} else if (preparationTimer.gameObject.activeSelf) {
			preparationTimer.gameObject.SetActive(false);
			transform.Find("BattleStartsInText").gameObject.SetActive(false);
		}
	}

	public void WinClicked() {
		CombatLog.Instance.Log(CombatLog.EventType.DEBUG, true, "Dbg Win");
		SceneController.Instance.StartCoroutine(FightController.Instance.EndGame(true, EndGameReason.DEBUG_VICTORY));
	}

	/// <summary>
	/// Shows the fight HUD and hides the meta-game panels, or the reverse, always as opposites.
	/// </summary>
	public void SetEnabled(bool set) {
		PlayerAvatar.Instance.gameObject.SetActive(!set);
		MiscButtons.Instance.gameObject.SetActive(!set);
		AllianceButtons.Instance.gameObject.SetActive(!set);
		ResourcesPanel.Instance.gameObject.SetActive(!set);
		gameObject.SetActive(set);
	}

	/// <summary>
	/// Activates the non-debug children and fills the queue and premium panels. It must run after
	/// Init and once per fight, because OnDisable destroys the buttons it creates.
	/// </summary>
	public void BuildFightUi() {
		//disable sleeping
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		foreach (Transform child in transform) {
			if (child.GetComponent<OnlyInDebug>() == null) {
				child.gameObject.SetActive(true);
			}
		}
		selectedButton = null;
		selectedPremiumButton = null;

		//populate ability panel
		CrewHero[] crew = SceneController.Instance.PlayerShip.FightShip.Crew;
		abilityButtons = new AbilityButton[crew.Length];

		for (int i = 0; i < crew.Length; i++) {
			CrewHero hero = crew[i];
			AbilityButton ability = Instantiate(abilityButtonPrefab);
			ability.transform.SetParent(abilityPanel);
			ability.transform.localScale = Vector3.one;
			ability.name = "Ability" + (i + 1);
			ability.Init(hero);
			// Each button starts square at the panel origin, and SortAbilityButtons then animates
			// it into its queue slot.
			ability.rect.sizeDelta = Vector2.one * abilitySize;
			ability.rect.anchoredPosition = Vector2.zero;
			abilityButtons[i] = ability;
		}

		// The first sort also selects the front button, so a crew ability is armed from the start.
		SortAbilityButtons();

		//populate premium ability panel
		var premiumAbilityData = GameSettingsManager.Instance.GameSettings.GetPremiumAbilities();

		var premiumButtonIndex = 0;
		// Creates one button per premium ability type, in the dictionary's enumeration order.
		premiumAbilityButtons = new PremiumAbilityButton[premiumAbilityData.Count];
		foreach (KeyValuePair<PremiumAbilityButton.PremiumAbilityType, PremiumAbility[]> pair in premiumAbilityData) {
			PremiumAbilityButton premiumAbilityButton = Instantiate(premiumAbilityButtonPrefab);
			premiumAbilityButton.transform.SetParent(premiumAbilityPanel, false);
			premiumAbilityButton.name = "PremiumButton - " + pair.Key;

			// Picks the tier that matches the bridge upgrade level, so each ability array needs at
			// least upgradeLevel + 1 entries, or an IndexOutOfRangeException is thrown.
			premiumAbilityButton.Init(this, pair.Value[SceneController.Instance.PlayerShip.Bridge.data.upgradeLevel], pair.Key);
			premiumAbilityButtons[premiumButtonIndex] = premiumAbilityButton;
			premiumButtonIndex++;
		}

		//name on playerhealthbar
		transform.Find("PlayerHealthBar/PlayerName").GetComponent<TextMeshProUGUI>().text = PlayerDataManager.Instance.PlayerName;
		//name on enemyhealthbar
		if (SceneController.Instance.CurrentLocation != null) {
			transform.Find("EnemyHealthBar/PlayerName").GetComponent<TextMeshProUGUI>().text =
				SceneController.Instance.CurrentLocation.encounter.GetLocalizedName();
		} else {
			transform.Find("EnemyHealthBar/PlayerName").GetComponent<TextMeshProUGUI>().text =
				LocalizationController.instance.Localize("ShipName_" + SceneController.Instance.EnemyShip.ShipController.ShipData.name);
		}

		// The player's shield bar appears only if some SHIELD room has a crew hero assigned. The
		// loop stops at the first such room.
		Room[] rooms = SceneController.Instance.PlayerShip.Rooms;
		bool hasCrewAtShield = false;
		for (int i = 0; i < rooms.Length; i++) {
			if (rooms[i].data.roomType == RoomType.SHIELD && rooms[i].FightRoom.crewHero != null) {
				hasCrewAtShield = true;
				break;
			}
		}
		playerShieldBar.gameObject.SetActive(hasCrewAtShield);

		rooms = SceneController.Instance.EnemyShip.Rooms;
		hasCrewAtShield = false;
		for (int i = 0; i < rooms.Length; i++) {
			if (rooms[i].data.roomType == RoomType.SHIELD && rooms[i].FightRoom.crewHero != null) {
				hasCrewAtShield = true;
				break;
			}
		}
		enemyShieldBar.gameObject.SetActive(hasCrewAtShield);

		retreatButton.SetInteractable(true);
	}

	/// <summary>
	/// Clicking a premium ability also drops any half-finished retreat confirmation.
	/// </summary>
	public void PremiumAbilityPointerClick(PremiumAbilityButton clickedButton, PointerEventData eventData) {
		CancelRetreat();
		SetSelectedPremium(clickedButton);
	}

	/// <summary>
	/// Premium selection toggles: clicking the same button twice leaves it referenced but with
	/// Selected false, and WorldClicked then ignores it. Any crew button is always deselected.
	/// </summary>
	private void SetSelectedPremium(PremiumAbilityButton newSelected) {
		if (selectedButton != null) selectedButton.Selected = false;
		selectedButton = null;
		if (selectedPremiumButton != null && selectedPremiumButton != newSelected) {
			selectedPremiumButton.Selected = false;
		}
		newSelected.Selected = !newSelected.Selected;
		selectedPremiumButton = newSelected;
	}

	/// <summary>
	/// Unlike the premium variant, this always selects and never toggles, and it clears any premium
	/// selection.
	/// </summary>
	private void SetSelected(AbilityButton newSelected) {
		if (selectedPremiumButton != null) selectedPremiumButton.Selected = false;
		selectedPremiumButton = null;
		if (selectedButton != null) selectedButton.Selected = false;
		newSelected.Selected = true;
		selectedButton = newSelected;
	}

	/// <summary>
	/// Destroys the buttons built by BuildFightUi, so the next BuildFightUi starts with empty
	/// panels. It also resets the retreat button.
	/// </summary>
	public void OnDisable() {
		endGamePanel.gameObject.SetActive(false);
		//Delete Buttons from Fight
		foreach (Transform child in abilityPanel) {
			Destroy(child.gameObject);
		}
		foreach (Transform child in premiumAbilityPanel) {
			Destroy(child.gameObject);
		}
		CancelRetreat();
	}

	public void ShowGameEndPanel(bool victory, EndGameReason message, float delay) {
		// The sleep timeout is restored before the scene check, so it is reset even when no panel
		// is shown.
		Screen.sleepTimeout = SleepTimeout.SystemSetting;
		if (SceneController.Instance.CurrentScene != Scene.FIGHT) return;
		
		if (victory) {
			endGamePanel.Show(victory, message, delay);
		} else {
			// With a delay of 3, the sound starts after 1 s, which is 2 s before the defeat screen
			// appears.
			defeatSound.PlayDelayed(delay-2f); // magic number for timing the sound :D
			DefeatScreen.Instance.Show(message, delay);
		}
	}

	/// <summary>
	/// Disables the button so repeated taps cannot start a second scene switch. The coroutine runs
	/// on SceneController, so it keeps going after this HUD closes.
	/// </summary>
	public void GoToStarmapClicked(TitanButton starmapButton, bool victory) {
		starmapButton.SetInteractable(false);
		SceneController.Instance.StartCoroutine(WaitSyncAndGoToStarmap(starmapButton, victory));
		CommonUi.Instance.CloseAllOverlays();
		CommonUi.Instance.overlayFadeOut.GetComponent<CanvasGroup>().interactable = true;
		SceneController.Instance.StartCoroutine(SceneController.Instance.PlayerShip.SetExhaustEffect(Ship.ExhaustEffect.None, 0));
	}

	/// <summary>
	/// Polls every 0.1 s while player data is syncing, and shows the loading wheel during each
	/// wait. After that, the build scene flag takes priority, then an expedition location, and
	/// otherwise the starmap is used.
	/// </summary>
	private IEnumerator WaitSyncAndGoToStarmap(TitanButton starmapButton, bool victory) {
		while (PlayerDataManager.Instance.IsSyncing) {
			CommonUi.Instance.ToggleServerRequestLoadingWheel(true, synced: true);
			yield return new WaitForSeconds(0.1f);
			CommonUi.Instance.ToggleServerRequestLoadingWheel(false, synced: true);
		}

		if (SceneController.Instance.GoToBuildSceneAfterBattle) {
			SceneController.Instance.SwitchToBuildScene();
		} else if (SceneController.Instance.CurrentLocation != null && SceneController.Instance.CurrentLocation.IsExpedition()) {
			SceneController.Instance.SwitchToExpeditionScene(victory);
		} else {
			SceneController.Instance.SwitchToStarmapScene(victory);
		}
		starmapButton.SetInteractable(true);
	}

	public void ShowRevivePanel(EndGameReason reason) {
		// Lets the device sleep while the revive choice is open. CloseRevivePanel switches back to
		// never sleeping.
		Screen.sleepTimeout = SleepTimeout.SystemSetting;
		revivePanel.Show(reason);
	}

	public void CloseRevivePanel() {
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		revivePanel.gameObject.SetActive(false);
	}

	/// <summary>
	/// Clicks are ignored after game over or whenever timeScale is not 1. A selected premium
	/// ability is tried first. If it is not charged, control falls through to the crew branch,
	/// which acts only when a crew button is selected.
	/// </summary>
	public void WorldClicked(PointerEventData eventData) {
		if (FightController.Instance.Gameover) return;
		if (Time.timeScale != 1f)
			return;

		if (selectedPremiumButton != null && selectedPremiumButton.Selected) {

			var premiumType = selectedPremiumButton.AbilityType;
			if (!ValidatePremiumAbilityPosition(premiumType, eventData.position)) {
				if (FightActionListener != null)
					FightActionListener.InvalidTarget();
				return;
			}

			if (selectedPremiumButton.IsCharged) {
				var targetPos = CameraControl.Instance.ScreenToWorldPoint(eventData.position);

				selectedPremiumButton.Shoot(targetPos);

				if (FightActionListener != null)
					FightActionListener.Shot();

				// Re-sorting reselects the front crew button, which also clears the premium
				// selection.
				SortAbilityButtons();
				return;
			} else {
				if (FightActionListener != null)
					FightActionListener.NoRoomReady();
				MessageSystem.Instance.Message(LocalizationController.instance.Localize("NO_ROOM_READY"));
			}
		}

		// The target rules follow the room type where the selected hero is currently working.
		if (selectedButton != null && selectedButton.CrewHero.CurrentTask != null) {
			FightRoom fightRoom = selectedButton.CrewHero.CurrentTask;
			var type = selectedButton.CrewHero.CurrentTask.Room.data.roomType;
			if (!ValidateAbilityPosition(type, eventData.position)) {
				if (FightActionListener != null)
					FightActionListener.InvalidTarget();
				return;
			}

			// A shot needs both a full charge and a room that can work. Otherwise the player gets
			// the "no room ready" message.
			if (fightRoom.IsCharged && fightRoom.CanWork) {
				var targetPos = CameraControl.Instance.ScreenToWorldPoint(eventData.position);

				fightRoom.Shoot(targetPos);

				if (FightActionListener != null)
					FightActionListener.Shot();

				SortAbilityButtons();
			} else {
				if (FightActionListener != null)
					FightActionListener.NoRoomReady();

				MessageSystem.Instance.Message(LocalizationController.instance.Localize("NO_ROOM_READY"));
			}
		}
	}

	/// <summary>
	/// Re-sorts the queue, which also reselects whichever button ends up at the front.
	/// </summary>
	public void RoomDestroyed(Room destroyedRoom) {
		SortAbilityButtons();
	}

	/// <summary>
	/// The owning ship decides which bar updates. The fill value is the ratio CurrentHp / MaxHp.
	/// </summary>
	public void UpdateBridgeHealthBar(FightRoom bridge) {
		float fillAmount = bridge.CurrentHp / bridge.MaxHp;
		var healthBar = bridge.Room.ParentShip.isPlayer ? playerHealthBar : enemyHealthBar;
		healthBar.UpdateBar(fillAmount);
	}

	public void UpdateShieldHealthBar(float value, bool isPlayer) {
		var shieldHealthBar = isPlayer ? playerShieldBar : enemyShieldBar;
		shieldHealthBar.UpdateBar(value);
	}

	/// <summary>
	/// On the second click, timeScale is reset to 1 before EndGame starts, and the button returns
	/// to its default look.
	/// </summary>
	public void RetreatClicked() {
		if (retreatMustConfirm) {
			CombatLog.Instance.Log(CombatLog.EventType.EVENT, true, "RETREAT");
			Time.timeScale = 1f;
			SceneController.Instance.StartCoroutine(FightController.Instance.EndGame(false, EndGameReason.RETREAT));
			CancelRetreat();
		} else {
			retreatButton.image.overrideSprite = confirmButtonSprite;
			retreatMustConfirm = true;
			retreatText.text = LocalizationController.instance.Localize("ConfirmWindow_Confirm");
		}
	}

	public void CancelRetreat() {
		retreatButton.image.overrideSprite = defaultButtonSprite;
		retreatMustConfirm = false;
		retreatText.text = LocalizationController.instance.Localize("Fight_Retreat");
	}

	/// <summary>
	/// Both premium types must target a point inside the enemy ship. Any other type throws
	/// NotImplementedException, so each new premium type needs a case here.
	/// </summary>
	private static bool ValidatePremiumAbilityPosition(PremiumAbilityButton.PremiumAbilityType type,
			Vector2 screenPos) {
		switch (type) {
			case PremiumAbilityButton.PremiumAbilityType.THERMALBEAM: 
			case PremiumAbilityButton.PremiumAbilityType.MEGABOMB:
				var worldPos = CameraControl.Instance.ScreenToWorldPoint(screenPos);
				if (!SceneController.Instance.EnemyShip.IsWithinShip(worldPos)) {
					MessageSystem.Instance.Message(LocalizationController.instance.Localize("Fight_ShootInsideEnemy"));
					return false;
				}
				return true;
			default:
				throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Shield rooms accept any point. Repair needs a friendly room that is neither destroyed nor at
	/// full HP. Weapon rooms need a point inside the enemy ship. Every failed check shows a message
	/// and returns false, and unlisted room types throw.
	/// </summary>
	private static bool ValidateAbilityPosition(RoomType type, Vector2 screenPos) {
		switch (type) {
			case RoomType.SHIELD:
				return true;
			case RoomType.REPAIR_STATION:
				var worldPos = CameraControl.Instance.ScreenToWorldPoint(screenPos);
				var room = SceneController.Instance.PlayerShip.GetRoomAtPosition(worldPos);
				if (room == null) {
					MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_No_Friendly_Room"));
					return false;
				}
				if (room.FightRoom.IsDestroyed) {
					MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_NoRepair_Destoyed_Room"));
					return false;
				}
				// A room counts as full when its HP is within 0.1 of the maximum.
				if (Math.Abs(room.FightRoom.CurrentHp - room.FightRoom.MaxHp) < 0.1f) {
					MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Target_Room_Full_HP"));
					return false;
				}
				return true;
			case RoomType.LASER:
			case RoomType.ROCKET:
			case RoomType.EMP:
			case RoomType.PLASMA:
				worldPos = CameraControl.Instance.ScreenToWorldPoint(screenPos);
				if (!SceneController.Instance.EnemyShip.IsWithinShip(worldPos)) {
					MessageSystem.Instance.Message(LocalizationController.instance.Localize("Fight_ShootInsideEnemy"));
					return false;
				}
				return true;
			default:
				throw new NotImplementedException();
			}
	}

	/// <summary>
	/// Orders the queue by time until fully charged, breaking ties by previous queue position, and
	/// puts buttons whose hero has no task last in array order. It then lays the buttons out left
	/// to right, selects the front one and animates each button into its place.
	/// </summary>
	public void SortAbilityButtons(bool sortInstantly = false) {
		List<FightRoom> readyRooms = new List<FightRoom>();
		Dictionary<FightRoom, AbilityButton> fRoomAButtonMapping = new Dictionary<FightRoom, AbilityButton>();
		foreach (var abilityButton in abilityButtons) {
			// If two heroes share the same task room, Dictionary.Add throws.
			if (abilityButton.CrewHero != null && abilityButton.CrewHero.CurrentTask != null) {
				readyRooms.Add(abilityButton.CrewHero.CurrentTask);
				fRoomAButtonMapping.Add(abilityButton.CrewHero.CurrentTask, abilityButton);
			}
		}
		//sort ready rooms to place in sorted order.
		readyRooms = readyRooms.OrderBy(o => o.FullyChargedIn()).ToList();
		List<AbilityButton> orderedButtons = new List<AbilityButton>();
		foreach (FightRoom r in readyRooms) {
			AbilityButton a = fRoomAButtonMapping[r];
			//insert the ability button to keep the fully charged sort while expanding the charge bar in queue order
			bool inserted = false;
			// The tie handling runs only when this room charges at the same moment as the last
			// placed button. For example, if the last button has index 2 and this one has index 1,
			// the check succeeds at the last slot and this button is inserted ahead of it.
			if (orderedButtons.Count > 0 && r.FullyChargedIn() == orderedButtons[orderedButtons.Count - 1].CrewHero.CurrentTask.FullyChargedIn()) {
				for (int i = orderedButtons.Count - 1; i >= 0; i--) {
					//insert in front of rooms that are ready LATER or SAME time AND HAVE HIGHER index
					if (orderedButtons[i].index >= a.index || orderedButtons[i].CrewHero.CurrentTask.FullyChargedIn() < r.FullyChargedIn()) {
						orderedButtons.Insert(i, a);
						inserted = true;
						break;
					}
				}
			}
			//if all rooms before this room have smaller indexes or are ready earlier, then just place it after
			//rooms ready earlier or at same time, but with lower index (this is likely, as the sort is stable)
			if (!inserted) {
				orderedButtons.Add(a);
			}
		}
		foreach (var abilityButton in abilityButtons) {
			if (!orderedButtons.Contains(abilityButton))
				orderedButtons.Add(abilityButton);
		}
		//now sorted list should have all the ability buttons..

		float posX; 
		// Slots start at 0.6 × size, and the gap after the front slot adds 0.1 × size for its
		// larger scale. With size 84.8, the slots are 50.88, then 154.16 (+103.28), then 248.96
		// (+94.8).
		posX = abilitySize * 0.6f;
		int sortIndex = 0;
		foreach (AbilityButton ability in orderedButtons) {
			float scale = 1f;
			// Stops the previous animation so the new one starts from the rect's current, partly
			// moved state.
			if (abilityCoroutines.ContainsKey(ability)) {
				SceneController.Instance.StopCoroutine(abilityCoroutines[ability]);
				abilityCoroutines.Remove(ability);
			}
			if (sortIndex == 0) {
				SetSelected(ability);
				scale = 1.2f;
			}

			// A button moving to a later slot than its old index first hops up and shrinks, so it
			// passes over the others. The index is overwritten only after this comparison.
			abilityCoroutines.Add(ability, SceneController.Instance.StartCoroutine(moveAbilityInQueue(ability.rect, posX, scale, sortIndex > ability.index, sortInstantly)));
			ability.index = sortIndex;

			posX += abilitySize + 10 + (sortIndex == 0 ? abilitySize * 0.1f : 0);

			sortIndex++;
		}
	}

	/// <summary>
	/// Animates in three phases: an optional shrink to 0.3 × size while rising to y = abilitySize
	/// over 5 ticks, a horizontal move over 15 ticks, then a grow to targetScale × size while
	/// dropping to y 0 over 5 ticks. Each step is computed from the current values; for example,
	/// 84.8 shrinks by -11.872 per tick to 25.44.
	/// </summary>
	IEnumerator moveAbilityInQueue(RectTransform ability, float targetPosX, float targetScale, bool moveUpAndScaleDownFirst, bool sortInstantly) {
		int movementTicks = 15;
		int scalingTicks = 5;
		if (moveUpAndScaleDownFirst) {
			float scaleDownPerScalingTick = (abilitySize * 0.3f - ability.sizeDelta.x) / scalingTicks;
			float deltaYUpPerScalingTick = (abilitySize - ability.anchoredPosition.y) / scalingTicks;
			for (int i=0; i<scalingTicks; i++) {
				ability.sizeDelta += Vector2.one * scaleDownPerScalingTick;
				ability.anchoredPosition += new Vector2(0, deltaYUpPerScalingTick);
				if(!sortInstantly)
					yield return new WaitForSeconds(0.01f);
			}
		}
		float deltaXPerMovementTick = (targetPosX - ability.anchoredPosition.x) / movementTicks;
		for (int i=0; i<movementTicks; i++) {
			ability.anchoredPosition += new Vector2(deltaXPerMovementTick, 0);
			if (!sortInstantly)
				yield return new WaitForSeconds(0.01f);
		}
		float scaleUpPerScalingTick = (abilitySize*targetScale - ability.sizeDelta.x) / scalingTicks;
		float deltaYDownPerScalingTick = (-ability.anchoredPosition.y) / scalingTicks;
		for (int i = 0; i < scalingTicks; i++) {
			ability.sizeDelta += Vector2.one * scaleUpPerScalingTick;
			ability.anchoredPosition += new Vector2(0, deltaYDownPerScalingTick);
			if (!sortInstantly)
				yield return new WaitForSeconds(0.01f);
		}
		// In instant mode all the ticks run in one frame, followed by a single wait until the end
		// of that frame.
		if (sortInstantly)
			yield return new WaitForEndOfFrame();
	}
	
	/// <summary>
	/// When animated, group i starts sliding (i-1) × uiAnimationDelayPerElement after the first,
	/// and all groups are waited out before the children are deactivated. Left and right elements
	/// move in opposite directions.
	/// </summary>
	public IEnumerator HideUi(bool animateExit = false) {
		if (animateExit) {
			var delay = 0f;
			for (int i = 1; i <= movingElements.Count; i++) {
				foreach (var child in movingElements[i]) {
					var distance = uiAnimationDistance;
					if (isLeftUIElement(child)) {
						distance *= -1;
					}
					LeanTween.moveX(child.gameObject, child.position.x - distance, uiAnimationSpeed).setDelay(delay).setEase(LeanTweenType.easeInBack);
				}
				delay += uiAnimationDelayPerElement;
			}
			yield return new WaitForSeconds(delay + uiAnimationSpeed);
		}
		
		// Only children that were active and are not debug-only are recorded, so ShowUi restores
		// the earlier visibility.
		hiddenGameObjects = new List<GameObject>();
		foreach (Transform child in transform) {
			if (child.gameObject.GetComponent<OnlyInDebug>() == null && child.gameObject.activeSelf) {
				child.gameObject.SetActive(false);
				hiddenGameObjects.Add(child.gameObject);
			}
		}

		// Shifts the elements back by the same offset while they are hidden, and zeroes the alpha
		// for one frame so the jump cannot be seen.
		if (animateExit) {
			var canvasGroup = GetComponent<CanvasGroup>();
			canvasGroup.alpha = 0f;
			for (int i = 1; i <= movingElements.Count; i++) {
				foreach (var child in movingElements[i]) {
					var distance = uiAnimationDistance;
					if (isLeftUIElement(child)) {
						distance *= -1;
					}
					child.transform.position = new Vector3(child.position.x + distance, child.position.y, child.position.z);
				}
			}
			yield return new WaitForEndOfFrame();
			canvasGroup.alpha = 1f;
		}
	}

	/// <summary>
	/// Matches HideUi's animated wait. With 3 groups, a 0.1 s delay and a 0.5 s speed, this gives
	/// 0.8 s. ShowUi staggers each element instead, so it takes longer.
	/// </summary>
	public float GetUiAnimationTime() {
		return movingElements.Count * uiAnimationDelayPerElement + uiAnimationSpeed;
	}

	/// <summary>
	/// After a 0.2 s pause, each element is offset to the side and tweened back, with the delay
	/// growing per element rather than per group. The hidden children are reactivated once the
	/// tweens are queued.
	/// </summary>
	public IEnumerator ShowUi(bool animateEntry = false) {
		var delay = 0f;
		if (animateEntry) {
			yield return new WaitForSeconds(0.2f);
			for (int i = 1; i <= movingElements.Count; i++) {
				foreach (var child in movingElements[i]) {
					var distance = uiAnimationDistance;
					if (isLeftUIElement(child)) {
						distance *= -1;
					}
					child.position = new Vector3(child.position.x - distance, child.position.y, child.position.z);
					LeanTween.moveX(child.gameObject, child.position.x + distance, uiAnimationSpeed).setDelay(delay).setEase(LeanTweenType.easeOutBack);
					delay += uiAnimationDelayPerElement;
				}
			}
		}
		if (hiddenGameObjects != null) {
			foreach (var child in hiddenGameObjects) {
				child.SetActive(true);
			}
		}

		if (animateEntry && delay > 0f) {
			yield return new WaitForSeconds(delay + uiAnimationSpeed);
			// Snaps the elements to the positions recorded in Init, so repeated hide and show
			// cycles do not accumulate drift.
			foreach (var movingElement in movingElementsDefaultPos.Keys) {
				movingElement.position = movingElementsDefaultPos[movingElement];
			}
		}
	}

	/// <summary>
	/// Only the enemy bars and the premium panel count as the non-left side. Every other moving
	/// element, including the timer, the retreat button and the ability panel, counts as left.
	/// </summary>
	private bool isLeftUIElement(Transform uiElement) {
		if (uiElement.gameObject == enemyHealthBar.gameObject
			|| uiElement.gameObject == enemyShieldBar.gameObject
			|| uiElement.gameObject == premiumAbilityPanel.gameObject) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// The pause time is recorded on every pause. On resume, the suspended duration is added to
	/// PauseTimeMS only during a running post-revive fight with no overlay open.
	/// </summary>
	void OnApplicationPause(bool paused) {
		if (paused) {
			fightPausedTime = TitanTime.TitanNow();
		}
		if (!paused && FightController.Instance.FightStarted && FightController.Instance.FightStartedAfterRevive && !FightController.Instance.Gameover && !CommonUi.Instance.IsOverlayOpen()) {
			DialogController.Instance.PlayDialogDynamic("DynamicDialogue_ResumingBattle");
			// Adding pause duration to the effective fight duration
			FightController.Instance.PauseTimeMS += (long)TitanTime.TitanNow().Subtract(fightPausedTime).TotalMilliseconds;
		}
	}

	/// <summary>
	/// Handles the back button in priority order: the hero selection closes to the starmap, then
	/// the end panel advances, and finally the retreat flow starts.
	/// </summary>
	public void AndroidBackButtonPressed() {
		if (FightHeroSelectionUI.Instance.gameObject.activeSelf) {
			FightHeroSelectionUI.Instance.StarmapClicked();
		} else if (endGamePanel.gameObject.activeSelf) {
			// If the starmap button is not visible yet, the back press skips the end animation.
			if (endGamePanel.goToStarmapButton.gameObject.activeSelf) {
				endGamePanel.GoToStarmapClicked();
			} else {
				endGamePanel.SkipAnimation();
			}
		} else if (retreatButton.gameObject.activeSelf) {
			// A back press behaves like the retreat button: the first press asks for confirmation
			// and the second retreats.
			RetreatClicked();
		} 
	}

}
