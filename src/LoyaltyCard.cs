using System;

/// <summary>
/// A bought loyalty card (GameSettings.loyaltyCardSettings) and when it runs out.
/// </summary>
[Serializable]
public class LoyaltyCard
{
    public string titanId;
    public DateTime loyaltyCardEnd;
}
