/*
 * Keeps moving projectiles in two index-aligned lists so that, after each update, OldList[i] holds
 * a projectile's position before the step and Projectiles[i] its position after. AddDelayed clips
 * each projectile's travel distance against the static walls before storing it, and a WallsAltered
 * event redoes that clipping for all projectiles. UpdateAll moves projectiles, drops spent ones,
 * raises ProjectileDestroyed and swaps the lists. GetCollidingProjectiles tests each stored step
 * as a segment against a shape, and Destroy removes a projectile from both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace TDEngine
{
	/// <summary>
	/// Manages all the projectiles currently flying around on screen, including
	/// movement and collision detection.  Static collsions are computed once
	/// and cached; dynamic collisions are detected each tick.
	/// </summary>
	public class ProjectileManager
	{
		public readonly LevelWalls StaticWalls;
		public readonly Vector2 GridCellSize;

		public ProjectileManager(LevelWalls staticWalls, Vector2 gridCellSize)
		{
			StaticWalls = staticWalls;
			// Subscribing here keeps the cached travel distances in step with changes to the
			// walls.
			StaticWalls.WallsAltered += level_StaticsAltered;
			if(gridCellSize.X <= 0 || gridCellSize.Y <= 0)
			{
				throw new ArgumentException("All components of gridCellSize must be positive");
			}
			GridCellSize = gridCellSize;
		}

		#region Projectile destroy event

		public event EventHandler<ProjectileDestroyedEventArgs> ProjectileDestroyed;

		#endregion
		#region Projectile creation

		// Use two lists here to save a little time when moving projectiles.
		private List<Projectile> projs1 = new List<Projectile>();
		/// <summary>
		/// The two lists swap roles on every update through useProjs1 instead of being copied.
		/// </summary>
		private List<Projectile> projs2 = new List<Projectile>();
		private bool useProjs1 = true;

		public List<Projectile> Projectiles
		{
			get
			{
				return useProjs1 ? projs1 : projs2;
			}
		}

		private List<Projectile> OldList
		{
			get
			{
				return useProjs1 ? projs2 : projs1;
			}
		}

		/// <summary>
		/// Both take the projectile by ref so that the caller sees its clipped life and advanced
		/// position.
		/// </summary>
		public void Add(ref Projectile p)
		{
			this.AddDelayed(ref p, TimeSpan.Zero);
		}

		public void AddDelayed(ref Projectile p, TimeSpan delay)
		{
			p = calculateLife(p);
			// Advancing by the delay places the projectile as if it had been fired that long ago,
			// and it is stored only if distance remains. New entries go to Projectiles alone, so
			// they have no OldList partner until the next update.
			p = p.Move((float)delay.TotalSeconds, GridCellSize.X, GridCellSize.Y);

			if (p.DistanceToLive > 0)
			{
                this.Projectiles.Add(p);	// Add to list
			}
		}

		#endregion
		#region Enumeration

		public void GetCollidingProjectiles(PhysicalShape obj, List<Projectile> tempProjs)
		{
			GetCollidingProjectiles(obj, tempProjs, null);
		}

		public void GetCollidingProjectiles(PhysicalShape obj, List<Projectile> tempProjs, List<Vector2> tmpHitLocs)
		{
			// Grid cells we intersect, plus some room.
			float cX = obj.Center.X / GridCellSize.X;
			float cY = obj.Center.Y / GridCellSize.Y;
			// Grid cell indices covered by the shape's bounding rectangle.
			int l = (int)(obj.BoundingRect.Left / GridCellSize.X), t = (int)(obj.BoundingRect.Top / GridCellSize.Y), r = (int)(obj.BoundingRect.Right / GridCellSize.X), b = (int)(obj.BoundingRect.Bottom / GridCellSize.Y);

			// A shape inside one column is widened by one column toward the nearer edge of its
			// centre cell. With 64 px cells and a rect spanning 90..110 around X 100, l = r = 1;
			// cX = 1.5625, so r becomes 2.
			if (l == r)
			{
				if (cX - (int)cX < 0.5)
					--l;
				else
					++r;
			}
			if (t == b)
			{
				if (cY - (int)cY < 0.5)
					--t;
				else
					++b;
			}

			tempProjs.Clear();
			if (tmpHitLocs != null) tmpHitLocs.Clear();
			// Only indices present in both lists are tested, so projectiles added since the last
			// update are skipped. Both ends of the segment must lie within the cell range.
			for (int i = 0; i < this.OldList.Count; ++i)
			{
				if (this.OldList[i].GridCell.X < l || this.OldList[i].GridCell.X > r || this.OldList[i].GridCell.Y < t || this.OldList[i].GridCell.Y > b)
					continue;
				if (this.Projectiles[i].GridCell.X < l || this.Projectiles[i].GridCell.X > r || this.Projectiles[i].GridCell.Y < t || this.Projectiles[i].GridCell.Y > b)
					continue;

				
				Vector2 intersection;
				// Tests the segment from the previous position to the current one, so a projectile
				// that passed through the shape within one frame is still caught.
				if (obj.Intersects(this.OldList[i].Position, this.Projectiles[i].Position, out intersection))
				{
					tempProjs.Add(this.Projectiles[i]);
					if (tmpHitLocs != null)
						tmpHitLocs.Add(intersection);
				}
			}
		}

		#endregion
		#region Collision detection / life expectancy

		public void UpdateAll(GameTime gameTime)
		{
			float t = (float)gameTime.ElapsedGameTime.TotalSeconds;	
			float gCX = this.GridCellSize.X;
			float gCY = this.GridCellSize.Y;


			// Update the projectiles in the old list.  Remove projs in their paths.
			for (int i = 0; i < this.OldList.Count; ++i)
			{
				// The moved copy overwrites the older entry; after the swap below it becomes the
				// current position, and the unmoved value becomes the old one.
				this.OldList[i] = this.Projectiles[i].Move(t, gCX, gCY);
				if (this.Projectiles[i].DistanceToLive <= 0)
				{
					Projectile proj = this.Projectiles[i];
					this.OldList.RemoveAt(i);
					this.Projectiles.RemoveAt(i);
					// Stepping back keeps the next projectile, which has shifted into slot i, from
					// being skipped.
					--i;
					if (ProjectileDestroyed != null) ProjectileDestroyed(this, new ProjectileDestroyedEventArgs(proj, ProjectileDestroyReasons.Auto));
				}
			}

			// Update all the remaining new projectiles.
			for (int i = this.OldList.Count; i < this.Projectiles.Count; ++i)
			{
				this.OldList.Add(this.Projectiles[i].Move(t, gCX, gCY));
			}

			this.useProjs1 = !this.useProjs1;
		}

		public void Destroy(Projectile projectile)
		{
			Destroy(projectile, projectile.Position);
		}

		public void Destroy(Projectile projectile, Vector2 destroyLocation)
		{
			// Matches with the == operator and removes every equal entry, taking its OldList
			// partner only when one exists.
			for(int i = 0; i < Projectiles.Count; ++i)
			{
				if(Projectiles[i] == projectile)
				{
					Projectile proj = Projectiles[i];
					if (i < OldList.Count)
						OldList.RemoveAt(i);
					Projectiles.RemoveAt(i);
					--i;
					// The reported position is the given destroy location rather than the
					// projectile's own.
					proj.Position = destroyLocation;
					if (ProjectileDestroyed != null) ProjectileDestroyed(this, new ProjectileDestroyedEventArgs(proj, ProjectileDestroyReasons.User));
				}
			}
		}

		private void level_StaticsAltered(object sender, EventArgs e)
		{
			recalculateAll();
		}

		private void recalculateAll()
		{
			for(int i = 0; i < Projectiles.Count; ++i)
			{
				Projectiles[i] = calculateLife(Projectiles[i]);
			}
		}

		private Projectile calculateLife(Projectile p)
		{
			// A projectile without a positive distance starts with a budget of 100000.
			float lifeSpan = p.DistanceToLive > 0 ? p.DistanceToLive : 100000;
			Vector2 intersect;
			// The ray ends at Position + Velocity * lifeSpan, and the nearest wall hit along it,
			// compared by squared distance, becomes the new end.
			Vector2 final = p.Position + p.Velocity * lifeSpan;
			foreach(PhysicalShape obj in StaticWalls.Walls)
			{
				if(obj.Intersects(p.Position, p.Position + p.Velocity * lifeSpan, out intersect))
				{
					if((p.Position-intersect).LengthSquared() < (p.Position-final).LengthSquared())
					{
						final = intersect;
					}
				}
			}
			lifeSpan = (p.Position - final).Length();
			// The stored distance only shrinks here unless it was unset. With unit velocity, a
			// budget of 300 and a wall 40 away, it becomes 40.
			if (p.DistanceToLive > lifeSpan || p.DistanceToLive <= 0)
			{
				p.DistanceToLive = lifeSpan;
			}

			if (p.Velocity != Vector2.Zero)
			{
				// The angle follows the velocity direction; a zero velocity keeps the previous
				// angle.
				p.Angle = (float)Math.Atan2(p.Velocity.Y, p.Velocity.X);
			}

			return p;
		}
        #endregion
    }

	public class ProjectileDestroyedEventArgs : EventArgs
	{
		public Projectile Projectile { get; private set; }
		public ProjectileDestroyReasons Cause { get; private set; }

		public ProjectileDestroyedEventArgs(Projectile projectile, ProjectileDestroyReasons cause)
		{
			Projectile = projectile;
			Cause = cause;
		}
	}
}
