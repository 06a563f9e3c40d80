/*
 * Holds a level's ordered wall layers plus a mutable list of dynamic shapes; index lookups outside
 * the layer range return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TDEngine
{
    public class Level
    {
        private readonly List<LevelWalls> WallLayers = new List<LevelWalls>();
        private readonly List<PhysicalShape> dynamics = new List<PhysicalShape>();

        /// <summary>
        /// A null layer aborts construction with ArgumentException. Order is kept, so the first
        /// layer becomes layer 0 and DefaultWalls.
        /// </summary>
        public Level(IEnumerable<LevelWalls> wallLayers)
        {
            foreach (LevelWalls walls in wallLayers)
            {
                if (walls == null)
                {
                    throw new ArgumentException("One or more layers is null.");
                }
                WallLayers.Add(walls);
            }
        }

        /// <summary>
        /// Returns the live list, so callers add and remove dynamic shapes directly.
        /// </summary>
        public List<PhysicalShape> DynamicObjects
        {
            get { return dynamics; }
        }

        public LevelWalls DefaultWalls
        {
            get { return getLayer(0); }
        }

        public LevelWalls GetWalls(int layer)
        {
            return getLayer(layer);
        }

        public int WallLayerCount
        {
            get { return WallLayers.Count; }
        }

        public void AddWalls(int layer, IEnumerable<PhysicalShape> walls)
        {
            // An out-of-range layer makes this call a silent no-op.
            if (getLayer(layer) != null)
            {
                WallLayers[layer].AddStaticObject(walls);
            }
        }

        private LevelWalls getLayer(int ix)
        {
            if (ix < 0 || ix >= WallLayers.Count)
            {
                return null;
            }
            return WallLayers[ix];
        }
    }
}
