/*
 * A fixed point in the path graph. Pathfinder fills Neighbors with nodes reachable in a straight
 * line, and PathData with the next node to step to for each destination.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using TDEngine;
using Util;

namespace Collect.Gameplay
{
    class PathNode
    {
        public readonly Vector2 Location;
        public readonly int Id;
        public readonly List<PathNode> Neighbors = new List<PathNode>();
        public readonly Dictionary<PathNode,PathNode> PathData 
            = new Dictionary<PathNode, PathNode>();
        
        private readonly string StringRep;

        public PathNode(Vector2 loc, int id)
        {
            Location = loc;
            Id = id;
            // A cached label; for example, id 7 at (123.9, 45) gives "07:0123,0045".
            StringRep = string.Format("{0:D2}:{1:D4},{2:D4}",
                id, (int)Location.X, (int)Location.Y);
        }

        public override string ToString()
        {
            return StringRep;
        }
    }
}
