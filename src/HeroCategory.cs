/// <summary>
/// The order sets the order of the groups in the hero inventory (Hero.HeroComparer).
/// </summary>
public enum HeroCategory
{
    NORMAL_HERO,
    TRAIT_HERO,
    XP_HERO
}
