/// <summary>
/// What a grid cell next to a corridor tile is, for the corridor's autotiling.
/// </summary>
public enum TileType
{
    EMPTY,
    CORRIDOR,
    DOOR,
    WALL
}
