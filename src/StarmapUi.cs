using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The UI of the star map view (child "HomeButton") and the locations shown on the map. Each
/// location gets a floater (a button with the enemy waiting there); clicking one selects it and
/// shows the attack panel ("AttackPanel" with "EnemyName" and "AttackButton").
/// </summary>
public class StarmapUi : MonoBehaviour
{
    public static StarmapUi Instance { get; private set; }

    public StarmapLocation[] Locations;

    /// <summary>
    /// A location with its collider and its floater.
    /// </summary>
    public StarmapLocation locationPrefab;

    /// <summary>
    /// The location whose attack panel is open; null when none is.
    /// </summary>
    public StarmapLocation SelectedLocation { get; private set; }

    private void OnEnable()
    {
        Instance = this;
    }

    private void OnDisable()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Shows the map's locations as StarmapManager loaded them, each with the encounter the
    /// player's map state has there.
    /// </summary>
    public void Show()
    {
        gameObject.SetActive(true);
        Transform container = transform.Find("LocationContainer");
        foreach (Transform child in container)
        {
            Destroy(child.gameObject);
        }
        SelectedLocation = null;
        transform.Find("AttackPanel").gameObject.SetActive(false);

        List<StarmapLocation> locations = new List<StarmapLocation>();
        foreach (StarmapRegionData region in StarmapManager.Instance.Regions)
        {
            foreach (StarmapLocationData data in region.locations)
            {
                StarmapLocation location = Instantiate(locationPrefab, container, false);
                location.name = data.locationId;
                location.data = data;
                TextMeshProUGUI text = location.Floater.GetComponent<TextMeshProUGUI>() ?? location.Floater.AddComponent<TextMeshProUGUI>();
                DiscoveredLocationData discovered = StarmapManager.Instance.GetDiscoveredLocation(data.locationId);
                if (data.locationType == StarmapLocationType.HOME)
                {
                    text.text = LocalizationController.instance.Localize("Starmap_Home");
                }
                else if (data.locationType == StarmapLocationType.EXPEDITION)
                {
                    text.text = LocalizationController.instance.Localize("ExpeditionName_" + ExpeditionIdAt(data.locationId));
                }
                else if (discovered != null && discovered.encounter != null)
                {
                    text.text = discovered.encounter.GetLocalizedName() + " (" + discovered.encounter.level + ")";
                }
                else
                {
                    text.text = LocalizationController.instance.Localize("Starmap_Empty");
                }
                TitanButton button = location.Floater.GetComponent<TitanButton>() ?? location.Floater.AddComponent<TitanButton>();
                button.onClick.AddListener(() => LocationClicked(location));
                locations.Add(location);
            }
        }
        Locations = locations.ToArray();
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Home goes back to the base; a location with an enemy opens the attack panel; an empty one
    /// tells so. A floater without its LocationFloater cannot be selected.
    /// </summary>
    public void LocationClicked(StarmapLocation location)
    {
        if (location.Floater.GetComponent<LocationFloater>() == null)
        {
            return;
        }
        if (location.data.locationType == StarmapLocationType.HOME)
        {
            SceneController.Instance.SwitchToBuildScene();
            return;
        }
        if (location.data.locationType == StarmapLocationType.EXPEDITION)
        {
            ExpeditionUi.ShowExpeditionWindow(ExpeditionIdAt(location.data.locationId));
            return;
        }
        DiscoveredLocationData discovered = StarmapManager.Instance.GetDiscoveredLocation(location.data.locationId);
        if (discovered == null || discovered.encounter == null)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("Starmap_Empty"));
            return;
        }
        SelectedLocation = location;
        Transform panel = transform.Find("AttackPanel");
        panel.Find("EnemyName").GetComponent<TextMeshProUGUI>().text = discovered.encounter.GetLocalizedName();
        panel.gameObject.SetActive(true);
    }

    /// <summary>
    /// The expedition whose entrance is at the location (GameSettings.expeditions' locationId).
    /// </summary>
    private static string ExpeditionIdAt(string locationId)
    {
        foreach (var expedition in GameSettingsManager.Instance.GameSettings.expeditions)
        {
            if (expedition.Value.locationId == locationId)
            {
                return expedition.Key;
            }
        }
        return null;
    }

    /// <summary>
    /// Attacks the enemy at the selected location.
    /// </summary>
    public void AttackClicked()
    {
        if (SelectedLocation == null)
        {
            return;
        }
        SceneController.Instance.CurrentLocation = StarmapManager.Instance.GetDiscoveredLocation(SelectedLocation.data.locationId);
        SceneController.Instance.StartFight();
    }
}
