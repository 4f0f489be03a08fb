/*
 * Runs a hero detail panel with four tabs (info, fusion, evolution and sell) over one current
 * hero. It works with the shared HeroSelectionLine, which calls back into HeroSelected and
 * HeroDeselected as the player picks heroes. Init must run first: it caches every child widget by
 * path, localizes the static labels and creates the fusion particles. Open and the tab handlers
 * route to a Setup method that fills the widgets from the current hero and shows only that tab's
 * containers. Fusion, evolution and selling apply their result locally at once, then start a
 * coroutine on SceneController that calls the server and resyncs player data and inventory if the
 * server refuses. SelectedHeroes holds the fusion candidates and is cleared whenever the info,
 * evolution or sell tab is set up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Receives premium confirmation callbacks from the panel opened by ConfirmFusionClicked, and
/// selection callbacks from HeroSelectionLine, to which it passes itself in every Init call it
/// makes.
/// </summary>
public class HeroInfoPanel : MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener, IHeroSelectionLineListener
{
    public ConfirmFusionPanel confirmFusionPrefab;
    public RulesWindow rulesWindowPrefab;
    /// <summary>
    /// Seconds over which PlayEvolutionAnimation fades in and grows the newly earned star.
    /// </summary>
    public float starAnimationDuration;
    /// <summary>
    /// Scale the new star starts at; PlayEvolutionAnimation moves it linearly from this value to 1
    /// as the animation ratio goes from 0 to 1.
    /// </summary>
    public float starAnimationStartScale;
    public ParticleSystem starAnimationPrefab;
    public ParticleSystem fusionParticlesPrefab;
    public Sprite specialAbilityTraitBackground;

    /// <summary>
    /// Created once in Init and reused. It is shown only while fusion selection mode is active, and
    /// hidden on every tab switch, on Open, on cancel and after a completed fusion.
    /// </summary>
    private ParticleSystem fusionParticlesInstance;

    /// <summary>
    /// Set in Init rather than Awake, so it stays null until Init has run.
    /// </summary>
    public static HeroInfoPanel Instance { get; private set; }
    /// <summary>
    /// Fusion candidates in the order they were picked. That order sets the card positions in
    /// SetupFusionCards and the list passed to analytics.
    /// </summary>
    public List<Hero> SelectedHeroes { get; private set; }

    private TextMeshProUGUI heroName;
    private GameObject statsContainer;
    private GameObject evolutionContainer;
    private GameObject fusionContainer;
    private GameObject descriptionContainer;
    private GameObject sellContainer;
    private GameObject strengthContainer;
    private GameObject experienceContainer;
    private Toggle infoTab;
    private Toggle fusionTab;
    private CanvasGroup fusionTabCanvas;
    private TextMeshProUGUI fusionTabText;
    private GameObject fusionTabLocked;
    private Toggle evolutionTab;
    private Toggle sellTab;
    private CanvasGroup evolutionTabCanvas;
    private TextMeshProUGUI evolutionTabText;
    private TextMeshProUGUI sellTabText;
    private GameObject evolutionTabLocked;
    private Image heroPortrait;
    private GameObject elite;
    private GameObject legendary;
    private GameObject heroLevelContainer;
    private TextMeshProUGUI heroLevel;
    private Image heroWeaponIcon;
    private StarContainer heroStarContainer;
    private TextMeshProUGUI statsExperienceLabel;
    private TextMeshProUGUI statsExperienceValueText;
    private Slider statsExperienceSlider;
    private Slider statsExperiencePlusSlider;
    private TextMeshProUGUI statsStrengthPlusValueText;
    private TextMeshProUGUI statsStrengthValueText;
    private TextMeshProUGUI statsTraitsPlusValueText;
    private Image[] statsTraitsIcons;
    private TextMeshProUGUI descriptionText;
    private TextMeshProUGUI fusionButtonCostText;
    private TitanButton startFusionButton;
    private TitanButton cancelFusionButton;
    private TitanButton confirmFusionButton;
    private TitanButton confirmSellButton;
    private GameObject fusionInfoPanel;
    private TextMeshProUGUI fusionInfoText;
    private Transform fusionCardContainer;
    private GameObject evolutionMaxHeroLevelContainer;
    private TextMeshProUGUI evolutionMaxHeroLevelText;
    private GameObject evolutionStrengthContainer;
    private TextMeshProUGUI evolutionStrengthText;
    private GameObject evolutionMaxTraitLevelContainer;
    private TextMeshProUGUI evolutionMaxTraitLevelText;
    private StarContainer evolutionButtonStarContainer;
    private TitanButton evolutionButton;
    private CostDisplay evolutionCostDisplay;
    private TextMeshProUGUI sellHeroText;
    private TextMeshProUGUI sellHeroButtonText;
    private TextMeshProUGUI sellTitle;
    private TextMeshProUGUI sellReturnTitle;
    private LootDisplayContainer sellLootDisplayContainer;
    private RulesWindow rulesWindow;

    /// <summary>
    /// The hero the panel shows. Every Setup method reads it, and the server coroutines read its id
    /// when they start, so reassigning it changes what any later request targets.
    /// </summary>
    private Hero hero;
    /// <summary>
    /// Tab that HeroSelected and HeroDeselected dispatch on. It is set by Open and by each Setup
    /// method except SetupCommon.
    /// </summary>
    private HeroInfoPanelTab currentHeroInfoPanelTab;

    public void Init()
    {
        // Instance is published before any lookup, so if a path below is missing and throws,
        // Instance already points at a half-built panel.
        Instance = this;


        // Every lookup below assumes its path exists under this transform. A renamed child makes
        // Find return null, and the GetComponent or gameObject call on it then throws.
        heroName = transform.Find("HeroName").GetComponent<TextMeshProUGUI>();

        statsContainer = transform.Find("StatsContainer").gameObject;
        evolutionContainer = transform.Find("EvolutionContainer").gameObject;
        fusionContainer = transform.Find("FusionContainer").gameObject;
        sellContainer = transform.Find("SellContainer").gameObject;

        // Sell and fusion start hidden, so the info layout shows until a tab is set up.
        sellContainer.gameObject.SetActive(false);
        fusionContainer.gameObject.SetActive(false);

        // Tabs
        infoTab = transform.Find("TabContainer/Info").GetComponent<Toggle>();
        fusionTab = transform.Find("TabContainer/Fusion").GetComponent<Toggle>();
        fusionTabCanvas = fusionTab.GetComponent<CanvasGroup>();
        fusionTabText = transform.Find("TabContainer/Fusion/Text").GetComponent<TextMeshProUGUI>();
        fusionTabLocked = transform.Find("TabContainer/Fusion/Locked").gameObject;
        evolutionTab = transform.Find("TabContainer/Evolution").GetComponent<Toggle>();
        sellTab = transform.Find("TabContainer/Sell").GetComponent<Toggle>();
        evolutionTabCanvas = evolutionTab.GetComponent<CanvasGroup>();
        evolutionTabText = transform.Find("TabContainer/Evolution/Text").GetComponent<TextMeshProUGUI>();
        sellTabText = transform.Find("TabContainer/Sell/Text").GetComponent<TextMeshProUGUI>();
        evolutionTabLocked = transform.Find("TabContainer/Evolution/Locked").gameObject;


        // Information

        heroPortrait = transform.Find("HeroContainer/HeroPortrait").GetComponent<Image>();
        elite = transform.Find("HeroContainer/Elite").gameObject;
        legendary = transform.Find("HeroContainer/Legendary").gameObject;
        heroLevelContainer = transform.Find("HeroContainer/HeroLevelBackground").gameObject;
        heroLevel = transform.Find("HeroContainer/HeroLevelBackground/HeroLevel").GetComponent<TextMeshProUGUI>();
        heroWeaponIcon = transform.Find("HeroContainer/HeroWeaponIcon").GetComponent<Image>();
        heroStarContainer = transform.Find("HeroContainer/StarContainer").GetComponent<StarContainer>();

        descriptionContainer = transform.Find("DescriptionContainer").gameObject;
        descriptionText = transform.Find("DescriptionContainer/Description").GetComponent<TextMeshProUGUI>();

        statsExperienceLabel = transform.Find("StatsContainer/Experience/Label").GetComponent<TextMeshProUGUI>();
        statsExperienceValueText = transform.Find("StatsContainer/Experience/SliderBackground/Text").GetComponent<TextMeshProUGUI>();
        statsExperienceSlider = transform.Find("StatsContainer/Experience/SliderBackground/Slider").GetComponent<Slider>();
        statsExperiencePlusSlider = transform.Find("StatsContainer/Experience/SliderBackground/PlusSlider").GetComponent<Slider>(); // The overlay
        experienceContainer = transform.Find("StatsContainer/Experience").gameObject;

        statsStrengthPlusValueText = transform.Find("StatsContainer/Strength/Text/PlusValue").GetComponent<TextMeshProUGUI>();
        statsStrengthValueText = transform.Find("StatsContainer/Strength/Text").GetComponent<TextMeshProUGUI>();
        strengthContainer = transform.Find("StatsContainer/Strength").gameObject;

        statsTraitsPlusValueText = transform.Find("StatsContainer/Traits/Label/PlusValue").GetComponent<TextMeshProUGUI>();

        // Icons are taken from TraitContainer's children in child order, so icon i shows the
        // hero's i-th trait. The number of children caps how many traits can be shown.
        var traitContainerTransform = transform.Find("StatsContainer/Traits/TraitContainer");
        var statsTraitsIconsTemp = new List<Image>();
        foreach (Transform traitTransform in traitContainerTransform)
        {
            statsTraitsIconsTemp.Add(traitTransform.Find("Icon").GetComponent<Image>());
        }
        statsTraitsIcons = statsTraitsIconsTemp.ToArray();

        // Fusion
        fusionButtonCostText = transform.Find("FusionContainer/ConfirmFusionButton/Cost").GetComponent<TextMeshProUGUI>();
        startFusionButton = transform.Find("FusionContainer/StartFusionButton").GetComponent<TitanButton>();
        cancelFusionButton = transform.Find("FusionContainer/CancelFusionButton").GetComponent<TitanButton>();
        confirmFusionButton = transform.Find("FusionContainer/ConfirmFusionButton").GetComponent<TitanButton>();
        confirmSellButton = transform.Find("SellContainer/SellButton").GetComponent<TitanButton>();

        fusionInfoPanel = transform.Find("FusionContainer/FusionInfoPanel").gameObject;
        fusionInfoText = transform.Find("FusionContainer/FusionInfoPanel/Text").GetComponent<TextMeshProUGUI>();

        fusionCardContainer = transform.Find("FusionContainer/CardContainer");

        // Evolution
        evolutionMaxHeroLevelContainer = transform.Find("EvolutionContainer/Grid/MaxHeroLevel").gameObject;
        evolutionMaxHeroLevelText = transform.Find("EvolutionContainer/Grid/MaxHeroLevel/BottomLabel").GetComponent<TextMeshProUGUI>();

        evolutionStrengthContainer = transform.Find("EvolutionContainer/Grid/Strength").gameObject;
        evolutionStrengthText = transform.Find("EvolutionContainer/Grid/Strength/BottomLabel").GetComponent<TextMeshProUGUI>();

        evolutionMaxTraitLevelContainer = transform.Find("EvolutionContainer/Grid/MaxTraitLevel").gameObject;
        evolutionMaxTraitLevelText = transform.Find("EvolutionContainer/Grid/MaxTraitLevel/BottomLabel").GetComponent<TextMeshProUGUI>();

        evolutionButton = transform.Find("EvolutionContainer/EvolutionButton").GetComponent<TitanButton>();
        evolutionButtonStarContainer = transform.Find("EvolutionContainer/EvolutionButton/Stars").GetComponent<StarContainer>();
        evolutionCostDisplay = transform.Find("EvolutionContainer/Cost").GetComponent<CostDisplay>();

        //SellUI
        sellHeroText = transform.Find("SellContainer/Text").GetComponent<TextMeshProUGUI>();
        sellHeroButtonText = transform.Find("SellContainer/SellButton/Text").GetComponent<TextMeshProUGUI>();
        sellTitle = transform.Find("SellContainer/Title").GetComponent<TextMeshProUGUI>();
        sellReturnTitle = transform.Find("SellContainer/ReturnTitle").GetComponent<TextMeshProUGUI>();

        sellLootDisplayContainer = transform.Find("SellContainer/RewardPanel/Content/Grid").GetComponent<LootDisplayContainer>();

        sellTabText.text = LocalizationController.instance.Localize("HeroInfoPanel_TabSell");

        SelectedHeroes = new List<Hero>();
        currentHeroInfoPanelTab = HeroInfoPanelTab.INFO;

        // Information
        transform.Find("TabContainer/Info/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("HeroInfoPanel_TabInfo");
        fusionTabText.text = LocalizationController.instance.Localize("HeroInfoPanel_TabFusion");
        // Each locked overlay's tooltip is the localized level-too-low template with the minimum
        // player level for that feature filled in.
        fusionTabLocked.GetComponent<TitanClickable>().SetText(
            string.Format(LocalizationController.instance.Localize("UpgradeWindow_PlayerLevelTooLow"), GameSettingsManager.Instance.GameSettings.heroSettings.fusionMinPlayerLevel));
        evolutionTabText.text = LocalizationController.instance.Localize("HeroInfoPanel_TabEvolution");
        evolutionTabLocked.GetComponent<TitanClickable>().SetText(
            string.Format(LocalizationController.instance.Localize("UpgradeWindow_PlayerLevelTooLow"), GameSettingsManager.Instance.GameSettings.heroSettings.evolutionMinPlayerLevel));

        transform.Find("StatsContainer/Strength/Label").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("HeroInfoPanel_Strength");
        transform.Find("StatsContainer/Traits/Label").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("HeroInfoPanel_Traits");
        transform.Find("DescriptionContainer/Label").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("HeroInfoPanel_Description");

        // Evolution
        transform.Find("EvolutionContainer/Grid/MaxHeroLevel/TopLabel").GetComponent<TextMeshProUGUI>().text =
            LocalizationController.instance.Localize("HeroInfoPanel_EvolutionMaxHeroLevel");
        transform.Find("EvolutionContainer/Grid/MaxTraitLevel/TopLabel").GetComponent<TextMeshProUGUI>().text =
            LocalizationController.instance.Localize("HeroInfoPanel_EvolutionMaxTraitLevel");
        transform.Find("EvolutionContainer/Grid/Strength/TopLabel").GetComponent<TextMeshProUGUI>().text =
            LocalizationController.instance.Localize("HeroInfoPanel_EvolutionStrength");
        transform.Find("EvolutionContainer/Grid/Strength/TopLabel").GetComponent<TextMeshProUGUI>().text =
            LocalizationController.instance.Localize("HeroInfoPanel_EvolutionStrength");

        transform.Find("EvolutionContainer/EvolutionButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("HeroInfoPanel_ButtonEvolve");
        transform.Find("FusionContainer/StartFusionButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("HeroInfoPanel_ButtonStartFusion");
        transform.Find("FusionContainer/CancelFusionButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("HeroInfoPanel_ButtonCancelFusion");
        transform.Find("FusionContainer/ConfirmFusionButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("HeroInfoPanel_ButtonConfirmFusion");

        // Parented beside the portrait at a fixed local offset, so the particles move with the
        // hero container and sit at a set depth from it.
        fusionParticlesInstance = Instantiate(fusionParticlesPrefab);
        fusionParticlesInstance.gameObject.SetActive(false);
        fusionParticlesInstance.transform.SetParent(heroPortrait.transform.parent);
        fusionParticlesInstance.transform.localPosition = new Vector3(0f,0f,-60f);

        // The rules window that HelpClicked shows is made once, hidden until then.
        rulesWindow = Instantiate(rulesWindowPrefab);
        rulesWindow.Init();
        CommonUi.Instance.AddOverlay(rulesWindow.gameObject);

        descriptionContainer.SetActive(true);
    }

    /// <summary>
    /// Clears the fusion candidates, makes heroIn current and refreshes the shared widgets. It then
    /// sets the toggles so that exactly the requested tab is on.
    /// </summary>
    public void Open(Hero heroIn, HeroInfoPanelTab heroInfoPanelTab)
    {
        SelectedHeroes.Clear();
        hero = heroIn;
        currentHeroInfoPanelTab = heroInfoPanelTab;

        SetupCommon();

        infoTab.isOn = heroInfoPanelTab == HeroInfoPanelTab.INFO;
        fusionTab.isOn = heroInfoPanelTab == HeroInfoPanelTab.FUSION;
        evolutionTab.isOn = heroInfoPanelTab == HeroInfoPanelTab.EVOLUTION;
        sellTab.isOn = heroInfoPanelTab == HeroInfoPanelTab.SELL;

        // When the panel is already visible, only the hero, tab and toggles change. The selection
        // line setup, scroll and overlay switch below run only when opening from hidden.
        if (gameObject.activeSelf)
        {
            return;
        }
        HeroSelectionLine.HeroSelectionType type;
        // Only INFO, EVOLUTION and FUSION are accepted when opening from hidden. SELL reaches the
        // default branch and throws.
        switch (heroInfoPanelTab)
        {
            case HeroInfoPanelTab.INFO:
            case HeroInfoPanelTab.EVOLUTION:
                type = HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION;
                break;
            case HeroInfoPanelTab.FUSION:
                type = HeroSelectionLine.HeroSelectionType.FUSION_MULTI_SELECT;
                break;
            default:
                throw new ArgumentOutOfRangeException("heroInfoPanelTab", heroInfoPanelTab, null);
        }

        HeroSelectionLine.Instance.Init(type, this, hero, gameObject);
        HeroSelectionLine.Instance.ScrollDirectlyToHero(hero);

        CommonUi.Instance.SwitchOverlay(gameObject);
        // The particles are turned off after the overlay switch, so a freshly opened panel never
        // starts in the fusion selection look.
        fusionParticlesInstance.gameObject.SetActive(false);
    }

    /// <summary>
    /// Toggle callback. The off event from the tab being left is ignored, so only the newly chosen
    /// tab rebuilds. The selection line is then reinitialized in single selection for the current
    /// hero.
    /// </summary>
    public void InfoTabClicked(bool on)
    {
        if(!on){ return;}
        SetupInfo();
        HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, this, hero, gameObject);
    }

    /// <summary>
    /// Fusion opens in its pre-selection state, so the line stays in single selection until
    /// StartFusionClicked switches it to multi-select.
    /// </summary>
    public void FusionTabClicked(bool on)
    {
        if (!on) { return; }
        SetupFusion();
        HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, this, hero, gameObject);
    }

    public void EvolutionTabClicked(bool on)
    {
        if (!on) { return; }
        SetupEvolution();
        HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, this, hero, gameObject);
    }

    public void SellTabClicked(bool on)
    {
        if (!on) { return; }
        SetupSell();
        HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, this, hero, gameObject);
    }



    /// <summary>
    /// Hides the shared selection line whenever this panel hides. Code that hides the panel for a
    /// popup turns the line back on itself afterwards: HeroSelectionPostWarning, the premium
    /// callbacks and HelpClosed.
    /// </summary>
    private void OnDisable()
    {
        HeroSelectionLine.Instance.gameObject.SetActive(false);
    }

    /// <summary>
    /// Fills the widgets every tab shares from the hero as it stands now. It also clears the fusion
    /// preview values and colors, so calling it undoes what SetupFusionPlus drew.
    /// </summary>
    private void SetupCommon()
    {
        heroName.text = hero.GetHeroType().GetLocalizedName();

        // The level badge, strength and experience rows appear only for NORMAL_HERO. The values
        // below are still written for other categories, but stay hidden.
        heroLevelContainer.SetActive(hero.GetCategory() == HeroCategory.NORMAL_HERO);
        // The numeric argument to GetLevel, GetSkill, GetLevelRelativeXp and GetXpFillRatio is
        // extra xp, and 0 reads the hero as it is now. SetupFusionPlus passes candidate xp to the
        // same getters to preview a fusion.
        heroLevel.text = hero.GetLevel(0).ToString();
        // At or above the cap the bar shows the max text. Below it, the bar target is the
        // requiredXp of the next level's entry: a level 4 hero reads levelProgression[5], with
        // GetLevelRelativeXp(0) as its progress within the level.
        if (hero.GetLevel(0) >= hero.GetMaxLevel(0))
        {
            experienceContainer.GetComponent<TitanClickable>().SetText(LocalizationController.instance.Localize("Tooltip_HeroExperienceMaxed"));
            statsExperienceValueText.text = LocalizationController.instance.Localize("HeroInfoPanel_MaxLevel");
        }
        else
        {
            experienceContainer.GetComponent<TitanClickable>().SetText(LocalizationController.instance.Localize("Tooltip_HeroExperience"));
            float maxXp = GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[hero.GetLevel(0) + 1].requiredXp;
            statsExperienceValueText.text = string.Format(LocalizationController.instance.Localize("HeroInfo_Experience_Bar"), hero.GetLevelRelativeXp(0), maxXp);
        }

        string experienceLabel = LocalizationController.instance.Localize("HeroInfoPanel_Experience");
        statsExperienceLabel.text = string.Format(experienceLabel, hero.GetLevel(0), hero.GetMaxLevel(0));

        statsStrengthValueText.text = hero.GetSkill(0).ToString();

        strengthContainer.SetActive(hero.GetCategory() == HeroCategory.NORMAL_HERO);
        experienceContainer.SetActive(hero.GetCategory() == HeroCategory.NORMAL_HERO);

        heroPortrait.sprite = hero.GetHeroType().GetFullImage();
        elite.SetActive(hero.GetHeroType().GetRarityType() == Hero.HeroRarityType.ELITE);
        legendary.SetActive(hero.GetHeroType().GetRarityType() == Hero.HeroRarityType.LEGENDARY);
        heroWeaponIcon.sprite = hero.GetHeroType().GetWeaponTypeImage();
        heroWeaponIcon.GetComponent<TitanClickable>().SetText(hero.GetHeroType().GetWeaponTypeLocalizedDescription());
        descriptionText.text = hero.GetHeroType().GetLocalizedFlavorText();
        heroStarContainer.Set(hero.GetCurrentStarLevel(), hero.GetHeroType().maxStars, hero.IsEvolvable());

        // Walks every icon slot, not every trait. Slots past the hero's trait count are hidden, so
        // a hero with 2 traits and 4 slots shows slots 0 and 1 only.
        for (int i = 0; i < statsTraitsIcons.Length; ++i)
        {
            if (i < hero.GetTraits().Length)
            {
                statsTraitsIcons[i].transform.parent.gameObject.SetActive(true);

                Trait trait = hero.GetTraits()[i];
                int traitLevel = hero.GetTraitLevels()[i];
                // The cap for slot i comes from the hero's own star progression, so it rises as
                // the hero gains stars. The tooltip shows it next to the current level.
                int maxLevel = hero.GetStarProgression().traitMaxLevels[i];

                string title = trait.GetLocalizedName();
                string description = trait.GetLocalizedDescription(traitLevel);
                string levels = string.Format(LocalizationController.instance.Localize("Trait_Description_Levels"), traitLevel, maxLevel);
                statsTraitsIcons[i].transform.parent.GetComponent<TitanClickable>().SetText(string.Format("{0}\n{1}\n{2}", title, description, levels));
                statsTraitsIcons[i].sprite = trait.GetIcon();
                // Ordinary traits get the override set to null because the same slots are reused
                // for every hero shown. Without that, a special-ability background would carry
                // over to the next hero.
                statsTraitsIcons[i].transform.parent.GetComponent<Image>().overrideSprite = trait.type.IsSpecialAbility() ? specialAbilityTraitBackground : null;
                
                
            }
            else
            {
                statsTraitsIcons[i].transform.parent.gameObject.SetActive(false);
            }
        }
        
        // Resets the preview state SetupFusionPlus may have left: the base slider returns to the
        // real fill, and the plus slider and plus labels are emptied.
        statsExperienceSlider.value = hero.GetXpFillRatio(0);
        statsExperiencePlusSlider.value = 0f;
        statsStrengthPlusValueText.text = string.Empty;
        statsTraitsPlusValueText.text = string.Empty;

        // Fusion is unlocked only once the player reaches the configured level and the fusion
        // tutorial no longer has to run. The same level is shown in the locked tooltip set in
        // Init.
        bool isFusionEnabled = PlayerDataManager.Instance.Level >= GameSettingsManager.Instance.GameSettings.heroSettings.fusionMinPlayerLevel && !FusionTutorial.MustDoFusionTutorial();

        fusionTab.interactable = hero.GetCategory() == HeroCategory.NORMAL_HERO && isFusionEnabled;
        // Alpha 0 makes the tab invisible for non-normal heroes, while the interactable flag above
        // also blocks clicks. The locked overlay shows only while the feature itself is still
        // locked.
        fusionTabCanvas.alpha = hero.GetCategory() == HeroCategory.NORMAL_HERO ? 1 : 0;
        fusionTabText.gameObject.SetActive(isFusionEnabled);
        fusionTabLocked.SetActive(!isFusionEnabled);

        var isEvolutionEnabled = PlayerDataManager.Instance.Level >= GameSettingsManager.Instance.GameSettings.heroSettings.evolutionMinPlayerLevel && !EvolutionTutorial.MustDoEvolutionTutorial();

        // Evolution also needs the hero below maxStars. This keeps the tab from reaching
        // SetupEvolution, which indexes the next star, for a fully evolved hero.
        evolutionTab.interactable = hero.GetCategory() == HeroCategory.NORMAL_HERO && hero.GetCurrentStarLevel() < hero.GetHeroType().maxStars && isEvolutionEnabled;
        evolutionTabCanvas.alpha = hero.GetCategory() == HeroCategory.NORMAL_HERO ? 1 : 0;
        evolutionTabText.gameObject.SetActive(isEvolutionEnabled);
        evolutionTabLocked.SetActive(!isEvolutionEnabled);

        // Restores the default colors, since SetupFusionPlus tints the level badge when a fusion
        // would raise the level.
        heroLevel.color = Color.white;
        statsExperienceValueText.color = Color.white;
        statsStrengthValueText.color = Color.white;
    }

    /// <summary>
    /// Shows the info layout with no candidates and no preview numbers. SetupCommon is rerun so the
    /// widgets reflect the current hero.
    /// </summary>
    private void SetupInfo()
    {
        SetupCommon();
        SelectedHeroes.Clear();
        currentHeroInfoPanelTab = HeroInfoPanelTab.INFO;
        statsExperiencePlusSlider.value = 0f;
        statsStrengthPlusValueText.text = string.Empty;
        statsTraitsPlusValueText.text = string.Empty;

        EnableContainerForTab(HeroInfoPanelTab.INFO);
    }

    /// <summary>
    /// Counts trait heroes among the candidates, one trait level each. Two trait heroes and one
    /// normal hero give 2. SetupFusionPlus repeats the same count for its plus-level label.
    /// </summary>
    public int GetFusionTraitLevels()
    {
        int result = 0;
        foreach (Hero selectedHero in SelectedHeroes)
        {
            if (selectedHero.GetCategory() == HeroCategory.TRAIT_HERO)
            {
                ++result;
            }
        }
        return result;
    }


    /// <summary>
    /// Shows only the containers a tab uses: stats and description for INFO, stats and fusion for
    /// FUSION, and only their own container for EVOLUTION and SELL. Particles hide on every switch.
    /// A value outside the four leaves the containers as they were.
    /// </summary>
    private void EnableContainerForTab(HeroInfoPanelTab tabType)
    {
        fusionParticlesInstance.gameObject.SetActive(false);
        switch (tabType)
        {
            case HeroInfoPanelTab.EVOLUTION:
                statsContainer.SetActive(false);
                evolutionContainer.SetActive(true);
                descriptionContainer.SetActive(false);
                fusionContainer.SetActive(false);
                sellContainer.SetActive(false);
                break;
            case HeroInfoPanelTab.FUSION:
                statsContainer.SetActive(true);
                evolutionContainer.SetActive(false);
                descriptionContainer.SetActive(false);
                fusionContainer.SetActive(true);
                sellContainer.SetActive(false);
                break;
            case HeroInfoPanelTab.INFO:
                statsContainer.SetActive(true);
                evolutionContainer.SetActive(false);
                descriptionContainer.SetActive(true);
                fusionContainer.SetActive(false);
                sellContainer.SetActive(false);
                break;
            case HeroInfoPanelTab.SELL:
                statsContainer.SetActive(false);
                evolutionContainer.SetActive(false);
                descriptionContainer.SetActive(false);
                fusionContainer.SetActive(false);
                sellContainer.SetActive(true);
                break;
        }
    }

    /// <summary>
    /// Sums the xp the current hero would gain from each non-trait candidate, as the current hero
    /// prices it through GetFusionXp. Trait heroes add trait levels instead and give no xp here.
    /// </summary>
    public int GetFusionXp()
    {
        int result = 0;
        foreach (Hero selected in SelectedHeroes)
        {
            if (selected.GetCategory() != HeroCategory.TRAIT_HERO)
            {
                result += hero.GetFusionXp(selected);
            }
        }
        return result;
    }

    /// <summary>
    /// Unlike the xp sum, every candidate, trait heroes included, adds its price. Prices of 50 and
    /// 30 give 80. With no candidates the cost is 0.
    /// </summary>
    private int GetFusionCost()
    {
        int result = 0;
        foreach (Hero selected in SelectedHeroes)
        {
            result += hero.GetFusionCost(selected);
        }
        return result;
    }
    /// <summary>
    /// Puts the fusion tab into its pre-selection state: only the start button shows, with no cards
    /// and no info panel. SelectedHeroes is not cleared here, so the preview reflects any
    /// candidates still listed; FusionLocal clears the list before calling this.
    /// </summary>
    private void SetupFusion()
    {
        currentHeroInfoPanelTab = HeroInfoPanelTab.FUSION;
        EnableContainerForTab(HeroInfoPanelTab.FUSION);
        SetupFusionPlus();
        startFusionButton.gameObject.SetActive(true);
        confirmFusionButton.gameObject.SetActive(false);
        cancelFusionButton.gameObject.SetActive(false);
        // Returns any preview cards in the container to the object pool.
        ObjectPoolManager.Instance.ResetAllChildren(fusionCardContainer);
        fusionInfoPanel.SetActive(false);

    }

    /// <summary>
    /// Draws the fusion preview. It feeds the summed candidate xp into the hero's xp-offset getters
    /// and shows the gains beside the current values. With no candidates every offset is 0, and the
    /// preview matches the current hero.
    /// </summary>
    private void SetupFusionPlus()
    {
        int finalXp = GetFusionXp();
        int finalTraitLevelCost = 0;
        int finalCost = GetFusionCost();
        foreach (Hero selected in SelectedHeroes)
        {
            if (selected.GetCategory() == HeroCategory.TRAIT_HERO)
            {
                ++finalTraitLevelCost;
            }
        }

        int initialLevel = hero.GetLevel(0);
        // The previewed level is capped at the hero's max level. A level 28 hero with cap 30 whose
        // xp would reach level 33 previews 30, and the bar then shows the max text.
        int finalLevel = Mathf.Min(hero.GetLevel(finalXp), hero.GetMaxLevel(0));
        statsExperienceValueText.text = hero.GetLevelRelativeXp(finalXp).ToString();

        if (finalLevel >= hero.GetMaxLevel(0))
        {
            statsExperienceValueText.text = LocalizationController.instance.Localize("HeroInfoPanel_MaxLevel");
        }
        else
        {
            // Bar target for the previewed level, read from the entry after it, the same way
            // SetupCommon does for the current level.
            float nextLevelMaxXp = GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[finalLevel + 1].requiredXp;
            statsExperienceValueText.text = string.Format(LocalizationController.instance.Localize("HeroInfo_Experience_Bar"), hero.GetLevelRelativeXp(finalXp), nextLevelMaxXp);
        }

        string experienceLabel = LocalizationController.instance.Localize("HeroInfoPanel_Experience");
        // If the preview crosses at least one level, the level number in the localized label is
        // wrapped in a rich-text color tag, and the base slider empties so only the plus slider
        // shows fill within the new level. Otherwise the plus slider is drawn over the unchanged
        // current fill.
        if (initialLevel < finalLevel)
        {
            // Relies on the localized template containing the literal placeholder {0} for the
            // level. A template that formats it differently would stay uncolored.
            experienceLabel = experienceLabel.Replace("{0}", "<color=#EE60FFFF>{0}</color>");
            statsExperienceSlider.value = 0;
        }
        else
        {
            statsExperienceSlider.value = hero.GetXpFillRatio(0);
        }


        statsExperienceLabel.text = string.Format(experienceLabel, finalLevel, hero.GetMaxLevel(0));
        statsExperiencePlusSlider.value = hero.GetXpFillRatio(finalXp);

        heroLevel.text = finalLevel.ToString();
        // When the level rises, the badge borrows the color of the strength plus text. Otherwise
        // it is white.
        heroLevel.color = finalLevel <= initialLevel ? Color.white : statsStrengthPlusValueText.color;

        int initialStrength = hero.GetSkill(0);
        int finalStrength = hero.GetSkill(finalXp);
        statsStrengthValueText.text = initialStrength.ToString();
        // A strength gain shows only when positive: 120 now and 135 after the fusion displays
        // "+15".
        statsStrengthPlusValueText.text = finalStrength <= initialStrength ? string.Empty : "+" + (finalStrength - initialStrength);

        // Shows the trait-level gain, one per trait hero selected, through the localized
        // plus-level template. With no trait heroes the label is empty.
        statsTraitsPlusValueText.text = finalTraitLevelCost <= 0 ? string.Empty : string.Format(LocalizationController.instance.Localize("HeroInfoPanel_PlusLevel"), finalTraitLevelCost);
        fusionButtonCostText.text = finalCost.ToString();
    }

    /// <summary>
    /// Previews the next star. The current star must be below maxStars, because star + 1 indexes
    /// starProgression and feeds GetSkill. HeroSelected and EvolutionClicked send fully evolved
    /// heroes to INFO before this can run.
    /// </summary>
    private void SetupEvolution()
    {
        SelectedHeroes.Clear();
        currentHeroInfoPanelTab = HeroInfoPanelTab.EVOLUTION;
        EnableContainerForTab(HeroInfoPanelTab.EVOLUTION);

        // Strength after evolving is the static skill for the same level at the next star. The
        // difference from the current skill is the gain shown.
        int evolutionStrength = Hero.GetSkill(hero.GetLevel(0), hero.GetCurrentStarLevel() + 1);

        // Each gain row shows only when the value actually increases. Its text is still written
        // when the row is hidden.
        evolutionStrengthContainer.SetActive(evolutionStrength > hero.GetSkill(0));
        evolutionStrengthText.text = "+" + (evolutionStrength - hero.GetSkill(0));

        // GetMaxLevel(0) is the current cap and GetMaxLevel(1) is read as the cap one step up. The
        // two are compared to decide whether the new-max-level row appears.
        int heroOldLevel = hero.GetMaxLevel(0);
        int heroNewLevel = hero.GetMaxLevel(1);

        evolutionMaxHeroLevelContainer.SetActive(heroNewLevel > heroOldLevel);
        evolutionMaxHeroLevelText.text = string.Format(LocalizationController.instance.Localize("HeroInfoPanel_EvolutionNewMaxLevel"), heroNewLevel);

        // Only the first trait slot's cap is compared between the current and the next star
        // entries. Other slots do not affect whether this row shows.
        int traitOldLevel = GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[hero.GetCurrentStarLevel()].traitMaxLevels[0];
        int traitNewLevel = GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[hero.GetCurrentStarLevel() + 1].traitMaxLevels[0];

        evolutionMaxTraitLevelContainer.SetActive(traitNewLevel > traitOldLevel);
        evolutionMaxTraitLevelText.text = string.Format(LocalizationController.instance.Localize("HeroInfoPanel_EvolutionNewMaxLevel"), traitNewLevel);

        var evolutionCost = hero.GetEvolutionCost();

        evolutionCostDisplay.Set(evolutionCost);
        // The button is enabled when the wallet covers the cost, and the preview stars on the
        // button receive the same flag.
        evolutionButton.SetInteractable(PlayerDataManager.Instance.CurrencyBag.IsHigher(evolutionCost));
        evolutionButtonStarContainer.Set(hero.GetCurrentStarLevel() + 1, hero.GetHeroType().maxStars, evolutionButton.interactable);

    }

    /// <summary>
    /// Builds the sale reward from the hero's category. Normal heroes get coins from a star base
    /// price, a level factor and a per-level amount, plus badges when maxStars exceeds 2. XP and
    /// trait heroes get flat coin prices, and any other category yields an empty bag.
    /// </summary>
    private CurrencyBag GetSellReward()
    {
        CurrencyBag reward = new CurrencyBag();

        if (hero.GetHeroType().category == HeroCategory.NORMAL_HERO)
        {
            // (level - 1) / levelsPerFactor is integer division, so the exponent steps up once
            // every 10 levels. With a base of 100, starSellFactor 2, level 25 and a multiplier of
            // 3, the coins are 100 + 2^2 + 24 * 3 = 176; the sum is truncated to int.
            int levelsPerFactor = 10;
            reward.coins = (int)(GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[hero.GetHeroType().maxStars].baseHeroSellPrice +
                                 Math.Pow(GameSettingsManager.Instance.GameSettings.heroSettings.starSellFactor, (hero.GetLevel(0) - 1) / levelsPerFactor) +
                                 (hero.GetLevel(0) - 1) * GameSettingsManager.Instance.GameSettings.heroSettings.heroSellLevelMultiplicative);

            // Only heroes with more than two max stars return evolution badges. The previous-star
            // material index needs a current star level of at least 1; at max stars there is no
            // next step, so its last cost stands in.
            if (hero.GetHeroType().maxStars > 2)
            {
                // The index is the current star level clamped to the last entry of
                // evolutionMaterial. With 3 entries, a hero at star 4 uses entry 2, and each of
                // that entry's currencies adds heroSellBadgeBaseAmount.
                var firstMaterial = hero.GetHeroType().evolutionMaterial[Math.Min(hero.GetCurrentStarLevel(), hero.GetHeroType().evolutionMaterial.Length - 1)];
                foreach (var display in firstMaterial.GetDisplays())
                {
                    // Added, not set, so materials that share a field with the coins or with each
                    // other add up.
                    var badges = new CurrencyBag();
                    badges.SetFieldAmount(display.fieldName, GameSettingsManager.Instance.GameSettings.heroSettings.heroSellBadgeBaseAmount);
                    reward.Add(badges);
                }

                // Each currency of the previous step's material adds the base amount plus its own
                // amount scaled by the max-star heroSellBadgeFactor, with the scaled part
                // truncated. A base of 5, an amount of 20 and a factor of 0.5 give 5 + 10 = 15.
                var secondMaterial = hero.GetHeroType().evolutionMaterial[hero.GetCurrentStarLevel() - 1];
                foreach (var display in secondMaterial.GetDisplays())
                {
                    var badges = new CurrencyBag();
                    badges.SetFieldAmount(display.fieldName,
                        GameSettingsManager.Instance.GameSettings.heroSettings.heroSellBadgeBaseAmount + 
                        (int)(display.amount * GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[hero.GetHeroType().maxStars].heroSellBadgeFactor));
                    reward.Add(badges);
                }
            }
        }
        else if (hero.GetHeroType().category == HeroCategory.XP_HERO)
        {
            reward.coins = GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[hero.GetHeroType().maxStars].xpHeroSellPrice;
        }
        else if (hero.GetHeroType().category == HeroCategory.TRAIT_HERO)
        {
            reward.coins = GameSettingsManager.Instance.GameSettings.heroSettings.traitHeroSellPrice;
        }

        return reward;
    }

    /// <summary>
    /// Shows the sell view with the reward GetSellReward computes for the current hero, and the
    /// localized texts. Candidates are cleared first, as with the other non-fusion tabs.
    /// </summary>
    private void SetupSell()
    {
        SelectedHeroes.Clear();
        currentHeroInfoPanelTab = HeroInfoPanelTab.SELL;
        EnableContainerForTab(HeroInfoPanelTab.SELL);


        sellLootDisplayContainer.Set(GetSellReward().GetDisplays(), null, true, false, false);

        sellHeroText.text = LocalizationController.instance.Localize("HeroInfoPanel_SellDescription");
        sellHeroButtonText.text = LocalizationController.instance.Localize("HeroInfoPanel_SellButton");
        sellTitle.text = LocalizationController.instance.Localize("HeroInfoPanel_SellTitle");
        sellReturnTitle.text = LocalizationController.instance.Localize("HeroInfoPanel_SellTitleReturn");

        // The list was just cleared, so RequiredForMininumTeam always receives an empty list here.
        // When it returns true, the sell button is disabled.
        confirmSellButton.SetInteractable(!hero.RequiredForMininumTeam(SelectedHeroes));

    }

    /// <summary>
    /// Enters fusion selection mode: cancel replaces start, the prompt appears, and the line
    /// switches to multi-select, scrolled to the last hero in the inventory. The start button's
    /// visibility is the flag HeroSelected and HeroDeselected use to tell selection mode from
    /// browsing.
    /// </summary>
    public void StartFusionClicked()
    {
        startFusionButton.gameObject.SetActive(false);
        cancelFusionButton.gameObject.SetActive(true);
        fusionInfoPanel.gameObject.SetActive(true);
        fusionInfoText.text = LocalizationController.instance.Localize("HeroInfoPanel_SelectHeroesForFusion");
        HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.FUSION_MULTI_SELECT, this, hero, gameObject);
        HeroSelectionLine.Instance.ScrollSmoothlyToHero(HeroSelectionLine.Instance.HeroInventory[HeroSelectionLine.Instance.HeroInventory.Count - 1]);
        fusionParticlesInstance.gameObject.SetActive(true);
    }

    /// <summary>
    /// Leaves selection mode and returns the line to single selection on the current hero.
    /// AddHeroToFusionList hides this cancel button and HeroDeselected shows it again once the list
    /// is empty.
    /// </summary>
    public void CancelFusionClicked()
    {
        cancelFusionButton.gameObject.SetActive(false);
        startFusionButton.gameObject.SetActive(true);
        fusionInfoPanel.gameObject.SetActive(false);
        HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, this, hero, gameObject);
        HeroSelectionLine.Instance.ScrollSmoothlyToHero(hero);
        fusionParticlesInstance.gameObject.SetActive(false);
    }

    /// <summary>
    /// Callback passed to ConfirmFusionPanel.PopWarning. Confirming adds the hero as a candidate,
    /// and declining deselects it in the line. Either way the panel, the line and their display are
    /// brought back.
    /// </summary>
    private void HeroSelectionPostWarning(bool confirmed, Hero selected)
    {
        if (confirmed)
        {
            AddHeroToFusionList(selected);
        }
        else
        {
            HeroSelectionLine.Instance.Deselect(selected);
        }
        CommonUi.Instance.SwitchOverlay(gameObject);
        HeroSelectionLine.Instance.gameObject.SetActive(true);
        HeroSelectionLine.Instance.UpdateUI();
    }

    /// <summary>
    /// Appends a candidate, then redraws the prompt count, cost, cards and stat preview. With at
    /// least one candidate, confirm replaces cancel. Duplicates are not checked here, so each call
    /// adds an entry.
    /// </summary>
    private void AddHeroToFusionList(Hero selected)
    {
        SelectedHeroes.Add(selected);

        fusionInfoText.text = string.Format(LocalizationController.instance.Localize("HeroInfoPanel_NbHeroesSelected"), SelectedHeroes.Count);
        fusionButtonCostText.text = GetFusionCost().ToString();
        cancelFusionButton.gameObject.SetActive(false);
        confirmFusionButton.gameObject.SetActive(true);

        SetupFusionCards();
        SetupFusionPlus();
    }

    /// <summary>
    /// Called by HeroSelectionLine. In every tab except fusion selection mode, the picked hero
    /// becomes the current hero and the active tab is rebuilt for it.
    /// </summary>
    public void HeroSelected(Hero selected)
    {
        switch (currentHeroInfoPanelTab)
        {
            case HeroInfoPanelTab.INFO:
                hero = selected;
                SetupCommon();
                SetupInfo();
                break;
            case HeroInfoPanelTab.EVOLUTION:
                // A fully evolved hero has no next star to preview, so the panel reopens on INFO
                // instead.
                if (selected.GetCurrentStarLevel() >= selected.GetHeroType().maxStars)
                {
                    Open(selected, HeroInfoPanelTab.INFO);
                    return;
                }
                hero = selected;
                SetupCommon();
                SetupEvolution();
                break;
            case HeroInfoPanelTab.FUSION:
                // A visible start button means browsing, so the pick becomes the fusion target.
                // Non-normal heroes cannot be targets and are shown on INFO.
                if (startFusionButton.gameObject.activeSelf)
                {
                    hero = selected;
                    if (selected.GetCategory() == HeroCategory.NORMAL_HERO)
                    {
                        SetupCommon();
                        SetupFusion();
                    }
                    else
                    {
                        Open(hero, HeroInfoPanelTab.INFO);
                    }
                }
                else
                {
                    // In selection mode the first matching check picks the warning, in this order:
                    // trait hero, maxStars of 3 or more, level 50 or more, maxed, active. An
                    // active level 60 hero therefore gets LEVEL, not ACTIVE. With no match the
                    // hero is added directly.
                    ConfirmFusionPanel.ConfirmFusionWarning? warning = null;
                    if (selected.GetHeroType().category == HeroCategory.TRAIT_HERO)
                    {
                        warning = ConfirmFusionPanel.ConfirmFusionWarning.TRAIT;
                    }
                    else if (selected.GetHeroType().maxStars >= 3)
                    {
                        warning = ConfirmFusionPanel.ConfirmFusionWarning.RARITY;
                    }
                    else if (selected.GetLevel(0) >= 50)
                    {
                        warning = ConfirmFusionPanel.ConfirmFusionWarning.LEVEL;
                    }
                    else if (selected.IsMaxed())
                    {
                        warning = ConfirmFusionPanel.ConfirmFusionWarning.CAP;
                    }
                    else if (selected.data.active)
                    {
                        warning = ConfirmFusionPanel.ConfirmFusionWarning.ACTIVE;
                    }

                    if (warning.HasValue)
                    {
                        // The panel hides while the warning shows, and OnDisable hides the line
                        // with it. HeroSelectionPostWarning brings both back.
                        gameObject.SetActive(false);
                        ConfirmFusionPanel.Instance.PopWarning(selected, warning.Value, HeroSelectionPostWarning);
                    }
                    else
                    {
                        AddHeroToFusionList(selected);
                    }
                }
                break;
            case HeroInfoPanelTab.SELL:
                hero = selected;
                SetupCommon();
                SetupSell();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Only fusion selection mode reacts to a deselection. The other tabs and fusion browsing
    /// ignore it.
    /// </summary>
    public void HeroDeselected(Hero deselected)
    {
        switch (currentHeroInfoPanelTab)
        {
            case HeroInfoPanelTab.INFO:
            case HeroInfoPanelTab.EVOLUTION:
            case HeroInfoPanelTab.SELL:
                break;
            case HeroInfoPanelTab.FUSION:
                if (!startFusionButton.gameObject.activeSelf)
                {
                    SelectedHeroes.Remove(deselected);
                    fusionButtonCostText.text = GetFusionCost().ToString();
                    // With the last candidate gone, confirm swaps back to cancel and the prompt
                    // returns to its initial text.
                    if (SelectedHeroes.Count == 0)
                    {
                        cancelFusionButton.gameObject.SetActive(true);
                        confirmFusionButton.gameObject.SetActive(false);
                        fusionInfoText.text = LocalizationController.instance.Localize("HeroInfoPanel_SelectHeroesForFusion");
                    }
                    else
                    {
                        fusionInfoText.text = string.Format(LocalizationController.instance.Localize("HeroInfoPanel_NbHeroesSelected"), SelectedHeroes.Count);
                    }
                    SetupFusionCards();
                    SetupFusionPlus();
                }
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Rebuilds the preview cards from SelectedHeroes, using pooled copies of the selection line's
    /// card prefab anchored to the container's bottom-left corner. It runs after every change to
    /// the list and whenever the panel reenables.
    /// </summary>
    private void SetupFusionCards()
    {
        {
            ObjectPoolManager.Instance.ResetAllChildren(fusionCardContainer);
            RectTransform containerRectTransform = fusionCardContainer.GetComponent<RectTransform>();

            for (int i = 0; i < SelectedHeroes.Count; ++i)
            {
                HeroCard newCard = ObjectPoolManager.Instance.Get(HeroSelectionLine.Instance.heroCardPrefab.gameObject).GetComponent<HeroCard>();
                newCard.UpdateUI(SelectedHeroes[i], HeroCard.HeroCardType.FUSION_PREVIEW);
                newCard.transform.SetParent(fusionCardContainer, false);
                RectTransform newCardRectTransform = newCard.GetComponent<RectTransform>();
                newCardRectTransform.pivot = Vector2.zero;
                newCardRectTransform.anchorMin = Vector2.zero;
                newCardRectTransform.anchorMax = Vector2.zero;

                // Cards spread evenly across the container width minus one card, then each gap is
                // capped at 100. In a 390-wide container, 3 cards spread to 0, 150 and 300, and
                // the cap moves them to 0, 100 and 200. A single card sits at 0.
                float posX = SelectedHeroes.Count == 1 ? 0 : (containerRectTransform.rect.width - 90) * i / (SelectedHeroes.Count - 1);

                posX = Math.Min(posX, 100 * i);

                newCardRectTransform.anchoredPosition = new Vector2(posX, 0);
                newCardRectTransform.sizeDelta = new Vector2(90, 90);
            }
        }

    }

    /// <summary>
    /// Charges, evolves locally and refreshes the view before the server call. The request
    /// coroutine and the star animation both run on SceneController, so they keep going if this
    /// panel is hidden.
    /// </summary>
    public void EvolutionClicked()
    {
        CurrencyBag evolutionCost = hero.GetEvolutionCost();
        // Throws if the wallet no longer covers the cost. Normally the evolution button is
        // disabled in that case by SetupEvolution.
        if (!PlayerDataManager.Instance.CurrencyBag.IsHigher(evolutionCost))
        {
            throw new TitanException("Not enough resources");
        }
        PlayerDataManager.Instance.PayLocal(evolutionCost, CurrencySink.HERO_EVOLUTION);
        hero.EvolveLocal();
        SetupCommon();
        // After the last star, SetupEvolution would index past the end of starProgression, so INFO
        // opens instead.
        if (hero.GetCurrentStarLevel() < hero.GetHeroType().maxStars)
        {
            SetupEvolution();
        }
        else
        {
            Open(hero, HeroInfoPanelTab.INFO);
        }
        HeroSelectionLine.Instance.UpdateUI();
        // Started after EvolveLocal. The request reads the current hero's id when it starts.
        SceneController.Instance.StartCoroutine(EvolutionInternal());
        // Started after EvolveLocal, so the animation targets the star just gained.
        SceneController.Instance.StartCoroutine(PlayEvolutionAnimation());
    }

    /// <summary>
    /// Confirm callback from SellClicked. It pays out the reward, removes the sold hero, and moves
    /// the panel to a neighbouring hero while the server call runs.
    /// </summary>
    private void SellConfirmed()
    {
        // This local hides the field of the same name. It keeps the sold hero's type id for
        // analytics after hero is reassigned below.
        var heroName = hero.GetHeroType().heroTypeId;
        CommonUi.Instance.SwitchOverlay(gameObject);
        // The reward is computed while hero is still the sold hero. The same bag is later reported
        // to analytics.
        CurrencyBag reward = GetSellReward();
        PlayerDataManager.Instance.WinResourcesLocal(reward, CurrencySource.SELLING_HEROES);
        // Picks the hero to show after the sale. Selling index 2 of 5 keeps index 2, which after
        // removal holds the next hero. Selling the last one, index 4 of 5, moves to 3, the new
        // last hero.
        int sellHeroIndex = HeroSelectionLine.Instance.HeroInventory.FindIndex(heroes => heroes.GetHeroId().Equals(hero.GetHeroId()));

        if (sellHeroIndex + 1 >= HeroSelectionLine.Instance.HeroInventory.Count)
        {
            sellHeroIndex = HeroSelectionLine.Instance.HeroInventory.Count - 2;
        }


        // SellInternal must start before HeroSelected replaces hero. Its code up to the first
        // yield runs now and formats the URL with the sold hero's id.
        SceneController.Instance.StartCoroutine(SellInternal());
        HeroSelectionLine.Instance.HeroInventory.Remove(hero);
        SceneController.Instance.PlayerShip.RemoveActiveHero(hero);
        SelectedHeroes.Clear();
        HeroSelectionLine.Instance.ClearSelection();
        // The tab is still SELL, so this makes the neighbour current and rebuilds the sell view
        // for it.
        HeroSelected(HeroSelectionLine.Instance.HeroInventory[sellHeroIndex]);
        HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, this, HeroSelectionLine.Instance.HeroInventory[sellHeroIndex], gameObject, true);

        HeroSelectionLine.Instance.UpdateUI();


        SetupCommon();
        var loot = new Loot();
        loot.currency = reward;
        Analytics.HeroSelling(heroName, loot);
    }

    /// <summary>
    /// Cancel callback from SellClicked. It clears any selection and rebuilds the current hero's
    /// view and line state as if it had just been picked.
    /// </summary>
    private void SellCanceled()
    {
        CommonUi.Instance.SwitchOverlay(gameObject);
        SelectedHeroes.Clear();
        HeroSelectionLine.Instance.ClearSelection();
        HeroSelected(hero);
        HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, this, hero, gameObject);
        SetupCommon();

    }

    /// <summary>
    /// Nothing is charged or removed until the player confirms in the window, which then calls
    /// SellConfirmed or SellCanceled.
    /// </summary>
    public void SellClicked()
    {
        ConfirmWindow.Instance.Pop(LocalizationController.instance.Localize("Confirm_Sell_Title"), LocalizationController.instance.Localize("Confirm_Sell_Text"), SellConfirmed, SellCanceled);
    }

    /// <summary>
    /// Sends the evolution for the current hero's id. The local change is already applied, so on
    /// failure it shows a message, resyncs player data and the hero inventory, closes all overlays,
    /// and throws, which ends the coroutine.
    /// </summary>
    private IEnumerator EvolutionInternal()
    {
        string url = string.Format(Properties.instance.urls.client.heroes.evolution, hero.GetHeroId());
        TitanWWW www = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));


        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Evolution_Failed"));
            PlayerDataManager.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            HeroSelectionLine.Instance.SyncHeroInventory();
            CommonUi.Instance.CloseAllOverlays();
            throw new TitanException("Hero evolution failed");
        }
    }

    /// <summary>
    /// Same pattern as EvolutionInternal for the sale, except that on failure it hides this panel
    /// instead of closing all overlays.
    /// </summary>
    private IEnumerator SellInternal()
    {
        string url = string.Format(Properties.instance.urls.client.heroes.sell, hero.GetHeroId());
        TitanWWW www = new TitanWWW(url);

        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));


        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Sell_Failed"));
            PlayerDataManager.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            HeroSelectionLine.Instance.SyncHeroInventory();
            gameObject.SetActive(false);
            throw new TitanException("Hero Selling failed");
        }
    }

    /// <summary>
    /// Charges the fusion in coins when the wallet allows. Otherwise it converts the missing part
    /// to premium and asks for confirmation, and the fusion then goes through
    /// PremiumPaymentConfirmed.
    /// </summary>
    public void ConfirmFusionClicked()
    {
        CurrencyBag gemCost;
        CurrencyBag goldCost = new CurrencyBag();
        goldCost.coins = GetFusionCost();

        // The request starts before FusionLocal. The coroutine collects the SelectedHeroes ids and
        // the target hero before its first yield, and FusionLocal then clears the list.
        if (PlayerDataManager.Instance.CanPay(goldCost))
        {
            SceneController.Instance.StartCoroutine(FusionInternal(false));
            FusionLocal(goldCost);
        }
        else
        {
            // gemCost is what ConvertMissingToPremium returns for the coin cost. A copy of the
            // coin cost with that bag removed is what the premium panel shows as covered.
            gemCost = PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(goldCost, CurrencySink.HERO_FUSION);
            CurrencyBag goldCoveredByPremium = new CurrencyBag(goldCost);
            goldCoveredByPremium.Remove(gemCost);
            BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_FusionTitle"),
                LocalizationController.instance.Localize("ConfirmPremium_FusionMessage"), gemCost.gems, goldCoveredByPremium,
                this, CurrencySink.HERO_FUSION);
        }
    }

    /// <summary>
    /// Sends the fusion of the candidates into the current hero, through the premium URL when
    /// useGems is set. On success it replaces the hero's data with the server's copy and animates
    /// the trait slots whose levels changed.
    /// </summary>
    private IEnumerator FusionInternal(bool useGems)
    {
        // Captured before the first yield, so the result still applies to the hero that was fused
        // even if the panel has moved to another hero by then.
        Hero fusedHero = hero;
        // Holds a reference to the trait level array the hero's data had before the request. The
        // success path replaces data with a newly deserialized object and compares against this
        // array.
        int[] traitLevelsBeforeFusion = fusedHero.data.traitLevels;

        List<string> sourceIds = new List<string>();
        foreach (Hero selected in SelectedHeroes)
        {
            sourceIds.Add(selected.GetHeroId());
        }

        var postData = new FusionPostData();
        postData.sourceHeroIDs = sourceIds.ToArray();
        postData.destinationHeroID = fusedHero.GetHeroId();

        string url = useGems ? Properties.instance.urls.client.heroes.fusionWithPremium : Properties.instance.urls.client.heroes.fusion;

        TitanWWW www = new TitanWWW(url, postData);

        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));


        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fusion_Failed"));
            PlayerDataManager.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            HeroSelectionLine.Instance.SyncHeroInventory();
            fusedHero.UpdateTraitLevels();
            CommonUi.Instance.CloseAllOverlays();
            throw new TitanException("Hero fusion failed");
        }
        // The server's answer becomes the hero's data, replacing what FusionLocal computed
        // locally.
        fusedHero.data = Newtonsoft.Json.JsonConvert.DeserializeObject<Hero.HeroData>(www.answer.text);
        fusedHero.UpdateTraitLevels();
        fusedHero.ResetPower();

        SetupCommon();
        // The animation plays only if the panel is visible and still showing the fused hero.
        if (gameObject.activeSelf && hero == fusedHero)
        {
            var scaleTime = 0.6f;

            // Indexes the old array and the icon slots by the new trait count, so both must be at
            // least as long as the new trait list.
            for (var i = 0; i < fusedHero.data.traitLevels.Length; i++)
            {
                if (traitLevelsBeforeFusion[i] != fusedHero.data.traitLevels[i])
                {
                    // Each changed icon grows to 1.8 times its size over half of scaleTime, then
                    // returns to normal scale over the second half, which starts after that delay.
                    LeanTween.scale(statsTraitsIcons[i].gameObject, Vector3.one * 1.8f, scaleTime / 2)
                    .setEase(LeanTweenType.easeInOutBounce);
                    LeanTween.scale(statsTraitsIcons[i].gameObject, Vector3.one, scaleTime / 2)
                    .setEase(LeanTweenType.easeInOutBounce).setDelay(scaleTime / 2);
                }
            }
        }
    }

    /// <summary>
    /// Callback after the player accepts the premium panel. It is valid only while the fusion tab
    /// is on, and otherwise throws. The local charge is the whole current coin balance plus the
    /// confirmed gems, and the server call uses the premium URL.
    /// </summary>
    public void PremiumPaymentConfirmed(CurrencyBag gemCost)
    {
        if (fusionTab.isOn)
        {
            CurrencyBag totalCost = new CurrencyBag();
            totalCost.coins = PlayerDataManager.Instance.Coins;
            totalCost.gems = gemCost.gems;

            // The premium panel replaced this overlay, so the panel and the selection line are
            // restored before the fusion runs.
            CommonUi.Instance.SwitchOverlay(gameObject);
            HeroSelectionLine.Instance.gameObject.SetActive(true);

            SceneController.Instance.StartCoroutine(FusionInternal(true));
            FusionLocal(totalCost);
        }
        else { throw new ArgumentOutOfRangeException(); }
    }

    /// <summary>
    /// Applies a fusion locally: sound, payment, removal of the candidates, xp and trait gains,
    /// then a reset to the pre-selection state. It runs right after FusionInternal has started and
    /// has collected its ids.
    /// </summary>
    private void FusionLocal(CurrencyBag cost)
    {
        fusionContainer.GetComponent<AudioSource>().Play();
        PlayerDataManager.Instance.PayLocal(cost, CurrencySink.HERO_FUSION);

        // Each candidate leaves the inventory shown in the line and the player ship's active
        // heroes, and is reported to analytics.
        foreach (Hero fusionHero in SelectedHeroes)
        {
            HeroSelectionLine.Instance.HeroInventory.Remove(fusionHero);
            Analytics.HeroFusedAway(fusionHero.GetFusionType(),fusionHero.GetHeroType().maxStars);
            SceneController.Instance.PlayerShip.RemoveActiveHero(fusionHero);
        }

        Analytics.HeroFusion(hero.GetHeroType().heroTypeId, SelectedHeroes, cost);

        // GainXp reads GetFusionXp, which sums SelectedHeroes, so it must run before the list is
        // cleared. SetupFusion then draws an empty preview.
        hero.GainXp(GetFusionXp());
        hero.UpdateTraitLevels();
        SelectedHeroes.Clear();
        SetupFusion();
        fusionParticlesInstance.gameObject.SetActive(false);
        HeroSelectionLine.Instance.ClearSelection();
        // Clears the line's selection and returns it to single selection, scrolled back to the
        // fused hero.
        HeroSelectionLine.Instance.UpdateUI(HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION);
        HeroSelectionLine.Instance.ScrollSmoothlyToHero(hero);
        
        PlayerAvatar.Instance.UpdatePlayerInfos();

        // When the fusion leaves the hero at its level cap but still able to evolve, a one-time
        // dialog plays. A string in PlayerPrefs marks it as shown, so it plays once per device.
        if (hero.GetLevel(0) >= hero.GetMaxLevel(0) && hero.GetHeroType().maxStars > hero.GetCurrentStarLevel())
        {
            string dialogState = PlayerPrefs.GetString("DialogHeroCapped", "false");
            if (dialogState == "false")
            {
                DialogController.Instance.PlayDialog("DIALOG_HERO_CAPPED", Properties.instance.characters.luna, null, true);
                PlayerPrefs.SetString("DialogHeroCapped", "true");
            }
        }

    }

    /// <summary>
    /// Nothing was charged. The panel and the line come back in the state they had before
    /// ConfirmFusionClicked.
    /// </summary>
    public void PremiumPaymentCancelled()
    {
        CommonUi.Instance.SwitchOverlay(gameObject);
        HeroSelectionLine.Instance.gameObject.SetActive(true);
    }

    /// <summary>
    /// Closes every overlay, which hides this panel and, through OnDisable, the selection line.
    /// </summary>
    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }

    /// <summary>
    /// HelpClosed is passed as the close callback so the panel comes back after the rules.
    /// </summary>
    public void HelpClicked()
    {
        CommonUi.Instance.ShowRules("HeroInfo_FusionRules", LocalizationController.instance.Localize("HeroInfo_FusionRulesTitle"), HelpClosed);
    }

    /// <summary>
    /// Restores this overlay and turns the selection line back on, since hiding the panel for the
    /// rules also hid the line.
    /// </summary>
    private void HelpClosed()
    {
        CommonUi.Instance.SwitchOverlay(gameObject);
        HeroSelectionLine.Instance.gameObject.SetActive(true);
    }

    /// <summary>
    /// Animates the star just gained. The star starts invisible, then after a sound and a short
    /// wait it fades in and shrinks or grows to normal scale while a particle burst plays at its
    /// center.
    /// </summary>
    private IEnumerator PlayEvolutionAnimation()
    {
        // Star children are indexed from 0 and the star level from 1, so the new star at level 3
        // is child 2. The hero needs a star level of at least 1.
        Image star = heroStarContainer.transform.GetChild(hero.GetCurrentStarLevel() - 1).GetComponent<Image>();
        star.color = new Color(1f, 1f, 1f, 0f);
        GameObject legendaryGlow = null;
        // For legendary heroes the star's glow stays hidden during the fade and reappears at the
        // end.
        if (hero.GetHeroType().GetRarityType() == Hero.HeroRarityType.LEGENDARY)
        {
            legendaryGlow = star.transform.Find("Legendary/Glow").gameObject;
            legendaryGlow.SetActive(false);
        }

        transform.Find("HeroContainer").GetComponent<AudioSource>().Play();
        yield return new WaitForSeconds(0.6f);

        ParticleSystem ps = Instantiate(starAnimationPrefab);
        // The burst is destroyed one second after its duration, so no cleanup is needed if the
        // coroutine stops early.
        Destroy(ps.gameObject, ps.duration + 1);
        ps.transform.SetParent(star.transform.parent.parent);

        // Centers the burst on the star by averaging its four world-space corners.
        var corners = new Vector3[4];
        star.GetComponent<RectTransform>().GetWorldCorners(corners);
        Vector3 pos = Vector3.zero;
        foreach (var corner in corners)
        {
            pos += corner / 4;
        }
        ps.transform.position = pos;

        // The ratio is 0 on entry and is recomputed from elapsed time after each short wait. With
        // a start scale of 2 and a ratio of 0.5, the star is at scale 1.5 and alpha 0.5.
        float startTime = Time.time;
        float ratio = (Time.time - startTime) / starAnimationDuration;

        while (ratio < 1)
        {
            yield return new WaitForSeconds(0.01f);
            star.color = new Color(1f, 1f, 1f, ratio);
            float scale = starAnimationStartScale + ratio * (1f - starAnimationStartScale);
            star.transform.localScale = new Vector3(scale, scale, scale);
            ratio = (Time.time - startTime) / starAnimationDuration;
        }

        // The last frame inside the loop can stop short of 1, so the final color and scale are set
        // exactly.
        star.color = Color.white;
        star.transform.localScale = Vector3.one;

        if (legendaryGlow != null)
        {
            legendaryGlow.SetActive(true);
        }
    }

    /// <summary>
    /// SelectedHeroes is null before Init, hence the guard. After that, the cards are rebuilt from
    /// the list each time the panel reappears, for example after a fusion warning closes.
    /// </summary>
    void OnEnable()
    {
        if (SelectedHeroes != null)
        {
            SetupFusionCards();
        }
    }

    /// <summary>
    /// Tabs the panel can show. Open, HeroSelected, HeroDeselected and EnableContainerForTab switch
    /// on these values.
    /// </summary>
    public enum HeroInfoPanelTab
    {
        INFO,
        FUSION,
        EVOLUTION,
        SELL
    }

    /// <summary>
    /// Body of the fusion request: the ids of the candidates fused away and the id of the hero that
    /// receives them, filled in by FusionInternal.
    /// </summary>
    private class FusionPostData
    {
#pragma warning disable 649
        public string[] sourceHeroIDs;
        public string destinationHeroID;
#pragma warning restore 649
    }
}
