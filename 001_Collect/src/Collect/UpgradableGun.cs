/*
 * Builds a concrete gun from a GunStats tier and gear multipliers. It tags every projectile with
 * its owner and itself, and hands firing to a delegate chosen by GunData.CreateGun. A sniper also
 * holds a burst array of countdowns that GunData's rifle fire function arms. Update then counts
 * the slots down one at a time and fires one extra shot as each reaches zero, on top of the base
 * trigger logic.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using Util;

namespace Collect
{
    using TDEngine;
    using Gameplay;
    
    class UpgradableGun : Gun
    {
        public readonly GunStats GData;
        public readonly Player Player;
        readonly Func<UpgradableGun, Vector2, float, Projectile[]> OnFireFunc;
        /// <summary>
        /// Only set for the sniper, with one slot more than its upgrade level, so the number of
        /// follow-up shots rises with level.
        /// </summary>
        internal readonly TimeSpan[] SniperBurst;
        
        public UpgradableGun(Player p, GunStats gunData, Func<UpgradableGun, Vector2, float, Projectile[]> onFireFunction,
                             float powMult, float rpsMult, float accMult, float zaccMult, float zoomMult, float speedMult)
            : base(GunData.GunNames[gunData.WeaponIndex],
                   gunData.Power * powMult,
                   gunData.ShotsPerSec * rpsMult,
                   gunData.Accuracy * accMult,
                   gunData.Accuracy * (accMult * zaccMult * 0.6f), // 0.6f to make pressing the aim trigger feel like a real benefit
                   gunData.Velocity)
        {
            this.GData = gunData;
            this.MaxZoom = gunData.ZoomDist * zoomMult;
            // The tier's slowdown factor, scaled by gear, becomes the gun's movement speed
            // multiplier.
            this.MoveSpeed = gunData.SlowdownFactor * speedMult;
            this.OnFireFunc = onFireFunction;
            this.Player = p;
            
            if (gunData.WeaponIndex == GunStats.INDEX_SNIPER)
                SniperBurst = new TimeSpan[gunData.UpgradeLevel+1];
        }
        
        public int WeaponIndex { get { return GData.WeaponIndex; } }
        
        public Projectile CreateShot(Vector2 location, float angle)
        {
            var ret = CreateProjectile(location, angle);
            // Replaces the Tag set by the base gun with a ProjTag, which the hit and render code
            // cast to.
            ret.Tag = new ProjTag(Player, this);
            return ret;
        }
        
        protected override Projectile[] OnFire(Vector2 location, float angle)
        {
            return OnFireFunc(this, location, angle);
        }
        
        public override Projectile[] Update(GameTime gt, Vector2 location, float angle, bool triggerAim, bool triggerFire)
        {
            Projectile[] shots = null;
            var ret = base.Update(gt, location, angle, triggerAim, triggerFire);
            if (SniperBurst != null) {
                var slot = 0;
                // Finds the first slot still above zero. Only that slot counts down this frame, so
                // the slots run one after another.
                for (; slot < SniperBurst.Length && SniperBurst[slot] <= TimeSpan.Zero; ++slot) ;
                if (slot < SniperBurst.Length) {
                    var cur = SniperBurst[slot];
                    // Time left over past zero is not carried into the next slot.
                    cur = cur.Subtract(gt.ElapsedGameTime);
                    SniperBurst[slot] = cur;
                    if (cur <= TimeSpan.Zero)
                        shots = new[] { CreateShot(location, angle) };
                }
            }
            
            // A burst shot this frame replaces the base update's result.
            return shots ?? ret;
        }
    }
}
