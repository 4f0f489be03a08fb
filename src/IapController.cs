using System.Collections.Generic;
using UnityEngine;

// The game's wrapper of in-app billing: the store's products by titanId, and purchases, which the
// store answers paid or unpaid. Gems come from the server once it has a paid purchase; an unpaid
// one grants nothing.
public class IapController
{
    public static IapController Instance { get; } = new IapController();

    public bool PurchasingAvailable
    {
        get { return true; }
    }

    public bool PurchaseInProgress { get; private set; }

    /// <summary>
    /// The store's product for titanId; null when the store does not sell it.
    /// </summary>
    public InAppPurchase GetProduct(string titanId)
    {
        Billing.Product product = Billing.Store.Find(titanId);
        return product == null ? null : new InAppPurchase { iapId = product.id, price = product.price, priceInMinorUnits = product.priceInMinorUnits };
    }

    /// <summary>
    /// Buys the product of titanIdToUse (offerIapIdToUse: the store product when an offer's titanId
    /// is bought with a pack's product). DebugMenu.failAllPurchases fails it before the store.
    /// </summary>
    public void Purchase(string titanIdToUse, string offerIapIdToUse = null)
    {
        string productId = offerIapIdToUse ?? titanIdToUse;
        if (PurchaseInProgress || GetProduct(productId) == null)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("PremiumShop_BillingNotAvailable"));
            return;
        }
        PurchaseInProgress = true;
        if (DebugMenu.failAllPurchases)
        {
            PurchaseAnswered(titanIdToUse, false);
            return;
        }
        Billing.Store.Purchase(productId, paid => PurchaseAnswered(titanIdToUse, paid));
    }

    private void PurchaseAnswered(string titanId, bool paid)
    {
        PurchaseInProgress = false;
        Debug.Log("Purchase of " + titanId + (paid ? " paid" : " not paid"));
        if (!paid)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("PremiumShop_PurchaseFailed"));
            return;
        }
        SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
        PremiumShopMenu.Instance.PurchaseCompleted();
    }

    public void DebugConsumeAllPurchases()
    {
        Debug.Log("Consume all purchases: the store holds no paid purchase");
    }
}
