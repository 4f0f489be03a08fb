/*
 * Builds the expedition map each time the component is enabled. It checks that expedition data
 * exists, lays location markers along a path, places treasures between them and loads a
 * tier-specific background. Location positions are random but kept in PlayerPrefs per expedition
 * and tier, so the same layout returns on later visits. SetupLocations must run before
 * SetupTreasures, because treasure positions are computed from the positions it sets. The
 * background loads in a coroutine that waits for the scene container, so it can finish after Init
 * has returned and the UI has been updated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class ExpeditionController : MonoBehaviour
{
	public static ExpeditionController Instance
	{
		get;
		private set;
	}

	/// <summary>
	/// Non-treasure locations in ascending locationId order. SetupLocations rebuilds this list, and
	/// SetupTreasures reads it to place treasures.
	/// </summary>
	public List<ExpeditionLocation> stageLocations;

	/// <summary>
	/// Treasures in ascending treasureId order, rebuilt by SetupTreasures.
	/// </summary>
	public List<ExpeditionTreasure> stageTreasures;

	/// <summary>
	/// Background instance from the last SetupBackground run. It is destroyed before a new one is
	/// created, so re-enabling does not stack backgrounds.
	/// </summary>
	private GameObject currentBackground;

	private void Init()
	{
		SceneController.Instance.CurrentLocation = null;

		// This throws before Instance is assigned, so a failed entry leaves Instance holding its
		// previous value.
		if (PlayerDataManager.Instance.ExpeditionState == null)
		{
			throw new TitanException("Accessing Expedition scene without expedition data!");
		}

		Instance = this;

		SetupLocations();
		SetupTreasures();

		StartCoroutine(SetupBackground());

		ExpeditionUi.Instance.UpdateUI();
		ExpeditionUi.Instance.PlayEntryDialogueIfNecessary();

		ExpeditionState expState = PlayerDataManager.Instance.MapState.multiExpeditionState[SceneController.Instance.CurrentExpeditionId];
		// The reminder plays only when the current encounter has more than 1.3 times the ship's
		// power. With ship power 100, an encounter of 131 triggers it and one of 130 does not.
		if (expState.encounter != null && expState.encounter.power > SceneController.Instance.PlayerShip.GetPower() * 1.3f)
		{
			ExpeditionUi.Instance.PlayResetReminderDialogue();
		}
	}

	private void SetupLocations()
	{
		var componentLocations = new Dictionary<string, ExpeditionLocation>();

		foreach (var location in GetComponentsInChildren<ExpeditionLocation>())
		{
			// ExpeditionTreasure derives from ExpeditionLocation, so GetComponentsInChildren also
			// returns treasures. This exact type match drops them, and SetupTreasures handles them
			// instead.
			if (location.GetType() == typeof(ExpeditionTreasure))
			{
				continue;
			}

			// Add throws if two locations share a locationId.
			componentLocations.Add(location.locationId, location);
		}

		//Sort locations in id order
		var sortedLocationList = new List<string>(componentLocations.Keys);
		// Ids sort as strings, not numbers, so ids "10" and "2" sort as "10", "2".
		sortedLocationList.Sort();

		stageLocations = new List<ExpeditionLocation>();

		ExpeditionState expState = PlayerDataManager.Instance.MapState.multiExpeditionState[SceneController.Instance.CurrentExpeditionId];

		// The key includes the expedition id and tier, so each tier gets its own stored layout.
		string locationPrefKey = $"EXPEDITIONPOSITIONS_{SceneController.Instance.CurrentExpeditionId}_{expState.tier}";
		var locationPositions = JsonConvert.DeserializeObject<List<Vector3>>(PlayerPrefs.GetString(locationPrefKey, "[]"));

		// A stored layout is reused only if it has exactly one position per location. Any other
		// count, including the list from the "[]" default, regenerates every position.
		if (locationPositions.Count != sortedLocationList.Count)
		{
			locationPositions.Clear();

			for (int i = 0; i < sortedLocationList.Count; i++)
			{
				Vector3 pos = new Vector3();
				pos.x = UnityEngine.Random.Range(-40.00f, 6.00f);
				pos.y = 0.00f;

				if (i == 0)
				{
					pos.z = 0.00f;
				}
				else
				{
					// Each location sits 23 to 40 units further along negative z than the previous
					// one, so the path runs away from z 0, for example z 0, -30, -55.
					pos.z = locationPositions[locationPositions.Count - 1].z - UnityEngine.Random.Range(23.00f, 40.00f);
				}

				locationPositions.Add(pos);
			}
		}

		// The layout is written back on every setup, including when the stored one was reused.
		PlayerPrefs.SetString(locationPrefKey, JsonConvert.SerializeObject(locationPositions));
		PlayerPrefs.Save();

		var locationIndex = 0;

		foreach (var locationId in sortedLocationList)
		{
			var procLocation = componentLocations[locationId];
			procLocation.Init();
			stageLocations.Add(procLocation);
			// Positions are matched to locations by sorted index, so a renamed id that keeps the
			// count unchanged takes over the position stored at its new index.
			procLocation.transform.localPosition = locationPositions[locationIndex];
			locationIndex++;
		}
	}

	private void SetupTreasures()
	{
		var componentTreasures = new Dictionary<string, ExpeditionTreasure>();

		foreach (var treasure in GetComponentsInChildren<ExpeditionTreasure>())
		{
			componentTreasures.Add(treasure.treasureId, treasure);
		}

		//Sort treasures in id order
		var sortedTreasureList = new List<string>(componentTreasures.Keys);
		sortedTreasureList.Sort();

		stageTreasures = new List<ExpeditionTreasure>();

		//Init and position the treasures between the stage locations
		var locationIndex = 0;

		foreach (var treasureId in sortedTreasureList)
		{
			var procTreasure = componentTreasures[treasureId];
			procTreasure.Init();
			stageTreasures.Add(procTreasure);
			// Treasure i sits halfway between locations i and i+1. With locations at z 0 and -30,
			// treasure 0 lands at z -15, with x halfway between theirs. Every treasure past the
			// second-to-last location goes 20 units beyond the last location.
			if (locationIndex < stageLocations.Count - 1)
			{
				procTreasure.transform.localPosition = (stageLocations[locationIndex].transform.localPosition +
				                                        stageLocations[locationIndex + 1].transform.localPosition) / 2;
			}
			else
			{
				procTreasure.transform.localPosition = stageLocations[stageLocations.Count - 1].transform.localPosition + new Vector3(0, 0, -20);
			}
			locationIndex++;
		}
	}

	private IEnumerator SetupBackground()
	{
		if (currentBackground != null)
		{
			Destroy(currentBackground);
		}

		// Polls every 0.1 seconds until the scene container exists, because the background is
		// parented under its BackgroundLocator.
		while (SceneController.Instance.SceneContainer == null)
		{
			yield return new WaitForSeconds(0.1f);
		}
		
		
		GameSettings.ExpeditionSettings expSettings = GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId];

		currentBackground = Instantiate(ResourceLoader.Instance.Load<GameObject>("Expeditions/Backgrounds/" + expSettings.background));
		// Passing worldPositionStays false keeps the prefab's local transform relative to the
		// locator.
		currentBackground.transform.SetParent(SceneController.Instance.SceneContainer.transform.Find("BackgroundLocator"), false);

		var currentTier = PlayerDataManager.Instance.MapState.multiExpeditionState[SceneController.Instance.CurrentExpeditionId].tier;

		// All tier variants start hidden so that only the chosen one shows.
		foreach (Transform child in currentBackground.transform)
		{
			child.gameObject.SetActive(false);
		}

		Transform selectedChild;
		
		// Looks for a child named "T" plus the tier, falling back one tier at a time down to T1.
		// At tier 3 with only T1 and T2 present, T2 is chosen.
		do {
			selectedChild = currentBackground.transform.Find("T" + currentTier);
			currentTier--;
		} while (selectedChild == null && currentTier > 0);


		if (selectedChild == null)
		{
			throw new TitanException("No expedition background found for " + SceneController.Instance.CurrentExpeditionId);
		}

		selectedChild.gameObject.SetActive(true);

	}

	/// <summary>
	/// Init runs on every enable, rebuilding the locations, treasures and background each time.
	/// </summary>
	private void OnEnable()
	{
		Init();
	}
}
