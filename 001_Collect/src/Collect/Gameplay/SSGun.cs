/*
 * Models a gamepad-driven gun that the game steps once per frame through Update. The left trigger
 * ramps the Aiming value and the zoom derived from it. The right trigger fires through OnFire and
 * then uses a cooldown. Firing and Reloading share one countdown, progress, and Update returns the
 * gun to Ready when it runs out. Subclasses supply WeaponId and override OnFire to build the
 * projectiles, while the base OnFire only raises the Fire event.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TDEngine;

namespace Collect.Gameplay
{
	public abstract class SSGun
	{
		/// <summary>
		/// A trigger value at or above this counts as pressed, both for the left (aim) and the
		/// right (fire) trigger.
		/// </summary>
		public static float TriggerThreshold = 0.7f;

		public abstract Int32 WeaponId { get; }

		public readonly Int32 ClipSize;
		public readonly Int32 MaxAmmo;

		public readonly FireTypes FiringStyle;

		public readonly TimeSpan FiringTime;
		public readonly TimeSpan ReloadTime;

		private static readonly EventArgs FireEventArgs = new EventArgs();
		public event EventHandler Fire = null;

		public SSGun(
			ProjectileManager pMgr,
			FireTypes firingStyle, float roundsPerSecond,
			TimeSpan reloadTime,
			Int32 clipSize, Int32 maxAmmo )
		{
			this.ProjectileMgr = pMgr;

			this.FiringStyle = firingStyle;
			// The cooldown between shots is the inverse of the rate: 4 rounds per second gives
			// 0.25 s.
			this.FiringTime = TimeSpan.FromSeconds( 1 / roundsPerSecond );
			this.ReloadTime = reloadTime;

			this.ClipSize = clipSize;
			this.MaxAmmo = maxAmmo;

			this.Clip = this.ClipSize;

			this.State = SSGunStates.Ready;
			// Reset fills the clip and leaves MaxAmmo - ClipSize in reserve, so MaxAmmo 90 with
			// ClipSize 30 starts with 60 spare rounds.
			this.Reset();
		}

		public ProjectileManager ProjectileMgr { get; private set; }

		public virtual TimeSpan AimTime
		{
			get
			{
				return TimeSpan.FromMilliseconds( 300 );
			}
		}
		public float Aiming { get; private set; }
		
		public virtual float Zoom
		{
			get
			{
				return 0.0f;
			}
		}
		public float ZoomAmount
		{
			get
			{
				// Aiming runs from 0 to 1, so Zoom 0.5 at Aiming 0.4 yields 0.2.
				return MathHelper.Lerp( 0.0f, this.Zoom, this.Aiming );
			}
		}


		public Int32 Clip { get; private set; }
		public Int32 Ammo { get; private set; }

		public SSGunStates State { get; private set; }

		/// <summary>
		/// One countdown serves both Reloading and Firing, because the gun is never in both states
		/// at once.
		/// </summary>
		TimeSpan progress;

		public float ReloadProgress
		{
			get
			{
				if (this.State != SSGunStates.Reloading)
					return 0.0f;

				// progress counts down from ReloadTime, so the value rises from 0 to 1: halfway
				// through gives 0.5.
				return 1.0f - (float)this.progress.Ticks / (float)this.ReloadTime.Ticks;
			}
		}
		public float FiringProgress
		{
			get
			{
				if (this.State != SSGunStates.Firing)
					return 0.0f;

				return 1.0f - (float)this.progress.Ticks / (float)this.FiringTime.Ticks;
			}
		}
		
		public bool Reload()
		{
			// Refuses while firing or reloading, when the reserve is empty, or when the clip is
			// already full.
			if (this.State != SSGunStates.Ready || this.Ammo < 1 || this.Clip == this.ClipSize)
				return false;

			this.State = SSGunStates.Reloading;
			this.progress = this.ReloadTime;
			return true;
		}

		public void Reset()
		{
			// Do not forward last states, or we hold the trigger down.
			this.last = new GamePadState();

			this.State = SSGunStates.Ready;
			this.Clip = this.ClipSize;
			this.Ammo = this.MaxAmmo - this.ClipSize;
		}

		public void RestockAmmo( Int32 rounds )
		{
			// Adding past the cap is clamped, so any surplus rounds are lost.
			this.Ammo += rounds;
			this.Ammo = Math.Min( this.Ammo, this.MaxAmmo );
		}

		/// <summary>
		/// Holds the previous frame's input, so a non-auto gun fires only on a fresh trigger press.
		/// </summary>
		GamePadState last;
		public virtual Projectile[] Update( GameTime gt, GamePadState inputState, Vector2 location, float angle, float accuracy )
		{
			Projectile[] fire = null;
			Int32 delta;
			Vector2 firingPos;

			if (inputState.Triggers.Left < SSGun.TriggerThreshold)
			{
				// Releasing drains 1.5 times faster than aiming fills: with the 300 ms AimTime,
				// full aim falls to zero in 200 ms.
				this.Aiming -= (float)(gt.ElapsedGameTime.TotalSeconds / this.AimTime.TotalSeconds) * 1.5f;
				if (this.Aiming < 0)
					this.Aiming = 0.0f;
			}
			else
			{
				this.Aiming += (float)(gt.ElapsedGameTime.TotalSeconds / AimTime.TotalSeconds);
				if (this.Aiming > 1.0f)
					this.Aiming = 1.0f;
			}

			if ((this.State == SSGunStates.Reloading) || (this.State == SSGunStates.Firing))
			{
				// When the countdown ends, any overshoot below zero is dropped, because the next
				// shot or reload sets progress afresh.
				this.progress -= gt.ElapsedGameTime;
				if (this.progress <= TimeSpan.Zero)
				{
					if (this.State == SSGunStates.Reloading)
					{
						// Compute necessary ammo to fill clip
						delta = this.ClipSize - this.Clip;
						// A short reserve gives a partial reload: a clip at 10 of 30 with 5 spare
						// rounds ends at 15.
						if (delta > this.Ammo)
						{
							delta = this.Ammo;
						}

						// Remove ammo and add to clip
						this.Ammo -= delta;
						this.Clip += delta;
					}

					this.State = SSGunStates.Ready;
				}
			}

			// This runs after the countdown, so a shot can fire in the same frame that the
			// cooldown ends.
			if (this.State == SSGunStates.Ready && this.Clip > 0)
			{
				if ((inputState.Triggers.Right >= SSGun.TriggerThreshold)
					&& (this.FiringStyle == FireTypes.Auto ||
						last.Triggers.Right < SSGun.TriggerThreshold))
				{
					firingPos = location;
					// The round is taken from the clip whatever OnFire returns, including null.
					fire = this.OnFire( firingPos, angle, accuracy );
					--this.Clip;

					this.State = SSGunStates.Firing;
					this.progress = this.FiringTime;
				}
			}

			// Updated every frame, including during reload and cooldown. A trigger held through
			// them therefore does not refire a non-auto gun.
			last = inputState;

			return fire;
		}

		protected virtual Projectile[] OnFire( Vector2 location, float angle, float accuracyAngle )
		{
			if (this.Fire != null)
				this.Fire.Invoke( this, FireEventArgs );

			return null;
		}

		protected static Projectile CreateProjectile( Vector2 location, float angle, float speed )
		{
			// The angle is in radians, and the unit direction is scaled by speed into the
			// velocity.
			Vector2 bVel = new Vector2( (float)Math.Cos( angle ), (float)Math.Sin( angle ) );

			Projectile p = new Projectile( location, bVel * speed );
			return p;
		}
		
		private static readonly Random random = new Random();

		protected static float RndFloat
		{
			get
			{
				return (float)random.NextDouble();
			}
		}
	}
}
