/*
 * A map location drawn as a treasure chest instead of an encounter. Init builds the base floater
 * and shows a closed basic chest. UpdateLocation replaces the base drawing entirely, choosing open
 * or closed and basic or premium chest sprites and tooltips, and keeps the same current-stage
 * click behavior as other locations.
 */
using UnityEngine.UI;

public class ExpeditionTreasure : ExpeditionLocation
{
	public string treasureId;

	public override void Init()
	{
		base.Init();

		// Runs after base.Init, which creates the floater this method edits.
		overrideLocationFloaterImage();
	}

	public void overrideLocationFloaterImage()
	{
		floater.Find("Encounter").gameObject.SetActive(true);
		Image encounterImage = floater.Find("Encounter/Image").GetComponent<Image>();

		encounterImage.sprite = ExpeditionUi.Instance.basicChestClosed;
	}

	/// <summary>
	/// Does not call the base version. Encounter data is ignored, and a boss only switches to
	/// premium chest art and tooltips.
	/// </summary>
	public override void UpdateLocation(EncounterData encounter, bool defeated, bool currentStage, Hero.HeroType boss = null)
	{
		var marker = floater.Find("Marker");
		currentStageIndicator.gameObject.SetActive(currentStage);

		marker.GetComponent<Image>().sprite = defeated ? ExpeditionUi.Instance.locationSpriteConquered : ExpeditionUi.Instance.locationSpriteEnemy;

		Image encounterImage = floater.Find("Encounter/Image").GetComponent<Image>();
		encounterImage.sprite = defeated ? ExpeditionUi.Instance.basicChestOpen : ExpeditionUi.Instance.basicChestClosed;

		TitanClickable clickable = encounterImage.GetComponent<TitanClickable>();
		clickable.onClick.RemoveAllListeners();
		clickable.SetText(defeated ? LocalizationController.instance.Localize("Tooltip_ExpeditionChestOpened") : LocalizationController.instance.Localize("Tooltip_ExpeditionChestClosed"));

		if (currentStage)
		{
			clickable.SetText(null);
			clickable.onClick.RemoveAllListeners();
			clickable.onClick.AddListener(delegate { ExpeditionUi.Instance.StageIndicatorClicked(); });
		}

		// The hero mask stays hidden for chests, whatever the arguments.
		floater.transform.Find("Encounter/Image/Mask").gameObject.SetActive(false);

		//Boss override
		if (boss != null)
		{
			encounterImage.sprite = defeated ? ExpeditionUi.Instance.premiumChestOpen : ExpeditionUi.Instance.premiumChestClosed;
			encounterImage.GetComponent<TitanClickable>().SetText(defeated ? LocalizationController.instance.Localize("Tooltip_ExpeditionPremiumChestOpened") : LocalizationController.instance.Localize("Tooltip_ExpeditionPremiumChestClosed"));
		}
	}

	/// <summary>
	/// Performs the same floater cleanup as the base location, for treasure objects.
	/// </summary>
	internal void OnDestroy()
	{
		if (floater != null)
		{
			Destroy(floater.gameObject);
		}
	}
}
