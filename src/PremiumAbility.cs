using System;

[Serializable]
public class PremiumAbility
{
    public int cost;
    public float damage;
    public float radius;
    /// <summary>
    /// Seconds to charge.
    /// </summary>
    public float speed;
}
