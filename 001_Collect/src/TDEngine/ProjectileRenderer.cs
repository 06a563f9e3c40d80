/*
 * Base renderer that walks every projectile in a ProjectileManager each frame and draws those
 * whose position is on camera. Each one gets a tail line behind it and a sprite on top. Subclasses
 * decide the texture, scale and colour per projectile through three hooks, called in that order.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TDEngine
{
    internal abstract class ProjectileRenderer : ICameraDrawable
    {
        readonly ProjectileManager PMgr;
        
        public ProjectileRenderer(ProjectileManager pmgr)
        {
            this.PMgr = pmgr;
        }
        
        protected float TrailDrawVelocity = 600;
        
        public Rectangle VisibleBounds
        {
            // Reports Utils.MaxRectangle rather than the projectiles' bounds, since culling
            // happens per projectile in Draw.
            get { return Util.Utils.MaxRectangle; }
        }
        
        protected abstract Texture2D GetTexFor(ref Projectile p);
        protected abstract float GetScaleFor(ref Projectile p);
        protected abstract Color GetColorFor(ref Projectile p);
        
        public void Draw(GameTime gt, CameraRenderInfo info)
        {
            for (int i = 0; i < PMgr.Projectiles.Count; ++i) {
                var p = PMgr.Projectiles[i];
                // Only the position is tested, so a large sprite just off screen is skipped.
                if (!info.IsOnCamera(p.Position))
                    continue;
                
                var tex = GetTexFor(ref p);
                var scale = GetScaleFor(ref p);
                var color = GetColorFor(ref p);
                var loc = info.TransformWorldLocation(p.Position);
                // The tail runs back one fortieth of a second along the velocity; at 800 units per
                // second it is 20 world units long.
                var tailLoc = info.TransformWorldLocation(p.Position - p.Velocity * (1/40f));
                
                // The tail is drawn before the sprite, so the sprite sits over the tail's head.
                Util.Utils.DrawLine(info.SpriteBatch, loc, tailLoc, 0.8f, color);
                info.SpriteBatch.Draw(
                    tex,
                    loc,
                    null,
                    color,
                    p.Angle, Util.Utils.GetCenter(tex),
                    info.AspectRatio * scale,
                    SpriteEffects.None,
                    0);
            }
        }
    }
}
