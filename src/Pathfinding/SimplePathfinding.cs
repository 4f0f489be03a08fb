using System.Collections.Generic;

namespace Pathfinding
{
    /// <summary>
    /// Shortest paths over the open nodes of a grid.
    /// </summary>
    public class SimplePathfinding
    {
        // East, north, west, south, then the diagonals.
        private static readonly int[] stepX = { 1, 0, -1, 0, 1, -1, -1, 1 };
        private static readonly int[] stepY = { 0, 1, 0, -1, 1, 1, -1, -1 };

        /// <summary>
        /// The nodes to walk from start to end: without start, with end, one step apart. Every
        /// step counts the same, so Count is the length of the path. Of the shortest paths the
        /// one with the fewest turns is taken. Only open nodes are entered; start itself may be a
        /// wall. A start equal to end gives an empty list; no path, or a wall as end, gives null.
        /// With allowDiagonals, a diagonal step is one step too, but only when both cells beside it
        /// are open.
        /// </summary>
        public List<GraphNode> Search(GraphNode[][] nodes, GraphNode start, GraphNode end, bool allowDiagonals)
        {
            if (nodes == null || start == null || end == null || !Inside(nodes, start.x, start.y) || !Inside(nodes, end.x, end.y))
            {
                return null;
            }
            if (start.x == end.x && start.y == end.y)
            {
                return new List<GraphNode>();
            }
            if (nodes[end.x][end.y].IsWall())
            {
                return null;
            }

            int directions = allowDiagonals ? 8 : 4;
            // A search state is a cell and the direction it was entered by, so that turns can be
            // counted. Costs order by steps first and turns second.
            var best = new Dictionary<State, long>();
            var previous = new Dictionary<State, State>();
            var queue = new PriorityQueue<State, long>();

            var first = new State(start.x, start.y, -1);
            best[first] = 0;
            queue.Enqueue(first, 0);

            while (queue.TryDequeue(out State state, out long cost))
            {
                if (best[state] < cost)
                {
                    continue;
                }
                if (state.x == end.x && state.y == end.y)
                {
                    return BuildPath(nodes, previous, state, first);
                }
                for (int d = 0; d < directions; d++)
                {
                    int nx = state.x + stepX[d];
                    int ny = state.y + stepY[d];
                    if (!IsOpen(nodes, nx, ny))
                    {
                        continue;
                    }
                    if (d >= 4 && (!IsOpen(nodes, state.x + stepX[d], state.y) || !IsOpen(nodes, state.x, state.y + stepY[d])))
                    {
                        continue;
                    }
                    var next = new State(nx, ny, d);
                    long nextCost = cost + Step + (state.direction >= 0 && state.direction != d ? 1 : 0);
                    if (!best.TryGetValue(next, out long known) || nextCost < known)
                    {
                        best[next] = nextCost;
                        previous[next] = state;
                        queue.Enqueue(next, nextCost);
                    }
                }
            }
            return null;
        }

        // One step costs more than any number of turns a path on a grid can have.
        private const long Step = 1L << 32;

        private static List<GraphNode> BuildPath(GraphNode[][] nodes, Dictionary<State, State> previous, State last, State first)
        {
            var path = new List<GraphNode>();
            for (State s = last; !s.Equals(first); s = previous[s])
            {
                path.Add(nodes[s.x][s.y]);
            }
            path.Reverse();
            return path;
        }

        private static bool Inside(GraphNode[][] nodes, int x, int y)
        {
            return x >= 0 && x < nodes.Length && y >= 0 && y < nodes[x].Length;
        }

        private static bool IsOpen(GraphNode[][] nodes, int x, int y)
        {
            return Inside(nodes, x, y) && !nodes[x][y].IsWall();
        }

        private readonly struct State : System.IEquatable<State>
        {
            public readonly int x;
            public readonly int y;
            public readonly int direction;

            public State(int x, int y, int direction)
            {
                this.x = x;
                this.y = y;
                this.direction = direction;
            }

            public bool Equals(State other)
            {
                return x == other.x && y == other.y && direction == other.direction;
            }

            public override bool Equals(object obj)
            {
                return obj is State other && Equals(other);
            }

            public override int GetHashCode()
            {
                return (x * 397 ^ y) * 31 + direction;
            }
        }
    }
}
