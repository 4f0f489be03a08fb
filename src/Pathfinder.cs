/*
 * Base class that keeps a walkability grid of a ship and finds paths on it with SimplePathfinding,
 * caching each path by start and end cell. Subclasses fill graphInputGrid and graph in
 * UpdateInternal. MustUpdate marks the data stale, and each public query first rebuilds it if
 * needed, which also empties the path cache. The closest-room queries pick the room whose path has
 * the fewest nodes.
 */
using System.Collections.Generic;
using Pathfinding;
using UnityEngine;

public abstract class Pathfinder
{
	protected Pathfinding.Graph graph;
	protected Pathfinding.GraphNodeType[][] graphInputGrid;

	protected Ship ship;
	private readonly SimplePathfinding pathfinder;

	private Dictionary<KeyValuePair<IntVector2, IntVector2>, List<GraphNode>> cachedPaths;
	private bool mustUpdate;

	protected Pathfinder(Ship shipIn)
	{
		this.pathfinder = new SimplePathfinding();
		this.ship = shipIn;
		// Only a blank grid is made here; graph is first built by UpdateInternal on the first
		// query.
		this.mustUpdate = true;
		NewGrid();
	}

	/// <summary>
	/// A grid of the ship's size, indexed [x][y], with every cell starting as WALL.
	/// </summary>
	private void NewGrid()
	{
		this.graphInputGrid = new Pathfinding.GraphNodeType[this.ship.GridWidth][];
		for (int i = 0; i < this.ship.GridWidth; i++)
		{
			this.graphInputGrid[i] = new Pathfinding.GraphNodeType[this.ship.GridHeight];
			for (int j = 0; j < this.ship.GridHeight; j++)
			{
				this.graphInputGrid[i][j] = Pathfinding.GraphNodeType.WALL;
			}
		}
	}

	internal void UpdateGrid()
	{
		this.ResetCache();
		// A new hull (the bridge's level changes the ship type) changes the grid's size.
		if (this.graphInputGrid.Length != this.ship.GridWidth || this.graphInputGrid[0].Length != this.ship.GridHeight)
		{
			NewGrid();
		}
		this.UpdateInternal();
		this.mustUpdate = false;
	}

	protected abstract void UpdateInternal();

	public bool InRange(IntVector2 pos)
	{
		if (this.mustUpdate)
		{
			this.UpdateGrid();
		}
		// Height is checked against the given column, so columns may differ in length.
		return pos.x >= 0 && pos.x < this.graph.nodes.Length && pos.y >= 0 && pos.y < this.graph.nodes[pos.x].Length;
	}

	public bool IsBlocking(IntVector2 pos)
	{
		if (this.mustUpdate)
		{
			this.UpdateGrid();
		}
		// Any cell outside the graph counts as blocking.
		return !this.InRange(pos) || this.GetNode(pos.x, pos.y).IsWall();
	}

	public GraphNode GetNode(int x, int y)
	{
		if (this.mustUpdate)
		{
			this.UpdateGrid();
		}
		// Out-of-range coordinates are clamped to the nearest edge node, e.g. x = -3 gives column
		// 0; the height limit comes from column 0.
		x = Mathf.Clamp(x, 0, this.graph.nodes.Length - 1);
		y = Mathf.Clamp(y, 0, this.graph.nodes[0].Length - 1);
		return this.graph.nodes[x][y];
	}

	public List<GraphNode> Search(IntVector2 start, IntVector2 end)
	{
		if (this.mustUpdate)
		{
			this.UpdateGrid();
		}
		KeyValuePair<IntVector2, IntVector2> item = new KeyValuePair<IntVector2, IntVector2>(start, end);
		// Paths are cached per ordered pair, so (a, b) and (b, a) are searched separately; a null
		// result is cached too.
		if (!this.cachedPaths.ContainsKey(item))
		{
			// Start and end pass through GetNode, so off-grid cells are clamped before searching.
			this.cachedPaths.Add(item, this.pathfinder.Search(this.graph.nodes, this.GetNode(start.x, start.y), this.GetNode(end.x, end.y), false));
		}
		return this.cachedPaths[item];
	}

	private void ResetCache()
	{
		this.cachedPaths = new Dictionary<KeyValuePair<IntVector2, IntVector2>, List<GraphNode>>();
	}

	public void MustUpdate()
	{
		this.mustUpdate = true;
	}

	public KeyValuePair<Room, List<GraphNode>> GetClosestRoomOfType(IntVector2 start, RoomType type, bool mustBeFree)
	{
		Room[] rooms = this.ship.Rooms;
		Room room = null;
		List<GraphNode> list = null;
		foreach (Room room2 in rooms)
		{
			if (room2.data.roomType == type)
			{
				// With mustBeFree, rooms that already have a crewHero are skipped.
				if (!mustBeFree || !(room2.FightRoom.crewHero != null))
				{
					// During a fight, only rooms whose FightRoom.CanWork are considered.
					if (SceneController.Instance.CurrentScene != Scene.FIGHT || room2.FightRoom.CanWork)
					{
						List<GraphNode> path = this.Search(start, room2.data.GetDoorFrontPositionInGrid());
						// Unreachable rooms (null path) are skipped, and ties keep the earlier
						// room. If nothing qualifies, both halves of the result are null.
						if (path != null && (list == null || path.Count < list.Count))
						{
							room = room2;
							list = path;
						}
					}
				}
			}
		}
		return new KeyValuePair<Room, List<GraphNode>>(room, list);
	}

	public KeyValuePair<Room, List<GraphNode>> GetClosestAbilityRoomOfAnyType(IntVector2 start, bool mustBeFree)
	{
		Room[] rooms = this.ship.Rooms;
		Room room = null;
		List<GraphNode> list = null;
		foreach (Room room2 in rooms)
		{
			// Same rules as GetClosestRoomOfType, but any room whose type IsAbility qualifies.
			if (room2.data.roomType.IsAbility())
			{
				if (!mustBeFree || !(room2.FightRoom.crewHero != null))
				{
					if (SceneController.Instance.CurrentScene != Scene.FIGHT || room2.FightRoom.CanWork)
					{
						List<GraphNode> path = this.Search(start, room2.data.GetDoorFrontPositionInGrid());
						if (path != null && (list == null || path.Count < list.Count))
						{
							room = room2;
							list = path;
						}
					}
				}
			}
		}
		return new KeyValuePair<Room, List<GraphNode>>(room, list);
	}
}
