/*
 * Six gun types derive from SSGun and turn a trigger pull into projectiles. Each one offsets the
 * aim angle at random, builds projectiles with CreateProjectile and tags each with an SSProjTag
 * carrying its damage. Single-shot guns widen the incoming accuracy angle by a constant blended by
 * Aiming, and the shotgun fans out eight pellets. The burst rifle only arms three shots in OnFire
 * and releases them one per Update over a short timer. Every gun returns the same array field on
 * each shot, so its contents are replaced by the next shot.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using TDEngine;

namespace Collect.Gameplay {
  public class SSPistol : SSGun {
    private const float Speed = 1130, Acc = 0.044879895f, Acc2 = 0.012566371f, Dmg = 0.14f;
    private readonly Projectile[] tmpProj = new Projectile[1];
    public SSPistol(ProjectileManager pmgr)
      : base(pmgr, FireTypes.Semi, 8, TimeSpan.FromSeconds(1.22), 10, 80) { }
    public override int WeaponId { get { return 0; } }
    public override float Zoom { get { return 600; } }
    protected override Projectile[] OnFire(Vector2 location, float angle, float accuracyAngle) {
      // At Aiming 0 the extra spread is Acc and at Aiming 1 it is Acc2; it is added to the
      // caller's accuracyAngle before the random offset is drawn.
      accuracyAngle += MathHelper.Lerp(Acc, Acc2, Aiming);
      // Lerp by RndFloat gives the deflection: 0.5 leaves the angle unchanged, and 0 or 1 turns it
      // by the full accuracyAngle. WrapAngle keeps the result within -π..π.
      angle = MathHelper.WrapAngle(angle + MathHelper.Lerp(-accuracyAngle, accuracyAngle, RndFloat));
      tmpProj[0] = CreateProjectile(location, angle, Speed);
      tmpProj[0].Tag = new SSProjTag(Dmg);
      // The base receives the already deflected angle and the widened accuracy, and its return
      // value is discarded in favour of tmpProj.
      base.OnFire(location, angle, accuracyAngle);
      return tmpProj;
    }
  }
  public class SSSmg : SSGun {
    private const float Speed = 1000, Acc = 0.17453294f, Acc2 = 0.05711987f, Dmg = 0.09f;
    private readonly Projectile[] tmpProj = new Projectile[1];
    public SSSmg(ProjectileManager pmgr)
      : base(pmgr, FireTypes.Auto, 8.3f, TimeSpan.FromSeconds(1.8), 20, 160) {
    }
    public override int WeaponId { get { return 1; } }
    public override float Zoom { get { return 520; } }
    protected override Projectile[] OnFire(Vector2 location, float angle, float accuracyAngle) {
      accuracyAngle += MathHelper.Lerp(Acc, Acc2, Aiming);
      angle = MathHelper.WrapAngle(angle + MathHelper.Lerp(-accuracyAngle, accuracyAngle, RndFloat));
      tmpProj[0] = CreateProjectile(location, angle, Speed);
      tmpProj[0].Tag = new SSProjTag(Dmg);
      base.OnFire(location, angle, accuracyAngle);
      return tmpProj;
    }
  }
  public class SSBurstRifle : SSGun {
    private const float Speed = 1200, Acc = 0.05711987f, Dmg = 0.12f;
    private const int FireTimeMS = 190;
    private readonly Projectile[] tmpProj = new Projectile[1];
    /// <summary>
    /// Set to FireTimeMS when a burst is armed and counted down in Update; it decides when each
    /// queued shot goes out.
    /// </summary>
    private TimeSpan firing;
    /// <summary>
    /// The burst direction is fixed at trigger time, so later shots follow the original aim even if
    /// the player turns.
    /// </summary>
    private float ang;
    private bool[] fire = new bool[3];
    public SSBurstRifle(ProjectileManager pmgr)
      : base(pmgr, FireTypes.Semi, 3, TimeSpan.FromSeconds(18/7.5), 8, 64) {
    }
    public override int WeaponId { get { return 2; } }
    public override float Zoom { get { return 750; } }
    protected override Projectile[] OnFire(Vector2 location, float angle, float accuracyAngle) {
      // Only the burst direction and timer are set here and no projectile is created, so the
      // return value comes from the base.
      ang = MathHelper.WrapAngle(angle + MathHelper.Lerp(-accuracyAngle, accuracyAngle, RndFloat));
      firing = TimeSpan.FromMilliseconds(FireTimeMS);
      fire[2] = fire[1] = fire[0] = true;
      return base.OnFire(location, angle, accuracyAngle);
    }
    public override Projectile[] Update(GameTime gt,
      GamePadState inputState, Vector2 location, float angle, float accuracy) {
      // The timer is decremented before the threshold test, so the first Update after OnFire
      // already sees firing below FireTimeMS.
      if (firing > TimeSpan.Zero) firing -= gt.ElapsedGameTime;
      var ret = default(Projectile);
      bool has = false;
      for (int i=0; i<fire.Length; i++)
        if (fire[i] && firing.Milliseconds <= FireTimeMS*(fire.Length-i)*(1.0f/fire.Length)) {
        fire[i] = false;
        // Each burst shot jitters around ang by up to Acc, independent of the accuracy passed in.
        ret = CreateProjectile(location, MathHelper.WrapAngle(ang+MathHelper.Lerp(-Acc, Acc, RndFloat)), Speed);
        ret.Tag = new SSProjTag(Dmg);
        has = true;
        // At most one projectile is released per Update, so shots that fall due in one long frame
        // go out on the following frames.
        break;
      }
      base.Update(gt, inputState, location, angle, accuracy);
      if (!has) return null;
      tmpProj[0] = ret; return tmpProj;
    }
  }
  public class SSShotgun : SSGun {
    private const float Speed = 950, Spread = 0.2026834f, Dmg = 0.1f;
    private readonly Projectile[] tmpProj = new Projectile[8];
    public SSShotgun(ProjectileManager pmgr)
      : base(pmgr, FireTypes.Semi, 1.2f, TimeSpan.FromSeconds(3.5), 5, 40) { }
    public override int WeaponId { get { return 3; } }
    public override float Zoom { get { return 450; } }
    protected override Projectile[] OnFire(Vector2 location, float angle, float accuracyAngle) {
      // The shared deflection is skipped when accuracyAngle is zero. The angle is not wrapped here
      // because each pellet angle is wrapped below.
      if (accuracyAngle != 0) angle += MathHelper.Lerp(-accuracyAngle, accuracyAngle, RndFloat);
      for (int i = 0; i< tmpProj.Length; i++) {
        // Each pellet gets its own offset of up to Spread around the shared direction.
        var ang = MathHelper.WrapAngle(angle+MathHelper.Lerp(-Spread, Spread, RndFloat));
        tmpProj[i] = CreateProjectile(location, ang, Speed);
        tmpProj[i].Tag = new SSProjTag(Dmg);
      }
      base.OnFire(location, angle, accuracyAngle);
      return tmpProj;
    }
  }
  public class SSAssault : SSGun {
    private const float Speed = 1100, Acc = 0.21666157f, AccAim = 0.08975979f, Dmg = 0.1f;
    private readonly Projectile[] tmpProj = new Projectile[1];
    public SSAssault(ProjectileManager pmgr)
      : base(pmgr, FireTypes.Auto, 14.4f, TimeSpan.FromSeconds(4.1), 30, 240) {
    }
    public override int WeaponId { get { return 4; } }
    public override float Zoom { get { return 500; } }
    protected override Projectile[] OnFire(Vector2 location, float angle, float accuracyAngle) {
      accuracyAngle += MathHelper.Lerp(Acc, AccAim, Aiming);
      angle = MathHelper.WrapAngle(angle + MathHelper.Lerp(-accuracyAngle, accuracyAngle, RndFloat));
      tmpProj[0] = CreateProjectile(location, angle, Speed);
      tmpProj[0].Tag = new SSProjTag(Dmg);
      base.OnFire(location, angle, accuracyAngle);
      return tmpProj;
    }
  }
  public class SSSniper : SSGun {
    private const float Speed = 1350, Dmg = 0.72f;
    private readonly Projectile[] tmpProj = new Projectile[1];
    public SSSniper(ProjectileManager pmgr)
      : base(pmgr, FireTypes.Auto, 0.7f, TimeSpan.FromSeconds(3.2), 4, 32) {
    }
    public override int WeaponId { get { return 5; } }
    public override float Zoom { get { return 980; } }
    protected override Projectile[] OnFire(Vector2 location, float angle, float accuracyAngle) {
      // No constant spread is added, so at an accuracyAngle of zero the shot goes exactly along
      // angle.
      angle = MathHelper.WrapAngle(angle + MathHelper.Lerp(-accuracyAngle, accuracyAngle, RndFloat));
      tmpProj[0] = CreateProjectile(location, angle, Speed);
      tmpProj[0].Tag = new SSProjTag(Dmg);
      base.OnFire(location, angle, accuracyAngle);
      return tmpProj;
    }
  }
  internal class AIP { // smart AI stuff
    internal bool Aim;
    public AIP(Player p) { }
    internal void GetTwinStick(ref Vector2 left, ref Vector2 right) { }
  } // EOF smart AI stuff
} // EOF ndspace
