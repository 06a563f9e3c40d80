/*
 * Plays the "Blood" sheet's "main" animation at a location. Restart replays it at a new spot, and
 * IsDone becomes true once the animation ends and clears AnimationId.
 */
using Microsoft.Xna.Framework;

namespace Sprites {
	class BloodSprite : ActiveSprite {

		public BloodSprite( Vector2 location ) : base( Sprite.Create( "Blood" ), location ) {
			SetAnimation( "main" );
		}

		public void Restart( Vector2 location ) {
			this.Location = location;
			this.SetAnimation( "main", true );
		}

		public bool IsDone { get { return this.AnimationId == null; } }
	}
}
