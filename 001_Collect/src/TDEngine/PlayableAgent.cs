using System;
using System.Collections.Generic;


using Microsoft.Xna.Framework;
using Util;

namespace TDEngine
{
    /// <summary>
    /// A body that turns toward DesiredAngle at a limited rate, moves, slows by friction, and is
    /// pushed out of shapes it overlaps.
    /// </summary>
    public class PlayableAgent : DynamicBody
    {
        /// <summary>
        /// One overlapped shape and the offset that would move this body clear of it.
        /// </summary>
        public struct CollisionInfo
        {
            public PhysicalShape CollidingShape;
            public Vector2 Correction;

            public CollisionInfo(PhysicalShape shape, Vector2 collisionCorrection)
            {
                CollidingShape = shape;
                Correction = collisionCorrection;
            }
        }

        public float TurnSpeed { get; set; }
        public float MaxSpeed { get; set; }
        public float DesiredAngle { get; set; }
        public float Friction { get; set; }

        float angle,
            radius;

        public float Angle
        {
            get { return angle; }
            // Kept within -π to π, so comparisons with DesiredAngle and the difference below stay
            // in one range.
            set { angle = MathHelper.WrapAngle(value); }
        }

        List<CollisionInfo> tempColl = new List<CollisionInfo>();

        public PlayableAgent(PhysicalShape phys) : base(phys, Vector2.Zero, Vector2.Zero) {
            MaxSpeed = 200f;
            TurnSpeed = MathHelper.Pi;
            Friction = 500;
            DesiredAngle = 0;
        }

        public virtual void Update(GameTime gameTime) {
            float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // The difference is wrapped so the turn always takes the shorter way. For example,
            // turning from 3.0 to -3.0 rad goes +0.28 rad, not -6.0.
            if (DesiredAngle != Angle)
            {
                float turnThisFrame = TurnSpeed * elapsed;
                float angleDif = MathHelper.WrapAngle(DesiredAngle - Angle);

                // Snaps to the target when this frame's turn would reach or overshoot it, so the
                // angle does not oscillate around it. At π rad/s and 1/60 s a frame, the step is
                // about 0.052 rad.
                if (Math.Abs(turnThisFrame) >= Math.Abs(angleDif))
                    Angle = DesiredAngle;
                else
                    Angle += Math.Sign(angleDif) * turnThisFrame;
            }

            // apply change in position
            Move(gameTime.ElapsedGameTime);
            // Friction is applied after moving, and the speed cap after friction, so the velocity
            // is capped only after this frame's position change.
            ApplyFriction(Friction, gameTime.ElapsedGameTime);
            // limit the speed to MaxSpeed
            if (Velocity.LengthSquared() > MaxSpeed * MaxSpeed)
                 Velocity = MaxSpeed * Vector2.Normalize(Velocity);
        }
        /// <summary>
        /// Sets the angle parameter to the angle pointing toward a location
        /// </summary>
        /// <param name="location">Location to point to</param>
        public void PointToward(Vector2 location)
        {
            float srcX = location.X - this.Location.X;
            float srcY = location.Y - this.Location.Y;
            // When the target is exactly at this body's location, the direction is undefined and
            // the angle is kept as it is.
            if (srcX != 0 || srcY != 0) {
                Angle = (float)Math.Atan2(srcY, srcX);
            }
        }
        /// <summary>
        /// Moves this object by the average of the corrections needed to resolve all
        /// collisions with the given objects
        /// </summary>
        /// <param name="worldObjects">Objects to test collision with.</param>
        /// <returns>The correction that was applied.</returns>
        public virtual Vector2 PerformCollisionCorrection(IEnumerable<PhysicalShape> worldObjects) {
            GetCollisions(worldObjects, tempColl);

            Vector2 colCorrect = Vector2.Zero;
            // With no collisions, divide is infinity. The loop then does nothing and the
            // correction stays zero, so nothing is moved.
            float divide = 1f / tempColl.Count;
            // Averages the corrections rather than summing them. For example, walls pushing by
            // (4,0) and (0,4) give (2,2). This can leave some overlap, which is resolved over
            // later frames.
            for(int i = 0; i < tempColl.Count; i++)
                colCorrect += tempColl[i].Correction * divide;

            // PERFORM THE OBJECT LOCATION CORRECTION!!!!!
            Location += colCorrect;

            return colCorrect;
        }

        /// <summary>
        /// Clears and refills the caller's list, so a list passed in must not be one being read at
        /// the same time. This body reuses tempColl to avoid allocating every frame.
        /// </summary>
        public virtual void GetCollisions(IEnumerable<PhysicalShape> objects, List<CollisionInfo> collisions) {
            collisions.Clear();

            Vector2 tempCorrection;
            foreach (PhysicalShape obj in objects) {
                if (!collidesWith(obj, out tempCorrection))
                    continue;

                collisions.Add(new CollisionInfo(obj, tempCorrection));
            }
        }
        /// <summary>
        /// Tests if this object collides with another.
        /// </summary>
        /// <param name="obj">The object to test collision with.</param>
        /// <param name="correctiveVector">Output parameter indicating the magnitude of the correction needed to resolve the intersection.</param>
        /// <returns>True if this object collides with obj</returns>
        protected bool collidesWith(PhysicalShape obj, out Vector2 correctiveVector) {
            // if we are a circle, pass it to the Collision function as a circle collision
            if (Shape is CircleObject)
                return obj.Collision(Location, Shape.BoundingRadius, out correctiveVector);
            else {
                // if you are any other type of shape, then use a rectangular collision
                // this doesnt catch every object, but should work for 99% of cases
                Vector2 wh = new Vector2(Shape.BoundingRect.Width, Shape.BoundingRect.Height);
                // Location is the centre, so the rectangle's corner sits half its width and height
                // up and to the left of it.
                return obj.Collision(Location - 0.5f * wh, wh, out correctiveVector);
            }
        }
    }
}
