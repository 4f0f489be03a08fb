/// <summary>
/// The build menu's tabs are named after these (matched without case, plus a three-letter suffix).
/// </summary>
public enum RoomCategory
{
    ABILITY,
    TURRET,
    OPERATIONS,
    RESOURCES,
    MODULE
}
