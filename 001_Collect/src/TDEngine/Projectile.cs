/*
 * A value-type projectile that travels in a straight line for a limited distance. Move returns a
 * moved copy and leaves the original unchanged. It clamps the final step so the projectile stops
 * exactly where DistanceToLive runs out, then recomputes the grid cell holding the new position.
 * Equality compares position, velocity and the Tag reference.
 */
using Microsoft.Xna.Framework;

namespace TDEngine {
    public struct Projectile {
        public readonly Vector2 Velocity;
        public Vector2 Position;
        public Point GridCell;
        public float Angle;
        public float DistanceToLive;
        private float Speed;
        public object Tag;

        public Projectile( Vector2 position, Vector2 velocity ) {
            // Assigning a new default value zeroes every field first. DistanceToLive therefore
            // starts at 0, at which Move leaves Position unchanged.
            this = new Projectile();
            this.Position = position;
            this.Velocity = velocity;
			this.Speed = velocity.Length();
        }

        public Projectile Move( float secs, float cellSizeX, float cellSizeY ) {
            var p = this;
			var speed = this.Speed;
			// With speed 10, secs 0.5 and DistanceToLive 3, the full step of 5 is too long. The
			// projectile moves 3 along its unit direction and DistanceToLive becomes 0.
			if( speed * secs >= p.DistanceToLive ) {
				var dir = this.Velocity;
				dir *= ( 1 / speed );
				p.Position += dir * p.DistanceToLive;
				p.DistanceToLive = 0;
			} else {
				p.Position += this.Velocity * secs;
				p.DistanceToLive -= speed * secs;
			}
			// The cell comes from truncating the position. (130, 70) with 50-unit cells gives cell
			// (2, 1).
			p.GridCell = new Point( ( int )( p.Position.X / cellSizeX ), ( int )( p.Position.Y / cellSizeY ) );
			return p;
        }

        public static bool operator ==( Projectile lhs, Projectile rhs ) {
            // Tag is an object, so == compares references rather than contents.
            return ( lhs.Position == rhs.Position && lhs.Velocity == rhs.Velocity && lhs.Tag == rhs.Tag );
        }
        public static bool operator !=( Projectile lhs, Projectile rhs ) {
            return !( lhs == rhs );
        }
        public override bool Equals( object obj ) {
			var rhs = ( Projectile )obj;
			return ( this == rhs );
        }
        public override int GetHashCode() {
            return base.GetHashCode();
        }
    }
}
