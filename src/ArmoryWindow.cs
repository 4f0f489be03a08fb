/*
 * Runs an armory research window with two views: a grid with one button per ArmoryResearchType,
 * and a details panel for a single research. Init must run before anything else, because it caches
 * child UI elements by hierarchy path and builds the buttons that every later method uses. The
 * grid and the upgrade details both read a research's level from the ship's ArmoryUpgrades
 * dictionary, using 0 when there is no entry, then compare the next level's requiredArmoryLevel
 * with the armory level. Starting a research first changes player data locally, then a coroutine
 * sends a server request whose URL depends on the start type, and resyncs if that request fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The window is its own premium-confirm listener only for the coin-shortfall flow; instant
/// research hands the confirm panel a separate InstantUpgradeListener so that the two confirmations
/// take different paths.
/// </summary>
public class ArmoryWindow : MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener
{
    /// <summary>
    /// Instantiated once per research in Init; the prefab is expected to have Icon, InfoButton,
    /// Background, Cost and Requirement children plus Button and TitanButton components, because
    /// later lookups dereference them without null checks.
    /// </summary>
    public GameObject armoryButtonPrefab;
    /// <summary>
    /// SetupGrid swaps between these two backgrounds, using the disabled one when a research is at
    /// max level or is locked by armory level.
    /// </summary>
    public Sprite buttonBackgroundEnabled;
    public Sprite buttonBackgroundDisabled;
    /// <summary>
    /// One instance is created per stat line in the details panel, and it is looked up by its
    /// ValueName, CurrentValue, UpgradeValue and Icon children.
    /// </summary>
    public Transform upgradeLinePrefab;
    
    private GameObject gridContainer;

    private GameObject detailsContainer;
    private GameObject detailsInfoContainer;
    private GameObject detailsUpgradeContainer;

    private TextMeshProUGUI detailsInfoDescription;

    private Transform detailsUpgradeValues;
    private GameObject detailsUpgradePossible;
    private GameObject detailsUpgradeImpossible;
    private TextMeshProUGUI detailsUpgradeImpossibleReason;
    private TextMeshProUGUI detailsUpgradeCoinCost;
    private TextMeshProUGUI detailsUpgradeGemCost;
    private TextMeshProUGUI detailsUpgradeDuration;

    private Image detailsVisual;
    private TextMeshProUGUI detailsLevel;
    
    /// <summary>
    /// Set only when a details view opens; the start buttons and both premium callbacks act on this
    /// value, so they always target the research whose details were shown last.
    /// </summary>
    private ArmoryResearchType selectedType;

    /// <summary>
    /// Filled in Init with one entry per enum value; SetupGrid indexes it for every value, so
    /// calling SetupGrid before Init throws.
    /// </summary>
    private Dictionary<ArmoryResearchType, GameObject> buttons;
    
    /// <summary>
    /// Every lookup below uses a fixed hierarchy path, so renaming or moving a child in the prefab
    /// makes the Find call return null and the following access throw.
    /// </summary>
    public void Init()
    {
        gridContainer = transform.Find("Window/ResearchGrid").gameObject;
        
        detailsContainer = transform.Find("Window/ResearchDetails").gameObject;
        detailsVisual = transform.Find("Window/ResearchDetails/Common/Visual").GetComponent<Image>();
        detailsLevel = transform.Find("Window/ResearchDetails/Common/Level").GetComponent<TextMeshProUGUI>();
        detailsUpgradeValues = transform.Find("Window/ResearchDetails/Common/UpgradeValues");
        
        detailsInfoContainer = transform.Find("Window/ResearchDetails/Info").gameObject;
        detailsInfoDescription = transform.Find("Window/ResearchDetails/Info/Description").GetComponent<TextMeshProUGUI>();
        
        detailsUpgradeContainer = transform.Find("Window/ResearchDetails/Upgrade").gameObject;
        detailsUpgradePossible = transform.Find("Window/ResearchDetails/Upgrade/UpgradePossible").gameObject;
        detailsUpgradeImpossible = transform.Find("Window/ResearchDetails/Upgrade/UpgradeImpossible").gameObject;
        // Takes the first text component under UpgradeImpossible; the true argument includes
        // inactive children, since that panel can be hidden when Init runs.
        detailsUpgradeImpossibleReason = detailsUpgradeImpossible.GetComponentsInChildren<TextMeshProUGUI>(true)[0];
        detailsUpgradeCoinCost = transform.Find("Window/ResearchDetails/Upgrade/UpgradePossible/CoinPanel/Text").GetComponent<TextMeshProUGUI>();
        detailsUpgradeGemCost= transform.Find("Window/ResearchDetails/Upgrade/UpgradePossible/PremiumCurrencyPanel/Text").GetComponent<TextMeshProUGUI>();
        detailsUpgradeDuration = transform.Find("Window/ResearchDetails/Upgrade/UpgradePossible/UpgradeNormalButton/Text").GetComponent<TextMeshProUGUI>();

        buttons = new Dictionary<ArmoryResearchType, GameObject>();
        var container = transform.Find("Window/ResearchGrid/Grid");
        
        // Buttons are created in enum declaration order, which sets their order in the grid.
        foreach (ArmoryResearchType research in Enum.GetValues(typeof(ArmoryResearchType)))
        {
            GameObject button = Instantiate(armoryButtonPrefab);
            button.transform.SetParent(container, false);

            Image image = button.transform.Find("Icon").GetComponent<Image>();
            // We CANNOT use a sharedMaterial here for some odd reason
            image.material = new Material(image.material);
            buttons.Add(research, button);

            image.sprite = ResourceLoader.Instance.Load<Sprite>("Armory/Textures/Graphic_Armory_" + Utils.EnumNameToCamelCase(research.ToString()));
            
            // Workaround for c# closures
            var temp = research;
            Button b = button.GetComponent<Button>();
            // The main button opens details in upgrade mode, while the InfoButton below opens the
            // same research in info-only mode.
            b.onClick.AddListener(() => SetupDetails(temp, true));

            Transform info = b.transform.Find("InfoButton");
            info.GetComponent<Button>().onClick.AddListener(() => SetupDetails(temp, false));
        }
    }

    /// <summary>
    /// Shows the grid, hides details and restyles every button to one of three states: max level,
    /// locked by armory level, or affordable/unaffordable next upgrade.
    /// </summary>
    public void SetupGrid()
    {
        gridContainer.SetActive(true);
        detailsContainer.SetActive(false);

        // researchData maps each research to an array indexed by level, with index 0 meaning not
        // researched; the next upgrade is always at the current level plus one.
        var researchData = ArmoryManager.GetResearchArmoryData();
        int armoryLevel = SceneController.Instance.PlayerShip.ShipController.GetArmoryUpgradeLevel();

        foreach (ArmoryResearchType research in Enum.GetValues(typeof(ArmoryResearchType)))
        {
            var current = buttons[research];

            TitanButton currentButton = current.GetComponent<TitanButton>();
            Image currentBackground = current.transform.Find("Background").GetComponent<Image>();
            TextMeshProUGUI currentCost = current.transform.Find("Cost").GetComponent<TextMeshProUGUI>();
            TextMeshProUGUI currentRequirements = current.transform.Find("Requirement").GetComponent<TextMeshProUGUI>();
            Image currentIcon = current.transform.Find("Icon").GetComponent<Image>();

            int actualResearchLevel = 0;
            if (SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades != null 
            && SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades.ContainsKey(research))
            {
                actualResearchLevel = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[research];   
            }
            
            // Remove 1 because the list is made of level 0
            if (actualResearchLevel >= researchData[research].Length - 1)
            {
                // Reached when the level is at least Length − 1; for example, an array of length 4
                // holds levels 0–3, so level 3 shows Max Level and hides the cost.
                currentCost.gameObject.SetActive(false);
                currentRequirements.gameObject.SetActive(true);
                currentRequirements.text = LocalizationController.instance.Localize("Armory_MaxLevel");

                currentBackground.sprite = buttonBackgroundDisabled;

                // Only the max-level state makes the button non-interactable; the locked state
                // below still turns interactable on at 124 and is shown only with a grey icon and
                // a disabled background.
                currentButton.SetInteractable(false);
                
                continue;
            }
            
            currentButton.SetInteractable(true);

            ArmoryResearchUpgrade nextUpgrade = researchData[research][actualResearchLevel + 1];
            if (nextUpgrade.requiredArmoryLevel > armoryLevel)
            {
                currentCost.gameObject.SetActive(false);
                currentRequirements.gameObject.SetActive(true);
                // The required armory level is inserted into the localized format string, for
                // example requiredArmoryLevel 5 against an armory level of 3.
                currentRequirements.text = string.Format(LocalizationController.instance.Localize("Armory_LevelRequired"), nextUpgrade.requiredArmoryLevel);

                currentBackground.sprite = buttonBackgroundDisabled;
                
                currentIcon.material = BuildUi.Instance.uiGrayscaleMaterial;
             
                continue;
            }

            currentCost.gameObject.SetActive(true);
            currentRequirements.gameObject.SetActive(false);
            
            currentCost.text = nextUpgrade.coinCost.ToString();
            // An unaffordable cost is only recolored and the button stays clickable; the shortfall
            // is handled later in StartResearchNormalClicked by offering a premium payment.
            currentCost.color = PlayerDataManager.Instance.CanPay(new CurrencyBag {coins = nextUpgrade.coinCost})
                ? Color.white
                : Properties.instance.notEnoughResourcesColor;

            currentBackground.sprite = buttonBackgroundEnabled;
        }
    }
    
    /// <summary>
    /// Fills the header (image, name, level) and rebuilds the stat lines; when upgradePossible is
    /// false, the upgrade-value column is left empty so the info view shows only current values.
    /// </summary>
    private void SetupDetailsCommon(ArmoryResearchType research, bool upgradePossible)
    {
        detailsVisual.sprite = ResourceLoader.Instance.Load<Sprite>("Armory/Textures/Graphic_Armory_" + Utils.EnumNameToCamelCase(research.ToString()));

        int researchLevel = 0;
        if (SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades != null
            && SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades.ContainsKey(research))
        {
            researchLevel = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[research];
        }
        // A level of 0 or below shows the Not Researched text rather than "Level 0".
        string researchLevelString = researchLevel <= 0 ? LocalizationController.instance.Localize("Armory_NotResearched") 
            : string.Format(LocalizationController.instance.Localize("Armory_Level"), researchLevel);

        detailsLevel.text = $"{LocalizationController.instance.Localize("ResearchName_" + research)}\n{researchLevelString}";
        
        // Clears the lines from the previous details view; Unity defers Destroy until the end of
        // the frame, so the old children still exist while the new ones are added.
        foreach (Transform i in detailsUpgradeValues.transform)
            Destroy(i.gameObject);
        
        // The four output lists are read in parallel by index up to linesNames.Count, so each one
        // needs at least that many entries.
        research.FormatUpgradeValues(researchLevel, out List<string> linesNames, 
            out List<string> currentValues, out List<string> upgradeValues, out List<string> stats);

        for (int i = 0; i < linesNames.Count; ++i)
        {
            Transform line = Instantiate(upgradeLinePrefab);
            line.SetParent(detailsUpgradeValues, false);
            line.Find("ValueName").GetComponent<TextMeshProUGUI>().text = linesNames[i];
            line.Find("CurrentValue").GetComponent<TextMeshProUGUI>().text = currentValues[i];
            line.Find("UpgradeValue").GetComponent<TextMeshProUGUI>().text = upgradePossible ? upgradeValues[i] : string.Empty;
            // stats[i] names the icon sprite for that line under StatIcons.
            line.Find("Icon").GetComponent<Image>().overrideSprite = ResourceLoader.Instance.Load<Sprite>("StatIcons/Graphic_Stat_" + stats[i]);
        }
    }

    private void SetupDetailsInfo(ArmoryResearchType research)
    {
        detailsInfoDescription.text = LocalizationController.instance.Localize("ResearchDescription_" + research);
    }

    /// <summary>
    /// Applies the same three-way decision as SetupGrid (max level, armory level too low, or
    /// available) to the upgrade panel, showing either a reason text or the costs and duration.
    /// </summary>
    private void SetupDetailsUpgrade(ArmoryResearchType research)
    {
        var researchData = ArmoryManager.GetResearchArmoryData();
        int armoryLevel = SceneController.Instance.PlayerShip.ShipController.GetArmoryUpgradeLevel();

        int researchLevel = 0;
        if (SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades != null
            && SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades.ContainsKey(research))
        {
            researchLevel = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[research];
        }
        
        if (researchLevel >= researchData[research].Length - 1)
        {
            detailsUpgradePossible.SetActive(false);
            detailsUpgradeImpossible.SetActive(true);

            detailsUpgradeImpossibleReason.text = LocalizationController.instance.Localize("Armory_MaxLevel");
        }
        else
        {
            ArmoryResearchUpgrade nextUpgrade = researchData[research][researchLevel + 1];
            if (nextUpgrade.requiredArmoryLevel > armoryLevel)
            {
                detailsUpgradePossible.SetActive(false);
                detailsUpgradeImpossible.SetActive(true);

                detailsUpgradeImpossibleReason.text = string.Format(LocalizationController.instance.Localize("Armory_LevelRequired"), nextUpgrade.requiredArmoryLevel);
            }
            else
            {
                detailsUpgradePossible.SetActive(true);
                detailsUpgradeImpossible.SetActive(false);

                detailsUpgradeCoinCost.text = nextUpgrade.coinCost.ToString();
                detailsUpgradeCoinCost.color = PlayerDataManager.Instance.CanPay(new CurrencyBag {coins = nextUpgrade.coinCost})
                    ? Color.white
                    : Properties.instance.notEnoughResourcesColor;
                // The gem price for instant research is the premium value of the coin cost plus
                // the premium value of the build time, the same sum that
                // StartResearchInstantClicked charges.
                detailsUpgradeGemCost.text = (GameSettingsManager.Instance.ConvertResourcesToPremium(nextUpgrade.coinCost)
                                              + GameSettingsManager.Instance.ConvertSecondsToPremium(nextUpgrade.buildTime)).ToString();
                detailsUpgradeDuration.text = string.Format(LocalizationController.instance.Localize("Armory_Upgrade"), 
                    Utils.FormatAsDurationStatic(nextUpgrade.buildTime, 2, false));
            }
        }
    }

    /// <summary>
    /// upgradePossible selects the mode: true shows the upgrade section with next-level values, and
    /// false shows the description with current values only.
    /// </summary>
    private void SetupDetails(ArmoryResearchType research, bool upgradePossible)
    {
        gridContainer.SetActive(false);
        detailsContainer.SetActive(true);

        selectedType = research;
        SetupDetailsCommon(research, upgradePossible);

        // The info and upgrade sections are mutually exclusive, so exactly one of them is active.
        detailsInfoContainer.SetActive(!upgradePossible);
        detailsUpgradeContainer.SetActive(upgradePossible);

        if (upgradePossible)
        {
            SetupDetailsUpgrade(research);
        }
        else
        {
            SetupDetailsInfo(research);
        }
    }

    /// <summary>
    /// Unlike the display methods, this indexes ArmoryUpgrades directly, so the selected research
    /// needs an entry in that dictionary or the lookup throws.
    /// </summary>
    public void StartResearchNormalClicked()
    {
        ArmoryResearchUpgrade[] researchUpgrades = ArmoryManager.GetResearchArmoryData()[selectedType];
        int targetLevel = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[selectedType] + 1;
        // This guards against starting past the last array entry, for example level 3 in an array
        // of length 4 gives target 4, which would be out of range.
        if (targetLevel >= researchUpgrades.Length)
        {
            throw new TitanException("Trying to research past max level : " + selectedType + ", target level : " + targetLevel, TitanErrorCode.UNKNOWN);
        }
        ArmoryResearchUpgrade nextResearch = researchUpgrades[targetLevel];

        int cost = nextResearch.coinCost;
        // On a shortfall the window hides and asks for gems to cover only the missing coins; for
        // example, a cost of 500 with 320 coins converts 180 coins to premium, and confirming
        // calls PremiumPaymentConfirmed on this window.
        if (cost > PlayerDataManager.Instance.Coins)
        {
            int missingResources = cost - PlayerDataManager.Instance.Coins;
            gameObject.SetActive(false);
            BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesTitle"),
                LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesMessage"),
                GameSettingsManager.Instance.ConvertResourcesToPremium(missingResources),
                new CurrencyBag{coins = missingResources}, this, CurrencySink.START_RESEARCH);
        }
        else
        {
            // Local state is updated first (payment, research start, recorded cost, UI refresh),
            // then the server request is sent; if that request fails, StartResearchInternal
            // resyncs from the server.
            PlayerDataManager.Instance.PayLocal(new CurrencyBag {coins = cost}, CurrencySink.START_RESEARCH);
            PlayerDataManager.Instance.StartResearchLocal(selectedType);
            PlayerDataManager.Instance.SetCurrentResearchCost(new CurrencyBag {coins = cost});
            CommonUi.Instance.CloseAllOverlays();
            EditRoomPanel.Instance.UpdateButtons();
            SceneController.Instance.StartCoroutine(StartResearchInternal(selectedType, ReseachStartType.NORMAL));
        }
    }
    
    /// <summary>
    /// Always goes through the confirm panel, charging gems for both the coin cost and the
    /// remaining build time; the InstantUpgradeListener routes confirmation to StartInstantResearch
    /// instead of PremiumPaymentConfirmed.
    /// </summary>
    public void StartResearchInstantClicked()
    {
        ArmoryResearchUpgrade[] researchUpgrades = ArmoryManager.GetResearchArmoryData()[selectedType];
        int targetLevel = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[selectedType] + 1;
        if (targetLevel >= researchUpgrades.Length)
        {
            throw new TitanException("Trying to research past max level : " + selectedType + ", target level : " + targetLevel, TitanErrorCode.UNKNOWN);
        }
        ArmoryResearchUpgrade nextResearch = researchUpgrades[targetLevel];

        int cost = GameSettingsManager.Instance.ConvertResourcesToPremium(nextResearch.coinCost)
                            + GameSettingsManager.Instance.ConvertSecondsToPremium(nextResearch.buildTime);
        
        gameObject.SetActive(false);
        BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_InstantResearchTitle"),
            string.Format(LocalizationController.instance.Localize("ConfirmPremium_InstantResearchMessage"),
            LocalizationController.instance.Localize("ResearchName_" + selectedType)), cost, null,
            new InstantUpgradeListener(this), CurrencySink.INSTANT_RESEARCH);
    }

    /// <summary>
    /// Pays the cost bag passed back by the confirm panel, then starts and immediately finishes the
    /// research locally before sending the INSTANT request.
    /// </summary>
    private void StartInstantResearch(CurrencyBag cost)
    {
        PlayerDataManager.Instance.PayLocal(cost, CurrencySink.INSTANT_RESEARCH);
        PlayerDataManager.Instance.StartResearchLocal(selectedType);
        PlayerDataManager.Instance.FinishResearchLocal();
        CommonUi.Instance.CloseAllOverlays();
        EditRoomPanel.Instance.UpdateButtons();
        SceneController.Instance.StartCoroutine(StartResearchInternal(selectedType, ReseachStartType.INSTANT));
    }

    /// <summary>
    /// Reached only from the coin-shortfall path: all current coins are spent and the gems cover
    /// the rest, for example 320 coins plus the gems for the missing 180.
    /// </summary>
    public void PremiumPaymentConfirmed(CurrencyBag gemCost)
    {
        // Coins are read here, before PayLocal, so the recorded research cost and the payment both
        // use the balance as it was before paying.
        CurrencyBag cost = new CurrencyBag
        {
            gems = gemCost.gems,
            coins = PlayerDataManager.Instance.Coins
        };
        PlayerDataManager.Instance.SetCurrentResearchCost(cost);
        PlayerDataManager.Instance.PayLocal(cost, CurrencySink.START_RESEARCH);
        PlayerDataManager.Instance.StartResearchLocal(selectedType);
        CommonUi.Instance.CloseAllOverlays();
        EditRoomPanel.Instance.UpdateButtons();
        SceneController.Instance.StartCoroutine(StartResearchInternal(selectedType, ReseachStartType.COMPLETE_WITH_GEMS));
    }

    /// <summary>
    /// The window was deactivated before the confirm panel opened, so cancelling brings it back as
    /// the current overlay.
    /// </summary>
    public void PremiumPaymentCancelled()
    {
        CommonUi.Instance.SwitchOverlay(gameObject);
    }
    
    /// <summary>
    /// Chooses the server URL in StartResearchInternal and whether a finish notification is
    /// scheduled.
    /// </summary>
    private enum ReseachStartType
    {
        NORMAL,
        INSTANT,
        COMPLETE_WITH_GEMS
    }

    /// <summary>
    /// A distinct listener lets the instant flow use the same confirm-panel interface as the window
    /// while sending confirmation to StartInstantResearch.
    /// </summary>
    private class InstantUpgradeListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {
        private readonly ArmoryWindow parent;

        public InstantUpgradeListener(ArmoryWindow parent)
        {
            this.parent = parent;
        }

        public void PremiumPaymentConfirmed(CurrencyBag cost)
        {
            parent.StartInstantResearch(cost);
        }

        public void PremiumPaymentCancelled()
        {
            CommonUi.Instance.SwitchOverlay(parent.gameObject);
        }
    }

    /// <summary>
    /// This is a static coroutine run on SceneController, so it keeps running after this window is
    /// deactivated; coroutines started on an inactive object would stop.
    /// </summary>
    private static IEnumerator StartResearchInternal(ArmoryResearchType research, ReseachStartType type)
    {
        // The research name is converted to lower camel case and inserted into the URL template
        // with string.Format.
        string researchFormatedName = Utils.EnumNameToCamelCaseStartingLower(research.ToString());

        string baseUrl;
        switch (type)
        {
            case ReseachStartType.NORMAL:
                baseUrl = Properties.instance.urls.client.research.startResearch;
                break;
            case ReseachStartType.COMPLETE_WITH_GEMS:
                baseUrl = Properties.instance.urls.client.research.startResearchRestWithPremium;
                break;
            case ReseachStartType.INSTANT:
                baseUrl = Properties.instance.urls.client.research.startResearchInstantPremium;
                break;
            default:
                throw new TitanException("Unknow research start type : " + type, TitanErrorCode.UNKNOWN);
        }

        string url = string.Format(baseUrl, researchFormatedName);
        TitanWWW www = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(
            CommunicationUtils.Instance.WaitForRequest(www));
        // Local state already changed before this request, so on failure player data is resynced
        // and the ship reloaded from the network; on success only timed starts schedule a finish
        // notification, because instant research is already finished.
        if (!www.answer.isSuccess)
        {
            SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            SceneController.Instance.StartCoroutine(SceneController.Instance.PlayerShip.LoadNetwork());
        }
        else if (type == ReseachStartType.NORMAL || type == ReseachStartType.COMPLETE_WITH_GEMS)
        {
            NotificationManager.Instance.SetResearchFinishedNotification();
        }
    }
    
    /// <summary>
    /// Closes every overlay, this window included, without changing any research state.
    /// </summary>
    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }
}
