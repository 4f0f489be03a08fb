/// <summary>
/// The hull a ship has. The camel-case name picks the model ("Ships/Prefabs/Prefab" + name) and
/// the floorplan ("Ships/Floorplans/Floorplan" + name). STAR ships take no skin.
/// </summary>
public enum ShipType
{
    STAR,
    USS_NINE_TAIL_SHIP
}
