using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The UI of the build view: the world input on the player's ship, the buttons below (children
/// "MapButton", "CommanderButton", "BuildButton", "GachaButton", each with a "Notification" badge),
/// the shared sprites and materials, and the premium confirmation panel.
/// </summary>
public class BuildUi : MonoBehaviour
{
    public static BuildUi Instance { get; private set; }

    public BuildWorldInput WorldInput;

    /// <summary>
    /// The build menu window (an overlay).
    /// </summary>
    public BuildMenu buildMenu;

    public ConfirmPremiumPanel confirmPremiumPanel;

    public Material uiGrayscaleMaterial;

    public Sprite progressFillSprite;

    public Sprite reverseProgressFillSprite;

    public Sprite reverseTimerIcon;

    private bool initialized;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Makes the build menu's room buttons and the world input's panels; once, when the room
    /// properties and the player's ship are there.
    /// </summary>
    public void Init()
    {
        if (initialized)
        {
            return;
        }
        initialized = true;
        buildMenu.Init();
        buildMenu.gameObject.SetActive(false);
        WorldInput.Init();
    }

    /// <summary>
    /// Shows the build view's interface and its badges.
    /// </summary>
    public void Show()
    {
        Init();
        gameObject.SetActive(true);
        WorldInput.enabled = true;
        BuildMenu.Instance.UpdateBuildNotifications();
        UpdateGachaNotification();
        UpdateHeroNotification();
    }

    /// <summary>
    /// Asks to confirm paying gems premium currency. covered, when not null, is what they buy.
    /// </summary>
    public void ShowConfirmPremiumPanel(string title, string message, int gems, CurrencyBag covered, ConfirmPremiumPanel.IConfirmPremiumListener listener, CurrencySink sink)
    {
        confirmPremiumPanel.Show(title, message, new CurrencyBag { gems = gems }, covered, listener, null, sink);
    }

    public void ShowConfirmPremiumPanel(string title, string message, CurrencyBag cost, CurrencyBag covered, ConfirmPremiumPanel.IConfirmPremiumListener listener, CurrencySink sink)
    {
        confirmPremiumPanel.Show(title, message, cost, covered, listener, null, sink);
    }

    /// <summary>
    /// As above, with a callback told true on confirm and false on cancel.
    /// </summary>
    public void ShowConfirmPremiumPanel(string title, string message, CurrencyBag cost, CurrencyBag covered, CurrencySink sink, Action<bool, CurrencyBag> callback)
    {
        confirmPremiumPanel.Show(title, message, cost, covered, null, callback, sink);
    }

    /// <summary>
    /// Offers to pay cost with what the player holds of it and premium currency for the rest. The
    /// listener is handed that payment: the held part plus the gems.
    /// </summary>
    public void ShowConfirmPremiumPanelMissingResources(CurrencyBag cost, ConfirmPremiumPanel.IConfirmPremiumListener listener, CurrencySink sink)
    {
        CurrencyBag payment = PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(cost, sink);
        CurrencyBag covered = new CurrencyBag(cost);
        covered.Remove(payment);
        confirmPremiumPanel.Show(LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesTitle"),
            LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesMessage"),
            payment, covered, listener, null, sink);
    }

    /// <summary>
    /// The gacha badge shows while a free normal or premium draw is ready.
    /// </summary>
    public void UpdateGachaNotification()
    {
        bool freeRollReady = PlayerDataManager.Instance.SecondsToNextFreeNormalGachaRoll() <= 0
            || PlayerDataManager.Instance.SecondsToNextFreePremiumGachaRoll() <= 0;
        transform.Find("GachaButton/Notification").gameObject.SetActive(freeRollReady);
    }

    /// <summary>
    /// The commander badge shows while the player has heroes not seen yet.
    /// </summary>
    public void UpdateHeroNotification()
    {
        bool newHeroes = PlayerDataManager.Instance.newlyWonHeroIds != null && PlayerDataManager.Instance.newlyWonHeroIds.Count > 0;
        transform.Find("CommanderButton/Notification").gameObject.SetActive(newHeroes);
    }

    /// <summary>
    /// The commander button: the hero panel opens on the first hero of the inventory, read anew from the server.
    /// </summary>
    public void CommanderClicked()
    {
        StartCoroutine(OpenHeroInfoPanel());
    }

    private IEnumerator OpenHeroInfoPanel()
    {
        yield return HeroSelectionLine.Instance.SyncHeroInventoryInternal();
        List<Hero> heroes = HeroSelectionLine.Instance.HeroInventory;
        if (heroes != null && heroes.Count > 0)
        {
            HeroInfoPanel.Instance.Open(heroes[0], HeroInfoPanel.HeroInfoPanelTab.INFO);
        }
    }
}
