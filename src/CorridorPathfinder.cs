/*
 * Builds the walkable grid that the pathfinding graph is made from. Each hull tile of the ship
 * starts as open and every other cell as wall, then each cell covered by a room is set back to
 * wall, so only hull space outside rooms stays open. The graph is created on the first update and
 * refilled in place on later ones.
 */
using Pathfinding;

public class CorridorPathfinder : Pathfinder
{
    public CorridorPathfinder(Ship ship) : base(ship)
    {
    }

    protected override void UpdateInternal()
    {
        UpdateFromHull();

        // Rooms are applied after the hull pass so their walls override its open marks; running
        // the two steps in the other order would leave room cells walkable.
        foreach (Room room in ship.Rooms)
        {
            IntVector2[] gridPositions = room.data.GetGridPositions();
            
            for (var i = 0; i < gridPositions.Length; i++)
            {
                graphInputGrid[gridPositions[i].x][gridPositions[i].y] = GraphNodeType.WALL;
            }
        }
        
        if (graph == null)
        {
            graph = new Graph(graphInputGrid);
        }
        else
        {
            graph.Set(graphInputGrid);
        }
    }

    internal void UpdateFromHull()
    {
        bool[,] hull = ship.Tiles;

        for (int x = 0; x < ship.GridWidth; x++)
        {
            for (int y = 0; y < ship.GridHeight; y++)
            {
                if (hull[x, y])
                {
                    graphInputGrid[x][y] = GraphNodeType.OPEN;
                }
                else
                {
                    graphInputGrid[x][y] = GraphNodeType.WALL;
                }
            }
        }
    }
}
