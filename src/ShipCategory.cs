/// <summary>
/// The group an AI ship is filed under in the level editor (ShipData.category). The first commit
/// names no member, so there is only the one every ship starts with.
/// </summary>
public enum ShipCategory
{
    DEFAULT
}
