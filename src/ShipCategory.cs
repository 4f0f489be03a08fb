/// <summary>
/// The group an AI ship is filed under in the level editor (ShipData.category), after where the
/// player meets it: any fight, the tutorial's fight, a star map location, an expedition or an
/// event location.
/// </summary>
public enum ShipCategory
{
    DEFAULT,
    TUTORIAL,
    STARMAP,
    EXPEDITION,
    EVENT
}
