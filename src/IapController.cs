using System.Collections.Generic;
using UnityEngine;

// The game's wrapper of in-app billing. No billing service is available here: it lists no
// product and every purchase ends unpaid.
public class IapController
{
    public static IapController Instance { get; } = new IapController();

    /// <summary>
    /// The store products by titanId, as billing lists them.
    /// </summary>
    public readonly Dictionary<string, InAppPurchase> Products = new Dictionary<string, InAppPurchase>();

    public bool PurchasingAvailable { get; private set; }

    public bool PurchaseInProgress { get; private set; }

    /// <summary>
    /// Buys the product of titanIdToUse (offerIapIdToUse: the store product when an offer's titanId
    /// is bought with a pack's product).
    /// </summary>
    public void Purchase(string titanIdToUse, string offerIapIdToUse = null)
    {
        Debug.Log("Purchase of " + titanIdToUse + (offerIapIdToUse == null ? string.Empty : " (" + offerIapIdToUse + ")") + " not paid: no billing service");
        MessageSystem.Instance.Message(LocalizationController.instance.Localize("PremiumShop_BillingNotAvailable"));
    }

    public void DebugConsumeAllPurchases()
    {
        Debug.Log("Consume all purchases: no billing service, nothing bought");
    }
}
