/*
 * A circle shape for the engine's collision system that validates its radius and answers point,
 * segment, circle and rectangle tests against its center.
 */
using System;
using Microsoft.Xna.Framework;

namespace TDEngine
{
	public class CircleObject : PhysicalShape
	{
		private float radius;

		public float Radius
		{
			get
			{
				return radius;
			}
			set
			{
				// A negative radius throws; zero is accepted and gives a shape that matches only
				// points exactly at its center.
				if (value < 0)
					throw new ArgumentOutOfRangeException("Radius cannot be less than zero: " + value);
				else if (value == float.NaN || value == float.PositiveInfinity)
					throw new ArgumentException("Radius is not a real number.", "Radius");
				
				radius = value;
			}
		}

		public CircleObject(Vector2 center, float radius)
			:base(center)
		{
			// Goes through the property so the constructor gets the same validation.
			Radius = radius;
		}

		public override Rectangle BoundingRect
		{
			get 
			{
				// Truncated to integers, so fractional centers or radii can shrink the box by up
				// to a pixel.
				return new Rectangle((int)(Center.X - radius), (int)(Center.Y - radius), (int)(2 * radius), (int)(2 * radius));
			}
		}

		public override float BoundingRadius
		{
			get
			{
				return Radius;
			}
		}

		public override bool Intersects(Vector2 p)
		{
			// Points on the boundary count as inside.
			return (Center - p).Length() <= radius;
		}

		public override bool Collision(Vector2 p, float radius, out Vector2 correctiveVector)
		{
			// The parameter radius shadows the field here: Radius is this circle and radius is the
			// other one.
			float combinedRadius = Radius + radius, distance;
			Vector2 direction = p - Center;

			// Coincident centers have no direction, so the push defaults to +X with the full
			// combined radius.
			if (direction == Vector2.Zero)
			{
				correctiveVector = Vector2.UnitX * combinedRadius;
				return true;
			}

			distance = direction.Length();
			direction.Normalize();
			// Points from this center toward p with length combined - distance. With radius 10,
			// other radius 5 and p 12 away along X, the result is (3, 0) and true; at 20 away it
			// is (-5, 0) and false, so the vector is filled even without a hit.
			correctiveVector = direction * (combinedRadius - distance);
			return distance <= combinedRadius;
		}

		public override bool Collision(Vector2 location, Vector2 size, out Vector2 correctiveVector)
		{
			bool result = Geometry2D.CircleRectangleIntersection(this.Center, this.Radius, location, size, out correctiveVector);
			correctiveVector = -correctiveVector;
			return result;
		}

		public override bool Intersects(Vector2 p1, Vector2 p2, out Vector2 intersection)
		{
			return Geometry2D.LineCircleIntersection(p1, p2, Center, Radius, out intersection);
		}

	}
}
