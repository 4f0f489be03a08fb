/*
 * Fills and drives the expedition detail overlay. Init runs first, caching the default and info
 * panels and creating one rule row per key Expedition_Rules1, Expedition_Rules2, … until a key is
 * missing. UpdateUI then fills the default panel for SceneController's current expedition. If
 * entry is not allowed, it switches the sidebar to a locked look via disableEnteringExpedition.
 * The click handlers enter the expedition scene or close overlays, and toggle the info panel.
 */
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ExpeditionWindow : MonoBehaviour {
    public GameObject rulePrefab;
    GameObject defaultContainer;
    GameObject infoContainer;

    public void Init() {
        defaultContainer = transform.Find("Window/DefaultPanel").gameObject;
        infoContainer = transform.Find("Window/InfoPanel").gameObject;

        Transform ruleContainer = infoContainer.transform.Find("Rules");
        string preFix = "Expedition_Rules";
        // Stops at the first missing number, so keys 1, 2 and 4 produce only two rows.
        for (int ruleNr = 1; LocalizationController.instance.Exists(preFix + ruleNr); ruleNr++) {
            Transform rule = Instantiate(rulePrefab).transform;
            rule.SetParent(ruleContainer);
            rule.localScale = Vector3.one;
            rule.Find("Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(preFix + ruleNr);
        }
    }

    public void UpdateUI() {
        string expeditionId = SceneController.Instance.CurrentExpeditionId;
        Debug.Log("exp id: "+expeditionId);
        GameSettings.ExpeditionSettings expeditionSettings = GameSettingsManager.Instance.GameSettings.expeditions[expeditionId];
        // A player with no saved state for this expedition is treated as tier 1.
        int tier = PlayerDataManager.Instance.ExpeditionState.ContainsKey(expeditionId) ? PlayerDataManager.Instance.ExpeditionState[expeditionId].tier : 1;

        transform.Find("Window/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("ExpeditionName_" + expeditionId);

		// The tier-specific key is preferred. For example, tier 2 looks up
		// ExpeditionDescription_<id>_T2 and falls back to ExpeditionDescription_<id>_Default when
		// that key is missing.
		string locaKey = "ExpeditionDescription_" + expeditionId + "_T"+tier;
		defaultContainer.transform.Find("Description/Description").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(LocalizationController.instance.Exists(locaKey) ? locaKey : "ExpeditionDescription_"+ expeditionId + "_Default");
        // Restores the unlocked look: this info button, the cleared image material and the hidden
        // lock below. A previous call to disableEnteringExpedition may have changed them.
        defaultContainer.transform.Find("Description/Info Button").gameObject.SetActive(true);
        
        Image image = defaultContainer.transform.Find("Sidebar/Image").GetComponent<Image>();
        image.sprite = ResourceLoader.Instance.Load<Sprite>("Expeditions/PreviewImages/" + expeditionSettings.previewImage);
        image.material = null;

		locaKey = "ExpeditionName_" + expeditionId + "_T" + tier;
		defaultContainer.transform.Find("Sidebar/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Exists(locaKey) ? LocalizationController.instance.Localize(locaKey): LocalizationController.instance.Localize("ExpeditionName_" + expeditionId + "_Default");
        // Inside the expedition scene the button reads Expedition_Okay, which matches EnterClicked
        // only closing the overlays there.
        defaultContainer.transform.Find("Sidebar/EnterButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(SceneController.Instance.CurrentScene==Scene.EXPEDITION? "Expedition_Okay" : "Starmap_ExpeditionJoin");

		defaultContainer.transform.Find("Sidebar/ExpeditionLocked").gameObject.SetActive(false);
        defaultContainer.transform.Find("Modifier/ModifierGrid").GetComponent<ExpeditionRulesContainer>().Set(expeditionSettings);

        LootDisplayContainer lootContainer = defaultContainer.transform.Find("Drops/DropsGrid").GetComponent<LootDisplayContainer>();
        lootContainer.Set(expeditionSettings.GetRewardPreviewDisplays().ToArray(), null, true, true, true);
        // Hidden on every refresh, so the window reopens on the default panel.
        infoContainer.SetActive(false);

        RegionData parent = StarmapManager.Instance.GetParentRegionOfLocation(expeditionSettings.locationId);
        // Lock checks run in priority order and only the first failing one is shown: event not yet
        // started, then player level too low, then parent region unrevealed.
        if (expeditionSettings.eventExpeditionSettings!=null && expeditionSettings.eventExpeditionSettings.availableAt.ToUniversalTime() > TitanTime.TitanUtcNow()) {
            // The remaining time is truncated to whole seconds before formatting.
            int remainingTime = (int) expeditionSettings.eventExpeditionSettings.availableAt.ToUniversalTime().Subtract(TitanTime.TitanUtcNow()).TotalSeconds;
            disableEnteringExpedition(string.Format(LocalizationController.instance.Localize("Event_StartsIn"), remainingTime.FormatAsDurationStatic()), LocalizationController.instance.Localize("ExpeditionEvent_NotYetAvailableTooltip"));
        } else if (PlayerDataManager.Instance.Level < expeditionSettings.requiredPlayerLevel) {
            disableEnteringExpedition(string.Format(LocalizationController.instance.Localize("UpgradeWindow_PlayerLevelTooLow"), expeditionSettings.requiredPlayerLevel), string.Format(LocalizationController.instance.Localize("Starmap_ExpeditionLockedTooltip"), expeditionSettings.requiredPlayerLevel));
        }
        else if(!PlayerDataManager.Instance.IsRegionRevealed(parent.regionId)) {
            // is not in scope of the currently set radar level
            if(parent.requiredRadarLevel > SceneController.Instance.PlayerShip.GetRadarLevel()) {
                disableEnteringExpedition(string.Format(LocalizationController.instance.Localize("RadarLevelRequired"), parent.requiredRadarLevel), string.Format(LocalizationController.instance.Localize("Starmap_ExpeditionLockedTooltip"), expeditionSettings.requiredPlayerLevel));
            }
            else {
                // The region is within radar range but not yet revealed, so the player is told to
                // explore it.
                disableEnteringExpedition(LocalizationController.instance.Localize("Starmap_ExploreToUnlockExpedition"), string.Format(LocalizationController.instance.Localize("Starmap_ExpeditionLockedTooltip"), expeditionSettings.requiredPlayerLevel));
            }
        }
    }

    /// <summary>
    /// Switches the sidebar to its locked look. It hides the info button, shows the lock with the
    /// given text and tooltip, and greys the preview image with the shared grayscale material.
    /// </summary>
    void disableEnteringExpedition(string buttonText, string tooltip) {
        // locked
        defaultContainer.transform.Find("Description/Info Button").gameObject.SetActive(false);
        defaultContainer.transform.Find("Sidebar/ExpeditionLocked").gameObject.SetActive(true);
        defaultContainer.transform.Find("Sidebar/Image").GetComponent<Image>().material = BuildUi.Instance.uiGrayscaleMaterial;
        defaultContainer.transform.Find("Sidebar/ExpeditionLocked/Lock").GetComponent<TitanClickable>().SetText(tooltip);
        defaultContainer.transform.Find("Sidebar/ExpeditionLocked/Text").GetComponent<TextMeshProUGUI>().text = buttonText;
    }

    /// <summary>
    /// Outside the expedition scene this switches to it; inside it, only the overlays are closed.
    /// </summary>
    public void EnterClicked() {
        if(SceneController.Instance.CurrentScene != Scene.EXPEDITION) {
            SceneController.Instance.SwitchToExpeditionScene(true);
        } else {
            CommonUi.Instance.CloseAllOverlays();
        }
    }

    public void InfoClicked() {
        infoContainer.SetActive(true);
    }

    public void BackClicked() {
        infoContainer.SetActive(false);
    }

    public void CloseClicked() {
        CommonUi.Instance.CloseAllOverlays();
    }
}
