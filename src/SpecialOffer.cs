using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class SpecialOffer
{
    public string titanId;
    public DateTime startDate;
    /// <summary>
    /// Seconds from startDate.
    /// </summary>
    public double duration;
    public bool displayTimer;
    public string bannerLocalizationKey;
    public OfferCategory offerCategory;
    /// <summary>
    /// How many times its price the offer is worth.
    /// </summary>
    public float originalWorthFactor;
    /// <summary>
    /// Pack titanId to the multiplier of its amount.
    /// </summary>
    public Dictionary<string, float> discounts;

    public string GetLocalizedTitle()
    {
        return LocalizationController.instance.Localize(titanId);
    }

    public Sprite GetLargeImage(out Vector3 imageBaseScale)
    {
        imageBaseScale = Vector3.one;
        return ResourceLoader.Instance.Load<Sprite>("Premium/Textures/Offers/Graphic_Offer_" + titanId);
    }
}
