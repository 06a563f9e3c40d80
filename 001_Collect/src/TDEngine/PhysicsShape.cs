/*
 * Defines the collision shape model: an abstract shape with a mutable centre, bounds and
 * intersection queries, and an axis-aligned rectangle made from that centre and a fixed size. The
 * rectangle's corners are worked out from the centre, so moving Center moves all derived values.
 * The collision queries pass the top-left corner and size to Geometry2D.
 */
using Microsoft.Xna.Framework;

namespace TDEngine
{
    public abstract class PhysicalShape
    {
        /// <summary>
        /// A public field, so callers can move a shape by writing to it directly.
        /// </summary>
        public Vector2 Center;

        public abstract Rectangle BoundingRect { get; }

        public abstract float BoundingRadius { get; }

        public abstract bool Intersects(Vector2 p);

        public abstract bool Intersects(Vector2 p1, Vector2 p2, out Vector2 intersection);

        public PhysicalShape(Vector2 location)
        {
            this.Center = location;
        }

        public abstract bool Collision(Vector2 p, float radius, out Vector2 correctiveVector);

        public abstract bool Collision(Vector2 location, Vector2 size, out Vector2 correctiveVector);
    }

    public class RectangleObject : PhysicalShape
    {
        readonly Vector2 size;
     
        public Vector2 TopLeft { get { return Center - size * 0.5f; } }
        public Vector2 TopRight { get { return TopLeft + Vector2.UnitX * size.X; } }
        public Vector2 BottomLeft { get { return TopLeft + Vector2.UnitY * size.Y; } }
        public Vector2 BottomRight { get { return TopLeft + size; } }
        public Vector2 Size { get { return size; } }

        /// <summary>
        /// Converts a top-left origin to the centre the other constructor expects; for example, x
        /// 10 and w 20 give a centre x of 20.
        /// </summary>
        public RectangleObject(int x, int y, int w, int h) : this(new Vector2(x + w / 2f, y + h / 2f), w, h)
        {
        }
        
        public RectangleObject(Vector2 center, float width, float height) : base(center)
        {
            this.size = new Vector2(width, height);
        }

        public override Rectangle BoundingRect
        {
            get
            {
                // The int casts truncate the float corner, so this rectangle can be off by a
                // fraction from the float corners used elsewhere.
                return new Rectangle((int)(Center.X - Size.X / 2), (int)(Center.Y - Size.Y / 2), (int)Size.X, (int)Size.Y);
            }
        }

        public override float BoundingRadius
        {
            get 
            {
                // Half the diagonal: a 37 × 37 pickup gives about 26.16.
                return (TopLeft - Center).Length();
            }
        }

        public override string ToString()
        {
            return "Rect: " + BoundingRect.ToString();
        }

        public override bool Intersects(Vector2 p)
        {
            var topLeftDiff = p - TopLeft;
            var bottomRightDiff =  BottomRight - p;
            
            // Edges count as inside, since each test accepts a difference of 0.
            return topLeftDiff.X >= 0 && topLeftDiff.Y >= 0 && bottomRightDiff.X >= 0 && bottomRightDiff.Y >= 0;
        }

        public override bool Intersects(Vector2 p1, Vector2 p2, out Vector2 intersection)
        {
            // A segment starting inside the integer bounds reports its own start point as the hit.
            if (p1.X >= BoundingRect.Left && p1.X <= BoundingRect.Right && p1.Y <= BoundingRect.Bottom && p1.Y >= BoundingRect.Top)
            {
                intersection = p1;
                return true;
            }
            
            intersection = Vector2.Zero;
            // The corners are listed in order around the rectangle, so each pair i and i + 1 (with
            // 3 wrapping to 0) is one edge.
            var sides = new[] { TopLeft, TopRight, BottomRight, BottomLeft };
            var firstIntersection = false;
        
            for (int i = 0; i < 4; ++i)
            {
                var intS = i == 3 ? 0 : i + 1;
                Vector2 s;
                if ( Geometry2D.LinearIntersection(p1, p2, sides[i], sides[intS], out s) )
                {
                    if (!firstIntersection)
                    {
                        intersection = s;
                        firstIntersection = true;
                        continue;
                    }

                    // Of all edge crossings, the one closest to p1 is kept; squared lengths are
                    // enough to compare them.
                    if ((p1 - s).LengthSquared() < (p1 - intersection).LengthSquared())
                        intersection = s;
                }
            }

            return firstIntersection;
        }

        public override bool Collision(Vector2 p, float radius, out Vector2 correctiveVector)
        {
            // The circle test is handed off to Geometry2D with the rectangle's top-left and size,
            // and the push-out vector comes back through the out parameter.
            return Geometry2D.CircleRectangleIntersection(p, radius, TopLeft, Size, out correctiveVector);
        }

        public override bool Collision(Vector2 location, Vector2 size, out Vector2 correctiveVector)
        {
            return Geometry2D.RectangleRectangleIntersection(location, size, TopLeft, Size, out correctiveVector);
        }
    }
}
