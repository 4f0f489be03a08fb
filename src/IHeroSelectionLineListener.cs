/// <summary>
/// Told by the HeroSelectionLine when the player selects or deselects a hero card.
/// </summary>
public interface IHeroSelectionLineListener
{
    void HeroSelected(Hero hero);

    void HeroDeselected(Hero hero);
}
