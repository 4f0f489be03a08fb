/// <summary>
/// The kind of a location on the star map; HOME is the player's own station, ENCOUNTER a place
/// where an enemy may wait, EXPEDITION the entrance of an expedition (GameSettings.expeditions' locationId).
/// </summary>
public enum StarmapLocationType
{
    HOME,
    ENCOUNTER,
    EXPEDITION
}
