/*
 * A sprite that carries its own world location, rotation, scale and alpha, so a camera can draw it
 * without outside placement data. VisibleBounds builds a rectangle centred on Location from the
 * current frame's size times FrameScale and Scale. Draw maps that rectangle to screen space and
 * passes it to the base Sprite drawing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TDEngine;

namespace Sprites {
    class ActiveSprite : Sprite, ICameraDrawable {
        private static int Tag = 0;
        /// <summary>
        /// Each instance takes the next value of the shared static counter when it is constructed.
        /// </summary>
        private readonly int tagId = Tag++;
        public Vector2 Location;
        public float Rotation;
        public Vector2 Scale = Vector2.One;
        public float Alpha = 1;

        public ActiveSprite( Sprite s, Vector2 location ) : base( s.Id, s.SheetSourceFile, s.Animations.Values ) {
            this.Location = location;
        }

        public Rectangle VisibleBounds {
            get {
                // The rectangle is empty when no animation is playing or the frame index is out of
                // range.
                if( this.AnimationId == null || AnimationFrame < 0 || AnimationFrame >= Animations[AnimationId].Frames.Length ) {
					return Rectangle.Empty;
				}
				var frame = Animations[AnimationId].Frames[AnimationFrame];
                var dim = new Vector2( frame.SourceFrame.Width, frame.SourceFrame.Height ) * FrameScale * Scale;

                return new Rectangle( ( int )( Location.X - dim.X / 2 ), ( int )( Location.Y - dim.Y / 2 ), ( int )dim.X, ( int )dim.Y );
            }
        }
        public void Draw( GameTime gt, CameraRenderInfo camInfo ) {
            // Culling tests only the centre point, so a sprite whose centre is off camera is not
            // drawn even when its edges would show.
            if( !camInfo.IsOnCamera( this.Location ) ) {
                return;
            }
            var bounds = camInfo.TransformWorldRect( VisibleBounds );
            Draw( camInfo.SpriteBatch, bounds, Alpha, Rotation );
        }
    }
}
