/*
 * Builds and runs the in-game construction menu. Init creates one button per buildable room type
 * from its level-1 cost and build time, and Open greys out the types the ship can't take yet and
 * orders the buttons by requirement. Clicking a button places a disabled blueprint room in the
 * player ship and shows a confirm floater over it. The blueprint lives in newRoom until
 * BuildCanceled removes it or BuildConfirmed turns it into a real build, directly or through the
 * nested premium-panel listeners. BuildRoom pays locally, starts the network save and refreshes
 * the count badges that UpdateBuildNotifications puts on buttons, tabs and the main build button.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExtensionMethods;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Implements BuildConfirmReceiver so the menu itself can be handed to BuildRoomClicked as the
/// target of the confirm floater.
/// </summary>
public class BuildMenu : MonoBehaviour, BuildConfirmReceiver
{
    public GameObject buildConfirmPrefab;
    public GameObject buildRoomButtonPrefab;
    private GameObject buildConfirmInstance;
    /// <summary>
    /// Holds one button per room type shown in the menu. Init fills it, and its keys drive Open,
    /// SortButtons and UpdateBuildNotifications.
    /// </summary>
    private Dictionary<RoomType, GameObject> buildRoomButtons;
    private Button buildCommanderButton;
    private Button buildButton;
    /// <summary>
    /// Blueprint room placed by BuildRoomClicked. BuildConfirmed, BuildRoom and BuildCanceled all
    /// work on it, so it must be set before any of them runs.
    /// </summary>
    private Room newRoom;

    public static BuildMenu Instance { get; private set; }
    public GameObject BuildConfirmInstance { get { return buildConfirmInstance; } }
    public bool DebugRooms { get; set; }

    /// <summary>
    /// Initialize the build menu.
    /// We use lazy loading, and instantiate some things here instead of in Awake().
    /// </summary>
    public void Init()
    {
        // Init must run before anything uses Instance, because the nested listeners reach the menu
        // through it.
        Instance = this;

        buildRoomButtons = new Dictionary<RoomType, GameObject>();
        List<RoomType> shownRooms = new List<RoomType>();
        foreach (RoomType roomType in System.Enum.GetValues(typeof(RoomType)))
        {
            // The bridge, the repair station and every module type get no button. All other enum
            // values get one, in enum order.
            if (roomType == RoomType.BRIDGE
                || roomType == RoomType.REPAIR_STATION
                || roomType.GetCategory() == RoomCategory.MODULE)
            {
                continue;
            }
            shownRooms.Add(roomType);
        }

        foreach (RoomType roomType in shownRooms)
        {
            InstantiateRoomButton(roomType);
        }

        // The confirm floater is created once and reused for every blueprint. It starts hidden and
        // parked with CommonUi until a blueprint needs it.
        buildConfirmInstance = Instantiate(buildConfirmPrefab);
        buildConfirmInstance.SetActive(false);
        CommonUi.Instance.AddWorldFloater(buildConfirmInstance);
    }

    public void InstantiateRoomButton(RoomType type)
    {
        // Index 1 of upgradeValues holds the level-1 values, which are what a fresh build costs
        // and how long it takes. BuildConfirmed and RoomTypeComparer read the same index.
        UpgradeValue.RoomProperties roomProp = RoomPropertiesManager.Instance.GetRoomProperties(type);

        // The size text uses only the x extent, so a type whose Size().x is 3 shows "3x3".
        Button button = InstantiateBuildButton(type.GetCategory(), type.GetLocalizedName(),
            type.ToString().EnumNameToCamelCase(),  // For loading the sprites
            roomProp.upgradeValues[1].upgradeTime,
            roomProp.upgradeValues[1].cost,
            string.Format("{0}x{0}", type.Size().x),
            LocalizationController.instance.Localize("RoomDescription_" + type.ToString().EnumNameToCamelCase()));

        RoomType temp = new RoomType();
        temp = type;
        // The delegate captures temp, a local of this call, so each button calls BuildRoomClicked
        // with its own type and with the menu as confirm receiver.
        button.onClick.AddListener(delegate { BuildRoomClicked(temp, this); });

        // Dictionary.Add throws if the same type is instantiated twice, so each type can get only
        // one button.
        buildRoomButtons.Add(type, button.gameObject);
        button.name = string.Format("Build {0} Button", type);
    }

    private Button InstantiateBuildButton(RoomCategory category, string title, string spriteName,
        int buildTime, CurrencyBag cost, string sizeText, string description)
    {
        // Turret buttons go into the ability container, matching how UpdateBuildNotifications
        // counts turrets under the ability tab.
        if (category == RoomCategory.TURRET)
            category = RoomCategory.ABILITY;

        GameObject newButton = Instantiate(buildRoomButtonPrefab);
        // Passing false to SetParent keeps the prefab's local layout. The container is looked up
        // under Content by the category's camel-case name and must exist.
        newButton.transform.SetParent(transform.Find("Content/" + category.ToString().EnumNameToCamelCase()), false);
        newButton.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = title;

        Sprite buildSprite = ResourceLoader.Instance.Load<Sprite>("Rooms/Textures/ShopIcons/Graphic_Shop_" + spriteName);
        newButton.transform.Find("Visual").GetComponent<Image>().sprite = buildSprite;

        newButton.transform.Find("BuildTimeText").GetComponent<TextMeshProUGUI>().text = buildTime.FormatAsDurationStatic();
        newButton.transform.Find("CostContainer").GetComponent<CostDisplay>().Set(cost);

        newButton.transform.Find("SizeText").GetComponent<TextMeshProUGUI>().text = sizeText;
        newButton.transform.Find("Description").GetComponent<TextMeshProUGUI>().text = description;

        return newButton.GetComponent<Button>();
    }

    public void Open()
    {
        Analytics.OpenBuildMenu();

        if (buildConfirmInstance.activeSelf) // Shouldn't really happen
        {
            BuildCanceled();
        }

        CommonUi.Instance.SwitchOverlay(gameObject, true);

        String message = string.Empty;
        foreach (RoomType type in buildRoomButtons.Keys)
        {
            TitanButton button = buildRoomButtons[type].GetComponent<TitanButton>();
            // Each button is checked again on every open, so a type that becomes buildable after a
            // bridge upgrade is enabled again here.
            System.Boolean requirementsMet = SceneController.Instance.PlayerShip.ShipController.CanBuild(type);
            message = string.Empty;
            if (!requirementsMet)
            {
                int requiredLevel = SceneController.Instance.PlayerShip.ShipController.GetBridgeLevelForAdditionalRoom(type);

                // A required level of -1 means no bridge level allows another room of this type.
                // Any other value is formatted into the localized hint, so a required level of 3
                // shows as 3.
                if (requiredLevel == -1)
                {
                    message = LocalizationController.instance.Localize("BuildMenu_MaxAmountBuilt");
                }
                else
                {
                    string localized = LocalizationController.instance.Localize("BuildMenu_MustUpgradeBridge");
                    message = string.Format(localized, requiredLevel);
                }
            }
            // When requirements are met, message stays empty and SetButtonCanBuy hides the reason
            // panel.
            SetButtonCanBuy(button, requirementsMet, message);
        }
        // Sorting after the state update reorders the buttons within their containers by level-1
        // requirement, lowest first.
        SortButtons();
    }

    IEnumerator FinishCurrentUpgradeAndStartNextBuild(Room otherRoom, RoomType type, bool usePremiumForMissingResources)
    {
        if (string.IsNullOrEmpty(otherRoom.data.roomId)) //Multiple requests can try to save a new room, need to check before finishing
        {
            // The loading wheel covers the wait. The loop polls every 0.1 seconds and has no time
            // limit, so it waits for as long as no room id arrives.
            CommonUi.Instance.ToggleServerRequestLoadingWheel(true);
            while(string.IsNullOrEmpty(otherRoom.data.roomId))
                yield return new WaitForSeconds(0.1f);
            CommonUi.Instance.ToggleServerRequestLoadingWheel(false);
        }

        // FinishRoom runs as its own coroutine on SceneController and is not awaited. BuildRoom
        // then starts the new build at starting level 0 straight after.
        SceneController.Instance.StartCoroutine(SceneController.Instance.PlayerShip.BuildShip.FinishRoom(otherRoom));
        BuildRoom(type, usePremiumForMissingResources, 0);
        CommonUi.Instance.CloseAllOverlays();
    }

    public void ShopClicked()
    {
        PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.GEMS, "construction");
    }

    //* Build Process Locally first: Confirm/Abort - and then BuildRoom(RoomType type) to really build it

    // entry to the build process
    // forceUpgradeLevel: overrides the starting level of the placed blueprint
    public void BuildRoomClicked(RoomType type, BuildConfirmReceiver confirmReceiver, int forceUpgradeLevel = -1)
    {
        // Rejects the click before touching the ship when the type is at its limit, so no
        // blueprint is created.
        if (!(SceneController.Instance.PlayerShip.ShipController.CanBuild(type)))
        {
            string roomName = LocalizationController.instance.Localize("RoomName_" + type.ToString().EnumNameToCamelCase());
            MessageSystem.Instance.Message(string.Format(LocalizationController.instance.Localize("MsgSystem_Cant_Build_More_RoomType"), roomName));
            return;
        }

        // The receiver is stored on the world input. For clicks on menu buttons it is the menu
        // itself.
        BuildUi.Instance.WorldInput.confirmReceiver = confirmReceiver;

        //* first, put blueprint
        int upgradeLevel = forceUpgradeLevel != -1 ? forceUpgradeLevel : 1;
        // A forceUpgradeLevel of -1 gives the blueprint level 1, and any other value is used as
        // given. BuildRoomMode stays on until the failure path, BuildCanceled or BuildRoom turns
        // it off.
        BuildUi.Instance.WorldInput.BuildRoomMode = true;
        bool foundSpace = true;
        RoomData data = SceneController.Instance.PlayerShip.ShipController.NewRoomData(type);
        // The blueprint is marked finished so it shows as a complete room. BuildRoom later clears
        // buildFinished and resets the level when the build really starts.
        data.buildFinished = true;
        data.upgradeLevel = upgradeLevel;
        newRoom = SceneController.Instance.PlayerShip.BuildNewRoom(data);
        // These components stay disabled while the room is only a blueprint. BuildRoom enables the
        // room and its BuildRoom again, but not FightRoom.
        newRoom.BuildRoom.enabled = false;
        newRoom.FightRoom.enabled = false; // disable collider
        newRoom.enabled = false; // disable room data collider
        BuildUi.Instance.WorldInput.SetSelected(newRoom.BuildRoom);
        if (!SceneController.Instance.PlayerShip.FitRoomInShip(newRoom, true))
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("BuildMenu_NotEnoughSpace"));
            foundSpace = false;
        }
        if (!foundSpace)
        {
            // Undoes what NewRoomData and BuildNewRoom added, in the same order as BuildCanceled,
            // and leaves newRoom pointing at the destroyed room.
            BuildUi.Instance.WorldInput.Deselect();
            DestroyImmediate(newRoom.gameObject);
            newRoom.ParentShip.ShipController.RemoveRoom(data);
            newRoom.ParentShip.Rooms = null;
            BuildUi.Instance.WorldInput.BuildRoomMode = false;
            return;
        }

        // Corridors are recomputed with the blueprint in place, and BuildCanceled recomputes them
        // again after removing it.
        SceneController.Instance.PlayerShip.CorridorPathfinder.MustUpdate();
        SceneController.Instance.PlayerShip.UpdateCorridors();
        // The confirm floater becomes a child of the room's build floater, keeping its local
        // position, so it follows the blueprint.
        buildConfirmInstance.transform.SetParent(newRoom.WorldFloaterBuild.transform, false);
        buildConfirmInstance.SetActive(true);
        CommonUi.Instance.CloseAllOverlays();
        newRoom.UpdateFloaterPosition(true, true);
        CameraControl.Instance.CenterOnPos(newRoom.Center);
    }

    /// <summary>
    /// Undoes BuildRoomClicked. It requires newRoom to be set and leaves it null, so calling it
    /// again without a new blueprint fails.
    /// </summary>
    public void BuildCanceled()
    {
        BuildUi.Instance.WorldInput.Deselect();
        // The floater goes back to CommonUi before DestroyImmediate because it was parented under
        // the blueprint, and destroying a GameObject destroys its children too.
        CommonUi.Instance.AddWorldFloater(buildConfirmInstance);
        buildConfirmInstance.SetActive(false);
        DestroyImmediate(newRoom.gameObject);
        newRoom.ParentShip.ShipController.RemoveRoom(newRoom.data);
        newRoom.ParentShip.Rooms = null;
        SceneController.Instance.PlayerShip.CorridorPathfinder.MustUpdate();
        SceneController.Instance.PlayerShip.UpdateCorridors();
        newRoom = null;
        BuildUi.Instance.WorldInput.BuildRoomMode = false;
    }

    /// <summary>
    /// Called when the player accepts the blueprint. The room type is read from the current
    /// selection, which BuildRoomClicked set to the blueprint.
    /// </summary>
    public void BuildConfirmed()
    {
        CommonUi.Instance.PlayButtonSound();

        CommonUi.Instance.AddWorldFloater(buildConfirmInstance);
        buildConfirmInstance.SetActive(false);

        //* there are three options
        // 1. we can build right now, because resources are left - then start build process
        // 2. there is an active upgrade, which has to be finished first - or speeded up - or aborted. on confirm, it finishes
        // 3. there is an active upgrade, and no empty building plots - show confirm menu

        Room runningBuildRoom = SceneController.Instance.PlayerShip.BuildShip.GetCurrentlyUpgradingRoom();
        RoomType type = BuildUi.Instance.WorldInput.Selected.Room.data.roomType;
        UpgradeValue.RoomProperties prop = RoomPropertiesManager.Instance.GetRoomProperties(type);

        // Affordability is checked against the level-1 cost, the same bag BuildRoom pays when
        // startingLevel is 0.
        if (!PlayerDataManager.Instance.CanPay(prop.upgradeValues[1].cost))
        {
            //* not enough coins --> pay unlock with premium, or finish other upgrade
            CurrencyBag missingResourcesAsPremium = PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(prop.upgradeValues[1].cost, CurrencySink.BUILD_UPGRADE_ROOM);
            // missingResources is the cost with the player's holdings removed, shown in the panel.
            // missingResourcesAsPremium carries its gem price.
            CurrencyBag missingResources = new CurrencyBag(prop.upgradeValues[1].cost);
            missingResources.Remove(PlayerDataManager.Instance.CurrencyBag);
            // With no free build slot, the panel price has two parts: gems for the remaining time
            // of the running upgrade and gems for the missing resources.
            if (!SceneController.Instance.PlayerShip.BuildShip.CanBuildMore())
            {
                //* finish other build and buy missing stuff with premium currency
                UpgradeValue.RoomProperties runningProp = RoomPropertiesManager.Instance.GetRoomProperties(runningBuildRoom.data.roomType);
                // The running room's time comes from the next level's entry, so a room upgrading
                // from level 2 uses upgradeValues[3].
                int remainingBuildtime = runningProp.upgradeValues[runningBuildRoom.data.upgradeLevel + 1].upgradeTime;
                TimeSpan passedTime = TitanTime.TitanUtcNow().Subtract(runningBuildRoom.data.upgradeDate);
                // Elapsed seconds are truncated and speedups are added: 90.7 s since upgradeDate
                // plus 30 s of speedup gives 120.
                int passedBuildTime = (int)(passedTime.TotalMilliseconds / 1000) + runningBuildRoom.data.speedupInSeconds;
                BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeTitle"),
                    string.Format(LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeAndBuyMissingResourcesMessage"), runningBuildRoom.data.roomType.GetLocalizedName()),
                    GameSettingsManager.Instance.ConvertSecondsToPremium(remainingBuildtime, passedBuildTime, true) + missingResourcesAsPremium.gems,
                    null, new FinishOtherUpgradePremiumListener(runningBuildRoom, type, true),
            CurrencySink.FORCEFINISH_UPGRADE);
            }
            else
            {
                //* ask user if he wants to pay the rest with premium
                BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesTitle"),
                    LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesMessage"),
                    missingResourcesAsPremium.gems, missingResources,
                    new BuildRoomWithPremiumListener(type, this),
                   CurrencySink.BUILD_UPGRADE_ROOM);
            }
            // Both branches leave the blueprint in place, and the panel's listener later either
            // builds it or cancels it.
            return;
        }
        // Resources are sufficient here, so only a busy build slot can still block the build.
        if (!SceneController.Instance.PlayerShip.BuildShip.CanBuildMore())
        {
            //* finish other build
            UpgradeValue.RoomProperties runningProp = RoomPropertiesManager.Instance.GetRoomProperties(runningBuildRoom.data.roomType);
            int remainingBuildtime = runningProp.upgradeValues[runningBuildRoom.data.upgradeLevel + 1].upgradeTime;
            TimeSpan passedTime = TitanTime.TitanUtcNow().Subtract(runningBuildRoom.data.upgradeDate);
            int passedBuildTime = (int)(passedTime.TotalMilliseconds / 1000) + runningBuildRoom.data.speedupInSeconds;
            int remainingTimeAsPremium = GameSettingsManager.Instance.ConvertSecondsToPremium(remainingBuildtime, passedBuildTime, true);
            // Only a positive price opens the panel.
            if (remainingTimeAsPremium > 0)
            {
                BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeTitle"),
                    string.Format(LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeMessage"), runningBuildRoom.data.roomType.GetLocalizedName()),
                   remainingTimeAsPremium, null, new FinishOtherUpgradePremiumListener(runningBuildRoom, type, false),
                   CurrencySink.FORCEFINISH_UPGRADE);

            }
            else //Item was already completed by prediction, but hasn't been saved to server. FeelChanges might not be applied yet.
            {
                // Calling the listener directly takes the same path as a confirmed panel: wait for
                // the room id, finish that room, then build.
                FinishOtherUpgradePremiumListener autoFinish = new FinishOtherUpgradePremiumListener(runningBuildRoom, type, false);
                autoFinish.PremiumPaymentConfirmed(new CurrencyBag());
            }
        }
        else
        {
            //* build it!
            BuildRoom(type, false, 0);
            BuildUi.Instance.WorldInput.BuildRoomMode = false;
        }
    }

    //* Final method to build a new room
    public void BuildRoom(RoomType type, bool usePremiumForRest, int startingLevel)
    {

        //* convert the temp blueprint room data into a real build room
        UpgradeValue.RoomProperties prop = RoomPropertiesManager.Instance.GetRoomProperties(type);

        // Turns the blueprint into a real build: build and upgrade dates both start now, speedups
        // reset, and the room counts as unfinished at the starting level.
        newRoom.data.buildDate = newRoom.data.upgradeDate = TitanTime.TitanUtcNow();
        newRoom.data.speedupInSeconds = 0;
        newRoom.data.buildFinished = false;
        newRoom.data.upgradeLevel = startingLevel;
        newRoom.data.health = 100f;
        newRoom.enabled = true; // enable data collider
        newRoom.BuildRoom.enabled = true;
        CameraControl.Instance.CenterOnPos(newRoom.Center);
        //* and save the room to the backend
        CurrencyBag cost = prop.upgradeValues[startingLevel + 1].cost;
        // Module types are paid as modules, and all other types as rooms.
        CurrencySink paymentType = type.GetCategory() == RoomCategory.MODULE ? CurrencySink.BUILD_MODULE : CurrencySink.BUILD_ROOM;
        CurrencyBag bagToPayLocal;

        if (usePremiumForRest)
        {
            // With usePremiumForRest, the cost is converted so that whatever the player lacks is
            // charged in premium currency.
            bagToPayLocal = PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(cost, paymentType);
        }
        else
        {
            bagToPayLocal = cost;
        }

        // A failed local payment is logged with a comparison of the two bags and then thrown as a
        // TitanException.
        if (!PlayerDataManager.Instance.PayLocal(bagToPayLocal, paymentType))
        {
            Debug.Log("PLAYER BAG - TO PAY BAG:\n" + PlayerDataManager.Instance.CurrencyBag.Compare(bagToPayLocal), null);

            throw new TitanException(string.Format("Trying to build a {0} lvl {1} but the player doesn't have enough resources.", type, startingLevel));
        }

        Analytics.BuildingRoom(newRoom);
        Analytics.EventRoomStart(newRoom.data.upgradeLevel, newRoom.data.roomType, newRoom.data.roomId);

        // The backend save runs as a coroutine on the player ship and receives the bag paid
        // locally.
        SceneController.Instance.PlayerShip.StartCoroutine(SceneController.Instance.PlayerShip.NewRoomNetwork(newRoom, usePremiumForRest, bagToPayLocal));
        BuildUi.Instance.WorldInput.SetSelected(newRoom.BuildRoom, true);
        UpdateBuildNotifications();
        CommonUi.Instance.CloseAllOverlays();
        SceneController.Instance.PlayerShip.UpdateCorridors();
        newRoom.UpdateFloaterPosition(true, true);
        newRoom.BuildRoom.PlayBuildSound();
        BuildUi.Instance.WorldInput.BuildRoomMode = false;

        // Modules get no build-finished notification.
        if (!RoomTypeExtensions.IsModule(type))
        {
            NotificationManager.Instance.SetBuildFinishedNotification(type);
        }
    }

    #region button callbacks

    /// <summary>
    /// Recomputes the count badges from scratch, per button, per category tab and on the main build
    /// button.
    /// </summary>
    public void UpdateBuildNotifications()
    {
        Dictionary<RoomType, int> remaining = new Dictionary<RoomType, int>();
        foreach (RoomType key in buildRoomButtons.Keys)
        {
            // CountAvailable can be negative when more rooms are built than allowed. Such counts
            // add nothing to the totals below.
            remaining.Add(key, SceneController.Instance.PlayerShip.ShipController.CountAvailable(key));
        }

        GameObject current;
        int totalRemaining = 0;
        Dictionary<RoomCategory, int> totalRemainingPerCategory = new Dictionary<RoomCategory, int>();

        //Set a text for specific rooms
        foreach (RoomType key in remaining.Keys)
        {
            // With counts of 2, 0 and -1, the total is 2, only the first button shows a badge, and
            // the -1 is logged.
            totalRemaining += Mathf.Max(remaining[key], 0);
            current = buildRoomButtons[key].transform.Find("Notification").gameObject;
            if (remaining[key] > 0)
            {
                current.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = remaining[key].ToString();
                current.SetActive(true);
                // Turrets are counted on the Ability tab, where their button is.
                RoomCategory category = key.GetCategory() == RoomCategory.TURRET ? RoomCategory.ABILITY : key.GetCategory();
                if (!totalRemainingPerCategory.ContainsKey(category))
                {
                    totalRemainingPerCategory.Add(category, 0);
                }
                totalRemainingPerCategory[category] += remaining[key];
            }
            else
            {
                current.SetActive(false);
            }

            //Log if a user has built more rooms than can be available
            if (remaining[key] < 0)
            {
                Debug.LogWarning(string.Format("Too many {0} rooms for current player level (available:{1} built:{2})", key, SceneController.Instance.PlayerShip.ShipController.CountAvailable(key), SceneController.Instance.PlayerShip.ShipController.CountAvailable(key) - remaining[key]));
            }
        }

        //Set a text for categories and the build button
        foreach (Transform tab in transform.Find("TabLayout"))
        {
            if (tab.name == "ShopTab")
                continue;
            // Tab names are parsed after dropping their last three characters, ignoring case, so
            // "AbilityTab" maps to ABILITY. Enum.Parse throws for any other tab whose name isn't a
            // category.
            RoomCategory category = (RoomCategory)System.Enum.Parse(typeof(RoomCategory), tab.name.Substring(0, tab.name.Length - 3), true);
            Transform child = tab.Find("Notification");
            if (totalRemainingPerCategory.ContainsKey(category))
            {
                child.gameObject.SetActive(true);
                // The category count goes into the first text found, inactive ones included.
                child.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = totalRemainingPerCategory[category].ToString();
            }
            else
            {
                child.gameObject.SetActive(false);
            }
        }

        {
            // The main build button's badge shows the sum of the positive counts over all shown
            // types.
            GameObject buildButtonNotification = BuildUi.Instance.transform.Find("BuildButton").Find("Notification").gameObject;
            if (totalRemaining > 0)
            {
                buildButtonNotification.SetActive(true);
                buildButtonNotification.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = totalRemaining.ToString();
            }
            else
            {
                buildButtonNotification.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Moving each button to the end in ascending order leaves every category container sorted by
    /// level-1 requirement. Buttons in different containers don't affect each other.
    /// </summary>
    private void SortButtons()
    {
        List<RoomType> sortedTypes = new List<RoomType>();
        foreach (RoomType roomType in buildRoomButtons.Keys)
        {
            sortedTypes.Add(roomType);
        }

        sortedTypes.Sort(new RoomTypeComparer());

        foreach (RoomType roomType in sortedTypes)
        {
            buildRoomButtons[roomType].transform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Switches a button between its normal and locked look. A locked button hides its price, stops
    /// reacting and shows the reason text.
    /// </summary>
    private static void SetButtonCanBuy(TitanButton button, bool canBuy, string reason = "")
    {
        // Disable price text
        button.transform.Find("CostContainer").gameObject.SetActive(canBuy);

        //* disable button to stop hover over scale effect
        button.SetInteractable(canBuy);

        //* make it look grey, no tint color
        Image[] images = button.GetComponentsInChildren<Image>(true);
        // The grayscale material goes on every child image, inactive ones too. Null restores the
        // default UI material.
        foreach (Image img in images)
        {
            if (!canBuy)
                img.material = BuildUi.Instance.uiGrayscaleMaterial;
            else
                img.material = null;
        }

        //* show the reason why the room can't be built
        {
            GameObject panel = button.transform.Find("UpgradeBridgePanel").gameObject;
            panel.SetActive(!canBuy);
            if (!canBuy)
            {
                // The reason goes into the panel's first text, found including inactive children.
                panel.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = reason;
            }
        }
    }

    /// <summary>
    /// Listener for the panel that offers to finish the running upgrade. It keeps the room to
    /// finish, the type to build next and whether missing resources are paid with premium.
    /// </summary>
    class FinishOtherUpgradePremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {
        private readonly Room otherRoom;
        private readonly RoomType type;
        private readonly bool usePremiumForMissingResources;

        public FinishOtherUpgradePremiumListener(Room otherRoom, RoomType type, bool usePremiumForMissingResources)
        {
            this.otherRoom = otherRoom;
            this.type = type;
            this.usePremiumForMissingResources = usePremiumForMissingResources;
        }

        public void PremiumPaymentConfirmed(CurrencyBag cost)
        {
            // The coroutine is started on SceneController and reaches the menu through Instance.
            SceneController.Instance.StartCoroutine(BuildMenu.Instance.FinishCurrentUpgradeAndStartNextBuild(otherRoom, type, usePremiumForMissingResources));
        }

        public void PremiumPaymentCancelled()
        {
            // Cancelling removes the blueprint, which BuildConfirmed left in place.
            BuildMenu.Instance.BuildCanceled();
        }
    }

    /// <summary>
    /// Listener for the panel that offers to pay missing resources with premium. Confirming builds
    /// at starting level 0 with the premium conversion.
    /// </summary>
    class BuildRoomWithPremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {
        private readonly BuildMenu parent;
        private readonly RoomType type;

        public BuildRoomWithPremiumListener(RoomType type, BuildMenu parent)
        {
            this.type = type;
            this.parent = parent;
        }

        public void PremiumPaymentConfirmed(CurrencyBag cost)
        {
            parent.BuildRoom(type, true, 0);
        }

        public void PremiumPaymentCancelled()
        {
            BuildMenu.Instance.BuildCanceled();
        }
    }

    #endregion
}
