/*
 * Shows one special offer and sells it. UpdateUI fills in the title, the image with its base scale
 * and the price, and keeps the offer. BuyClicked then buys the kept offer by its titanId, so
 * UpdateUI must run before any buy.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows one special offer with its picture and price, and sells it.
/// </summary>
public class SpecialOfferWindow : MonoBehaviour
{
    public static SpecialOfferWindow Instance { get; private set; }

    public TextMeshProUGUI titleText;

    public TextMeshProUGUI priceText;

    public Image offerImage;

    private SpecialOffer offer;

    private void Awake()
    {
        Instance = this;
    }

    public void UpdateUI(SpecialOffer specialOffer)
    {
        offer = specialOffer;
        titleText.text = specialOffer.GetLocalizedTitle();
        Vector3 imageBaseScale;
        offerImage.sprite = specialOffer.GetLargeImage(out imageBaseScale);
        offerImage.transform.localScale = imageBaseScale;
        InAppPurchase iap = PlayerDataManager.Instance.GetIAP(specialOffer.titanId);
        // When the player data has no IAP for the offer, the price shows blank.
        priceText.text = iap == null ? string.Empty : iap.price;
    }

    public void BuyClicked()
    {
        IapController.Instance.Purchase(offer.titanId);
    }
}
