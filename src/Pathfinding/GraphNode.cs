/*
 * One grid cell: its indices, also held as a Vector2, and its type, which Graph.Set may later
 * rewrite in place.
 */
using UnityEngine;

namespace Pathfinding
{
    /// <summary>
    /// One cell of a pathfinding grid.
    /// </summary>
    public class GraphNode
    {
        public int x;
        public int y;
        public Vector2 pos;
        public GraphNodeType type;

        public GraphNode(int x, int y, GraphNodeType type)
        {
            this.x = x;
            this.y = y;
            this.pos = new Vector2(x, y);
            this.type = type;
        }

        /// <summary>
        /// SimplePathfinding never enters a wall cell, though the start cell may be one.
        /// </summary>
        public bool IsWall()
        {
            return type == GraphNodeType.WALL;
        }

        public override string ToString()
        {
            return "GraphNode(" + x + ", " + y + ", " + type + ")";
        }
    }
}
