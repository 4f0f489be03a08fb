using System;

/// <summary>
/// A store product as billing lists it.
/// </summary>
[Serializable]
public class InAppPurchase
{
    public string iapId;
    /// <summary>
    /// Localized, with the currency sign.
    /// </summary>
    public string price;
    public int priceInMinorUnits;
}
