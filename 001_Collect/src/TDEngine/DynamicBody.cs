using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace TDEngine
{
	public class DynamicBody
	{
		public PhysicalShape Shape;
		public Vector2 Velocity, Acceleration;

		public Vector2 Location
		{
			get { return Shape.Center; }
			set { Shape.Center = value; }
		}

		public DynamicBody(PhysicalShape shape)
			: this(shape, Vector2.Zero, Vector2.Zero)
		{ }

		public DynamicBody(PhysicalShape shape, Vector2 initVelocity, Vector2 acceleration)
		{
			Shape = shape;
			Velocity = initVelocity;
			Acceleration = acceleration;
		}

		/// <summary>
		/// Effectively just moves us
		/// </summary>
		public void Move(TimeSpan deltaTime)
		{
			if (Velocity == Vector2.Zero && Acceleration == Vector2.Zero) return;
			float dt = (float)deltaTime.TotalSeconds;
			// Velocity is updated before position, so this frame's acceleration already affects
			// this frame's movement.
			Velocity += Acceleration * dt;
			Location += Velocity * dt;
		}

		/// <summary>
		/// Simulates the effect of friction on an object
		/// </summary>
		/// <param name="frictionalCoefficient">Should be between 0 and some postive number, but not necessarily just 0-1</param>
		public void ApplyFriction(float frictionalCoefficient, TimeSpan deltaTime)
		{
			// This also keeps the division by speed below from dividing by zero.
			if (Velocity.LengthSquared() == 0) return;
			float speed = Velocity.Length();
			float dt = (float)deltaTime.TotalSeconds;
			Vector2 force = -Velocity;
			force *= 1 / speed; // force is now normalized, but still as a vector
			// Capping the step at the current speed makes friction stop the body without reversing
			// it. For example, with speed 2, coefficient 10 and dt 0.5 the step of 5 is capped to
			// 2, and velocity becomes zero.
			force *= MathHelper.Min(frictionalCoefficient * dt, speed);
			Velocity += force;
		}
	}
}
