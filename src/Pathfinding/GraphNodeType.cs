namespace Pathfinding
{
    /// <summary>
    /// Whether a grid cell can be walked through.
    /// </summary>
    public enum GraphNodeType
    {
        OPEN,
        WALL
    }
}
