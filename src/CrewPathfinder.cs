using System.Collections.Generic;

using Pathfinding;

public class CrewPathfinder : Pathfinder
{
	public CrewPathfinder(Ship ship) : base(ship)
	{
	}

	/// <summary>
	/// Every cell is reset to wall first, so only tiles returned as corridors keep a walkable type.
	/// </summary>
	protected override void UpdateInternal()
	{
		// Closed blocks of walls before the corridor generation
		for (int x = 0; x < ship.GridWidth; x++)
		{
			for (int y = 0; y < ship.GridHeight; y++)
			{
				graphInputGrid[x][y] = GraphNodeType.WALL;
			}
		}

		Dictionary<IntVector2, GraphNode> corridors = ship.GetCorridorTiles(false);
		foreach (IntVector2 pos in corridors.Keys) // reads the corridor tile types into the graph array
		{
			graphInputGrid[pos.x][pos.y] = corridors[pos].type; 
		}

        // The graph is built once and refilled on later updates.
        if (graph == null)
        {
            graph = new Graph(graphInputGrid);
        }
        else
        {
            graph.Set(graphInputGrid);
        }
	}
}
