/// <summary>
/// Kinds of special offer; GetCurrentDiscountOffer accepts only DISCOUNT ones.
/// </summary>
public enum OfferCategory
{
    MATERIAL,
    PACK_SMALL,
    PACK_LARGE,
    DISCOUNT
}
