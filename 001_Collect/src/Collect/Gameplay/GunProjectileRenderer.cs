/*
 * Draws the projectiles of the Collect game: plain bullets and rocket-blast fragments, told apart
 * by the IsRocketBlast flag on each projectile's ProjTag. It fills in the texture, scale and
 * colour hooks that the base renderer calls once per projectile on camera. Each hook casts the
 * projectile's Tag to ProjTag, so it relies on every projectile it draws carrying one, as
 * UpgradableGun.CreateShot and GunData.CreateRocketExplosion set.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using TDEngine;
using Util;

namespace Collect.Gameplay
{
    class GunProjectileRenderer : ProjectileRenderer
    {
        readonly Game Game;
        readonly Texture2D BulletTex;
        readonly Texture2D ExplosionTex;
        
        public GunProjectileRenderer(Game g, ProjectileManager pmgr) : base(pmgr)
        {
            Game = g;
            // Both textures are loaded once here and shared by all projectiles this renderer
            // draws.
            BulletTex = g.Content.Load<Texture2D>("sprites/bullet");
            ExplosionTex = g.Content.Load<Texture2D>("sprites/explosion-fire");
        }
        
        protected override Texture2D GetTexFor(ref Projectile p)
        {
            var projTag = p.Tag as ProjTag;
            return projTag.IsRocketBlast ? ExplosionTex : BulletTex;
        }
        
        protected override float GetScaleFor(ref Projectile p)
        {
            var projTag = p.Tag as ProjTag;
            if (projTag.IsRocketBlast) {
                // The lifetime left is clamped to 0..1 and squared, so the blast scale runs from 2
                // down to 1 only over the last unit of DistanceToLive.
                var remaining = p.DistanceToLive - 0;
                if (remaining > 1)
                    remaining = 1;
                else if (remaining < 0)
                    remaining = 0;
                
                // Example: DistanceToLive 0.5 gives 0.25 + 1 = 1.25, and any value of 1 or more
                // gives 2.
                return 1 * (remaining * remaining) + 1;
            }
            
            // Ordinary bullets keep a fixed 0.75 scale.
            return 0.75f;
        }
        
        protected override Color GetColorFor(ref Projectile p)
        {
            var projTag = p.Tag as ProjTag;
            // Blast fragments fade out over their last 25 units of life (12.5 left gives half
            // opacity). Bullets take the colour of the player who fired them.
            return projTag.IsRocketBlast
                ? Color.White * Math.Min(1f, p.DistanceToLive / 25f)
                : projTag.Player.PlayerColor;
        }
    }
}
