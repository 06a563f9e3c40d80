/*
 * Precomputes, for each chosen wall layer, a next-hop table between fixed path nodes. The
 * constructor builds a grid index over the map and creates the nodes. It then links every pair
 * whose straight segment misses all walls, runs Floyd-Warshall on those links and rebuilds each
 * shortest route to store its first hop in PathData. GetClosestPathNode maps a world point to a
 * node through the grid index. Draw renders a debug overlay of nodes, links and routes to one
 * selected node.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Sprites;
using TDEngine;
using Util;

namespace Collect.Gameplay
{
    class Pathfinder : TDEngine.ICameraDrawable
    {
        public readonly DwarfLevel Level;

        /// <summary>
        /// Slot i of Nodes, Distances and LookupNodes belongs to WallLayers[i], and that slot
        /// number is what GetClosestPathNode's wallLayerIndex means.
        /// </summary>
        public readonly int[] WallLayers;

        // Cache lookup
        public readonly Dictionary<Point, List<PathNode>>[] LookupNodes;
        public readonly Point LookupCellSize;

        public readonly PathNode[][] Nodes;
        /// <summary>
        /// Per slot, the straight-line length between two node ids with no wall between them, or
        /// -1; symmetric, with 0 on the diagonal.
        /// </summary>
        public readonly float[][,] Distances;

        public int DebugTempIndex;

        /// <summary>
        /// Indexed by i/3 and i%3 for i = 0..8, giving the nine offsets of a 3x3 block of cells.
        /// </summary>
        private static readonly int[] XYOffset = new int[] { 0, -1, 1 };
        private static readonly Dictionary<Point, object> TempCells = new Dictionary<Point, object>();

        #region Initialization

        public Pathfinder(string id, DwarfLevel level, int[] wallLayerIndices, Vector2[] pathNodes, Point lookupCellSize)
        {
            Level = level;
            if ((WallLayers = wallLayerIndices).Length < 1)
            {
                throw new ArgumentException("Pathfinder given no walls to compare with.");
            }

            LookupCellSize = lookupCellSize;

            Distances = new float[wallLayerIndices.Length][,];
            Nodes = new PathNode[WallLayers.Length][];

            LookupNodes = new Dictionary<Point, List<PathNode>>[WallLayers.Length];

            int nodeCount = pathNodes.Length;
            // These n×n scratch tables are shared by every layer, and doFloydWarshall
            // reinitializes them, so their contents only matter within one iteration.
            int[,] curPathMapping = new int[nodeCount, nodeCount];
            float[,] curMinDistMapping = new float[nodeCount, nodeCount];


            for (int i = 0; i < WallLayers.Length; i++)
            {
                // Set up lookup nodes
                LookupNodes[i] = new Dictionary<Point, List<PathNode>>();

                Point pbuf = Point.Zero;
                Point mapSize = level.MapSize;
                // Makes an empty list for every cell overlapping the map; for example, a 1280x720
                // map with 100x100 cells gets columns 0..12 and rows 0..7.
                while (pbuf.X * lookupCellSize.X < mapSize.X)
                {
                    pbuf.Y = 0;
                    while (pbuf.Y * lookupCellSize.Y < mapSize.Y)
                    {
                        LookupNodes[i].Add(pbuf, new List<PathNode>());
                        pbuf.Y++;
                    }
                    pbuf.X++;
                }

                Nodes[i] = new PathNode[nodeCount];
                Distances[i] = new float[nodeCount, nodeCount];

                // Create node initial values
                for (int j = 0; j < nodeCount; j++)
                {
                    Nodes[i][j] = new PathNode(pathNodes[j], j);

                    // A node must lie inside the map so its cell key exists. For example, (250,
                    // 130) with 100x100 cells goes to cell (2, 1).
                    Point p = new Point((int)(pathNodes[j].X / lookupCellSize.X), 
                        (int)(pathNodes[j].Y / lookupCellSize.Y));

                    // Place into lookup tables
                    LookupNodes[i][p].Add(Nodes[i][j]);

                    for (int k = 0; k < nodeCount; k++)
                    {
                        // -1 marks "no direct link" until doConnectionSetup measures the pair.
                        Distances[i][j, k] = -1;
                    }
                }

                // Perform actual calculations
                doConnectionSetup(i);
                doFloydWarshall(i, curMinDistMapping, curPathMapping);

                List<int> path = new List<int>();
                for (int n0 = 0; n0 < nodeCount; n0++)
                {
                    for (int n1 = 0; n1 < nodeCount; n1++)
                    {
                        path.Clear();
                        doPathFinding(n0, n1, curMinDistMapping, curPathMapping, path);
                        // path[1] is the first hop. A direct pair gives [n0, n1], a route through
                        // node 4 starts [n0, 4, …], and n0 = n1 gives [n0, n0], so each node
                        // routes to itself. Any unreachable pair throws.
                        Nodes[i][n0].PathData[Nodes[i][n1]] = Nodes[i][path[1]];
                    }
                }
            }
        }

        /// <summary>
        /// Returns the nearest node by squared distance among the nine cells around loc's cell.
        /// Nodes outside that block are never compared, and the result is null when all nine lists
        /// are empty.
        /// </summary>
        public PathNode GetClosestPathNode(int wallLayerIndex, Vector2 loc)
        {
            Point sz = LookupCellSize;
            int px = (int)loc.X / sz.X;
            int py = (int)loc.Y / sz.Y;

            float minDist = float.PositiveInfinity, cur;

            PathNode ret = null;

            for (int i = 0; i < 9; i++)
            {                
                Point p = new Point(px + XYOffset[i/3], py + XYOffset[i % 3]);
                // Clamps to the last valid cell, (MapSize-1)/cell size, which is 12 for a
                // 1280-wide map with 100-wide cells. A clamped cell may be scanned twice, which
                // leaves the minimum unchanged.
                p.X = Math.Max(0, Math.Min(p.X, (Level.MapSize.X - 1) / LookupCellSize.X));
                p.Y = Math.Max(0, Math.Min(p.Y, (Level.MapSize.Y - 1) / LookupCellSize.Y));

                List<PathNode> nodes = LookupNodes[wallLayerIndex][p];
                for (int j = 0; j < nodes.Count; j++)
                {
                    if ((cur = (nodes[j].Location - loc).LengthSquared()) < minDist)
                    {
                        minDist = cur;
                        ret = nodes[j];
                    }
                }
            }

            return ret;            
        }

        private void doConnectionSetup(int layerIndex)
        {
            int nodeCount = Nodes[layerIndex].Length;

            // Check if wall exists between node pairs
            for (int j = 0; j < nodeCount; j++)
            {
                // k starts at j, so each pair is tested once and each node also against itself.
                // That self test records distance 0 and throws through isWallInPath if the node
                // sits inside a wall.
                for (int k = j; k < nodeCount; k++)
                {
                    PathNode jNode = Nodes[layerIndex][j];
                    PathNode kNode = Nodes[layerIndex][k];
                    float dist = (jNode.Location - kNode.Location).Length();

                    if (!isWallInPath(WallLayers[layerIndex], jNode.Location, kNode.Location))
                    {

                        Distances[layerIndex][jNode.Id, kNode.Id] = dist;
                        Distances[layerIndex][kNode.Id, jNode.Id] = dist;

                        if (jNode != kNode)
                        {
                            jNode.Neighbors.Add(kNode);
                            kNode.Neighbors.Add(jNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A hit on a zero-length segment means the point itself is in a wall, so it is reported by
        /// exception instead of as a blocked path.
        /// </summary>
        private bool isWallInPath(int wallLayer, Vector2 pos1, Vector2 pos2)
        {
            Vector2 offset;
            LevelWalls walls = Level.GetWalls(wallLayer);
            foreach (PhysicalShape shape in walls.Walls)
            {
                if (shape.Intersects(pos1, pos2, out offset))
                {
                    if (pos1 != pos2)
                    {
                        return true;
                    }
                    else
                    {
                        throw new InvalidOperationException("A path node is within a wall");
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Missing links start at +infinity, and each intermediate k replaces any distance it
        /// shortens, noting k. For example, with nodes 0-1-2 in a row and 0-2 blocked, at k = 1 the
        /// infinite distance becomes d01 + d12 and pathHighestIndices[0,2] = 1. The cost grows with
        /// the cube of the node count.
        /// </summary>
        private void doFloydWarshall(int layerIndex, float[,] minDists, int[,] pathHighestIndices)
        {
            PathNode[] nodes = Nodes[layerIndex];
            float[,] dists = Distances[layerIndex];
            int nodeCount = nodes.Length;

            // default initialization
            int i, j;
            for (i = 0; i < nodeCount; i++)
            {
                for (j = 0; j < nodeCount; j++)
                {
                    pathHighestIndices[i, j] = -1;
                    minDists[i, j] = dists[i, j] >= 0 ? dists[i, j] : float.PositiveInfinity;
                }
            }

            for (int k = 0; k < nodeCount; k++)
            {
                for (i = 0; i < nodeCount; i++)
                {
                    for (j = 0; j < nodeCount; j++)
                    {
                        if (minDists[i, k] + minDists[k, j] < minDists[i, j])
                        {
                            minDists[i, j] = minDists[i, k] + minDists[k, j];
                            pathHighestIndices[i, j] = k;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Produces start, then the intermediate ids in travel order, then end.
        /// </summary>
        private void doPathFinding(int start, int end, float[,] minDists, int[,] pathHighIndices, List<int> finalPath)
        {
            finalPath.Add(start);
            findPathInner(start, end, minDists, pathHighIndices, finalPath);
            finalPath.Add(end);
        }

        private void findPathInner(int start, int end, float[,] minDists, int[,] highIndices, List<int> path)
        {
            // An infinite distance means the graph is split, so construction fails instead of
            // leaving a route missing.
            if (minDists[start, end] == float.PositiveInfinity)
            {
                throw new InvalidOperationException("No path exists from " + start + " to " + end);
            }

            // -1 means the best route is the direct link, with nothing in between.
            if (highIndices[start,end] < 0)
            {
                return;
            }

            int mid = highIndices[start, end];
            // Recursing on the left half before the right half appends intermediates in travel
            // order.
            findPathInner(start, mid, minDists, highIndices, path);
            path.Add(mid);
            findPathInner(mid, end, minDists, highIndices, path);
        }

        #endregion

        public void Draw(GameTime gt, TDEngine.CameraRenderInfo camInfo)
        {
            DrawDebugInfo(gt, camInfo);
        }

        public Rectangle VisibleBounds { get { return Utils.MaxRectangle; } }

        internal void DrawDebugInfo(GameTime gt, CameraRenderInfo camInfo)
        {
            // The overlay reads slot 1, so it needs at least two wall layers and a DebugTempIndex
            // that is a valid id there.
            int wallLayerIndex = 1;
            PathNode selected = Nodes[wallLayerIndex][DebugTempIndex];

            SpriteBatch batch = camInfo.SpriteBatch;

            SpriteFont mainFont = G.Inst.Fonts[0];

            // Base line
            Vector2 topLeft = new Vector2(-15, -15);
            Vector2 topRight = topLeft * Utils.InvertY2;

            Color toolColor = Color.Yellow;
            Color neighColor = Color.Black * 0.14f;
            Color corOtherColor = Color.White * 0.1f;
            Color textColor = Color.Black;
            Color pathColor = Color.Blue * 0.5f;
            Color selectedColor = Color.Red;
            float arrowPointSize = 1.2f;


            // Draws path nodes themselves
            foreach (PathNode pn in Nodes[wallLayerIndex])
            {
                Color pointColor = (DebugTempIndex == pn.Id) ? selectedColor : toolColor;
                // Two crossing 4-wide lines mark each node, red for the selected one, with its
                // label printed beside it.
                Utils.DrawLine(batch, camInfo.TransformWorldLocation(pn.Location + topLeft),
                    camInfo.TransformWorldLocation(pn.Location - topLeft), 4f, pointColor);
                Utils.DrawLine(batch, camInfo.TransformWorldLocation(pn.Location + topRight),
                    camInfo.TransformWorldLocation(pn.Location - topRight), 4f, pointColor);
                batch.DrawString(mainFont, pn.ToString(), camInfo.TransformWorldLocation(pn.Location - 1.4f * topRight),
                    textColor);
            }

            // Draws arrows between neighboring path nodes and along the path to the selected node
            foreach (PathNode pn in Nodes[wallLayerIndex])
            {
                foreach (PathNode neigh in pn.Neighbors)
                {
                    Vector2 normDir, perpNormDir, wingView, endPos, endPos2;

                    // Each link is drawn once from each end. Shifting it 4 units sideways and
                    // trimming 10 from both ends keeps the two directions apart, and the colour
                    // tells whether it runs from the lower or the higher id.
                    normDir = Vector2.Normalize(neigh.Location - pn.Location);
                    perpNormDir = new Vector2(normDir.Y, -normDir.X);

                    // wingView points back and to the side, so the arrowhead stroke is about 14
                    // units long (20 × 0.5 × √2).
                    wingView = 0.5f * (-normDir + perpNormDir);
                    endPos = pn.Location + normDir * 10f + perpNormDir * 4f;
                    endPos2 = neigh.Location + normDir * -10f + perpNormDir * 4f;

                    Color dynamicColor = pn.Id < neigh.Id ? neighColor : corOtherColor;
                    // Neighbor shows

                    Utils.DrawLine(batch,
                        camInfo.TransformWorldLocation(endPos), camInfo.TransformWorldLocation(endPos2),
                        arrowPointSize, dynamicColor);

                    Utils.DrawLine(batch,
                        camInfo.TransformWorldLocation(endPos2), camInfo.TransformWorldLocation(endPos2 + 20 * wingView),
                        arrowPointSize, dynamicColor);
                }

                // Path shows
                if (pn.PathData.ContainsKey(selected))
                {
                    PathNode next = pn.PathData[selected];

                    Vector2 normDir2 = Vector2.Normalize(next.Location - pn.Location);
                    Vector2 perpNormDir2 = new Vector2(normDir2.Y, -normDir2.X);

                    Vector2 wingView2 = 0.5f * (-normDir2 + perpNormDir2);

                    Vector2 endPosp = pn.Location + perpNormDir2 * 0;
                    Vector2 endPos2p = next.Location + perpNormDir2 * 0;

                    Utils.DrawLine(batch,
                        camInfo.TransformWorldLocation(endPosp), camInfo.TransformWorldLocation(endPos2p),
                        arrowPointSize, pathColor);

                    Utils.DrawLine(batch,
                        camInfo.TransformWorldLocation(endPos2p), camInfo.TransformWorldLocation(endPos2p + 20 * wingView2),
                        arrowPointSize, pathColor);
                }
            }
        }
    }
}
