using System;
using System.Linq;

using Microsoft.Xna.Framework;

namespace TDEngine
{
    /// <summary>
    /// Static helpers for 2D tests between points, segments, circles, rectangles and triangles; the
    /// corrective vectors they return are moves meant to separate the shapes.
    /// </summary>
    public static class Geometry2D
    {
        /// <summary>
        /// One shared generator, so RandomAngle calls made close together don't get the same seed,
        /// which separate new Random instances created in quick succession can do.
        /// </summary>
        public static readonly Random Rnd = new Random();

        /// <summary>
        /// Returns whether two lines intersect and, if so, the location 
        /// where they intersect.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="q1"></param>
        /// <param name="q2"></param>
        /// <param name="intersection"></param>
        /// <returns></returns>
        public static bool LinearIntersection(Vector2 p1, Vector2 p2, Vector2 q1, Vector2 q2, out Vector2 intersection)
        {
            //(from wikipedia)
            float a1 = p1.X * p2.Y - p1.Y * p2.X;
            // a1 and a2 are the 2D cross products of each segment's endpoints, used in the
            // determinant form of the line-line intersection.
            float a2 = q1.X * q2.Y - q1.Y * q2.X;
            float c1 = p1.X - p2.X;
            float c2 = q1.X - q2.X;
            float o1 = p1.Y - p2.Y;
            float o2 = q1.Y - q2.Y;
            //
            float n1 = a1 * c2 - c1 * a2;
            float n2 = a1 * o2 - o1 * a2;
            // d is zero when the lines are parallel; the divisions below then give NaN (collinear,
            // 0/0) or infinity (parallel but apart), and those cases are handled separately.
            float d = c1 * o2 - o1 * c2;
            //
            float x = n1 / d;
            float y = n2 / d;
            //
            intersection = new Vector2(x, y);
            //this calculation finds intersection for a line to line. we want line to linesegment:
            if (Single.IsNaN(x) && Single.IsNaN(y))
            {
                // Both NaN means the lines overlap. The segments touch only when the diagonal of
                // their joint bounding box is no longer than their two lengths added together.
                intersection = Vector2.Zero;
                float maxX = MathHelper.Max(MathHelper.Max(p1.X, p2.X), MathHelper.Max(q1.X, q2.X));
                float maxY = MathHelper.Max(MathHelper.Max(p1.Y, p2.Y), MathHelper.Max(q1.Y, q2.Y));
                float minX = MathHelper.Min(MathHelper.Min(p1.X, p2.X), MathHelper.Min(q1.X, q2.X));
                float minY = MathHelper.Min(MathHelper.Min(p1.Y, p2.Y), MathHelper.Min(q1.Y, q2.Y));

                float maxdist = (new Vector2(maxX, maxY) - new Vector2(minX, minY)).Length();
                return maxdist <= (p1 - p2).Length() + (q1 - q2).Length();
            }
            else if (Single.IsInfinity(x) || Single.IsInfinity(y))
            {
                // Parallel lines that are not the same line never meet.
                intersection = Vector2.Zero;
                return false;
            }
            else
            {
                // A point on both lines lies within a segment when its distance to each endpoint
                // is at most the segment length, using squares to avoid square roots. For
                // (0,0)-(2,0), the point (3,0) is 9 from p1 squared, above l1 = 4, so it is
                // rejected.
                float l1 = (p1 - p2).LengthSquared();
                float l2 = (q1 - q2).LengthSquared();
                if((intersection - p1).LengthSquared() > l1 || (intersection - p2).LengthSquared() > l1)
                    return false;
                if ((intersection - q1).LengthSquared() > l2 || (intersection - q2).LengthSquared() > l2)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Gets the vector that is perpendicular to the given line
        /// p1 -> p2
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <returns></returns>
        public static Vector2 Perpendicular(Vector2 p1, Vector2 p2)
        {
            // Rotates the direction p1->p2 by 90 degrees and keeps its length, so (1,0) becomes
            // (0,-1).
            return new Vector2(p2.Y - p1.Y, -(p2.X - p1.X));
        }

        /// <summary>
        /// Returns a line (represent as a vector) as the line
        /// going through v1 and v2, orthogonal to the current p
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public static Vector2 PointToLine(Vector2 v1, Vector2 v2, Vector2 p)
        {
            // Returns the foot of the perpendicular from p onto the segment v1-v2. If that foot
            // falls outside the segment, the result is Vector2.Zero, because LinearIntersection
            // zeroes its output when it fails.
            Vector2 perp = Perpendicular(v1, v2);
            Vector2 inter;

            if (!LinearIntersection(v1, v2, p, p + perp, out inter))
            {
                // When p is already on the line, the perpendicular test can fail, so p itself is
                // returned as its own foot.
                if (Collinear(v1, v2, p))
                    return p;
            }


            return inter;
        }

        /// <summary>
        /// Compares the three points against each other to see if any of
        /// them are on the same line.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <returns></returns>
        public static bool Collinear(Vector2 p1, Vector2 p2, Vector2 p3)
        {
            float d1, d2, d3;
            // Uses side lengths and the triangle inequality: the points are collinear when the
            // longest side is at least as long as the other two combined. Because of float
            // rounding this is an approximate test.
            d1 = (p1 - p2).Length();
            d2 = (p2 - p3).Length();
            d3 = (p1 - p3).Length();
            //if the triangle formed by the points has no area, they're both
            //at the same point
            if (d1 >= d2 + d3)
                return true;
            if (d2 >= d1 + d3)
                return true;
            if (d3 >= d1 + d2)
                return true;
            return false;
        }



        #region Rectangle-Point

        /// <summary>
        /// Returns whether the given point intersects the given rectangle.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="rect"></param>
        /// <returns></returns>
        public static bool PointRectangleIntersection(Vector2 p, Vector2 rectLocation, Vector2 rectSize)
        {
            // Edges count as inside. The rectangle runs from rectLocation to rectLocation +
            // rectSize, so the size must be non-negative.
            return rectLocation.X <= p.X && rectLocation.Y <= p.Y
                && rectLocation.X + rectSize.X >= p.X && rectLocation.Y + rectSize.Y >= p.Y;
        }

        /// <summary>
        /// Returns whether the given point intersects the given rectangle, and
        /// returns a correcting movement vector that will move the source
        /// point away.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="rect"></param>
        /// <param name="correctiveVector"></param>
        /// <returns></returns>
        public static bool PointRectangleIntersection(Vector2 p, Vector2 rectLocation, Vector2 rectSize, out Vector2 correctiveVector)
        {
            // Treats the point as a zero-size rectangle to get the shortest push-out along one
            // axis. Containment is then tested on its own, because a point lying exactly on an
            // edge gives differing signs there.
            RectangleRectangleIntersection(p, Vector2.Zero, rectLocation, rectSize, out correctiveVector);
            return PointRectangleIntersection(p, rectLocation, rectSize);
        }
        #endregion

        #region Point-Circle

        /// <summary>
        /// Returns whether the given point intersects the given circle.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="rect"></param>
        /// <returns></returns>
        public static bool PointCircleIntersection(Vector2 p, Vector2 circleCenter, float circleRadius)
        {
            // Strict test: a point exactly on the circle does not count.
            return (p - circleCenter).LengthSquared() < circleRadius * circleRadius;
            
        }

        /// <summary>
        /// Returns whether the given point intersects the given circle, and
        /// returns a correcting movement vector that will move the source
        /// point away.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="rect"></param>
        /// <param name="correctiveVector"></param>
        /// <returns></returns>
        public static bool PointCircleIntersection(Vector2 p, Vector2 circleCenter, float circleRadius, out Vector2 correctiveVector)
        {
            if (p == circleCenter)
            {
                // A point at the exact center has no direction away from the center, so it is
                // pushed along +X by the full radius.
                correctiveVector = Vector2.UnitX * circleRadius;
                return true;
            }
            correctiveVector = p - circleCenter;
            // dist is how far inside the circle the point is. Normalizing and scaling by it gives
            // the push back to the edge: for radius 5 and a point 3 away, the push is 2 units
            // outward.
            float dist = circleRadius - correctiveVector.Length();
            if (dist < 0)
                correctiveVector = Vector2.Zero;
            else
                correctiveVector.Normalize();
            correctiveVector = correctiveVector * dist;
            return dist > 0;
        }

        #endregion

        #region Circle-Line

        /// <summary>
        /// Returns whether the line between the two given points intersects the
        /// given circle, and, if so, records the location of one point of intersection.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="circleCenter"></param>
        /// <param name="circleRadius"></param>
        /// <param name="intersection"></param>
        /// <returns></returns>
        public static bool LineCircleIntersection(Vector2 p1, Vector2 p2, Vector2 circleCenter, float circleRadius, out Vector2 intersection)
        {
            if(p1 == p2)
            {
                intersection = p1;
                // A zero-length segment is treated as a single point, and the boundary counts as a
                // hit.
                return (circleCenter - p1).LengthSquared() <= circleRadius * circleRadius;
            }
            intersection = Vector2.Zero;
            // p is the point on the segment nearest the circle center, if it exists. The distance
            // from the center to p decides whether the segment reaches the circle.
            Vector2 p = PointToLine(p1, p2, circleCenter);
            float distSq = (circleCenter - p).LengthSquared();
            float rSq = circleRadius * circleRadius;
            if (rSq < distSq)
            {
                return false; //no intersection
            }
            // A tangent line touches at one point, so the check is only whether that point lies on
            // the segment.
            if (rSq == distSq)
            {
                intersection = p;
                return LinearIntersection(p1, p2, intersection, intersection, out p);
            }
            // dist is the half-chord length from Pythagoras: radius 5 with the center 3 from the
            // line gives intersections 4 units either way from p.
            float dist = (float)Math.Sqrt(rSq - distSq);
            Vector2 ixaTest = p1 - p2;
            Vector2 ixbTest = p1 - p2;
            ixaTest.Normalize();
            ixbTest.Normalize();
            ixaTest = p + ixaTest * dist;
            ixbTest = p + ixbTest * -dist;
            intersection = ixaTest;
            // The first crossing is preferred. The second is tested only when the first lies
            // outside the segment.
            if (LinearIntersection(p1, p2, ixaTest, ixaTest, out p))
            {
                return true;
            }
            else
            {
                intersection = ixbTest;
                return LinearIntersection(p1, p2, ixbTest, ixbTest, out p);
            }
        }

        #endregion

        #region Circle-Rectangle
        /// <summary>
        /// Returns whether there is intersection between the given circle and rectangle.
        /// This method is about twice as computationally intensive as the method that doesn't
        /// return the corrective vector.
        /// </summary>
        /// <param name="circleCenter"></param>
        /// <param name="circleRadius"></param>
        /// <param name="rectLocation"></param>
        /// <param name="rectSize"></param>
        /// <param name="correctiveVector"></param>
        /// <returns></returns>
        public static bool CircleRectangleIntersection(Vector2 circleCenter, float circleRadius,
            Vector2 rectLocation, Vector2 rectSize, out Vector2 correctiveVector)
        {
            correctiveVector = Vector2.Zero;


            //quick check: if the distance between the circle and the center of the 
            //rectangle is greater than the diagonal distance between the center and a
            //corner of the rectangle, plus the circle's radius, there is no intersection.
            float rectDiagonal = (rectSize.Length() / 2);
            Vector2 rectCenter = rectLocation + rectSize / 2;
            // A cheap early rejection done before the more detailed tests.
            if ((rectCenter - circleCenter).LengthSquared() > (circleRadius + rectDiagonal) * (circleRadius + rectDiagonal))
                return false;

            if (PointRectangleIntersection(circleCenter, rectLocation, rectSize, out correctiveVector))
            {
                // When the center is inside, the push-out to the nearest edge is lengthened by the
                // radius, so the whole circle clears the edge.
                if (correctiveVector.LengthSquared() > 0)
                {
                    Vector2 tmp = correctiveVector;
                    tmp.Normalize();
                    correctiveVector = correctiveVector + tmp * circleRadius;
                }
                else
                {
                    // Zero correction means the center sits exactly on an edge, so the push goes
                    // away from the rectangle's center by the radius instead.
                    correctiveVector = circleCenter - (rectLocation + rectSize / 2);
                    correctiveVector.Normalize();
                    correctiveVector = correctiveVector * circleRadius;
                }

                return true;
            }
                   
                    //second test: 
                    if ((circleCenter.X >= rectLocation.X && circleCenter.X <= rectLocation.X + rectSize.X)
                        || (circleCenter.Y >= rectLocation.Y && circleCenter.Y <= rectLocation.Y + rectSize.Y))
                    {
                        return RectangleRectangleIntersection(circleCenter - Vector2.One * circleRadius, Vector2.One * circleRadius * 2,
                            rectLocation, rectSize, out correctiveVector);
                    }
                        //third test
                    else
                    {
                        // Otherwise the center is diagonally beyond a corner, and only the nearest
                        // corner can touch the circle.
                        Vector2 closestTestPoint = Vector2.Zero;
                        float closestDist = float.MaxValue;
                        Vector2[] corners = new Vector2[] { rectLocation, rectLocation + Vector2.UnitX * rectSize.X, 
                                                                rectLocation + Vector2.UnitY * rectSize.Y, rectLocation + rectSize};
                        foreach (Vector2 v in corners)
                        {
                            if ((v - circleCenter).LengthSquared() < closestDist)
                            {
                                closestTestPoint = v;
                                closestDist = (v - circleCenter).LengthSquared();
                            }
                        }
                        bool res = PointCircleIntersection(closestTestPoint, circleCenter, circleRadius, out correctiveVector);
                        // The point-circle push moves the corner away from the circle. Negating it
                        // moves the circle away from the corner.
                        correctiveVector = -correctiveVector;
                        return res;       
                    }
        }
        #endregion

        #region Rectangle-Rectangle

        public static bool RectangleRectangleIntersection(Vector2 r1Loc, Vector2 r1Size,
            Vector2 r2Loc, Vector2 r2Size, out Vector2 correctiveVector)
        {
            correctiveVector = Vector2.Zero;
            // These are the signed gaps between opposite edges on each axis. The rectangles
            // overlap on an axis only when the two gaps have opposite signs, so equal signs,
            // including zero gaps where edges only touch, mean no overlap.
            float x1Dist = r2Loc.X - (r1Loc.X + r1Size.X);
            float x2Dist = r2Loc.X + r2Size.X - r1Loc.X;
            float y1Dist = r2Loc.Y - (r1Loc.Y + r1Size.Y);
            float y2Dist = r2Loc.Y + r2Size.Y - r1Loc.Y;
            if (Math.Sign(x1Dist) == Math.Sign(x2Dist) || Math.Sign(y1Dist) == Math.Sign(y2Dist))
                return false;
            
            
            // On each axis, the smaller push takes the rectangle out of the overlap.
            Vector2 move = new Vector2(Math.Abs(x1Dist) > Math.Abs(x2Dist) ? x2Dist : x1Dist,
                                        Math.Abs(y1Dist) > Math.Abs(y2Dist) ? y2Dist : y1Dist);
            
            //if equal, return both
            if (Math.Abs(move.X) == Math.Abs(move.Y))
                correctiveVector = move;
            //otherwise, return whicheve one is smaller
            else if(Math.Abs(move.X) > Math.Abs(move.Y))
            {
                correctiveVector = Vector2.UnitY * move.Y;
            }
            else
            {
                correctiveVector = Vector2.UnitX * move.X;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Returns the area of the triangle defined by the three
        /// points.
        /// </summary>
        /// <param name="t1"></param>
        /// <param name="t2"></param>
        /// <param name="t3"></param>
        /// <returns></returns>
        public static float AreaOfTriangle(Vector2 p1, Vector2 p2, Vector2 p3)
        {
            // Compares slopes to reject collinear points. With vertical segments the slopes become
            // infinity or NaN, so some degenerate inputs are not caught by this check.
            if ((p1 == p2 && p2 == p3) || ((p2.Y - p1.Y) / (p2.X - p1.X) == (p3.Y - p2.Y) / (p3.X - p2.X)))
                throw new ArgumentException("The given points do not define a triangle.");

            Vector2 line = PointToLine(p1, p2, p3);
            // Half of the base p1-p2 times the height, where the height is p3's distance to the
            // base line.
            return 0.5f * (p1 - p2).Length() * (p3 - line).Length();
        }

        /// <summary>
        /// Returns whether the given point is inside the triangle
        /// defined by the three points.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public static bool PointTriangleIntersection(Vector2 a, Vector2 b, Vector2 c, Vector2 p)
        {
            Vector2[] verts = new Vector2[] { a, b, c };
            Vector2 inter;
            for (int i = 0; i < 3; i++)
            {
                // Draws a segment from each vertex to p. If it crosses the opposite edge, p is on
                // the far side of that edge and so outside the triangle.
                if (LinearIntersection(verts[i], verts[(i + 1) % 3], verts[(i + 2) % 3], p,
                    out inter))
                {
                    return false; //outside triangle
                }
            }
            return true;
        }

        /// <summary>
        /// Returns whether the given point is inside the triangle
        /// defined by the three points. Also returns a vector corrective
        /// towards one of the lines defining the triangle if they are
        /// outside the triangle.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        /// <param name="p"></param>
        /// <param name="correctiveVector"></param>
        /// <returns></returns>
        public static bool PointTriangleIntersection(Vector2 a, Vector2 b, Vector2 c, Vector2 p, out Vector2 correctiveVector)
        {
            // Each candidate is the offset from p to its foot on one edge. The shortest one is
            // returned, and the containment result comes from the test without a corrective
            // vector.
            Vector2 aline = PointToLine(a, b, p) - p;
            Vector2 bline = PointToLine(a, c, p) - p;
            Vector2 cline = PointToLine(b, c, p) - p;
            correctiveVector = aline.LengthSquared() < bline.LengthSquared() ? aline : bline;
            correctiveVector = correctiveVector.LengthSquared() < cline.LengthSquared() ? correctiveVector : cline;
            return PointTriangleIntersection(a, b, c, p);
        }
        #region Random Angle
        /// <summary>
        ///Returns an angle between the negative and positive second parameterwithin for a random direction.
        /// </summary>
        /// <param name="theta"></param>
        /// <param name="d"></param>
        /// <returns></returns>
        public static float RandomAngle(float theta)
        {
            // Uniform in [-theta, theta], which spreads a direction randomly within a cone of
            // half-angle theta.
            return MathHelper.Lerp(-theta, theta, (float)Rnd.NextDouble());
        }
        #endregion

    }
}
