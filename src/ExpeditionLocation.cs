/*
 * Represents one stop on the expedition map, together with a UI floater that shows its marker,
 * encounter and tooltip. Init replaces any old floater with a fresh copy of the prefab held by
 * ExpeditionUi, registers it as an overlay and places it over the location. UpdateLocation then
 * redraws the floater from encounter, defeat, current-stage and boss data. UpdateFloaterPosition
 * keeps the floater over the object's screen position and scales it with camera zoom, and
 * OnDestroy removes the floater along with the location.
 */
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(BoxCollider))]
public class ExpeditionLocation : MonoBehaviour
{
	public string locationId;

	public RectTransform floater;

	public ParticleSystem currentStageIndicator;

	/// <summary>
	/// The setter keeps only the RectTransform of the given object.
	/// </summary>
	public GameObject Floater
	{
		get { return floater != null ? floater.gameObject : null; }
		set { floater = value.GetComponent<RectTransform>(); }
	}

	public virtual void Init()
	{
		RectTransform template = ExpeditionUi.Instance.locationFloaterPrefab;
		// Destroying the previous floater first keeps repeated Init calls from leaving extra
		// floaters behind.
		if (floater != null) Destroy(floater.gameObject);
		floater = Instantiate(template);
		ExpeditionUi.Instance.AddOverlay(floater.gameObject);
		// Init must run before UpdateLocation, which uses this indicator and the floater's child
		// paths.
		currentStageIndicator = floater.Find("CurrentStage").GetComponent<ParticleSystem>();
		UpdateFloaterPosition();
	}

	public virtual void UpdateLocation(EncounterData encounter, bool defeated, bool currentStage, Hero.HeroType boss = null)
	{
		var marker = floater.Find("Marker");
		currentStageIndicator.gameObject.SetActive(currentStage);

		marker.GetComponent<Image>().sprite = defeated ? ExpeditionUi.Instance.locationSpriteConquered : ExpeditionUi.Instance.locationSpriteEnemy;

		Image encounterImage = floater.Find("Encounter/Image").GetComponent<Image>();

		TitanClickable clickable = encounterImage.GetComponent<TitanClickable>();
		// Listeners are cleared on every update so that repeated calls do not stack click
		// handlers.
		clickable.onClick.RemoveAllListeners();
		clickable.SetText(defeated ? LocalizationController.instance.Localize("Tooltip_ExpeditionSkyGaurd") : LocalizationController.instance.Localize("Tooltip_ExpeditionPlayer"));

		// On the current stage the tooltip is removed, and a click goes to the stage indicator
		// handler instead.
		if (currentStage)
		{
			clickable.SetText(null);
			clickable.onClick.RemoveAllListeners();
			clickable.onClick.AddListener(delegate { ExpeditionUi.Instance.StageIndicatorClicked(); });
		}

		// Name and level start hidden and are shown again only when an encounter is given.
		floater.transform.Find("Encounter/Name").gameObject.SetActive(false);
		floater.transform.Find("Encounter/Level").gameObject.SetActive(false);
		if (boss != null)
		{
			encounterImage.sprite = ResourceLoader.Instance.Load<Sprite>("WorldMap/Textures/Floater_Worldmap_Type_Titan_Enemy");
			floater.Find("Encounter/Image/Mask").gameObject.SetActive(true);
			floater.Find("Encounter/Image/Mask/Hero").GetComponent<Image>().sprite = boss.GetSmallImage();
		}
		else
		{
			floater.Find("Encounter/Image/Mask").gameObject.SetActive(false);
			encounterImage.sprite = ResourceLoader.Instance.Load<Sprite>("WorldMap/Textures/Floater_Worldmap_Type_Pvp");
		}

		// Sprites follow an order of precedence. An encounter without a boss gets the PvP or AI
		// sprite according to isHuman, a boss keeps the titan sprite, and defeat below overrides
		// both with the victory sprite. With no encounter and no undefeated boss, the Encounter
		// node keeps whatever active state it already had.
		if (encounter != null)
		{
			floater.Find("Encounter").gameObject.SetActive(true);
			floater.transform.Find("Encounter/Name").gameObject.SetActive(true);
			floater.transform.Find("Encounter/Level").gameObject.SetActive(true);

			floater.transform.Find("Encounter/Name").GetComponent<TextMeshProUGUI>().text = encounter.GetLocalizedName();
			// A level of -1 shows as blank.
			floater.transform.Find("Encounter/Level").GetComponent<TextMeshProUGUI>().text = encounter.level != -1 ? encounter.level.ToString() : string.Empty;


			if (boss == null)
			{
				string path = "WorldMap/Textures/Floater_Worldmap_Type_";
				if (encounter.isHuman)
				{
					path += "Pvp";
				}
				else
				{
					path += "Ai";
				}

				encounterImage.sprite = ResourceLoader.Instance.Load<Sprite>(path);
			}

			encounterImage.material = null;
		}
		else if (boss != null && !defeated)
		{
			floater.Find("Encounter").gameObject.SetActive(true);
			floater.transform.Find("Encounter/Name").GetComponent<TextMeshProUGUI>().text = string.Empty;
			floater.transform.Find("Encounter/Level").GetComponent<TextMeshProUGUI>().text = string.Empty;
			floater.transform.Find("Encounter/Image").GetComponent<TitanClickable>().SetText(boss.GetLocalizedFlavorText());
		}

		if (defeated)
		{
			encounterImage.sprite = ExpeditionUi.Instance.VictoryFloater;
			floater.Find("Encounter/Image/Mask").gameObject.SetActive(false);
		}
	}

	public void UpdateFloaterPosition()
	{
		if (floater == null || ExpeditionUi.Instance == null)
		{
			return;
		}

		// Anchoring min and max to the same viewport point, with zero offset, pins the floater
		// over the location. The z of the viewport point is dropped.
		Vector2 normalizedViewportPos = CameraControl.Instance.Camera.WorldToViewportPoint(transform.position);
		floater.anchorMin = normalizedViewportPos;
		floater.anchorMax = normalizedViewportPos;
		floater.anchoredPosition = Vector2.zero;
		
		//Scaling



		var currentZoom = CameraControl.Instance.GetCurrentZoom();

		// Blends linearly between the UI's minimum and maximum floater scale by zoom. With min
		// 0.5, max 1 and zoom 0.5, the scale is 0.75.
		float scale = currentZoom * (ExpeditionUi.Instance.floaterScaleMax - ExpeditionUi.Instance.floaterScaleMin) + ExpeditionUi.Instance.floaterScaleMin;
		floater.localScale = new Vector3(scale, scale, scale);
	}

	/// <summary>
	/// The floater is instantiated as a separate object, so it is destroyed here along with the
	/// location.
	/// </summary>
	internal void OnDestroy()
	{
		if (floater != null)
		{
			Destroy(floater.gameObject);
		}
	}
}
