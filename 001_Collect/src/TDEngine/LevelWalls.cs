using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TDEngine
{
    /// <summary>
    /// A group of <see cref="RigidObject" />s that should not move and can be thought of as level boundaries, etc.
    /// </summary>
    public class LevelWalls
    {

        private List<PhysicalShape> walls = new List<PhysicalShape>();


        /// <summary>
        /// The walls of this cllection.
        /// </summary>
        public PhysicalShape[] Walls { get; private set; }

        /// <summary>
        /// constructor that sets some initial static objects in the game level
        /// </summary>
        /// <param name="initialStaticObjects"></param>
        public LevelWalls(PhysicalShape[] initialStaticObjects)
        {
            // The constructor subscribes its own handler first, so the event always has at least
            // one listener and raising it never hits a null delegate; it also keeps Walls rebuilt
            // after every add.
            WallsAltered += GameLevel_StaticsAltered;

            if (initialStaticObjects != null)
            {
                // With a null argument nothing is added and the event is never raised, so Walls
                // stays null until the first add.
                AddStaticObject(initialStaticObjects);
            }

        }

        /// <summary>
        /// event to notify the a static object was added or removed
        /// </summary>
        public event EventHandler WallsAltered;

        /// <summary>
        /// Add a static object to the game level.  
        /// </summary>
        /// <param name="Obj">The object to add.</param>
        public void AddStaticObject(PhysicalShape obj)
        {

            // Walls is a snapshot array, so it only reflects this add once the event below
            // rebuilds it.
            walls.Add(obj);

            //notify static objects altered
            WallsAltered(this, new EventArgs());
        }

        /// <summary>
        /// Adds a group of objects at once.  Use your common sense.
        /// </summary>
        /// <param name="objects">Enumerable that yields shapes to add to this object.</param>
        public void AddStaticObject(IEnumerable<PhysicalShape> objects)
        {
            // The same rebuild runs for a batch as for one shape, so adding many shapes at once
            // costs a single array copy.
            walls.AddRange(objects);

            //notify static objects altered
            WallsAltered(this, new EventArgs());
        }

        /// <summary>
        /// event handler when the statics are altered in the GameLevel.  the cache gets updated and
        /// converted into an array.
        /// </summary>
        /// <param name="sender"> The <see cref="LevelWalls" /> that raised the event.</param>
        /// <param name="e"></param>
        private void GameLevel_StaticsAltered(object sender, EventArgs e)
        {
            // Rebuilding the array keeps readers of Walls on a fixed copy that later adds do not
            // change.
            Walls = walls.ToArray();
        }

        /// <summary>
        /// Creates rectangles from the texture based on 'level' color
        /// </summary>
        /// <param name="wallColor"></param>
        /// <returns></returns>
        public static RectangleObject[] CreateWallsFromTexture(Texture2D texture, int texToScreenRatio, Color wallColor)
        {
            // One entry per texel, in row-major order, so a pixel (x, y) sits at index x + y *
            // Width.
            Color[] colors = new Color[texture.Width * texture.Height];
            texture.GetData<Color>(colors);

            //use the information from the colors to make rectangle shaped collidables
            List<Rectangle> rectangles = new List<Rectangle>();

            // first step is to make rectangles exactly where every cell in the image is
            int y, previousWallEnd, x, ix;
            for (y = 0; y < texture.Height; y++)
            {
                // -1 marks "no wall yet" so the first run in a row starts at column 0.
                previousWallEnd = -1;

                for (x = 0; x < texture.Width; x++)
                {
                    // get the index from X and Y
                    ix = x + y * texture.Width;

                    // if the color is not a wall color || last x position
                    if (!(colors[ix] == wallColor) || x >= texture.Width - 1)
                    {
                        // There was a wall last, need to make a rectangle from it.
                        if (colors[ix] == wallColor)
                        {
                            // On the last column a wall pixel is still part of the run, so x is
                            // moved one past it so the run includes that pixel; this also ends the
                            // inner loop.
                            x++;
                        }
                        // wall is the previous segment.  if there is no wall, -1 will be set as the 'wall' start
                        if (previousWallEnd < x - 1)
                        {
                            // A run spans columns previousWallEnd+1 to x-1, so with ratio 4,
                            // previousWallEnd 2 and x 6 gives X 12 and Width 12.
                            rectangles.Add(
                                new Rectangle((previousWallEnd + 1) * texToScreenRatio, y * texToScreenRatio, (x - previousWallEnd - 1) * texToScreenRatio, texToScreenRatio));
                        }
                        // this asigns the wall position properly whether or not the wall is there
                        previousWallEnd = x;
                    }
                }
            }

            // Merged rectangles go here and are only put back into the list on the next pass, so
            // the pair loop never sees them mid-scan.
            List<Rectangle> newRects = new List<Rectangle>();
            Rectangle firstRect, other;
            int first, second;
            do
            {
                // done or there was no unions...add the new rects into the regular rect list and clear.
                //if newRects.Count == 0 this loop will finally exit.
                rectangles.AddRange(newRects);
                newRects.Clear();

                for (first = 0; first < rectangles.Count; first++)
                {
                    for (second = first + 1; second < rectangles.Count; second++)
                    {
                        firstRect = rectangles[first];
                        other = rectangles[second];

                        //quick check to see if x and width are equal,  they must be for an easy union
                        if (firstRect.X == other.X && firstRect.Width == other.Width)
                        {
                            // The two rectangles must touch exactly, one directly above the other,
                            // for their union to cover no extra space.
                            if (firstRect.Y == other.Y + other.Height || other.Y == firstRect.Y + firstRect.Height)
                            {
                                //remove the rectangles from the rectangle's list
                                rectangles.RemoveAt(first);
                                // Removing at first shifts every later item down one place, so
                                // second is one lower by now.
                                rectangles.RemoveAt(second - 1);

                                //back 'first' down one to make sure we catch any other nearby rectangles to combine;
                                first--;

                                //add this to the new rectangles so we keep looping and making rectangles until there
                                //are no nearby rectangles remaining in the search.
                                newRects.Add(Rectangle.Union(firstRect, other));

                                // After the removals the inner index no longer matches the list,
                                // so the scan for this first restarts from the outer loop.
                                break;
                            }
                        }

                    }
                }

            } while (newRects.Count > 0);



            //create a new object array
            RectangleObject[] objArray = new RectangleObject[rectangles.Count];

            for (int z = 0; z < objArray.Length; z++)
            {
                // Each height is one pixel taller than the merged rectangle, so vertically
                // adjacent walls overlap a little.
                objArray[z] = new RectangleObject(rectangles[z].X, rectangles[z].Y,
                    rectangles[z].Width, rectangles[z].Height + 1);
            }

            return objArray;
        }
    }
}
