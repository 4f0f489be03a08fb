namespace Pathfinding
{
    /// <summary>
    /// A grid of nodes indexed [x][y], built from a grid of node types.
    /// </summary>
    public class Graph
    {
        public GraphNode[][] nodes;

        public Graph(GraphNodeType[][] graphInputGrid)
        {
            Set(graphInputGrid);
        }

        /// <summary>
        /// Takes the types of the given grid. A grid of the same size is refilled in place, so the
        /// nodes stay the same objects; any other size builds new nodes.
        /// </summary>
        public void Set(GraphNodeType[][] graphInputGrid)
        {
            if (!SameSize(graphInputGrid))
            {
                nodes = new GraphNode[graphInputGrid.Length][];
                for (int x = 0; x < graphInputGrid.Length; x++)
                {
                    nodes[x] = new GraphNode[graphInputGrid[x].Length];
                    for (int y = 0; y < graphInputGrid[x].Length; y++)
                    {
                        nodes[x][y] = new GraphNode(x, y, graphInputGrid[x][y]);
                    }
                }
                return;
            }

            for (int x = 0; x < graphInputGrid.Length; x++)
            {
                for (int y = 0; y < graphInputGrid[x].Length; y++)
                {
                    nodes[x][y].type = graphInputGrid[x][y];
                }
            }
        }

        private bool SameSize(GraphNodeType[][] graphInputGrid)
        {
            if (nodes == null || nodes.Length != graphInputGrid.Length)
            {
                return false;
            }
            for (int x = 0; x < nodes.Length; x++)
            {
                if (nodes[x].Length != graphInputGrid[x].Length)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
