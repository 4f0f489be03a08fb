/*
 * Drives the gacha selection screen. Init resolves child elements by hierarchy path and localizes
 * the fixed labels, then starts a coroutine that waits for settings, hero types and map state.
 * That coroutine picks each button's preview image and builds the list of event images to gray
 * out. TriggerAtInterval, inherited from TimedScript, refreshes the normal and premium free-roll
 * countdowns and the event availability state; it runs once when the coroutine ends.
 * UpdateCurrencies sets cost labels and icons from tickets and free-roll timers, then refreshes
 * shard progress. The click handlers open the preview overlay for a roll type, or roll a
 * guaranteed hero with shards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;
using UnityEngine;
using ExtensionMethods;


/// <summary>
/// Every field is null until Init runs, and TriggerAtInterval and UpdateCurrencies use the fields
/// without null checks, so Init must come first.
/// </summary>
public class GachaSelection:TimedScript
{
    /// <summary>
    /// Used only as the anchor for the insufficient-shards tooltip in Shards4Clicked;
    /// getGacha5Button plays the same role in Shards5Clicked.
    /// </summary>
    RectTransform getGacha4Button;
    RectTransform getGacha5Button;

    TextMeshProUGUI normalFreeRollText;
    TextMeshProUGUI premuimFreeRollText;

    TextMeshProUGUI normalCostText;
    TextMeshProUGUI premiumCostText;
    TextMeshProUGUI eventCostText;
    Image premiumCostIcon;
    Image eventCostIcon;
    /// <summary>
    /// Hidden while a free roll is available and shown during the cooldown, together with the timer
    /// row.
    /// </summary>
    Transform normalCostObject;
    Transform premiumCostObject;

    TextMeshProUGUI normalCostTimerText;
    TextMeshProUGUI premiumCostTimerText;

    Slider gachaShard4Progress;
    Slider gachaShard5Progress;

    StarContainer gachaShard4Stars;
    StarContainer gachaShard5Stars;

    TextMeshProUGUI gachaShard4Text;
    TextMeshProUGUI gachaShard5Text;

    TextMeshProUGUI claimHero4Text;
    TextMeshProUGUI claimHero5Text;

    TextMeshProUGUI eventTimerText;
    GameObject eventComingSoon;

    /// <summary>
    /// Gets the grayscale material while the current or next event has not started yet, and a null
    /// material once it has.
    /// </summary>
    List<Image> eventGachaImagesToDisable;

    TitanButton eventGachaButton;

    public void Init()
	{
        // The cast throws if the found Transform is not a RectTransform.
        getGacha4Button = (RectTransform)transform.Find("Grid/GachaShards/Gacha4");
        getGacha5Button = (RectTransform)transform.Find("Grid/GachaShards/Gacha5");

        // Transform.Find returns null for a missing path, so each GetComponent call here throws if
        // the hierarchy is renamed.
        normalFreeRollText = transform.Find("Grid/Normal/FreeGachaText").GetComponent<TextMeshProUGUI>();
        premuimFreeRollText = transform.Find("Grid/Premium/FreeGachaText").GetComponent<TextMeshProUGUI>();

        normalCostText = transform.Find("Grid/Normal/Cost/Text").GetComponent<TextMeshProUGUI>();
        premiumCostText = transform.Find("Grid/Premium/Cost/Text").GetComponent<TextMeshProUGUI>();
        eventCostText = transform.Find("Grid/Event/Cost/Text").GetComponent<TextMeshProUGUI>();

        premiumCostIcon = transform.Find("Grid/Premium/Cost/Icon").GetComponent<Image>();
        eventCostIcon = transform.Find("Grid/Event/Cost/Icon").GetComponent<Image>();
        normalCostObject = transform.Find("Grid/Normal/Cost");
        premiumCostObject = transform.Find("Grid/Premium/Cost");

        normalCostTimerText = transform.Find("Grid/Normal/Timer/Text").GetComponent<TextMeshProUGUI>();
        premiumCostTimerText = transform.Find("Grid/Premium/Timer/Text").GetComponent<TextMeshProUGUI>();
        eventTimerText = transform.Find("Grid/Event/Timer/Text").GetComponent<TextMeshProUGUI>();

        // The Slider sits on FrontSlider. Its parent, ProgressBar, is the object that
        // UpdateShardProgress hides when enough shards are held.
        gachaShard4Progress = transform.Find("Grid/GachaShards/Gacha4/ProgressBar/FrontSlider").GetComponent<Slider>();
        gachaShard4Stars = transform.Find("Grid/GachaShards/Gacha4/Stars").GetComponent<StarContainer>();

        gachaShard5Progress = transform.Find("Grid/GachaShards/Gacha5/ProgressBar/FrontSlider").GetComponent<Slider>();
        gachaShard5Stars = transform.Find("Grid/GachaShards/Gacha5/Stars").GetComponent<StarContainer>();

        gachaShard4Text = transform.Find("Grid/GachaShards/Gacha4/ProgressBar/Percentage").GetComponent<TextMeshProUGUI>();
        gachaShard5Text = transform.Find("Grid/GachaShards/Gacha5/ProgressBar/Percentage").GetComponent<TextMeshProUGUI>();

        claimHero4Text = transform.Find("Grid/GachaShards/Gacha4/claimHeroText").GetComponent<TextMeshProUGUI>();
        claimHero5Text = transform.Find("Grid/GachaShards/Gacha5/claimHeroText").GetComponent<TextMeshProUGUI>();

        eventGachaButton = transform.Find("Grid/Event").GetComponent<TitanButton>();
        // Shown by TriggerAtInterval only while the event is not yet available.
        eventComingSoon = eventGachaButton.transform.Find("ComingSoon").gameObject;

        // These titles are localized once here, and nothing in this class sets them again.
        transform.Find("Grid/Normal/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Gacha_NormalTitle");
        transform.Find("Grid/Premium/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Gacha_PremiumTitle");
        transform.Find("Grid/Event/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Gacha_EventTitle");

        transform.Find("Grid/GachaShards/Gacha4/guaranteedText").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Gacha_Guaranteed4Stars");
        transform.Find("Grid/GachaShards/Gacha5/guaranteedText").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Gacha_Guaranteed5Stars");

        // The coroutine is hosted by SceneController.Instance rather than this component. A
        // coroutine stops when its host GameObject is deactivated, so deactivating this screen
        // does not stop the wait.
        SceneController.Instance.StartCoroutine(InitAfterSettingsLoaded());

	}

    /// <summary>
    /// Polls every 0.1 s until settings, hero types and map state are all loaded, with no timeout.
    /// eventGachaImagesToDisable is only built at the end of this method, so TriggerAtInterval skips
    /// its event branch until this has completed.
    /// </summary>
    IEnumerator InitAfterSettingsLoaded()
    {
        while(!GameSettingsManager.Instance.IsReady || GachaUi.Instance.HeroTypes == null || PlayerDataManager.Instance.MapState == null)
        {
            yield return new WaitForSeconds(0.1f);
        }

        // Each of the three buttons resolves a preview name. A currency id shows the Currency
        // image and hides Hero. Any other name is looked up as a hero type and shows Hero instead.
        string buttonImage = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[GachaUi.GachaType.NORMAL].selectionButtonHeroTypeName;
        Sprite buttonSprite;
        if (CurrencyBag.IsCurrency(buttonImage))
        {
            buttonSprite = CurrencyBag.GetCurrencyIcon(buttonImage);
            transform.Find("Grid/Normal/Currency").GetComponent<Image>().overrideSprite = buttonSprite;
            transform.Find("Grid/Normal/Currency").gameObject.SetActive(true);
            transform.Find("Grid/Normal/Hero").gameObject.SetActive(false);
        }
        else
        {
            buttonSprite = GachaUi.Instance.GetHeroType(buttonImage).GetFullImage();
            transform.Find("Grid/Normal/Hero").GetComponent<Image>().overrideSprite = buttonSprite;
            transform.Find("Grid/Normal/Currency").gameObject.SetActive(false);
            transform.Find("Grid/Normal/Hero").gameObject.SetActive(true);
        }

        buttonImage = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[GachaUi.GachaType.PREMIUM].selectionButtonHeroTypeName;
        if (CurrencyBag.IsCurrency(buttonImage))
        {
            buttonSprite = CurrencyBag.GetCurrencyIcon(buttonImage);
            transform.Find("Grid/Premium/Currency").GetComponent<Image>().overrideSprite = buttonSprite;
            transform.Find("Grid/Premium/Currency").gameObject.SetActive(true);
            transform.Find("Grid/Premium/Hero").gameObject.SetActive(false);
        }
        else
        {
            buttonSprite = GachaUi.Instance.GetHeroType(buttonImage).GetFullImage();
            transform.Find("Grid/Premium/Hero").GetComponent<Image>().overrideSprite = buttonSprite;
            transform.Find("Grid/Premium/Currency").gameObject.SetActive(false);
            transform.Find("Grid/Premium/Hero").gameObject.SetActive(true);
        }

        // The configured event preview is only a default. It is replaced by the rewarded hero of
        // the current or next event expedition when there is one.
        buttonImage = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[GachaUi.GachaType.EVENT].selectionButtonHeroTypeName;
        GameSettings.ExpeditionSettings eventExp = GameSettingsManager.Instance.GameSettings.GetCurrentOrNextEventExpeditionForGacha();
        if(eventExp != null)
        {
            buttonImage = eventExp.eventExpeditionSettings.rewardedHeroTypeId;
        }
        if (CurrencyBag.IsCurrency(buttonImage))
        {
            buttonSprite = CurrencyBag.GetCurrencyIcon(buttonImage);
            transform.Find("Grid/Event/Currency").GetComponent<Image>().overrideSprite = buttonSprite;
            transform.Find("Grid/Event/Currency").gameObject.SetActive(true);
            transform.Find("Grid/Event/Hero").gameObject.SetActive(false);
        }
        else
        {
            buttonSprite = GachaUi.Instance.GetHeroType(buttonImage).GetFullImage();
            transform.Find("Grid/Event/Hero").GetComponent<Image>().overrideSprite = buttonSprite;
            transform.Find("Grid/Event/Currency").gameObject.SetActive(false);
            transform.Find("Grid/Event/Hero").gameObject.SetActive(true);
        }

        // The event button is visible only when events are enabled and an expedition exists. The
        // image selection above still runs when the button ends up hidden.
        transform.Find("Grid/Event").gameObject.SetActive(GameSettingsManager.Instance.GameSettings.gacha.eventEnabled && eventExp != null);

        // Collects every Image under the event button except ComingSoon. The cost Icon joins the
        // list only when the player holds zero event tickets. With 2 tickets the Icon keeps its
        // colour while the rest turn gray; with 0 it turns gray too. The ticket count is read once
        // here, so later ticket changes do not rebuild the list.
        eventGachaImagesToDisable = new List<Image>();
        // GetComponentsInChildren without arguments skips Images on inactive objects, so those
        // never get the grayscale material.
        foreach(Image img in transform.Find("Grid/Event").GetComponentsInChildren<Image>())
        {
            if(img.name != "ComingSoon")
            {
                if(PlayerDataManager.Instance.CurrencyBag.eventGachaTicket == 0 || img.name != "Icon")
                {
                    eventGachaImagesToDisable.Add(img);
                }
            }
        }

        // Refreshes right away so the loaded state is shown without waiting for the next interval.
        TriggerAtInterval();
    }

    public override void TriggerAtInterval()
    {
        // A positive value means the free roll is on cooldown: show the cost and countdown and
        // hide the free label. Zero or less shows the free-roll label and hides both the cost and
        // the timer row. The seconds are formatted by FormatAsDurationDynamic into the {0} slot of
        // the localized string.
        int secondsLeft = PlayerDataManager.Instance.SecondsToNextFreeNormalGachaRoll();
        if (secondsLeft > 0)
        {
            normalCostObject.gameObject.SetActive(true);
            // The timer text's parent is the whole timer row, so the row is toggled rather than
            // just the label.
            normalCostTimerText.transform.parent.gameObject.SetActive(true);
            normalFreeRollText.enabled = false;
            normalCostTimerText.text = string.Format(LocalizationController.instance.Localize("Gacha_FreeRollIn"), secondsLeft.FormatAsDurationDynamic());
        }
        else
        {
            normalCostObject.gameObject.SetActive(false);
            normalFreeRollText.enabled = true;
            normalFreeRollText.text =  LocalizationController.instance.Localize("Gacha_FreeRollAvailable");
            normalCostTimerText.transform.parent.gameObject.SetActive(false);
        }

        // Same cooldown logic as the normal roll, using the premium timer and premium widgets.
        int secondsLeftPremium = PlayerDataManager.Instance.SecondsToNextFreePremiumGachaRoll();
        if (secondsLeftPremium > 0)
        {
            premiumCostObject.gameObject.SetActive(true);
            premiumCostTimerText.transform.parent.gameObject.SetActive(true);
            premuimFreeRollText.enabled = false;
            premiumCostTimerText.text = string.Format(LocalizationController.instance.Localize("Gacha_FreeRollIn"), secondsLeftPremium.FormatAsDurationDynamic());
        }
        else
        {
            premiumCostObject.gameObject.SetActive(false);
            premuimFreeRollText.enabled = true;
            premuimFreeRollText.text = LocalizationController.instance.Localize("Gacha_FreeRollAvailable");
            premiumCostTimerText.transform.parent.gameObject.SetActive(false);
        }

        // The event block is skipped until the coroutine has built the image list, and also when
        // events are disabled or the map or multi-expedition state is missing. In those cases the
        // event button keeps whatever state it last had.
        if (eventGachaImagesToDisable != null && GameSettingsManager.Instance.GameSettings.gacha.eventEnabled && PlayerDataManager.Instance.MapState != null && PlayerDataManager.Instance.MapState.multiExpeditionState != null)
        {
            GameSettings.ExpeditionSettings eventExp = GameSettingsManager.Instance.GameSettings.GetCurrentOrNextEventExpeditionForGacha();
            if (eventExp != null)
            {
                // Available only once availableAt, converted to UTC, is strictly earlier than
                // TitanTime.TitanUtcNow.
                bool isAvailable = eventExp.eventExpeditionSettings.availableAt.ToUniversalTime() < TitanTime.TitanUtcNow();

                eventGachaButton.SetInteractable(isAvailable);

                foreach (Image img in eventGachaImagesToDisable)
                {
                    // A null material returns the Image to its default material. The grayscale
                    // material marks the event as not started.
                    img.material = isAvailable ? null : BuildUi.Instance.uiGrayscaleMaterial;
                }

                eventComingSoon.SetActive(!isAvailable);

                if (isAvailable)
                {
                    DateTime gachaAvailableUntil = eventExp.eventExpeditionSettings.availableUntil.ToUniversalTime();
                    // The gacha stays open for secondsEventGachaActiveAfterEventExpeditionExpired
                    // past availableUntil. If availableUntil is 1800 s away and that setting is
                    // 3600, the label receives 5400. The int cast drops fractional seconds. After
                    // the end time has passed, a negative count is formatted.
                    DateTime eventGachaActiveUntil = gachaAvailableUntil.AddSeconds(GameSettingsManager.Instance.GameSettings.secondsEventGachaActiveAfterEventExpeditionExpired);
                    TimeSpan timeLeft = eventGachaActiveUntil.Subtract(TitanTime.TitanUtcNow());
                    int currentEventLeftSeconds = (int)timeLeft.TotalSeconds;
                    // Unlike the branch below, this one does not activate the timer row, so the
                    // label appears only if the row is already active.
                    eventTimerText.text = string.Format(LocalizationController.instance.Localize("Event_EndsIn"), currentEventLeftSeconds.FormatAsDurationDynamic());
                }
                else
                {
                    // Counts down to availableAt, the same instant used for the availability test
                    // above.
                    TimeSpan timeToNextEvent = eventExp.eventExpeditionSettings.availableAt.ToUniversalTime().Subtract(TitanTime.TitanUtcNow());
                    int nextEventInLeftSeconds = (int)timeToNextEvent.TotalSeconds;
                    eventTimerText.text = string.Format(LocalizationController.instance.Localize("Event_StartsIn"), nextEventInLeftSeconds.FormatAsDurationDynamic());
                    eventTimerText.transform.parent.gameObject.SetActive(true);
                }
            }
        }


    }

    /// <summary>
    /// Sets the displayed roll costs. It reads the free-roll timers directly, so the free or paid
    /// state here matches TriggerAtInterval only when both run close together.
    /// </summary>
    public void UpdateCurrencies()
    {
        // The normal roll has no gem fallback. During cooldown the cost is always one ticket,
        // tinted with notEnoughResourcesColor when fewer than one is held.
        if (PlayerDataManager.Instance.SecondsToNextFreeNormalGachaRoll() <= 0)
        {
            normalCostText.text = LocalizationController.instance.Localize("Gacha_Free");
            normalCostText.color = Color.white;
        }
        else
        {
            normalCostText.text = "1";
          
            if (PlayerDataManager.Instance.CurrencyBag.normalGachaTicket >= 1)
            {
                normalCostText.color = Color.white;
            }
            else
            {
                normalCostText.color = Properties.instance.notEnoughResourcesColor;
            }

        }
        // Premium priority runs in this order: a free roll, then a held ticket, then the gem
        // price. For example, on cooldown with 0 tickets the label shows premiumSingleGemPrice
        // with the gem icon.
        if (PlayerDataManager.Instance.SecondsToNextFreePremiumGachaRoll() <= 0)
        {
            premiumCostText.text = LocalizationController.instance.Localize("Gacha_Free");
            // Each icon comes from a throwaway CurrencyBag that holds one unit of a single
            // currency; the first display entry is taken as that currency's icon.
            premiumCostIcon.overrideSprite = new CurrencyBag{premiumGachaTicket = 1}.GetDisplays()[0].icon;
        }
        else if(PlayerDataManager.Instance.CurrencyBag.premiumGachaTicket > 0)
        {
            premiumCostText.text = "1";
            premiumCostIcon.overrideSprite = new CurrencyBag{premiumGachaTicket = 1}.GetDisplays()[0].icon;
        } else
        {
            premiumCostText.text = GameSettingsManager.Instance.GameSettings.gacha.premiumSingleGemPrice.ToString();
            premiumCostIcon.overrideSprite = new CurrencyBag{gems = 1}.GetDisplays()[0].icon;
        }

        // The event roll has no free roll. It costs one ticket when any are held, and otherwise
        // eventSingleGemPrice in gems.
        if(PlayerDataManager.Instance.CurrencyBag.eventGachaTicket > 0)
        {
            eventCostText.text = "1";
            eventCostIcon.overrideSprite = new CurrencyBag{eventGachaTicket = 1}.GetDisplays()[0].icon;

        } else
        {
            eventCostText.text = GameSettingsManager.Instance.GameSettings.gacha.eventSingleGemPrice.ToString();
            eventCostIcon.overrideSprite = new CurrencyBag{gems = 1}.GetDisplays()[0].icon;

        }

        // Shard progress is refreshed on every currency update and has no other caller here.
        UpdateShardProgress();
    }

    void UpdateShardProgress()
    {
        // A shard reward counts as claimable only when the cost is positive and the held shards
        // reach it. A cost of zero or less always shows the progress bar. With a cost of 50 and 30
        // shards, the label reads "30/50" and the slider gets max 50 and value 30. With 60 shards,
        // the bar is hidden and the claim text is shown.
        int g4Req = GameSettingsManager.Instance.GameSettings.gacha.gacha4StarCost;
        int gachaShard4 = PlayerDataManager.Instance.CurrencyBag.gachaShard4;
        if(g4Req <= gachaShard4 && g4Req > 0)
        {
            gachaShard4Progress.transform.parent.gameObject.SetActive(false);
            claimHero4Text.enabled = true;
            // The claimable branch calls Set with two arguments, while the progress branch passes
            // an extra false.
            gachaShard4Stars.Set(4,4);
        }
        else
        {
            gachaShard4Progress.transform.parent.gameObject.SetActive(true);
            claimHero4Text.enabled = false;
            gachaShard4Text.text = string.Format("{0}/{1}",gachaShard4,g4Req);
            gachaShard4Progress.maxValue = g4Req;
            gachaShard4Progress.value = gachaShard4;
            gachaShard4Stars.Set(4,4,false);
        }

        // The same rule is applied to the 5-star shards and their own cost.
        int g5Req = GameSettingsManager.Instance.GameSettings.gacha.gacha5StarCost;
        int gachaShard5 = PlayerDataManager.Instance.CurrencyBag.gachaShard5;
        if(g5Req <= gachaShard5 && g5Req > 0)
        {
            gachaShard5Progress.transform.parent.gameObject.SetActive(false);
            claimHero5Text.enabled = true;
            gachaShard5Stars.Set(5,5);
        }
        else
        {
            gachaShard5Progress.transform.parent.gameObject.SetActive(true);
            claimHero5Text.enabled = false;
            gachaShard5Text.text = string.Format("{0}/{1}",gachaShard5,g5Req);
            gachaShard5Progress.maxValue = g5Req;
            gachaShard5Progress.value = gachaShard5;
            gachaShard5Stars.Set(5,5,false);
        }
    }

    /// <summary>
    /// Each roll button sets up the preview for its type before showing it as an overlay, then
    /// switches the background to match.
    /// </summary>
    public void NormalGachaClicked()
    {
        GachaUi.Instance.GachaPreviewInstance.Setup(GachaUi.GachaType.NORMAL);
        CommonUi.Instance.SwitchOverlay(GachaUi.Instance.GachaPreviewInstance.gameObject, true);
        GachaUi.Instance.SetBackground(GachaUi.GachaType.NORMAL);
    }

    public void PremiumGachaClicked()
    {
        GachaUi.Instance.GachaPreviewInstance.Setup(GachaUi.GachaType.PREMIUM);
        CommonUi.Instance.SwitchOverlay(GachaUi.Instance.GachaPreviewInstance.gameObject, true);
        GachaUi.Instance.SetBackground(GachaUi.GachaType.PREMIUM);
    }

    public void EventGachaClicked()
    {
        // Throws a TitanException before any UI change when events are disabled.
        if(!GameSettingsManager.Instance.GameSettings.gacha.eventEnabled) throw new TitanException("Event GachaSettings is disabled, this button should not be shown", TitanErrorCode.UNKNOWN);
        GachaUi.Instance.GachaPreviewInstance.Setup(GachaUi.GachaType.EVENT);
        CommonUi.Instance.SwitchOverlay(GachaUi.Instance.GachaPreviewInstance.gameObject,true);
        GachaUi.Instance.SetBackground(GachaUi.GachaType.EVENT);
    }

    public void Shards4Clicked()
    {
        // Only a held count below the cost shows the tooltip. Unlike UpdateShardProgress, a cost
        // of zero or less always passes. A successful check closes all overlays and rolls a 4-star
        // with shards as payment.
        if(PlayerDataManager.Instance.CurrencyBag.gachaShard4 < GameSettingsManager.Instance.GameSettings.gacha.gacha4StarCost)
        {
            Tooltip.Instance.Show(getGacha4Button, LocalizationController.instance.Localize("Tooltip_InsufficientGachaShards4"),false,Tooltip.Side.UP);
        }
        else
        {
            CommonUi.Instance.CloseAllOverlays();
            GachaUi.Instance.Gacha(GachaUi.GachaType.GACHA4STAR, GachaUi.GachaPayment.SHARDS, false);
            GachaUi.Instance.SetBackground(GachaUi.GachaType.GACHA4STAR);
        }
    }

    /// <summary>
    /// Same flow as Shards4Clicked, using the 5-star cost, tooltip text and roll type.
    /// </summary>
    public void Shards5Clicked()
    {
        if(PlayerDataManager.Instance.CurrencyBag.gachaShard5 < GameSettingsManager.Instance.GameSettings.gacha.gacha5StarCost)
        {
            Tooltip.Instance.Show(getGacha5Button, LocalizationController.instance.Localize("Tooltip_InsufficientGachaShards5"),false,Tooltip.Side.UP);
        }
        else
        {
            CommonUi.Instance.CloseAllOverlays();
            GachaUi.Instance.Gacha(GachaUi.GachaType.GACHA5STAR, GachaUi.GachaPayment.SHARDS, false);
            GachaUi.Instance.SetBackground(GachaUi.GachaType.GACHA5STAR);
        }
    }
}
