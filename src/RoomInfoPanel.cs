/*
 * Shows the info and upgrade panel for one selected ship room and carries out upgrade purchases
 * started from it. UpdateValues fills shared header fields, then either upgrade data or info
 * stats, depending on the mode the caller passes in; the arrow handlers reuse that mode to page
 * through rooms of the same type. The buttons lead into UpgradeRoom, either directly or through
 * premium-confirmation listeners that restore the panel or start coroutines. UpgradeRoom pays
 * locally, updates room state and UI, then sends the upgrade to the server. Instant upgrades raise
 * the level locally before the server call returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using ExtensionMethods;
using UnityEngine.UI;

/// <summary>
/// Panel component whose child references are found by hierarchy path in Awake, so the prefab's
/// child names must match those paths.
/// </summary>
public class RoomInfoPanel : MonoBehaviour
{

	/// <summary>
	/// One prefab serves both the upgrade comparison list and the info stats list; each instance
	/// needs ValueName, CurrentValue, UpgradeValue and Icon children.
	/// </summary>
	public Transform upgradeLinePrefab;
	public GameObject newRoomIconPrefab;
    /// <summary>
    /// Colour of the upgraded-value column in upgrade mode; armoryStatColor plays the same role in
    /// info mode.
    /// </summary>
    public Color upgradeStatColor;
    public Color armoryStatColor;

    //data
    private Room room;
    /// <summary>
    /// Chooses upgrade mode or info mode, and is kept when arrow clicks switch rooms so the next
    /// room opens in the same mode.
    /// </summary>
    private bool upgradePossible;

    //update common values
    private GameObject upgradeValues;
    private TextMeshProUGUI roomTypeText;
    private TextMeshProUGUI roomLevelText;
    private Image visual;
    private GameObject arrowLeft;
    private GameObject arrowRight;

    //update upgrade values
    private GameObject upgradeContainer;
    /// <summary>
    /// Its first TextMeshProUGUI child, inactive ones included, holds the label and the duration.
    /// </summary>
    private TitanButton upgradeButton;
    private TitanButton upgradeInstantButton;
    private CostDisplay upgradeNormalCost;
    private CostDisplay upgradeInstantCost;
    private GameObject upgradePossibleContainer;
    private GameObject upgradeImpossibleContainer;
    private TextMeshProUGUI upgradeImpossibleText;

    //update info values
    private GameObject infoContainer;
    private Transform infoStatsContainer;
    private TextMeshProUGUI infoDescriptionText;


    //info about an upgradeValue comparison
    public enum UpgradeType
    {
        /// <summary>
        /// REGULAR_UPGRADE pays the resource cost, INSTANT_UPGRADE pays everything plus time in
        /// gems, and UPGRADE_WITH_MISSING_RESOURCES pays the shortfall converted by
        /// ConvertMissingToPremium.
        /// </summary>
        REGULAR_UPGRADE, INSTANT_UPGRADE, UPGRADE_WITH_MISSING_RESOURCES
    }

    /// <summary>
    /// Caches every child reference once. If a path no longer exists, Find returns null and the
    /// chained GetComponent or gameObject throws right here.
    /// </summary>
    void Awake()
    {
        //get container
        roomTypeText = transform.Find("Window/Common/RoomType").GetComponent<TextMeshProUGUI>();
        roomLevelText = transform.Find("Window/Common/RoomLevel").GetComponent<TextMeshProUGUI>();
        visual = transform.Find("Window/Common/Visual").GetComponent<Image>();
        arrowLeft = transform.Find("Window/Common/ArrowLeft").gameObject;
        arrowRight = transform.Find("Window/Common/ArrowRight").gameObject;

        upgradeContainer = transform.Find("Window/Upgrade").gameObject;
        upgradeValues = transform.Find("Window/Upgrade/UpgradeValues").gameObject;
        upgradePossibleContainer = transform.Find("Window/Upgrade/UpgradePossible").gameObject;
        upgradeButton = transform.Find("Window/Upgrade/UpgradePossible/UpgradeNormalButton").GetComponent<TitanButton>();
        upgradeInstantButton = transform.Find("Window/Upgrade/UpgradePossible/UpgradeInstantButton").GetComponent<TitanButton>();
        upgradeNormalCost = transform.Find("Window/Upgrade/UpgradePossible/CostContainer").GetComponent<CostDisplay>();
        upgradeInstantCost = transform.Find("Window/Upgrade/UpgradePossible/InstantCostContainer").GetComponent<CostDisplay>();
        upgradeImpossibleContainer = transform.Find("Window/Upgrade/UpgradeImpossible").gameObject;
        upgradeImpossibleText = transform.Find("Window/Upgrade/UpgradeImpossible/Text").GetComponent<TextMeshProUGUI>();

        infoContainer = transform.Find("Window/Info").gameObject;
        infoStatsContainer = transform.Find("Window/Info/Stats");
        infoDescriptionText = transform.Find("Window/Info/Description").GetComponent<TextMeshProUGUI>();
    }

    /**
     * Update the whole thing.
     **/
    public void UpdateValues(Room roomIn, bool upgradePossibleIn)
    {
        // The room is stored in a field because the Update methods, arrows and buttons all read it
        // instead of taking it as a parameter.
        room = roomIn;
        upgradePossible = upgradePossibleIn;

        UpdateCommonValues();

        // Exactly one of the two containers is active at a time: the upgrade container in upgrade
        // mode, the info container otherwise.
        upgradeContainer.SetActive(upgradePossible);
        infoContainer.SetActive(!upgradePossible);
        if (upgradePossible)
        {
            UpdateUpgradeValues();
        }
        else
        {
            UpdateInfoValues();
        }
    }

    /**
     * Update the stuff that appears in both states.
     **/
    private void UpdateCommonValues()
    {
        // A room reads as under construction when its level is 0, or when it is a module whose
        // build has not finished. Otherwise the localized level format gets the level number.
        roomTypeText.text = room.data.roomType.GetLocalizedName();
        roomLevelText.text = room.data.upgradeLevel == 0 || (room.data.roomType.GetCategory() == RoomCategory.MODULE && room.data.buildFinished == false)
            ? LocalizationController.instance.Localize("RoomInfo_InConstruction")
            : string.Format(LocalizationController.instance.Localize("RoomInfo_Level"), room.data.upgradeLevel);


        //get sprite for visual. For modules, show what the NEXT level looks like in construction
        Sprite sprite;
        if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
        {
            // Example: a module at level 2 that is still building shows the level 3 icon, the
            // level being constructed. A finished module shows its level 2 icon.
            int level = room.data.upgradeLevel;
            if (room.data.buildFinished == false)
            {
                level++;
            }
            sprite = room.data.roomType.GetIcon(level);
        }
        else
        {
            sprite = room.data.roomType.GetIcon();
        }
        visual.sprite = sprite;

        //enable arrows
        bool arrowVisible = room.ParentShip.GetAllRoomsOfType(room.data.roomType).Count > 1;
        // The arrows appear only when the ship has two or more rooms of this type, since with one
        // room there is nothing to step to.
        arrowLeft.SetActive(arrowVisible);
        arrowRight.SetActive(arrowVisible);
    }

    private void UpdateUpgradeValues()
    {
        // upgradeValues is indexed by level, so the entry at upgradeLevel + 1 describes the next
        // level.
        UpgradeValue.RoomProperties roomProperties = RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType);
        UpgradeValue.RoomUpgradeValue nextUpgradeValues = null;

        // This local comes from the room's own requirement check and only decides the
        // possible/impossible sub-containers and texts. The button visibility at the end reads the
        // field of the same name.
        bool upgradePossible = room.BuildRoom.RequirementsForUpgradeFulfilled();

        //show upgrade possible/ impossible container
        upgradePossibleContainer.SetActive(upgradePossible);
        upgradeImpossibleContainer.SetActive(!upgradePossible);

		if (upgradePossible || roomProperties.upgradeValues.Length > room.data.upgradeLevel + 1) {
			// When upgrades are blocked and the room is already at its last level, no next entry
			// is read and nextUpgradeValues stays null. The cost and bridge sections below check
			// for that.
			nextUpgradeValues = roomProperties.upgradeValues [room.data.upgradeLevel + 1];
		}

        //update components depending on state
        if (upgradePossible)
        {
            //update button

            int upgradeDuration = nextUpgradeValues.upgradeTime;
            // The label and the formatted duration go on two lines of the same text.
            upgradeButton.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = LocalizationController.instance.Localize("UpgradeWindow_Upgrade") + "\n" + upgradeDuration.FormatAsDurationStatic();

            upgradeButton.SetInteractable(true);
            // Setting the material to null makes Unity draw the image with its default UI material
            // again.
            upgradeButton.image.material = null;

            //update instant upgrade button
            upgradeInstantButton.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = LocalizationController.instance.Localize("UpgradeWindow_UpgradeInstant");

            upgradeInstantButton.SetInteractable(true);
            upgradeInstantButton.GetComponentsInChildren<Image>(true)[0].material = null;
        }
        else
        {
            //update text
            string text = LocalizationController.instance.Localize("UpgradeWindow_Impossible");
            // The checks run in order and the first match wins. Max level is tested first, so the
            // later branches only run once a next entry exists and nextUpgradeValues is not null.
            // If none match, the generic impossible text stays.
            if (room.data.upgradeLevel +1 >= roomProperties.upgradeValues.Length)
            {
                text = string.Format(LocalizationController.instance.Localize("UpgradeWindow_MaxLevelReached"));
            }
            else if (room.data.roomType != RoomType.BRIDGE && SceneController.Instance.PlayerShip.Bridge.data.upgradeLevel < nextUpgradeValues.requirement)
            {
                text = string.Format(LocalizationController.instance.Localize("UpgradeWindow_BridgeLevelTooLow"), nextUpgradeValues.requirement);
            }
            else if (room.data.roomType == RoomType.BRIDGE && PlayerDataManager.Instance.Level < nextUpgradeValues.requirement)
            {
                text = string.Format(LocalizationController.instance.Localize("UpgradeWindow_PlayerLevelTooLow"), nextUpgradeValues.requirement);
            }
            else if (room.data.buildFinished == false)
            {
                text = LocalizationController.instance.Localize("UpgradeWindow_RoomInConstruction");
            }
            upgradeImpossibleText.text = text;
        }

		// Null only when the room is at max level, so both cost displays show an empty bag.
		if (nextUpgradeValues != null) {
			//update values
			upgradeNormalCost.Set (nextUpgradeValues.cost);
			// The instant price is the next level's gems plus its resources and upgrade time
			// converted to gems.
			int gemCost = GetPremiumCostForInstantUpgrade (nextUpgradeValues);
			upgradeInstantCost.Set (new CurrencyBag{ gems = gemCost });
		} else {
			upgradeNormalCost.Set (new CurrencyBag ());
			upgradeInstantCost.Set (new CurrencyBag ());
		}

        //find containers
        Transform bridgeUpgradeValueContainer = upgradeValues.transform.Find("Bridge");
        // Exactly one of Bridge or Other is active, depending on whether this room is the bridge.
        bridgeUpgradeValueContainer.gameObject.SetActive(room.data.roomType == RoomType.BRIDGE);
        Transform generalUpgradeValueContainer = upgradeValues.transform.Find("Other");
        generalUpgradeValueContainer.gameObject.SetActive(room.data.roomType != RoomType.BRIDGE);

        // For the bridge, stat lines go into Bridge/Stats. For other rooms they go straight into
        // Other.
        Transform valueContainer = room.data.roomType != RoomType.BRIDGE ? generalUpgradeValueContainer : bridgeUpgradeValueContainer.Find("Stats");

        //clear container
        foreach (Transform child in valueContainer.transform)
        {
            // Unity's Destroy takes effect at the end of the frame, so the old lines are still
            // children while the new ones are added below.
            Destroy(child.gameObject);
        }

        //create lines for upgrade properties: name, current level, upgrade level
        List<string> valueName;
        List<string> currentValue;
        List<string> upgradeValue;
        List<string> statType;
        // The four lists are parallel: index i in each describes the same stat.
        RoomTypeExtensions.FormatStatsForUpgrade(room.data.roomType, room.data.upgradeLevel, out valueName, out currentValue, out upgradeValue, out statType);

        bool anyUpgradedValue = false;
        for (int i=0; i<valueName.Count; i++)
        {
            Transform newLine = Instantiate(upgradeLinePrefab);
            newLine.SetParent(valueContainer.transform, false);

            newLine.Find("ValueName").GetComponent<TextMeshProUGUI>().text = valueName[i];

            newLine.Find("CurrentValue").GetComponent<TextMeshProUGUI>().text = currentValue[i];

            TextMeshProUGUI upgradedValueText = newLine.Find("UpgradeValue").GetComponent<TextMeshProUGUI>();
            upgradedValueText.text = upgradeValue[i];
            // The explanatory Text is shown only if at least one stat has a non-empty upgraded
            // value.
            if (!string.IsNullOrEmpty (upgradeValue [i])) {
                anyUpgradedValue = true;
            }
            upgradedValueText.color = upgradeStatColor;

            // The icon is loaded by a path built from the stat type string, so each stat type
            // needs a matching sprite under StatIcons.
            newLine.Find("Icon").GetComponent<Image>().overrideSprite = ResourceLoader.Instance.Load<Sprite>("StatIcons/Graphic_Stat_" + statType[i]);
        }

        // For the bridge this parent is Bridge, so the target is Bridge/Text, which the bridge
        // branch below sets again. For other rooms it is the Text next to Other.
        valueContainer.parent.Find("Text").gameObject.SetActive(anyUpgradedValue);

        //bridge: update which rooms get unlocked
        Transform line = upgradeValues.transform.Find("Bridge/NewRooms");
        // Unlocked-room icons are cleared for every room type, so no stale icons stay after
        // switching from the bridge to another room.
        foreach (Transform child in line)
        {
            Destroy(child.gameObject);
        }

        if (room.data.roomType==RoomType.BRIDGE)
        {
            // Overrides the value set above for the bridge, showing the text only when a next
            // level exists.
            upgradeValues.transform.Find("Bridge/Text").gameObject.SetActive(nextUpgradeValues != null);

            if (nextUpgradeValues != null)
            {
                // These are the current level's and the next level's bridge tables. A room type
                // appears only if its allowed count changes between them.
                UpgradeValue.BridgeUpgradeValue bridgeValues = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.BridgeUpgradeValue>(RoomType.BRIDGE, room.data.upgradeLevel );
                UpgradeValue.BridgeUpgradeValue nextBridgeValues = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.BridgeUpgradeValue>(RoomType.BRIDGE, room.data.upgradeLevel + 1);

                //loop all room types
                foreach (var roomType in (RoomType[]) Enum.GetValues(typeof(RoomType)))
                {
                    int availableRoomsCurrent = bridgeValues.GetAvailableRoom(roomType);
                    int availableRoomsNext = nextBridgeValues.GetAvailableRoom(roomType);

                    if (availableRoomsCurrent == availableRoomsNext)
                    {
                        continue;
                    }

                    GameObject newIcon = Instantiate(newRoomIconPrefab);
                    newIcon.GetComponent<TitanClickable>().SetText(LocalizationController.instance.Localize("RoomDescriptionDetailed_" + Utils.EnumNameToCamelCase(roomType.ToString())));
                    newIcon.transform.SetParent(line, false);
                    // A room type not allowed before shows the localized "new" text. Otherwise it
                    // shows the increase, for example 1 now and 3 next gives "x2".
                    newIcon.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = availableRoomsCurrent == 0 ? LocalizationController.instance.Localize("UpgradeWindow_New") : "x" + (availableRoomsNext - availableRoomsCurrent);
                    newIcon.transform.Find("Image").GetComponent<Image>().overrideSprite = ResourceLoader.Instance.Load<Sprite>("Rooms/Textures/ShopIcons/Graphic_Shop_" + Utils.EnumNameToCamelCase(roomType.ToString()));
                }
            }

        }

        // Both buttons follow the mode passed to UpdateValues and ignore the requirement check
        // above.
        upgradeButton.gameObject.SetActive(this.upgradePossible);
        upgradeInstantButton.gameObject.SetActive(this.upgradePossible);
    }

    private void UpdateInfoValues()
    {
        // The description key is "RoomDescriptionDetailed_" plus the room type's enum name in
        // camel case. The same key is used for the bridge's unlocked-room tooltips.
        infoDescriptionText.text = LocalizationController.instance.Localize("RoomDescriptionDetailed_" + Utils.EnumNameToCamelCase(room.data.roomType.ToString()));

        //modules
        List<string> valueName;
        List<string> currentValue;
        // This stays null for modules, so the loop below does not index it in that case.
        List<string> upgradeValue = null;
        List<string> statType;
        if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
        {
            //find tech lab
            Room[] rooms = SceneController.Instance.PlayerShip.Rooms;
            Room techLab = null;
            for (int i = 0; i < rooms.Length; i++)
            {
                // There is no break, so if several tech labs exist, the last one in the array is
                // used.
                if (rooms[i].data.roomType == RoomType.TECH_LAB)
                {
                    techLab = rooms[i];
                }
            }

            if (techLab == null)
            {
                // Module stats depend on the tech lab level, so a module without a tech lab cannot
                // be displayed.
                throw new TitanException("Can't find tech lab in player ship even though he has a module");
            }

            // Modules that are still being built show "?" instead of a bonus.
            string moduleBoostText = "?";
            if (room.data.buildFinished == true)
            {
                // Example: a factor of -0.15 gives 15. With active stardust and a
                // stardustBonusFactor of 2, that becomes 30 and is formatted as "+30%".
                float displayBonus = Mathf.Abs(room.data.moduleData.moduleBonusFactor * 100);
                // The stored expiration is converted to UTC before it is compared with the game's
                // UTC clock.
                if (room.data.moduleData.stardustExpirationDate.ToUniversalTime() > TitanTime.TitanUtcNow())
                {
                    displayBonus *= GameSettingsManager.Instance.GameSettings.moduleSettings.stardustBonusFactor;;
                }

                string format = "{0:0}%";
				// Because of the Abs above, the value is never negative; only a zero bonus lacks
				// the plus sign and reads "0%".
				if (displayBonus > 0) {
					format = "+" + format;
				}

                moduleBoostText = string.Format(format, displayBonus);
            }

            // Module stats take the formatted boost text and the tech lab level and give no
            // upgraded-value list.
            RoomTypeExtensions.FormatStatsForModule(room.data.roomType, room.data.upgradeLevel, moduleBoostText, techLab.data.upgradeLevel, out valueName, out currentValue, out statType);
        }
        else
        {
            // Non-module stats also receive the ship's armory upgrades, which fill the
            // upgraded-value column.
            RoomTypeExtensions.FormatStatsForInfo(room.data.roomType, room.data.upgradeLevel, out valueName, out currentValue, out upgradeValue, out statType, room.ParentShip.ShipController.ShipData.ArmoryUpgrades);
        }

		//delete old stats
		foreach (Transform child in infoStatsContainer) {
			Destroy (child.gameObject);
		}

        bool anyUpgradedValue = false;

        //build new stats
        for (int i = 0; i < valueName.Count; i++)
        {
            Transform newLine = Instantiate(upgradeLinePrefab);
            newLine.SetParent(infoStatsContainer, false);

            newLine.Find("ValueName").GetComponent<TextMeshProUGUI>().text = valueName[i];

            newLine.Find("CurrentValue").GetComponent<TextMeshProUGUI>().text = currentValue[i];

            TextMeshProUGUI upgradedValueText = newLine.Find("UpgradeValue").GetComponent<TextMeshProUGUI>();
            // Modules leave the second column empty, and the explanatory text below stays hidden
            // for them.
            if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
            {
                upgradedValueText.text = string.Empty;
            }
            else
            {
                upgradedValueText.text = upgradeValue[i];
                if (!string.IsNullOrEmpty (upgradeValue [i])) {
                    anyUpgradedValue = true;
                }
                upgradedValueText.color = armoryStatColor;
            }

            newLine.Find("Icon").GetComponent<Image>().overrideSprite = ResourceLoader.Instance.Load<Sprite>("StatIcons/Graphic_Stat_" + statType[i]);
        }

        // The explanatory text is shown only for non-module rooms that have at least one armory
        // value.
        infoStatsContainer.parent.Find("Text").gameObject.SetActive(room.data.roomType.GetCategory() != RoomCategory.MODULE && anyUpgradedValue);
	}

	public void CloseClicked()
	{
		CommonUi.Instance.CloseAllOverlays ();
	}

    public void LeftClicked()
    {
        ArrowClicked(false);
    }

    public void RightClicked()
    {
        ArrowClicked(true);
    }

    /**
     * Sets information for the next room of the same type, if multiple exist. Called by the arrow-keys of the roominfopanel.
     **/
    private void ArrowClicked(bool right)
    {
        //get all rooms
        List<Room> allSameRooms = room.ParentShip.GetAllRoomsOfType(room.data.roomType);

        //find index
        int index = -1;
        // Equality is by reference, so the same Room instance has to be in the ship's list.
        for (int i = 0; i < allSameRooms.Count; i++)
        {
            if (allSameRooms[i] == room)
            {
                index = i;
                break;
            }
        }

        // If the current room is not in its ship's list of same-type rooms, the panel is hidden,
        // the player is told, and the exception ends the click.
        if (index == -1)
        {
            gameObject.SetActive(false);
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Switch_Room_Failed"));
            throw new TitanException("Count not find room " + room + " in ship " + room.ParentShip);
        }
        else
        {

            // Example with three rooms: left from index 0 gives -1, then -1 + 3 = 2. Right from
            // index 2 gives 3, which wraps to 0.
            index += right ? 1 : -1; //step
            if (index < 0) //wrap (left)
            {
                index += allSameRooms.Count;
            }
            else if (index >= allSameRooms.Count) //wrap (right)
            {
                index = 0;
            }

            Room newRoom = allSameRooms[index];
            // In the build scene the world selection follows the panel, because UpgradeRoom acts
            // on the selected room.
            if (SceneController.Instance.CurrentScene == SceneController.Scene.BUILD)
            {
                BuildUi.Instance.WorldInput.SetSelected(newRoom.BuildRoom, true);
            }
            // Reuses the current mode so the panel stays in upgrade or info mode while paging.
            UpdateValues(newRoom, upgradePossible);
        }
    }

    /// <summary>
    /// Uses the full upgrade time. Finishing another room's running upgrade instead accounts for
    /// the time already elapsed.
    /// </summary>
    private static int GetPremiumCostForInstantUpgrade(UpgradeValue.RoomUpgradeValue upgradeValue)
    {
        int timeInSeconds = upgradeValue.upgradeTime;
        // Coins, titanium and uranium are converted separately, so each amount is rounded on its own.
        int coins = upgradeValue.cost.coins;
        int titanium = upgradeValue.cost.titanium;
        int uranium = upgradeValue.cost.uranium;
        int gems = upgradeValue.cost.gems;

        // Instant price = listed gems + coins, titanium and uranium converted to premium + full
        // upgrade time converted to premium.
        return gems + GameSettingsManager.Instance.ConvertResourcesToPremium(coins) +
                   GameSettingsManager.Instance.ConvertResourcesToPremium(titanium) +
                   GameSettingsManager.Instance.ConvertResourcesToPremium(uranium) +
                   GameSettingsManager.Instance.ConvertSecondsToPremium(timeInSeconds);
    }

    /**
     * Premium cost for finishing the remaining time of another room's running upgrade.
     **/
    private static int GetPremiumCostForFinishingUpgrade(Room otherRoom)
    {
        UpgradeValue.RoomProperties otherProperties = RoomPropertiesManager.Instance.GetRoomProperties(otherRoom.data.roomType);
        int upgradeDuration = otherProperties.upgradeValues[otherRoom.data.upgradeLevel + 1].upgradeTime;
        // Elapsed time is the wall time since upgradeDate plus any speedup already bought.
        // Example: started 100 s ago with 60 s of speedup gives 160.
        int elapsedSeconds = (int)TitanTime.TitanUtcNow().Subtract(otherRoom.data.upgradeDate).TotalSeconds + otherRoom.data.speedupInSeconds;

        // Passes the full duration and the elapsed seconds, so the price depends on what remains
        // of the running upgrade.
        return GameSettingsManager.Instance.ConvertSecondsToPremium(upgradeDuration, elapsedSeconds, true);
    }


    //--------------------------------------- NETWORK AND BUTTON ACTIONS ---------------------------------------
    public void UpgradeInstantClicked()
    {
        UpgradeValue.RoomUpgradeValue nextUpgradeValues = RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType).upgradeValues[room.data.upgradeLevel + 1];

        // The price is computed again here rather than taken from the cost display.
        BuildUi.Instance.ShowConfirmPremiumPanel(
            LocalizationController.instance.Localize("ConfirmPremium_InstantUpgradeTitle"),
            LocalizationController.instance.Localize("ConfirmPremium_InstantUpgradeMessage"),
            GetPremiumCostForInstantUpgrade(nextUpgradeValues),
            null,
            new InstantUpgradeListener(this),
            CurrencySink.INSTANT_UPGRADE);
        // The panel is hidden while the confirmation is open. The listener shows it again on
        // confirm or cancel through SwitchOverlay.
        gameObject.SetActive(false);
    }

    public void UpgradeNormalClicked()
    {
        UpgradeValue.RoomUpgradeValue nextUpgradeValues = RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType).upgradeValues[room.data.upgradeLevel + 1];
        // Looked up before the branches but used only when no builder is free.
        Room upgradingRoom = SceneController.Instance.PlayerShip.BuildShip.GetCurrentlyUpgradingRoom();

        if (PlayerDataManager.Instance.CanPay(nextUpgradeValues.cost))
        {
            if (SceneController.Instance.PlayerShip.BuildShip.CanBuildMore())
            {
                // Enough resources and a free builder: the upgrade starts at once with no
                // confirmation.
                UpgradeRoom(UpgradeType.REGULAR_UPGRADE);
                return;
            }

            //no free builder: offer to finish the running upgrade
            int finishCost = GetPremiumCostForFinishingUpgrade(upgradingRoom);
            FinishOtherUpgradePremiumListener listener = new FinishOtherUpgradePremiumListener(this, upgradingRoom, UpgradeType.REGULAR_UPGRADE);
            // A running upgrade with nothing left to pay skips the dialog and confirms directly
            // with an empty bag.
            if (finishCost > 0)
            {
                BuildUi.Instance.ShowConfirmPremiumPanel(
                    LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeTitle"),
                    string.Format(LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeMessage"), upgradingRoom.data.roomType.GetLocalizedName()),
                    finishCost,
                    null,
                    listener,
                    CurrencySink.FORCEFINISH_UPGRADE);
                gameObject.SetActive(false);
            }
            else
            {
                listener.PremiumPaymentConfirmed(new CurrencyBag());
            }
        }
        else
        {
            //missing resources are paid with premium
            CurrencyBag missingCost = PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(nextUpgradeValues.cost, CurrencySink.BUILD_UPGRADE_ROOM);
            // resourceCost is the full cost minus the part converted to premium, shown in the
            // dialog as the resources still spent.
            CurrencyBag resourceCost = new CurrencyBag(nextUpgradeValues.cost);
            resourceCost.Remove(missingCost);

            // Without a free builder, the price covers both finishing the other upgrade and the
            // missing resources, and the listener later upgrades with
            // UPGRADE_WITH_MISSING_RESOURCES.
            if (!SceneController.Instance.PlayerShip.BuildShip.CanBuildMore())
            {
                BuildUi.Instance.ShowConfirmPremiumPanel(
                    LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeTitle"),
                    string.Format(LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeAndBuyMissingResourcesMessage"), upgradingRoom.data.roomType.GetLocalizedName()),
                    GetPremiumCostForFinishingUpgrade(upgradingRoom) + missingCost.gems,
                    resourceCost,
                    new FinishOtherUpgradePremiumListener(this, upgradingRoom, UpgradeType.UPGRADE_WITH_MISSING_RESOURCES),
                    CurrencySink.FORCEFINISH_UPGRADE);
            }
            else
            {
                BuildUi.Instance.ShowConfirmPremiumPanel(
                    LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesTitle"),
                    LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesMessage"),
                    missingCost.gems,
                    resourceCost,
                    new UpgradeWithPremiumListener(this),
                    CurrencySink.FORCEFINISH_UPGRADE);
            }
            // Hidden in both branches; the chosen listener brings the panel back.
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Listener for the instant-upgrade confirmation: confirming restores the panel and runs the
    /// instant path, and cancelling only restores the panel.
    /// </summary>
    private class InstantUpgradeListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {

        private readonly RoomInfoPanel parent;


        public InstantUpgradeListener(RoomInfoPanel parent)
        {
            this.parent = parent;
        }

        public void PremiumPaymentConfirmed(CurrencyBag cost)
        {
            // The overlay is restored before UpgradeRoom, which closes all overlays when it
            // finishes.
            CommonUi.Instance.SwitchOverlay(parent.gameObject);
            parent.UpgradeRoom(UpgradeType.INSTANT_UPGRADE);
        }

        public void PremiumPaymentCancelled()
        {
            CommonUi.Instance.SwitchOverlay(parent.gameObject);
        }
    }

    /// <summary>
    /// Listener for buying missing resources when a builder is free. It mirrors the instant
    /// listener but upgrades with UPGRADE_WITH_MISSING_RESOURCES.
    /// </summary>
    private class UpgradeWithPremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {

        private readonly RoomInfoPanel parent;

        public UpgradeWithPremiumListener(RoomInfoPanel parent)
        {
            this.parent = parent;
        }

        public void PremiumPaymentConfirmed(CurrencyBag cost)
        {
            CommonUi.Instance.SwitchOverlay(parent.gameObject);
            parent.UpgradeRoom(UpgradeType.UPGRADE_WITH_MISSING_RESOURCES);
        }


        public void PremiumPaymentCancelled()
        {
            CommonUi.Instance.SwitchOverlay(parent.gameObject);
        }
    }

    /// <summary>
    /// Holds the room whose running upgrade must finish and the upgrade type to start afterwards.
    /// </summary>
    private class FinishOtherUpgradePremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {
        private readonly Room otherRoom;
        private readonly RoomInfoPanel parent;
        private readonly UpgradeType upgradeType;

        public FinishOtherUpgradePremiumListener(RoomInfoPanel parent, Room otherRoom, UpgradeType upgradeType)
        {
            this.parent = parent;
            this.otherRoom = otherRoom;
            this.upgradeType = upgradeType;
        }

        public void PremiumPaymentConfirmed(CurrencyBag cost)
        {
            // The coroutine runs on SceneController because the panel may be inactive here, and
            // Unity does not start coroutines on an inactive GameObject.
            SceneController.Instance.StartCoroutine(parent.FinishCurrentUpgradeAndStartNextUpgrade(otherRoom, upgradeType));
        }

        public void PremiumPaymentCancelled()
        {
            CommonUi.Instance.SwitchOverlay(parent.gameObject);
        }
    }

    /// <summary>
    /// Listener for the builder panel: paying finishes the other room's upgrade first, while buying
    /// a builder leaves it running; both then start the wanted upgrade.
    /// </summary>
    private class UpgradeWithNewBuilderListener : BusyBuilderPanel.IConfirmNewBuilderListener
    {
        private readonly Room otherRoom;
        private readonly RoomInfoPanel parent;
        private readonly UpgradeType upgradeType;

        public UpgradeWithNewBuilderListener(RoomInfoPanel parent, Room otherRoom, UpgradeType upgradeType)
        {
            this.parent = parent;
            this.otherRoom = otherRoom;
            this.upgradeType = upgradeType;
        }

        public void PremiumPaymentConfirmed(int amount)
        {
            SceneController.Instance.StartCoroutine(parent.FinishCurrentUpgradeAndStartNextUpgrade(otherRoom, upgradeType));
        }

        public void NewBuilderConfirmed()
        {
            parent.BuyBuilderAndStartNextUpgrade(otherRoom, upgradeType);
        }

        public void PremiumPaymentCancelled()
        {
            CommonUi.Instance.SwitchOverlay(parent.gameObject);
        }
    }

    /// <summary>
    /// Waits until the other room has a server id, starts finishing it, then starts the wanted
    /// upgrade and closes overlays.
    /// </summary>
    private IEnumerator FinishCurrentUpgradeAndStartNextUpgrade(Room otherRoom, UpgradeType upgradeType)
    {
        //check if other room is on server
        if (string.IsNullOrEmpty(otherRoom.data.roomId))
        {
            CommonUi.Instance.ToggleServerRequestLoadingWheel(true);
            // Polls every 0.1 seconds with the loading wheel shown, since the finish request needs
            // the room's server id.
            while (string.IsNullOrEmpty(otherRoom.data.roomId))
            {
                yield return new WaitForSeconds(0.1f);
            }
            CommonUi.Instance.ToggleServerRequestLoadingWheel(false);
        }


        //start routine for finishing
        SceneController.Instance.StartCoroutine(SceneController.Instance.PlayerShip.BuildShip.FinishRoom(otherRoom));

        UpgradeRoom(upgradeType);

        CommonUi.Instance.CloseAllOverlays ();
    }

    private void BuyBuilderAndStartNextUpgrade(Room otherRoom, UpgradeType upgradeType)
    {
        //start routine for new builder
        SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.BuyBuilderRoutine());

        UpgradeRoom(upgradeType);

        gameObject.SetActive(false);
    }

    /// <summary>
    /// Works on the room selected in the build world input. It returns early with a message on any
    /// failed check (still building, max level, bridge or player level, or resources for a regular
    /// upgrade), then pays according to the type.
    /// </summary>
    private void UpgradeRoom(UpgradeType upgradeType)
    {
        BuildWorldInput worldInput = BuildUi.Instance.WorldInput;

        if (worldInput.Selected.Room.data.buildFinished == false)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("UpgradeWindow_MessageInProgress"));
            return;
        }

        //available?
        UpgradeValue.RoomProperties roomProperties = RoomPropertiesManager.Instance.GetRoomProperties(worldInput.Selected.Room.data.roomType);

        RoomType roomType = BuildUi.Instance.WorldInput.Selected.Room.data.roomType;
        string roomTypeStringCamelCase = Utils.EnumNameToCamelCase(roomType.ToString());

        int currentLevel = worldInput.Selected.Room.data.upgradeLevel;
        int newLevel = currentLevel + 1;

        //max?
        if (roomProperties.upgradeValues.Length <= newLevel)
        {
            // The message receives the current level and the camel-case room type name.
            MessageSystem.Instance.Message(String.Format(LocalizationController.instance.Localize("UpgradeWindow_MessageMaxUpgrade"), currentLevel, roomTypeStringCamelCase));
            return;
        }

        UpgradeValue.RoomUpgradeValue newLevelRequirements = roomProperties.upgradeValues[newLevel];

        //bridge requirement
        if (worldInput.Selected.Room.data.roomType != RoomType.BRIDGE && newLevelRequirements.requirement > worldInput.Selected.Room.ParentShip.ShipController.BridgeData.upgradeLevel)
        {
            MessageSystem.Instance.Message(String.Format(LocalizationController.instance.Localize("UpgradeWindow_MessageBridgeLevel"), newLevelRequirements.requirement, roomTypeStringCamelCase, newLevel));
            return;
        }
        //player requirement
        else if (worldInput.Selected.Room.data.roomType == RoomType.BRIDGE && newLevelRequirements.requirement > PlayerDataManager.Instance.Level)
        {
            MessageSystem.Instance.Message(String.Format(LocalizationController.instance.Localize("UpgradeWindow_MessagePlayerLevel"), newLevelRequirements.requirement, roomTypeStringCamelCase, newLevel));
            return;
        }

        //resources
        if (upgradeType == UpgradeType.REGULAR_UPGRADE && !PlayerDataManager.Instance.CanPay(newLevelRequirements.cost))
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("UpgradeWindow_MessageRessources"));
            return;
        }


        if (upgradeType == UpgradeType.INSTANT_UPGRADE)
        {
            //pay
            bool paid = PlayerDataManager.Instance.PayLocal(new CurrencyBag { gems = GetPremiumCostForInstantUpgrade(newLevelRequirements) }, CurrencySink.INSTANT_UPGRADE);


            // If the gem payment fails, nothing is upgraded, but the floater and UI updates below
            // still run.
            if (paid)
            {
                //remove construction cost
                room.StartCoroutine(UpgradeInstantNetwork(newLevelRequirements.xpReward));
                room.BuildRoom.PlayXpEffect();
                room.BuildRoom.PlayFinishSound();

                //update ui
                AllianceButtons.Instance.UpdateButtons();

                //special golden star effect for bridge
                if (room.data.roomType == RoomType.BRIDGE)
                {
                    foreach (var otherRoom in room.ParentShip.Rooms)
                    {
                        otherRoom.BuildRoom.UpdateUpgradeFloater();
                    }

                    //league placement
                    if (room.data.upgradeLevel == GameSettingsManager.Instance.GameSettings.leagueSettings.bridgeLevelRequired)
                    {
                        LeagueRankingWindow.Instance.SyncLeagueData();
                    }
                }
            }
        }
        else
        {
            if (upgradeType == UpgradeType.REGULAR_UPGRADE)
            {
                //cost
                var cost = newLevelRequirements.cost;
                PlayerDataManager.Instance.PayLocal(cost, CurrencySink.BUILD_UPGRADE_ROOM);
                // The paid resources are recorded as this room's current build cost.
                PlayerDataManager.Instance.SetCurrentBuildCost(room.data.roomId, cost);
                room.BuildRoom.PlayBuildSound();
            }
            else if (upgradeType == UpgradeType.UPGRADE_WITH_MISSING_RESOURCES)
            {
                var missingCost = PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(newLevelRequirements.cost, CurrencySink.BUILD_UPGRADE_ROOM);

                // For a partly premium upgrade, the converted bag is recorded as the build cost
                // and then paid.
                PlayerDataManager.Instance.SetCurrentBuildCost(room.data.roomId, missingCost);
                PlayerDataManager.Instance.PayLocal(missingCost, CurrencySink.BUILD_UPGRADE_ROOM);
                room.BuildRoom.PlayBuildSound();
            }


            //start upgrade
            worldInput.Selected.Room.data.upgradeDate = TitanTime.TitanUtcNow();
            worldInput.Selected.Room.data.speedupInSeconds = 0;
            worldInput.Selected.StartBuild();

            //upgrade on server
            SceneController.Instance.StartCoroutine(SceneController.Instance.PlayerShip.UpgradeRoomNetwork(worldInput.Selected.Room, upgradeType == UpgradeType.UPGRADE_WITH_MISSING_RESOURCES));

            //schedule notification
            NotificationManager.Instance.SetUpgradeFinishedNotification(
            worldInput.Selected.Room.data.roomType,
            worldInput.Selected.Room.data.upgradeLevel + 1);
        }

        //update bubbles for every room so power bar gets updated
        foreach (var otherRoom in SceneController.Instance.PlayerShip.Rooms)
        {
            otherRoom.BuildRoom.UpdateUpgradeFloater();
        }


        //update ui
        BuildUi.Instance.WorldInput.UpdateRoomInfoText();
        // These UI updates and the overlay close run for every upgrade type that got past the
        // checks.
        EditRoomPanel.Instance.UpdateButtons();
        MiscButtons.Instance.UpdateButtons();
        CommonUi.Instance.CloseAllOverlays ();

        //analytics
        Analytics.UpgradingRoom(worldInput);

        //trigger random offer
        if (worldInput.Selected.Room.data.roomType == RoomType.BRIDGE)
        {
            // Only bridge upgrades trigger a special offer.
            SceneController.Instance.TriggerSpecialOfferEvent();
        }
    }

    /// <summary>
    /// Instant upgrade: gives the XP, raises the level and refreshes visuals locally, then reports
    /// to the server and on failure resyncs and throws.
    /// </summary>
    private IEnumerator UpgradeInstantNetwork(int xpReward)
    {
        gameObject.SetActive(false);

        //booty
        PlayerDataManager.Instance.WinXp(xpReward);

        //upgrade
        room.data.upgradeLevel++;

        //build effect
        room.BuildRoom.PlayXpEffect();
        // The level is raised before the server answers, so the UI shows the new level right away.
        room.BuildRoom.UpdateStatusAfterUpgrade(false);

        //analytics
        Analytics.EventRoomInstantUpgrade(room.data.upgradeLevel, room.data.roomType, room.data.roomId);


        PlayerAvatar.Instance.UpdatePlayerInfos();


        //save on server
        string url = string.Format(Properties.instance.urls.client.rooms.upgradeRoomInstantPremium, room.data.roomId);
        TitanWWW www = new TitanWWW(url);
        // Waits for the request through the communication helper, running on SceneController.
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

        // On failure the room is checked against the server, the player is told, a full sync is
        // started, and the exception ends the coroutine.
        if (!www.answer.isSuccess)
        {
            //check if room is still on server

            room.CheckConsistencyWithServer();

            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Upgrade_Instant_Failed"));
	        PlayerDataManager.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, false));
	        throw new TitanException("Failed to instant upgrade on server " + room.data, www.answer.statusCode);
        }
    }
}
