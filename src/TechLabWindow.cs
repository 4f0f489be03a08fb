/*
 * Drives a tech lab window with three mutually exclusive panels: a module build grid, a part
 * fusing view and a module details view, each shown by a setup method that activates its container
 * and hides the other two. Init caches the child references every panel uses, so it has to run
 * before the window is first enabled, because OnEnable rebuilds the build grid from them. Clicking
 * a build button stores the chosen module type and level, hands control to BuildMenu and hides the
 * window. BuildMenu later calls back into BuildConfirmed, BuildCanceled or the premium payment
 * callbacks, which rely on those stored values. Fusing changes the local part counts at once, then
 * sends the request to the server and resyncs only if it fails.
 */
using ExtensionMethods;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class TechLabWindow : MonoBehaviour, BuildConfirmReceiver, ConfirmPremiumPanel.IConfirmPremiumListener
{
    /// <summary>
    /// Part levels run from 1 to this value; SetCost checks every level in that range, and
    /// SetupFuse expects children Part1 to Part3 and Fuse buttons between consecutive levels.
    /// </summary>
    public const int nbModulePartsLevel = 3;

    public GameObject moduleButtonPrefab, partCostPrefab, fuseArrowPrefab;
    /// <summary>
    /// Applied to images of modules that cannot be built and to fuse buttons that are not
    /// interactable; assigning null restores the default UI material.
    /// </summary>
    public Material uiGrayscaleMaterial;

    public Transform statLinePrefab;

    private GameObject mainContainer, fuseContainer, detailsContainer;
    private Transform mainContainerGrid, fuseContainerGrid;
    private ScrollRect mainGridScrollRect;

    private TMPro.TextMeshProUGUI moduleCountText, stardustText;

    private TMPro.TextMeshProUGUI detailsDescriptionText, detailsModuleNameText;
    private Transform detailsStatsContainer;
    private Image detailsModuleIcon;

    /// <summary>
    /// Every path must exist under this object, otherwise the chained gameObject or GetComponent
    /// call throws on the null result of Find.
    /// </summary>
    public void Init()
    {
        mainContainer = transform.Find("Window/MainContainer").gameObject;
        fuseContainer = transform.Find("Window/FuseContainer").gameObject;
        detailsContainer = transform.Find("Window/DetailsContainer").gameObject;

        mainContainerGrid = transform.Find("Window/MainContainer/GridContainer/Grid");
        fuseContainerGrid = transform.Find("Window/FuseContainer/FuseArrowContainer");
        mainGridScrollRect = transform.Find("Window/MainContainer/GridContainer").GetComponent<ScrollRect>();

        moduleCountText = transform.Find("Window/MainContainer/Text").GetComponent<TMPro.TextMeshProUGUI>();
        stardustText = transform.Find("Window/MainContainer/StardustIcon/Amount").GetComponent<TMPro.TextMeshProUGUI>();

        detailsDescriptionText = transform.Find("Window/DetailsContainer/Description").GetComponent<TMPro.TextMeshProUGUI>();
        detailsModuleNameText = transform.Find("Window/DetailsContainer/ModuleName").GetComponent<TMPro.TextMeshProUGUI>();

        detailsStatsContainer = transform.Find("Window/DetailsContainer/Stats");
        detailsModuleIcon = transform.Find("Window/DetailsContainer/ModuleIcon").GetComponent<Image>();
    }

    void OnEnable()
    {
        SetupMainContainer();
    }

    /// <summary>
    /// Rebuilds the grid with one pooled button per module type and upgrade level, then refreshes
    /// the owned-module count and stardust amount.
    /// </summary>
    public void SetupMainContainer()
    {
        mainContainer.SetActive(true);
        fuseContainer.SetActive(false);
        detailsContainer.SetActive(false);

        List<RoomType> moduleTypes = new List<RoomType>();
        // Only room types whose category is MODULE get buttons; the count of these types is also
        // the denominator of the module count text.
        foreach (RoomType type in Enum.GetValues(typeof(RoomType)))
        {
            if (type.GetCategory() != RoomCategory.MODULE)
                continue;
            moduleTypes.Add(type);
        }
        // The current children are collected before new buttons are parented, so that only the
        // previous buttons are returned to the pool afterwards and none of the freshly added ones
        // are.
        List<GameObject> objectsToReset = new List<GameObject>();
        foreach (Transform child in mainContainerGrid)
        {
            objectsToReset.Add(child.gameObject);
        }

        foreach (RoomType moduleType in moduleTypes)
        {
            UpgradeValue.RoomProperties moduleProperties = RoomPropertiesManager.Instance.GetRoomProperties(moduleType);
            // Index 0 of upgradeValues gets no button; with four entries, buttons are created for
            // levels 1, 2 and 3.
            for (int i = 1; i < moduleProperties.upgradeValues.Length; i++)
            {
                TitanButton button = ObjectPoolManager.Instance.Get(moduleButtonPrefab).GetComponent<TitanButton>();
                button.transform.SetParent(mainContainerGrid, false);

                SetupBuildButton(button, moduleType, moduleProperties, i);
            }
        }

        foreach (GameObject child in objectsToReset)
        {
            ObjectPoolManager.Instance.Reset(child);
        }

        // Counts every owned room in the MODULE category, including several rooms of the same
        // type.
        Room[] rooms = SceneController.Instance.PlayerShip.Rooms;
        int ownedModuleAmount = 0;
        for (int i = 0; i < rooms.Length; i++)
        {
            if (rooms[i].data.roomType.GetCategory() == RoomCategory.MODULE)
                ownedModuleAmount++;
        }

        // The localized format takes the owned count as {0} and the number of module types as {1}.
        moduleCountText.text = String.Format(LocalizationController.instance.Localize("TechLab_ModuleCount"), ownedModuleAmount, moduleTypes.Count);
        stardustText.text = PlayerDataManager.Instance.CurrencyBag.stardust.ToString() ;

        // The scroll position is applied by a coroutine so that it is set on a later frame than
        // the rebuild of the grid, not within the same call.
        StartCoroutine(SetStartingPositionDelayed());
    }

    IEnumerator SetStartingPositionDelayed()
    {
        yield return new WaitForSeconds(.01f);
        mainGridScrollRect.horizontalNormalizedPosition = 0;
    }

    /// <summary>
    /// Fills one grid button for a module type and level, decides whether it can be built, and
    /// wires the build and info clicks to that type and level.
    /// </summary>
    void SetupBuildButton(TitanButton button, RoomType type, UpgradeValue.RoomProperties moduleProperties, int upgradeLevel)
    {
        // Level 2 gives a two-digit suffix, for example "...02", so sprite names must use
        // zero-padded levels.
        string path = "TechLab/Textures/Graphic_" + type.ToString().EnumNameToCamelCase() + upgradeLevel.ToString("00");

        button.transform.Find("Visual").GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>(path);
        button.onClick.RemoveAllListeners();
        // RemoveAllListeners is needed because pooled buttons keep the listeners from their
        // previous use.
        button.onClick.AddListener(() => BuildModuleClicked(type, upgradeLevel));

        button.transform.Find("Title").GetComponent<TMPro.TextMeshProUGUI>().text = type.GetLocalizedName() + " " + upgradeLevel.ToString();
        button.transform.Find("Description").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("RoomDescription_" + type.ToString().EnumNameToCamelCase());

        List<string> propertyName;
        List<string> propertyValue;
        List<string> propertyIcon;

        // Effect ranges are fractions shown as whole percentages; Abs makes a negative range
        // display as positive. Example: min 0.1 and max 0.25 give "10% - 25%", while equal values
        // within 0.001 give only "10%".
        float minRange = Mathf.Abs((float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.ModuleRoomUpgradeValue>(type, upgradeLevel).minEffectRange * 100);
        float maxRange = Mathf.Abs((float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.ModuleRoomUpgradeValue>(type, upgradeLevel).maxEffectRange * 100);
        const string PERCENTAGE_FORMAT = "{0:0}%";
        string basePropertyValue = string.Format(PERCENTAGE_FORMAT, minRange) + ((maxRange - minRange > 0.001f) ? " - " + string.Format(PERCENTAGE_FORMAT, maxRange) : string.Empty);
        Room techLab = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.TECH_LAB)[0]; // necessarily there (actually also possibly more than one...)
        // The stat lists are indexed in parallel; the button reads entry 1 of each, so the
        // formatter must return at least two stats.
        type.FormatStatsForModule(upgradeLevel, basePropertyValue, techLab.data.upgradeLevel, out propertyName, out propertyValue, out propertyIcon);
        
        button.transform.Find("EffectText").GetComponent<TMPro.TextMeshProUGUI>().text = "+" + propertyValue[1] + " " + propertyName[1];
        button.transform.Find("EffectText/Icon").GetComponent<Image>().overrideSprite = ResourceLoader.Instance.Load<Sprite>("StatIcons/Graphic_Stat_" + propertyIcon[1]);
        
        button.transform.Find("BuildTimeText").GetComponent<TMPro.TextMeshProUGUI>().text = moduleProperties.upgradeValues[upgradeLevel].upgradeTime.FormatAsDurationStatic(2);
        button.transform.Find("SizeText").GetComponent<TMPro.TextMeshProUGUI>().text = string.Format("{0}x{1}", moduleProperties.roomSize.x, moduleProperties.roomSize.y);


        // Scans the rooms for a tech lab level and for an owned room of this module type;
        // techLabLevel holds the level of the most recent tech lab seen before the loop stops.
        int techLabLevel = 0;
        bool hasAlreadyThisModule = false;
        Room[] rooms = SceneController.Instance.PlayerShip.Rooms;
        for (int i = 0; i < rooms.Length; i++)
        {
            if (rooms[i].data.roomType == RoomType.TECH_LAB)
                techLabLevel = rooms[i].data.upgradeLevel;
            if (rooms[i].data.roomType == type)
                hasAlreadyThisModule = true;
            // Stops early only when both a tech lab with a level above zero and this module type
            // have been found; otherwise the whole array is scanned.
            if (techLabLevel > 0 && hasAlreadyThisModule != false)   break;
        }

        GameObject cantBuild = button.transform.Find("CantBuildPanel").gameObject;
        GameObject costContainer = button.transform.Find("CostContainer").gameObject;
        GameObject effectText = button.transform.Find("EffectText").gameObject;

        // A module can be built only if none of its type is owned yet and its requirement does not
        // exceed the tech lab level; for example, requirement 3 with tech lab level 2 blocks it.
        bool canBuildModule = !hasAlreadyThisModule && moduleProperties.upgradeValues[upgradeLevel].requirement <= techLabLevel;

        cantBuild.SetActive(!canBuildModule);
        costContainer.SetActive(canBuildModule);
        effectText.SetActive(canBuildModule);

        button.SetInteractable(canBuildModule);

        if (!canBuildModule)
        {
            TMPro.TextMeshProUGUI cantBuildText = button.transform.Find("CantBuildPanel/Text").GetComponent<TMPro.TextMeshProUGUI>();

            if (hasAlreadyThisModule)
                cantBuildText.text = LocalizationController.instance.Localize("TechLab_OnlyOne");

            // This check runs after the ownership one, so when both reasons apply the
            // level-required text is the one shown.
            if (moduleProperties.upgradeValues[upgradeLevel].requirement > techLabLevel)
                cantBuildText.text = string.Format(LocalizationController.instance.Localize("TechLab_LevelRequired"), moduleProperties.upgradeValues[upgradeLevel].requirement);
        }

        // The true argument also reaches inactive images, such as the hidden cost icons or
        // cant-build panel, so they match the state if later shown.
        foreach (Image image in button.GetComponentsInChildren<Image>(true))
        {
            image.material = canBuildModule ? null : uiGrayscaleMaterial;
        }

        SetCost(button.transform, moduleProperties.upgradeValues[upgradeLevel]);

        TitanButton infoButton = button.transform.Find("InfoButton").GetComponent<TitanButton>();
        infoButton.onClick.RemoveAllListeners();
        // The info button is rewired on every setup for the same reason as the build button,
        // because the pooled object may have shown another module.
        infoButton.onClick.AddListener(() => SetupDetails(type, upgradeLevel));
    }

    /// <summary>
    /// Adds one pooled cost icon for a part type and level when the cost asks for at least one
    /// part; a zero or negative requirement adds nothing.
    /// </summary>
    void AddCostIconIfNeeded(ModulePartType type, int upgradeLevel, CurrencyBag cost, Transform costContainer)
    {
        int costRequired = cost.GetPartCount(type, upgradeLevel);
        if (costRequired <= 0)
            return;

        GameObject requiredPart = ObjectPoolManager.Instance.Get(partCostPrefab);
        requiredPart.transform.Find("Icon").GetComponent<Image>().sprite = type.GetIcon(upgradeLevel);

        int playerHaveCount = PlayerDataManager.Instance.CurrencyBag.GetPartCount(type, upgradeLevel);
        int playerHaveFuseCount = PlayerDataManager.Instance.CurrencyBag.GetPartCountWithFuse(type, upgradeLevel);
        // Example: required 3, owned 1, owned with fusing 5 shows "1/3" in white; required 3,
        // owned 4 shows "3" in white; required 3, owned with fusing 2 shows "3" in red.
        TMPro.TextMeshProUGUI costText = requiredPart.transform.Find("Text").GetComponent<TMPro.TextMeshProUGUI>();

        // smail hack ( would look bad ) : instead of having red if not enough capa to fuse, we just display the red number (ie only the number We Need)
        // to make it clearer
        if (costRequired > playerHaveFuseCount || costRequired <= playerHaveCount)
            costText.text = costRequired.ToString();
        else
            costText.text = string.Format("{0}/{1}", playerHaveCount, costRequired);
        costText.color = costRequired > playerHaveFuseCount ? Properties.instance.notEnoughResourcesColor : Color.white;
        requiredPart.transform.SetParent(costContainer, false);
    }

    /// <summary>
    /// The type and level are stored for the later BuildMenu callbacks, and the window is hidden so
    /// that placement can proceed in the world.
    /// </summary>
    public void BuildModuleClicked(RoomType type, int ugpradeLevel)
    {
        BuildMenu.Instance.BuildRoomClicked(type, this, ugpradeLevel);
        newModuleLevel = ugpradeLevel;
        newModuleType = type;
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Set by BuildModuleClicked and read by BuildConfirmed and PremiumPaymentConfirmed; both hold
    /// whatever was last clicked.
    /// </summary>
    int newModuleLevel;
    RoomType newModuleType;

    /// <summary>
    /// Called back by BuildMenu once a placement is confirmed; it either builds right away or opens
    /// the premium panel and returns, leaving the build to PremiumPaymentConfirmed.
    /// </summary>
    public void BuildConfirmed()
    {
        CommonUi.Instance.PlayButtonSound();
        CommonUi.Instance.AddWorldFloater(BuildMenu.Instance.BuildConfirmInstance);
        BuildMenu.Instance.BuildConfirmInstance.SetActive(false);

        // The type comes from the room currently selected in the world input, while the level
        // comes from the stored newModuleLevel.
        RoomType type = BuildUi.Instance.WorldInput.Selected.Room.data.roomType;

        UpgradeValue.RoomProperties properties = RoomPropertiesManager.Instance.GetRoomProperties(type);
        if (!PlayerDataManager.Instance.CanPay(properties.upgradeValues[newModuleLevel].cost))
        {
            CurrencyBag premiumNeeded = PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(properties.upgradeValues[newModuleLevel].cost, CurrencySink.BUILD_MODULE);
            // The panel is given the missing amount as gems and, as the converted currency, a copy
            // of the cost with that premium amount removed; the original cost in the properties is
            // not modified.
            CurrencyBag currencyBeingConverted = new CurrencyBag(properties.upgradeValues[newModuleLevel].cost);
            currencyBeingConverted.Remove(premiumNeeded);
            BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesTitle"),
                                                        LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesMessage"), premiumNeeded.gems, currencyBeingConverted,
                                                        this, CurrencySink.BUILD_MODULE);
            return;
        }

        // Upgrade levels here are 1-based while BuildRoom receives level minus one, so level 1 is
        // passed as 0; the flag is false here and true in the premium path.
        BuildMenu.Instance.BuildRoom(type, false, newModuleLevel - 1);
        BuildUi.Instance.WorldInput.BuildRoomMode = false;
    }

    public void BuildCanceled()
    {
        BuildMenu.Instance.BuildCanceled();
    }

    /// <summary>
    /// Rebuilds a button's cost icons, walking every part type and each level from 1 to
    /// nbModulePartsLevel, so icons appear in enum order and then by level.
    /// </summary>
    private void SetCost(Transform button, UpgradeValue.RoomUpgradeValue upgradeValue)
    {
        Transform costContainer = button.transform.Find("CostContainer");
        // Same snapshot pattern as the grid: old icons are collected first and returned to the
        // pool only after the new ones are added.
        List<GameObject> objectsToReset = new List<GameObject>();
        foreach (Transform childIcon in costContainer)
        {
            objectsToReset.Add(childIcon.gameObject);
        }

        CurrencyBag cost = upgradeValue.cost;
        foreach (ModulePartType type in Enum.GetValues(typeof(ModulePartType)))
        {
            for (int upgradeLevel = 1; upgradeLevel <= nbModulePartsLevel; upgradeLevel++)
            {
                AddCostIconIfNeeded(type, upgradeLevel, cost, costContainer);
            }
        }

        foreach (GameObject child in objectsToReset)
        {
            ObjectPoolManager.Instance.Reset(child);
        }
    }

    public void PartsButtonClicked()
    {
        SetupFuse();
    }

    /// <summary>
    /// Shows the fuse panel with one pooled arrow per part type, each with the owned count per
    /// level and fuse buttons that turn a lower level into the next one.
    /// </summary>
    void SetupFuse()
    {
        fuseContainer.SetActive(true);
        mainContainer.SetActive(false);
        detailsContainer.SetActive(false);

        List<GameObject> objectsToReset = new List<GameObject>();
        foreach (Transform child in fuseContainerGrid)
        {
            objectsToReset.Add(child.gameObject);
        }

        foreach (ModulePartType type in Enum.GetValues(typeof(ModulePartType)))
        {
            GameObject arrow = ObjectPoolManager.Instance.Get(fuseArrowPrefab);
            arrow.transform.SetParent(fuseContainerGrid, false);

            for (int level = 0; level < nbModulePartsLevel; ++level)
            {
                Transform item = arrow.transform.Find("Part" + (level + 1));

                // A bag holding a single part of this type and level is used only to obtain its
                // display, so the icon and tooltip match those used elsewhere for loot.
                CurrencyBag bag = new CurrencyBag();
                bag.SetPartCount(type, level + 1, 1);
                LootDisplay display = bag.GetDisplays()[0];
                item.GetComponent<TitanClickable>().SetText(display.toolTip);
                item.Find("Icon").GetComponent<Image>().sprite = display.icon;
                item.Find("Text").GetComponent<TMPro.TextMeshProUGUI>().text = PlayerDataManager.Instance.CurrencyBag.GetPartCount(type, level + 1).ToString();

                // There are nbModulePartsLevel minus one fuse buttons per arrow, Fuse1 and Fuse2,
                // since the top level cannot be fused further.
                if (level < nbModulePartsLevel - 1)
                {
                    TitanButton fuse = arrow.transform.Find("Fuse" + (level + 1)).GetComponent<TitanButton>();
                    // A fuse button is enabled only when the owned count at this level reaches the
                    // modulePartsFuse setting.
                    fuse.SetInteractable(PlayerDataManager.Instance.CurrencyBag.GetPartCount(type, level + 1) >= GameSettingsManager.Instance.GameSettings.moduleSettings.modulePartsFuse);
                    fuse.targetGraphic.material = !fuse.interactable ? uiGrayscaleMaterial : null;
                    fuse.onClick.RemoveAllListeners();

                    // The copies give each lambda its own values; capturing the for variable
                    // directly would make every button read it after the loop, so level + 1 would
                    // evaluate to 4.
                    ModulePartType tempType = type;
                    int tempLevel = level + 1;
                    fuse.onClick.AddListener(() => FuseClicked(tempType, tempLevel));
                }
            }
        }

        foreach (GameObject child in objectsToReset)
        {
            ObjectPoolManager.Instance.Reset(child);
        }
    }

    /// <summary>
    /// Applies a fuse locally first, removing modulePartsFuse parts at the given level and adding
    /// one at the next, then sends it to the server and redraws the panel. Example: setting 3 with
    /// 5 owned at level 1 leaves 2 there and adds 1 at level 2.
    /// </summary>
    public void FuseClicked(ModulePartType part, int level)
    {
        CurrencyBag player = PlayerDataManager.Instance.CurrencyBag;
        int alreadyHavePartCount = player.GetPartCount(part, level);
        int neededPartCount = GameSettingsManager.Instance.GameSettings.moduleSettings.modulePartsFuse;

        // Fuse buttons are disabled below the needed count, so this is reached only if the counts
        // changed after the panel was drawn.
        if (alreadyHavePartCount < neededPartCount)
        {
            // should not happend normally... just in case
            MessageSystem.Instance.Message(string.Format(LocalizationController.instance.Localize("TechLab_NeedPartsToFuse"), neededPartCount));
            return;
        }

        player.SetPartCount(part, level, alreadyHavePartCount - neededPartCount);
        player.SetPartCount(part, level + 1, player.GetPartCount(part, level + 1) + 1);

        StartCoroutine(FuseInternal(part, level));

        // The panel is redrawn immediately from the updated local counts, without waiting for the
        // server answer.
        SetupFuse();
    }

    /// <summary>
    /// Reports the fuse to the server with the part and level formatted into the URL.
    /// </summary>
    IEnumerator FuseInternal(ModulePartType part, int level)
    {
        string url = String.Format(Properties.instance.urls.client.fuseModuleParts, part, level);
        TitanWWW www = new TitanWWW(url);

        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        // On failure the local counts from FuseClicked may no longer match the server, so player
        // data is resynced and the panel redrawn from it.
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fuse_Parts_Fail"));
            // should not happend normally... just in case
            yield return StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, false));
            SetupFuse();
        }
    }

    public void BackClicked()
    {
        SetupMainContainer();
    }

    /// <summary>
    /// Shows the details panel with the same sprite path and stat formatting as the grid buttons,
    /// but lists every stat instead of only entry 1.
    /// </summary>
    void SetupDetails(RoomType moduleType, int upgradeLevel)
    {
        detailsContainer.SetActive(true);
        fuseContainer.SetActive(false);
        mainContainer.SetActive(false);

        string path = "TechLab/Textures/Graphic_" + moduleType.ToString().EnumNameToCamelCase() + upgradeLevel.ToString("00");
        detailsModuleIcon.overrideSprite = ResourceLoader.Instance.Load<Sprite>(path);

        detailsModuleNameText.text = moduleType.GetLocalizedName();
        detailsDescriptionText.text = LocalizationController.instance.Localize("RoomDescriptionDetailed_" + moduleType.ToString().EnumNameToCamelCase());

        List<string> propertyName;
        List<string> propertyValue;
        List<string> propertyIcon;

        float minRange = Mathf.Abs((float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.ModuleRoomUpgradeValue>(moduleType, upgradeLevel).minEffectRange * 100);
        float maxRange = Mathf.Abs((float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.ModuleRoomUpgradeValue>(moduleType, upgradeLevel).maxEffectRange * 100);
        const string PERCENTAGE_FORMAT = "{0:0}%";
        string basePropertyValue = string.Format(PERCENTAGE_FORMAT, minRange) + ((maxRange - minRange > 0.001f) ? " - " + string.Format(PERCENTAGE_FORMAT, maxRange) : string.Empty);
        Room techLab = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.TECH_LAB)[0]; // necessarily there (actually also possibly more than one...)
        moduleType.FormatStatsForModule(upgradeLevel, basePropertyValue, techLab.data.upgradeLevel, out propertyName, out propertyValue, out propertyIcon);


        // Destroy takes effect at the end of the frame, so iterating over the children while
        // destroying them is fine, and the new lines are instantiated rather than pooled.
        foreach (Transform child in detailsStatsContainer)
        {
            Destroy(child.gameObject);
        }

        for (int i = 0; i < propertyName.Count; i++)
        {
            Transform line = Instantiate(statLinePrefab);
            line.SetParent(detailsStatsContainer, false);
            line.Find("ValueName").GetComponent<TMPro.TextMeshProUGUI>().text = propertyName[i];
            line.Find("CurrentValue").GetComponent<TMPro.TextMeshProUGUI>().text = propertyValue[i];
            // The details view shows current values only, so the upgrade column is cleared on each
            // line.
            line.Find("UpgradeValue").GetComponent<TMPro.TextMeshProUGUI>().text = string.Empty;
            line.Find("Icon").GetComponent<Image>().overrideSprite = ResourceLoader.Instance.Load<Sprite>("StatIcons/Graphic_Stat_" + propertyIcon[i]);
        }
    }

    /// <summary>
    /// Completes the build deferred by BuildConfirmed, using the type and level stored when the
    /// module button was clicked.
    /// </summary>
    public void PremiumPaymentConfirmed(CurrencyBag cost)
    {

        BuildMenu.Instance.BuildRoom(newModuleType, true, newModuleLevel - 1);

    }

    public void PremiumPaymentCancelled()
    {
        BuildMenu.Instance.BuildCanceled();
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }
}
