/*
 * Holds one gun's stats at one upgrade level, with accuracy multiplied by π on construction. From
 * them it builds a one-line balance report: an offense score from power, rate and accuracy, an
 * efficiency score from slowdown and zoom, and their 84/16 weighted sum.
 */
using System;
using Microsoft.Xna.Framework;

namespace Collect {
  class GunStats { // computed, not saved
    public const int INDEX_SHOTGUN = 2, INDEX_SNIPER = 3; // weapon index, GunData.GunNames order
    public const int INDEX_SLOWDOWN = 4; // stat index, GunData's stat order
    public readonly int WeaponIndex;
    public readonly int UpgradeLevel;
    public readonly float Power;
    public readonly float ShotsPerSec;
    public readonly float Accuracy;
    public readonly float Velocity;
    public readonly float ZoomDist;
    public readonly float SlowdownFactor;
    public GunStats(int weaponIndex, int levelIndex, float pow, float shotsPerSec, float acc,
      float vel, float zoom, float slowdownMult) {
      WeaponIndex = weaponIndex; UpgradeLevel = levelIndex;
      Power = pow; ShotsPerSec = shotsPerSec; Accuracy = acc*MathHelper.Pi;
      Velocity = vel; ZoomDist = zoom; SlowdownFactor = slowdownMult;
    }
    public string StrengthInfo() {
      const double pow = 1.25;
      float offense = Power*ShotsPerSec*(1-Accuracy/2);
      if (WeaponIndex == 2) offense *= 7; // burst scaling
      if (WeaponIndex == 3) offense *= 2+UpgradeLevel; // shotgun scaling
      if (WeaponIndex == 4) offense *= 6; // assault scaling
      // 1/2f is 0.5, not integer zero. For example, Power 0.1, 10 shots/s and accuracy 0.2 give
      // offense 0.686; SlowdownFactor 1 and ZoomDist 400 give effic 12+4.47=16.47, so strength is
      // about 3.21.
      float effic = 8*(2*SlowdownFactor-1/2f) + (float)Math.Pow(ZoomDist, pow)/400;
      float strength = 0.84f * offense + 0.16f * effic;
      var format = "{0,-9} Lv{1}: {2,5:0.0} {3,4}c  ({4,4:0.0}*{5,4:0.0}*{6,4:0.00})={7,6:0.00}, Speed({8:0.00})*Zoom({9,4})={10,6:0.00}";
      return String.Format(format, GunData.GunNames[WeaponIndex], UpgradeLevel, strength,
        GunData.GunLevelPrices[WeaponIndex][UpgradeLevel], Power, ShotsPerSec, Accuracy, offense, 
        SlowdownFactor, ZoomDist, effic);
    }
  } // EOF class GunStats
} // EOF ndspace
