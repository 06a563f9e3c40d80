/*
 * Holds the static weapon tables and the logic that turns them into guns: names, upgrade prices
 * and per-level stats for five guns. CreateGun picks the stat tier from the user's saved level,
 * applies gear multipliers and binds a fire function. The fire functions return shared static
 * arrays of projectiles. The static constructor fills the min/max table that NormalizeGunStat uses
 * for stat bars, and the unit ring that rocket explosions spread their fragments over.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using TDEngine;
using Collect.Gameplay;
using Sprites;
using Util;

namespace Collect
{
    /// <summary>
    /// Weapon slots in GunData.GunNames order; UpgradableGunCount sizes User's per-gun arrays.
    /// </summary>
    enum PlayerGuns { Pistol, Automatic, Shotgun, Sniper, Rocket, UpgradableGunCount }

    static class GunData
    {
        /// <summary>
        /// Matches the row count of GunNames, GunLevelPrices and Stats, and the loop bound in the
        /// static constructor.
        /// </summary>
        public const int GunCount = 5;
        public const int GunLevels = 5;
        
        public static readonly Sprite GunSprite = Sprite.Create("Guns");
        public static string[] GunNames = new[]
        {
            "Pistol",
            "Automatic",
            "Shotgun",
            "Sniper",
            "Rocket",
        };
        /// <summary>
        /// One row per gun in GunNames order, each with four prices.
        /// </summary>
        public static uint[][] GunLevelPrices = new[]
        {
            new uint[] { 1, 10, 20, 35, },
            new uint[] { 7, 15, 30, 60, },
            new uint[] { 12, 20, 40, 80, },
            new uint[] { 14, 20, 50, 100, },
            new uint[] { 16, 25, 60, 150 },
        };
        /// <summary>
        /// Five guns with four tiers each. The first argument of each entry matches its row and the
        /// second its tier position.
        /// </summary>
        public static GunStats[][] Stats = new[]
        {
            // standard
            new[] {
                new GunStats(0, 0, 1.2f, 1.5f, 0.1f, 800, 175, 0.9f),
                new GunStats(0, 1, 2.5f, 2.5f-0.4f, 0.1f-0.035f, 800+100, 320, 0.9f+0.01f),
                new GunStats(0, 2, 2.5f+3, 2.8f, 0.035f, 800+200, 475, 0.9f+0.03f),
                new GunStats(0, 3, 10.0f, 3.5f, 0.035f-0.02f, 800+300, 625, 0.9f+0.08f),
            },
            
            // assault
            new[] {
                new GunStats(1, 0, 0.6f, 6f, 0.2f, 700, 150, 0.85f), 
                new GunStats(1, 1, 1.2f, 8.5f, 0.175f, 700+50, 250, 0.85f+0.03f),  
                new GunStats(1, 2, 2.2f, 11.5f, 0.15f, 700+100, 400, 0.85f+0.06f),  
                new GunStats(1, 3, 4f, 15f, 0.12f, 700+150, 650, 0.85f+0.09f), 
            },
            
            // shotgun
            new[] {
                new GunStats(2, 0, 1f, 1.1f, 0.3f, 800, 120, 0.8f), 
                new GunStats(2, 1, 2.2f, 1.5f, 0.25f, 800+50, 200, 0.8f+0.02f),     
                new GunStats(2, 2, 4.4f, 1.8f, 0.225f, 800+100, 300, 0.8f+0.04f),  
                new GunStats(2, 3, 7.5f, 2.04f, 0.21f, 800+200, 400, 0.8f+0.12f),    
            },
            
            // sniper
            new[] {
                new GunStats(3, 0, 5f, 1f, 0.042f, 1000, 400, 0.8f), 
                new GunStats(3, 1, 7.5f, 1.1f, 0.012f, 1000+100, 550, 0.8f+0.02f), 
                new GunStats(3, 2, 9.2f, 1.2f, 0.004f, 1000+200, 750, 0.8f+0.05f),  
                new GunStats(3, 3, 11.10f, 1.3f, 0f, 1000+300, 1000, 0.8f+0.13f),  
            },
            
            // rocket
            new[] {
                new GunStats(4, 0, 1.4f, 1f, 0.144f, 600, 200, 0.75f),  
                new GunStats(4, 1, 2.7f, 1.5f, 0.099f, 600+200, 250, 0.75f+0.05f), 
                new GunStats(4, 2, 3.9f, 2f, 0.033f, 600+300, 300, 0.75f+0.09f),  
                new GunStats(4, 3, 5f, 2.5f, 0.011f, 600+390, 350, 0.75f+0.11f)
            },
        };
        
        /// <summary>
        /// Keyed by stat index 0 to 4 and filled in the static constructor. Each entry is the
        /// scaled minimum and the maximum.
        /// </summary>
        static readonly Dictionary<int, float[]> StatMinMaxCache = new Dictionary<int, float[]>();
        
        public static UpgradableGun CreateGun(Player p, int weaponIndex, User udata)
        {
            // The sniper gets the burst-arming rifle shot and the shotgun gets the pellet spread.
            // Every other gun, the rocket included, fires one projectile.
            var onFire = weaponIndex == GunStats.INDEX_SNIPER
                   ? (Func<UpgradableGun, Vector2, float, Projectile[]>)fireRifle
                 : weaponIndex == GunStats.INDEX_SHOTGUN
                   ? (Func<UpgradableGun, Vector2, float, Projectile[]>)fireShotgun
                   : (Func<UpgradableGun, Vector2, float, Projectile[]>)fireStandardShot;
            
            float damageMult = 1;
            float rpsMult = 1;
            float accMult = 1;
            float baseAccMult = 1;
            float slowMult = 1;
            float zoomMult = 1;
            
            int gunLevel = 0;
            
            // With no user data every multiplier stays 1 and the level stays 0, giving the tier-0
            // stats.
            if (udata != null) {
                // Each item of gear owned raises its own multiplier. Accuracy values are spread,
                // so the two accuracy multipliers below 1 tighten the cone.
                gunLevel = udata.GunLevels[weaponIndex];
                
                if (udata.HasGear(GearItems.Accuracy))
                    accMult = 0.8f; 
                
                if (udata.HasGear(GearItems.Adderall))
                    baseAccMult = 0.75f;
                
                if (udata.HasGear(GearItems.IncDamage))
                    damageMult = 1.42f;
                    
                if (udata.HasGear(GearItems.MoreShotsPerSec))
                    rpsMult = 1.3f;
                    
                if (udata.HasGear(GearItems.RunFaster))
                    slowMult = 1.2f;
                
                if (udata.HasGear(GearItems.ZoomFarther))
                    zoomMult = 1.14f;
            }
                        
            return new UpgradableGun(
                p,
                Stats[weaponIndex][Math.Max(0, gunLevel-1)],
                onFire,
                damageMult, rpsMult, accMult, baseAccMult,
                zoomMult,
                slowMult
            );
        }
        
        public static void DrawGun(SpriteBatch sb, int gunId, Vector2 location, float alpha, Vector2 scale)
        {
            // The animation name is the gun's entry in GunNames, so gunId follows that order.
            GunSprite.SetAnimation(GunNames[gunId]);
            GunSprite.Draw(sb, location, alpha, 0, scale);
        }
        
        public static float NormalizeGunStat(int statIndex, float val)
        {
            // Slowdown skips the cache and maps 0.5 to 0 and 1.0 to 1; for example 0.75 gives 0.5.
            if (statIndex == GunStats.INDEX_SLOWDOWN) {
                return (val - 0.5f) * 2;
            } else {
                // Throws for an index not in the cache. Entry 1 holds 1 - Accuracy, so values for
                // that stat must be passed in the same inverted form.
                var mm = StatMinMaxCache[statIndex];
                return (val - mm[0]) / (mm[1] - mm[0]);
            }
        }
        
        /// <summary>
        /// Reused by every single-shot fire, so each call overwrites the array handed out by the
        /// last one. Callers must use it before the next shot.
        /// </summary>
        static readonly Projectile[] TmpSingle = new Projectile[1];
        static Projectile[] fireStandardShot(UpgradableGun gun, Vector2 loc, float ang)
        {
            TmpSingle[0] = gun.CreateShot(loc, ang);
            return TmpSingle;
        }
        
        static readonly Projectile[] TmpShot7 = new Projectile[7];
        static readonly Projectile[] TmpShot10 = new Projectile[10];
        static Projectile[] fireShotgun(UpgradableGun shotty, Vector2 loc, float ang)
        {
            var ret = TmpShot7;
            // Seven pellets, each from its own CreateShot call, so each gets its own random
            // spread.
            for (int i = 0; i < ret.Length; ++i)
                ret[i] = shotty.CreateShot(loc, ang);
            
            return ret;
        }
        
        static Projectile[] fireRifle(UpgradableGun sniper, Vector2 loc, float ang)
        {
            
            if (sniper.SniperBurst != null) {
                // The burst delay per slot shrinks with level: level 0 gives 5 × 15 = 75 ms and
                // level 3 gives 2 × 18 = 36 ms. Re-arming overwrites any slots still counting
                // down.
                var durationBetween = TimeSpan.FromMilliseconds((5 - sniper.GData.UpgradeLevel) * (15 + sniper.GData.UpgradeLevel));
                for (int i = 0; i < sniper.SniperBurst.Length; ++i)
                    sniper.SniperBurst[i] = durationBetween;
            }
            
            // The first rifle shot leaves right away; UpgradableGun.Update fires the armed
            // follow-ups.
            return fireStandardShot(sniper, loc, ang);
        }
        
        /// <summary>
        /// Both arrays are sized by the const, which is set before any static field initializer
        /// runs.
        /// </summary>
        static readonly Vector2[] RingPoints = new Vector2[RocketBlastParticles];
        static readonly Projectile[] BlastTmp = new Projectile[RocketBlastParticles];
        internal static void CreateRocketExplosion(ProjectileManager pjm, ProjTag sourceTag, Vector2 hitLoc)
        {
            var gun = sourceTag.Gun;
            const float vel = 300;
            const int dist = 80;
            
            // Blast fragment lifetime grows with level: level 0 gives 100, level 2 gives 140 and
            // level 4 gives 180.
            float blastLen = MathHelper.Lerp(100, 180, gun.GData.UpgradeLevel / 4f);
            var gcs = pjm.GridCellSize;
            for (int i = 0; i < RocketBlastParticles; ++i) {
                var rnd = Utils.RandomFloat();
                // Speed is 300 plus up to 80 times the random value.
                var speed = Utils.RandomFloat() * dist + vel;
                // The direction is a point on the chord between two neighbouring ring points, so
                // fragment i heads into the i-th of 19 arcs. Near the middle of the chord the
                // vector is slightly shorter than 1, which lowers the speed a little.
                var velocity = speed * Vector2.Lerp(RingPoints[i], RingPoints[(i+1)%RocketBlastParticles], rnd);
                BlastTmp[i] = new Projectile(hitLoc, velocity) {
                    Tag = new ProjTag(sourceTag.Player, gun) { IsRocketBlast = true }
                };
                BlastTmp[i].DistanceToLive = blastLen;
                // Each fragment is advanced one 1/30 s step before being added, so it starts a
                // little away from the hit point. Move returns the moved projectile, which is
                // stored back.
                BlastTmp[i] = BlastTmp[i].Move(1f / 30f, gcs.X, gcs.Y);
                
                pjm.Add(ref BlastTmp[i]);
            }
            
            Sounds.Play(SoundEffects.RocketExplode);
        }
        
        public const int RocketBlastParticles = 19;
        
        /// <summary>
        /// Static field initializers (Stats, the cache and the ring arrays) run before this body,
        /// so the tables are ready to scan here.
        /// </summary>
        static GunData()
        {
            // initialize gun min/max stat caches
            
            // start initally, evaluate min/max as we fill each
            float[] statMins = new float[5];
            // The maxima start at 0 (the float default), while the minima start at float.MaxValue,
            // so the first value seen replaces each minimum.
            float[] statMaxs = new float[statMins.Length];
            for (int i = 0; i < statMins.Length; ++i)
                statMins[i] = float.MaxValue;
            
            // for each kind of gun
            for (int gunIndex = 0; gunIndex < GunCount; ++gunIndex) {
                // initialize each stat
                for (int gunLevel = 0; gunLevel < Stats[gunIndex].Length; ++gunLevel) {
                    // Power, Accuracy, ShotsPerSec, ZoomDist, SlowdownFactor
                    if (statMins[0] > Stats[gunIndex][gunLevel].Power)
                        statMins[0] = Stats[gunIndex][gunLevel].Power;
                    
                    // Accuracy is stored as 1 - Accuracy, so a tighter spread counts as a larger
                    // stat.
                    if (statMins[1] > 1 - Stats[gunIndex][gunLevel].Accuracy)
                        statMins[1] = 1 - Stats[gunIndex][gunLevel].Accuracy;
                            
                    if (statMins[2] > Stats[gunIndex][gunLevel].ShotsPerSec)
                        statMins[2] = Stats[gunIndex][gunLevel].ShotsPerSec;
                    
                    if (statMins[3] > Stats[gunIndex][gunLevel].ZoomDist)
                        statMins[3] = Stats[gunIndex][gunLevel].ZoomDist;
                    
                    if (statMins[4] > Stats[gunIndex][gunLevel].SlowdownFactor)
                        statMins[4] = Stats[gunIndex][gunLevel].SlowdownFactor;
                        
                        
                        
                    if (statMaxs[0] < Stats[gunIndex][gunLevel].Power)
                        statMaxs[0] = Stats[gunIndex][gunLevel].Power;
                    
                    if (statMaxs[1] < 1 - Stats[gunIndex][gunLevel].Accuracy)
                        statMaxs[1] = 1 - Stats[gunIndex][gunLevel].Accuracy;
                        
                    if (statMaxs[2] < Stats[gunIndex][gunLevel].ShotsPerSec)
                        statMaxs[2] = Stats[gunIndex][gunLevel].ShotsPerSec;
                    
                    if (statMaxs[3] < Stats[gunIndex][gunLevel].ZoomDist)
                        statMaxs[3] = Stats[gunIndex][gunLevel].ZoomDist;
                    
                    if (statMaxs[4] < Stats[gunIndex][gunLevel].SlowdownFactor)
                        statMaxs[4] = Stats[gunIndex][gunLevel].SlowdownFactor;
                }
            }
            
            // fill the static min/max stat (for bars)
            for (int i = 0; i < statMins.Length; ++i) {
                // Only the minimum is scaled by 0.8, so the weakest value still normalizes a
                // little above 0. For example, min 1 and max 11 store [0.8, 11], and 1 maps to 0.2
                // / 10.2 ≈ 0.02.
                StatMinMaxCache[i] = new[] { statMins[i] * 0.8f, statMaxs[i] };
            }
            
            
            // initialize rocket blast ring of points
            float angle = 0;
            // The iterator raises i before working out the angle, so point i sits at i × 2π / 19.
            // Point 0 is (1, 0).
            for (int i = 0; i < RingPoints.Length; ++i, angle = i * MathHelper.TwoPi / RingPoints.Length)
                RingPoints[i] = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
        }
    }
}
