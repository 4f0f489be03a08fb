using TMPro;
using UnityEngine;

/// <summary>
/// Tells what a loyalty card gives (the gems at once, the gems each day and for how many days)
/// and sells it.
/// </summary>
public class LoyaltyCardInfoWindow : MonoBehaviour
{
    public static LoyaltyCardInfoWindow Instance { get; private set; }

    public TextMeshProUGUI titleText;

    public TextMeshProUGUI descriptionText;

    public TextMeshProUGUI priceText;

    public GameObject buyButton;

    private string titanId;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Shows the card; showBuyButton offers to buy it. With overCurrent the window stays over the
    /// open overlays.
    /// </summary>
    public void Show(string titanId, bool showBuyButton, bool overCurrent)
    {
        this.titanId = titanId;
        GameSettings.LoyaltyCardParameter card = GameSettingsManager.Instance.GameSettings.loyaltyCardSettings[titanId];
        titleText.text = LocalizationController.instance.Localize("LoyaltyCard_PremiumButton_Name_" + titanId);
        descriptionText.text = string.Format(LocalizationController.instance.Localize("LoyaltyCard_PremiumButton_Description"),
            card.dailyReward.currencyBag.gems, card.durationInDays, card.instantReward.currencyBag.gems);
        InAppPurchase iap = PlayerDataManager.Instance.GetIAP(titanId);
        priceText.text = iap == null ? string.Empty : iap.price;
        buyButton.SetActive(showBuyButton && iap != null);
        if (!gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject, overCurrent);
        }
    }

    public void BuyClicked()
    {
        IapController.Instance.Purchase(titanId);
    }
}
