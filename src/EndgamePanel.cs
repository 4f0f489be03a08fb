/*
 * Drives the panel shown when a fight ends. Show stores the result and runs ShowInternal on the
 * SceneController, which waits out a delay and any pending battle-finished request, plays the
 * victory or defeat banner and sound, then adds reward displays one at a time and hero cards for
 * hero XP. Init must run first, because it finds the child objects and wires the two buttons that
 * every other method uses. The ad button leads through WatchAdClicked to TreasureBoxAdFinished,
 * which confirms the watched ad with a server request, opens the treasure chest and grants its
 * loot. UpdateAdChestButton chooses between a countdown and a watch prompt, using
 * PreviousWatchTreasureBox to spot a chest already claimed for the current availability time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Facebook.Unity;
using TMPro;
using UnityEngine;
using ExtensionMethods;

public class EndgamePanel : MonoBehaviour
{
	public EndgamePanel()
	{
	}
	

	public AudioClip defeatSound;
	public AudioSource endGameSource;
	public AudioClip victorySound;
	public HeroCard heroCardPrefab;
	private Animation anim;
	private TextMeshProUGUI defeatTitle;
	public TitanButton goToStarmapButton;
	/// <summary>
	/// Availability time of the chest already claimed. Init sets it to DateTime.MaxValue so it
	/// matches no real availability time until OpenTreasureInternal copies TreasureBoxAvailableAt
	/// into it.
	/// </summary>
	public DateTime PreviousWatchTreasureBox;
	public TitanButton watchAdForChestButton;
	private RectTransform commanderPanel;
	private LootDisplayContainer rewardPanel;
	private GameObject victoryHeader;
	private TextMeshProUGUI victoryTitle;
	/// <summary>
	/// Handle of the running ShowInternal, kept so a later Show can stop it before starting a new
	/// one.
	/// </summary>
	private Coroutine animationCoroutine;
	private bool victory;

	/// <summary>
	/// Finds children by fixed hierarchy paths, so renaming any of them makes Find return null and
	/// the GetComponent call after it throw.
	/// </summary>
	public void Init()
	{
		victoryTitle = transform.Find("VictoryHeader/Text").GetComponent<TextMeshProUGUI>();
		defeatTitle = transform.Find("DefeatTitle").GetComponent<TextMeshProUGUI>();
		victoryHeader = transform.Find("VictoryHeader").gameObject;
		rewardPanel = transform.Find("Other/RewardPanel/Content").GetComponent<LootDisplayContainer>();
		commanderPanel = (RectTransform) transform.Find("Other/CommanderPanel");
		anim = GetComponent<Animation>();

		watchAdForChestButton = transform.Find("Other/OpenTreasureButton").GetComponent<TitanButton>();
		watchAdForChestButton.onClick.AddListener(WatchAdClicked);
		watchAdForChestButton.transform.Find("Text").GetComponent<TextMeshProUGUI>().text =
			LocalizationController.instance.Localize("VideoAds_FreeChest");

		goToStarmapButton = transform.Find("Other/GoToStarmapButton").GetComponent<TitanButton>();
		goToStarmapButton.onClick.AddListener(GoToStarmapClicked);

		transform.Find("Other").GetComponent<TitanButton>().DisableButtonSound();

		PreviousWatchTreasureBox = DateTime.MaxValue;
	}

	public void GoToStarmapClicked()
	{
		FightUi.Instance.GoToStarmapClicked(goToStarmapButton, victory);
	}

	private void WatchAdClicked()
	{
		// Checked again at click time, since ad availability can change after UpdateAdChestButton
		// set the button's interactable state.
		if (AdManager.Instance.VideoAdAvailable())
		{
			AdManager.Instance.ShowVideoAd(AdManager.AdType.TREASUREBOX, (x) =>
			{
				TreasureBoxAdFinished(x);
			});
		}
		//If the ad is unavailable after all and the player have clicked on the disabled video ad button.
		else if (!AdManager.Instance.VideoAdAvailable())
		{
			// Disabling the button stops the player from getting the same message again with
			// further clicks.
			watchAdForChestButton.SetInteractable(false);
			MessageSystem.Instance.Message((LocalizationController.instance.Localize("VideoAds_NoAdAvailable")));
		}
	}
	public void TreasureBoxAdFinished(bool successful)
	{
		// Runs on the SceneController rather than on this panel, so the coroutine keeps going
		// after it deactivates this panel further on.
		SceneController.Instance.StartCoroutine(TreasureBoxAdFinishedInternal(successful));
	}
	IEnumerator TreasureBoxAdFinishedInternal(bool successful)
	{
		if (successful)
		{
			// The lowercased ad type name fills the placeholder in the callback URL template.
			string url = string.Format(Properties.instance.urls.client.videoAdCallback, AdManager.AdType.TREASUREBOX.ToString().ToLower());
			TitanWWW www = new TitanWWW(url, null, false, false, string.Empty);
			// A failed server answer turns the ad result into a failure, so the chest opens only
			// after the server has accepted the watched ad.
			yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www, true));
			if (!www.answer.isSuccess)
			{
				successful = false;
			}
		}

		if (successful)
		{
			// The chest model is created once and reused, placed under the camera overlay at a
			// fixed local position and rotation.
			if (ExpeditionUi.Instance.treasureModelContainer == null)
			{
				ExpeditionUi.Instance.treasureModelContainer =
				Instantiate(ExpeditionUi.Instance.treasureModelContainerPrefab);
				ExpeditionUi.Instance.treasureModelContainer.transform.parent = null;
				ExpeditionUi.Instance.treasureModelContainer.transform.SetParent(CameraControl.Instance.CameraModelOverlay.transform); 
				ExpeditionUi.Instance.treasureModelContainer.transform.localPosition = new Vector3(0, -0.07f, 1.2f);
				ExpeditionUi.Instance.treasureModelContainer.transform.localRotation = new Quaternion(0, 1, 0, 1);
				ExpeditionUi.Instance.treasureModelContainer.transform.Rotate(new Vector3(10, 160, 20));
			}
			
			gameObject.SetActive(false);

			//Activate the current tresaureChest
			if (FightController.Instance.treasureBoxLoot == null)
			{
				MessageSystem.Instance.Message(LocalizationController.instance.Localize("VideoAds_FailedToCompleteAd"));
				CommonUi.Instance.SwitchOverlay(gameObject, true);
				UpdateAdChestButton();
				throw new TitanException("Client catch - TreasureBox reward was null just before it was supposed to open. Need to find out why this happens!", TitanErrorCode.UNKNOWN);
			} 
			ExpeditionUi.Instance.treasureModelContainer.SetActive(true);
			ExpeditionUi.Instance.treasureModelContainer.transform.Find("TreasureChests").GetComponent<Animation>().Play();
			ExpeditionUi.Instance.treasureModelBottom.GetComponent<MeshRenderer>().material = ExpeditionUi.Instance.standardChestRef;
			ExpeditionUi.Instance.treasureModelLid.GetComponent<MeshRenderer>().material = ExpeditionUi.Instance.standardChestRef;

			SceneController.Instance.StartCoroutine(OpenTreasureInternal());
		}
		else
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("VideoAds_FailedToCompleteAd"));
			CommonUi.Instance.SwitchOverlay(gameObject, true);
			UpdateAdChestButton();
			throw new TitanException("VideoAD for TreasureBox was watched but returned unsuccsessful ", TitanErrorCode.UNKNOWN);
		}
	}
	IEnumerator OpenTreasureInternal()
	{
		
		// Waits for the chest animation to finish before granting anything.
		yield return SceneController.Instance.StartCoroutine(ExpeditionUi.Instance.PlayAnimationThenReset());
		watchAdForChestButton.transform.Find("TimerText").gameObject.SetActive(false);
		watchAdForChestButton.SetInteractable(false);
		// From now on UpdateAdChestButton treats the chest as claimed until TreasureBoxAvailableAt
		// changes.
		PreviousWatchTreasureBox = PlayerDataManager.Instance.TreasureBoxAvailableAt;
		LeanTween.scale(ChestsRewardWindow.Instance.gameObject, Vector3.one, .3f);
		ExpeditionUi.Instance.HideChestUiPlusModel();
		// The loot is granted locally with the video-ad source, shown in the rewards window, then
		// cleared so UpdateAdChestButton keeps the button disabled.
		PlayerDataManager.Instance.WinLootLocal(FightController.Instance.treasureBoxLoot, CurrencySource.VIDEO_AD, false, null, null);
		ChestsRewardWindow.Instance.Open(FightController.Instance.treasureBoxLoot, false, true);
		FightController.Instance.treasureBoxLoot = null;
	}

	/// <summary>
	/// The button is disabled when the chest is not yet available, there is no loot, or the current
	/// availability time equals the one already claimed. Example: availability 90 seconds ahead and
	/// not claimed shows a 90-second countdown; availability past but already claimed shows the
	/// watch text on a disabled button. Otherwise the button is enabled only while a video ad is
	/// available.
	/// </summary>
	public void UpdateAdChestButton()
	{
		var timerText = watchAdForChestButton.transform.Find("TimerText").GetComponent<TextMeshProUGUI>();
		timerText.gameObject.SetActive(true);
		var watchAdText = watchAdForChestButton.transform.Find("WatchAdText").GetComponent<TextMeshProUGUI>();
		
		if (PlayerDataManager.Instance.TreasureBoxAvailableAt.ToUniversalTime() > TitanTime.TitanUtcNow()
			|| FightController.Instance.treasureBoxLoot == null
			|| PreviousWatchTreasureBox.ToUniversalTime().TotalSeconds() == PlayerDataManager.Instance.TreasureBoxAvailableAt.ToUniversalTime().TotalSeconds())
		{
			// Negative once the availability time has passed, but it is shown only in the branch
			// where that time is still ahead.
			TimeSpan timeSpan = PlayerDataManager.Instance.TreasureBoxAvailableAt.ToUniversalTime().Subtract(TitanTime.TitanUtcNow());
			if (PreviousWatchTreasureBox.ToUniversalTime().TotalSeconds() != PlayerDataManager.Instance.TreasureBoxAvailableAt.ToUniversalTime().TotalSeconds()
				&& PlayerDataManager.Instance.TreasureBoxAvailableAt.ToUniversalTime() > TitanTime.TitanUtcNow())
			{
				//Not time to get another chest so display the wait time
				timerText.gameObject.SetActive(true);
				watchAdText.gameObject.SetActive(false);
				timerText.text = LocalizationController.instance.Localize("VideoAds_In") + " " + ExtensionMethods.Utils.FormatAsDurationStatic((int)timeSpan.TotalSeconds, 2, false);
			}
			else
			{
				//Time to get another chest, but as we watched the previous timer reset and so the timer text should be removed
				timerText.gameObject.SetActive(false);
				watchAdText.gameObject.SetActive(true);
				watchAdText.text = LocalizationController.instance.Localize("VideoAds_Watch");
			}
			watchAdForChestButton.SetInteractable(false);
		}
		else
		{
			watchAdText.text = LocalizationController.instance.Localize("VideoAds_Watch");
			timerText.gameObject.SetActive(false);
			watchAdText.gameObject.SetActive(true);
			
			watchAdForChestButton.SetInteractable(AdManager.Instance.VideoAdAvailable());
        }
	}
	
	public void Show(bool victory, EndGameReason message, float delay)
	{
		// Stored for GoToStarmapClicked, which passes it on with the button.
		this.victory = victory;
		// Stopping a run still in progress keeps two sequences from writing to the same panel at
		// once.
		if(animationCoroutine != null)
			SceneController.Instance.StopCoroutine(animationCoroutine);
		animationCoroutine = SceneController.Instance.StartCoroutine(ShowInternal(victory, message, delay));
	}

	private IEnumerator ShowInternal(bool victory, EndGameReason message, float delay)
	{
		MusicManager.Instance.StopMusic();

		victoryHeader.SetActive(false);
		yield return new WaitForSeconds(delay);

		//Whole scene changed while we were waiting to show the victory/defeat banner - abort!
		if (SceneController.Instance.CurrentScene != Scene.FIGHT)
			yield break;
		
		// Polls every 0.1 seconds with the loading wheel showing, so the panel appears only once
		// the battle-finished request is no longer pending.
		while (FightController.WaitingForBattleFinishedRequest)
		{
			CommonUi.Instance.ToggleServerRequestLoadingWheel(true, true, false);
			yield return new WaitForSeconds(.1f);
		}
		CommonUi.Instance.ToggleServerRequestLoadingWheel(false, true, false);

		// Both buttons stay hidden during the sequence and come back at its end.
		goToStarmapButton.gameObject.SetActive(false);
		watchAdForChestButton.gameObject.SetActive(false);
		gameObject.SetActive(true);

		if (victory)
		{
			// The localization key is "Fight_" followed by the EndGameReason name.
			victoryTitle.text = LocalizationController.instance.Localize("Fight_" + message);
			victoryHeader.GetComponentsInChildren<Animation>(true)[0].Play();
		}
		else
		{
			defeatTitle.text = LocalizationController.instance.Localize("Fight_" + message);
		}
		victoryHeader.SetActive(victory);
		// The defeat title stays hidden until the clip has played, then shows only on defeat.
		defeatTitle.gameObject.SetActive(false);

		goToStarmapButton.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SceneController.Instance.GoToBuildSceneAfterBattle ? LocalizationController.instance.Localize("Fight_GoToShip") : LocalizationController.instance.Localize("Fight_Starmap");
		endGameSource.PlayOneShot(victory ? victorySound : defeatSound);


		EncounterData encounterData = SceneController.Instance.CurrentLocation != null ? SceneController.Instance.CurrentLocation.encounter : null;

		// The encounter is cleared only on a win at a location that is neither an expedition nor
		// the league location.
		if (victory && SceneController.Instance.CurrentLocation != null && (!SceneController.Instance.CurrentLocation.IsExpedition() &&
		                SceneController.Instance.CurrentLocation.locationId!=StarmapManager.Instance.leagueFakeLocationID))
		{
			PlayerDataManager.Instance.ClearEncounterAtLocation(SceneController.Instance.CurrentLocation.locationId);
		}

		rewardPanel.Clear();
		// Destroy is deferred to the end of the frame, so childCount and the child indices stay
		// stable during this loop.
		for (int i = 0; i < commanderPanel.childCount; i++)
		{
			Destroy(commanderPanel.GetChild(i).gameObject);
		}

		anim.Play();

		// On defeat the fade overlay turns on 2.5 seconds into the clip, on victory at once; the
		// next wait covers the rest, so a 4-second clip on defeat waits 2.5 then 1.5 seconds.
		float fadeoutWaitTime = victory ? .0f : 2.5f;
		yield return new WaitForSeconds(fadeoutWaitTime);
		CommonUi.Instance.overlayFadeOut.SetActive(true);
		CommonUi.Instance.overlayFadeOut.GetComponent<CanvasGroup>().interactable = false;

		yield return new WaitForSeconds(anim.clip.length - fadeoutWaitTime);

		defeatTitle.gameObject.SetActive(!victory);

		// Reset on every run, because SkipAnimation may have shortened it during an earlier one.
		rewardPanel.animationTime = .5f;

		if (victory && encounterData != null)
		{
			// Zero without an alliance, so no bonus text is added.
			float allianceResBonusFactor = 0.0f;
			bool bonus = false;
			if (PlayerDataManager.Instance.Alliance != null)
			{
				allianceResBonusFactor =
					(float)GameSettingsManager.Instance.GameSettings.allianceSettings
						.GetResourceBonus(PlayerDataManager.Instance.Alliance, false).resourceBonus;
				bonus = allianceResBonusFactor > 0;
			}
			
			if (encounterData.reward.currency != null)
			{
				// Only coins, titanium and uranium get the green bonus text: 200 coins with a 0.1
				// factor show "+20", from rounding 200 × 0.1.
				CurrencyBag currenciesWithBonus = new CurrencyBag
				{
					coins = encounterData.reward.currency.coins,
					titanium = encounterData.reward.currency.titanium,
					uranium = encounterData.reward.currency.uranium
				};
				LootDisplay[] displays = currenciesWithBonus.GetDisplays();
				foreach (LootDisplay currencyDisplay in displays)
				{
					yield return SceneController.Instance.StartCoroutine(rewardPanel.AddAnimatedDisplay(currencyDisplay,
						null,
						bonus ? "<color=#00FF21FF>+" + Mathf.RoundToInt(currencyDisplay.amount*allianceResBonusFactor) + "</color>" : string.Empty, false));

				}

				//Add the rest of the currency
				CurrencyBag currenciesWithoutBonus = new CurrencyBag(encounterData.reward.currency);
				// Leaves the currencies other than those three, which are shown without bonus
				// text.
				currenciesWithoutBonus.Remove(currenciesWithBonus);
				displays = currenciesWithoutBonus.GetDisplays();
				foreach (LootDisplay currencyDisplay in displays)
				{
					yield return SceneController.Instance.StartCoroutine(
						rewardPanel.AddAnimatedDisplay(currencyDisplay, null, null, false));

				}
			}

			// Each yield waits for the previous display's animation, so rewards appear one after
			// another.
			foreach (var display in encounterData.reward.GetDisplays(true))
			{
				yield return SceneController.Instance.StartCoroutine(rewardPanel.AddAnimatedDisplay(display, null, null, false));
			}

			if (SceneController.Instance.CurrentLocation != null && SceneController.Instance.CurrentLocation.IsExpedition())
			{
				var display = LootDisplay.GetExpeditionChestLootDisplay();
				yield return SceneController.Instance.StartCoroutine(rewardPanel.AddAnimatedDisplay(display, null, null, false));
			}

			if (encounterData.rankingPointsReward > 0)
			{
				var display = LootDisplay.GetRankingPointsLootDisplay(encounterData.rankingPointsReward);
				yield return SceneController.Instance.StartCoroutine(rewardPanel.AddAnimatedDisplay(display, null, null, false));
			}

			if (PlayerDataManager.Instance.League != null && SceneController.Instance.PlayerShip.Bridge.data.upgradeLevel>=GameSettingsManager.Instance.GameSettings.leagueSettings.bridgeLevelRequired)
			{
				var display = LootDisplay.GetHonorPointsLootDisplay(PlayerDataManager.Instance.CalculateHonorPoints());
				yield return SceneController.Instance.StartCoroutine(rewardPanel.AddAnimatedDisplay(display, null, null, false));
			}

			if (encounterData.heroXp > 0)
			{
				List<TitanClickable> titanClickabledToEnableAgain = new List<TitanClickable>();
				foreach (var hero in SceneController.Instance.PlayerShip.GetActiveHeroes())
				{
					// The card's button is removed and a TitanClickable added; it stays
					// non-interactable until the scale tween has had time to finish.
					var heroCard = Instantiate(heroCardPrefab);
					DestroyImmediate(heroCard.GetComponent<TitanButton>());
					var titanClickable = heroCard.gameObject.AddComponent<TitanClickable>();
					titanClickable.SetText(hero.GetHeroType().GetLocalizedFlavorText());
					heroCard.UpdateUI(hero, HeroCard.HeroCardType.XP_GAIN, false, false);
					heroCard.transform.SetParent(commanderPanel);
					heroCard.transform.localScale = Vector3.one*LootDisplayContainer.scaleDownFrom;
					titanClickable.interactable = false;
					titanClickabledToEnableAgain.Add(titanClickable);

					LeanTween.scale(heroCard.gameObject, Vector3.one, Math.Min(rewardPanel.animationTime, LootDisplayContainer.scaleDownTime));
				}
				CommonUi.Instance.rewardSource.Stop();
				CommonUi.Instance.rewardSource.Play();
				yield return new WaitForSeconds(Math.Min(rewardPanel.animationTime, LootDisplayContainer.scaleDownTime));
				foreach (var titanClickable in titanClickabledToEnableAgain)
				{
					titanClickable.interactable = true;
				}
			}
		}
		// The ad button is refreshed before both buttons are shown again, on victory and defeat
		// alike.
		UpdateAdChestButton();
		goToStarmapButton.gameObject.SetActive(true);
		watchAdForChestButton.gameObject.SetActive(true);
	}

	/// <summary>
	/// Shortens later reward animations and the hero-card scale time, which uses the smaller of
	/// this value and scaleDownTime; the next Show resets it to 0.5.
	/// </summary>
	public void SkipAnimation()
	{
		rewardPanel.animationTime = .01f;
	}
}
