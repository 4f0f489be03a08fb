/*
 * Fills the event expedition reward window and counts down the time left in the event. Init caches
 * the timer label and must run before TriggerAtInterval. UpdateUI reads the current expedition's
 * settings and the player's expedition tokens to mark each reward tier locked or unlocked and to
 * set the progress bar.
 */
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EventExpeditionRewardWindow : TimedScript {

	public static EventExpeditionRewardWindow Instance;
	private TextMeshProUGUI timerText;
	
	public void Init()
	{
		Instance = this;
		// Sets the TimedScript interval used with TriggerAtInterval to 1.
		interval = 1;

		var titleText = transform.Find("Window/InfoPanel/Timer/Header").GetComponent<TextMeshProUGUI>();
		// The header is formatted with an empty argument because the remaining time is shown in
		// the separate timer label.
		titleText.text = string.Format(LocalizationController.instance.Localize("Event_EndsIn"), string.Empty);

		timerText = transform.Find("Window/InfoPanel/Timer/TimerPanel/Text").GetComponent<TextMeshProUGUI>();
	}

	public void UpdateUI()
	{
		var expeditionSettings = GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId];
		//update hero png
		var heroPng = transform.Find("Window/InfoPanel/Description/Character").GetComponent<Image>();
		heroPng.sprite = expeditionSettings.eventExpeditionSettings.GetHeroType().GetSmallImage(true);
		// One-based, to match rewardIndex and the numbered grid boxes.
		int currentRewardLevel = expeditionSettings.eventExpeditionSettings.GetCurrentRewardTierIndex() + 1;
		int rewardIndex = 1;
		float progressionFactor = 0;
		foreach (GameSettings.EventExpeditionReward reward in expeditionSettings.eventExpeditionSettings.rewards)
		{
			bool isUnlocked = PlayerDataManager.Instance.CurrencyBag.expeditionToken >= reward.expeditionTokensRequired;
			// Grid boxes are named with a one-based index in parentheses, so the rewards array and
			// the grid children must line up.
			var rewardChest = transform.Find("Window/RewardPanel/Grid/EventRewardTiersBox (" + rewardIndex + ")");
			//update locked/unlocked display
			rewardChest.Find("Locked").gameObject.SetActive(!isUnlocked);
			rewardChest.Find("Locked").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("ExpeditionEvent_RewardLocked"), reward.expeditionTokensRequired);
			rewardChest.Find("Unlocked").gameObject.SetActive(isUnlocked);
			//update reward display
			LootDisplay lootDisplay = reward.GetLootDisplay();
			var lootDisplayContainer = rewardChest.Find("LootDisplayContainer").GetComponent<LootDisplayContainer>();
			lootDisplayContainer.Set(new [] { lootDisplay }, null);
			rewardChest.Find("RewardText").GetComponent<TextMeshProUGUI>().text = lootDisplay.displayString;
			string progressString = "";
			if (isUnlocked)
			{
				// Each unlocked tier fills an equal share of the bar, 1 / rewards.Length.
				progressionFactor += 1f / expeditionSettings.eventExpeditionSettings.rewards.Length;
			}
			if (!isUnlocked && rewardIndex == currentRewardLevel)
			{
				// Only a locked tier that is also the current tier adds partial progress, measured
				// from the previous tier's requirement. Example: requirements 10, 20, 30 with 15
				// tokens and current level 2 give 1/3 + (15 - 10) / (20 - 10) / 3 = 0.5.
				int currentRewardDistanceToEarlierReward = rewardIndex == 1 ? 0 : expeditionSettings.eventExpeditionSettings.rewards[rewardIndex - 2].expeditionTokensRequired; 
				progressString = PlayerDataManager.Instance.CurrencyBag.expeditionToken + "/" + reward.expeditionTokensRequired;
				progressionFactor += 
					(float) (PlayerDataManager.Instance.CurrencyBag.expeditionToken - currentRewardDistanceToEarlierReward)
					/ (float) (reward.expeditionTokensRequired - currentRewardDistanceToEarlierReward) / 
					expeditionSettings.eventExpeditionSettings.rewards.Length; 
			}
			rewardChest.Find("ProgressText").GetComponent<TextMeshProUGUI>().text = progressString;
			rewardIndex++;
		}
		transform.Find("Window/ProgressPanel/Panel").GetComponent<Slider>().value = progressionFactor;
	}

	public override void TriggerAtInterval()
	{
		// Seconds until availableUntil, compared in UTC against TitanUtcNow and truncated to an
		// int; it goes negative once the event has ended.
		int remainingSeconds = (int)GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId]
			.eventExpeditionSettings.availableUntil.ToUniversalTime().Subtract(TitanTime.TitanUtcNow()).TotalSeconds;
		timerText.text =  remainingSeconds.FormatAsDurationDynamic();
	}

	public void CloseClicked()
	{
		CommonUi.Instance.CloseAllOverlays();
	}
}
