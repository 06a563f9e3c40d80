/*
 * The engine's base weapon model, driven by one Update call per frame with the aim and fire
 * triggers. Update eases an aim value between 0 and 1, counts down the firing cooldown and, when
 * ready and firing, calls the subclass's OnFire. CreateProjectile uses the aim value to blend the
 * spread from base to aimed accuracy and adds a random angle offset within it.
 */
using System;

using Microsoft.Xna.Framework;
using Util;

namespace TDEngine
{

    public abstract class Gun
    {
        public readonly string Name;
        public readonly TimeSpan FiringDelay;
        public readonly float Damage;
        public readonly float AccuracyMin;
        public readonly float AccuracyMax;
        public readonly float BulletSpeed;
        /// <summary>
        /// Time to go from not aiming to fully aimed. Releasing the aim trigger winds down 1.5
        /// times faster.
        /// </summary>
        public TimeSpan AimSpeed = TimeSpan.FromMilliseconds(200);

        public float MoveSpeed { get; protected set; }

        public float Aiming { get; private set; }

        public float MaxZoom { get; protected set; }

        public float ZoomAmount
        {
            get { return MathHelper.Lerp(0, MaxZoom, Aiming); }
        }

        public bool ReadyState { get; private set; }

        /// <summary>
        /// Rises from 0 just after a shot towards 1 as the cooldown runs out. It reads 0 again once
        /// the gun is ready. For example, a 400 ms delay with 100 ms left gives 0.75.
        /// </summary>
        public float FiringProgress
        {
            get
            {
                if (ReadyState)
                    return 0;
                else
                    return 1 - (float)progress.Ticks / (float)FiringDelay.Ticks;
            }
        }

        public Gun(string name, float damage, float roundsPerSecond, float baseAccuracy, float aimedAccuracy, float bulletSpeed)
        {
            this.Name = name;
            // A rate of 0 gives an endless delay instead of dividing by zero. 4 rounds per second
            // gives 250 ms.
            this.FiringDelay = roundsPerSecond == 0 ? TimeSpan.MaxValue : TimeSpan.FromSeconds(1f / roundsPerSecond);
            this.Damage = damage;
            this.AccuracyMin = baseAccuracy;
            this.AccuracyMax = aimedAccuracy;
            this.BulletSpeed = bulletSpeed;
            this.MoveSpeed = 1;
            this.ReadyState = true;
            // The default zoom, which UpgradableGun replaces with its tier's ZoomDist.
            this.MaxZoom = 242;
        }

        public virtual Projectile[] Update(GameTime gt, Vector2 location, float angle, bool triggerAim, bool triggerFire)
        {
            Projectile[] ret = null;

            if (triggerAim)
            {
                Aiming += (float)(gt.ElapsedGameTime.TotalSeconds / AimSpeed.TotalSeconds);
            }
            else
                Aiming -= ((float)(gt.ElapsedGameTime.TotalSeconds / AimSpeed.TotalSeconds)) * 1.5f;

            // Clamping after each step keeps Aiming within 0 to 1, however long a trigger is held.
            Aiming = MathHelper.Clamp(Aiming, 0, 1);

            // The cooldown is counted down before the ready check, so a gun can fire in the same
            // frame its cooldown ends.
            if (!ReadyState)
            {
                progress = progress.Subtract(gt.ElapsedGameTime);

                if (progress <= TimeSpan.Zero)
                {
                    this.ReadyState = true;
                }
            }

            if (ReadyState)
            {
                if (triggerFire)
                {
                    ret = OnFire(location, angle);
                    this.ReadyState = false;
                    // The cooldown restarts from the full delay, so any time past zero is lost.
                    this.progress = FiringDelay;
                }
            }

            return ret;
        }
        
        
       
        /// <summary>
        /// Time left until the gun is ready again. It only counts while ReadyState is false.
        /// </summary>
        TimeSpan progress;
        protected abstract Projectile[] OnFire(Vector2 location, float angle);

        protected Projectile CreateProjectile(Vector2 location, float angle)
        {
            // The spread moves from AccuracyMin when not aiming to AccuracyMax when fully aimed.
            // The offset is lerped from -spread/2 to +spread/2 by the random value.
            var accu = MathHelper.Lerp(AccuracyMin, AccuracyMax, Aiming);
            angle = MathHelper.WrapAngle(angle + MathHelper.Lerp(-accu / 2, accu / 2, Utils.RandomFloat()));

            var velocity = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * BulletSpeed;
            // Tags the projectile with this gun. Subclasses such as UpgradableGun may replace the
            // tag.
            return new Projectile(location, velocity) { Tag = this };
        }
    }
}
