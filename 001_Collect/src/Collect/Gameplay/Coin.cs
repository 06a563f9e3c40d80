/*
 * A coin sprite fixed at a world location. It copies the "Coin" template's sheet and animations
 * and starts on "Spin". It offers a square hit box centred on that location and an Active flag
 * that is cleared once the coin is collected.
 */
using Microsoft.Xna.Framework;
using Sprites;

namespace Collect.Gameplay {
    class Coin : Sprite {
        public static readonly Sprite
            Template = Sprite.Create( "Coin" );

        public readonly Vector2 Location;
        /// <summary>
        /// Set to false if the coin has been collected.
        /// </summary>
        public bool Active { get; private set; }

        public static readonly float
            CoinHitSize = 28f;

        public Rectangle HitBox {
            // The box is centred on Location: a coin at (100, 60) gives the rectangle (86, 46, 28,
            // 28).
            get { return new Rectangle( ( int )( Location.X - CoinHitSize / 2 ), ( int )( Location.Y - CoinHitSize / 2 ), ( int )CoinHitSize, ( int )CoinHitSize ); }
        }

        public Coin( Vector2 worldLocation ) : base( Template.Id, Template.SheetSourceFile, Template.Animations.Values ) {
            this.Location = worldLocation;
            this.SetAnimation( "Spin" );
            this.Active = true;
        }

        public void SetInactive() {
            this.Active = false;
        }
    }
}
