/// <summary>
/// The side of a room its door opens to.
/// </summary>
public enum Direction
{
    N,
    E,
    S,
    W
}
