/// <summary>
/// The kind of a location on the star map; HOME is the player's own station.
/// </summary>
public enum StarmapLocationType
{
    HOME
}
