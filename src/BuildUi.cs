using System;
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

    public ConfirmPremiumPanel confirmPremiumPanel;

    public Material uiGrayscaleMaterial;

    public Sprite progressFillSprite;

    public Sprite reverseProgressFillSprite;

    public Sprite reverseTimerIcon;

    private void Awake()
    {
        Instance = this;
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
}
